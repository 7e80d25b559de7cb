// Stand-in for the Unity engine's scenes and their asynchronous loading, not the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class AsyncOperation
	{
		private Action<AsyncOperation> _completed;
		private bool _done;

		// A handler added once the work is done runs at once.
		public event Action<AsyncOperation> completed
		{
			add { if (_done) value(this); else _completed += value; }
			remove => _completed -= value;
		}

		internal void finish()
		{
			_done = true;
			_completed?.Invoke(this);
		}
	}
}

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode { Additive }

	public class Scene
	{
		internal readonly List<GameObject> _roots = new();

		public string name { get; internal set; }
		public bool isLoaded { get; internal set; }

		public GameObject[] GetRootGameObjects() => _roots.ToArray();
	}

	public static class SceneManager
	{
		private static readonly Dictionary<string, Action> _definitions = new();
		private static readonly List<Scene> _scenes = new();
		private static List<Action> _nextFrame = new();
		private static Scene _active;
		internal static Scene building;

		public static int sceneCount => _scenes.Count;
		public static Scene GetSceneAt(int index) => _scenes[index];
		public static Scene GetSceneByName(string name) => _scenes.Find(s => s.name == name);
		public static Scene GetActiveScene() => _active;

		public static bool SetActiveScene(Scene scene)
		{
			_active = scene;
			return true;
		}

		// Scenes are not files here: build makes the scene's root objects, and runs afresh at each load.
		public static void DefineScene(string name, Action build) => _definitions[name] = build;

		public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => nextFrame(() =>
		{
			var scene = new Scene { name = sceneName, isLoaded = true };
			_scenes.Add(scene);
			_active ??= scene;
			building = scene;
			_definitions[sceneName]();
			building = null;
			components(scene).ForEach(c => c.sendMessage("Awake"));
		});

		public static AsyncOperation UnloadSceneAsync(string sceneName)
		{
			var scene = GetSceneByName(sceneName);
			return nextFrame(() =>
			{
				var sceneComponents = components(scene);
				sceneComponents.ForEach(c => c.sendMessage("OnDestroy"));
				sceneComponents.ForEach(c => c._destroyed = c.gameObject._destroyed = true);
				_scenes.Remove(scene);
				scene.isLoaded = false;
			});
		}

		// Does the work asked for before this call; work asked for meanwhile waits for the next call.
		public static void AdvanceFrame()
		{
			var work = _nextFrame;
			_nextFrame = new List<Action>();
			work.ForEach(w => w());
		}

		public static void Reset()
		{
			_scenes.Clear();
			_nextFrame.Clear();
			_active = null;
		}

		private static List<Component> components(Scene scene) => scene._roots.SelectMany(g => g._components).ToList();

		private static AsyncOperation nextFrame(Action work)
		{
			var operation = new AsyncOperation();
			_nextFrame.Add(() =>
			{
				work();
				operation.finish();
			});
			return operation;
		}
	}
}
