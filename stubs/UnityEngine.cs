// Stand-in for the Unity engine, not the engine: only what SceneConnector, its example and its tests call.
using System;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
	public class ExecuteInEditMode : Attribute { }
	public class HideInInspector : Attribute { }

	public static class Application
	{
		/// <summary>
		/// Fixed at true in this stub, unlike Unity, where it is false in the editor outside Play
		/// mode.
		/// </summary>
		public static bool isPlaying => true;
	}

	public static class Physics
	{
		// There is no physics engine here, so there is nothing to sync.
		public static void SyncTransforms() { }
	}

	public class Object
	{
		internal bool _destroyed;

		public static implicit operator bool(Object o) => o is not null && !o._destroyed;

		public static T[] FindObjectsOfType<T>() where T : Object
		{
			return Enumerable.Range(0, SceneManagement.SceneManager.sceneCount)
				.SelectMany(i => SceneManagement.SceneManager.GetSceneAt(i).GetRootGameObjects())
				.SelectMany(g => g._components).OfType<T>().ToArray();
		}

		internal void sendMessage(string method)
		{
			GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
	}

	public class MonoBehaviour : Component { }

	public class Transform : Component
	{
		public Vector3 position { get; set; }
		public Quaternion rotation { get; set; } = Quaternion.identity;
		public Vector3 localPosition { get => position; set => position = value; }
		public Quaternion localRotation { get => rotation; set => rotation = value; }
		public Vector3 forward => rotation * Vector3.forward;
		public Vector3 right => rotation * new Vector3(1, 0, 0);
	}

	public class GameObject : Object
	{
		internal readonly System.Collections.Generic.List<Component> _components = new();

		public string name { get; }
		public SceneManagement.Scene scene { get; }
		public Transform transform { get; }

		// Made while a scene is being built, the object becomes one of that scene's roots.
		public GameObject(string name)
		{
			this.name = name;
			// An object made outside a scene build gets no scene here and throws on the next line,
			// unlike Unity, which puts it in the active scene.
			scene = SceneManagement.SceneManager.building;
			scene._roots.Add(this);
			transform = AddComponent<Transform>();
		}

		public T AddComponent<T>() where T : Component, new()
		{
			// No Awake runs here when the component is added, unlike Unity on an active object;
			// this stub sends it only once the scene is built.
			var component = new T { gameObject = this };
			_components.Add(component);
			return component;
		}
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

		public static Vector3 up => new Vector3(0, 1, 0);
		public static Vector3 forward => new Vector3(0, 0, 1);
		public float sqrMagnitude => ((N.Vector3)this).LengthSquared();

		public static implicit operator N.Vector3(Vector3 v) => new N.Vector3(v.x, v.y, v.z);
		public static implicit operator Vector3(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
		public static Vector3 operator +(Vector3 a, Vector3 b) => (N.Vector3)a + (N.Vector3)b;
		public static Vector3 operator -(Vector3 a, Vector3 b) => (N.Vector3)a - (N.Vector3)b;
		public static Vector3 operator -(Vector3 v) => -(N.Vector3)v;

		public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
	}

	public struct Quaternion
	{
		private N.Quaternion _q;

		public static Quaternion identity => new Quaternion { _q = N.Quaternion.Identity };

		public static Quaternion AngleAxis(float angle, Vector3 axis) =>
			new Quaternion { _q = N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis), angle * MathF.PI / 180) };

		public static Quaternion Inverse(Quaternion q) => new Quaternion { _q = N.Quaternion.Inverse(q._q) };

		public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion { _q = a._q * b._q };
		public static Vector3 operator *(Quaternion q, Vector3 v) => N.Vector3.Transform(v, q._q);

		// q and -q are the same rotation; a dot this close to one is float noise.
		public static bool operator ==(Quaternion a, Quaternion b) => MathF.Abs(N.Quaternion.Dot(a._q, b._q)) > 1 - 1e-6f;
		public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
		public override bool Equals(object o) => o is Quaternion q && this == q;
		public override int GetHashCode() => 0;
	}
}

namespace UnityEngine.Events
{
	public class UnityEvent
	{
		private Action _listeners;

		public void AddListener(Action call) => _listeners += call;
		public void Invoke() => _listeners?.Invoke();
	}
}
