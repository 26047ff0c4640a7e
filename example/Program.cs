// The start: does the mod loader's part (loads the plug-in) and the host game's part (networking, items, clock).
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace RuinedBodies.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || args[0] != "host")
            {
                Console.Error.WriteLine("usage: host NAME...");
                return 2;
            }

            GameObject plugin = LoadPlugin();
            NetworkManager game = StartManager("Game");
            game.StartHost();
            StartManager("Client").StartClient();

            List<NetworkObject> items = new List<NetworkObject>();
            foreach (string name in args.Skip(1))
            {
                NetworkObject item = BuildItem(name);
                item.Spawn();
                item.GetComponent<GrabbableObject>().SetScrapValue(50);
                items.Add(item);
            }

            StartManager("Late client").StartClient();
            Time.Advance(3f);
            items.ForEach(item => Console.WriteLine(Describe(item)));
            UnityEngine.Object.Destroy(plugin);
            return 0;
        }

        // As the mod loader does: a GameObject that carries the plug-in.
        public static GameObject LoadPlugin()
        {
            GameObject plugin = new GameObject("Ruined Bodies");
            plugin.AddComponent<RuinedBodiesPlugin>();
            return plugin;
        }

        public static NetworkManager StartManager(string name)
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
