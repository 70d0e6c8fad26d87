using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using GameNetcodeStuff;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The stand-in host is one process-wide world, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Taldatec.Tests
{
    /// <summary>
    /// Each test starts from an empty world and its own config folder; the host, its round and
    /// the plugin are joined as the example joins them.
    /// </summary>
    public abstract class WorldTest : IDisposable
    {
        protected readonly string ConfigFolder = Directory.CreateTempSubdirectory("taldatec").FullName;
        protected NetworkManager Host;
        protected StartOfRound Round;

        protected WorldTest()
        {
            Clear();
        }

        public void Dispose() => Clear();

        private static void Clear()
        {
            foreach (GameObject g in Object.FindObjectsOfType<GameObject>(true)) Object.Destroy(g);
            Engine.Step(0f);
            // The plugin's statics start afresh too, as in a new game.
            typeof(TaldatecAssets).GetField("_searchedVanilla", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            TaldatecAssets.Crunches = new List<AudioClip>();
        }

        /// <summary>Starts the host with these lines already in the config file, then builds a round.</summary>
        protected void StartRound(params string[] configLines)
        {
            File.WriteAllLines(Path.Combine(ConfigFolder, Plugin.Guid + ".cfg"), configLines);
            Host = HostWorld.Start(ConfigFolder);
            Round = HostWorld.BuildRound();
            Step(HostWorld.FrameTime);
        }

        protected PlayerControllerB Player(int index) => Round.allPlayerScripts[index];

        /// <summary>Spawns one as the game does and lets it start; it roams toward the node given.</summary>
        protected TaldatecAI Spawn(Vector3 at, float yRot, Vector3 roamTo)
        {
            RoundManager.Instance.insideAINodes[0].transform.position = roamTo;
            RoundManager.Instance.insideAINodes = RoundManager.Instance.insideAINodes.Take(1).ToArray();
            ulong id = RoundManager.Instance.SpawnEnemyGameObject(at, yRot, -1, Plugin.EnemyType).NetworkObjectId;
            Step(HostWorld.FrameTime);
            return Host.SpawnManager.SpawnedObjects[id].GetComponent<TaldatecAI>();
        }

        /// <summary>Puts a spawned item in the player's hands.</summary>
        protected static GrabbableObject Give(PlayerControllerB player, bool scrap)
        {
            GameObject g = new GameObject(scrap ? "Scrap" : "Flashlight");
            GrabbableObject item = g.AddComponent<GrabbableObject>();
            g.AddComponent<NetworkObject>().Spawn();
            item.itemProperties = ScriptableObject.CreateInstance<Item>();
            item.itemProperties.isScrap = scrap;
            item.isHeld = true;
            item.playerHeldBy = player;
            item.parentObject = player.transform;
            player.currentlyHeldObjectServer = item;
            return item;
        }

        protected static void Step(float seconds) => HostWorld.Step(seconds);

        /// <summary>Steps until the condition holds, for at most the given seconds.</summary>
        protected static bool StepUntil(Func<bool> condition, float seconds)
        {
            for (float t = 0f; t < seconds && !condition(); t += HostWorld.FrameTime) Step(HostWorld.FrameTime);
            return condition();
        }

        protected static string State(TaldatecAI ai) => ai.currentBehaviourState.name;
    }
}
