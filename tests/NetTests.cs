/*
 * Checks that a client's carry request takes effect only for the player bound to that client, and
 * that a BeginCarry message sent from a client is ignored. Player 1 is bound to a freshly started
 * client before any request is sent.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Taldatec.Tests
{
    public class NetTests : WorldTest
    {
        [Fact]
        public void ClientRequest_ReachesTheServerOnlyForItsOwnPlayerAndClientBoundEventsOnlyFromTheServer()
        {
            StartRound();
            TaldatecAI ai = Spawn(new Vector3(5f, 0f, 3f), 180f, new Vector3(5f, 0f, -30f));
            NetworkManager client = new GameObject("Client").AddComponent<NetworkManager>();
            client.StartClient();
            Player(1).actualClientId = client.LocalClientId;

            // Indexes 0 and 99 are not player 1, so neither request may start a carry.
            TaldatecNet.SendToServer(TaldatecNet.Op.RequestCarry, ai, 0);
            TaldatecNet.SendToServer(TaldatecNet.Op.RequestCarry, ai, 99);
            // Hand-built BeginCarry message sent from the client to the server; the null check
            // after the block shows it had no effect.
            using (FastBufferWriter w = new FastBufferWriter(32, Allocator.Temp))
            {
                w.WriteValueSafe((byte)TaldatecNet.Op.BeginCarry);
                w.WriteValueSafe(ai.NetworkObjectId);
                w.WriteValueSafe(1);
                w.WriteValueSafe(0UL);
                client.CustomMessagingManager.SendNamedMessage("Taldatec.Net.v1", NetworkManager.ServerClientId, w);
            }
            Assert.Null(ai.carriedPlayer);

            TaldatecNet.SendToServer(TaldatecNet.Op.RequestCarry, ai, 1);
            Assert.Equal("Carrying", State(ai));
            Assert.Same(Player(1), ai.carriedPlayer);
        }
    }
}
