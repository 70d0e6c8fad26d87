/*
 * Exercises what happens once the creature reaches a player: stealing scrap, carrying and killing
 * a player without scrap, reacting to hits, and dying. Each test starts a round, spawns the
 * creature where the shown state machine reacts, and steps simulated time. It then checks the
 * state names and the effects on the player and the item. The time windows in StepUntil bound how
 * soon each transition must happen.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace Taldatec.Tests
{
    /// <summary>Spawned facing player 0, close enough to touch, so contact comes at once.</summary>
    public class ContactTests : WorldTest
    {
        /// <summary>
        /// The creature appears 0.3 units in front of player 0 and turned 180 degrees toward them,
        /// so it touches the player on the first steps.
        /// </summary>
        private TaldatecAI SpawnTouching() => Spawn(new Vector3(0f, 0f, 0.3f), 180f, new Vector3(0f, 0f, -30f));

        [Fact]
        public void Theft_HurtsKnocksBackDropsEatsAndDespawnsTheScrapThenIgnoresPlayers()
        {
            // Setting SatisfiedTime to 2 shortens the Fed state, so its end is reached within the
            // test.
            StartRound("[Scrap]", "SatisfiedTime = 2");
            GrabbableObject scrap = Give(Player(0), scrap: true);
            TaldatecAI ai = SpawnTouching();

            Assert.True(StepUntil(() => State(ai) == "EatingScrap", 0.3f));
            // The theft costs health down to 80 and takes the held item away in the same step.
            Assert.Equal(80, Player(0).health);
            Assert.Null(Player(0).currentlyHeldObjectServer);
            Assert.True(scrap.isHeldByEnemy);
            Assert.Equal("ItemHold", scrap.parentObject.name);
            Step(0.4f);
            Assert.True(Vector3.Distance(Player(0).transform.position, ai.transform.position) > 2f);

            // After 0.4 + 3.9 s the scrap is still spawned while being eaten. It is only despawned
            // after Fed begins.
            Step(3.9f);
            Assert.True(scrap.NetworkObject.IsSpawned);
            Assert.True(StepUntil(() => State(ai) == "Fed", 0.4f));
            Step(0.1f);
            // Unity overloads == for objects, so a despawned item compares equal to null here.
            Assert.True(scrap == null);

            // While Fed, a player standing right on the creature must neither be grabbed nor hurt.
            // Once SatisfiedTime runs out, Fed must end.
            Player(0).transform.position = ai.transform.position;
            Step(1.5f);
            Assert.Equal("Fed", State(ai));
            Assert.Null(Player(0).inAnimationWithEnemy);
            Assert.True(StepUntil(() => State(ai) != "Fed", 1f));
        }

        [Fact]
        public void Carry_GrabsAPlayerWithoutScrapHoldsTheirCameraOnTheFaceAndKillsAt5_7()
        {
            StartRound();
            TaldatecAI ai = SpawnTouching();
            PlayerControllerB victim = Player(0);

            Assert.True(StepUntil(() => State(ai) == "Carrying", 0.3f));
            // The kill is timed from the moment Carrying begins, which is expected at about 5.7 s.
            float start = Time.time;
            Assert.Same(ai, victim.inAnimationWithEnemy);
            Step(1f);
            Transform cam = victim.gameplayCamera.transform;
            // After a second of carrying, the victim's camera must point at FacePoint within 1
            // degree.
            Assert.True(Vector3.Angle(cam.forward, ai.FacePoint() - cam.position) < 1f);

            Assert.True(StepUntil(() => victim.isPlayerDead, 6f));
            Assert.InRange(Time.time - start, 5.6f, 5.8f);
            Assert.Contains(TaldatecAssets.LoudestVoice, ai.transform.Find("VoiceFx").GetComponent<AudioSource>().played);
            // Three crunches from the Crunches set must play during the carry, counted among
            // everything the creature's sound source played.
            Assert.Equal(3, ai.creatureSFX.played.Count(TaldatecAssets.Crunches.Contains));
            Assert.True(StepUntil(() => State(ai) == "Fed", 0.5f));
        }

        [Theory]
        [InlineData("stunned")]
        [InlineData("victim lost")]
        public void Carry_LetsGoWhenStunnedOrTheVictimIsLostBeforeTheKill(string cause)
        {
            StartRound();
            TaldatecAI ai = SpawnTouching();
            Assert.True(StepUntil(() => State(ai) == "Carrying", 0.3f));
            Step(2f);

            // A stun is raised through stunNormalizedTimer. A lost victim is simulated by clearing
            // isPlayerControlled.
            if (cause == "stunned") ai.stunNormalizedTimer = 1f;
            else Player(0).isPlayerControlled = false;

            Assert.True(StepUntil(() => State(ai) == "Roaming", 0.3f));
            Assert.Null(ai.carriedPlayer);
            Assert.Null(Player(0).inAnimationWithEnemy);
            Assert.False(Player(0).isPlayerDead);
        }

        [Fact]
        public void Hit_FlinchesCriesTurnsOnTheHitterAndHealthHitsKillIt()
        {
            StartRound("[Stats]", "Health = 2");
            // Spawned 40 units away, so that no contact interferes with the hits.
            TaldatecAI ai = Spawn(new Vector3(0f, 0f, 40f), 0f, new Vector3(0f, 0f, 60f));
            AudioSource voice = ai.transform.Find("VoiceFx").GetComponent<AudioSource>();
            Transform head = ai.transform.Find("ModelRoot").GetComponentsInChildren<Transform>().Single(t => t.name == "Head");

            // With Health set to 2, this first hit leaves the creature alive to flinch and
            // retarget.
            ai.HitEnemy(1, Player(1), playHitSFX: true);
            Assert.Contains(voice.played, TaldatecAssets.Voices.Contains);
            Assert.Contains(Plugin.EnemyType.hitBodySFX, ai.creatureSFX.played);
            Assert.Same(Player(1), ai.targetPlayer);
            Assert.Equal("Stalking", State(ai));
            Step(0.1f);
            // The flinch throws the head back, against the forward tilt it has otherwise.
            Assert.True(Vector3.Dot(head.forward, ai.transform.up) > 0.05f);

            ai.HitEnemy(1, Player(1));
            Assert.True(ai.isEnemyDead);
            Step(1f);
            // Once dead, the model root ends up tilted exactly 84 degrees from upright.
            Assert.Equal(84f, Vector3.Angle(ai.transform.Find("ModelRoot").up, Vector3.up), 0);
        }

        [Fact]
        public void Hit_TurnsAFedOneOnTheHitter()
        {
            StartRound();
            Give(Player(0), scrap: true);
            TaldatecAI ai = SpawnTouching();
            // The scrap theft runs to Fed within 5 s, using the default settings.
            Assert.True(StepUntil(() => State(ai) == "Fed", 5f));

            ai.HitEnemy(1, Player(1));

            Assert.Equal("Stalking", State(ai));
            Assert.Same(Player(1), ai.targetPlayer);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Kill_ReleasesTheVictimOrDropsTheItemBeingEaten(bool scrap)
        {
            StartRound("[Stats]", "Health = 1");
            GrabbableObject item = scrap ? Give(Player(0), scrap: true) : null;
            TaldatecAI ai = SpawnTouching();
            Assert.True(StepUntil(() => State(ai) == (scrap ? "EatingScrap" : "Carrying"), 0.3f));
            Step(1f);

            ai.HitEnemy(1, Player(1));
            // The 5 s allowed after the fatal hit must be enough for the victim or the item to be
            // released.
            Step(5f);

            Assert.True(ai.isEnemyDead);
            Assert.Null(Player(0).inAnimationWithEnemy);
            Assert.False(Player(0).isPlayerDead);
            if (!scrap) return;
            Assert.False(item.isHeldByEnemy);
            Assert.Null(item.parentObject);
            Assert.True(item.NetworkObject.IsSpawned);
        }
    }
}
