/*
 * Carries the monster's carry and scrap-eating events over one named Netcode message. Each message
 * is an op byte, the enemy's NetworkObjectId, a player index and a 64-bit argument. Clients send
 * requests, the server checks that the sender owns the player named and calls the AI's server
 * methods, and the server broadcasts results, applying each one itself before sending it to the
 * other clients. OnMessage routes by op value: below BeginCarry is a request, BeginCarry and above
 * is a result accepted only from the server.
 */
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Taldatec
{
    /// <summary>
    /// Named-message channel between the clients and the server for the
    /// monster's carry and scrap-eating events.
    /// </summary>
    internal static class TaldatecNet
    {
        /// <summary>
        /// Every peer registers and sends under this same string, so a peer using any other name
        /// neither receives nor answers.
        /// </summary>
        private const string MessageName = "Taldatec.Net.v1";
        /// <summary>
        /// The messaging manager that already has the handler; a different manager instance gets
        /// the handler registered again.
        /// </summary>
        private static CustomMessagingManager _registeredOn;

        /// <summary>
        /// OnMessage splits the ops by comparing with BeginCarry, so new request ops must stay
        /// below 10 and new result ops at 10 or above.
        /// </summary>
        public enum Op : byte
        {
            // client -> server
            RequestCarry = 1,
            /// <summary>
            /// The other ops ignore the argument and send 0.
            /// </summary>
            TakeScrap = 2,       // arg = that item's NetworkObjectId
            // server -> clients
            BeginCarry = 10,
            BeginEatScrap = 11,
            CancelCarry = 12,
        }

        /// <summary>
        /// Called at the start of each send, and returns early when there is no network manager yet
        /// or the handler is already on the current manager.
        /// </summary>
        public static void EnsureRegistered()
        {
            NetworkManager m = NetworkManager.Singleton;
            if (m == null || m.CustomMessagingManager == null) return;
            if (_registeredOn == m.CustomMessagingManager) return;
            m.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, OnMessage);
            _registeredOn = m.CustomMessagingManager;
        }

        /// <summary>
        /// The fixed layout is 1 + 8 + 4 + 8 = 21 bytes, inside the 32-byte writers used below, and
        /// OnMessage reads the fields back in this order.
        /// </summary>
        private static void Write(FastBufferWriter w, Op op, ulong enemyId, int playerIndex, ulong arg)
        {
            w.WriteValueSafe((byte)op);
            w.WriteValueSafe(enemyId);
            w.WriteValueSafe(playerIndex);
            w.WriteValueSafe(arg);
        }

        /// <summary>Client -> server.</summary>
        public static void SendToServer(Op op, TaldatecAI ai, int playerIndex, ulong arg = 0)
        {
            // The handler is registered here before sending, so the replies that come back can be
            // received.
            EnsureRegistered();
            NetworkManager m = NetworkManager.Singleton;
            if (m == null || ai == null || ai.NetworkObject == null) return;
            // On the host the request goes straight to HandleServer with the host's own client id,
            // so the ownership check compares against the host's player.
            if (m.IsServer)
            {
                HandleServer(m.LocalClientId, op, ai.NetworkObjectId, playerIndex, arg);
                return;
            }
            using (FastBufferWriter w = new FastBufferWriter(32, Allocator.Temp))
            {
                Write(w, op, ai.NetworkObjectId, playerIndex, arg);
                // ReliableSequenced delivers every message, in the order it was sent.
                m.CustomMessagingManager.SendNamedMessage(MessageName, NetworkManager.ServerClientId, w,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>Server -> every client.</summary>
        public static void Broadcast(Op op, TaldatecAI ai, int playerIndex, ulong arg = 0)
        {
            EnsureRegistered();
            NetworkManager m = NetworkManager.Singleton;
            if (m == null || !m.IsServer) return;
            // The server applies the result directly first, then sends it to each connected client
            // except itself, so it is not applied twice on the host.
            HandleClient(op, ai.NetworkObjectId, playerIndex, arg);
            using (FastBufferWriter w = new FastBufferWriter(32, Allocator.Temp))
            {
                Write(w, op, ai.NetworkObjectId, playerIndex, arg);
                foreach (ulong id in m.ConnectedClientsIds)
                {
                    if (id == m.LocalClientId) continue;
                    m.CustomMessagingManager.SendNamedMessage(MessageName, id, w,
                        NetworkDelivery.ReliableSequenced);
                }
            }
        }

        private static void OnMessage(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out byte o);
            r.ReadValueSafe(out ulong enemyId);
            r.ReadValueSafe(out int playerIndex);
            r.ReadValueSafe(out ulong arg);
            Op op = (Op)o;
            NetworkManager m = NetworkManager.Singleton;
            // A request is handled only if this peer is the server. A result whose sender is not
            // the server id is dropped, so no client can start a carry or eating on other peers.
            if (op < Op.BeginCarry)
            {
                if (m != null && m.IsServer) HandleServer(sender, op, enemyId, playerIndex, arg);
            }
            else if (sender == NetworkManager.ServerClientId)
            {
                HandleClient(op, enemyId, playerIndex, arg);
            }
        }

        // ---------------------------------------------------------------
        // Lookups of spawned network objects and players
        // ---------------------------------------------------------------
        private static TaldatecAI FindAI(ulong enemyId)
        {
            // Returns null when the id is not spawned on this peer or the object has no
            // TaldatecAI.
            NetworkManager m = NetworkManager.Singleton;
            if (m == null || m.SpawnManager == null) return null;
            if (!m.SpawnManager.SpawnedObjects.TryGetValue(enemyId, out NetworkObject no) || no == null)
                return null;
            return no.GetComponent<TaldatecAI>();
        }

        /// <summary>
        /// Used for the TakeScrap and BeginEatScrap arguments. An unknown id yields null, which is
        /// then passed on to the AI as it is.
        /// </summary>
        public static GrabbableObject FindItem(ulong itemId)
        {
            NetworkManager m = NetworkManager.Singleton;
            if (m == null || m.SpawnManager == null) return null;
            if (!m.SpawnManager.SpawnedObjects.TryGetValue(itemId, out NetworkObject no) || no == null)
                return null;
            return no.GetComponent<GrabbableObject>();
        }

        public static PlayerControllerB Player(int index)
        {
            // Returns null when there is no StartOfRound or the index is out of range, for example
            // -1 or the array length.
            PlayerControllerB[] all = StartOfRound.Instance != null
                ? StartOfRound.Instance.allPlayerScripts : null;
            if (all == null || index < 0 || index >= all.Length) return null;
            return all[index];
        }

        // ---------------------------------------------------------------
        // Server decides
        // ---------------------------------------------------------------
        private static void HandleServer(ulong sender, Op op, ulong enemyId, int playerIndex, ulong arg)
        {
            // Nothing happens unless both the enemy and the player resolve on the server.
            TaldatecAI ai = FindAI(enemyId);
            PlayerControllerB player = Player(playerIndex);
            if (ai == null || player == null) return;
            // A client may only make requests for its own player.
            if (player.actualClientId != sender) return;
            // Op values with no case here, including result ops, are ignored.
            switch (op)
            {
                case Op.RequestCarry:
                    ai.ServerTryBeginCarry(player);
                    break;
                case Op.TakeScrap:
                    ai.ServerTryBeginEatScrap(player, FindItem(arg));
                    break;
            }
        }

        private static void HandleClient(Op op, ulong enemyId, int playerIndex, ulong arg)
        {
            // Player lookups may return null, and that null is passed on to the AI methods
            // unchanged.
            TaldatecAI ai = FindAI(enemyId);
            if (ai == null) return;
            switch (op)
            {
                case Op.BeginCarry:
                    ai.BeginCarryLocal(Player(playerIndex));
                    break;
                case Op.BeginEatScrap:
                    ai.BeginEatScrapLocal(Player(playerIndex), FindItem(arg));
                    break;
                // CancelCarry uses neither the player index nor the argument.
                case Op.CancelCarry:
                    ai.ReleaseCarriedPlayer(true);
                    break;
            }
        }
    }
}
