// The host's part: loads the plug-in as the BepInEx mod loader does, then plays the game's side on the
// Unity stand-in and prints what became of each item.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

// The mod loader adds every BepInPlugin class of the plug-in's DLL to its own GameObject.
Assembly plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "CustomSkulls.dll"));

foreach (Type type in plugin.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
    new GameObject("BepInEx_Manager").AddComponent(type);

Transform zone = new GameObject("Altar").AddComponent<ItemPlaceZone>().transform;
GameObject blueSkull = MakeItem("Blue Skull", zone, new Vector3(1f, 2f, 3f), ItemType.SkullBlue);
GameObject redSkull = MakeItem("Red Skull", zone, new Vector3(-1f, 2f, 3f), ItemType.SkullRed);
GameObject looseSkull = MakeItem("Loose Skull", null, new Vector3(0f, 0f, 5f), ItemType.SkullBlue);
GameObject torch = MakeItem("Torch", null, new Vector3(4f, 1f, 0f));
torch.AddComponent<Torch>();

// The game's rocket prefab is flagged before its clones wake.
GameObject rocketPrefab = MakeItem("Rocket", null, Vector3.zero);
rocketPrefab.AddComponent<Grenade>().rocket = true;
GameObject rocket = GameObject.Instantiate(rocketPrefab, null);
GameObject grenade = MakeItem("Grenade", null, Vector3.zero);
grenade.AddComponent<Grenade>();
Engine.RunFrame();

foreach (GameObject item in new[] { blueSkull, redSkull, looseSkull, torch, rocket, grenade })
{
    Console.WriteLine(item.name + ": renderer " + (item.GetComponent<Renderer>().enabled ? "on" : "off"));

    foreach (Transform model in item.transform.GetComponentsInChildren<Transform>().Skip(1))
        Console.WriteLine($"  wears {model.name} at world {model.position}, local rotation " +
                          $"{model.localRotation.eulerAngles}, local scale {model.localScale}");
}

// The player picks up the blue skull, holds it, puts it down and picks it up again.
foreach (bool held in new[] { true, true, false, true })
{
    blueSkull.GetComponent<ItemIdentifier>().pickedUp = held;
    Console.WriteLine(held ? "Blue Skull is held." : "Blue Skull is put down.");
    Engine.RunFrame();
}

static GameObject MakeItem(string name, Transform parent, Vector3 position, ItemType? skull = null)
{
    GameObject item = new GameObject(name);
    item.transform.parent = parent;
    item.transform.position = position;
    item.AddComponent<MeshRenderer>();

    // A skull's parts are in place before it wakes, as in the game's prefab.
    if (skull != null)
    {
        item.AddComponent<ModifyMaterial>();
        item.AddComponent<ItemIdentifier>().itemType = skull.Value;
        item.AddComponent<Skull>();
    }

    return item;
}
