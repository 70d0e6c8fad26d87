/*
 * An enemy that roams, stares at a player it sees, then stalks them or rushes them depending on
 * whether they hold scrap. On contact it either knocks the player back and takes their scrap, or
 * asks the server to start a scripted grab, bite and kill sequence. The server side (DoAIInterval,
 * the ServerTry methods and ServerUpdateBusyStates) picks behaviour states and broadcasts ops
 * through TaldatecNet. Each client then runs the local halves (BeginEatScrapLocal,
 * BeginCarryLocal) and their per-frame timelines from Update, while LateUpdate drives a procedural
 * bone pose rebuilt every frame. Update notices state changes by comparing against _lastState, and
 * OnStateChanged ends the local eat or carry visuals when the server leaves those states. The
 * carry timeline constants drive server timeouts, the victim's body and camera pose, the sounds
 * and the kill moment together, so changing one shifts all of them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace Taldatec
{
    /// <summary>
    /// Start must run FindRig before anything that reads _modelRoot or the bone fields, because
    /// scaling, animation and carry posing all read them.
    /// </summary>
    public class TaldatecAI : EnemyAI
    {
        // ------------------------------------------------------------------ bones
        Transform _modelRoot;
        /// <summary>
        /// Bones are looked up by name under ModelRoot in FindRig, and any of them may end up null.
        /// Set skips null bones, but _hips, _head and _carryPoint are used without such a check, so
        /// the rig must contain them.
        /// </summary>
        Transform _hips, _spine, _chest, _neck, _head, _jaw;
        Transform _clavL, _clavR, _upArmL, _upArmR, _loArmL, _loArmR, _handL, _handR;
        Transform _upLegL, _upLegR, _loLegL, _loLegR, _footL, _footR;
        Transform _itemHold, _carryPoint;

        /// <summary>
        /// Rest local position of the hips, captured once in FindRig. Animate eases the hips toward
        /// this plus a per-frame offset for the walk bob or crouch.
        /// </summary>
        Vector3 _hipsBasePos;
        /// <summary>
        /// Position from the previous frame. Speed is measured from how the transform actually
        /// moved, so clients that do not run the agent still animate the gait.
        /// </summary>
        Vector3 _lastPos;
        /// <summary>
        /// _speed is smoothed horizontal speed, _phase is the gait angle in radians, and _flinch is
        /// the seconds left of a hit flinch (starting at 0.35). _deathTime drives the fall, and the
        /// twitch times are absolute Time.time values.
        /// </summary>
        float _speed, _phase, _flinch, _deathTime, _twitchUntil, _nextTwitch;
        Vector3 _twitch;
        /// <summary>
        /// Cached head-look target used when there is no targetPlayer. It is re-picked at most
        /// every 0.5 s.
        /// </summary>
        PlayerControllerB _visualTarget;
        float _nextVisualTargetPick;
        /// <summary>
        /// Target Euler angles per bone for the current frame. It is cleared at the start of
        /// Animate and filled by Set, and a later Set on the same bone replaces the earlier value,
        /// so state and busy branches override the gait values written before them.
        /// </summary>
        readonly Dictionary<Transform, Vector3> _pose = new Dictionary<Transform, Vector3>();
        /// <summary>
        /// Start overwrites this with the initial state index, so no change event fires for the
        /// state the enemy spawns in.
        /// </summary>
        int _lastState = -1;

        // ------------------------------------------------------------------ behaviour states
        internal const int Roaming = 0;
        /// <summary>
        /// These values are passed to SwitchToBehaviourState and used to index
        /// enemyBehaviourStates, so they must match the order of the states configured on the
        /// enemy.
        /// </summary>
        internal const int Staring = 1;
        internal const int Stalking = 2;
        internal const int Rushing = 3;
        internal const int EatingScrap = 4;
        internal const int Carrying = 5;
        internal const int Fed = 6;

        /// <summary>
        /// Roaming search routine, created in Start. It is stopped whenever the enemy commits to a
        /// player and restarted by BackToRoaming or by the Roaming and Fed cases.
        /// </summary>
        AISearchRoutine _roam;
        /// <summary>
        /// Seconds spent in the current state, counted in AI intervals and reset by GoState.
        /// Staring compares it to StareTime.
        /// </summary>
        float _stateTime;
        /// <summary>
        /// Seconds of consecutive AI intervals without line of sight to the chased player. It
        /// resets to zero on any sighting.
        /// </summary>
        float _lostSight;
        /// <summary>
        /// Time.time at which the Fed state ends. It is set when a meal or kill finishes and
        /// cleared to 0 when the enemy is hit.
        /// </summary>
        float _satisfiedUntil;

        // server-side timers
        float _serverEatEnd;
        /// <summary>
        /// Time.time when the server began the carry. Elapsed time from here is compared to the
        /// same Carry constants the clients use.
        /// </summary>
        float _serverCarryStart;
        /// <summary>
        /// Victim the server watches during Carrying. If they die or disconnect early, the carry is
        /// cancelled.
        /// </summary>
        PlayerControllerB _carryTargetServer;
        GrabbableObject _serverEatItem;
        /// <summary>
        /// Contact cooldown. A player touch is ignored until 0.75 s after the last one that acted.
        /// </summary>
        float _nextContact;
        /// <summary>
        /// Next time an idle growl may play in Roaming, Stalking or Fed.
        /// </summary>
        float _nextAmbientVoice;
        /// <summary>
        /// Next time a scream may play while Rushing.
        /// </summary>
        float _nextRushScream;
        /// <summary>
        /// Time when the last PlayVoice clip finishes at its pitch. Non-interrupting voice calls
        /// are skipped before then, and the voice loop ducks to 0.3 volume.
        /// </summary>
        float _voiceBusyUntil;
        /// <summary>
        /// Separate "VoiceFx" source. When present, one-shots play on it, so they can be stopped
        /// without touching the looping scream on creatureVoice.
        /// </summary>
        AudioSource _fxVoice;
        /// <summary>
        /// True while the continuous scream loops on creatureVoice. Most one-shot growls are
        /// suppressed while it runs.
        /// </summary>
        bool _voiceLoop;

        // ------------------------------------------------------------------ carrying (shared between server and local)
        internal PlayerControllerB carriedPlayer;
        /// <summary>
        /// Whether the carry timeline is running. A normal release leaves it true so the chewing
        /// pose and remaining events play out until CarryEnd. A cancelled release clears it at
        /// once.
        /// </summary>
        bool _carryActive;
        float _carryStart;
        /// <summary>
        /// One-shot flags so each timeline event fires once per carry. _carryBites counts bites up
        /// to three.
        /// </summary>
        bool _carryKilled;
        bool _carryScreamed, _carryGiggled;
        int _carryBites;

        // local visuals only
        Vector3 _victimStartPos;
        /// <summary>
        /// Victim camera height above their feet, clamped to 1–3.2 m. The body is placed this far
        /// below the head anchor so the camera ends up near it.
        /// </summary>
        float _victimEye = 2f;
        Quaternion _victimStartRot;
        /// <summary>
        /// Camera rotation at the grab, blended toward the enemy's face by LockCamera.
        /// </summary>
        Quaternion _camStartRot;
        /// <summary>
        /// Guards the render-pipeline subscription so the handler is added and removed at most
        /// once.
        /// </summary>
        bool _camHooked;
        GrabbableObject _eatItem;
        PlayerControllerB _eatVictim;
        float _eatStart;
        /// <summary>
        /// Item scale before shrinking, restored if the item is dropped instead of eaten.
        /// </summary>
        Vector3 _eatItemScale;
        float _nextCrunch;

        ScanNodeProperties _scanNode;

        /// <summary>
        /// Carry timeline in seconds from the grab: body blend until 0.45, giggle at 1.1, scream at
        /// 3.0, and bites at 4.35, 4.80 and 5.25. The kill comes at 5.7 and the sequence ends at
        /// 7.2. The server also force-ends the carry at CarryEnd + 2.5 = 9.7 s.
        /// </summary>
        internal const float CarryGrab = 0.45f;
        internal const float CarryGiggle = 1.1f;
        internal const float CarryScream = 3.0f;
        internal const float CarryBite1 = 4.35f;
        internal const float CarryBiteGap = 0.45f;
        internal const float CarryKill = 5.7f;
        internal const float CarryEnd = 7.2f;

        // model-space anchors for the carried player's head
        internal static readonly Vector3 CarryHeadStare = new Vector3(-0.30f, 0.98f, 0.34f);
        internal static readonly Vector3 CarryHeadBite = new Vector3(-0.13f, 1.07f, 0.27f);

        TaldatecConfig Cfg => Plugin.Cfg;
        /// <summary>
        /// Measured player eye height, shared by all instances. Below zero means not yet measured.
        /// Once a plausible value is found it is reused for every later spawn.
        /// </summary>
        static float _playerEyeHeight = -1f;
        const float DefaultPlayerEyeHeight = 2.05f;

        // ================================================================== scrap theft

        void StealScrapFrom(PlayerControllerB player)
        {
            // Reached from OnCollideWithPlayer when the touching player holds scrap. The held item
            // is captured before the damage so the later check can tell whether the player still
            // holds that same object.
            GrabbableObject stolen = player.currentlyHeldObjectServer;

            // Horizontal push direction away from the enemy. If the two are almost on top of each
            // other (within about 3 cm), the player's own backward direction is used instead.
            Vector3 away = player.transform.position - transform.position;
            away.y = 0f;
            away = away.sqrMagnitude > 0.001f ? away.normalized : -player.transform.forward;

            // Damage carries a force of 6 along the push plus 2 upward, separate from the
            // knockback coroutine started below.
            player.DamagePlayer(Cfg.ScrapDamage.Value, hasDamageSFX: true, callRPC: true,
                causeOfDeath: CauseOfDeath.Mauling, deathAnimation: 0,
                fallDamage: false, force: away * 6f + Vector3.up * 2f);

            HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
            player.JumpToFearLevel(0.8f);

            // The item is only discarded if the player survived and still holds the captured
            // object. If the damage killed them or the held item changed, nothing is dropped here.
            if (!player.isPlayerDead && player.currentlyHeldObjectServer == stolen)
                player.DiscardHeldObject();

            // Only a surviving player gets the extra shove.
            if (!player.isPlayerDead)
                StartCoroutine(Knockback(player, away));

            // Asks the server to take the item, identified by the player's index and the item's
            // network id. This is sent whenever the item exists on the network, even if the player
            // died from the hit.
            if (stolen != null && stolen.NetworkObject != null)
                TaldatecNet.SendToServer(TaldatecNet.Op.TakeScrap, this,
                    PlayerIndex(player), stolen.NetworkObjectId);
        }

        /// <summary>
        /// Moves the player's CharacterController for 0.35 s with speed fading linearly from full
        /// to zero. For example, Knockback = 10 gives 10 × 0.35 / 2 = 1.75 m of horizontal travel
        /// plus a small lift. The loop stops early if the player dies or their controller is
        /// disabled.
        /// </summary>
        IEnumerator Knockback(PlayerControllerB player, Vector3 dir)
        {
            float speed = Cfg.Knockback.Value;
            float t = 0f;
            while (t < 0.35f && player != null && !player.isPlayerDead && player.thisController != null && player.thisController.enabled)
            {
                float k = 1f - t / 0.35f;
                player.thisController.Move((dir * speed * k + Vector3.up * 2.5f * k) * Time.deltaTime);
                t += Time.deltaTime;
                yield return null;
            }
        }

        // ================================================================== scrap eating (server)

        internal void ServerTryBeginEatScrap(PlayerControllerB player, GrabbableObject item)
        {
            // Refuses dead enemies and items that are not spawned on the network, because the item
            // is later despawned by its NetworkObject.
            if (isEnemyDead || item == null || item.NetworkObject == null || !item.NetworkObject.IsSpawned)
                return;
            // An enemy that is already eating, carrying, sated, or still finishing a carry
            // timeline will not start a meal.
            int st = currentBehaviourStateIndex;
            if (st == Carrying || st == EatingScrap || st == Fed || _carryActive)
                return;
            // Items held by an enemy, or held by someone other than the requesting player, cannot
            // be eaten. A loose item or one held by this player passes.
            if (item.isHeldByEnemy) return;
            if (item.isHeld && item.playerHeldBy != null && item.playerHeldBy != player)
                return;

            // Roaming and movement stop so the enemy stands still. DoAIInterval keeps calling
            // StopMoving while in EatingScrap.
            StopSearch(_roam, true);
            StopMoving();

            targetPlayer = player;
            _serverEatItem = item;
            // The meal lasts at least 1.5 s. UpdateEatLocal uses the same formula, so the server
            // end and the client shrink line up.
            _serverEatEnd = Time.time + Mathf.Max(1.5f, Cfg.EatScrapTime.Value);
            // The state switches before the broadcast, so clients see EatingScrap while their
            // local meal runs.
            GoState(EatingScrap);

            TaldatecNet.Broadcast(TaldatecNet.Op.BeginEatScrap, this,
                PlayerIndex(player), item.NetworkObjectId);
        }

        // ================================================================== carrying (server)

        internal void ServerTryBeginCarry(PlayerControllerB player)
        {
            // Stunned or dead enemies cannot grab anyone.
            if (isEnemyDead || stunNormalizedTimer > 0f || player == null) return;
            int st = currentBehaviourStateIndex;
            if (st == EatingScrap || st == Carrying || _carryActive) return;
            if (st == Fed) return;

            // Players already locked in any enemy animation, or not under control, are skipped.
            if (player.isPlayerDead || !player.isPlayerControlled || player.inAnimationWithEnemy != null) return;
            // Players holding scrap are robbed on contact instead of carried.
            if (HasScrap(player)) return;
            // Reach grows with model size. At Scale 1.2 the victim must be within 3.5 × 1.2 + 1 =
            // 5.2 m.
            if (Vector3.Distance(player.transform.position, transform.position) > 3.5f * Scale + 1f) return;

            StopSearch(_roam, true);
            StopMoving();

            targetPlayer = player;
            _carryTargetServer = player;
            _serverCarryStart = Time.time;
            Vector3 dir = player.transform.position - transform.position;
            dir.y = 0f;
            // Faces the victim horizontally before the carry starts, because the head anchors and
            // the release point are relative to the enemy's facing.
            if (dir.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(dir);
            GoState(Carrying);

            TaldatecNet.Broadcast(TaldatecNet.Op.BeginCarry, this,
                PlayerIndex(player), 0);
        }

        /// <summary>
        /// Called from Update only on the owner, and it does nothing unless that owner is also the
        /// server. Busy states end here, not in DoAIInterval.
        /// </summary>
        void ServerUpdateBusyStates(float now)
        {
            if (!IsServer)
                return;

            int st = currentBehaviourStateIndex;
            // When the meal time is up, the item is despawned from the network and the enemy
            // becomes sated.
            if (st == EatingScrap && now >= _serverEatEnd)
            {
                if (_serverEatItem != null && _serverEatItem.NetworkObject != null && _serverEatItem.NetworkObject.IsSpawned)
                    _serverEatItem.NetworkObject.Despawn();
                _serverEatItem = null;
                BackToRoaming(fed: true);
                return;
            }

            if (st == Carrying)
            {
                float elapsed = now - _serverCarryStart;
                // The victim counts as gone once they are null, dead, or no longer controlled.
                bool victimGone = _carryTargetServer == null
                                  || _carryTargetServer.isPlayerDead
                                  || !_carryTargetServer.isPlayerControlled;

                // After the kill time, a gone victim ends the carry normally. The 9.7 s cap ends
                // it even if the victim somehow lived.
                if ((victimGone && elapsed >= CarryKill) || elapsed >= CarryEnd + 2.5f)
                {
                    _carryTargetServer = null;
                    BackToRoaming(fed: true);
                    return;
                }

                // A victim lost before the kill cancels on all clients and returns the enemy to
                // roaming without feeding it.
                if (victimGone && elapsed < CarryKill)
                {
                    _carryTargetServer = null;
                    TaldatecNet.Broadcast(TaldatecNet.Op.CancelCarry, this, -1, 0);
                    BackToRoaming();
                }
                else if (stunNormalizedTimer > 0f && elapsed < CarryKill)
                {
                    _carryTargetServer = null;
                    TaldatecNet.Broadcast(TaldatecNet.Op.CancelCarry, this, -1, 0);
                    BackToRoaming();
                }
            }
        }

        // ================================================================== eating scrap (local)

        internal void BeginEatScrapLocal(PlayerControllerB victim, GrabbableObject item)
        {
            // Runs on every client when the server broadcasts a meal. Any previous meal is ended
            // first with its item dropped back into the world.
            if (item == null) return;
            EndEatLocal(dropItem: true);

            _eatItem = item;
            _eatVictim = victim;
            _eatStart = Time.time;
            _eatItemScale = item.transform.localScale;
            // The first crunch comes 0.9 s in, just after shrinking starts at 0.8 s.
            _nextCrunch = Time.time + 0.9f;
            // The item is parented to the ItemHold bone and flagged as enemy-held and not
            // grabbable, so players and other enemies leave it alone.
            item.parentObject = _itemHold;
            item.isHeldByEnemy = true;
            item.grabbable = false;
            item.grabbableToEnemies = false;
            item.hasHitGround = false;
            item.EnablePhysics(false);
            // Failures from GrabItemFromEnemy are only logged, so setting up the meal continues.
            try { item.GrabItemFromEnemy(this); }
            catch (Exception e) { Plugin.Log.LogDebug("GrabItemFromEnemy: " + e.Message); }

            // A growl plays only when the scream loop is not running, because the loop would cover
            // it.
            if (!_voiceLoop)
                PlayVoice(TaldatecAssets.RandomVoice(), 0.8f, 1.15f, interrupt: true);
        }

        void UpdateEatLocal(float now)
        {
            if (_eatItem == null) return;

            // Uses the same duration as the server, at least 1.5 s.
            float duration = Mathf.Max(1.5f, Cfg.EatScrapTime.Value);
            float elapsed = now - _eatStart;

            // Shrink runs from 0.8 s to duration − 0.4 s. With a 5 s meal the item reaches 8 % of
            // its size at 4.6 s. With the minimum 1.5 s it takes only 0.3 s, ending at 1.1 s.
            float shrink = Mathf.Clamp01((elapsed - 0.8f) / (duration - 1.2f));
            _eatItem.transform.localScale = _eatItemScale * Mathf.Lerp(1f, 0.08f, shrink);

            // Crunches repeat every 0.32–0.55 s between 0.8 s and 0.25 s before the end.
            if (elapsed > 0.8f && elapsed < duration - 0.25f && now >= _nextCrunch)
            {
                PlaySfx(TaldatecAssets.RandomCrunch(), 0.9f);
                _nextCrunch = now + Random.Range(0.32f, 0.55f);
            }

            // If the meal is still marked active 1.5 s after its duration, it ends locally by
            // hiding the item.
            if (elapsed > duration + 1.5f)
                EndEatLocal(dropItem: false);
        }

        void EndEatLocal(bool dropItem)
        {
            // Fields are cleared before the item is touched, so the meal is marked over even if
            // the drop below throws.
            GrabbableObject item = _eatItem;
            _eatItem = null;
            _eatVictim = null;
            if (item == null) return;

            // Dropping undoes everything BeginEatScrapLocal set: scale, parent, grab flags and
            // physics. The item then falls to the floor.
            if (dropItem)
            {
                item.transform.localScale = _eatItemScale;
                item.parentObject = null;
                item.isHeldByEnemy = false;
                item.grabbable = true;
                item.grabbableToEnemies = true;
                item.EnablePhysics(true);
                try
                {
                    item.DiscardItemFromEnemy();
                    item.FallToGround(false);
                }
                catch (Exception e) { Plugin.Log.LogDebug("Drop eaten item: " + e.Message); }
            }
            else
            {
                // An eaten item is only hidden here. The server despawns the network object in
                // ServerUpdateBusyStates.
                try { item.EnableItemMeshes(false); } catch { }
            }
        }

        // ================================================================== carrying (local)

        internal void BeginCarryLocal(PlayerControllerB player)
        {
            // Runs on every client when the server broadcasts a carry. A dead victim is ignored.
            if (player == null || player.isPlayerDead) return;
            // Any earlier carry is cancelled first, which also unhooks the camera.
            ReleaseCarriedPlayer(cancelled: true);

            carriedPlayer = player;
            _carryActive = true;
            _carryStart = Time.time;
            // Reset all one-shot timeline flags for the new carry.
            _carryKilled = _carryScreamed = _carryGiggled = false;
            _carryBites = 0;

            // Linking both sides marks the victim as busy, so ValidTarget, collision handling and
            // ServerTryBeginCarry skip them.
            inSpecialAnimationWithPlayer = player;
            player.inAnimationWithEnemy = this;
            player.inSpecialInteractAnimation = true;

            _victimStartPos = player.transform.position;
            _victimStartRot = player.transform.rotation;

            // Eye height comes from the victim's camera, falling back to 2 m. For example, a
            // measured 0.5 m is clamped up to 1 m.
            float eye = player.gameplayCamera != null
                ? player.gameplayCamera.transform.position.y - player.transform.position.y
                : 2f;
            _victimEye = Mathf.Clamp(eye, 1f, 3.2f);

            // Only the victim's own client freezes look input, records the camera and hooks camera
            // rendering.
            if (IsLocal(player))
            {
                player.disableLookInput = true;
                _camStartRot = player.gameplayCamera.transform.rotation;
                HookCamera();

                HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
                player.JumpToFearLevel(1f);
            }
        }

        /// <summary>
        /// Runs every frame on every client. Each client fires the timeline events from its own
        /// _carryStart.
        /// </summary>
        void UpdateCarryLocal(float now)
        {
            if (!_carryActive) return;
            float t = now - _carryStart;
            var player = carriedPlayer;

            // Before the kill, a stun or death of the enemy cancels the carry locally. This
            // matches the server's CancelCarry.
            if (player != null && !_carryKilled)
            {
                if (stunNormalizedTimer > 0f || isEnemyDead)
                {
                    ReleaseCarriedPlayer(cancelled: true);
                    return;
                }
            }

            // At 1.1 s a quiet low-pitched growl plays, unless the scream loop is running.
            if (!_carryGiggled && t >= CarryGiggle)
            {
                _carryGiggled = true;
                if (!_voiceLoop)
                    PlayVoice(TaldatecAssets.RandomVoice(), 0.55f, 0.78f, interrupt: true);
            }

            // At 3.0 s the loudest voice plays at full volume. Only the victim's client also
            // shakes the camera and sets full fear.
            if (!_carryScreamed && t >= CarryScream)
            {
                _carryScreamed = true;
                PlayVoice(TaldatecAssets.LoudestVoice, 1f, 1f, interrupt: true);
                if (IsLocal(player))
                {
                    HUDManager.Instance.ShakeCamera(ScreenShakeType.VeryStrong);
                    player.JumpToFearLevel(1f);
                }
            }

            // Bites fire at 4.35, 4.80 and 5.25 s. The count is capped at three even if a late
            // frame crosses several times at once.
            if (_carryBites < 3 && t >= CarryBite1 + _carryBites * CarryBiteGap)
            {
                _carryBites++;
                PlaySfx(TaldatecAssets.RandomCrunch(), 1f);
                if (IsLocal(player))
                    HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
            }

            // The kill fires once at 5.7 s. Only the victim's own client calls KillPlayer, after
            // unlinking the victim from this enemy.
            if (!_carryKilled && t >= CarryKill)
            {
                _carryKilled = true;
                if (player != null && IsLocal(player) && !player.isPlayerDead)
                {
                    player.inSpecialInteractAnimation = false;
                    if (player.inAnimationWithEnemy == this)
                        player.inAnimationWithEnemy = null;
                    player.KillPlayer(Vector3.zero, false, CauseOfDeath.Mauling, 0);
                }
            }

            // Once killed, the body is released as soon as the player is dead, or at 7.2 s at the
            // latest.
            if (_carryKilled && player != null && (player.isPlayerDead || t > CarryEnd))
                ReleaseCarriedPlayer(cancelled: false);

            // The timeline only ends after the release, so AnimateCarry's chewing pose keeps
            // playing until CarryEnd.
            if (t >= CarryEnd && carriedPlayer == null)
                _carryActive = false;
        }

        /// <summary>
        /// Can be called more than once. A cancelled release stops the timeline at once, while a
        /// normal release leaves UpdateCarryLocal to finish it.
        /// </summary>
        internal void ReleaseCarriedPlayer(bool cancelled)
        {
            if (cancelled) _carryActive = false;

            var player = carriedPlayer;
            // With no victim left, a cancel still unhooks the camera in case it stayed subscribed.
            if (player == null)
            {
                if (cancelled) UnhookCamera();
                return;
            }

            carriedPlayer = null;
            // Each link is cleared only if it still points at this carry, so another enemy's claim
            // on the player is left alone.
            if (inSpecialAnimationWithPlayer == player) inSpecialAnimationWithPlayer = null;
            if (player.inAnimationWithEnemy == this) player.inAnimationWithEnemy = null;
            player.inSpecialInteractAnimation = false;

            if (IsLocal(player))
            {
                player.disableLookInput = false;
                UnhookCamera();

                // A survivor is teleported Scale metres in front of the enemy, facing it (yaw +
                // 180°). Their fall speed and camera pitch are reset.
                if (!player.isPlayerDead && !_carryKilled)
                {
                    Vector3 at = transform.position + transform.forward * Scale;
                    player.transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y + 180f, 0f);
                    player.TeleportPlayer(at + Vector3.up * 0.1f);
                    player.ResetFallGravity();

                    player.cameraUp = 0f;
                    player.gameplayCamera.transform.localEulerAngles = Vector3.zero;
                }
            }
            else if (!player.isPlayerDead)
            {
                // Other clients only flatten the victim's rotation to yaw, removing the tilt
                // PoseCarriedPlayer gave the body.
                player.transform.rotation = Quaternion.Euler(0f,
                    player.transform.eulerAngles.y, 0f);
            }
        }

        void PoseCarriedPlayer()
        {
            // Recomputed every frame from the carry start, so the body follows the enemy's current
            // facing and head anchors.
            float elapsed = Time.time - _carryStart;

            // Smoothstep of the grab fraction. At 0.225 s the linear value is 0.5 and the eased
            // value is also 0.5, while near the ends it eases in and out.
            float grab = Mathf.Clamp01(elapsed / CarryGrab);
            grab = grab * grab * (3f - 2f * grab);
            // Bite blend: 0 until 4.0 s, rising linearly to 1 at 4.35 s, the first bite.
            float bite = elapsed >= 4f ? Mathf.Clamp01((elapsed - 4f) / 0.35f) : 0f;

            Vector3 right = transform.right;
            Vector3 fwd = transform.forward;
            // dir is the victim's body axis from feet to head. It mostly points to the enemy's
            // left, lifted by 0.12, or by 0.37 once biting.
            Vector3 up = Vector3.up * (0.12f + 0.25f * bite);
            Vector3 dir = (-right + up).normalized;

            // The victim's up axis is laid along dir. Their forward is a mix of world up and back
            // toward the enemy, projected perpendicular to that axis.
            Quaternion lookAt = Quaternion.LookRotation(
                Vector3.ProjectOnPlane(Vector3.up * 0.9f - fwd * 0.45f, dir).normalized, dir);

            // The feet are placed _victimEye metres below the head anchor along dir, so the
            // victim's eyes land near the anchor.
            Vector3 headTarget = _modelRoot.TransformPoint(Vector3.Lerp(CarryHeadStare, CarryHeadBite, bite)) - dir * _victimEye;

            carriedPlayer.transform.position = Vector3.Lerp(_victimStartPos, headTarget, grab);
            carriedPlayer.transform.rotation = Quaternion.Slerp(_victimStartRot, lookAt, grab);
        }

        // ================================================================== animation

        float Scale => _modelRoot != null ? Mathf.Max(0.1f, _modelRoot.localScale.x) : 1f;

        /// <summary>
        /// B reads _modelRoot when it is called, so ModelRoot must be found before any bone lookup.
        /// </summary>
        void FindRig()
        {
            Transform B(string n) => FindDeep(_modelRoot, n);

            _modelRoot = transform.Find("ModelRoot");
            _hips = B("Hips"); _spine = B("Spine"); _chest = B("Chest"); _neck = B("Neck"); _head = B("Head"); _jaw = B("Jaw");
            _clavL = B("Clavicle.L"); _clavR = B("Clavicle.R");
            _upArmL = B("UpperArm.L"); _upArmR = B("UpperArm.R"); _loArmL = B("LowerArm.L"); _loArmR = B("LowerArm.R");
            _handL = B("Hand.L"); _handR = B("Hand.R");
            _upLegL = B("UpperLeg.L"); _upLegR = B("UpperLeg.R"); _loLegL = B("LowerLeg.L"); _loLegR = B("LowerLeg.R");
            _footL = B("Foot.L"); _footR = B("Foot.R");
            _itemHold = B("ItemHold"); _carryPoint = B("CarryPoint");

            // Hips must exist, since its rest position is read here without a check.
            _hipsBasePos = _hips.localPosition;
            _lastPos = transform.position;
        }

        /// <summary>
        /// Depth-first search by exact name that returns the first match. Null root or no match
        /// returns null.
        /// </summary>
        static Transform FindDeep(Transform root, string name)
        {
            if (root == null) return null;
            if (root.name == name) return root;
            foreach (Transform child in root)
            {
                Transform t = FindDeep(child, name);
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>
        /// Null bones are skipped. A repeat call for the same bone replaces its earlier pose.
        /// </summary>
        void Set(Transform bone, float x, float y = 0f, float z = 0f)
        {
            if (bone != null) _pose[bone] = new Vector3(x, y, z);
        }

        /// <summary>
        /// Returns (yaw, pitch) in degrees toward a world point, measured in model-root space from
        /// 0.08 × Scale above the head. Pitch is positive downward and reduced by the body lean
        /// already applied by spine and chest. For example, a target 1 m ahead and 1 m up gives
        /// pitch −45°, which is also the lower clamp.
        /// </summary>
        Vector2 LookAngles(Vector3 worldTarget, float bodyLean)
        {
            Vector3 origin = _head.position + _head.up * 0.08f * Scale;
            Vector3 local = _modelRoot.InverseTransformDirection(worldTarget - origin);

            float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
            pitch -= bodyLean;

            return new Vector2(Mathf.Clamp(yaw, -85f, 85f), Mathf.Clamp(pitch, -45f, 75f));
        }

        /// <summary>
        /// targetPlayer always wins. Otherwise, every 0.5 s, it picks the nearest living player
        /// within 30 m whose direction is within about 78° of forward (dot above 0.2). Between
        /// picks the cached choice is returned.
        /// </summary>
        PlayerControllerB VisualTarget()
        {
            if (targetPlayer != null) return targetPlayer;

            if (Time.time >= _nextVisualTargetPick && StartOfRound.Instance != null)
            {
                _nextVisualTargetPick = Time.time + 0.5f;
                _visualTarget = null;
                float best = 30f;
                foreach (var p in StartOfRound.Instance.allPlayerScripts)
                {
                    if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                    Vector3 d = p.transform.position - transform.position;
                    float dist = d.magnitude;
                    if (dist < best && dist > 0.01f && Vector3.Dot(transform.forward, d / dist) > 0.2f)
                    {
                        best = dist;
                        _visualTarget = p;
                    }
                }
            }
            return _visualTarget;
        }

        /// <summary>
        /// Falls back to 1.8 m above the player's feet when there is no camera.
        /// </summary>
        static Vector3 PlayerHead(PlayerControllerB p)
        {
            return p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position + Vector3.up * 1.8f;
        }

        /// <summary>
        /// Called from LateUpdate on every client. It builds a target pose for this frame and eases
        /// every posed bone toward it.
        /// </summary>
        void Animate(float dt)
        {
            if (_modelRoot == null || dt <= 0f) return;
            float now = Time.time;

            // Horizontal speed from frame movement. A jump faster than 40 m/s counts as a teleport
            // and is read as standing still.
            Vector3 delta = transform.position - _lastPos;
            _lastPos = transform.position;
            delta.y = 0f;
            float raw = delta.magnitude / dt;
            if (raw > 40f) raw = 0f; // teleport
            // Frame-rate independent smoothing with a time constant of 1/8 s.
            _speed = Mathf.Lerp(_speed, raw, 1f - Mathf.Exp(-8f * dt));

            // Dividing by Scale makes a larger model take fewer, longer strides for the same
            // ground speed.
            float speed = _speed / Scale;
            if (_flinch > 0f) _flinch -= dt;

            // Bones not set this frame keep whatever rotation they last had.
            _pose.Clear();
            Vector3 hipsOffset = Vector3.zero;
            float rate = 14f;

            // Death uses its own fixed pose and skips the gait, look and hip handling.
            if (isEnemyDead)
            {
                AnimateDeath(dt);
                return;
            }

            // Eases the model root back to rest, undoing any root offset.
            _modelRoot.localRotation = Quaternion.Slerp(_modelRoot.localRotation, Quaternion.identity, 1f - Mathf.Exp(-10f * dt));
            _modelRoot.localPosition = Vector3.Lerp(_modelRoot.localPosition, Vector3.zero, 1f - Mathf.Exp(-10f * dt));

            int state = currentBehaviourStateIndex;
            bool running = state == Rushing;
            bool carrying = _carryActive;
            bool eatingScrap = _eatItem != null || state == EatingScrap;

            // The phase advances one full cycle per stride of scaled distance. For example,
            // walking at scaled speed 2.3 gives 2.3 / 1.15 = 2 cycles per second.
            float stride = running ? 1.9f : 1.15f;
            _phase += (speed / stride) * Mathf.PI * 2f * dt;

            // Engage fades the gait in with speed: full at 1.2 when walking and at 3 when running.
            float engage = Mathf.Clamp01(speed / (running ? 3f : 1.2f));

            float w = Mathf.Sin(_phase);
            float kc = Mathf.Cos(_phase);

            float hipSwing = (running ? 48f : 26f) * engage;
            float kneeBend = (running ? 75f : 38f) * engage;

            Set(_upLegL, -w * hipSwing);
            Set(_upLegR, w * hipSwing);
            // Each knee bends only during its own half cycle, offset 1.25 rad from the hip swing.
            Set(_loLegL, kneeBend * Mathf.Max(0f, +Mathf.Sin(_phase + 1.25f)));
            Set(_loLegR, kneeBend * Mathf.Max(0f, -Mathf.Sin(_phase + 1.25f)));
            Set(_footL, w * 10f * engage);
            Set(_footR, -w * 10f * engage);

            // The hips dip twice per cycle, up to 2.5 cm walking or 5 cm running.
            hipsOffset.y = -Mathf.Abs(kc) * (running ? 0.05f : 0.025f) * engage;

            float armSwing = (running ? 55f : 22f) * engage;
            float lean = running ? 20f : 3f + 3f * engage;

            Set(_upArmL, w * armSwing, 0f, -5f);
            Set(_upArmR, -w * armSwing, 0f, 5f);
            Set(_loArmL, -(running ? 70f : 14f) - 10f * engage);
            Set(_loArmR, -(running ? 70f : 14f) - 10f * engage);

            Set(_spine, lean * 0.5f, w * 4f * engage, 0f);
            Set(_chest, lean * 0.5f, -w * 6f * engage, 0f);
            Set(_jaw, 0f);

            // Every 1.5–5 s, a random head jerk is added for 0.12–0.3 s.
            if (now >= _nextTwitch)
            {
                _twitch = new Vector3(Random.Range(-15f, 15f), Random.Range(-45f, 45f), Random.Range(-25f, 25f));
                _twitchUntil = now + Random.Range(0.12f, 0.3f);
                _nextTwitch = now + Random.Range(1.5f, 5f);
            }

            // Slow idle head sway built from three unrelated sine rates.
            Vector3 head = new Vector3(4f + Mathf.Sin(now * 0.9f) * 5f, Mathf.Sin(now * 0.55f) * 25f, 14f + Mathf.Sin(now * 0.7f) * 6f);
            if (now < _twitchUntil) head += _twitch;

            PlayerControllerB look = null;
            // Only the chasing states track a player with the head.
            if (state == Staring || state == Stalking || state == Rushing)
                look = VisualTarget();

            // Staring freezes the sway into a fixed tilt, with a slight jaw drop and arm tremor.
            // Rate 6 makes the pose ease in slowly.
            if (state == Staring)
            {
                head = new Vector3(0f, 0f, 28f);
                Set(_jaw, 6f + Mathf.Sin(now * 2f) * 2f);
                Set(_upArmL, Mathf.Sin(now * 31f) * 2f, 0f, -6f);
                Set(_upArmR, Mathf.Sin(now * 27f) * 2f, 0f, 6f);
                Set(_spine, 5f, 0f, 0f);
                Set(_chest, 4f, 0f, 0f);
                rate = 6f;
            }
            else if (state == Stalking)
            {
                Set(_upArmL, -62f + w * 6f * engage, 0f, 8f);
                Set(_upArmR, -62f - w * 6f * engage, 0f, -8f);
                Set(_loArmL, -12f); Set(_loArmR, -12f);
                Set(_handL, 10f); Set(_handR, 10f);
                head = new Vector3(0f, 0f, 18f + Mathf.Sin(now * 1.3f) * 4f);
                Set(_jaw, 4f);
            }
            else if (state == Rushing)
            {
                // Rushing shakes the head at fast, unrelated rates with the jaw wide open. Rate 22
                // follows the shaking closely.
                head = new Vector3(
                    Mathf.Sin(now * 29f) * 10f,
                    Mathf.Sin(now * 37f) * 14f,
                    Mathf.Sin(now * 23f) * 18f);
                Set(_jaw, 22f + Mathf.Sin(now * 19f) * 6f);
                rate = 22f;
            }

            // The look pitch is added to the head's x angle. The yaw replaces the sway on y except
            // for 20 % of it.
            if (look != null)
            {
                Vector2 ang = LookAngles(PlayerHead(look), lean);
                head.x += ang.y;
                head.y = head.y * 0.2f + ang.x;
            }

            // Eating and carrying run after the state branches, so their arm, jaw and head values
            // win.
            if (eatingScrap) AnimateEatScrap(now, ref head, ref rate);
            if (carrying) AnimateCarry(now, ref head, ref hipsOffset, ref rate);

            // The flinch fades linearly from 0.35 s. With 0.175 s left the head pitches back 12.5°
            // and the spine 6°.
            if (_flinch > 0f)
            {
                head.x -= 25f * (_flinch / 0.35f);
                if (_pose.TryGetValue(_spine, out var s))
                    _pose[_spine] = s + new Vector3(-12f * (_flinch / 0.35f), 0f, 0f);
            }

            // A stun adds per-frame jitter and a very fast rate, so the pose shakes.
            if (stunNormalizedTimer > 0f)
            {
                head += new Vector3(Random.Range(-4f, 4f), Random.Range(-4f, 4f), Random.Range(-6f, 6f));
                rate = 40f;
            }

            // The head rotation is split between neck and head, for example 35 % and 65 % of the
            // pitch.
            Set(_neck, head.x * 0.35f, head.y * 0.4f, head.z * 0.3f);
            Set(_head, head.x * 0.65f, head.y * 0.6f, head.z * 0.7f);

            // Frame-rate independent blend factor. At rate 14 and 60 fps each frame moves about 21
            // % of the way.
            float k = 1f - Mathf.Exp(-rate * dt);
            foreach (var kv in _pose)
                kv.Key.localRotation = Quaternion.Slerp(kv.Key.localRotation, Quaternion.Euler(kv.Value), k);

            _hips.localPosition = Vector3.Lerp(_hips.localPosition, _hipsBasePos + hipsOffset, k);
        }

        // ================================================================== busy pose helpers

        void AnimateEatScrap(float now, ref Vector3 headRot, ref float rate)
        {
            // Chew uses only the positive half of a 9 rad/s sine, so the jaw snaps shut for half
            // of each cycle. Jitter shakes the arms at the same rate.
            float chew = Mathf.Max(0f, Mathf.Sin(now * 9f));
            float jitter = Mathf.Sin(now * 9f) * 4f;

            Set(_upArmL, -50.7f + jitter, 19.2f, -15.5f);
            Set(_upArmR, -55.1f + jitter, -17.8f, 15.3f);
            Set(_loArmL, -108.8f, 39.4f, 0f);
            Set(_loArmR, -108.1f, -40.9f, 0f);
            Set(_handL, -10f);
            Set(_handR, -10f);
            Set(_spine, 6f);
            Set(_chest, 4f);
            Set(_jaw, 6f + chew * 18f);
            Set(_upLegL, 0f); Set(_upLegR, 0f);
            Set(_loLegL, 0f); Set(_loLegR, 0f);

            // If a victim is known, the head pitch is blended 35 % toward them and the head turns
            // 60 % of the way to their yaw.
            headRot = new Vector3(8f + chew * 4f, 0f, 10f);
            if (_eatVictim != null)
            {
                Vector2 ang = LookAngles(PlayerHead(_eatVictim), 10f);
                headRot.x = Mathf.Lerp(headRot.x, ang.y, 0.35f);
                headRot.y = ang.x * 0.6f;
            }
            rate = 16f;
        }

        void AnimateCarry(float now, ref Vector3 headRot, ref Vector3 hipsOffset, ref float rate)
        {
            // CarryLean gives the body lean for this moment. prep lowers both upper arms by that
            // lean plus 6°.
            float elapsed = now - _carryStart;
            float bite = CarryLean(elapsed);
            float prep = -(bite + 6f);

            Set(_upArmL, -45f + prep, -1.2f, -2.5f);
            Set(_upArmR, -42.2f + prep, 1.5f, 2.3f);
            Set(_loArmL, -16.5f, -5.5f, 0f);
            Set(_loArmR, -18.2f, 5.3f, 0f);
            Set(_handL, -20f);
            Set(_handR, -20f);
            Set(_upLegL, -6f); Set(_upLegR, 4f);
            Set(_loLegL, 12f); Set(_loLegR, 8f);
            Set(_spine, bite * 0.45f);
            Set(_chest, bite * 0.55f);
            hipsOffset.y = -0.03f;

            // The head tracks the victim's head, or the carry point once the victim has been
            // released.
            Vector3 head = carriedPlayer != null ? PlayerHead(carriedPlayer) : _carryPoint.position;
            Vector2 headAngle = LookAngles(head, bite);

            // Until the scream at 3 s the head tilts slowly toward the victim and the jaw opens
            // gradually.
            if (elapsed < CarryScream)
            {
                float k = Mathf.Clamp01(elapsed / CarryScream);
                headRot = new Vector3(headAngle.y + 8f * k, headAngle.x, 22f + 10f * k);
                Set(_jaw, 4f + 8f * k);
                rate = 5f;
            }
            else if (elapsed < CarryBite1 - 0.3f)
            {
                headRot = new Vector3(headAngle.y + 4f + Mathf.Sin(now * 33f) * 8f,
                    headAngle.x + Mathf.Sin(now * 41f) * 10f,
                    15f + Mathf.Sin(now * 27f) * 14f);
                Set(_jaw, 30f + Mathf.Sin(now * 21f) * 5f);
                rate = 25f;
            }
            else if (elapsed < CarryKill)
            {
                // snap is |sin(π·(t − 4.35)/0.45)|. It is 0 at each bite time and 1 halfway
                // between bites, so the jaw closes on every bite.
                float snap = Mathf.Abs(Mathf.Sin((elapsed - CarryBite1) / CarryBiteGap * Mathf.PI));
                headRot = new Vector3(headAngle.y + 8f + 10f * snap, headAngle.x, 12f);
                Set(_jaw, 8f + 30f * snap);
                rate = 30f;
            }
            else
            {
                float chew = Mathf.Max(0f, Mathf.Sin(now * 8f));
                headRot = new Vector3(10f + chew * 5f, Mathf.Sin(now * 0.8f) * 10f, 12f);
                Set(_jaw, 5f + chew * 16f);

                float drop = Mathf.Clamp01((elapsed - CarryKill) / 1.2f);
                Set(_upArmL, Mathf.Lerp(-45f + prep, -12f, drop), 0f, -4f);
                Set(_upArmR, Mathf.Lerp(-42.2f + prep, -12f, drop), 0f, 4f);
                Set(_loArmL, Mathf.Lerp(-16.5f, -10f, drop));
                Set(_loArmR, Mathf.Lerp(-18.2f, -10f, drop));
                rate = 8f;
            }
        }

        /// <summary>
        /// Body lean in degrees along the carry timeline: −6 → 6 by the scream, 8 while thrashing,
        /// 22–36 during the bites, then easing from 10 to 0 over 1.2 s after the kill.
        /// </summary>
        static float CarryLean(float t)
        {
            if (t < CarryScream) return -6f + 12f * Mathf.Clamp01(t / CarryScream);
            if (t < CarryBite1 - 0.3f) return 8f;
            if (t < CarryKill)
            {
                float snap = Mathf.Abs(Mathf.Sin((t - CarryBite1) / CarryBiteGap * Mathf.PI));
                return 22f + 14f * snap;
            }
            return Mathf.Lerp(10f, 0f, Mathf.Clamp01((t - CarryKill) / 1.2f));
        }

        /// <summary>
        /// The fall eases in quadratically over 0.55 s, pitching the model root to −84° and lifting
        /// it 0.17 × Scale. The limbs go to a fixed sprawl at rate 12, and the hips are not
        /// updated.
        /// </summary>
        void AnimateDeath(float dt)
        {
            _deathTime += dt;
            float k = Mathf.Clamp01(_deathTime / 0.55f);
            k *= k;

            _modelRoot.localRotation = Quaternion.Euler(-84f * k, 0f, 0f);
            _modelRoot.localPosition = new Vector3(0f, 0.17f * k * Scale, 0f);

            Set(_upArmL, -40f, 0f, -70f);
            Set(_upArmR, -30f, 0f, 75f);
            Set(_loArmL, -30f); Set(_loArmR, -50f);
            Set(_upLegL, -20f, 0f, -8f);
            Set(_upLegR, -8f, 0f, 10f);
            Set(_loLegL, 35f); Set(_loLegR, 15f);
            Set(_neck, -10f, 0f, 10f);
            Set(_head, -15f, 25f, 20f);
            Set(_jaw, 26f);

            float slerp = 1f - Mathf.Exp(-12f * dt);
            foreach (var kv in _pose)
                kv.Key.localRotation = Quaternion.Slerp(kv.Key.localRotation, Quaternion.Euler(kv.Value), slerp);
        }

        // ================================================================== size

        float ComputeScale()
        {
            // The model's eye height in its own root space, which is unaffected by the root's
            // scale. Below 0.1 falls back to 1.235.
            float modelEyeLocal = _modelRoot.InverseTransformPoint(eye.position).y;
            if (modelEyeLocal < 0.1f)
                modelEyeLocal = 1.235f;
            // Example: player eye 2.05, model eye 1.235 and ratio 1 give scale 1.66. The result is
            // clamped to 0.3–6, and the ratio is at least 0.2.
            float ratio = Mathf.Max(0.2f, Cfg.SizeRelativeToPlayer.Value);
            return Mathf.Clamp(PlayerEyeHeight() / modelEyeLocal * ratio, 0.3f, 6f);
        }

        /// <summary>
        /// Scales the visible model and resizes the nav agent, the "Collision" box, the scan node
        /// and the radar dot. Children missing by name are skipped.
        /// </summary>
        void ApplySize(float s)
        {
            _modelRoot.localScale = Vector3.one * s;

            var navAgent = GetComponent<NavMeshAgent>();
            if (navAgent != null)
            {
                // The agent radius grows with size but is clamped to 0.3–0.55. For s = 1.66 it is
                // 0.498, and the height is 2.24.
                navAgent.radius = Mathf.Clamp(0.3f * s, 0.3f, 0.55f);
                navAgent.height = 1.35f * s;
            }

            Transform collision = transform.Find("Collision");
            BoxCollider box = collision != null ? collision.GetComponent<BoxCollider>() : null;
            if (box != null)
            {
                box.center = new Vector3(0f, 0.68f, 0.05f) * s;
                box.size = new Vector3(0.55f, 1.36f, 0.55f) * s;
            }

            Transform scanNode = transform.Find("ScanNode");
            if (scanNode != null)
                scanNode.localPosition = new Vector3(0f, 0.95f, 0f) * s;

            Transform radarDot = transform.Find("RadarDot");
            if (radarDot != null)
                radarDot.localPosition = new Vector3(0f, 0.6f * s, 0f);
        }

        /// <summary>
        /// Returns the cached value when there is one. Otherwise it uses the first standing, alive,
        /// controlled player not in an animation whose camera sits 1–4 m up along their up axis. If
        /// no player qualifies, the default is returned without caching, so a later spawn measures
        /// again.
        /// </summary>
        static float PlayerEyeHeight()
        {
            if (_playerEyeHeight > 0f) return _playerEyeHeight;

            var start = StartOfRound.Instance;
            if (start != null && start.allPlayerScripts != null)
            {
                foreach (var p in start.allPlayerScripts)
                {
                    if (p == null || !p.isPlayerControlled || p.isPlayerDead || p.isCrouching
                        || p.inSpecialInteractAnimation || p.gameplayCamera == null) continue;

                    float h = Vector3.Dot(p.gameplayCamera.transform.position - p.transform.position, p.transform.up);
                    if (h > 1f && h < 4f)
                    {
                        _playerEyeHeight = h;
                        Plugin.Log.LogInfo($"Player eye height: {h:F2}");
                        return h;
                    }
                }
            }
            return DefaultPlayerEyeHeight;
        }

        // ================================================================== lifecycle

        public override void Start()
        {
            // FindRig must come first, since ComputeScale and ApplySize read _modelRoot.
            FindRig();
            ApplySize(ComputeScale());

            TaldatecAssets.ApplyMaterials(gameObject);
            TaldatecAssets.SetupAudio(this);

            _scanNode = GetComponentInChildren<ScanNodeProperties>();
            if (_scanNode != null && Plugin.InfoNode != null)
                _scanNode.creatureScanID = Plugin.InfoNode.creatureFileID;

            // The search routine exists before base.Start and before any StartSearch call.
            _roam = new AISearchRoutine();

            base.Start();

            // Only the server counts spawns for the round.
            if (IsServer) TaldatecSpawner.SpawnedThisRound++;

            // Records the initial state as already seen, so Update does not treat it as a change.
            currentBehaviourState = enemyBehaviourStates[currentBehaviourStateIndex];
            _lastState = currentBehaviourStateIndex;

            // The first idle growl comes 6–15 s after spawn.
            _nextAmbientVoice = Time.time + Random.Range(6f, 15f);

            Transform fx = FindDeep(transform, "VoiceFx");
            _fxVoice = fx != null ? fx.GetComponent<AudioSource>() : null;

            if (Cfg.ContinuousVoice.Value) StartVoiceLoop();

            // Only the owner drives AI, so only it starts roaming.
            if (IsOwner)
                StartSearch(transform.position, _roam);
        }


        /// <summary>
        /// Registers the network ops so the broadcasts this enemy sends and receives have a
        /// handler.
        /// </summary>
        public override void OnNetworkSpawn()
        { base.OnNetworkSpawn(); TaldatecNet.EnsureRegistered(); }

        /// <summary>
        /// The camera handler is on a static render-pipeline event, so it is removed here even if
        /// releasing the victim throws.
        /// </summary>
        public override void OnDestroy()
        {
            try { ReleaseCarriedPlayer(cancelled: true); } catch (Exception e) { Plugin.Log.LogDebug("Release on destroy: " + e.Message); }
            UnhookCamera();
            base.OnDestroy();
        }

        // ================================================================== scrap detection

        internal bool HasScrap(PlayerControllerB p)
        {
            // With AnyItemCounts, any held item triggers theft and rushing, not only scrap.
            if (p == null || p.currentlyHeldObjectServer == null) return false;
            var item = p.currentlyHeldObjectServer;
            return Cfg.AnyItemCounts.Value || (item.itemProperties != null && item.itemProperties.isScrap);
        }

        /// <summary>
        /// Living, controlled, targetable players not busy with any enemy animation.
        /// </summary>
        bool ValidTarget(PlayerControllerB p)
        {
            return p != null && !p.isPlayerDead && p.isPlayerControlled
                   && p.inAnimationWithEnemy == null
                   && PlayerIsTargetable(p);
        }

        // ================================================================== AI (server only, through DoAIInterval)

        void StopMoving()
        {
            // The agent keeps its path state in sync only while on the NavMesh. Off it, only speed
            // and flags are cleared.
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = false;
            agent.speed = 0f;
            if (agent.enabled && agent.isOnNavMesh) agent.ResetPath();
        }

        /// <summary>
        /// Timers reset even when the state is unchanged. SwitchToBehaviourState is only called for
        /// a real change.
        /// </summary>
        void GoState(int state)
        {
            _stateTime = 0f;
            _lostSight = 0f;
            if (state != currentBehaviourStateIndex)
                SwitchToBehaviourState(state);
        }

        /// <summary>
        /// Sets the sated time whenever fed, but enters Fed only if SatisfiedTime is positive;
        /// otherwise it goes straight to Roaming.
        /// </summary>
        void BackToRoaming(bool fed = false)
        {
            targetPlayer = null;
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = true;
            if (fed) _satisfiedUntil = Time.time + Cfg.SatisfiedTime.Value;
            GoState(fed && Cfg.SatisfiedTime.Value > 0f ? Fed : Roaming);
            if (_roam != null && !_roam.inProgress)
                StartSearch(transform.position, _roam);
        }

        /// <summary>
        /// Runs on the owner each AI interval. A stun halts the agent and skips all state logic.
        /// </summary>
        public override void DoAIInterval()
        {
            base.DoAIInterval();
            if (isEnemyDead || StartOfRound.Instance.allPlayersDead) return;

            if (stunNormalizedTimer > 0f)
            {
                agent.speed = 0f;
                return;
            }

            _stateTime += AIIntervalTime;

            switch (currentBehaviourStateIndex)
            {
                case Roaming:
                {
                    agent.speed = Cfg.RoamSpeed.Value;
                    if (_roam != null && !_roam.inProgress) StartSearch(transform.position, _roam);

                    // Looks for the closest player in a 70° cone within SightRange, with a
                    // proximity distance of 3. Any valid sighting starts a stare in place.
                    var seen = CheckLineOfSightForClosestPlayer(70f, Cfg.SightRange.Value, 3);
                    if (ValidTarget(seen))
                    {
                        StopSearch(_roam, true);
                        targetPlayer = seen;
                        StopMoving();
                        GoState(Staring);
                    }
                    break;
                }
                case Fed:
                {
                    agent.speed = Cfg.RoamSpeed.Value;
                    if (_roam != null && !_roam.inProgress) StartSearch(transform.position, _roam);

                    // When the sated time runs out, the enemy hunts again.
                    if (Time.time >= _satisfiedUntil) GoState(Roaming);
                    break;
                }
                case Staring:
                {
                    // Staring holds still until StareTime has passed, then starts chasing. Losing
                    // the target sends the enemy back to roaming.
                    StopMoving();
                    if (!ValidTarget(targetPlayer))
                    {
                        BackToRoaming();
                        break;
                    }
                    if (_stateTime >= Cfg.StareTime.Value)
                        ChaseTarget(targetPlayer);
                    break;
                }
                case Stalking:
                case Rushing:
                {
                    // If the chased player becomes invalid, the enemy switches to another visible
                    // player, or roams if there is none.
                    if (!ValidTarget(targetPlayer))
                    {
                        var other = CheckLineOfSightForClosestPlayer(70f, Cfg.SightRange.Value, 3);
                        if (ValidTarget(other)) ChaseTarget(other);
                        else BackToRoaming();
                        break;
                    }

                    // Tracking uses a wider 140° cone and SightRange + 10. With LoseInterestTime 5
                    // and 0.2 s intervals, interest is lost after just over 25 missed checks in a
                    // row.
                    bool sees = CheckLineOfSightForPosition(targetPlayer.gameplayCamera.transform.position,
                        140f, Cfg.SightRange.Value + 10, 4f);
                    _lostSight = sees ? 0f : _lostSight + AIIntervalTime;

                    if (_lostSight > Cfg.LoseInterestTime.Value)
                        BackToRoaming();
                    else
                        ChaseTarget(targetPlayer);
                    break;
                }
                case EatingScrap:
                case Carrying:
                {
                    // Busy states only hold still. ServerUpdateBusyStates ends them.
                    StopMoving();
                    break;
                }
            }
        }

        /// <summary>
        /// Re-run every interval while chasing, so a player dropping their scrap turns Rushing into
        /// Stalking and picking it up turns it back.
        /// </summary>
        void ChaseTarget(PlayerControllerB p)
        {
            bool hasScrap = HasScrap(p);
            int wanted = hasScrap ? Rushing : Stalking;

            moveTowardsDestination = true;
            SetMovingTowardsTargetPlayer(p);
            agent.speed = hasScrap ? Cfg.RunSpeed.Value : Cfg.WalkSpeed.Value;

            if (currentBehaviourStateIndex != wanted)
                GoState(wanted);
        }

        // ================================================================== per-frame

        public override void Update()
        {
            // Runs on every client. The behaviour index is synced by the base class, so each
            // client detects changes itself.
            base.Update();
            float now = Time.time;

            if (currentBehaviourStateIndex != _lastState)
            {
                int old = _lastState;
                _lastState = currentBehaviourStateIndex;
                OnStateChanged(old, _lastState);
            }

            if (IsOwner && !isEnemyDead)
            {
                // The owner turns toward the stare target or the meal victim at up to 360° per
                // second. Stun pauses the turning.
                PlayerControllerB facing = null;
                if (currentBehaviourStateIndex == Staring) facing = targetPlayer;
                else if (currentBehaviourStateIndex == EatingScrap) facing = _eatVictim;

                if (facing != null && stunNormalizedTimer <= 0f)
                {
                    Vector3 d = facing.transform.position - transform.position;
                    d.y = 0f;
                    if (d.sqrMagnitude > 0.01f)
                        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(d), 360f * Time.deltaTime);
                }

                ServerUpdateBusyStates(now);
            }

            // Local timelines, voice and audio run on every client, including ones that do not own
            // the enemy.
            UpdateCarryLocal(now);
            UpdateEatLocal(now);
            UpdateAmbientVoice(now);
            UpdateVoiceLoop();
        }

        // ================================================================== voice

        void StartVoiceLoop()
        {
            // Loops the scream on creatureVoice, starting at a random point within the first 90 %
            // of the clip.
            var clip = TaldatecAssets.Scream;
            if (creatureVoice == null || clip == null) return;

            creatureVoice.clip = clip;
            creatureVoice.loop = true;
            creatureVoice.pitch = 1f;
            creatureVoice.volume = 1f;
            creatureVoice.Play();
            creatureVoice.time = Random.Range(0f, clip.length * 0.9f);
            _voiceLoop = true;
        }

        void StopVoiceLoop()
        {
            // Does nothing unless the loop is running and a voice source exists.
            if (!_voiceLoop || creatureVoice == null) return;
            _voiceLoop = false;
            creatureVoice.loop = false;
            creatureVoice.Stop();
        }

        void UpdateVoiceLoop()
        {
            if (!_voiceLoop || creatureVoice == null) return;

            // Restarts the loop if something stopped it. The volume ducks to 0.3 while a one-shot
            // plays and moves 3 units per second, so 1 → 0.3 takes about 0.23 s. Pitch drops to
            // 0.8 while stunned.
            if (!creatureVoice.isPlaying) creatureVoice.Play();

            float targetVol = Time.time < _voiceBusyUntil ? 0.3f : 1f;
            creatureVoice.volume = Mathf.MoveTowards(creatureVoice.volume, targetVol, 3f * Time.deltaTime);
            creatureVoice.pitch = stunNormalizedTimer > 0f ? 0.8f : 1f;
        }

        // ================================================================== late update

        public void LateUpdate()
        {
            // Runs after animation updates, so the bone pose set here is the final one. The
            // victim's camera is locked here and again just before that camera renders.
            Animate(Time.deltaTime);

            if (carriedPlayer != null && !carriedPlayer.isPlayerDead)
            {
                PoseCarriedPlayer();
                if (IsLocal(carriedPlayer))
                    LockCamera(carriedPlayer.gameplayCamera);
            }
        }

        // ================================================================== events & sounds

        void OnStateChanged(int oldState, int newState)
        {
            // Leaving Carrying releases the victim normally. Leaving EatingScrap hides the item
            // without dropping it.
            if (oldState == Carrying) ReleaseCarriedPlayer(cancelled: false);
            if (oldState == EatingScrap) EndEatLocal(dropItem: false);

            if (isEnemyDead) return;

            switch (newState)
            {
                case Rushing:
                    // The rush scream interrupts only when the current voice is within 0.4 s of
                    // ending or already done. The next scream is scheduled 2.5–4.5 s later.
                    PlayVoice(TaldatecAssets.RandomVoice(), 1f, Random.Range(0.95f, 1.08f), interrupt: Time.time >= _voiceBusyUntil - 0.4f);
                    _nextRushScream = Time.time + Random.Range(2.5f, 4.5f);
                    break;
                case Stalking:
                    if (!_voiceLoop) PlayVoice(TaldatecAssets.RandomVoice(), 0.45f, 0.82f, interrupt: false);
                    break;
                case Staring:
                    // Clears any flinch so the stare pose starts clean.
                    _flinch = 0f;
                    break;
            }
        }

        void UpdateAmbientVoice(float now)
        {
            // Nothing plays while dead or stunned, or while the scream loop covers everything.
            if (isEnemyDead || stunNormalizedTimer > 0f || _voiceLoop) return;

            int state = currentBehaviourStateIndex;

            // While Rushing, screams repeat every 2.5–5 s.
            if (state == Rushing && now >= _nextRushScream)
            {
                PlayVoice(TaldatecAssets.RandomVoice(), 1f, Random.Range(0.95f, 1.1f), interrupt: false);
                _nextRushScream = now + Random.Range(2.5f, 5f);
                return;
            }

            // Otherwise, an idle growl plays every 10–22 s: quieter while roaming (0.3) than while
            // stalking or sated (0.5).
            if ((state == Roaming || state == Stalking || state == Fed) && now >= _nextAmbientVoice)
            {
                PlayVoice(TaldatecAssets.RandomVoice(), state == Roaming ? 0.3f : 0.5f, Random.Range(0.78f, 0.92f), interrupt: false);
                _nextAmbientVoice = now + Random.Range(10f, 22f);
            }
        }

        /// <summary>
        /// One-shots prefer the VoiceFx source. Interrupting stops that source but never
        /// creatureVoice, which may carry the loop. The busy time is the clip length divided by
        /// pitch, so a 2 s clip at pitch 0.8 blocks for 2.5 s.
        /// </summary>
        internal void PlayVoice(AudioClip clip, float volume, float pitch, bool interrupt)
        {
            AudioSource src = _fxVoice != null ? _fxVoice : creatureVoice;
            if (clip == null || src == null) return;

            if (!interrupt && Time.time < _voiceBusyUntil) return;

            if (interrupt && src != creatureVoice)
                src.Stop();

            src.pitch = pitch;
            src.PlayOneShot(clip, volume);
            WalkieTalkie.TransmitOneShotAudio(src, clip, volume);
            _voiceBusyUntil = Time.time + clip.length / Mathf.Max(0.1f, pitch);
        }

        /// <summary>
        /// Pitch varies ±10 % per effect. The clip is also sent through walkie-talkies.
        /// </summary>
        void PlaySfx(AudioClip clip, float volume = 1f)
        {
            if (clip == null || creatureSFX == null) return;
            creatureSFX.pitch = Random.Range(0.9f, 1.1f);
            creatureSFX.PlayOneShot(clip, volume);
            WalkieTalkie.TransmitOneShotAudio(creatureSFX, clip, volume);
        }

        // ================================================================== contact / combat

        public override void OnCollideWithPlayer(Collider other)
        {
            // Ignores touches while dead, stunned, within the 0.75 s cooldown, or busy with a
            // meal, carry or sated state.
            base.OnCollideWithPlayer(other);
            if (isEnemyDead || stunNormalizedTimer > 0f || Time.time < _nextContact) return;

            int st = currentBehaviourStateIndex;
            if (st == EatingScrap || st == Carrying || st == Fed || _carryActive) return;

            PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other);
            if (player == null || player.inAnimationWithEnemy != null) return;

            // The cooldown starts only after a valid player touch.
            _nextContact = Time.time + 0.75f;

            // Scrap is taken directly on this client. A player without scrap triggers a carry
            // request, and the server repeats its own checks in ServerTryBeginCarry.
            if (HasScrap(player))
            {
                StealScrapFrom(player);
            }
            else
            {
                TaldatecNet.SendToServer(TaldatecNet.Op.RequestCarry, this,
                    PlayerIndex(player), 0);
            }
        }

        internal static int PlayerIndex(PlayerControllerB p)
        {
            // Returns −1 when there is no round or the player is not in the list.
            return StartOfRound.Instance != null ? Array.IndexOf(StartOfRound.Instance.allPlayerScripts, p) : -1;
        }

        internal static bool IsLocal(PlayerControllerB p)
        {
            // True only for the player controlled on this machine.
            return p != null && GameNetworkManager.Instance != null && p == GameNetworkManager.Instance.localPlayerController;
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // The flinch and hurt voice play wherever this runs, but only the owner decides death
            // and retaliation.
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead) return;

            enemyHP -= force;
            _flinch = 0.35f;
            PlayVoice(TaldatecAssets.RandomVoice(), 0.9f, Random.Range(1.15f, 1.3f), interrupt: true);

            if (!IsOwner) return;

            if (enemyHP <= 0)
            {
                KillEnemyOnOwnerClient();
                return;
            }

            int st = currentBehaviourStateIndex;
            // Being hit interrupts roaming or staring, and it also cancels the sated time so the
            // enemy chases whoever hit it. Busy states are not interrupted.
            if (playerWhoHit != null && st != Carrying && st != EatingScrap && !_carryActive
                && ValidTarget(playerWhoHit))
            {
                StopSearch(_roam, true);
                _satisfiedUntil = 0f;
                ChaseTarget(playerWhoHit);
            }
        }

        public override void KillEnemy(bool destroy = false)
        {
            // The victim and any meal item are freed before the base death handling.
            ReleaseCarriedPlayer(cancelled: true);
            EndEatLocal(dropItem: true);
            StopVoiceLoop();
            base.KillEnemy(destroy);

            if (destroy) return;

            // Restarting the death clock makes AnimateDeath play the fall from the beginning.
            _deathTime = 0f;
            PlayVoice(TaldatecAssets.LoudestVoice, 1f, 0.62f, interrupt: true);
        }

        public override void CancelSpecialAnimationWithPlayer()
        {
            // The victim is freed before the base class clears its own animation links.
            ReleaseCarriedPlayer(cancelled: true);
            base.CancelSpecialAnimationWithPlayer();
        }

        // ================================================================== camera lock for the carried player

        void HookCamera()
        {
            // Subscribes to the static render event for the victim's camera.
            if (_camHooked) return;
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
            _camHooked = true;
        }

        void UnhookCamera()
        {
            if (!_camHooked) return;
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            _camHooked = false;
        }

        /// <summary>
        /// Unity's null check catches a destroyed enemy still subscribed. Re-applying the lock just
        /// before the victim's camera renders overrides any rotation set after LateUpdate.
        /// </summary>
        void OnBeginCameraRendering(ScriptableRenderContext ctx, Camera cam)
        {
            if (this == null || carriedPlayer == null || carriedPlayer.isPlayerDead) return;
            if (!IsLocal(carriedPlayer)) return;
            if (cam == carriedPlayer.gameplayCamera) LockCamera(cam);
        }

        /// <summary>
        /// Aims the camera at the enemy's face, blending from the grab-time rotation with the same
        /// smoothstep as the body.
        /// </summary>
        void LockCamera(Camera cam)
        {
            if (cam == null || _head == null) return;
            Transform ct = cam.transform;

            Vector3 to = FacePoint() - ct.position;
            if (to.sqrMagnitude < 0.0001f) return;

            // When the view is within about 18° of vertical, the enemy's forward is used as the up
            // hint so LookRotation stays well defined.
            Vector3 up = Mathf.Abs(Vector3.Dot(to.normalized, Vector3.up)) > 0.95f ? transform.forward : Vector3.up;
            Quaternion face = Quaternion.LookRotation(to, up);

            float grab = Mathf.Clamp01((Time.time - _carryStart) / CarryGrab);
            ct.rotation = Quaternion.Slerp(_camStartRot, face, grab * grab * (3f - 2f * grab));
        }

        internal Vector3 FacePoint()
        {
            // A point 0.10 in front of and 0.012 above the head bone's origin, in head-local
            // units.
            return _head.TransformPoint(new Vector3(0f, 0.012f, 0.10f));
        }
    }
}
