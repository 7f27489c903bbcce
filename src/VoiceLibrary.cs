using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PaperPals
{
    /// <summary>One voice line, ready to send: 16-bit little-endian mono samples.</summary>
    internal sealed class VoiceClip
    {
        public string File;
        public byte[] Pcm;
        public int Rate;
        public float Seconds { get { return Pcm.Length / 2f / Rate; } }
    }

    /// <summary>A pal's voice lines: the .wav files in &lt;Mirage folder&gt;/&lt;targetPlayer&gt;/&lt;category&gt;/.
    /// Files are listed once, at load, and read when a line is picked.</summary>
    internal sealed class VoiceLibrary
    {
        private readonly NpcDefinition def;
        private readonly Dictionary<string, string[]> files = new Dictionary<string, string[]>();

        public VoiceLibrary(NpcDefinition def)
        {
            this.def = def;
            // Empty means the Mirage folder in the game folder.
            string root = string.IsNullOrWhiteSpace(Plugin.MirageFolder.Value) ? Path.Combine(Paths.GameRootPath, "Mirage") : Plugin.MirageFolder.Value.Trim();
            string dir = Path.Combine(root, def.TargetPlayer);
            if (def.TargetPlayer.Length == 0 || !Directory.Exists(dir))
            {
                Plugin.Log.LogWarning($"{def.Id}: no voice folder ({(def.TargetPlayer.Length == 0 ? "targetPlayer is empty" : dir + " not found")}); he stays silent.");
                return;
            }
            var v = def.J.voice;
            foreach (string cat in Split(string.Join(",", v.categories, v.panicCategories, v.fearCategories, v.hurtCategories, "grito")))
            {
                string sub = Path.Combine(dir, cat);
                if (!files.ContainsKey(cat) && Directory.Exists(sub))
                    files[cat] = Directory.GetFiles(sub).Where(f => f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                        .OrderBy(f => f, StringComparer.Ordinal).ToArray();
            }
            Plugin.Log.LogInfo($"{def.Id}: {files.Values.Sum(f => f.Length)} voice line(s) in {dir}.");
        }

        public VoiceClip PickNormal() => Pick(def.J.voice.categories);
        public VoiceClip PickFear() => Pick(def.J.voice.fearCategories);
        public VoiceClip PickPanic() => Pick(def.J.voice.panicCategories);
        public VoiceClip PickHurt() => Pick(def.J.voice.hurtCategories);

        /// <summary>A random file of a random category, among the comma-separated ones that have files. Null when
        /// none has, or when the file is no 16-bit PCM WAV.</summary>
        public VoiceClip Pick(string categories)
        {
            var cats = Split(categories).Where(c => files.TryGetValue(c, out var f) && f.Length > 0).ToList();
            if (cats.Count == 0) return null;
            var list = files[cats[UnityEngine.Random.Range(0, cats.Count)]];
            string file = list[UnityEngine.Random.Range(0, list.Length)];
            try { return Decode(file); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{def.Id}: cannot use {file}: {e.Message}");
                return null;
            }
        }

        private static IEnumerable<string> Split(string list)
            => (list ?? "").Split(',').Select(c => c.Trim()).Where(c => c.Length > 0);

        /// <summary>Reads a 16-bit PCM WAV, mono or stereo, 4000 to 96000 Hz; stereo is mixed down to mono.</summary>
        internal static VoiceClip Decode(string path)
        {
            byte[] b = System.IO.File.ReadAllBytes(path);
            if (b.Length < 12 || Tag(b, 0) != "RIFF" || Tag(b, 8) != "WAVE") throw new InvalidDataException("not a WAV file");
            int format = 0, channels = 0, rate = 0, bits = 0;
            for (int pos = 12; pos + 8 <= b.Length;)
            {
                string id = Tag(b, pos);
                // A chunk may claim more than the file holds (streamed writers); it ends with the file.
                int size = (int)Math.Min(BitConverter.ToUInt32(b, pos + 4), (uint)(b.Length - pos - 8));
                pos += 8;
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(b, pos);
                    channels = BitConverter.ToUInt16(b, pos + 2);
                    rate = BitConverter.ToInt32(b, pos + 4);
                    bits = BitConverter.ToUInt16(b, pos + 14);
                }
                else if (id == "data")
                {
                    if (format != 1 || bits != 16 || channels < 1 || channels > 2 || rate < 4000 || rate > 96000)
                        throw new InvalidDataException($"not 16-bit PCM mono or stereo at 4000-96000 Hz (format {format}, {bits} bits, {channels} channels, {rate} Hz)");
                    int frames = size / (2 * channels);
                    var pcm = new byte[frames * 2];
                    for (int i = 0; i < frames; i++)
                    {
                        int at = pos + i * 2 * channels, sum = 0;
                        for (int c = 0; c < channels; c++) sum += BitConverter.ToInt16(b, at + 2 * c);
                        short s = (short)(sum / channels);
                        pcm[2 * i] = (byte)s;
                        pcm[2 * i + 1] = (byte)(s >> 8);
                    }
                    return new VoiceClip { File = path, Pcm = pcm, Rate = rate };
                }
                // Chunks are padded to an even size.
                pos += size + (size & 1);
            }
            throw new InvalidDataException("no fmt or data chunk");
        }

        private static string Tag(byte[] b, int at) => System.Text.Encoding.ASCII.GetString(b, at, 4);
    }
}
