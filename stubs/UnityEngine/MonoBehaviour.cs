// Stand-in for UnityEngine's MonoBehaviour, coroutines and the frame loop: Awake on AddComponent,
// Start before the first Update, Update, coroutines, LateUpdate and OnGUI once a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		internal bool started;
		internal readonly List<Coroutine> coroutines = new List<Coroutine>();

		internal void Call(string method)
		{
			for (Type type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
			{
				MethodInfo m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				if (m == null) continue;
				try
				{
					m.Invoke(this, null);
				}
				catch (TargetInvocationException e)
				{
					Debug.LogException(e.InnerException);
				}
				return;
			}
		}

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			var coroutine = new Coroutine(routine);
			coroutines.Add(coroutine);
			coroutine.Step();
			return coroutine;
		}

	}

	public sealed class Coroutine : YieldInstruction
	{
		private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		private object waitingOn;

		internal Coroutine(IEnumerator routine) => stack.Push(routine);

		internal bool Done => stack.Count == 0;

		/// <summary>Runs the routine to its next yield, unless what it waits on has not come yet.</summary>
		internal void Step()
		{
			switch (waitingOn)
			{
				case WaitForSeconds w when Time.time < w.until:
				case WaitForSecondsRealtime r when Time.unscaledTime < r.until:
				case Coroutine c when !c.Done:
					return;
			}
			waitingOn = null;
			while (stack.Count > 0)
			{
				IEnumerator top = stack.Peek();
				bool more;
				try
				{
					more = top.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					stack.Clear();
					return;
				}
				if (!more)
				{
					stack.Pop();
					continue;
				}
				switch (top.Current)
				{
					case IEnumerator nested:
						stack.Push(nested);
						continue;
					case WaitForSeconds w:
						w.until = Time.time + w.seconds;
						break;
					case WaitForSecondsRealtime r:
						r.until = Time.unscaledTime + r.seconds;
						break;
				}
				waitingOn = top.Current;
				return;
			}
		}
	}

	public class YieldInstruction
	{
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;
		internal float until;

		public WaitForSeconds(float seconds) => this.seconds = seconds;
	}

	public sealed class WaitForSecondsRealtime : YieldInstruction
	{
		internal readonly float seconds;
		internal float until;

		public WaitForSecondsRealtime(float seconds) => this.seconds = seconds;
	}

	/// <summary>The host's frame loop (not a Unity type): runs one frame of every live behaviour.</summary>
	public static class FrameLoop
	{
		public static void Frame(float deltaTime)
		{
			Time.deltaTime = deltaTime;
			Time.time += deltaTime;
			Time.unscaledTime += deltaTime;
			foreach (MonoBehaviour b in Live())
			{
				if (!b.isActiveAndEnabled || b.destroyed) continue;
				if (!b.started)
				{
					b.started = true;
					b.Call("Start");
				}
				if (b.isActiveAndEnabled && !b.destroyed) b.Call("Update");
			}
			foreach (MonoBehaviour b in Live())
			{
				foreach (Coroutine c in b.coroutines.ToArray())
				{
					// A behaviour that is disabled, or whose object is inactive, only has its
					// coroutines paused; they stay in the list and resume once it is active and
					// enabled again. In Unity, deactivating the GameObject stops its coroutines,
					// and disabling the component leaves them running.
					if (!b.isActiveAndEnabled || b.destroyed) break;
					c.Step();
					if (c.Done) b.coroutines.Remove(c);
				}
			}
			foreach (MonoBehaviour b in Live())
			{
				if (b.started && b.isActiveAndEnabled && !b.destroyed) b.Call("LateUpdate");
			}
			GUI.Drawn.Clear();
			foreach (MonoBehaviour b in Live())
			{
				if (b.started && b.isActiveAndEnabled && !b.destroyed) b.Call("OnGUI");
			}
			Input.EndFrame();
		}

		private static MonoBehaviour[] Live() =>
			GameObject.all.ToArray().Where(go => go.activeInHierarchy).SelectMany(go => go.components.OfType<MonoBehaviour>().ToArray()).ToArray();
	}
}
