using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace Taldatec
{
    /// <summary>
    /// The start: BepInEx creates this once. Awake loads the settings and assets, builds the enemy
    /// and hands it to TaldatecSpawner, which registers it with the game and runs the guaranteed
    /// spawn.
    /// </summary>
    [BepInPlugin(Guid, "Taldatec", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "taldatec.enemy";
        /// <summary>
        /// A prefab made at run time gets no hash from the editor, and Netcode matches prefabs
        /// across peers by it, so every peer must use this same value.
        /// </summary>
        private const uint PrefabHash = 0x7A1DA7EC;

        internal static ManualLogSource Log;
        internal static TaldatecConfig Cfg;
        internal static EnemyType EnemyType;
        internal static TerminalNode InfoNode;

        private void Awake()
        {
            Log = Logger;
            Cfg = new TaldatecConfig(Config);
            TaldatecAssets.Load(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            Log.LogInfo("Loaded model (" + TaldatecAssets.Model.Bones.Count + " bones), textures and "
                + TaldatecAssets.Voices.Count + " voices.");

            EnemyType = ScriptableObject.CreateInstance<EnemyType>();
            EnemyType.name = "TaldatecType";
            EnemyType.enemyName = Cfg.MonsterName.Value;
            EnemyType.MaxCount = Cfg.MaxCount.Value;
            EnemyType.PowerLevel = Cfg.PowerLevel.Value;
            EnemyType.canDie = true;
            EnemyType.enemyPrefab = BuildPrefab();

            InfoNode = ScriptableObject.CreateInstance<TerminalNode>();
            InfoNode.name = "TaldatecFile";
            InfoNode.creatureName = Cfg.MonsterName.Value;
            InfoNode.clearPreviousText = true;
            InfoNode.displayText = Cfg.MonsterName.Value + "\n\n"
                + "A tall, pale figure that wanders the facility. It runs at anyone carrying scrap, knocks "
                + "them down and eats the scrap. Anyone else it walks toward slowly; if it reaches them it "
                + "carries them off and eats them. After a meal it ignores people for a while.\n\n";

            // The spawner outlives scene changes and watches for the game's parts each frame.
            GameObject spawner = new GameObject("TaldatecSpawner");
            DontDestroyOnLoad(spawner);
            spawner.AddComponent<TaldatecSpawner>();
        }

        /// <summary>
        /// Builds the enemy from the model under an inactive holder, so the prefab itself never
        /// runs while its clones do.
        /// </summary>
        private static GameObject BuildPrefab()
        {
            GameObject holder = new GameObject("TaldatecPrefabs");
            holder.SetActive(false);
            DontDestroyOnLoad(holder);

            GameObject root = Child(holder, "Taldatec");
            NetworkObject networkObject = root.AddComponent<NetworkObject>();
            typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(networkObject, PrefabHash);
            root.AddComponent<NavMeshAgent>();
            TaldatecAI ai = root.AddComponent<TaldatecAI>();
            ai.enemyType = EnemyType;
            ai.enemyHP = Cfg.Health.Value;
            ai.AIIntervalTime = 0.2f;
            // In the order of TaldatecAI's state constants, Roaming (0) to Fed (6).
            ai.enemyBehaviourStates = new[] { "Roaming", "Staring", "Stalking", "Rushing", "EatingScrap", "Carrying", "Fed" }
                .Select(n => new EnemyBehaviourState { name = n }).ToArray();
            ai.creatureVoice = VoiceSource(root);
            ai.creatureSFX = root.AddComponent<AudioSource>();
            ai.creatureSFX.spatialBlend = 1f;

            GameObject model = Child(root, "ModelRoot");
            TaldatecModelData data = TaldatecAssets.Model;
            Transform[] bones = new Transform[data.Bones.Count];
            for (int i = 0; i < bones.Length; i++)
            {
                TaldatecModelData.Bone b = data.Bones[i];
                bones[i] = Child(b.Parent < 0 ? model : bones[b.Parent].gameObject, b.Name).transform;
                bones[i].localPosition = b.Position;
                bones[i].localRotation = b.Rotation;
            }
            ai.eye = bones.First(b => b.name == "Eye");

            Mesh mesh = new Mesh { name = "Taldatec" };
            mesh.vertices = data.Positions;
            mesh.normals = data.Normals;
            mesh.uv = data.Uvs;
            mesh.boneWeights = data.BoneIndices.Select(i => new BoneWeight { boneIndex0 = i, weight0 = 1f }).ToArray();
            // Each bind pose takes the mesh's space (ModelRoot) into its bone's space at rest.
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * model.transform.localToWorldMatrix).ToArray();
            mesh.subMeshCount = data.Triangles.Count;
            for (int i = 0; i < data.Triangles.Count; i++)
                mesh.SetTriangles(data.Triangles[i], i);
            SkinnedMeshRenderer body = model.AddComponent<SkinnedMeshRenderer>();
            body.sharedMesh = mesh;
            body.bones = bones;
            body.rootBone = bones[0];

            GameObject collision = Child(root, "Collision");
            collision.AddComponent<BoxCollider>().isTrigger = true;
            collision.AddComponent<EnemyAICollisionDetect>().mainScript = ai;

            ScanNodeProperties scan = Child(root, "ScanNode").AddComponent<ScanNodeProperties>();
            scan.headerText = Cfg.MonsterName.Value;
            scan.subText = "";
            scan.nodeType = 1;
            scan.minRange = 1;
            scan.maxRange = 80;
            scan.requiresLineOfSight = true;

            // A flat quad facing up, for the radar camera that looks down on the map.
            GameObject dot = Child(root, "RadarDot");
            Mesh quad = new Mesh { name = "TaldatecRadarDot" };
            quad.vertices = new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, -0.5f) };
            quad.subMeshCount = 1;
            quad.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            dot.AddComponent<MeshFilter>().sharedMesh = quad;
            dot.AddComponent<MeshRenderer>();

            VoiceSource(Child(root, "VoiceFx"));
            return root;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent.transform, false);
            return g;
        }

        /// <summary>3D, fading out linearly to nothing at ScreamDistance.</summary>
        private static AudioSource VoiceSource(GameObject g)
        {
            AudioSource s = g.AddComponent<AudioSource>();
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.maxDistance = Cfg.ScreamDistance.Value;
            return s;
        }
    }
}
