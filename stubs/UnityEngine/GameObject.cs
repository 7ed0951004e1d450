// Stand-in for the Unity engine API (UnityEngine): GameObject, its components and SendMessage.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		// Guarded by EngineLoop.sync.
		internal readonly List<Component> components = new List<Component>();
		bool active = true;

		public Transform transform { get; private set; }

		public GameObject() : this("New Game Object")
		{
		}

		public GameObject(string name)
		{
			this.name = name;
			transform = new Transform();
			transform.gameObject = this;
			transform.ready = true;
			components.Add(transform);
			lock (EngineLoop.sync) {
				EngineLoop.scene.Add(this);
			}
		}

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		// Adds the components named by [RequireComponent] first, then the component itself, then calls its Awake.
		public Component AddComponent(Type type)
		{
			foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true)) {
				if (require.required != null && GetComponent(require.required) == null)
					AddComponent(require.required);
			}
			Component component = (Component)Activator.CreateInstance(type, true);
			component.gameObject = this;
			lock (EngineLoop.sync) {
				components.Add(component);
			}
			if (active) {
				EngineLoop.Call(component, "Awake");
				component.ready = true;
			}
			return component;
		}

		// The components added while the object is inactive wait for SetActive(true) to get Awake, so
		// their values can be set first, as a scene's are when it loads.
		public void SetActive(bool value)
		{
			active = value;
			if (!value)
				return;
			foreach (Component c in ComponentsSnapshot()) {
				if (!c.ready && !c.destroyed) {
					EngineLoop.Call(c, "Awake");
					c.ready = true;
				}
			}
		}

		public T GetComponent<T>()
		{
			object found = GetComponent(typeof(T));
			return found == null ? default(T) : (T)found;
		}

		public Component GetComponent(Type type)
		{
			lock (EngineLoop.sync) {
				foreach (Component c in components) {
					if (!c.destroyed && type.IsInstanceOfType(c))
						return c;
				}
			}
			return null;
		}

		internal List<Component> ComponentsSnapshot()
		{
			lock (EngineLoop.sync) {
				return new List<Component>(components);
			}
		}

		public void SendMessage(string methodName)
		{
			Send(methodName, null, false);
		}

		public void SendMessage(string methodName, object value)
		{
			Send(methodName, value, true);
		}

		// Calls the method (public or not) on every live component that has it; an exception from it reaches the caller.
		void Send(string methodName, object value, bool hasValue)
		{
			foreach (Component c in ComponentsSnapshot()) {
				if (c.destroyed)
					continue;
				object[] args = null;
				MethodInfo method = hasValue ? EngineLoop.FindMethod(c.GetType(), methodName, 1) : null;
				if (method != null)
					args = new object[] { value };
				else
					method = EngineLoop.FindMethod(c.GetType(), methodName, 0);
				if (method == null)
					continue;
				try {
					method.Invoke(c, args);
				} catch (TargetInvocationException e) {
					ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw();
				}
			}
		}

		internal void DestroyWithComponents()
		{
			destroyed = true;
			foreach (Component c in ComponentsSnapshot())
				c.destroyed = true;
		}

		// Destroys the object, its components and the objects parented under its transform.
		internal override void MarkDestroyed()
		{
			if (destroyed)
				return;
			DestroyWithComponents();
			foreach (GameObject other in EngineLoop.SceneSnapshot()) {
				if (!other.destroyed && ReferenceEquals(other.transform.parent, transform))
					other.MarkDestroyed();
			}
		}
	}
}
