// Loads the plug-in once, as the game does, and builds a fresh stand-in game for each test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using VashtaNerada;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VashtaNerada.Tests
{
    internal static class World
    {
        public static readonly BaseUnityPlugin Loaded = Chainloader.LoadPlugin(typeof(Plugin).Assembly.Location);
        static readonly Dictionary<ConfigDefinition, object> defaults = Loaded.Config.Keys.ToDictionary(k => k, k => Loaded.Config[k].BoxedValue);
        static StringWriter output;

        public static NeradaDirector Director => NeradaDirector.Instance;
        public static PlayerAvatar Me => PlayerAvatar.instance;
        public static string Output => output.ToString();

        // A new game of that many players (the first is this client) on the first level, with the default config.
        public static void New(int players = 1, params (string key, object value)[] config)
        {
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go && go.scene.IsValid() && !go.transform.parent && go != Loaded.gameObject && go != Director.gameObject)
                    Object.DestroyImmediate(go);
            foreach (var d in defaults) Loaded.Config[d.Key].BoxedValue = d.Value;
            foreach (var (key, value) in config) Loaded.Config[Loaded.Config.Keys.First(k => k.Key == key)].BoxedValue = value;
            if (NeradaDirector.Immune) NeradaDirector.ToggleImmune();
            PhotonNetwork.HostLeaveRoom();
            Microphone.HostDevices = new[] { "Stand-in Microphone" };
            // a new player has spoken nothing yet
            Object.DestroyImmediate(VoiceMimic.Current);
            Director.gameObject.AddComponent<VoiceMimic>();
            Random.InitState(7);
            output = new StringWriter();
            Console.SetOut(output);
            StubGame.Start(players);
        }

        // The next level, with that many levels done before it, and time for the director to set it up.
        public static void Level(float seconds = 3f, int done = 0)
        {
            StubGame.GenerateLevel();
            RunManager.instance.levelsCompleted = done;
            Wait(seconds);
        }

        public static void Wait(float seconds)
        {
            for (float t = 0f; t < seconds; t += 1f / 60f) StubEngine.Step();
        }

        public static void Put(PlayerAvatar p, Vector3 at)
        {
            p.transform.position = at;
            p.RoomVolumeCheck.inTruck = false;
        }

        public static List<T> All<T>() where T : Component => Object.FindObjectsByType<T>(FindObjectsSortMode.None).ToList();

        public static List<GameObject> Named(string prefix) => Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Select(t => t.gameObject).Where(g => g.name.StartsWith(prefix)).ToList();

        public static PlayerAvatar Player(int number) => StubGame.Players[number - 1];

        // Dies possessed, as the possession's end does: the id goes to NoExplode on every client, then the player dies.
        public static void DiePossessed(PlayerAvatar p)
        {
            Director.OnNet(174, NeradaDirector.Key(p), 1);
            p.PlayerDeath(-1);
        }
    }
}
