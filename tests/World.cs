// A test's world: example/'s game over a fresh copy of example/game, with the plug-in loaded by its Awake.
using System;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using PaperPals;
using UnityEngine;
using Object = UnityEngine.Object;

// The plug-in's state and Harmony's patches are process-wide: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public sealed class World : IDisposable
    {
        static readonly string Sample = FindSample();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "paperpals-" + Guid.NewGuid().ToString("N"));
        public readonly StringWriter Log = new StringWriter();
        public readonly Game Game;

        /// <param name="config">The .cfg file's text at the start.</param>
        /// <param name="prepare">Changes to the game folder before the start.</param>
        public World(string config = "", Action<World> prepare = null)
        {
            // A new scene: the last test's objects are gone.
            foreach (var t in Object.FindObjectsOfType<Transform>().Where(t => t.parent == null)) Object.Destroy(t.gameObject);
            Plugin.Defs.Clear();
            PaperPalAI.PanicActive = false;
            foreach (string f in Directory.GetFiles(Sample, "*", SearchOption.AllDirectories).Where(f => !f.Contains(Path.Combine("BepInEx", "config"))))
            {
                string to = Path.Combine(Dir, Path.GetRelativePath(Sample, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
            File.WriteAllText(ConfigFile, config);
            prepare?.Invoke(this);
            Console.SetOut(Log);
            Game = new Game(Dir);
        }

        public string ConfigFile => Path.Combine(Dir, "BepInEx", "config", "aldaro.paperpals.cfg");
        public string Plugins => Path.Combine(Dir, "BepInEx", "plugins");
        public string PalDir => Path.Combine(Plugins, "SamplePal");
        public string Voices => Path.Combine(Dir, "Mirage", "yo");
        public PaperPalAI Pal => Game.FirstLivingPal;
        public string Text => Log.ToString();
        public string Run(params string[] lines) => string.Join("\n", lines.Select(Game.Run));
        /// <summary>A command with a position, written in the invariant culture.</summary>
        public string Run(string command, Vector3 at, string rest = "") => Game.Run(FormattableString.Invariant($"{command} {at.x} {at.y} {at.z} {rest}"));
        public static Vector3 Inside(float x, float z) => new Vector3(x, Game.InsideY, z);

        /// <summary>A pal that the round spawns there, facing +Z, after his Start.</summary>
        public PaperPalAI SpawnPal(Vector3 at)
        {
            Game.Manager.SpawnEnemyGameObject(at, 0f, -1, Plugin.Defs[0].Type);
            Frame.Step();
            return Game.Manager.SpawnedEnemies.OfType<PaperPalAI>().Last();
        }

        /// <summary>The frame the pal's sprite shows.</summary>
        public static string Sprite(PaperPalAI pal) => pal.transform.Find("Billboard").GetComponent<MeshRenderer>().sharedMaterial?.name;
        public static AudioSource Voice(PaperPalAI pal) => pal.transform.Find("Voice").GetComponent<AudioSource>();

        /// <summary>Runs the game with the player kept at an offset from the pal.</summary>
        public void Follow(PaperPalAI pal, Vector3 offset, float seconds)
        {
            for (float t = 0f; t < seconds; t += Frame.DeltaTime)
            {
                Game.Player.transform.position = pal.transform.position + offset;
                Frame.Step();
            }
        }

        /// <summary>A WAV file of interleaved samples.</summary>
        public static void WriteWav(string path, int rate, int channels, int bits, params short[] samples)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var w = new BinaryWriter(File.Create(path));
            int bytes = samples.Length * bits / 8;
            w.Write("RIFF"u8); w.Write(36 + bytes); w.Write("WAVEfmt "u8); w.Write(16);
            w.Write((short)1); w.Write((short)channels); w.Write(rate); w.Write(rate * channels * bits / 8);
            w.Write((short)(channels * bits / 8)); w.Write((short)bits); w.Write("data"u8); w.Write(bytes);
            foreach (short s in samples) if (bits == 16) w.Write(s); else w.Write((byte)s);
        }

        public void Dispose()
        {
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            Directory.Delete(Dir, true);
        }

        static string FindSample()
        {
            for (string d = AppContext.BaseDirectory; d != null; d = Path.GetDirectoryName(d))
                if (Directory.Exists(Path.Combine(d, "example", "game"))) return Path.Combine(d, "example", "game");
            throw new DirectoryNotFoundException("example/game");
        }
    }
}
