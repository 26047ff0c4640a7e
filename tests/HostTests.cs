/*
 * Runs this game as host and checks how bodies are found, rolled and ruined. A body is chosen by
 * the name fragment, except for excluded names and ragdoll objects. Each body is rolled once, even
 * if it spawns twice, and is then shown as a guts pile that can be turned off or inverted. The
 * host sends each decision to every client and again to late joiners. Ruined bodies stay ruined
 * through value changes, grabs and drops. Decisions are dropped on despawn or shutdown, and
 * unloading removes the Harmony patches.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using RuinedBodies.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace RuinedBodies.Tests
{
    public class HostTests
    {
        /// <summary>
        /// A 100 percent chance ruins every roll, so each test knows its outcome.
        /// </summary>
        private const string AlwaysRuined = "[Ruined Bodies]\nRuinedChancePercent = 100\n";

        [Fact]
        public void BodiesAreFoundByNameFragmentButNotExcludedNamesOrRagdolls()
        {
            using Session session = new Session(AlwaysRuined + "[Diagnostics]\nLogAllGrabbableSpawns = true\n");
            session.Start(host: true);
            NetworkObject body = Session.SpawnOnHost("Spider body");
            // Contains "body" but matches the default excluded fragment "body cam", so it stays
            // normal.
            NetworkObject camera = Session.SpawnOnHost("Body cam");
            // The item name is "Body", which matches the fragment, yet the ragdoll object is still
            // left unruined.
            NetworkObject ragdoll = Program.BuildItem("RagdollGrabbableObject(Clone)");
            ragdoll.GetComponent<GrabbableObject>().itemProperties.itemName = "Body";
            Program.Spawn(ragdoll, item => item.Spawn());

            Assert.Equal("Spider body | 1 | Ruined Spider body | Value: $0 | 0 | True | guts pile", Program.Describe(body));
            Assert.Equal("Body cam | 2 | Body cam | Value: $50 | 50 | True | original model", Program.Describe(camera));
            Assert.EndsWith("| Value: $50 | 50 | True | original model", Program.Describe(ragdoll));
            foreach (string spawn in new[] { "object='Spider body'", "object='Body cam'", "object='RagdollGrabbableObject(Clone)', item='Body'" })
            {
                Assert.Contains("Grabbable spawn: " + spawn, session.Log);
            }
        }

        [Fact]
        public void HostRollsOnceAndRuinsOrKeepsTheBody()
        {
            // Only 0 and 100 give a fixed outcome, so both ends are tested.
            foreach (int chance in new[] { 100, 0 })
            {
                using Session session = new Session("[Ruined Bodies]\nRuinedChancePercent = " + chance + "\n");
                NetworkManager game = session.Start(host: true);
                NetworkObject body = Program.BuildItem("Spider body");
                body.GetComponent<GrabbableObject>().grabbable = false;
                Program.Spawn(body, item => item.Spawn());

                // A second local spawn with the same id, followed by five seconds, must not cause
                // a second roll.
                game.SpawnManager.SpawnNetworkObjectLocally(body, body.NetworkObjectId);
                Time.Advance(5f);

                Assert.Equal(chance == 100
                    ? "Spider body | 1 | Ruined Spider body | Value: $0 | 0 | True | guts pile"
                    : "Spider body | 1 | Spider body | Value: $50 | 50 | True | original model", Program.Describe(body));
                Assert.Single(Regex.Matches(session.Log, "Body roll for 'Spider body'"));
            }
        }

        [Fact]
        public void GutsPileReplacesTheModelUnlessTurnedOffAndItsTextureCanBeInverted()
        {
            // The empty string keeps the default visuals; the others invert the texture or turn
            // the pile off.
            foreach (string visuals in new[] { "", "InvertGutsColors = true\n", "ReplaceRuinedBodyWithGutsPile = false\n" })
            {
                using Session session = new Session(AlwaysRuined + "[Visuals]\n" + visuals);
                session.Start(host: true);
                NetworkObject body = Session.SpawnOnHost("Spider body");

                Transform pile = body.transform.Find("RuinedGutsPileVisual");
                Renderer model = body.transform.Find("Model").GetComponent<Renderer>();
                // With the pile off, the original model stays visible and no pile child is made.
                if (visuals.StartsWith("Replace"))
                {
                    Assert.Null(pile);
                    Assert.True(model.enabled);
                    continue;
                }

                Assert.False(model.enabled);
                // Passing true also counts inactive parts, so all eight pile pieces must exist and
                // be enabled.
                MeshRenderer[] parts = pile.GetComponentsInChildren<MeshRenderer>(true);
                Assert.Equal(8, parts.Length);
                Assert.All(parts, part => Assert.True(part.enabled && part.GetComponent<MeshFilter>().sharedMesh.vertices.Length > 0));
                byte[] texture = parts[0].sharedMaterial.mainTexture.GetRawTextureData();
                // By default the first three texture bytes are 255; inversion turns them to 0, and
                // the fourth stays 255.
                byte expected = visuals.StartsWith("Invert") ? (byte)0 : (byte)255;
                Assert.Equal(new byte[] { expected, expected, expected, 255 }, texture.Take(4));
            }
        }

        [Fact]
        public void HostSendsEachDecisionToEveryClientAndReplaysThemToLateJoiners()
        {
            using Session session = new Session(AlwaysRuined);
            session.Start(host: true);
            // Handlers are registered before any body spawns, so every sent decision is captured.
            List<(ulong, ulong, bool)> first = Record(session.Start(host: false));
            List<(ulong, ulong, bool)> second = Record(session.Start(host: false));
            Session.SpawnOnHost("Spider body");
            Session.SpawnOnHost("Hoarding bug body");

            NetworkManager lateClient = session.Add();
            // Recorded before StartClient, so the decisions replayed on joining land in the list.
            List<(ulong, ulong, bool)> late = Record(lateClient);
            lateClient.StartClient();

            // Each tuple holds the sender (host id 0), the network id and the ruined flag.
            List<(ulong, ulong, bool)> expected = new List<(ulong, ulong, bool)> { (0, 1, true), (0, 2, true) };
            Assert.Equal(expected, first);
            Assert.Equal(expected, second);
            Assert.Equal(expected, late);
            // No log line shows a send to client 0, the host's own id.
            Assert.DoesNotContain(" to 0 (", session.Log);
        }

        [Fact]
        public void RuinedBodiesStayRuinedThroughValueChangesPickUpAndDrop()
        {
            using Session session = new Session(AlwaysRuined);
            session.Start(host: true);
            NetworkObject body = Session.SpawnOnHost("Spider body");
            GrabbableObject item = body.GetComponent<GrabbableObject>();
            GrabbableObject axle = Session.SpawnOnHost("Large axle").GetComponent<GrabbableObject>();
            // The header already starts with "Ruined", and the assert shows no second prefix is
            // added.
            NetworkObject renamed = Program.BuildItem("Bee body");
            renamed.GetComponentInChildren<ScanNodeProperties>().headerText = "Ruined Bee body";
            Program.Spawn(renamed, spawned => spawned.Spawn());
            Assert.Equal("Ruined Bee body", renamed.GetComponentInChildren<ScanNodeProperties>().headerText);

            item.SetScrapValue(120);
            axle.SetScrapValue(70);
            // The ruined body stays at 0, while the non-body axle takes its new value.
            Assert.Equal((0, 70), (item.scrapValue, axle.scrapValue));

            ScanNodeProperties scanNode = item.GetComponentInChildren<ScanNodeProperties>();
            Renderer model = body.transform.Find("Model").GetComponent<Renderer>();
            string ruined = Program.Describe(body);
            // Undoing the ruin here, and adding a double prefix later, shows that grab and discard
            // each bring back the saved ruined state.
            scanNode.headerText = "Spider body";
            model.enabled = true;
            item.GrabItem();
            Assert.Equal(ruined, Program.Describe(body));
            scanNode.headerText = "Ruined Ruined Spider body";
            model.enabled = true;
            item.DiscardItem();
            Assert.Equal(ruined, Program.Describe(body));
        }

        [Fact]
        public void SweepRollsBodiesThatSpawnedUnseenAndForgetsDespawnedOnes()
        {
            using Session session = new Session(AlwaysRuined, load: false);
            session.Start(host: true);
            NetworkObject body = Session.SpawnOnHost("Spider body");
            session.Load();
            Assert.Equal("Spider body | 1 | Ruined Spider body | Value: $0 | 0 | True | guts pile", Program.Describe(body));

            // After despawn plus 2.5 seconds, the new value sticks, showing the body's decision
            // was forgotten.
            body.Despawn();
            Time.Advance(2.5f);
            body.GetComponent<GrabbableObject>().SetScrapValue(40);
            Assert.Equal(40, body.GetComponent<GrabbableObject>().scrapValue);
        }

        [Fact]
        public void ShutdownForgetsDecisionsAndUnloadRemovesThePatches()
        {
            using Session session = new Session(AlwaysRuined);
            NetworkManager game = session.Start(host: true);
            GrabbableObject item = Session.SpawnOnHost("Spider body").GetComponent<GrabbableObject>();
            // After shutdown and a second, the new value sticks, so decisions were cleared.
            game.Shutdown();
            Time.Advance(1f);
            item.SetScrapValue(30);
            Assert.Equal(30, item.scrapValue);

            Assert.True(Harmony.HasAnyPatches(RuinedBodiesPlugin.PluginGuid));
            // Destroying the plug-in object removes every patch registered under its GUID.
            session.Unload();
            Assert.False(Harmony.HasAnyPatches(RuinedBodiesPlugin.PluginGuid));
        }

        /// <summary>
        /// Reads the network id and then the ruined flag, the same order in which the host writes
        /// them.
        /// </summary>
        private static List<(ulong, ulong, bool)> Record(NetworkManager client)
        {
            List<(ulong, ulong, bool)> received = new List<(ulong, ulong, bool)>();
            client.CustomMessagingManager.RegisterNamedMessageHandler(RuinedBodiesPlugin.PluginGuid + ".RuinedDecision.v1",
                (sender, reader) =>
                {
                    reader.ReadValueSafe(out ulong networkId);
                    reader.ReadValueSafe(out bool ruined);
                    received.Add((sender, networkId, ruined));
                });
            return received;
        }
    }
}
