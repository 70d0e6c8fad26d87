// The host's part around the plugin, in the stand-in host (stubs/): what BepInEx does to start it,
// and the world the host game sets up for a round.
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using StandIn;
using Taldatec;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

namespace Example
{
    public static class HostWorld
    {
        /// <summary>
        /// Length of one frame in seconds, which is 50 frames a second. Step splits any duration
        /// into frames of this length.
        /// </summary>
        public const float FrameTime = 0.02f;
        /// <summary>How high a standing player's camera is above the feet.</summary>
        public const float EyeHeight = 1.8f;

        /// <summary>
        /// As the game starts: its shaders and network manager, the plugin created as BepInEx does,
        /// one frame, then the host.
        /// </summary>
        public static NetworkManager Start(string configFolder)
        {
            // This must be set before the plugin is created, because BaseUnityPlugin's constructor
            // builds its config file path from Paths.ConfigPath.
            Paths.ConfigPath = configFolder;
            Engine.AddShader("HDRP/Lit", "_BaseColorMap", "_BaseColor", "_Smoothness", "_Metallic", "_NormalMap");
            Engine.AddShader("HDRP/Unlit", "_UnlitColor", "_UnlitColorMap");
            // Added first, so its Awake makes it NetworkManager.Singleton before the plugin
            // exists. Prefabs must be registered before StartHost, because AddNetworkPrefab throws
            // once the manager is listening.
            NetworkManager net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Step(FrameTime);
            // The host takes client id 0 and sets IsServer, and NetworkObject.Spawn requires both.
            net.StartHost();
            return net;
        }

        /// <summary>
        /// A round: players 5 m apart (player 0 is this host's), three levels with two of the
        /// game's enemies, six inside AI nodes and the terminal with its bestiary.
        /// </summary>
        public static StartOfRound BuildRound(int players = 2)
        {
            GameObject systems = new GameObject("Systems");
            systems.AddComponent<HUDManager>();
            StartOfRound round = systems.AddComponent<StartOfRound>();
            // Player i stands at x = 5 times i, so the default two players stand at (0, 0, 0) and
            // (5, 0, 0).
            round.allPlayerScripts = Enumerable.Range(0, players).Select(i => Player(i, new Vector3(5f * i, 0f, 0f))).ToArray();
            // Player 0 becomes the local player, the only one
            // MeetsStandardPlayerCollisionConditions accepts. Because element 0 is read here,
            // players must be at least 1.
            systems.AddComponent<GameNetworkManager>().localPlayerController = round.allPlayerScripts[0];

            GameObject prefabs = new GameObject("EnemyPrefabs");
            // The inactive parent keeps the enemy templates below it inactive in the hierarchy, so
            // they never act as enemies themselves. SpawnEnemyGameObject instantiates active
            // copies of them at the scene root.
            prefabs.SetActive(false);
            AudioMixerGroup mixer = new AudioMixerGroup { name = "EnemyVoices" };
            MouthDogAI dog = Enemy<MouthDogAI>(prefabs, "Dog", mixer);
            dog.killPlayerSFX = Clip("DogBite");
            dog.enemyType.hitBodySFX = Clip("HitBody");
            CaveDwellerAI cave = Enemy<CaveDwellerAI>(prefabs, "CaveDweller", mixer);
            cave.biteSFX = Clip("CaveBite");
            // All three levels share the same two EnemyType objects. SpawnEnemyGameObject raises
            // numberSpawned on those objects, so the count covers spawns across all levels.
            round.levels = new[] { "Level1", "Level2", "Level3" }.Select(n =>
            {
                SelectableLevel level = ScriptableObject.CreateInstance<SelectableLevel>();
                level.name = n;
                level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = dog.enemyType, rarity = 40 });
                level.DaytimeEnemies.Add(new SpawnableEnemyWithRarity { enemyType = cave.enemyType, rarity = 20 });
                return level;
            }).ToArray();

            RoundManager rounds = systems.AddComponent<RoundManager>();
            rounds.insideAINodes = Enumerable.Range(0, 6).Select(i =>
            {
                GameObject node = new GameObject("AINode");
                // The six nodes lie on a 3 by 2 grid. i % 3 gives x = -20, 0 or 20, and i / 3
                // gives z = 40 or 60, so node 4 is at (0, 0, 60).
                node.transform.position = new Vector3(-20f + 20f * (i % 3), 0f, 40f + 20f * (i / 3));
                return node;
            }).ToArray();

            Terminal terminal = systems.AddComponent<Terminal>();
            TerminalKeyword info = Keyword("info");
            info.isVerb = true;
            TerminalKeyword dogWord = Keyword("dog");
            TerminalNode dogFile = ScriptableObject.CreateInstance<TerminalNode>();
            dogFile.creatureName = "Dog";
            dogFile.creatureFileID = 0;
            terminal.enemyFiles.Add(dogFile);
            // This links the noun dog to dogFile under the verb info. Program finds info by its
            // word in allKeywords, and file id 0 is dogFile's index in enemyFiles.
            info.compatibleNouns = new[] { new CompatibleNoun { noun = dogWord, result = dogFile } };
            terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            terminal.terminalNodes.allKeywords = new[] { info, dogWord };
            return round;
        }

        public static void Step(float seconds)
        {
            // Rounds to the nearest whole number of frames, with at least one. For 0.1 s, 0.1 /
            // 0.02 + 0.5 = 5.5, which gives 5 frames. A zero or negative request still runs one
            // frame.
            for (int i = Mathf.Max(1, (int)(seconds / FrameTime + 0.5f)); i > 0; i--)
                Engine.Step(FrameTime);
        }

        private static PlayerControllerB Player(int index, Vector3 at)
        {
            GameObject g = new GameObject("Player" + index);
            g.transform.position = at;
            PlayerControllerB p = g.AddComponent<PlayerControllerB>();
            // Ids follow the index, so player 0 shares the host's client id 0.
            p.actualClientId = (ulong)index;
            // EnemyAICollisionDetect passes this controller as the touching Collider.
            // MeetsStandardPlayerCollisionConditions then finds the player from it, because both
            // components sit on one GameObject.
            p.thisController = g.AddComponent<CharacterController>();
            GameObject camera = new GameObject("Camera");
            camera.transform.SetParent(g.transform, false);
            camera.transform.localPosition = new Vector3(0f, EyeHeight, 0f);
            // The camera sits EyeHeight above the feet, and CheckLineOfSightForClosestPlayer
            // measures from its position.
            p.gameplayCamera = camera.AddComponent<Camera>();
            return p;
        }

        /// <summary>
        /// The enemy's own GameObject serves as its prefab: enemyType.enemyPrefab points back at
        /// it, so a spawn clones this template together with its AI and voice.
        /// </summary>
        private static T Enemy<T>(GameObject prefabs, string name, AudioMixerGroup mixer) where T : EnemyAI
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(prefabs.transform, false);
            T ai = g.AddComponent<T>();
            ai.creatureVoice = g.AddComponent<AudioSource>();
            ai.creatureVoice.outputAudioMixerGroup = mixer;
            ai.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            ai.enemyType.enemyName = name;
            ai.enemyType.enemyPrefab = g;
            return ai;
        }

        /// <summary>
        /// 4410 samples of one channel at 44100 Hz make a clip of 0.1 s, which is not streamed.
        /// </summary>
        private static AudioClip Clip(string name) => AudioClip.Create(name, 4410, 1, 44100, false);

        private static TerminalKeyword Keyword(string word)
        {
            TerminalKeyword k = ScriptableObject.CreateInstance<TerminalKeyword>();
            k.word = word;
            return k;
        }
    }
}
