/*
 * Checks how starting a round registers the enemy from config sections, and how the guaranteed
 * inside spawn behaves after landing. Each test passes config lines to StartRound, then steps
 * simulated time and counts live TaldatecAI objects through Count. Settings reach the enemy type,
 * every level's enemy list, the terminal bestiary, and the spawned instance's scan node, health
 * and audio.
 */
using System.Linq;
using Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Taldatec.Tests
{
    public class RegistrationTests : WorldTest
    {
        /// <summary>
        /// Scans the scene on each read, so it reflects spawns made by the spawner and by the test
        /// alike.
        /// </summary>
        private static int Count => Object.FindObjectsOfType<TaldatecAI>().Length;

        [Fact]
        public void Start_RegistersThePrefabLevelsBestiaryAndSettings()
        {
            StartRound("[General]", "MonsterName = Moth", "[Spawning]", "SpawnWeight = 12", "MaxCount = 3", "PowerLevel = 2",
                "[Stats]", "Health = 7", "[Audio]", "ScreamDistance = 30");
            Step(1f);

            // Registration alone spawns nothing, even after a second of stepping.
            Assert.Equal(0, Count);
            // SpawnWeight becomes the rarity of the single entry each level holds for the enemy
            // type.
            Assert.All(Round.levels, l => Assert.Equal(12, l.Enemies.Single(e => e.enemyType == Plugin.EnemyType).rarity));
            Assert.Equal("Moth", Plugin.EnemyType.enemyName);
            Assert.Equal(3, Plugin.EnemyType.MaxCount);
            Assert.Equal(2f, Plugin.EnemyType.PowerLevel);
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            Assert.Same(Plugin.InfoNode, terminal.enemyFiles[Plugin.InfoNode.creatureFileID]);
            // The terminal resolves the lowercase noun moth under the info keyword to the same
            // node.
            CompatibleNoun entry = terminal.terminalNodes.allKeywords.Single(k => k.word == "info").compatibleNouns.Single(n => n.noun.word == "moth");
            Assert.Same(Plugin.InfoNode, entry.result);

            // Spawning fails for a prefab that is not a registered network prefab.
            TaldatecAI ai = Spawn(new Vector3(0f, 0f, 40f), 0f, new Vector3(0f, 0f, 60f));
            ScanNodeProperties scan = ai.GetComponentInChildren<ScanNodeProperties>();
            Assert.Equal("Moth", scan.headerText);
            Assert.Equal(Plugin.InfoNode.creatureFileID, scan.creatureScanID);
            Assert.Equal(7, ai.enemyHP);
            Assert.Equal(30f, ai.creatureVoice.maxDistance);
            Assert.Equal(30f, ai.transform.Find("VoiceFx").GetComponent<AudioSource>().maxDistance);
        }

        [Fact]
        public void Start_AddsNoLevelEntryForSpawnWeightZero()
        {
            StartRound("[Spawning]", "SpawnWeight = 0");

            Assert.All(Round.levels, l => Assert.DoesNotContain(l.Enemies, e => e.enemyType == Plugin.EnemyType));
        }

        [Fact]
        public void Landing_SpawnsOneInsideWithinTheDelayWindowOnceARound()
        {
            // With a delay window of 2 to 4 seconds, nothing exists at 1.9 seconds, and within a
            // further 2.2 seconds (4.1 in total) exactly one AI appears on an inside AI node.
            StartRound("[Spawning]", "GuaranteedSpawnDelayMin = 2", "GuaranteedSpawnDelayMax = 4");
            Vector3[] nodes = RoundManager.Instance.insideAINodes.Select(n => n.transform.position).ToArray();

            Round.shipHasLanded = true;
            Step(1.9f);
            Assert.Equal(0, Count);
            Assert.True(StepUntil(() => Count == 1, 2.2f));
            TaldatecAI ai = Object.FindObjectOfType<TaldatecAI>();
            Assert.Contains(nodes, n => Vector3.Distance(n, ai.transform.position) < 0.01f);
            Step(5f);
            Assert.Equal(1, Count);
            Assert.Equal(1, TaldatecSpawner.SpawnedThisRound);

            // Setting shipHasLanded off for one frame and back on starts a new landing, which
            // spawns a second AI within 4.2 seconds even though the first is still alive.
            Round.shipHasLanded = false;
            Step(HostWorld.FrameTime);
            Round.shipHasLanded = true;
            Step(4.2f);
            Assert.Equal(2, Count);
        }

        [Theory]
        [InlineData("off")]
        [InlineData("client")]
        [InlineData("spawned before")]
        public void Landing_SpawnsNoneWhenOffOnAClientOrWhenOneHasSpawned(string when)
        {
            StartRound("[Spawning]", "GuaranteedSpawn = " + (when != "off"), "GuaranteedSpawnDelayMin = 2", "GuaranteedSpawnDelayMax = 2");
            if (when == "client") new GameObject("Client").AddComponent<NetworkManager>().StartClient();

            Round.shipHasLanded = true;
            Step(HostWorld.FrameTime);
            if (when == "spawned before") Spawn(new Vector3(0f, 0f, 40f), 0f, new Vector3(0f, 0f, 60f));
            Step(3f);

            Assert.Equal(when == "spawned before" ? 1 : 0, Count);
        }
    }
}
