using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RuinedBodies.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// The plug-in, its patches and NetworkManager.Singleton are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RuinedBodies.Tests
{
    // One game process as the example runs it: a config file written beforehand in a fresh working folder, the
    // plug-in loaded as the mod loader does, the console captured; everything destroyed at the end.
    internal sealed class Session : IDisposable
    {
        private readonly string _previousFolder = Directory.GetCurrentDirectory();
        private readonly TextWriter _previousOut = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        private readonly List<GameObject> _managers = new List<GameObject>();

        // The migration marker is written unless the test gives its own Migration section.
        public Session(string config = "", bool load = true)
        {
            Folder = Directory.CreateTempSubdirectory("ruinedbodies").FullName;
            Directory.SetCurrentDirectory(Folder);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            string marker = config.Contains("[Migration]") ? "" : "[Migration]\nInvertGutsColorsDefaultOffApplied = true\n";
            File.WriteAllText(ConfigPath, marker + config);
            Console.SetOut(_log);

            // A fresh process: the generated meshes, materials and texture are made anew.
            foreach (FieldInfo field in typeof(RuinedBodiesPlugin).GetFields(BindingFlags.NonPublic | BindingFlags.Static)
                         .Where(field => field.Name.StartsWith("_")))
            {
                field.SetValue(null, null);
            }

            if (load)
            {
                Load();
            }
        }

        public string Folder { get; }
        public GameObject Plugin { get; private set; }
        public string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "chatgpt.ruinedbodies.cfg");
        public string Log => _log.ToString();

        // A NetworkManager that is destroyed with the session; the first one made is this game's.
        public NetworkManager Add()
        {
            NetworkManager manager = Program.CreateManager("Manager " + _managers.Count);
            _managers.Add(manager.gameObject);
            return manager;
        }

        public NetworkManager Start(bool host)
        {
            NetworkManager manager = Add();
            Assert.True(host ? manager.StartHost() : manager.StartClient());
            return manager;
        }

        public void Load()
        {
            Plugin = Program.LoadPlugin();
        }

        // Spawned on this game's host, with the value of 50 that the game sets.
        public static NetworkObject SpawnOnHost(string name)
        {
            return Program.Spawn(Program.BuildItem(name), item => item.Spawn());
        }

        public void Unload()
        {
            UnityEngine.Object.Destroy(Plugin);
            Plugin = null;
        }

        public void Dispose()
        {
            if (Plugin != null)
            {
                Unload();
            }
            _managers.ForEach(UnityEngine.Object.Destroy);
            Console.SetOut(_previousOut);
            Directory.SetCurrentDirectory(_previousFolder);
            Directory.Delete(Folder, true);
        }
    }
}
