/*
 * Covers how the creature is set up when spawned and how it chooses a chase. It is scaled from the
 * player's eye height, given its materials, radar colour and audio, and can loop a scream. The
 * other tests walk it from Staring to Stalking or Rushing depending on what the player holds. They
 * also cover the stun freeze and giving up once players leave its sight. Configuration is set
 * through StartRound or Plugin.Cfg before spawning.
 */
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace Taldatec.Tests
{
    public class HuntTests : WorldTest
    {
        [Fact]
        public void Spawned_IsSizedToThePlayersEyesDressedAndVoiced()
        {
            StartRound("[Visual]", "SizeRelativeToPlayer = 1.2");
            TaldatecAI ai = Spawn(new Vector3(0f, 0f, 40f), 0f, new Vector3(0f, 0f, 60f));

            // The scale is the eye height divided by 1.235, times the configured ratio. An eye
            // height of 2.47 would give 2 × 1.2 = 2.4.
            float s = HostWorld.EyeHeight / 1.235f * 1.2f;
            Assert.Equal(s, ai.transform.Find("ModelRoot").localScale.x, 3);
            // The navmesh height, collider, scan node and radar dot are all fixed multiples of
            // that same scale.
            Assert.Equal(1.35f * s, ai.GetComponent<NavMeshAgent>().height, 3);
            Assert.Equal(1.36f * s, ai.transform.Find("Collision").GetComponent<BoxCollider>().size.y, 3);
            Assert.Equal(0.95f * s, ai.transform.Find("ScanNode").localPosition.y, 3);
            Assert.Equal(0.6f * s, ai.transform.Find("RadarDot").localPosition.y, 3);
            Material[] body = ai.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterials;
            Assert.Equal(new[] { "Taldatec_Skin", "Taldatec_Clothes", "Taldatec_Shoes" }, body.Select(m => m.name));
            Assert.Equal("Taldatec_skin.jpg", body[0].GetTexture("_BaseColorMap").name);
            Assert.Equal(Color.red, ai.transform.Find("RadarDot").GetComponent<MeshRenderer>().sharedMaterial.GetColor("_UnlitColor"));
            Assert.All(ai.GetComponentsInChildren<AudioSource>(true), a => Assert.Equal("EnemyVoices", a.outputAudioMixerGroup.name));
            Assert.Contains(TaldatecAssets.Crunches, c => c.name == "DogBite");
            Assert.Contains(TaldatecAssets.Crunches, c => c.name == "CaveBite");
            Assert.Equal("HitBody", Plugin.EnemyType.hitBodySFX.name);
            Assert.True(ai.creatureVoice.isPlaying && ai.creatureVoice.loop);
            Assert.Same(TaldatecAssets.Scream, ai.creatureVoice.clip);

            // The setting only affects creatures spawned after it changes, so the first creature
            // keeps looping.
            Plugin.Cfg.ContinuousVoice.Value = false;
            TaldatecAI quiet = Spawn(new Vector3(0f, 0f, 40f), 0f, new Vector3(0f, 0f, 60f));
            Assert.False(quiet.creatureVoice.isPlaying);
        }

        [Fact]
        public void Hunting_StaresThenWalksAtAPlayerWithoutScrapAndRunsAtOneWithScrap()
        {
            StartRound();
            // The creature is placed 20 units from player 0 at the origin and faces them.
            TaldatecAI ai = Spawn(new Vector3(0f, 0f, 20f), 180f, Vector3.zero);

            Assert.True(StepUntil(() => State(ai) == "Staring", 1f));
            Assert.Same(Player(0), ai.targetPlayer);
            Vector3 at = ai.transform.position;
            // While Staring it must not move at all during 0.8 s.
            Step(0.8f);
            Assert.Equal(at, ai.transform.position);
            Assert.True(StepUntil(() => State(ai) == "Stalking", 0.3f));
            // Stalking walks at 3, while a scrap carrier draws a run at 9.5.
            Assert.Equal(3f, ai.agent.speed);

            Give(Player(0), scrap: true);
            Assert.True(StepUntil(() => State(ai) == "Rushing", 0.3f));
            Assert.Equal(9.5f, ai.agent.speed);
        }

        [Theory]
        [InlineData(false, "Stalking")]
        [InlineData(true, "Rushing")]
        public void Hunting_CountsAnyHeldItemAsScrapOnlyWhenSet(bool anyItem, string chase)
        {
            // A non-scrap item counts as scrap only when AnyItemCounts is true, which turns the
            // chase into Rushing.
            StartRound("[Scrap]", "AnyItemCounts = " + anyItem);
            Give(Player(0), scrap: false);
            TaldatecAI ai = Spawn(new Vector3(0f, 0f, 20f), 180f, Vector3.zero);

            Assert.True(StepUntil(() => State(ai) == chase, 1.5f));
        }

        [Fact]
        public void Hunting_LosesInterestOutOfSightAndStandsStillWhenStunned()
        {
            StartRound("[Stats]", "LoseInterestTime = 1");
            TaldatecAI ai = Spawn(new Vector3(0f, 0f, 20f), 180f, Vector3.zero);
            Assert.True(StepUntil(() => State(ai) == "Stalking", 1.5f));

            // A stun freezes the creature in place without changing its state.
            ai.stunNormalizedTimer = 1f;
            Step(0.3f);
            Vector3 at = ai.transform.position;
            Step(0.5f);
            Assert.Equal(at, ai.transform.position);
            Assert.Equal("Stalking", State(ai));

            Step(0.3f);
            // Both players are moved 200 units away. With LoseInterestTime set to 1, Stalking must
            // still hold after 0.8 s and must turn to Roaming within the next second.
            Player(0).transform.position = new Vector3(0f, 0f, -200f);
            Player(1).transform.position = new Vector3(5f, 0f, -200f);
            Step(0.8f);
            Assert.Equal("Stalking", State(ai));
            Assert.True(StepUntil(() => State(ai) == "Roaming", 1f));
        }
    }
}
