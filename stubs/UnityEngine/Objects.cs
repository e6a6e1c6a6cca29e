// Stand-in for Unity's engine (not Unity's source): Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject and the hierarchy-aware Transform, with Unity's messages sent
// by reflection.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	[Flags]
	public enum HideFlags
	{
		None = 0,
		HideInHierarchy = 1,
		DontSave = 4,
		HideAndDontSave = HideInHierarchy | DontSave
	}

	public class Object
	{
		static int s_NextId;
		internal readonly int m_Id = ++s_NextId;
		string m_Name = "";
		internal bool m_Destroyed;
		internal bool m_Destroying;

		public string name { get { return GetName(); } set { SetName(value); } }
		internal virtual string GetName() { return m_Name; }
		internal virtual void SetName(string value) { m_Name = value ?? ""; }

		public HideFlags hideFlags { get; set; }

		public override string ToString() { return name + " (" + GetType().FullName + ")"; }

		static bool IsNull(Object o) { return (object)o == null || o.m_Destroyed; }

		public static implicit operator bool(Object o) { return !IsNull(o); }

		// A destroyed object compares equal to null, as in Unity.
		public static bool operator ==(Object a, Object b)
		{
			bool an = IsNull(a), bn = IsNull(b);
			if (an || bn)
				return an && bn;
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public override bool Equals(object other) { return ReferenceEquals(this, other); }
		public override int GetHashCode() { return base.GetHashCode(); }

		/// <summary>
		/// Destruction happens at once in this stub, with OnDisable and OnDestroy sent during the
		/// call, while Unity's Destroy waits until after the current Update loop.
		/// </summary>
		public static void Destroy(Object obj) { DestroyImmediate(obj); }

		public static void DestroyImmediate(Object obj)
		{
			if (IsNull(obj) || obj.m_Destroying)
				return;
			GameObject go = obj as GameObject;
			Component c = obj as Component;
			if (go != null)
				go.DestroyHierarchy();
			else if (c is Transform)
				Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject instead.");
			else if (c != null)
				c.DestroyComponent();
			else
				obj.m_Destroyed = true;
		}
	}

	public sealed class GameObject : Object
	{
		// The scene: every live GameObject, in creation order.
		internal static readonly List<GameObject> s_Scene = new List<GameObject>();

		internal readonly List<Component> m_Components = new List<Component>();
		readonly Transform m_Transform;
		bool m_ActiveSelf = true;

		public GameObject() : this("New Game Object") { }

		public GameObject(string name)
		{
			this.name = name;
			m_Transform = new Transform();
			m_Transform.m_GameObject = this;
			m_Components.Add(m_Transform);
			s_Scene.Add(this);
		}

		public Transform transform { get { return m_Transform; } }
		public int layer { get; set; }

		public bool activeSelf { get { return m_ActiveSelf; } }

		public bool activeInHierarchy
		{
			get { return m_ActiveSelf && !m_Destroyed && (m_Transform.parent == null || m_Transform.parent.gameObject.activeInHierarchy); }
		}

		// Old property: reads activeInHierarchy, writes as SetActive.
		public bool active { get { return activeInHierarchy; } set { SetActive(value); } }

		public void SetActive(bool value)
		{
			if (m_ActiveSelf == value || m_Destroyed)
				return;
			bool was = activeInHierarchy;
			m_ActiveSelf = value;
			bool now = activeInHierarchy;
			if (was != now)
				HierarchyActiveChanged(now);
		}

		internal void HierarchyActiveChanged(bool now)
		{
			foreach (Component c in m_Components.ToArray())
			{
				if (now != activeInHierarchy)
					return;
				if (now)
					c.Activate();
				else
					c.Deactivate();
			}
			foreach (Transform child in m_Transform.m_Children.ToArray())
				if (child.gameObject.m_ActiveSelf)
					child.gameObject.HierarchyActiveChanged(now);
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		internal Component AddComponent(Type type)
		{
			if (m_Destroyed)
				throw new InvalidOperationException("The GameObject has been destroyed.");
			if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type) || type == typeof(Transform))
				throw new ArgumentException("Cannot add a component of type " + type);
			foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
				if (req.m_Type != null && FindComponent(req.m_Type) == null)
					AddComponent(req.m_Type);
			Component c = (Component)Activator.CreateInstance(type, true);
			c.m_GameObject = this;
			m_Components.Add(c);
			c.OnAdded();
			if (activeInHierarchy)
				c.Activate();
			return c;
		}

		internal Component FindComponent(Type type)
		{
			foreach (Component c in m_Components)
				if (!c.m_Destroyed && type.IsInstanceOfType(c))
					return c;
			return null;
		}

		public T GetComponent<T>()
		{
			Component c = FindComponent(typeof(T));
			return c == null ? default(T) : (T)(object)c;
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			List<T> result = new List<T>();
			Collect(result, includeInactive);
			return result.ToArray();
		}

		void Collect<T>(List<T> result, bool includeInactive)
		{
			if (!includeInactive && !activeInHierarchy)
				return;
			foreach (Component c in m_Components)
				if (!c.m_Destroyed && c is T)
					result.Add((T)(object)c);
			foreach (Transform child in m_Transform.m_Children)
				child.gameObject.Collect(result, includeInactive);
		}

		internal void DestroyHierarchy()
		{
			List<GameObject> all = new List<GameObject>();
			Gather(all);
			foreach (GameObject go in all)
			{
				go.m_Destroying = true;
				foreach (Component c in go.m_Components)
					c.m_Destroying = true;
			}
			// OnDisable everywhere first, then OnDestroy, then the objects are gone.
			foreach (GameObject go in all)
				foreach (Component c in go.m_Components.ToArray())
					c.Deactivate();
			foreach (GameObject go in all)
				foreach (Component c in go.m_Components.ToArray())
					if (c.m_Awoken)
						Messages.Send(c, "OnDestroy");
			m_Transform.DetachFromParent();
			foreach (GameObject go in all)
			{
				foreach (Component c in go.m_Components)
					c.m_Destroyed = true;
				go.m_Components.Clear();
				go.m_Transform.m_Children.Clear();
				go.m_Destroyed = true;
				s_Scene.Remove(go);
			}
		}

		void Gather(List<GameObject> all)
		{
			all.Add(this);
			foreach (Transform child in m_Transform.m_Children.ToArray())
				child.gameObject.Gather(all);
		}
	}

	public class Component : Object
	{
		internal GameObject m_GameObject;
		internal bool m_Awoken;
		internal bool m_EnableSent;

		public GameObject gameObject { get { return m_GameObject; } }
		public Transform transform { get { return m_GameObject.transform; } }

		internal override string GetName() { return m_GameObject != null ? m_GameObject.name : base.GetName(); }
		internal override void SetName(string value) { if (m_GameObject != null) m_GameObject.name = value; else base.SetName(value); }

		// The Camera on the same GameObject.
		public Camera camera { get { return GetComponent<Camera>(); } }

		public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }

		internal virtual bool IsEnabled { get { return true; } }
		internal virtual void OnAdded() { }

		internal void Activate()
		{
			if (m_Destroyed || m_Destroying)
				return;
			if (!m_Awoken)
			{
				m_Awoken = true;
				Messages.Send(this, "Awake");
			}
			if (IsEnabled && !m_EnableSent && !m_Destroyed && m_GameObject.activeInHierarchy)
			{
				m_EnableSent = true;
				Messages.Send(this, "OnEnable");
			}
		}

		internal void Deactivate()
		{
			if (!m_EnableSent)
				return;
			m_EnableSent = false;
			Messages.Send(this, "OnDisable");
		}

		internal void DestroyComponent()
		{
			m_Destroying = true;
			Deactivate();
			if (m_Awoken)
				Messages.Send(this, "OnDestroy");
			m_Destroyed = true;
			m_GameObject.m_Components.Remove(this);
		}
	}

	public class Behaviour : Component
	{
		bool m_Enabled = true;

		internal override bool IsEnabled { get { return m_Enabled; } }

		public bool enabled
		{
			get { return m_Enabled; }
			set
			{
				if (m_Enabled == value)
					return;
				m_Enabled = value;
				if (m_Destroyed || m_Destroying || !m_Awoken)
					return;
				if (value)
					Activate();
				else
					Deactivate();
			}
		}

		/// <summary>
		/// This property is internal in this stub, while Unity's Behaviour.isActiveAndEnabled is
		/// public.
		/// </summary>
		internal bool isActiveAndEnabled { get { return m_Enabled && !m_Destroyed && m_GameObject.activeInHierarchy; } }
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool m_Started;
	}

	public class ScriptableObject : Object
	{
	}

	public sealed class Transform : Component
	{
		Vector3 m_LocalPosition = Vector3.zero;
		Quaternion m_LocalRotation = Quaternion.identity;
		Vector3 m_LocalScale = Vector3.one;
		Transform m_Parent;
		internal readonly List<Transform> m_Children = new List<Transform>();

		internal Transform() { }

		public Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; } }
		public Quaternion localRotation { get { return m_LocalRotation; } set { m_LocalRotation = value; } }
		public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; } }

		public Vector3 position
		{
			get { return m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition); }
			set { m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
		}

		public Quaternion rotation
		{
			get { return m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
			set { m_LocalRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
		}

		public Vector3 lossyScale
		{
			get { return m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale); }
		}

		public Vector3 right { get { return rotation * Vector3.right; } }
		public Vector3 up { get { return rotation * Vector3.up; } }
		public Vector3 forward { get { return rotation * Vector3.forward; } }

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
				return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
			}
		}

		public Vector3 TransformPoint(Vector3 p)
		{
			Vector3 inParent = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
			return m_Parent == null ? inParent : m_Parent.TransformPoint(inParent);
		}

		public Vector3 InverseTransformPoint(Vector3 p)
		{
			Vector3 inParent = m_Parent == null ? p : m_Parent.InverseTransformPoint(p);
			Vector3 v = Quaternion.Inverse(m_LocalRotation) * (inParent - m_LocalPosition);
			return new Vector3(Div(v.x, m_LocalScale.x), Div(v.y, m_LocalScale.y), Div(v.z, m_LocalScale.z));
		}

		static float Div(float a, float b) { return b == 0f ? 0f : a / b; }

		// Rotation only; scale is ignored, as in Unity.
		public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
		public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }

		// Setting the parent keeps the world position, rotation and (as far as it can) scale.
		public Transform parent
		{
			get { return m_Parent; }
			set
			{
				if (value == m_Parent)
					return;
				for (Transform t = value; t != null; t = t.m_Parent)
					if (t == this)
					{
						Debug.LogError("Cannot make a Transform a child of itself or of its children.");
						return;
					}
				GameObject go = gameObject;
				bool wasActive = go.activeInHierarchy;
				Vector3 pos = position;
				Quaternion rot = rotation;
				Vector3 scale = lossyScale;

				DetachFromParent();
				m_Parent = value;
				if (value != null)
					value.m_Children.Add(this);

				position = pos;
				rotation = rot;
				Vector3 ps = value == null ? Vector3.one : value.lossyScale;
				m_LocalScale = new Vector3(ps.x == 0f ? scale.x : scale.x / ps.x, ps.y == 0f ? scale.y : scale.y / ps.y, ps.z == 0f ? scale.z : scale.z / ps.z);

				bool nowActive = go.activeInHierarchy;
				if (wasActive != nowActive)
					go.HierarchyActiveChanged(nowActive);
			}
		}

		internal void DetachFromParent()
		{
			if (m_Parent != null)
				m_Parent.m_Children.Remove(this);
			m_Parent = null;
		}
	}

	// Finds Unity's messages by name (private or not), from the most-derived type up to
	// MonoBehaviour, and calls the first one found. An exception thrown by a message is written
	// to the console and the caller goes on, as the Unity player does.
	internal static class Messages
	{
		static readonly Dictionary<(Type, string), MethodInfo> s_Cache = new Dictionary<(Type, string), MethodInfo>();

		static MethodInfo Find(Type type, string name)
		{
			MethodInfo found;
			if (s_Cache.TryGetValue((type, name), out found))
				return found;
			for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
				foreach (MethodInfo m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
					if (m.Name == name && !m.IsGenericMethodDefinition)
					{
						found = m;
						break;
					}
			s_Cache[(type, name)] = found;
			return found;
		}

		internal static void Send(Component target, string name, params object[] args)
		{
			if (!(target is MonoBehaviour) || target.m_Destroyed)
				return;
			MethodInfo m = Find(target.GetType(), name);
			if (m == null)
				return;
			int count = m.GetParameters().Length;
			if (count != 0 && count != args.Length)
				return;
			try
			{
				m.Invoke(target, count == 0 ? null : args);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogError(e.InnerException.ToString());
			}
		}
	}
}
