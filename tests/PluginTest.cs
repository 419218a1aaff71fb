using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using FTK_MultiMax_Rework;
using UnityEngine;
using Xunit;

// Harmony's patches and the plug-in's statics last for the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Loads the plug-in once for all tests, as the loader does. Each test's scene objects are
    // destroyed after it, and the shared host state and the .cfg file are put back.
    public abstract class PluginTest : IDisposable
    {
        protected static readonly Main Plugin;
        private static readonly string ConfigPath;
        private static readonly string DefaultConfig;
        private readonly List<GameObject> _scene = new List<GameObject>();

        static PluginTest()
        {
            string root = Path.Combine(Path.GetTempPath(), "mmrw-tests-" + Guid.NewGuid().ToString("N"));
            Paths.PluginPath = Path.Combine(root, "plugins");
            Paths.ConfigPath = Path.Combine(root, "config");
            Plugin = new GameObject("MultiMax").AddComponent<Main>();
            ConfigPath = Path.Combine(Paths.ConfigPath, Main.GUID + ".cfg");
            DefaultConfig = File.ReadAllText(ConfigPath);
        }

        // A component on a new object of this test's scene; Awake waits when the object starts inactive.
        protected T Add<T>(string name, bool active = true) where T : Component, new()
        {
            return NewObject(name, active).AddComponent<T>();
        }

        protected Transform[] Targets(params float[] xs)
        {
            Transform[] targets = new Transform[xs.Length];
            for (int i = 0; i < xs.Length; i++)
            {
                targets[i] = NewObject("Target" + i, true).transform;
                targets[i].position = new Vector3(xs[i], 0f, 0f);
            }
            return targets;
        }

        private GameObject NewObject(string name, bool active)
        {
            GameObject gameObject = new GameObject(name);
            gameObject.SetActive(active);
            _scene.Add(gameObject);
            return gameObject;
        }

        protected static void Frame(float seconds)
        {
            PlayerLoop.RunFrame(seconds);
        }

        // Writes the plug-in's .cfg file as a user would, and binds it as the plug-in's next start does.
        protected static void UseConfig(string text)
        {
            File.WriteAllText(ConfigPath, text);
            ConfigHandler.BindConfig(Plugin.Config);
        }

        protected static string[] LogLines()
        {
            return File.ReadAllLines(DiagnosticLogger.LogPath);
        }

        public virtual void Dispose()
        {
            foreach (GameObject gameObject in _scene)
                UnityEngine.Object.Destroy(gameObject);
            UseConfig(DefaultConfig);
            GameLogic.Instance = null;
            PhotonNetwork.room = null;
            PhotonNetwork.isMasterClient = true;
            Application.isFocused = true;
            Main.combatAoeReworksDDI_list_receive.Clear();
        }
    }
}
