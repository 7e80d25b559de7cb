using System.Collections.Generic;
using System.Linq;
using SceneConnectorCore;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Xunit;

// One class only: the engine stand-in's state is one per process, and each test starts from no scene loaded.
public class SceneConnectorTests
{
	/// <summary>
	/// A fresh list for each test, since xUnit builds the class anew for every test; entries read
	/// "scene.field" in firing order.
	/// </summary>
	private readonly List<string> _events = new();
	/// <summary>
	/// A quarter turn about x keeps a floor's right at (1,0,0), so its right afterwards shows only
	/// the scene's turn about y.
	/// </summary>
	private static readonly Quaternion _tilt = Quaternion.AngleAxis(90, new Vector3(1, 0, 0));

	public SceneConnectorTests()
	{
		SceneManager.Reset();
		// A's door sits at (0,0,5) facing +z over a floor at the origin; B's door sits at
		// (10,0,-3) facing +x over a floor at (10,0,0).
		define("A", "B", 0, new Vector3(0, 0, 5), Quaternion.identity, ScenePositioning.Dynamic, "k");
		defineB(ScenePositioning.Dynamic, "k");
		SceneManager.DefineScene("Sky", () => new GameObject("Floor").transform.rotation = _tilt);
		SceneManager.DefineScene("HudSCI", () => new GameObject("Floor"));
	}

	[Fact]
	public void Load_AlignsTheLinkedSceneSoItsCounterpartFacesThisConnector()
	{
		load("A");
		var a = door("A");
		a.Load();
		Assert.True(a.IsLoading);
		SceneManager.AdvanceFrame();
		var b = a.GetCounterpart();
		near(new Vector3(0, 0, 5), b.transform.position);
		near(new Vector3(0, 0, -1), b.transform.forward);
		// B turns a quarter about y so its door's +x becomes -z: the floor's offset (0,0,3) from
		// the door becomes (3,0,0), added to the door's new spot (0,0,5).
		near(new Vector3(3, 0, 5), floor("B").position);
		near(new Vector3(0, 0, -1), floor("B").right);
		Assert.True(a.IsLoaded && b.IsLoaded && !a.IsLoading);
		Assert.Equal(new[] { "A.IsLoadedChanged", "A.Loaded", "B.LoadedAsCounterpart" }, _events);
	}

	[Fact]
	public void Load_WithStaticCounterpart_TeleportsThisSceneAndScenesWithoutConnectors()
	{
		defineB(ScenePositioning.Static, "k");
		load("A", "Sky", "HudSCI");
		var a = door("A");
		a.Load();
		SceneManager.AdvanceFrame();
		near(new Vector3(10, 0, -3), door("B").transform.position);
		near(new Vector3(10, 0, -3), a.transform.position);
		near(new Vector3(-1, 0, 0), a.transform.forward);
		// A's door turns from +z to -x, so the floor's offset (0,0,-5) becomes (5,0,0), added to
		// B's door at (10,0,-3); Sky, with the same offset, lands there too.
		near(new Vector3(15, 0, -3), floor("A").position);
		near(new Vector3(15, 0, -3), floor("Sky").position);
		near(new Vector3(0, 0, 1), floor("Sky").right);
		near(new Vector3(0, 0, 0), floor("HudSCI").position);
	}

	[Fact]
	public void SceneLoadedBesideItsCounterpart_MarksBothLoadedAndMovesNothing()
	{
		load("A");
		load("B");
		Assert.True(door("A").IsLoaded && door("B").IsLoaded);
		near(new Vector3(10, 0, -3), door("B").transform.position);
		Assert.Empty(_events);
	}

	[Fact]
	public void Unload_RemovesTheLinkedScene()
	{
		var a = loadLinked();
		_events.Clear();
		a.Unload();
		// UnloadingAsCounterpart fires at the call; the other two wait for the unloading frame.
		Assert.Equal(new[] { "B.UnloadingAsCounterpart" }, _events);
		SceneManager.AdvanceFrame();
		Assert.False(a.IsLoaded);
		Assert.Null(SceneManager.GetSceneByName("B"));
		Assert.Equal(new[] { "B.UnloadingAsCounterpart", "A.IsLoadedChanged", "A.Unloaded" }, _events);
	}

	[Fact]
	public void LinkedSceneUnloadedElsewhere_MarksConnectorNotLoaded()
	{
		var a = loadLinked();
		SceneManager.UnloadSceneAsync("B");
		SceneManager.AdvanceFrame();
		Assert.False(a.IsLoaded);
	}

	[Theory]
	[InlineData(ScenePositioning.Dynamic, 0, 0, 3, 0)]
	[InlineData(ScenePositioning.Teleport, 10, -3, 10, 0)]
	[InlineData(ScenePositioning.Static, 10, -3, 10, 0)]
	public void TraverseCounterpart_MakesItsSceneActiveAndPlacesIt(ScenePositioning positioning, float doorX, float doorZ, float floorX, float floorZ)
	{
		defineB(positioning, "k");
		var a = loadLinked();
		var b = a.GetCounterpart();
		a.TraverseCounterpart();
		SceneManager.AdvanceFrame();
		Assert.Equal("B", SceneManager.GetActiveScene().name);
		Assert.Null(SceneManager.GetSceneByName("A"));
		Assert.False(b.IsLoaded);
		near(new Vector3(doorX, 0, doorZ), b.transform.position);
		near(new Vector3(floorX, 0, floorZ), floor("B").position);
	}

	[Fact]
	public void Traverse_FromTheActiveScene_OnlyUnloadsTheLinkedScene()
	{
		var a = loadLinked();
		a.Traverse();
		// The second call adds nothing: one Unloaded, and A stays active with its door unmoved.
		a.Traverse();
		SceneManager.AdvanceFrame();
		Assert.Single(_events, "A.Unloaded");
		Assert.Equal("A", SceneManager.GetActiveScene().name);
		Assert.Null(SceneManager.GetSceneByName("B"));
		Assert.False(a.IsLoaded);
		near(new Vector3(0, 0, 5), a.transform.position);
	}

	[Fact]
	public void PlacingByHand_CarriesOtherScenesButNeverThoseEndingInSCI()
	{
		load("A", "B", "Sky", "HudSCI");
		var a = door("A");
		Assert.True(SceneConnectorUtilities.AlignAllScenes(new Vector3(10, 0, 2), Quaternion.AngleAxis(90, Vector3.up), a.transform, a.Rotation, false));
		near(new Vector3(10, 0, 2), a.transform.position);
		// A's door turns a quarter about y from +z to +x; B's floor offset (10,0,-5) from the door
		// turns to (-5,0,-10) and, added to (10,0,2), gives (5,0,-8).
		near(new Vector3(5, 0, -8), floor("B").position);
		near(new Vector3(5, 0, 2), floor("Sky").position);
		near(new Vector3(0, 0, -1), floor("Sky").right);
		near(new Vector3(0, 0, 0), floor("HudSCI").position);
		SceneConnectorUtilities.MoveAllScenes(new Vector3(-10, 0, -2));
		near(new Vector3(0, 0, 0), a.transform.position);
		near(new Vector3(-5, 0, -10), floor("B").position);
		near(new Vector3(0, 0, 0), floor("HudSCI").position);
	}

	[Fact]
	public void AlignAndTeleport_ReturnFalseWhenNothingMoved()
	{
		load("A", "Sky");
		var a = door("A");
		var (position, rotation) = (a.transform.position, a.transform.rotation);
		// Aiming at the door's own pose moves nothing, so every call returns false.
		Assert.False(a.AlignScene(position, rotation, false));
		Assert.False(SceneConnectorUtilities.AlignAllScenes(position, rotation, a.transform, a.Rotation, false));
		Assert.False(SceneConnectorUtilities.TeleportScene(position, rotation, a.transform, a.Rotation, false));
		near(new Vector3(0, 0, 0), floor("Sky").position);
	}

	[Fact]
	public void RotationAxis_PicksThePivotAndTheDirection()
	{
		load("A");
		var a = door("A");
		near(a.transform.forward, a.Rotation.GetDirection(a.transform));
		a.Rotation.Axis = SceneRotation.RotationMode.XAroundZ;
		// With XAroundZ the door's right is set against the target's, so from identity it turns
		// half about z: right becomes (-1,0,0), forward stays (0,0,1).
		Assert.True(a.AlignScene(a.transform.position, Quaternion.identity, true));
		near(new Vector3(0, 0, 1), a.transform.forward);
		near(new Vector3(-1, 0, 0), a.transform.right);
		near(a.transform.right, a.Rotation.GetDirection(a.transform));
	}

	[Fact]
	public void InactiveRotation_AlignsPositionOnly()
	{
		load("A");
		var a = door("A");
		a.Rotation.Active = false;
		// The door reaches (1,0,1) but keeps facing +z despite the target's quarter turn about y.
		Assert.True(a.AlignScene(new Vector3(1, 0, 1), Quaternion.AngleAxis(90, Vector3.up), true));
		near(new Vector3(1, 0, 1), a.transform.position);
		near(new Vector3(0, 0, 1), a.transform.forward);
	}

	[Fact]
	public void HarmlessMistakes_AreIgnored()
	{
		load("A");
		var a = door("A");
		a.Unload();
		Assert.False(a.IsUnloading);
		a.SceneName = "";
		a.Load();
		Assert.False(a.IsLoading);
		a.SceneName = "B";
		a.Load();
		// Repeated Loads, before and after the frame, must not load B twice or repeat its events.
		a.Load();
		SceneManager.AdvanceFrame();
		a.Load();
		SceneManager.AdvanceFrame();
		Assert.Equal(2, SceneManager.sceneCount);
		Assert.Equal(new[] { "A.IsLoadedChanged", "A.Loaded", "B.LoadedAsCounterpart" }, _events);
	}

	[Fact]
	public void ConnectorWithAnotherKey_IsNoCounterpart()
	{
		defineB(ScenePositioning.Dynamic, "other");
		var a = loadLinked();
		Assert.Null(a.GetCounterpart());
		// Without a matching key the connector stays loading even after B has loaded.
		Assert.True(a.IsLoading);
	}

	private void defineB(ScenePositioning positioning, string key) =>
		define("B", "A", 10, new Vector3(10, 0, -3), Quaternion.AngleAxis(90, Vector3.up), positioning, key);

	private void define(string scene, string linked, float floorX, Vector3 doorAt, Quaternion doorFacing, ScenePositioning positioning, string key)
	{
		SceneManager.DefineScene(scene, () =>
		{
			// The floor is made first so it is root [0], which floor relies on.
			var floor = new GameObject("Floor").transform;
			(floor.position, floor.rotation) = (new Vector3(floorX, 0, 0), _tilt);
			var door = new GameObject("Door").AddComponent<SceneConnector>();
			door.transform.position = doorAt;
			door.transform.rotation = doorFacing;
			(door.SceneName, door.Key, door.Positioning) = (linked, key, positioning);
			// Every public UnityEvent field gets a listener, so events added to SceneConnector are
			// logged without changing this helper.
			foreach (var field in typeof(SceneConnector).GetFields().Where(f => f.FieldType == typeof(UnityEvent)))
			{
				var unityEvent = new UnityEvent();
				unityEvent.AddListener(() => _events.Add($"{scene}.{field.Name}"));
				field.SetValue(door, unityEvent);
			}
		});
	}

	private static void load(params string[] scenes)
	{
		foreach (var scene in scenes)
			SceneManager.LoadSceneAsync(scene, LoadSceneMode.Additive);
		SceneManager.AdvanceFrame();
	}

	private static SceneConnector loadLinked()
	{
		load("A");
		var a = door("A");
		a.Load();
		SceneManager.AdvanceFrame();
		return a;
	}

	private static SceneConnector door(string scene) =>
		UnityEngine.Object.FindObjectsOfType<SceneConnector>().First(c => c.gameObject.scene.name == scene);

	private static Transform floor(string scene) => SceneManager.GetSceneByName(scene).GetRootGameObjects()[0].transform;

	/// <summary>
	/// A squared distance under 1e-6 means the points lie within 0.001 of each other.
	/// </summary>
	private static void near(Vector3 expected, Vector3 actual) =>
		Assert.True((expected - actual).sqrMagnitude < 1e-6f, $"expected {expected}, got {actual}");
}
