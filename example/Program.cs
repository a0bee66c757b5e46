// The start: plays the host's part, the game and BepInEx, through the real Plugin and the stand-ins
// in stubs/. The working folder is the game's folder. Each argument spawns one upgrade box;
// "repolib:ID" spawns the modded upgrade ID.
using System;
using System.Linq;
using AlreZa;
using UnityEngine;
using UnityEngine.SceneManagement;

// The game's assembly is loaded before any plug-in starts.
Console.WriteLine("Game assembly: " + typeof(ItemUpgrade).Assembly.GetName().Name);
// As BepInEx's loader does: a game object holding the plug-in, then a frame for its Start.
var host = new GameObject("BepInEx_Manager");
host.AddComponent<Plugin>();
Engine.RunFrames(1);
var boxes = args.Select(x => x.StartsWith("repolib:") ? UpgradeShop.Spawn("Item Upgrade " + x.Substring(8), x.Substring(8)) : UpgradeShop.Spawn(x)).ToArray();
Engine.RunFrames(4);
Print("Spawned");
SceneManager.LoadScene("Level");
Engine.RunFrames(4);
Print("After a scene load");
UnityEngine.Object.Destroy(host);
Print("After unload");

void Print(string title)
{
    Console.WriteLine(title + ":");
    foreach (var box in boxes)
    {
        var material = box.transform.GetComponentsInChildren<MeshRenderer>(true)[0].sharedMaterial!;
        var texture = material.GetTexture("_MainTex");
        Console.WriteLine("  " + box.name + ": " + material.name + " (_MainTex " + (texture != null ? texture.width + "x" + texture.height : "none") + ")");
    }
}
