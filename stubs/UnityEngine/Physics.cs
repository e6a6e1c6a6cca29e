// Stand-in for Unity's engine (not Unity's source): raycasts against mesh colliders, a contact
// step that sends the collision messages (it moves nothing), Rigidbody and the colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public struct RaycastHit
	{
		public Vector3 point { get; internal set; }
		public float distance { get; internal set; }
		public Collider collider { get; internal set; }
	}

	public class Collision
	{
		public GameObject gameObject { get; internal set; }
		public Collider collider { get; internal set; }
		public Rigidbody rigidbody { get; internal set; }
		public Vector3 relativeVelocity { get; internal set; }
	}

	public static class Physics
	{
		static readonly Vector3 s_DefaultGravity = new Vector3(0f, -9.81f, 0f);
		static readonly bool[,] s_Ignore = new bool[32, 32];
		static List<(Collider, Collider)> s_Contacts = new List<(Collider, Collider)>();

		public static Vector3 gravity { get; set; } = s_DefaultGravity;

		public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
		{
			s_Ignore[layer1, layer2] = ignore;
			s_Ignore[layer2, layer1] = ignore;
		}

		public static bool GetIgnoreLayerCollision(int layer1, int layer2) { return s_Ignore[layer1, layer2]; }

		internal static void ResetState()
		{
			gravity = s_DefaultGravity;
			Array.Clear(s_Ignore, 0, s_Ignore.Length);
			s_Contacts.Clear();
		}

		/// <summary>
		/// Unity's default layerMask leaves out the Ignore Raycast layer (layer 2), while -1 here
		/// lets every layer through.
		/// </summary>
		public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = -1)
		{
			return RaycastAll(origin, direction, maxDistance, layerMask).Length > 0;
		}

		// One hit per collider (its nearest), as Unity answers; mesh colliders only.
		public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = -1)
		{
			List<RaycastHit> hits = new List<RaycastHit>();
			Vector3 dir = direction.normalized;
			if (dir == Vector3.zero)
				return hits.ToArray();
			foreach (GameObject go in GameObject.s_Scene)
			{
				if (!go.activeInHierarchy || ((1 << go.layer) & layerMask) == 0)
					continue;
				foreach (Component c in go.m_Components)
				{
					MeshCollider mc = c as MeshCollider;
					float t;
					if (mc != null && mc.enabled && mc.Raycast(origin, dir, maxDistance, out t))
						hits.Add(new RaycastHit { point = origin + dir * t, distance = t, collider = mc });
				}
			}
			// Hits here always come nearest first, while Unity promises no order for the hits of
			// RaycastAll.
			hits.Sort((a, b) => a.distance.CompareTo(b.distance));
			return hits.ToArray();
		}

		// The contact step: OnCollisionEnter/Stay/Exit to the behaviours of both objects while an
		// active Rigidbody's SphereCollider overlaps another enabled, non-trigger collider.
		public static void Simulate(float step)
		{
			List<Collider> colliders = new List<Collider>();
			foreach (GameObject go in GameObject.s_Scene)
				if (go.activeInHierarchy)
					foreach (Component c in go.m_Components)
					{
						Collider col = c as Collider;
						if (col != null && col.enabled && !col.isTrigger)
							colliders.Add(col);
					}

			List<(Collider, Collider)> now = new List<(Collider, Collider)>();
			HashSet<(Collider, Collider)> seen = new HashSet<(Collider, Collider)>();
			foreach (Collider c in colliders)
			{
				SphereCollider sphere = c as SphereCollider;
				// Any Rigidbody counts here, kinematic or not, while Unity sends collision
				// messages only when one of the two colliders has a non-kinematic Rigidbody.
				if (sphere == null || sphere.attachedRigidbody == null)
					continue;
				foreach (Collider other in colliders)
				{
					if (other.gameObject == sphere.gameObject || s_Ignore[sphere.gameObject.layer, other.gameObject.layer])
						continue;
					if (!Overlaps(sphere, other))
						continue;
					var key = sphere.m_Id < other.m_Id ? ((Collider)sphere, other) : (other, (Collider)sphere);
					if (seen.Add(key))
						now.Add(key);
				}
			}

			HashSet<(Collider, Collider)> before = new HashSet<(Collider, Collider)>(s_Contacts);
			List<(Collider, Collider)> ended = s_Contacts.FindAll(k => !seen.Contains(k));
			s_Contacts = now;
			foreach (var key in now)
				SendBoth(key, before.Contains(key) ? "OnCollisionStay" : "OnCollisionEnter");
			foreach (var key in ended)
				SendBoth(key, "OnCollisionExit");
		}

		static bool Overlaps(SphereCollider sphere, Collider other)
		{
			Vector3 center = sphere.transform.position;
			float r = sphere.worldRadius;
			SphereCollider os = other as SphereCollider;
			if (os != null)
			{
				float sum = r + os.worldRadius;
				return (os.transform.position - center).sqrMagnitude <= sum * sum;
			}
			Bounds b = other.bounds;
			Vector3 lo = b.min, hi = b.max;
			Vector3 closest = new Vector3(Mathf.Clamp(center.x, lo.x, hi.x), Mathf.Clamp(center.y, lo.y, hi.y), Mathf.Clamp(center.z, lo.z, hi.z));
			return (closest - center).sqrMagnitude <= r * r;
		}

		static void SendBoth((Collider, Collider) key, string message)
		{
			Send(key.Item1, key.Item2, message);
			Send(key.Item2, key.Item1, message);
		}

		static void Send(Collider self, Collider other, string message)
		{
			GameObject receiver = self.m_GameObject;
			if (receiver == null || !receiver.activeInHierarchy)
				return;
			Rigidbody mine = self.attachedRigidbody, theirs = other.attachedRigidbody;
			Collision collision = new Collision
			{
				gameObject = other.m_GameObject,
				collider = other,
				rigidbody = theirs,
				relativeVelocity = (mine != null ? mine.velocity : Vector3.zero) - (theirs != null ? theirs.velocity : Vector3.zero)
			};
			foreach (Component c in receiver.m_Components.ToArray())
				if (c.m_Awoken)
					Messages.Send(c, message, collision);
		}
	}

	public enum RigidbodyInterpolation
	{
		None,
		Interpolate,
		Extrapolate
	}

	public sealed class Rigidbody : Component
	{
		public Vector3 position { get { return transform.position; } set { transform.position = value; } }
		public Vector3 velocity { get; set; }
		public float mass { get; set; } = 1f;
		public bool useGravity { get; set; } = true;
		public bool isKinematic { get; set; }
		public bool freezeRotation { get; set; }
		public RigidbodyInterpolation interpolation { get; set; }

		/// <summary>
		/// The position is set at once in this stub, while Unity moves the body during the next
		/// physics step.
		/// </summary>
		public void MovePosition(Vector3 position) { this.position = position; }

		// Nothing is integrated here, so there is nothing to put to sleep.
		public void Sleep() { }
	}

	public sealed class PhysicMaterial : Object
	{
	}

	public class Collider : Component
	{
		public bool enabled { get; set; } = true;
		public bool isTrigger { get; set; }
		public PhysicMaterial sharedMaterial { get; set; }

		// World-space axis-aligned box.
		public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

		/// <summary>
		/// Only the collider's own GameObject is searched in this stub, while Unity's
		/// attachedRigidbody also finds a Rigidbody on a parent.
		/// </summary>
		internal Rigidbody attachedRigidbody { get { return m_GameObject == null ? null : m_GameObject.GetComponent<Rigidbody>(); } }
	}

	public sealed class SphereCollider : Collider
	{
		public float radius { get; set; } = 0.5f;

		internal float worldRadius
		{
			get
			{
				Vector3 s = transform.lossyScale;
				return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
			}
		}

		public override Bounds bounds
		{
			get
			{
				float r = worldRadius;
				return new Bounds(transform.position, new Vector3(r, r, r) * 2f);
			}
		}
	}

	public sealed class MeshCollider : Collider
	{
		public Mesh sharedMesh { get; set; }

		// World-placed vertices, rebuilt when the transform or the mesh changes.
		Vector3[] m_World;
		Bounds m_WorldBounds;
		Matrix4x4 m_Matrix;
		Mesh m_CachedMesh;
		int m_CachedVersion = -1;

		void UpdateWorld()
		{
			Matrix4x4 m = transform.localToWorldMatrix;
			if (m_World != null && m_CachedMesh == sharedMesh && m_CachedVersion == sharedMesh.m_Version && m.Equals(m_Matrix))
				return;
			Vector3[] local = sharedMesh.m_Vertices;
			m_World = new Vector3[local.Length];
			m_WorldBounds = new Bounds(m.MultiplyPoint3x4(Vector3.zero), Vector3.zero);
			for (int i = 0; i < local.Length; i++)
			{
				m_World[i] = m.MultiplyPoint3x4(local[i]);
				if (i == 0)
					m_WorldBounds = new Bounds(m_World[0], Vector3.zero);
				else
					m_WorldBounds.Encapsulate(m_World[i]);
			}
			m_Matrix = m;
			m_CachedMesh = sharedMesh;
			m_CachedVersion = sharedMesh.m_Version;
		}

		public override Bounds bounds
		{
			get
			{
				if (sharedMesh == null)
					return base.bounds;
				UpdateWorld();
				return m_WorldBounds;
			}
		}

		// Nearest front-face hit for t in [0, maxDistance) along a normalized direction, so a face
		// where one cast ends and the next begins counts for the one that begins there; the front
		// is the side Cross(v1 - v0, v2 - v0) points to.
		internal bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out float distance)
		{
			distance = float.PositiveInfinity;
			if (sharedMesh == null)
				return false;
			UpdateWorld();
			if (!HitsBox(m_WorldBounds, origin, dir, maxDistance))
				return false;
			int[] tris = sharedMesh.m_Triangles;
			for (int i = 0; i + 2 < tris.Length; i += 3)
			{
				Vector3 v0 = m_World[tris[i]], v1 = m_World[tris[i + 1]], v2 = m_World[tris[i + 2]];
				Vector3 e1 = v1 - v0, e2 = v2 - v0;
				if (Vector3.Dot(dir, Vector3.Cross(e1, e2)) >= 0f)
					continue;
				Vector3 p = Vector3.Cross(dir, e2);
				float det = Vector3.Dot(e1, p);
				if (det == 0f)
					continue;
				float inv = 1f / det;
				Vector3 s = origin - v0;
				float u = Vector3.Dot(s, p) * inv;
				if (u < 0f || u > 1f)
					continue;
				Vector3 q = Vector3.Cross(s, e1);
				float v = Vector3.Dot(dir, q) * inv;
				if (v < 0f || u + v > 1f)
					continue;
				float t = Vector3.Dot(e2, q) * inv;
				if (t >= -1e-5f && t < maxDistance - 1e-5f && t < distance)
					distance = t;
			}
			return distance < maxDistance;
		}

		static bool HitsBox(Bounds b, Vector3 o, Vector3 d, float maxDistance)
		{
			float tmin = 0f, tmax = maxDistance;
			Vector3 lo = b.min, hi = b.max;
			float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, los = { lo.x, lo.y, lo.z }, his = { hi.x, hi.y, hi.z };
			for (int a = 0; a < 3; a++)
			{
				if (Math.Abs(ds[a]) < 1e-12f)
				{
					if (os[a] < los[a] - 1e-5f || os[a] > his[a] + 1e-5f)
						return false;
					continue;
				}
				float t1 = (los[a] - os[a]) / ds[a], t2 = (his[a] - os[a]) / ds[a];
				if (t1 > t2)
				{
					float tmp = t1; t1 = t2; t2 = tmp;
				}
				tmin = Math.Max(tmin, t1 - 1e-5f);
				tmax = Math.Min(tmax, t2 + 1e-5f);
				if (tmin > tmax)
					return false;
			}
			return true;
		}
	}
}
