// The start: runs the plugin in the stand-in host (stubs/) as BepInEx and the host game would,
// lands the ship, and shows what the Taldatec does when a player comes near.
using System;
using System.IO;
using System.Linq;
using Example;
using GameNetcodeStuff;
using Taldatec;
using UnityEngine;
using Object = UnityEngine.Object;

string config = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
HostWorld.Start(config);
string file = Path.Combine(config, Plugin.Guid + ".cfg");
// Only entry lines are counted. Save writes each entry as "Key = Value", while its section,
// comment and blank lines either start with # or lack " = ".
Console.WriteLine("Config file " + file + " holds " + File.ReadAllLines(file).Count(l => !l.StartsWith("#") && l.Contains(" = ")) + " settings.");

StartOfRound round = HostWorld.BuildRound();
HostWorld.Step(HostWorld.FrameTime);
foreach (SelectableLevel level in round.levels)
    Console.WriteLine(level.name + " inside enemies: " + string.Join(", ", level.Enemies.Select(e => e.enemyType.enemyName + " (" + e.rarity + ")")));
Terminal terminal = Object.FindObjectOfType<Terminal>();
foreach (CompatibleNoun n in terminal.terminalNodes.allKeywords.First(k => k.word == "info").compatibleNouns)
    Console.WriteLine("info " + n.noun.word + " -> bestiary file " + n.result.creatureFileID + ": " + n.result.creatureName);

round.shipHasLanded = true;
float landed = Time.time;
TaldatecAI taldatec = null;
// Steps one frame at a time until a TaldatecAI exists, and gives up after 100 s of game time since
// landing.
while (taldatec == null && Time.time - landed < 100f)
{
    HostWorld.Step(HostWorld.FrameTime);
    taldatec = Object.FindObjectOfType<TaldatecAI>();
}
HostWorld.Step(HostWorld.FrameTime);
Console.WriteLine($"Landed; a Taldatec spawned {Time.time - landed:F1} s later at {taldatec.transform.position}, "
    + $"{taldatec.transform.Find("ModelRoot").localScale.x:F2} times its model's size.");
// Runs out the rest of the 100 s since landing. Step still runs one frame if no time remains.
HostWorld.Step(100f - (Time.time - landed));
Console.WriteLine("Taldatecs after 100 s: " + Object.FindObjectsOfType<TaldatecAI>().Length);

PlayerControllerB player = round.allPlayerScripts[0];
// The offset is along the Taldatec's forward axis, so the player stands straight ahead of it.
player.transform.position = taldatec.transform.position + taldatec.transform.forward * 12f;
Console.WriteLine("Player0 stands 12 m in front of it.");
string state = null;
// This runs about 1250 frames of 0.02 s each. A line is printed only when the state name changes,
// and the first state always prints because state starts null.
for (float t = 0f; t < 25f; t += HostWorld.FrameTime)
{
    HostWorld.Step(HostWorld.FrameTime);
    if (taldatec.currentBehaviourState.name == state) continue;
    state = taldatec.currentBehaviourState.name;
    Console.WriteLine($"{t:F1} s: {state}" + (player.isPlayerDead ? " (Player0 is dead)" : ""));
}
