// Plays the engine's part: two scenes linked by one key; the first loads the second, then the player traverses.
using System;
using SceneConnectorCore;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

// Each definition runs afresh at every load of its scene and makes one floor and one door whose
// key, "gate", matches the other scene's door.
SceneManager.DefineScene("Hall", () => build("Hall", "Yard", new Vector3(0, 0, 0), new Vector3(0, 0, 5), Quaternion.identity));
SceneManager.DefineScene("Yard", () => build("Yard", "Hall", new Vector3(10, 0, 0), new Vector3(10, 0, -3), Quaternion.AngleAxis(90, Vector3.up)));

SceneManager.LoadSceneAsync("Hall", LoadSceneMode.Additive);
// Runs the queued load, so Hall and its door exist before the search below; without it the array
// is empty and [0] throws.
SceneManager.AdvanceFrame();
var hallDoor = UnityEngine.Object.FindObjectsOfType<SceneConnector>()[0];
// Load only starts loading Yard, so the loop advances frames until the connector reports it done.
hallDoor.Load();
while (hallDoor.IsLoading) SceneManager.AdvanceFrame();
print("After Hall door's Load():");

// Yard's door is found because it shares the key "gate"; the tests show that a door with another
// key gives null.
var yardDoor = hallDoor.GetCounterpart();
yardDoor.Traverse();
while (yardDoor.IsUnloading) SceneManager.AdvanceFrame();
print("After Yard door's Traverse():");

static void build(string scene, string linked, Vector3 floorAt, Vector3 doorAt, Quaternion doorFacing)
{
	new GameObject("Floor").transform.position = floorAt;
	var door = new GameObject("Door").AddComponent<SceneConnector>();
	door.transform.position = doorAt;
	door.transform.rotation = doorFacing;
	door.SceneName = linked;
	door.Key = "gate";
	door.Positioning = ScenePositioning.Dynamic;
	// Each event gets its own UnityEvent, so a printed line names the scene whose door raised it.
	door.IsLoadedChanged = log(scene, "IsLoadedChanged");
	door.Loaded = log(scene, "Loaded");
	door.Unloaded = log(scene, "Unloaded");
	door.LoadedAsCounterpart = log(scene, "LoadedAsCounterpart");
	door.UnloadingAsCounterpart = log(scene, "UnloadingAsCounterpart");
}

static UnityEvent log(string scene, string name)
{
	var unityEvent = new UnityEvent();
	unityEvent.AddListener(() => Console.WriteLine($"  event: {scene} door {name}"));
	return unityEvent;
}

static void print(string heading)
{
	Console.WriteLine(heading);
	// Marks the active scene, so the effect of Traverse on it is visible in the second listing.
	for (var i = 0; i < SceneManager.sceneCount; ++i)
	{
		var scene = SceneManager.GetSceneAt(i);
		foreach (var root in scene.GetRootGameObjects())
			Console.WriteLine($"  {scene.name}{(scene == SceneManager.GetActiveScene() ? " (active)" : "")} {root.name}: at {root.transform.position}, facing {root.transform.forward}");
	}
}
