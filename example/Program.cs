// The host's part and no more: loads the plug-in as the loader does, places the player's camera and
// one portal for each tag given, runs the game's frames, then prints what a player would see.
// -batchmode among the arguments makes this a dedicated server, as the game's server is started.
using System;
using System.Linq;
using SauronEyePortal;
using UnityEngine;

string[] tags = args.Where(arg => arg != "-batchmode").ToArray();
if (tags.Length == 0) tags = new[] { "SAURON" };

new GameObject("BepInEx_Manager").AddComponent<SauronEyePortalPlugin>();
GameObject player = new GameObject("Main Camera");
player.AddComponent<Camera>();
TeleportWorld[] portals = tags.Select(TeleportWorld.Create).ToArray();
for (int i = 0; i < portals.Length; i++) portals[i].transform.localPosition = new Vector3(6f * i, 0f, 10f);

// Five seconds of game time at 60 frames a second, the player slowly turning.
for (int frame = 0; frame < 300; frame++)
{
    player.transform.rotation = Quaternion.Euler(0f, frame * 0.1f, 0f);
    EngineLoop.RunFrame(1f / 60f);
}

foreach (TeleportWorld portal in portals)
{
    Console.WriteLine();
    Console.WriteLine("Portal \"" + portal.GetText() + "\": m_target_found " + (portal.m_target_found.activeSelf ? "shown" : "hidden"));
    Print(portal.transform, 1);
}

static void Print(Transform node, int depth)
{
    string line = new string(' ', 2 * depth) + node.name + (node.gameObject.activeSelf ? "" : " (inactive)") + " at " + node.localPosition + " scale " + node.localScale;
    foreach (Renderer renderer in node.gameObject.GetComponents<Renderer>()) line += ", " + renderer.GetType().Name + (renderer.enabled ? " enabled" : " hidden");
    foreach (ParticleSystem particles in node.gameObject.GetComponents<ParticleSystem>()) line += ", " + particles.particleCount + " particles";
    Console.WriteLine(line);
    foreach (Transform child in node) Print(child, depth + 1);
}
