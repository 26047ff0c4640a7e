// The start: does the mod loader's part (loads the plug-in) and the host game's part (networking, items, clock).
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace RuinedBodies.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string mode = args.Length >= 2 ? args[0] : null;
            if ((mode != "host" && mode != "client") ||
                (mode == "client" && args.Skip(1).Any(arg => !arg.EndsWith("=ruined") && !arg.EndsWith("=normal"))))
            {
                Console.Error.WriteLine("usage: host NAME...  |  client NAME=ruined|NAME=normal...");
                return 2;
            }

            GameObject plugin = LoadPlugin();
            NetworkManager game = CreateManager("Game");
            List<NetworkObject> items = mode == "host" ? Host(game, args.Skip(1)) : Join(game, args.Skip(1));
            Time.Advance(3f);
            items.ForEach(item => Console.WriteLine(Describe(item)));
            UnityEngine.Object.Destroy(plugin);
            return 0;
        }

        // This game hosts with one client; each item is spawned here; a second client joins late.
        private static List<NetworkObject> Host(NetworkManager game, IEnumerable<string> names)
        {
            game.StartHost();
            CreateManager("Client").StartClient();
            List<NetworkObject> items = names.Select(name => Spawn(BuildItem(name), item => item.Spawn())).ToList();
            CreateManager("Late client").StartClient();
            return items;
        }

        // This game is client 1 of a remote host, whose spawns reach it and whose decisions follow them.
        private static List<NetworkObject> Join(NetworkManager game, IEnumerable<string> arguments)
        {
            NetworkManager remoteHost = CreateManager("Remote host");
            remoteHost.StartHost();
            game.StartClient();
            string[] decisions = arguments.ToArray();
            List<NetworkObject> items = decisions.Select((argument, index) => Spawn(
                BuildItem(argument.Substring(0, argument.LastIndexOf('='))),
                item => game.SpawnManager.SpawnNetworkObjectLocally(item, (ulong)index + 1))).ToList();
            for (int i = 0; i < items.Count; i++)
            {
                SendDecision(remoteHost, game.LocalClientId, items[i].NetworkObjectId, decisions[i].EndsWith("=ruined"));
            }
            return items;
        }

        // Spawns the item and gives it the value of 50 that the game sets.
        public static NetworkObject Spawn(NetworkObject item, Action<NetworkObject> spawn)
        {
            spawn(item);
            item.GetComponent<GrabbableObject>().SetScrapValue(50);
            return item;
        }

        // The plug-in's decision message as the host's copy of the plug-in sends it: the network id, then ruined.
        public static void SendDecision(NetworkManager from, ulong clientId, ulong networkId, bool ruined)
        {
            using FastBufferWriter writer = new FastBufferWriter(sizeof(ulong) + sizeof(bool), Allocator.Temp);
            writer.WriteValueSafe(ref networkId);
            writer.WriteValueSafe(ref ruined);
            from.CustomMessagingManager.SendNamedMessage(
                RuinedBodiesPlugin.PluginGuid + ".RuinedDecision.v1", clientId, writer, NetworkDelivery.ReliableSequenced);
        }

        // As the mod loader does: a GameObject that carries the plug-in.
        public static GameObject LoadPlugin()
        {
            GameObject plugin = new GameObject("Ruined Bodies");
            plugin.AddComponent<RuinedBodiesPlugin>();
            return plugin;
        }

        public static NetworkManager CreateManager(string name)
        {
            return new GameObject(name).AddComponent<NetworkManager>();
        }

        // An item as the game builds one: network object, grabbable, scan node child and a model child.
        public static NetworkObject BuildItem(string name)
        {
            GameObject root = new GameObject(name);
            NetworkObject networkObject = root.AddComponent<NetworkObject>();
            root.AddComponent<GrabbableObject>().itemProperties = new Item { itemName = name };

            GameObject scanNode = new GameObject("ScanNode");
            scanNode.transform.SetParent(root.transform, false);
            scanNode.AddComponent<ScanNodeProperties>().headerText = name;

            GameObject model = new GameObject("Model");
            model.transform.SetParent(root.transform, false);
            Mesh mesh = new Mesh { vertices = new[] { new Vector3(-0.5f, 0f, -0.4f), new Vector3(0.5f, 0.6f, 0.4f) } };
            mesh.RecalculateBounds();
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>();
            return networkObject;
        }

        // object name | network id | scan header | scan subtext | scrapValue | grabbable | what is shown
        public static string Describe(NetworkObject networkObject)
        {
            GrabbableObject item = networkObject.GetComponent<GrabbableObject>();
            ScanNodeProperties scanNode = item.GetComponentInChildren<ScanNodeProperties>(true);
            Transform guts = item.transform.Find("RuinedGutsPileVisual");
            Renderer[] shown = item.GetComponentsInChildren<Renderer>(true).Where(renderer => renderer.enabled).ToArray();
            bool gutsPile = guts != null && shown.Length > 0 && shown.All(renderer => renderer.transform.IsChildOf(guts));
            return string.Join(" | ", networkObject.name, networkObject.NetworkObjectId, scanNode.headerText,
                scanNode.subText, item.scrapValue, item.grabbable, gutsPile ? "guts pile" : "original model");
        }
    }
}
