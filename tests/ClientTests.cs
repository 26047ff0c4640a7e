/*
 * Runs this game as a client under a separate host and checks that ruined decisions sent by the
 * host reach an item whenever it appears: already spawned, spawned after the decision, or present
 * only in the spawned-object table. A decision from another non-host client is ignored and logged,
 * and the client never rolls for itself. Once a ruined body despawns, a later item that reuses its
 * network id stays normal.
 */
using RuinedBodies.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace RuinedBodies.Tests
{
    public class ClientTests
    {
        [Fact]
        public void ClientAppliesHostDecisionsWheneverTheItemIsThereAndIgnoresOtherClients()
        {
            using Session session = new Session("[Ruined Bodies]\nRuinedChancePercent = 100\n");
            // Made first, so it is this game's manager, but it starts as a client only after
            // remoteHost is up, so decisions reach it only by message.
            NetworkManager game = session.Add();
            NetworkManager remoteHost = session.Start(host: true);
            Assert.True(game.StartClient());
            // This second client's messages count as non-host; the log names it client 2.
            NetworkManager otherClient = session.Start(host: false);

            NetworkObject spawnedFirst = SpawnFromHost(game, "Spider body", 1);
            Program.SendDecision(remoteHost, game.LocalClientId, 1, true);
            Assert.Equal("Spider body | 1 | Ruined Spider body | Value: $0 | 0 | True | guts pile", Program.Describe(spawnedFirst));

            // This decision arrives two seconds before item 2 spawns, so it must be held until
            // then.
            Program.SendDecision(remoteHost, game.LocalClientId, 2, true);
            Time.Advance(2f);
            NetworkObject decidedFirst = SpawnFromHost(game, "Hoarding bug body", 2);
            Assert.Equal("Hoarding bug body | 2 | Ruined Hoarding bug body | Value: $0 | 0 | True | guts pile", Program.Describe(decidedFirst));

            Program.SendDecision(remoteHost, game.LocalClientId, 3, true);
            // Placed in SpawnedObjects without a spawn call, so it is ruined only by the client
            // checking that table as time advances.
            NetworkObject unseen = Program.BuildItem("Bee body");
            game.SpawnManager.SpawnedObjects[3] = unseen;
            Time.Advance(1f);
            Assert.EndsWith("| Ruined Bee body | Value: $0 | 0 | True | guts pile", Program.Describe(unseen));

            NetworkObject normal = SpawnFromHost(game, "Thumper body", 4);
            Program.SendDecision(otherClient, game.LocalClientId, 4, true);
            Assert.Equal("Thumper body | 4 | Thumper body | Value: $50 | 50 | True | original model", Program.Describe(normal));
            Assert.Contains("Ignored ruined-body decision from non-host client 2.", session.Log);
            // No roll line shows that this game, as a client, leaves rolling to the host.
            Assert.DoesNotContain("Body roll", session.Log);

            // A ruined body despawns; its id, reused later for another item, takes none of its decision.
            spawnedFirst.Despawn();
            Time.Advance(2f);
            NetworkObject reused = SpawnFromHost(game, "Large axle", 1);
            Time.Advance(2f);
            Assert.Equal("Large axle | 1 | Large axle | Value: $50 | 50 | True | original model", Program.Describe(reused));
        }

        /// <summary>
        /// Spawns the item locally under the given id, as it would arrive from the host.
        /// </summary>
        private static NetworkObject SpawnFromHost(NetworkManager game, string name, ulong networkId)
        {
            return Program.Spawn(Program.BuildItem(name), item => game.SpawnManager.SpawnNetworkObjectLocally(item, networkId));
        }
    }
}
