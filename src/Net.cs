/*
 * Sends NPC voice clips and teleports from the server to every client through two named messages
 * on Netcode's custom messaging. On the server, SendVoice runs as a coroutine that splits a clip
 * into numbered chunks, and each chunk carries the full header. On each receiver, OnVoice checks
 * the header, gathers the chunks into a buffer keyed by NPC and clip id, and hands the finished
 * PCM to that NPC's PaperPalAI. A teleport travels as one message and is applied the same way. The
 * handlers exist only after EnsureRegistered has run against the current manager, and both senders
 * call it.
 */
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

// Server->client sync so every player runs a local copy of each NPC. Two named messages do it:
//   PaperPals.Voice    -- a clip, split into 16 KB chunks and reassembled on the client
//   PaperPals.Teleport -- where to stand and whether that is outside
namespace PaperPals
{
    internal static class Net
    {
        private const string VoiceMsg = "PaperPals.Voice";
        private const string TeleportMsg = "PaperPals.Teleport";
        private const int ChunkSize = 16384;
        /// <summary>
        /// Upper bound on the clip byte length that receivers accept, so a header cannot make
        /// OnVoice allocate a larger buffer.
        /// </summary>
        private const int MaxPcm = 2000000;

        // Messages belong to a CustomMessagingManager, so handlers are registered again whenever it changes.
        private static CustomMessagingManager registeredOn;
        /// <summary>
        /// Incremented for every clip sent, so chunks of two clips for the same NPC land in
        /// separate pending entries.
        /// </summary>
        private static int nextClipId;

        public static void EnsureRegistered()
        {
            var mgr = NetworkManager.Singleton?.CustomMessagingManager;
            // Registering again on the same manager is skipped, and a null manager leaves the work
            // for a later call.
            if (mgr == null || mgr == registeredOn) return;
            mgr.RegisterNamedMessageHandler(VoiceMsg, OnVoice);
            mgr.RegisterNamedMessageHandler(TeleportMsg, OnTeleport);
            registeredOn = mgr;
            // Partial clips started under the previous manager are discarded here.
            pending.Clear();
        }

        /// <summary>
        /// Clips still being assembled, keyed by NPC network id and clip id; an entry leaves when
        /// it completes or when DropStale removes it.
        /// </summary>
        private static readonly Dictionary<(ulong npc, int clip), Pending> pending = new Dictionary<(ulong, int), Pending>();

        private sealed class Pending
        {
            /// <summary>
            /// Count is the chunk total taken from the first chunk seen, and Got is the number of
            /// chunks received so far.
            /// </summary>
            public int Count, Got, Rate;
            public float Yaw, Volume, Started;
            public byte[] Pcm;
        }

        /// <summary>Server: sends one clip chunk by chunk.</summary>
        public static IEnumerator SendVoice(ulong npcId, float yaw, float volume, VoiceClip clip)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) yield break;
            EnsureRegistered();
            int id = ++nextClipId, total = clip.Pcm.Length;
            // Ceiling division: a 40000-byte clip gives (40000+16383)/16384 = 3 chunks, and the
            // last one carries 40000-32768 = 7232 bytes.
            int chunks = (total + ChunkSize - 1) / ChunkSize;
            for (int i = 0; i < chunks; i++)
            {
                // The coroutine resumes on later frames, so the manager is fetched again and
                // sending stops if the server has gone away in the meantime.
                nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null) yield break;
                int off = i * ChunkSize, len = Math.Min(ChunkSize, total - off);
                // The 64 spare bytes hold the header fields, which take 40 bytes: one ulong, six
                // ints and two floats.
                using var w = new FastBufferWriter(len + 64, Allocator.Temp, -1);
                // This field order must match the reads in OnVoice.
                w.WriteValueSafe(npcId);
                w.WriteValueSafe(id);
                w.WriteValueSafe(i);
                w.WriteValueSafe(chunks);
                w.WriteValueSafe(yaw);
                w.WriteValueSafe(volume);
                w.WriteValueSafe(clip.Rate);
                w.WriteValueSafe(total);
                w.WriteValueSafe(len);
                w.WriteBytesSafe(clip.Pcm, len, off);
                nm.CustomMessagingManager.SendNamedMessageToAll(VoiceMsg, w, NetworkDelivery.ReliableFragmentedSequenced);
                // No wait follows the last chunk.
                if (i + 1 < chunks) yield return new WaitForSecondsRealtime(0.05f); // pace the chunks
            }
        }

        /// <summary>Drop clips that never finished arriving.</summary>
        private static void DropStale()
        {
            float now = Time.realtimeSinceStartup;
            // The keys are copied first because removing entries while enumerating the dictionary
            // itself would throw.
            foreach (var k in new List<(ulong, int)>(pending.Keys))
                if (now - pending[k].Started > 15f) pending.Remove(k);
        }

        public static void SendTeleport(ulong npcId, Vector3 pos, bool outside)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            EnsureRegistered();
            using var w = new FastBufferWriter(64, Allocator.Temp, -1);
            w.WriteValueSafe(npcId);
            w.WriteValueSafe(pos);
            w.WriteValueSafe(outside);
            nm.CustomMessagingManager.SendNamedMessageToAll(TeleportMsg, w, NetworkDelivery.ReliableSequenced);
        }

        private static void OnVoice(ulong sender, FastBufferReader r)
        {
            // Any read failure is caught and logged as a warning, so a bad message does not escape
            // the handler.
            try
            {
                var nm = NetworkManager.Singleton;
                // Only messages from the server are accepted.
                if (nm == null || sender != NetworkManager.ServerClientId) return;
                r.ReadValueSafe(out ulong npcId);
                r.ReadValueSafe(out int clipId);
                r.ReadValueSafe(out int idx);
                r.ReadValueSafe(out int count);
                r.ReadValueSafe(out float yaw);
                r.ReadValueSafe(out float volume);
                r.ReadValueSafe(out int rate);
                r.ReadValueSafe(out int total);
                r.ReadValueSafe(out int len);
                // Rejects headers outside the accepted ranges, including a chunk that would write
                // past the end of the clip buffer.
                if (total <= 0 || total > MaxPcm || rate < 4000 || rate > 96000 || count <= 0 || idx < 0 || idx >= count || len < 0 || idx * ChunkSize + len > total) return;
                var key = (npcId, clipId);
                if (!pending.TryGetValue(key, out var store))
                {
                    // Stale entries are swept only when more than 32 clips are pending, and only
                    // those started over 15 seconds ago are removed.
                    if (pending.Count > 32) DropStale();
                    store = new Pending { Count = count, Rate = rate, Yaw = yaw, Volume = volume, Pcm = new byte[total], Started = Time.realtimeSinceStartup };
                    pending[key] = store;
                }
                var tmp = new byte[len];
                r.ReadBytesSafe(ref tmp, len, 0);
                // Each chunk lands at its own offset, so chunks can be placed in any arrival
                // order.
                Buffer.BlockCopy(tmp, 0, store.Pcm, idx * ChunkSize, len);
                if (++store.Got < store.Count) return;
                // The entry is removed before the NPC lookup, so a clip for an NPC not spawned on
                // this machine is dropped rather than kept.
                pending.Remove(key);
                if (nm.SpawnManager.SpawnedObjects.TryGetValue(npcId, out var no) && no != null && no.TryGetComponent<PaperPalAI>(out var pal))
                    pal.PlayVoice(store.Yaw, store.Volume, store.Rate, store.Pcm);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Voice message: " + ex.Message); }
        }

        private static void OnTeleport(ulong sender, FastBufferReader r)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || sender != NetworkManager.ServerClientId) return;
                r.ReadValueSafe(out ulong npcId);
                r.ReadValueSafe(out Vector3 pos);
                r.ReadValueSafe(out bool outside);
                // A message naming a network id with no PaperPalAI here is ignored.
                if (nm.SpawnManager.SpawnedObjects.TryGetValue(npcId, out var no) && no != null && no.TryGetComponent<PaperPalAI>(out var pal))
                    pal.ApplyTeleport(pos, outside);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Teleport message: " + ex.Message); }
        }
    }
}
