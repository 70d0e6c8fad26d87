/*
 * Loads the monster's embedded model, textures and scream sound, derives voice pieces and crunch
 * sounds from them, and hands out materials and clips through static members shared by the whole
 * mod. Load has to run before anything else here, because GetMaterial reads the textures it sets
 * and ApplyMaterials reads Model. Materials are built on first request and cached by name. Each
 * one is fitted to whichever shader is found, and both HDRP and Standard property names are
 * written through SetIfHas. SetupAudio searches the levels' enemy prefabs once for a mixer group,
 * a hit sound and bite sounds, then routes each monster's audio sources through that mixer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace Taldatec
{
    internal static class TaldatecAssets
    {
        /// <summary>
        /// Set by Load; its Materials list of names decides, slot by slot, which cached material
        /// ApplyMaterials puts on each skinned renderer.
        /// </summary>
        public static TaldatecModelData Model;
        public static Texture2D SkinTex, ClothesTex, ShoesTex;
        /// <summary>
        /// Load replaces this list with the scream's pieces, and after Load it always holds at
        /// least one clip, so RandomVoice can index it.
        /// </summary>
        public static List<AudioClip> Voices = new List<AudioClip>();
        /// <summary>
        /// Load appends three synthesized clips. SetupAudio may replace the list with the borrowed
        /// bite sounds followed by the first entry of the current list.
        /// </summary>
        public static List<AudioClip> Crunches = new List<AudioClip>();
        public static AudioClip Scream, LoudestVoice, Silence;
        /// <summary>
        /// Built lazily by RadarMaterial and reused after that.
        /// </summary>
        private static Material _radar;
        private static UnityEngine.Audio.AudioMixerGroup _mixer;
        /// <summary>
        /// Set before the vanilla search runs, so the search happens at most once per game session
        /// even if it finds nothing.
        /// </summary>
        private static bool _searchedVanilla;

        /// <summary>
        /// Manifest names are the root namespace plus the file name, hence the "Taldatec." prefix. A
        /// missing resource throws here rather than returning null, so Load fails at the missing
        /// asset.
        /// </summary>
        private static byte[] Resource(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Taldatec." + name))
            {
                if (s == null) throw new FileNotFoundException("embedded resource missing: " + name);
                // Copying into a MemoryStream gives the whole resource as one array, whatever the
                // length of the manifest stream.
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// The 2x2 size is only a placeholder: LoadImage resizes the texture to the image, and
        /// passing true marks it non-readable after upload. The constructor's mipmap flag is what
        /// gives trilinear filtering levels to blend.
        /// </summary>
        private static Texture2D LoadTexture(string name)
        {
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            t.name = "Taldatec_" + name;
            ImageConversion.LoadImage(t, Resource(name), true);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            return t;
        }

        /// <summary>
        /// Order matters here. The scream must exist before Amplify, it must be amplified before it
        /// is split, so every voice piece carries the boost, and Voices must be filled before
        /// LoudestVoice is picked.
        /// </summary>
        public static void Load(string pluginDir)
        {
            using (MemoryStream ms = new MemoryStream(Resource("taldatec_model.bin")))
                Model = ModelLoader.Load(ms);

            SkinTex = LoadTexture("skin.jpg");
            ClothesTex = LoadTexture("clothes.jpg");
            ShoesTex = LoadTexture("shoes.jpg");

            Silence = AudioLoader.CreateSilence();

            // A scream sound in the mod folder wins; if there is none the
            // embedded one is used.
            Scream = AudioLoader.LoadFirst(pluginDir, "scream");
            if (Scream != null)
                Plugin.Log.LogInfo("Using custom scream sound '" + Scream.name + "' from the mod folder.");
            else
                Scream = AudioLoader.LoadWav(Resource("scream.wav"), "TaldatecScream");

            // VoiceVolume (0..4) is applied with AudioLoader.Amplify.
            AudioLoader.Amplify(Scream, Mathf.Clamp(Plugin.Cfg.VoiceVolume.Value, 0f, 4f));

            // The scream split into pieces at its silences.
            Voices = AudioLoader.SplitBySilence(Scream, 0.35f);
            // If the split yields no pieces, the whole scream becomes the only voice.
            if (Voices.Count == 0)
            {
                Voices.Add(Scream);
            }

            // Loudest of the pieces.
            LoudestVoice = Voices.OrderByDescending(Loudness).First();

            // Synthesized crunch variants.
            for (int i = 0; i < 3; i++)
                Crunches.Add(AudioLoader.CreateCrunch(11 + i * 7));
        }

        /// <summary>
        /// Mean square of all samples across channels, times the clip length capped at 2 seconds.
        /// Example: a constant amplitude of 0.5 gives 0.25; over 1 s that scores 0.25, while a 4 s
        /// clip scores 0.25 × 2 = 0.5. Max(1, …) keeps an empty clip from dividing by zero.
        /// </summary>
        private static float Loudness(AudioClip c)
        {
            float[] d = new float[c.samples * c.channels];
            c.GetData(d, 0);
            double sum = 0;
            foreach (float x in d) sum += x * x;
            // Mean square weighted by length (capped at 2 seconds).
            return (float)(sum / Mathf.Max(1, d.Length)) * Mathf.Min(c.length, 2f);
        }

        /// <summary>
        /// The integer overload of Random.Range excludes its upper bound, so every index from 0 to
        /// Count-1 can be picked.
        /// </summary>
        public static AudioClip RandomVoice()
        {
            return Voices[UnityEngine.Random.Range(0, Voices.Count)];
        }

        public static AudioClip RandomCrunch()
        {
            return Crunches[UnityEngine.Random.Range(0, Crunches.Count)];
        }

        /// <summary>
        /// Cache keyed by material name, filled by GetMaterial.
        /// </summary>
        private static readonly Dictionary<string, Material> _materials
            = new Dictionary<string, Material>();
        // HDRP/Lit material with the given texture; without that shader a
        // player material (or Standard) is copied instead.
        private static Material NewLit(string name, Texture2D tex, float smoothness)
        {
            // The fallback chain is HDRP/Lit first, then a copy of the first player's model
            // material, then the Standard shader.
            Shader lit = Shader.Find("HDRP/Lit");
            Material m;
            if (lit != null)
            {
                m = new Material(lit);
            }
            else
            {
                Plugin.Log.LogWarning("HDRP/Lit shader not found, copying a player material instead.");
                SkinnedMeshRenderer src = StartOfRound.Instance != null
                    && StartOfRound.Instance.allPlayerScripts.Length > 0
                    ? StartOfRound.Instance.allPlayerScripts[0].thisPlayerModel : null;
                m = src != null ? new Material(src.sharedMaterial)
                                : new Material(Shader.Find("Standard"));
                // The copied player material's normal map is cleared, so it is not laid over this
                // monster's texture.
                if (m.HasProperty("_NormalMap")) m.SetTexture("_NormalMap", null);
                m.DisableKeyword("_NORMALMAP");
            }
            m.name = "Taldatec_" + name;
            // Writing both the HDRP and the Standard names lets one routine serve any of the three
            // shaders, because SetIfHas skips the properties the shader lacks.
            SetIfHas(m, "_BaseColorMap", tex);
            SetIfHas(m, "_MainTex", tex);
            SetIfHas(m, "_BaseColor", Color.white);
            SetIfHas(m, "_Color", Color.white);
            SetIfHas(m, "_Smoothness", smoothness);
            SetIfHas(m, "_Metallic", 0f);
            return m;
        }

        public static Material GetMaterial(string name)
        {
            // The `m != null` test also fails for a material Unity has destroyed, so that material
            // is built again rather than returned. Any name other than the three known ones gets a
            // gray texture with smoothness 0.20.
            if (_materials.TryGetValue(name, out Material m) && m != null) return m;
            m = name switch
            {
                "Skin" => NewLit(name, SkinTex, 0.32f),
                "Clothes" => NewLit(name, ClothesTex, 0.12f),
                "Shoes" => NewLit(name, ShoesTex, 0.25f),
                _ => NewLit(name, Texture2D.grayTexture, 0.20f),
            };
            _materials[name] = m;
            return m;
        }

        public static Material RadarMaterial
        {
            get
            {
                // Unity's null test also treats a destroyed material as missing, which triggers a
                // rebuild. In the fallback, the skin copy keeps its shader, and only the colour
                // and texture properties it has are overwritten.
                if (_radar != null) return _radar;
                // Red HDRP/Unlit dot; falls back to a copy of the skin material.
                Shader hdrpUnlit = Shader.Find("HDRP/Unlit");
                _radar = hdrpUnlit != null
                    ? new Material(hdrpUnlit)
                    : new Material(GetMaterial("Skin"));
                _radar.name = "TaldatecRadarDot";
                SetIfHas(_radar, "_UnlitColor", Color.red);
                SetIfHas(_radar, "_BaseColorMap", Texture2D.whiteTexture);
                SetIfHas(_radar, "_BaseColor", Color.red);
                SetIfHas(_radar, "_Color", Color.red);
                return _radar;
            }
        }

        private static void SetIfHas(Material m, string prop, Texture t)
        {
            if (m.HasProperty(prop)) m.SetTexture(prop, t);
        }

        private static void SetIfHas(Material m, string prop, Color c)
        {
            if (m.HasProperty(prop)) m.SetColor(prop, c);
        }

        private static void SetIfHas(Material m, string prop, float f)
        {
            if (m.HasProperty(prop)) m.SetFloat(prop, f);
        }

        /// <summary>
        /// Assigns the model's materials to the body and the radar material
        /// to the radar dot.
        /// </summary>
        public static void ApplyMaterials(GameObject root)
        {
            // The `true` argument includes inactive children. Each skinned renderer gets the full
            // array in Model.Materials order, so submesh i shows the material named by entry i.
            foreach (SkinnedMeshRenderer r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                r.sharedMaterials = Model.Materials.Select(GetMaterial).ToArray();
            }
            foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Only the radar dot gets the radar material.
                if (r.gameObject.name == "RadarDot") r.sharedMaterial = RadarMaterial;
            }
        }

        /// <summary>
        /// Once, borrows a mixer group, a hit sound and bite sounds from the
        /// vanilla enemies; then routes the monster's audio sources through
        /// that mixer group.
        /// </summary>
        public static void SetupAudio(TaldatecAI ai)
        {
            // The search waits until StartOfRound.Instance exists; calls made before that skip it
            // and try again later. The monster's own enemy type is skipped.
            if (!_searchedVanilla && StartOfRound.Instance != null)
            {
                _searchedVanilla = true;
                List<AudioClip> crunches = new List<AudioClip>();
                foreach (SelectableLevel level in StartOfRound.Instance.levels)
                {
                    if (level == null) continue;
                    var lists = new List<SpawnableEnemyWithRarity>[]
                    {
                        level.Enemies, level.OutsideEnemies, level.DaytimeEnemies
                    };
                    foreach (List<SpawnableEnemyWithRarity> list in lists)
                    {
                        if (list == null) continue;
                        foreach (SpawnableEnemyWithRarity s in list)
                        {
                            if (s == null || s.enemyType == null
                                || s.enemyType == Plugin.EnemyType
                                || s.enemyType.enemyPrefab == null) continue;
                            EnemyAI other = s.enemyType.enemyPrefab.GetComponent<EnemyAI>();
                            if (other == null) continue;
                            // The mixer comes from the first enemy found with a creature voice,
                            // and hitBodySFX is borrowed only when the monster has none of its
                            // own.
                            if (_mixer == null && other.creatureVoice != null)
                                _mixer = other.creatureVoice.outputAudioMixerGroup;

                            if (Plugin.EnemyType.hitBodySFX == null && s.enemyType.hitBodySFX != null)
                                Plugin.EnemyType.hitBodySFX = s.enemyType.hitBodySFX;

                            if (other is MouthDogAI m && m.killPlayerSFX != null)
                                crunches.Add(m.killPlayerSFX);
                            if (other is CaveDwellerAI c && c.biteSFX != null)
                                crunches.Add(c.biteSFX);
                        }
                    }
                }
                // Distinct drops a clip that several levels share. Example: two distinct bite
                // sounds give a Crunches list of three, the two borrowed clips plus the first clip
                // already in the list.
                crunches = crunches.Distinct().ToList();
                if (crunches.Count > 0)
                {
                    Crunches = crunches.Concat(Crunches.Take(1)).ToList();
                    Plugin.Log.LogInfo("Borrowed " + crunches.Count + " vanilla bite sounds.");
                }
            }

            // Routing runs on every call, for every audio source on this AI including inactive
            // ones, once a mixer has been found.
            if (_mixer != null)
            {
                foreach (AudioSource s in ai.GetComponentsInChildren<AudioSource>(true))
                    s.outputAudioMixerGroup = _mixer;
            }
        }
    }
}
