/*
 * Links additively loaded scenes through pairs of SceneConnector components. One connector loads
 * the scene named in SceneName, and the connector in that scene with the same Key whose SceneName
 * is the loader's scene name becomes its counterpart. When the counterpart wakes, one of the two
 * scenes is moved by shifting its root objects so that the two connectors line up. Unloading and
 * traversal change the active scene and, depending on Positioning, shift the scenes again
 * afterwards. The IsLoading, IsLoaded and IsUnloading flags are set on both sides and block
 * overlapping async operations.
 */
using System.Linq;
using UnityEngine;

[ExecuteInEditMode]
public class SceneConnector : MonoBehaviour
{
	/// <summary>
	/// Static makes the connector immovable. With Dynamic, traversal shifts scenes so this
	/// connector ends up at the origin. With Teleport, traversal puts this scene back where it was
	/// in Awake.
	/// </summary>
	public SceneConnectorCore.ScenePositioning Positioning;
    [HideInInspector] public string SceneName;
    public string Key;
    
	public SceneConnectorCore.SceneRotation Rotation = new SceneConnectorCore.SceneRotation();

    public bool IsLoading { get; private set; }
    public bool IsLoaded { get; private set; }
    public bool IsUnloading { get; private set; }
    public bool IsMovable => Positioning != SceneConnectorCore.ScenePositioning.Static;
    
    public UnityEngine.Events.UnityEvent IsLoadedChanged;
    public UnityEngine.Events.UnityEvent Loaded;
    public UnityEngine.Events.UnityEvent Unloaded;
    public UnityEngine.Events.UnityEvent LoadedAsCounterpart;
    public UnityEngine.Events.UnityEvent UnloadingAsCounterpart;

    /// <summary>
    /// These are captured in Awake during play and used by Traverse in Teleport mode.
    /// </summary>
    private Vector3 _originalPosition;
    private Quaternion _originalRotation;

    public virtual void Load()
    {
        if (IsLoaded || IsLoading) return;
        if (string.IsNullOrWhiteSpace(SceneName)) return;

        // This method attaches no completion callback, so IsLoading is cleared only through
        // loaded(), which the counterpart's Awake calls.
        IsLoading = true;

        UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(SceneName, UnityEngine.SceneManagement.LoadSceneMode.Additive);
    }

    public virtual void Unload()
    {
        if (!IsLoaded || IsUnloading) return;

        IsUnloading = true;

        // The flags are reset and events raised only once the async unload finishes.
        UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(SceneName)
            .completed += _ => unloadingDone();

		// The counterpart is looked up right after the unload starts, while its scene is still
		// present, so it can react before it is destroyed.
		var counterpart = GetCounterpart();
		
		if (counterpart)
			counterpart.UnloadingAsCounterpart?.Invoke();
    }

    /// <summary>
    /// If this connector's scene is already active, the connected scene is simply unloaded.
    /// Otherwise this scene becomes active first, and the scenes are repositioned after the unload
    /// completes.
    /// </summary>
    public virtual void Traverse()
	{
		if (!gameObject.scene.isLoaded)
			return;

		if (UnityEngine.SceneManagement.SceneManager.GetActiveScene() == gameObject.scene)
		{
			if (!IsLoaded || IsUnloading) return;

			IsUnloading = true;

			UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(SceneName)
				.completed += _ => unloadingDone();
		}
		else
		{
			// The active scene switches even when nothing is loaded and the method returns on the
			// next check.
			UnityEngine.SceneManagement.SceneManager.SetActiveScene(gameObject.scene);

			if (!IsLoaded) return;

			IsUnloading = true;

			UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(SceneName)
				.completed += _ =>
			{
				if (Positioning == SceneConnectorCore.ScenePositioning.Dynamic)
				{
					// Shifting by the negated position moves this connector to the world origin.
					// For example, a connector at (10,0,5) moves every scene not ending in "SCI"
					// by (-10,0,-5).
					SceneConnectorCore.SceneConnectorUtilities.MoveAllScenes(-transform.position);
					// The transforms were moved directly, so colliders are synced before the next
					// physics query.
					UnityEngine.Physics.SyncTransforms();
				}
				else if (Positioning == SceneConnectorCore.ScenePositioning.Teleport)
				{
					// flip is false here, so the scene is turned back to the stored rotation with
					// no half turn.
					SceneConnectorCore.SceneConnectorUtilities.TeleportScene(_originalPosition, _originalRotation, transform, Rotation, false);
					UnityEngine.Physics.SyncTransforms();
				}

				unloadingDone();
			};
		}

		var counterpart = GetCounterpart();

		if (counterpart)
			counterpart.UnloadingAsCounterpart?.Invoke();
	}

	public virtual void TraverseCounterpart()
	{
		GetCounterpart()?.Traverse();
	}

	public bool AlignScene(Vector3 position, Quaternion rotation, bool flip)
    {
        return SceneConnectorCore.SceneConnectorUtilities.AlignScene(position, rotation, transform, Rotation, flip);
    }

    /// <summary>
    /// Returns null when no connector in the named scene matches.
    /// </summary>
    public SceneConnector GetCounterpart()
    {
        var scene = UnityEngine.SceneManagement.SceneManager.GetSceneByName(SceneName);

        return getCounterpart(scene);
    }

    /// <summary>
    /// Called on the loading connector by its counterpart's Awake. A movable counterpart has its
    /// scene aligned to this connector, with flip giving it the opposite facing. Otherwise, if this
    /// connector is movable, this side is moved onto the counterpart.
    /// </summary>
    private void loaded(SceneConnector counterpart)
    {
        if (counterpart.IsMovable)
		{
			counterpart.AlignScene(transform.position, transform.rotation, true);
			UnityEngine.Physics.SyncTransforms();
		}
		else if (IsMovable)
		{
			SceneConnectorCore.SceneConnectorUtilities.TeleportScene(counterpart.transform.position, counterpart.transform.rotation, transform, Rotation, true);
			UnityEngine.Physics.SyncTransforms();
		}

        loadingDone();
    }

    private SceneConnector getCounterpart(UnityEngine.SceneManagement.Scene scene)
    {
        // A match must be in the given scene, must name this connector's scene, and must share the
        // same Key.
        return FindObjectsOfType<SceneConnector>().FirstOrDefault(s => s.gameObject.scene == scene && s.SceneName == gameObject.scene.name && s.Key == Key);
    }

    private void loadingDone()
    {
        IsLoading = false;
        IsLoaded = true;
        IsLoadedChanged?.Invoke();
        Loaded?.Invoke();
    }

    private void unloadingDone()
    {
        IsUnloading = false;
        IsLoaded = false;
        IsLoadedChanged?.Invoke();
        Unloaded?.Invoke();
    }

	/// <summary>
	/// ExecuteInEditMode also runs Awake in the editor, so pairing only happens in play mode.
	/// </summary>
	void Awake()
	{
		if (!Application.isPlaying)
		{
			return;
		}

		_originalPosition = transform.position;
		_originalRotation = transform.rotation;

		var counterpart = GetCounterpart();

		if (counterpart)
		{
			// The connected scene already exists, so this side counts as loaded.
			IsLoaded = true;

			// If the counterpart requested the load, this Awake completes it. Otherwise both
			// scenes were already present and only the flag is set.
			if (counterpart.IsLoading)
			{
				counterpart.loaded(this);
                LoadedAsCounterpart?.Invoke();
			}
			else
			{
				counterpart.IsLoaded = true;
			}
		}
	}

    void OnDestroy()
	{
		if (!Application.isPlaying)
		{
			return;
		}

		// If the counterpart is unloading, its own unloadingDone resets its flags, so this step is
		// skipped.
		if (!IsLoaded)
			return;

		var counterpart = GetCounterpart();

		if (counterpart)
		{
			if (counterpart.IsUnloading)
				return;

			counterpart.IsLoaded = false;
		}
	}
}

namespace SceneConnectorCore
{
	public enum ScenePositioning
	{
		Static,
		Dynamic,
		Teleport
	}

	[System.Serializable]
	public class SceneRotation
	{
		/// <summary>
		/// ZAroundY gives the forward direction with an up pivot. XAroundZ gives the right
		/// direction with a forward pivot.
		/// </summary>
		public enum RotationMode
		{
			ZAroundY,
			XAroundZ
		}

		public RotationMode Axis;
		public bool Active = true;

		public UnityEngine.Vector3 GetDirection(Transform transform)
		{
			switch (Axis)
			{
				case RotationMode.ZAroundY: return transform.forward;
				case RotationMode.XAroundZ: return transform.right;
				default: return transform.forward;
			}
		}

		public Vector3 GetPivot()
		{
			switch (Axis)
			{
				case RotationMode.ZAroundY: return Vector3.up;
				case RotationMode.XAroundZ: return Vector3.forward;
				default: return Vector3.up;
			}
		}
	}

	public static class SceneConnectorUtilities
	{
		/// <summary>
		/// This is compared against the squared distance, so shifts shorter than about 0.000316
		/// units are ignored.
		/// </summary>
		private const float _dirtyEpsilon = 0.0000001f;
		/// <summary>
		/// Scenes whose names end with this suffix are never moved by the helpers below.
		/// </summary>
		private const string _staticScenePostfix = "SCI";

		public static bool AlignScene(Vector3 position, Quaternion rotation, Transform anchor, SceneRotation sceneRotation, bool flip)
		{
			return alignScene(position, rotation, anchor, sceneRotation, flip, out _, out _);
		}

		/// <summary>
		/// Returns false without touching other scenes when the anchor scene did not need to move.
		/// Otherwise the same shift and rotation are applied to every other scene not ending in
		/// "SCI".
		/// </summary>
		public static bool AlignAllScenes(Vector3 position, Quaternion rotation, Transform anchor, SceneRotation sceneRotation, bool flip)
		{
			if (!alignScene(position, rotation, anchor, sceneRotation, flip, out var deltaPosition, out var deltaRotation))
				return false;

			for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; ++i)
			{
				var scene = UnityEngine.SceneManagement.SceneManager.GetSceneAt(i);

				if (scene != anchor.gameObject.scene && !scene.name.EndsWith(_staticScenePostfix))
				{
					var rootObjects = scene.GetRootGameObjects();

					foreach (var rootObject in rootObjects)
					{
						rootObject.transform.localPosition -= deltaPosition;
						// By this point the anchor scene has already moved, so anchor.position
						// equals the target and serves as the common pivot.
						rootObject.transform.localPosition = rotatePointAroundPivot(rootObject.transform.localPosition, anchor.position, deltaRotation);
						rootObject.transform.localRotation = deltaRotation * rootObject.transform.localRotation;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Besides the anchor scene, this moves only scenes that contain no SceneConnector and do
		/// not end in "SCI".
		/// </summary>
		public static bool TeleportScene(Vector3 position, Quaternion rotation, Transform anchor, SceneRotation sceneRotation, bool flip)
		{
			if (!alignScene(position, rotation, anchor, sceneRotation, flip, out var deltaPosition, out var deltaRotation))
				return false;

			var sceneConnectors = UnityEngine.Object.FindObjectsOfType<SceneConnector>();

			for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; ++i)
			{
				var scene = UnityEngine.SceneManagement.SceneManager.GetSceneAt(i);

				if (!sceneConnectors.Any(c => c.gameObject.scene == scene) && !scene.name.EndsWith(_staticScenePostfix))
				{
					var rootObjects = scene.GetRootGameObjects();

					foreach (var rootObject in rootObjects)
					{
						rootObject.transform.localPosition -= deltaPosition;
						rootObject.transform.localPosition = rotatePointAroundPivot(rootObject.transform.localPosition, anchor.position, deltaRotation);
						rootObject.transform.localRotation = deltaRotation * rootObject.transform.localRotation;
					}
				}
			}

			return true;
		}

		public static void MoveAllScenes(Vector3 delta)
		{
			for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; ++i)
			{
				var scene = UnityEngine.SceneManagement.SceneManager.GetSceneAt(i);
				var rootObjects = scene.GetRootGameObjects();

				foreach (var rootObject in rootObjects)
				{
					if (!scene.name.EndsWith(_staticScenePostfix))
					{
						// World position is used here, unlike the local-position shifts in the
						// other helpers.
						rootObject.transform.position += delta;
					}
				}
			}
		}

		static Vector3 rotatePointAroundPivot(Vector3 point, Vector3 pivot, Quaternion rotation)
		{
			return rotation * (point - pivot) + pivot;
		}

		/// <summary>
		/// The delta is the anchor minus the target. For an anchor at (5,0,0) and a target of
		/// (2,0,0), the delta is (3,0,0), so the roots move by -3 on x and the anchor lands on the
		/// target. Rotation then happens around the anchor, so it stays in place.
		/// </summary>
		static bool alignScene(Vector3 position, Quaternion rotation, Transform anchor, SceneRotation sceneRotation, bool flip, out Vector3 deltaPosition, out Quaternion deltaRotation)
		{
			var isDirty = false;
			deltaPosition = anchor.position - position;

			if (deltaPosition.sqrMagnitude > _dirtyEpsilon)
			{
				isDirty = true;

				var rootObjects = anchor.gameObject.scene.GetRootGameObjects();

				foreach (var rootObject in rootObjects)
				{
					rootObject.transform.localPosition -= deltaPosition;
				}
			}

			if (sceneRotation.Active)
			{
				// This turns the anchor's rotation into the target rotation. flip adds a half turn
				// about the pivot axis so the two connectors face each other.
				deltaRotation = rotation * Quaternion.Inverse(anchor.rotation);

				if (flip)
				{
					deltaRotation *= Quaternion.AngleAxis(180, sceneRotation.GetPivot());
				}

				// Unity's quaternion inequality is approximate, so tiny rotations count as no
				// change.
				if (deltaRotation != Quaternion.identity)
				{
					isDirty = true;

					var rootObjects = anchor.gameObject.scene.GetRootGameObjects();

					foreach (var rootObject in rootObjects)
					{
						rootObject.transform.localPosition = rotatePointAroundPivot(rootObject.transform.localPosition, anchor.position, deltaRotation);
						rootObject.transform.localRotation = deltaRotation * rootObject.transform.localRotation;
					}
				}
			}
			else
			{
				// With an identity rotation, callers that apply the deltas to other scenes only
				// translate them.
				deltaRotation = Quaternion.identity;
			}

			return isDirty;
		}
	}
}
