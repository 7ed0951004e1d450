// Stand-in for the Unity engine API (UnityEngine): the frame loop (Start, Update, coroutines, Invoke, LateUpdate, OnGUI), the GUI record and clicks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	// One GUI call of a frame: the rect is absolute (group and scroll offsets applied), Texture is the texture's name.
	public class GUIRecord
	{
		public string Kind { get; private set; }
		public Rect Rect { get; private set; }
		public string Text { get; private set; }
		public string Texture { get; private set; }
		public Color Color { get; private set; }

		public GUIRecord(string kind, Rect rect, string text, string texture, Color color)
		{
			Kind = kind;
			Rect = rect;
			Text = text;
			Texture = texture;
			Color = color;
		}
	}

	public static class EngineLoop
	{
		class CoroutineRun
		{
			public MonoBehaviour owner;
			public readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
			public object wait;
			public int waitFrame;
			public float resumeAt;
			public readonly Coroutine handle = new Coroutine();
		}

		class PendingInvoke
		{
			public MonoBehaviour owner;
			public string method;
			public float due;
		}

		// Guards the scene, every GameObject's component list, coroutines, invokes and clicks.
		internal static readonly object sync = new object();
		internal static readonly List<GameObject> scene = new List<GameObject>();
		static readonly List<CoroutineRun> coroutines = new List<CoroutineRun>();
		static readonly List<PendingInvoke> invokes = new List<PendingInvoke>();
		static readonly Queue<Vector2> clicks = new Queue<Vector2>();
		static readonly Dictionary<(Type, string, int), MethodInfo> methodCache = new Dictionary<(Type, string, int), MethodInfo>();
		static volatile int frameCount;

		// State of the OnGUI pass; records is null outside it.
		static List<GUIRecord> records;
		static readonly List<Vector2> offsets = new List<Vector2>();
		static GUIRecord clickedButton;
		static Vector2 clickPoint;

		public static List<GUIRecord> LastFrame { get; private set; } = new List<GUIRecord>();

		public static void RunFrame()
		{
			frameCount++;
			List<MonoBehaviour> behaviours = LiveBehaviours();
			foreach (MonoBehaviour b in behaviours) {
				if (b.destroyed || b.started)
					continue;
				b.started = true;
				Call(b, "Start");
			}
			foreach (MonoBehaviour b in behaviours) {
				if (!b.destroyed)
					Call(b, "Update");
			}
			RunCoroutines();
			RunInvokes();
			foreach (MonoBehaviour b in behaviours) {
				if (!b.destroyed)
					Call(b, "LateUpdate");
			}
			// OnGUI is called once per frame here, and that one pass builds the record; Unity
			// calls OnGUI several times per frame, once per GUI event such as layout, repaint and
			// input.
			RunGUI(behaviours);
			RemoveDestroyed();
		}

		// Queues a click at a screen point (y from the top) for the next frame's OnGUI pass.
		public static void Click(float x, float y)
		{
			lock (sync) {
				clicks.Enqueue(new Vector2(x, y));
			}
		}

		public static void Quit()
		{
			foreach (MonoBehaviour b in LiveBehaviours()) {
				if (!b.destroyed)
					Call(b, "OnApplicationQuit");
			}
		}

		public static void Skip(float seconds)
		{
			Time.Skip(seconds);
		}

		public static void Reset()
		{
			lock (sync) {
				foreach (GameObject go in scene)
					go.DestroyWithComponents();
				scene.Clear();
				coroutines.Clear();
				invokes.Clear();
				clicks.Clear();
				LastFrame = new List<GUIRecord>();
			}
		}

		internal static List<GameObject> SceneSnapshot()
		{
			lock (sync) {
				return new List<GameObject>(scene);
			}
		}

		internal static void RemoveDestroyed()
		{
			lock (sync) {
				scene.RemoveAll(go => go.destroyed);
				foreach (GameObject go in scene)
					go.components.RemoveAll(c => c.destroyed);
			}
		}

		static List<MonoBehaviour> LiveBehaviours()
		{
			List<MonoBehaviour> list = new List<MonoBehaviour>();
			lock (sync) {
				foreach (GameObject go in scene) {
					if (go.destroyed)
						continue;
					foreach (Component c in go.components) {
						if (!c.destroyed && c.ready && c is MonoBehaviour)
							list.Add((MonoBehaviour)c);
					}
				}
			}
			return list;
		}

		// Finds an instance method by name and parameter count, public or not, on the type or a base class.
		internal static MethodInfo FindMethod(Type type, string name, int parameterCount)
		{
			var key = (type, name, parameterCount);
			lock (methodCache) {
				if (methodCache.TryGetValue(key, out MethodInfo cached))
					return cached;
			}
			MethodInfo found = null;
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			for (Type t = type; t != null && found == null; t = t.BaseType) {
				foreach (MethodInfo m in t.GetMethods(flags)) {
					if (m.Name == name && !m.ContainsGenericParameters && m.GetParameters().Length == parameterCount) {
						found = m;
						break;
					}
				}
			}
			lock (methodCache) {
				methodCache[key] = found;
			}
			return found;
		}

		// Calls a parameterless script method if it exists; an exception is logged as Unity does.
		internal static void Call(Component target, string name)
		{
			MethodInfo method = FindMethod(target.GetType(), name, 0);
			if (method != null)
				Invoke(target, method);
		}

		static void Invoke(Component target, MethodInfo method)
		{
			try {
				method.Invoke(target, null);
			} catch (TargetInvocationException e) {
				Debug.LogError(e.InnerException ?? e);
			}
		}

		// Coroutines

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			CoroutineRun run = new CoroutineRun();
			run.owner = owner;
			run.stack.Push(routine);
			if (Step(run)) {
				lock (sync) {
					coroutines.Add(run);
				}
			}
			return run.handle;
		}

		// Runs the coroutine to its next yield; returns false once it has finished.
		static bool Step(CoroutineRun run)
		{
			while (run.stack.Count > 0) {
				IEnumerator top = run.stack.Peek();
				bool more;
				try {
					more = top.MoveNext();
				} catch (Exception e) {
					Debug.LogError(e);
					break;
				}
				if (!more) {
					run.stack.Pop();
					continue;
				}
				object yielded = top.Current;
				if (yielded is IEnumerator nested) {
					run.stack.Push(nested);
					continue;
				}
				run.wait = yielded;
				run.waitFrame = frameCount;
				// WaitForSeconds is timed here by Time.realtimeSinceStartup, unlike Unity, where
				// it waits in scaled game time.
				if (yielded is WaitForSeconds seconds)
					run.resumeAt = Time.realtimeSinceStartup + seconds.seconds;
				return true;
			}
			run.handle.done = true;
			return false;
		}

		static bool IsDue(CoroutineRun run)
		{
			switch (run.wait) {
			case WaitForSeconds _:
				return Time.realtimeSinceStartup >= run.resumeAt;
			case WWW www:
				return www.isDone;
			case Coroutine other:
				return other.done;
			default:
				// Any other yielded value resumes on a later frame, so a WaitForEndOfFrame, which
				// Unity resumes at the end of the same frame, waits for the next frame here.
				return frameCount > run.waitFrame;
			}
		}

		static void RunCoroutines()
		{
			CoroutineRun[] runs;
			lock (sync) {
				runs = coroutines.ToArray();
			}
			foreach (CoroutineRun run in runs) {
				bool alive = run.owner != null;
				if (alive && IsDue(run))
					alive = Step(run);
				if (!alive) {
					run.handle.done = true;
					lock (sync) {
						coroutines.Remove(run);
					}
				}
			}
		}

		// Invoke

		internal static void AddInvoke(MonoBehaviour owner, string method, float seconds)
		{
			PendingInvoke pending = new PendingInvoke();
			pending.owner = owner;
			pending.method = method;
			// The due time is counted in Time.realtimeSinceStartup, unlike Unity's Invoke, which
			// follows scaled game time.
			pending.due = Time.realtimeSinceStartup + seconds;
			lock (sync) {
				invokes.Add(pending);
			}
		}

		static void RunInvokes()
		{
			PendingInvoke[] pending;
			lock (sync) {
				pending = invokes.ToArray();
			}
			float now = Time.realtimeSinceStartup;
			foreach (PendingInvoke p in pending) {
				bool alive = p.owner != null;
				if (alive && now < p.due)
					continue;
				lock (sync) {
					invokes.Remove(p);
				}
				if (!alive)
					continue;
				MethodInfo method = FindMethod(p.owner.GetType(), p.method, 0);
				if (method == null)
					Debug.LogError("Trying to Invoke method: " + p.owner.GetType().Name + "." + p.method + " couldn't be called.");
				else
					Invoke(p.owner, method);
			}
		}

		// OnGUI pass and record

		static void RunGUI(List<MonoBehaviour> behaviours)
		{
			clickedButton = null;
			bool hasClick = false;
			Vector2 click = Vector2.zero;
			lock (sync) {
				if (clicks.Count > 0) {
					click = clicks.Dequeue();
					hasClick = true;
				}
			}
			if (hasClick) {
				// The topmost button is the last one drawn; it is found again in this frame by its text and
				// texture under the point, since scripts may draw in another order once their depth is known.
				clickPoint = click;
				foreach (GUIRecord r in LastFrame) {
					if (r.Kind == "Button" && r.Rect.Contains(click))
						clickedButton = r;
				}
			}
			List<MonoBehaviour> drawn = behaviours.Where(b => FindMethod(b.GetType(), "OnGUI", 0) != null).OrderByDescending(b => b.guiDepth).ToList();
			records = new List<GUIRecord>();
			try {
				foreach (MonoBehaviour b in drawn) {
					if (b.destroyed)
						continue;
					GUI.color = Color.white;
					GUI.depth = b.guiDepth;
					offsets.Clear();
					Call(b, "OnGUI");
					b.guiDepth = GUI.depth;
				}
				LastFrame = records;
			} finally {
				records = null;
				offsets.Clear();
				clickedButton = null;
			}
		}

		internal static void PushOffset(float x, float y)
		{
			Vector2 current = offsets.Count > 0 ? offsets[offsets.Count - 1] : Vector2.zero;
			offsets.Add(new Vector2(current.x + x, current.y + y));
		}

		internal static void PopOffset()
		{
			if (offsets.Count > 0)
				offsets.RemoveAt(offsets.Count - 1);
		}

		internal static void Record(string kind, Rect position, string text, Texture image)
		{
			if (records == null)
				return;
			if (offsets.Count > 0) {
				Vector2 offset = offsets[offsets.Count - 1];
				position.x += offset.x;
				position.y += offset.y;
			}
			string texture = ReferenceEquals(image, null) ? null : image.name;
			records.Add(new GUIRecord(kind, position, text, texture, GUI.color));
		}

		// Records a button; only the button chosen by a queued click returns true.
		internal static bool Button(Rect position, string text, Texture image)
		{
			if (records == null)
				return false;
			Record("Button", position, text, image);
			GUIRecord drawn = records[records.Count - 1];
			// Unlike Unity's GUI.Button, which returns true when the mouse is released over it,
			// only one queued click is taken per frame. That click makes at most one button return
			// true: the first one drawn whose text, texture and rect match the topmost button
			// under the point in the last frame's record.
			if (clickedButton == null || drawn.Text != clickedButton.Text || drawn.Texture != clickedButton.Texture || !drawn.Rect.Contains(clickPoint))
				return false;
			clickedButton = null;
			return true;
		}
	}
}
