/*
 * Keeps the current set of touches, keyed by ID, for readers. SetTouches updates the set from an
 * incoming message and marks stored touches missing from it as Cancelled. LateUpdate then drops
 * every entry whose phase is not Began, Moved or Stationary, so ended or cancelled touches stay
 * readable only for the rest of that frame. Every access to the dictionary locks phaseLocker.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ObtaNo.Devices;
using TouchPhase = ObtaNo.Devices.TouchPhase;

public class UnityTouchManager : MonoBehaviour, ITouchManager {
	
	public UnityTouchManager() {
	}

    protected TouchState[] m_touches;
    protected Dictionary<int, TouchState> phases = new Dictionary<int, TouchState>();
	protected bool _isDirty = true;

	public void Start() {

	}


	public void Update() {
	}

	public void LateUpdate() {
		reset();
	}

    private object phaseLocker = new object();
	public void SetTouches ( TouchState[] touches) {

        lock (phaseLocker)
        {
            int newPhases = 0;
            // get all the touches and add them to the client
            foreach (TouchState touch in touches)
            {
                if (phases.ContainsKey(touch.touchID))
                {
                    // this touch has already been added
                }
                else
                {
                    newPhases++;
                }
                // Upserts by touchID, so after this loop each ID in the message maps to the very
                // object that was sent.
                phases[touch.touchID] = touch;
            }

            //need to update any phases that are not in the message to cancelled
            if (phases.Count > touches.Length)
            {
                // Reached only when more IDs are stored than arrived. With stored IDs 1, 2 and 3
                // and a message holding 1 and 2, ID 3 finds no match and is set Cancelled. The
                // match compares entries with ==, which relies on the upsert above.
                foreach (TouchState phase in phases.Values)
                {
                    bool foundInMessage = false;
                    foreach (TouchState touch in touches)
                    {
                        if (phase == touch)
                        {
                            foundInMessage = true;
                            break;
                        }
                    }
                    if (!foundInMessage)
                    {
                        phase.setPhase(TouchPhase.Cancelled);
                    }
                }
            }
        }
	}

    public TouchState[] touches
    {
        get
        {
            TouchState[] array;
            // Returns a copy, so callers can iterate it while SetTouches or reset changes the
            // dictionary.
            lock (phaseLocker)
            {
                // initialize the new array
                array = new TouchState[phases.Count];
                phases.Values.CopyTo(array, 0);
                return array;
            }
        }
    }

    protected void resetTouchPhases()
    {
        int[] keys; // copy the keys because entries are removed while iterating
        lock (phaseLocker)
        {
            keys = new int[phases.Count];
            phases.Keys.CopyTo(keys, 0);

            foreach (int key in keys) {
                if (phases[key].phase == TouchPhase.Moved || phases[key].phase == TouchPhase.Began)
                {
                    continue;
                }
                if (phases [key].phase == TouchPhase.Stationary) {
                    continue;
                }
                phases.Remove(key);
            }
        }
    }

    public void reset()
    {
        resetTouchPhases();
    }
}
