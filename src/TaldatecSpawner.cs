using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace Taldatec
{
    /// <summary>
    /// Tells the game about the Taldatec as the game's parts appear: the network prefab before the
    /// host starts, the spawn lists, the bestiary. On the host it also runs the guaranteed spawn.
    /// </summary>
    internal class TaldatecSpawner : MonoBehaviour
    {
        /// <summary>
        /// Counted in TaldatecAI.Start on the server, and reset at each landing.
        /// </summary>
        public static int SpawnedThisRound;

        private NetworkManager _prefabAddedTo;
        private StartOfRound _levelsAddedTo;
        private Terminal _terminalAddedTo;
        private bool _landed;
        private bool _spawnPending;
        private float _spawnAt;

        private void Update()
        {
            NetworkManager net = NetworkManager.Singleton;
            // Netcode takes new prefabs only while it is not running.
            if (net != null && net != _prefabAddedTo && !net.IsListening)
            {
                net.AddNetworkPrefab(Plugin.EnemyType.enemyPrefab);
                _prefabAddedTo = net;
                Plugin.Log.LogInfo("Registered the network prefab.");
            }

            StartOfRound round = StartOfRound.Instance;
            if (round != null && round != _levelsAddedTo)
            {
                _levelsAddedTo = round;
                AddToLevels(round);
            }

            Terminal terminal = _terminalAddedTo != null ? _terminalAddedTo : FindObjectOfType<Terminal>();
            if (terminal != null && terminal != _terminalAddedTo)
            {
                _terminalAddedTo = terminal;
                AddToBestiary(terminal);
            }

            if (round != null)
                UpdateGuaranteedSpawn(round, net);
        }

        private static void AddToLevels(StartOfRound round)
        {
            int weight = Plugin.Cfg.SpawnWeight.Value;
            // A weight of 0 leaves natural spawning off; the guaranteed spawn still applies.
            if (weight <= 0) return;
            foreach (SelectableLevel level in round.levels)
            {
                if (level == null || level.Enemies.Any(e => e.enemyType == Plugin.EnemyType)) continue;
                level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = Plugin.EnemyType, rarity = weight });
            }
            Plugin.Log.LogInfo("Added to the inside enemies of " + round.levels.Length + " levels with weight " + weight + ".");
        }

        /// <summary>
        /// The file's ID is its index in enemyFiles, and the keyword under the "info" verb lets
        /// "info &lt;name&gt;" find it.
        /// </summary>
        private static void AddToBestiary(Terminal terminal)
        {
            TerminalNode node = Plugin.InfoNode;
            if (!terminal.enemyFiles.Contains(node))
            {
                node.creatureFileID = terminal.enemyFiles.Count;
                terminal.enemyFiles.Add(node);
            }

            TerminalKeyword[] keywords = terminal.terminalNodes.allKeywords;
            TerminalKeyword info = keywords.FirstOrDefault(k => k.word == "info");
            string word = Plugin.Cfg.MonsterName.Value.ToLowerInvariant();
            if (info == null || keywords.Any(k => k.word == word)) return;

            TerminalKeyword noun = ScriptableObject.CreateInstance<TerminalKeyword>();
            noun.name = "TaldatecKeyword";
            noun.word = word;
            noun.defaultVerb = info;
            terminal.terminalNodes.allKeywords = keywords.Append(noun).ToArray();
            info.compatibleNouns = info.compatibleNouns.Append(new CompatibleNoun { noun = noun, result = node }).ToArray();
            Plugin.Log.LogInfo("Added bestiary file " + node.creatureFileID + " under '" + word + "'.");
        }

        /// <summary>
        /// At each landing the host draws one time in the delay window; then, if none has spawned
        /// yet, one Taldatec spawns at a random inside node.
        /// </summary>
        private void UpdateGuaranteedSpawn(StartOfRound round, NetworkManager net)
        {
            if (round.shipHasLanded && !_landed && net != null && net.IsServer)
            {
                SpawnedThisRound = 0;
                _spawnAt = Time.time + Random.Range(Plugin.Cfg.GuaranteedSpawnDelayMin.Value, Plugin.Cfg.GuaranteedSpawnDelayMax.Value);
                _spawnPending = true;
            }
            _landed = round.shipHasLanded;
            // Leaving the moon ends the round and its pending spawn.
            if (!_landed) _spawnPending = false;
            if (!_spawnPending || Time.time < _spawnAt) return;

            _spawnPending = false;
            GameObject[] nodes = RoundManager.Instance != null ? RoundManager.Instance.insideAINodes : null;
            if (!Plugin.Cfg.GuaranteedSpawn.Value || SpawnedThisRound > 0 || nodes == null || nodes.Length == 0) return;
            Vector3 at = nodes[Random.Range(0, nodes.Length)].transform.position;
            RoundManager.Instance.SpawnEnemyGameObject(at, Random.Range(0f, 360f), -1, Plugin.EnemyType);
            Plugin.Log.LogInfo("Guaranteed spawn at " + at + ".");
        }
    }
}
