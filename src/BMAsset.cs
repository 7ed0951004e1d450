/*
 * Serializable pair binding a name to a Unity object reference.
 */
using System;
using UnityEngine;

[System.Serializable]
public class BMAsset {
	
	public string name;
	public UnityEngine.Object obj;
	
	public BMAsset(string _name, UnityEngine.Object _obj) {
		name = _name;
		obj = _obj;
	}
}
