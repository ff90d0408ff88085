// Stand-in for UnityEngine's object model: Object (fake-null after Destroy), GameObject with its
// components, Component, Behaviour, MonoBehaviour and Transform, over a registry of live objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Object
	{
		private static int nextId;
		private readonly int id = ++nextId;
		internal bool destroyed;

		public virtual string name { get; set; }

		public int GetInstanceID() => id;

		public static bool operator ==(Object a, Object b)
		{
			bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
			if (aNull || bNull) return aNull && bNull;
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) => !(a == b);
		public static implicit operator bool(Object o) => o != null;

		public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
		public override int GetHashCode() => id;
		public override string ToString() => name;

		public static void Destroy(Object o)
		{
			// Destruction happens at once: the object reads as null, and it leaves its registry
			// before the call returns. Unity defers it to the end of the frame and calls
			// OnDestroy, which this stub never calls; components only get OnDisable.
			if (o == null) return;
			switch (o)
			{
				case GameObject go:
					foreach (Transform child in go.transform.children.ToArray())
						Destroy(child.gameObject);
					foreach (Component c in go.components.ToArray())
						Destroy(c);
					go.transform.SetParent(null);
					go.destroyed = true;
					GameObject.all.Remove(go);
					break;
				case Transform:
					break;
				case Component c:
					if (c is MonoBehaviour mb && mb.isActiveAndEnabled) mb.Call("OnDisable");
					c.gameObject.components.Remove(c);
					if (c is BoxCollider2D box) Physics2D.All.Remove(box);
					c.destroyed = true;
					break;
			}
		}

		public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

		public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();

		public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();

		public static Object[] FindObjectsOfType(Type type)
		{
			var found = new List<Object>();
			foreach (GameObject go in GameObject.all.ToArray())
			{
				if (!go.activeInHierarchy) continue;
				if (type.IsInstanceOfType(go)) found.Add(go);
				found.AddRange(go.components.Where(c => type.IsInstanceOfType(c) && (c is not Behaviour b || b.enabled)));
			}
			return found.ToArray();
		}
	}

	public sealed class GameObject : Object
	{
		internal static readonly List<GameObject> all = new List<GameObject>();
		internal readonly List<Component> components = new List<Component>();
		private bool activeSelfValue = true;

		public GameObject() : this("New Game Object") { }

		public GameObject(string name)
		{
			this.name = name;
			all.Add(this);
			transform = new Transform { gameObject = this };
			components.Add(transform);
		}

		public Transform transform { get; }
		public GameObject gameObject => this;
		public int layer { get; set; }
		public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public void SetActive(bool value)
		{
			if (value == activeSelfValue) return;
			var behaviours = GetComponentsInChildren<MonoBehaviour>(true).Where(b => b.isActiveAndEnabled).ToArray();
			activeSelfValue = value;
			if (!value)
			{
				foreach (MonoBehaviour b in behaviours) b.Call("OnDisable");
			}
			else
			{
				// Only OnEnable runs here. A behaviour added while its object was inactive skipped
				// Awake in AddComponent, so it never gets Awake. Unity calls Awake on the first
				// activation.
				foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>(true).Where(b => b.isActiveAndEnabled)) b.Call("OnEnable");
			}
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		public Component AddComponent(Type type)
		{
			var c = (Component)Activator.CreateInstance(type, true);
			c.gameObject = this;
			components.Add(c);
			if (c is BoxCollider2D box) Physics2D.All.Add(box);
			if (c is MonoBehaviour mb && activeInHierarchy)
			{
				mb.Call("Awake");
				mb.Call("OnEnable");
			}
			return c;
		}

		public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
		public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
		public T[] GetComponents<T>() => components.OfType<T>().ToArray();
		public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

		public T[] GetComponentsInChildren<T>(bool includeInactive = false)
		{
			var found = new List<T>();
			Collect(this, includeInactive, found);
			return found.ToArray();
		}

		private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
		{
			if (!includeInactive && !go.activeInHierarchy) return;
			found.AddRange(go.components.OfType<T>());
			foreach (Transform child in go.transform.children)
				Collect(child.gameObject, includeInactive, found);
		}

		public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));

		public Component GetComponentInParent(Type type)
		{
			for (Transform t = transform; t != null; t = t.parent)
			{
				Component c = t.gameObject.GetComponent(type);
				if (c != null) return c;
			}
			return null;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public override string name { get => gameObject.name; set => gameObject.name = value; }

		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public Component GetComponent(Type type) => gameObject.GetComponent(type);
		public T[] GetComponents<T>() => gameObject.GetComponents<T>();
		public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
		public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
		public Component GetComponentInParent(Type type) => gameObject.GetComponentInParent(type);
	}

	public class Behaviour : Component
	{
		private bool enabledValue = true;

		public bool enabled
		{
			get => enabledValue;
			set
			{
				if (value == enabledValue) return;
				enabledValue = value;
				if (this is MonoBehaviour mb && gameObject.activeInHierarchy) mb.Call(value ? "OnEnable" : "OnDisable");
			}
		}

		public bool isActiveAndEnabled => enabledValue && gameObject != null && gameObject.activeInHierarchy;
	}

	public class Transform : Component
	{
		internal readonly List<Transform> children = new List<Transform>();
		private Vector3 localPositionValue;

		public Transform parent { get; private set; }
		public Transform root => parent == null ? this : parent.root;
		public int childCount => children.Count;
		public Transform GetChild(int index) => children[index];

		public Vector3 position
		{
			// World position is the sum of the local offsets up the parent chain, ignoring parent
			// rotation and scale. Unity applies both.
			get => parent == null ? localPositionValue : parent.position + localPositionValue;
			set => localPositionValue = parent == null ? value : value - parent.position;
		}

		public void SetParent(Transform newParent)
		{
			Vector3 world = position;
			parent?.children.Remove(this);
			parent = newParent;
			newParent?.children.Add(this);
			position = world;
		}
	}
}
