// The rules that the jobs rest on, related cases grouped.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using PaperPals;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class RuleTests
    {
        /// <summary>A pal folder under plugins with the sample's frames.</summary>
        static void Folder(World w, string folder, string json, string file = "npc.json")
        {
            string dir = Path.Combine(w.Plugins, folder);
            Directory.CreateDirectory(dir);
            foreach (string png in Directory.GetFiles(w.PalDir, "*.png")) File.Copy(png, Path.Combine(dir, Path.GetFileName(png)));
            File.WriteAllText(Path.Combine(dir, file), json);
        }

        [Fact]
        public void Loading_skips_invalid_files_and_corrects_sizes_with_a_warning()
        {
            // Each folder carries its own id, so every log line and the final Defs list can be
            // matched to one broken case.
            using var w = new World(prepare: w =>
            {
                Folder(w, "fmt", "{\"format\": 2, \"id\": \"fmt\"}");
                Folder(w, "badid", "{\"id\": \"Bad-Id\"}");
                Folder(w, "broken", "{\"id\": \"broken\",");
                Folder(w, "tall", "{\"id\": \"tall\", \"sprite\": {\"heightCm\": 250, \"eyeLevel\": 1.5}}");
                Folder(w, "noheight", "{\"id\": \"noheight\", \"sprite\": {\"eyeLevel\": 0.8}}");
            });
            Assert.Contains("unknown npc.json format 2", w.Text);
            Assert.Contains("\"id\" must be lowercase letters, digits or _ (got \"Bad-Id\")", w.Text);
            Assert.Contains("broken" + Path.DirectorySeparatorChar + "npc.json: invalid JSON", w.Text);
            // heightCm 250 is above the allowed 1-200 range, so it is clamped to 200, as Defs[2]
            // confirms below.
            Assert.Contains("tall: heightCm 250 clamped to 200 (allowed 1-200).", w.Text);
            Assert.Contains("tall: sprite.eyeLevel 1.5 is not between 0.05 and 1, using 0.912.", w.Text);
            // With heightCm absent, the fallback of 180 is used, while the valid eyeLevel 0.8 is
            // kept.
            Assert.Contains("noheight: sprite.heightCm missing or not a number, using 180.", w.Text);
            // fmt, badid and broken are dropped, and the three survivors are listed in id order,
            // so Defs[0] is noheight and Defs[2] is tall.
            Assert.Equal(new[] { "noheight", "sample", "tall" }, Plugin.Defs.Select(d => d.Id));
            Assert.Equal((180f, 0.8f), (Plugin.Defs[0].HeightCm, Plugin.Defs[0].EyeLevel));
            Assert.Equal((200f, 0.912f), (Plugin.Defs[2].HeightCm, Plugin.Defs[2].EyeLevel));
        }

        [Fact]
        public void Loading_keeps_the_first_duplicate_and_skips_templates_and_other_names()
        {
            using var w = new World(prepare: w =>
            {
                // 'S' (0x53) sorts before 'a' (0x61), so the sample's folder is loaded first and
                // a_copy is the duplicate that gets skipped.
                Folder(w, "a_copy", "{\"id\": \"sample\"}");   // after "SamplePal" in ordinal order
                Folder(w, "PaperPals/Template/one", "{\"id\": \"template\"}");
                Folder(w, "PaperPals/Templates/one", "{\"id\": \"templates\"}");
                Folder(w, "Other/Template", "{\"id\": \"other\"}");
                Folder(w, "upper", "{\"id\": \"upper\"}", "NPC.json");
            });
            Assert.Contains($"Duplicate PaperPal id 'sample' in {Path.Combine(w.Plugins, "a_copy", "npc.json")}; keeping {Path.Combine(w.PalDir, "npc.json")}.", w.Text);
            Assert.Equal(w.PalDir, Plugin.Defs.Single(d => d.Id == "sample").Dir);
            Assert.Contains("Skipping template file", w.Text);
            // Only the exact PaperPals/Template path is skipped. Templates and Other/Template load
            // normally, and a file named NPC.json is not picked up because the name must match
            // npc.json exactly.
            Assert.Equal(new[] { "other", "sample", "templates" }, Plugin.Defs.Select(d => d.Id));
        }

        [Fact]
        public void Settings_minus_one_and_empty_defer_to_npc_json_with_the_getters_edge_cases()
        {
            using (var w = new World())
            {
                var d = Plugin.Defs[0];
                // The defaults come from the sample's npc.json, since every config entry still
                // holds its defer value.
                Assert.Equal((90, 6, 2.6f, 180f, 10f, 4f, true), (d.Rarity, d.Hp, d.WalkSpeed, d.HeightCm, d.FearRadius, d.FearRunDistance, d.FearEnabled));
                Assert.Equal(("yo", "Sample Pal"), (d.TargetPlayer, d.DisplayName));
                d.RarityCfg.Value = 0;
                d.HpCfg.Value = 0;
                d.WalkSpeedCfg.Value = float.NaN;
                d.HeightCmCfg.Value = 0f;
                d.FearRadiusCfg.Value = float.NaN;
                d.FearRunCfg.Value = 0f;
                d.ScanNameCfg.Value = " Bob ";
                // Each value traced through its getter: Rarity 0 stays 0; Hp 0 gives 6 and NaN
                // speed gives 2.6 from npc.json; HeightCm 0 gives 1, the bottom of the 1-200
                // range; NaN radius gives 10; run distance 0 stays 0; " Bob " is trimmed to "Bob".
                Assert.Equal((0, 6, 2.6f, 1f, 10f, 0f, "Bob"), (d.Rarity, d.Hp, d.WalkSpeed, d.HeightCm, d.FearRadius, d.FearRunDistance, d.DisplayName));
                // "yes" counts as true, " False " is read after trimming and regardless of case,
                // and the last "true" checks that the value switches back after a false.
                foreach (var (text, enabled) in new[] { ("yes", true), (" False ", false), ("true", true) })
                {
                    d.FearEnabledCfg.Value = text;
                    Assert.Equal(enabled, d.FearEnabled);
                }
            }
            // The config section is named after the pal id, and Enabled = false keeps him out of
            // Defs entirely.
            using (var w = new World("[sample]\nEnabled = false\n"))
            {
                Assert.Contains("sample: disabled in config.", w.Text);
                Assert.Empty(Plugin.Defs);
                Assert.Contains("HP = -1", File.ReadAllText(w.ConfigFile));   // his entries stay in the file
            }
        }

        [Fact]
        public void Net_reassembles_a_clip_of_several_chunks_and_drops_bad_messages()
        {
            using var w = new World();
            var pal = w.SpawnPal(World.Inside(30f, 30f));
            // 40000 bytes make 20000 16-bit samples. The i / 256 term changes the byte pattern
            // every 256 bytes, so chunks joined in the wrong order would fail the comparison.
            var pcm = Enumerable.Range(0, 40000).Select(i => (byte)(i * 7 + i / 256)).ToArray();
            pal.StartCoroutine(Net.SendVoice(pal.NetworkObjectId, float.NaN, 1f, new VoiceClip { File = "x.wav", Pcm = pcm, Rate = 8000 }));
            w.Run("wait 0.2");
            var clip = World.Voice(pal).clip;
            var got = new float[clip.samples];
            clip.GetData(got, 0);
            // Each sample is read little-endian and divided by 32768. For example, bytes 0 and 7
            // give 7 << 8 = 1792, and 1792 / 32768 = 0.0546875.
            Assert.Equal(Enumerable.Range(0, 20000).Select(i => (short)(pcm[2 * i] | pcm[2 * i + 1] << 8) / 32768f), got);

            // OnVoice is non-public and static, so it is reached by reflection and invoked with a
            // null target.
            var onVoice = typeof(Net).GetMethod("OnVoice", BindingFlags.NonPublic | BindingFlags.Static);
            // Writes a message shaped like the one SendVoice produces: the object id, three header
            // ints, two floats, then rate, 4 and len, followed by len zero bytes. When whole is
            // false, only the id is written.
            void Send(ulong sender, int rate = 8000, int len = 4, bool whole = true)
            {
                using var m = new FastBufferWriter(64, Allocator.Temp);
                m.WriteValueSafe(pal.NetworkObjectId);
                if (whole)
                {
                    foreach (int v in new[] { 7, 0, 1 }) m.WriteValueSafe(v);
                    m.WriteValueSafe(0f);
                    m.WriteValueSafe(1f);
                    foreach (int v in new[] { rate, 4, len }) m.WriteValueSafe(v);
                    m.WriteBytesSafe(new byte[len]);
                }
                onVoice.Invoke(null, new object[] { sender, new FastBufferReader(m, Allocator.Temp) });
            }
            Send(5);                 // not the server
            Send(0, rate: 100);      // rate out of range
            Send(0, len: 8);         // longer than the clip
            Send(0, whole: false);   // truncated
            // None of the four bad messages replaced the clip that was assembled above.
            Assert.Same(clip, World.Voice(pal).clip);
            Assert.Contains("[Warning:PaperPals] Voice message:", w.Text);
            // The defaults give a well-formed message from sender 0, which is accepted and
            // replaces the clip.
            Send(0);
            Assert.NotSame(clip, World.Voice(pal).clip);
        }

        [Fact]
        public void Damage_from_monsters_needs_outside_past_grace_and_a_witness_while_player_hits_always_count()
        {
            using var w = new World();
            var pal = w.SpawnPal(World.Inside(30f, 30f));
            // Returns only the reason text. The boolean result is ignored here.
            string Why() { pal.MonsterDamageAllowed(out string why); return why; }
            Assert.Equal("inside", Why());
            // The player hit counts even inside, taking HP from 6 to 5, while the monster hit is
            // refused with "inside".
            w.Run("hit 1", "monsterhit 1");
            Assert.Equal(5, pal.enemyHP);
            Net.SendTeleport(pal.NetworkObjectId, new Vector3(20f, 0f, 30f), true);
            Assert.Equal("grace", Why());
            // 10.5 s is enough for the grace check to stop applying, since the witness reasons
            // below replace "grace".
            w.Run("wait 10.5");
            Vector3 at = pal.transform.position;
            // A wall of size 4 4 0.5 is placed 7 m ahead of the pal along z, so positive z offsets
            // put the player behind it.
            w.Run("wall", at + new Vector3(0f, 1f, 7f), "4 4 0.5");
            // Moves the player along z relative to the pal and returns the reason. Behind the
            // wall, 14 m still counts as a close witness but 25 m does not; on the open side, 25 m
            // is in sight but 35 m is too far.
            string WithPlayerAt(float z) { w.Game.Player.transform.position = at + new Vector3(0f, 0f, z); return Why(); }
            Assert.Equal("close witness", WithPlayerAt(14f));   // behind the wall
            Assert.Equal("no witness", WithPlayerAt(25f));      // far, behind the wall
            Assert.Equal("witness in sight", WithPlayerAt(-25f));
            Assert.Equal("no witness", WithPlayerAt(-35f));
            WithPlayerAt(-25f);
            w.Run("monsterhit 1");
            // With a witness in sight the monster hit now counts, taking HP from 5 to 4.
            Assert.Equal(4, pal.enemyHP);
        }

        [Fact]
        public void Fear_runs_below_the_run_distance_until_a_metre_beyond_ignores_listed_monsters_and_calms_after_the_delay()
        {
            // The listed name is lowercase but still matches the Manticoil spawned below.
            using var w = new World("[Fear]\nFearIgnore = manticoil\n");
            var pal = w.SpawnPal(World.Inside(15f, 15f));
            w.Run("monster Manticoil 15 -200 18", "wait 1");
            Assert.DoesNotContain("scared", w.Text);
            w.Run("monster Crawler 45 -200 45");
            var crawler = w.Game.Manager.SpawnedEnemies.Last();
            int StateAt(float dist)
            {
                // The crawler is re-placed on every one of the 20 frames, so the pal's own
                // movement cannot widen the distance before the state is read.
                for (int i = 0; i < 20; i++) { crawler.transform.position = pal.transform.position + new Vector3(dist, 0f, 0f); Frame.Step(); }
                return pal.currentBehaviourStateIndex;
            }
            // With the sample's run distance of 4: 3.5 m starts a run, and 4.8 m is still within a
            // metre beyond, so he keeps running. 5.2 m drops him to sneaking, and coming back to
            // 4.5 m does not restart the run because it is not below 4.
            Assert.Equal(PaperPalAI.FearRun, StateAt(3.5f));
            Assert.Equal(PaperPalAI.FearRun, StateAt(4.8f));
            Assert.Equal(PaperPalAI.FearSneak, StateAt(5.2f));
            Assert.Equal(PaperPalAI.FearSneak, StateAt(4.5f));
            crawler.transform.position = pal.transform.position + new Vector3(30f, 0f, 0f);
            // After moving the crawler away, calming takes more than 2.5 s but no more than 3.5 s.
            w.Run("wait 2.5");
            Assert.DoesNotContain("calmed down", w.Text);
            w.Run("wait 1");
            Assert.Contains("sample: calmed down.", w.Text);
            Assert.Equal(PaperPalAI.Normal, pal.currentBehaviourStateIndex);
        }

        [Fact]
        public void Panic_uses_the_door_on_timeout_and_gives_up_when_stuck_on_the_way_to_the_ship()
        {
            using var w = new World("[Meltdown]\nDoorTimeout = 5\n");
            var pal = w.SpawnPal(World.Inside(30f, 30f));
            pal.agent.updatePosition = false;   // he cannot walk
            // He is held in place by the agent, so leaving depends only on the door timeout.
            w.Run("land", "pull", "wait 9.5");
            Assert.False(pal.isOutside);        // the timeout is 10 s at least
            // Between 9.5 s and 11 s the timeout fires and he is placed at the main entrance,
            // which sits at (0, 0, 2) in this world.
            w.Run("wait 1.5");
            Assert.Contains("sample: could not reach the main entrance in time; using it anyway.", w.Text);
            Assert.True(pal.isOutside);
            Assert.Equal(new Vector3(0f, 0f, 2f), pal.transform.position);
            // The 20 s wait covers the nudge attempts up to try 3, after which he gives up but
            // stays in the Panic state.
            w.Run("wait 20");
            Assert.Contains("nudging toward it (try 3)", w.Text);
            Assert.Contains("sample: could not reach the ship; staying at", w.Text);
            Assert.Equal(PaperPalAI.Panic, pal.currentBehaviourStateIndex);
        }

        [Fact]
        public void OnlyPaperPals_replaces_inside_spawns_cancels_outside_ones_and_sweeps_other_monsters()
        {
            using var w = new World("[Testing]\nOnlyPaperPals = true\n");
            var rm = w.Game.Manager;
            int crawler = rm.currentLevel.Enemies.FindIndex(e => e.enemyType.enemyName == "Crawler");
            // Asking for a Crawler inside spawns a pal instead and logs the swap.
            Assert.True(rm.SpawnEnemyGameObject(World.Inside(0f, 0f), 0f, crawler).TryGet(out var replaced));
            Assert.IsType<PaperPalAI>(replaced.GetComponent<EnemyAI>());
            Assert.Contains("[OnlyPaperPals] Crawler -> sample", w.Text);
            // Spawning a pal's own type is let through unchanged.
            Assert.True(rm.SpawnEnemyGameObject(World.Inside(0f, 0f), 0f, -1, Plugin.Defs[0].Type).TryGet(out _));
            // Both an outside enemy type and index -3 fail, and the log names the cancelled Forest
            // Keeper.
            Assert.False(rm.SpawnEnemyGameObject(Vector3.zero, 0f, -1, rm.currentLevel.OutsideEnemies[0].enemyType).TryGet(out _));
            Assert.False(rm.SpawnEnemyGameObject(Vector3.zero, 0f, -3).TryGet(out _));
            Assert.Contains("[OnlyPaperPals] cancelled outside spawn (Forest Keeper).", w.Text);
            // The sweep despawns the Crawler placed by the command, leaving only the two pals from
            // the spawns above.
            w.Run("spawnoutside", "monster Crawler 30 -200 30", "wait 2.5");
            Assert.Contains("[OnlyPaperPals] despawned Crawler.", w.Text);
            Assert.Equal(2, rm.SpawnedEnemies.Count);
            Assert.All(rm.SpawnedEnemies, e => Assert.IsType<PaperPalAI>(e));
        }

        [Fact]
        public void Sprites_fall_back_to_the_closed_mouth_count_only_complete_sets_and_need_the_required_frames()
        {
            using (var w = new World(prepare: w =>
            {
                // A lone front_run1 does not make a complete run set, so HasRun is false. The
                // unreadable back_idle_open makes the back view fall back to the closed-mouth
                // back_idle.
                File.Copy(Path.Combine(w.PalDir, "front_idle.png"), Path.Combine(w.PalDir, "front_run1.png"));
                File.WriteAllText(Path.Combine(w.PalDir, "back_idle_open.png"), "no image");
            }))
            {
                var s = Plugin.Defs[0].Sprites;
                Assert.Equal(("front_walk1", "left_idle_open", "back_idle"), (s.Get(0, Pose.Walk1, 1).name, s.Get(2, Pose.Idle, 1).name, s.Get(1, Pose.Idle, 1).name));
                Assert.Equal((true, false, false), (s.HasCrouch, s.HasRun, s.HasSneak));
                // The quad is 0.5 wide and 1 tall with its centre at 0.5, so its bottom edge sits
                // at height 0.
                Assert.Equal((0.5f, 1f, 0.5f), (s.Quad.bounds.size.x, s.Quad.bounds.size.y, s.Quad.bounds.center.y));
            }
            using (var w = new World(prepare: w =>
            {
                // One missing frame and one unreadable frame are both listed in a single message,
                // and the pal is skipped.
                File.Delete(Path.Combine(w.PalDir, "back_walk2.png"));
                File.WriteAllText(Path.Combine(w.PalDir, "left_idle.png"), "no image");
            }))
            {
                Assert.Empty(Plugin.Defs);
                Assert.Contains($"sample: missing or unreadable sprite frame(s) in {w.PalDir}: back_walk2.png, left_idle.png. Skipping him.", w.Text);
            }
        }

        [Fact]
        public void Voice_mixes_stereo_down_refuses_other_wavs_and_without_a_folder_he_stays_silent()
        {
            using (var w = new World(prepare: w =>
            {
                File.Delete(Path.Combine(w.Voices, "ayuda", "help.wav"));
                // Stereo 16-bit frames (1000, 3000) and (-2000, -4000) mix down to 2000 and -3000.
                World.WriteWav(Path.Combine(w.Voices, "ayuda", "stereo.wav"), 8000, 2, 16, 1000, 3000, -2000, -4000);
                World.WriteWav(Path.Combine(w.Voices, "nave", "eight_bit.wav"), 8000, 1, 8, 1, 2, 3, 4);
            }))
            {
                Assert.Contains("sample: 6 voice line(s)", w.Text);
                var clip = Plugin.Defs[0].Voice.Pick("ayuda");
                // 2000 is 0x07D0 and -3000 is 0xF448 as a 16-bit value; each is stored low byte
                // first.
                Assert.Equal(new byte[] { 0xD0, 0x07, 0x48, 0xF4 }, clip.Pcm);   // 2000, -3000
                // Two mono frames at 8000 Hz last 2 / 8000 = 0.00025 s.
                Assert.Equal((8000, 2f / 8000f), (clip.Rate, clip.Seconds));
                // The 8-bit file is refused, and Pick returns null for nave.
                Assert.Null(Plugin.Defs[0].Voice.Pick("nave"));
                Assert.Contains("eight_bit.wav: not 16-bit PCM", w.Text);
            }
            // Removing the Mirage folder leaves the pal with no voices at all.
            using (var w = new World(prepare: w => Directory.Delete(Path.Combine(w.Dir, "Mirage"), true)))
            {
                Assert.Contains("sample: no voice folder", w.Text);
                var pal = w.SpawnPal(World.Inside(30f, 30f));
                // Even while following the player, he logs no "saying" line and his voice source
                // keeps a null clip.
                w.Follow(pal, new Vector3(0f, 0f, -4f), 15f);
                Assert.DoesNotContain("saying", w.Text);
                Assert.Null(World.Voice(pal).clip);
            }
        }
    }
}
