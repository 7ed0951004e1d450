// Replacement for the iTween tween library that BMiTween names: ValueTo, MoveTo, Stop and Hash, driven by Time.realtimeSinceStartup.
using System;
using System.Collections;
using UnityEngine;

public class BMiTween : MonoBehaviour
{
	public enum EaseType
	{
		linear,
		easeOutSine
	}

	protected string tweenName;
	protected float from;
	protected float to;
	protected float duration = 1;
	protected float startTime;
	protected EaseType easeType = EaseType.easeOutSine;
	protected string onUpdate;
	protected string onComplete;
	protected bool moving;
	protected Vector3 fromPosition;
	protected Vector3 toPosition;

	// Builds a table from key, value pairs.
	public static Hashtable Hash(params object[] args)
	{
		Hashtable table = new Hashtable();
		for (int i = 0; i + 1 < args.Length; i += 2)
			table[args[i]] = args[i + 1];
		return table;
	}

	// Tweens a float from "from" to "to" over "time" seconds, sending each value to the "onupdate" method of the target.
	public static void ValueTo(GameObject target, Hashtable args)
	{
		if (target == null)
			return;
		BMiTween tween = Create(target);
		tween.from = Convert.ToSingle(args["from"]);
		tween.to = Convert.ToSingle(args["to"]);
		if (args.ContainsKey("time"))
			tween.duration = Convert.ToSingle(args["time"]);
		if (args["easetype"] is EaseType)
			tween.easeType = (EaseType)args["easetype"];
		tween.tweenName = args["name"] as string;
		tween.onUpdate = args["onupdate"] as string;
		tween.onComplete = args["oncomplete"] as string;
	}

	public static void MoveTo(GameObject target, Vector3 position, float time)
	{
		if (target == null)
			return;
		BMiTween tween = Create(target);
		tween.moving = true;
		tween.fromPosition = target.transform.position;
		tween.toPosition = position;
		tween.duration = time;
	}

	// Destroys the running tweens of that name on the target; they send no further updates.
	public static void Stop(GameObject target, string name)
	{
		if (target == null)
			return;
		foreach (Component c in target.ComponentsSnapshot()) {
			BMiTween tween = c as BMiTween;
			if (tween != null && tween.tweenName == name)
				Destroy(tween);
		}
	}

	static BMiTween Create(GameObject target)
	{
		BMiTween tween = target.AddComponent<BMiTween>();
		tween.startTime = Time.realtimeSinceStartup;
		return tween;
	}

	protected void Update()
	{
		float t = duration > 0 ? (Time.realtimeSinceStartup - startTime) / duration : 1;
		t = Math.Max(0, Math.Min(1, t));
		bool last = t >= 1;
		float eased = easeType == EaseType.easeOutSine ? Mathf.Sin(t * Mathf.PI / 2) : t;
		if (last)
			Destroy(this);
		if (moving) {
			Vector3 p = last ? toPosition : new Vector3(
				fromPosition.x + (toPosition.x - fromPosition.x) * eased,
				fromPosition.y + (toPosition.y - fromPosition.y) * eased,
				fromPosition.z + (toPosition.z - fromPosition.z) * eased);
			transform.position = p;
		} else if (onUpdate != null) {
			gameObject.SendMessage(onUpdate, last ? to : from + (to - from) * eased);
		}
		if (last && onComplete != null && gameObject != null)
			gameObject.SendMessage(onComplete);
	}
}
