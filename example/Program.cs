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
GameObject manager = new GameObject("BepInEx_Manager");

foreach (Type type in plugin.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
    manager.AddComponent(type);

GameObject zone = new GameObject("Altar");
zone.AddComponent<ItemPlaceZone>();

GameObject blueSkull = MakeSkull("Blue Skull", ItemType.SkullBlue, zone.transform, new Vector3(1f, 2f, 3f));
GameObject redSkull = MakeSkull("Red Skull", ItemType.SkullRed, zone.transform, new Vector3(-1f, 2f, 3f));
GameObject looseSkull = MakeSkull("Loose Skull", ItemType.SkullBlue, null, new Vector3(0f, 0f, 5f));

GameObject torch = new GameObject("Torch");
torch.transform.position = new Vector3(4f, 1f, 0f);
new GameObject("Torch Mesh").transform.parent = torch.transform;
torch.transform.GetChild(0).gameObject.AddComponent<MeshRenderer>();
torch.AddComponent<Torch>();

// The game's rocket prefab is flagged before its clones wake.
GameObject rocketPrefab = new GameObject("Rocket");
rocketPrefab.AddComponent<MeshRenderer>();
rocketPrefab.AddComponent<Grenade>().rocket = true;
GameObject rocket = GameObject.Instantiate(rocketPrefab, null);

GameObject grenade = new GameObject("Grenade");
grenade.AddComponent<MeshRenderer>();
grenade.AddComponent<Grenade>();

Engine.RunFrame();
Engine.RunFrame();

foreach (GameObject item in new[] { blueSkull, redSkull, looseSkull, torch, rocket, grenade })
    Report(item);

// The player picks up the blue skull, holds it, puts it down and picks it up again.
ItemIdentifier held = blueSkull.GetComponent<ItemIdentifier>();

foreach (bool pickedUp in new[] { true, true, true, false, true })
{
    held.pickedUp = pickedUp;
    Console.WriteLine(pickedUp ? "Blue Skull is held." : "Blue Skull is put down.");
    Engine.RunFrame();
}

static GameObject MakeSkull(string name, ItemType type, Transform parent, Vector3 position)
{
    GameObject skull = new GameObject(name);
    skull.transform.parent = parent;
    skull.transform.position = position;
    skull.AddComponent<MeshRenderer>();
    skull.AddComponent<ModifyMaterial>();
    skull.AddComponent<ItemIdentifier>().itemType = type;
    skull.AddComponent<Skull>();
    return skull;
}

static void Report(GameObject item)
{
    Renderer[] renderers = item.transform.GetComponentsInChildren<Renderer>();
    Console.WriteLine(item.name + ": renderers " + (renderers.All(r => r.enabled) ? "on" : "off"));

    foreach (Transform part in item.transform.GetComponentsInChildren<Transform>().Skip(1).Where(t => t.name.EndsWith("(Clone)")))
    {
        Console.WriteLine("  wears " + part.name + " at world " + part.position + ", local rotation "
            + part.localRotation.eulerAngles + ", local scale " + part.localScale);
    }
}
