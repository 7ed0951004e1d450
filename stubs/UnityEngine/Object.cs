// Stand-in for the Unity engine API (UnityEngine): Object, Component, Transform, MonoBehaviour and RequireComponent.
using System;
using System.Collections;

namespace UnityEngine
{
	public class Object
	{
		internal bool destroyed;

		public string name { get; set; }

		internal static bool IsAlive(Object obj)
		{
			return !ReferenceEquals(obj, null) && !obj.destroyed;
		}

		// A destroyed object is false and compares equal to null, as in Unity.
		public static implicit operator bool(Object obj)
		{
			return IsAlive(obj);
		}

		public static bool operator ==(Object a, Object b)
		{
			if (ReferenceEquals(b, null))
				return !IsAlive(a);
			if (ReferenceEquals(a, null))
				return !IsAlive(b);
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b)
		{
			return !(a == b);
		}

		public override bool Equals(object other)
		{
			return base.Equals(other);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		internal virtual void MarkDestroyed()
		{
			destroyed = true;
		}

		// Marks the object destroyed at once; the scene drops it at the end of the frame.
		public static void Destroy(Object obj)
		{
			if (ReferenceEquals(obj, null))
				return;
			obj.MarkDestroyed();
		}

		public static void DestroyImmediate(Object obj)
		{
			Destroy(obj);
			EngineLoop.RemoveDestroyed();
		}

		public static void DontDestroyOnLoad(Object target)
		{
		}

		public static Object FindObjectOfType(Type type)
		{
			lock (EngineLoop.sync) {
				foreach (GameObject go in EngineLoop.scene) {
					if (go.destroyed)
						continue;
					foreach (Component c in go.components) {
						if (!c.destroyed && type.IsInstanceOfType(c))
							return c;
					}
				}
			}
			return null;
		}
	}

	public class Component : Object
	{
		internal bool ready;
		internal bool started;
		internal int guiDepth;

		public GameObject gameObject { get; internal set; }

		public Transform transform {
			get { return gameObject.transform; }
		}

		public T GetComponent<T>()
		{
			return gameObject.GetComponent<T>();
		}
	}

	public class Transform : Component
	{
		public Vector3 position;
		public Transform parent;

		internal Transform()
		{
		}
	}

	public class MonoBehaviour : Component
	{
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			return EngineLoop.StartCoroutine(this, routine);
		}

		// Calls the named method (public or not) once that many seconds of Time.realtimeSinceStartup have passed.
		public void Invoke(string methodName, float time)
		{
			EngineLoop.AddInvoke(this, methodName, time);
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public sealed class RequireComponent : Attribute
	{
		internal readonly Type required;

		public RequireComponent(Type requiredComponent)
		{
			required = requiredComponent;
		}
	}
}
