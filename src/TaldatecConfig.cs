/*
 * Declares the mod's settings and binds each one into the BepInEx config file under the sections
 * General, Spawning, Stats, Scrap, Visual and Audio. Bind returns the value already stored in the
 * file for that section and key, or creates the entry with the shown default and description.
 */
using BepInEx.Configuration;

namespace Taldatec
{
    /// <summary>
    /// Built from a ConfigFile; other code reads the entries' Value properties, as TaldatecAssets
    /// does with VoiceVolume.
    /// </summary>
    internal class TaldatecConfig
    {
        /// <summary>
        /// The fields are readonly, so each entry is assigned only in the constructor, and a value
        /// change is read through the entry's Value.
        /// </summary>
        public readonly ConfigEntry<string> MonsterName;
        public readonly ConfigEntry<int> SpawnWeight;
        public readonly ConfigEntry<int> MaxCount;
        public readonly ConfigEntry<float> PowerLevel;
        public readonly ConfigEntry<bool> GuaranteedSpawn;
        public readonly ConfigEntry<float> GuaranteedSpawnDelayMin;
        public readonly ConfigEntry<float> GuaranteedSpawnDelayMax;
        public readonly ConfigEntry<int> Health;
        public readonly ConfigEntry<float> RoamSpeed;
        public readonly ConfigEntry<float> WalkSpeed;
        public readonly ConfigEntry<float> RunSpeed;
        public readonly ConfigEntry<float> StareTime;
        public readonly ConfigEntry<float> LoseInterestTime;
        public readonly ConfigEntry<int> SightRange;
        public readonly ConfigEntry<int> ScrapDamage;
        public readonly ConfigEntry<float> Knockback;
        public readonly ConfigEntry<float> EatScrapTime;
        public readonly ConfigEntry<float> SatisfiedTime;
        public readonly ConfigEntry<bool> AnyItemCounts;
        public readonly ConfigEntry<float> SizeRelativeToPlayer;
        public readonly ConfigEntry<float> VoiceVolume;
        public readonly ConfigEntry<bool> ContinuousVoice;
        public readonly ConfigEntry<float> ScreamDistance;

        /// <summary>
        /// No value is checked or clamped in this constructor; any limit has to be applied where a
        /// value is read. The section and key strings identify the stored values, so renaming one
        /// makes a fresh entry at its default.
        /// </summary>
        public TaldatecConfig(ConfigFile cfg)
        {
            MonsterName = cfg.Bind("General", "MonsterName", "Taldatec",
                "Name shown on the scanner and in the terminal bestiary.");
            // A weight of 0 turns off natural spawning only; GuaranteedSpawn is a separate entry.
            SpawnWeight = cfg.Bind("Spawning", "SpawnWeight", 30,
                "Spawn weight on every moon (vanilla enemies use roughly 1-100). 0 disables natural spawning.");
            // Default 1, so the guaranteed spawn alone can fill the round's limit.
            MaxCount = cfg.Bind("Spawning", "MaxCount", 1,
                "Maximum number that can spawn in one round (the guaranteed one counts). 1 = exactly one per round.");
            PowerLevel = cfg.Bind("Spawning", "PowerLevel", 1.0f,
                "How much of the moon's indoor power budget one Taldatec uses.");
            GuaranteedSpawn = cfg.Bind("Spawning", "GuaranteedSpawn", true,
                "Always spawn one Taldatec inside the facility every round (if none has spawned naturally yet). Host only.");
            // The default delays are 10 and 90 seconds, a window of 80 seconds after landing.
            GuaranteedSpawnDelayMin = cfg.Bind("Spawning", "GuaranteedSpawnDelayMin", 10f,
                "Earliest time (seconds after landing) for the guaranteed spawn.");
            GuaranteedSpawnDelayMax = cfg.Bind("Spawning", "GuaranteedSpawnDelayMax", 90f,
                "Latest time (seconds after landing) for the guaranteed spawn.");

            // With the default of 4 and a shovel doing 1 damage, four hits are needed.
            Health = cfg.Bind("Stats", "Health", 4,
                "Hit points. A shovel hit does 1 damage.");
            RoamSpeed = cfg.Bind("Stats", "RoamSpeed", 2.4f,
                "Speed while wandering around.");
            // WalkSpeed and RunSpeed are chosen by whether the target is holding scrap, and
            // AnyItemCounts widens what counts as scrap.
            WalkSpeed = cfg.Bind("Stats", "WalkSpeed", 3.0f,
                "Speed while WALKING toward a player who is NOT holding scrap (slow, but deadly if it reaches you).");
            RunSpeed = cfg.Bind("Stats", "RunSpeed", 9.5f,
                "Speed while RUNNING at a player who is holding scrap.");
            StareTime = cfg.Bind("Stats", "StareTime", 0.9f,
                "Seconds it stands still staring at a player before it comes for them.");
            LoseInterestTime = cfg.Bind("Stats", "LoseInterestTime", 7f,
                "Seconds without seeing its target before it gives up.");
            SightRange = cfg.Bind("Stats", "SightRange", 25,
                "How far it can see players.");

            // These entries cover the case where the monster catches a player holding scrap:
            // damage, push speed, eating time, then the quiet period of SatisfiedTime.
            ScrapDamage = cfg.Bind("Scrap", "ScrapDamage", 20,
                "Damage dealt when it catches a player who is holding scrap.");
            Knockback = cfg.Bind("Scrap", "Knockback", 14f,
                "How hard it shoves that player away (initial push speed).");
            EatScrapTime = cfg.Bind("Scrap", "EatScrapTime", 4.5f,
                "Seconds it spends eating the stolen scrap in front of the player.");
            SatisfiedTime = cfg.Bind("Scrap", "SatisfiedTime", 15f,
                "After eating (scrap or a player) it ignores players for this many seconds.");
            AnyItemCounts = cfg.Bind("Scrap", "AnyItemCounts", false,
                "If true, any held item (flashlight, shovel...) counts as 'holding scrap'. If false, only scrap items do.");

            // This is a ratio to player height, not a size in units; 1.0 means eye to eye with a
            // player.
            SizeRelativeToPlayer = cfg.Bind("Visual", "SizeRelativeToPlayer", 1.0f,
                "Height compared to a player. 1.0 = exactly as tall as a player (eye to eye), 1.2 = 20% taller.");
            // TaldatecAssets.Load reads this once, clamps it to 0..4 and applies it to the scream
            // before it is split into voices.
            VoiceVolume = cfg.Bind("Audio", "VoiceVolume", 2.0f,
                "Monster voice loudness. 1.0 = the original sound file, 2.0 = twice as loud (default). Up to 4.0. " +
                "Values above 1 are boosted with a limiter so it does not distort badly.");
            // ScreamDistance is a separate entry, so turning off the nonstop voice does not change
            // how far the voice carries.
            ContinuousVoice = cfg.Bind("Audio", "ContinuousVoice", true,
                "Play the monster voice nonstop on a loop: as soon as it ends it starts again. If false it only screams at certain moments (spotting you, attacking, getting hit...).");
            ScreamDistance = cfg.Bind("Audio", "ScreamDistance", 45f,
                "How far away the monster voice can be heard.");
        }
    }
}
