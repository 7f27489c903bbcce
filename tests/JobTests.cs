// One test for each job in shared/DESIGN.md, through the plug-in as the game joins it.
using System.IO;
using System.Linq;
using Example;
using PaperPals;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the PaperPals plug-in end to end, one test per job. Each test creates its own World,
    /// sometimes passing config text whose sections and keys override defaults, and disposes it
    /// when the test ends. The tests drive the game with text commands through Run, single frames
    /// through Frame.Step, or player movement through Follow. They then check the log text, the
    /// pal's behaviour state index, his position, his sprite name and his voice source.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Load_registers_each_valid_pal_with_his_rarity()
        {
            using var w = new World();
            Assert.Contains("PaperPals 1.0.0 loaded: 1 PaperPal(s) [sample]", w.Text);
            // Assert.Single fails on zero or several matches, so the level's enemy list must hold
            // exactly one entry for the first definition's type, with rarity 90.
            var entry = Assert.Single(w.Game.Manager.currentLevel.Enemies, e => e.enemyType == Plugin.Defs[0].Type);
            Assert.Equal(90, entry.rarity);
        }

        [Fact]
        public void Settings_in_the_config_file_override_npc_json()
        {
            // The [sample] section sets HP 9 and WalkSpeed 4, and the spawned pal must take both
            // instead of the npc.json values.
            using var w = new World("[sample]\nHP = 9\nWalkSpeed = 4\n");
            var pal = w.SpawnPal(World.Inside(0f, 0f));
            Assert.Equal(9, pal.enemyHP);
            Assert.Equal(4f, pal.agent.speed);
            string cfg = File.ReadAllText(w.ConfigFile);
            Assert.Contains("[Witness]", cfg);
            // The config file must still carry its commented HP key and the override value, and it
            // must also contain a [Witness] section.
            Assert.Contains("## Hits he survives. -1 = use npc.json (6).\nHP = 9\n", cfg);
        }

        [Fact]
        public void Spawn_takes_a_pal_from_the_levels_inside_list()
        {
            using var w = new World();
            Assert.StartsWith("Spawned: Sample Pal", w.Run("spawn"));
        }

        [Fact]
        public void Roam_walks_to_a_node_then_rests()
        {
            using var w = new World();
            var pal = w.SpawnPal(World.Inside(30f, 30f));
            w.Run("wait 3");
            Assert.Contains(pal.destination, pal.allAINodes.Select(n => n.transform.position));
            // The destination must be an AI node position between 6 and 40 m from where he
            // spawned.
            Assert.InRange(Vector3.Distance(pal.destination, World.Inside(30f, 30f)), 6f, 40f);
            Assert.Contains("_walk", World.Sprite(pal));
            // Frames are stepped while the agent has a path, capped at 400 so the test ends even
            // if he never arrives.
            for (int i = 0; i < 400 && pal.agent.hasPath; i++) Frame.Step();
            w.Run("wait 0.5");
            // After arriving he must be within 0.8 m of the destination and show a non-walking
            // frame.
            Assert.True(Vector3.Distance(pal.transform.position, pal.destination) < 0.8f);
            Assert.DoesNotContain("_walk", World.Sprite(pal));
        }

        [Fact]
        public void Talk_says_a_line_to_the_near_player_facing_him_with_his_mouth_moving()
        {
            using var w = new World();
            var pal = w.SpawnPal(World.Inside(30f, 30f));
            var near = new Vector3(0f, 0f, -4f);
            // The player follows at the near offset one frame at a time until the log reports a
            // line being said, giving up after 300 frames.
            for (int i = 0; i < 300 && !w.Text.Contains("saying"); i++) w.Follow(pal, near, Frame.DeltaTime);
            // The pattern requires a .wav name, a duration with one digit on each side of the
            // point, and the player as listener.
            Assert.Matches(@"sample: saying \w+\.wav \(\d\.\d s\) to Player\.", w.Text);
            w.Follow(pal, near, 0.4f);
            Assert.True(World.Voice(pal).isPlaying);
            // Ten consecutive frames must show both the open and closed mouth frames, so the mouth
            // alternates while the voice plays.
            var shown = Enumerable.Range(0, 10).Select(_ => { w.Follow(pal, near, Frame.DeltaTime); return World.Sprite(pal); }).ToList();
            Assert.Contains("front_idle_open", shown);
            Assert.Contains("front_idle", shown);
        }

        [Fact]
        public void Fear_a_visible_monster_scares_him_away_until_he_calms_down()
        {
            using var w = new World();
            var pal = w.SpawnPal(World.Inside(15f, 15f));
            w.Run("monster Crawler 15 -200 21", "wait 2");
            // A distance of 6.0 m matches the pal at Inside(15, 15) and the Inside(15, 21) point
            // checked next, which differ by 21 - 15 = 6 on one axis.
            Assert.Contains("sample: scared of Crawler at 6.0 m.", w.Text);
            Assert.Equal(PaperPalAI.FearSneak, pal.currentBehaviourStateIndex);
            // He must end up more than 6.5 m from that point, farther away than where he started.
            Assert.True(Vector3.Distance(pal.transform.position, World.Inside(15f, 21f)) > 6.5f);
            Assert.NotNull(World.Voice(pal).clip);   // a fear line
            // The last spawned enemy is the monster, and destroying it removes the threat so that
            // calming down can be observed.
            Object.Destroy(w.Game.Manager.SpawnedEnemies.Last().gameObject);
            w.Run("wait 4");
            Assert.Contains("sample: calmed down.", w.Text);
            Assert.NotEqual(PaperPalAI.FearSneak, pal.currentBehaviourStateIndex);
        }

        [Fact]
        public void Panic_pulling_the_apparatus_sends_him_out_to_the_ship_where_he_rides_it()
        {
            using var w = new World();
            var pal = w.SpawnPal(World.Inside(30f, 30f));
            w.Run("land", "pull", "wait 30");
            Assert.Contains("sample: reached the ship.", w.Text);
            Assert.Equal(PaperPalAI.InShip, pal.currentBehaviourStateIndex);
            Assert.True(pal.isOutside);
            float y = pal.transform.position.y;
            // Raising the elevator by 5 and stepping one frame must raise him by the same 5, to 3
            // decimals.
            w.Game.Round.elevatorTransform.position += new Vector3(0f, 5f, 0f);
            Frame.Step();
            Assert.Equal(y + 5f, pal.transform.position.y, 3);
        }

        [Fact]
        public void Hits_cost_hp_with_a_pain_line_and_at_zero_he_dies_screaming_and_lies_flat()
        {
            using var w = new World();
            var pal = w.SpawnPal(World.Inside(30f, 30f));
            w.Run("hit 5", "wait 0.3");
            // The default HP is 6, so after 5 hits 6 - 5 = 1 remains, and the next hit brings it
            // to zero.
            Assert.Equal(1, pal.enemyHP);
            Assert.Contains("_crouch", World.Sprite(pal));
            Assert.True(World.Voice(pal).isPlaying);
            w.Run("wait 2", "hit 1", "wait 0.3");
            Assert.True(pal.isEnemyDead);
            Assert.Contains("sample: died at", w.Text);
            Assert.True(World.Voice(pal).isPlaying);   // the death scream
            Assert.Equal("back_idle", World.Sprite(pal));
            Assert.Equal(1f, Mathf.Abs(pal.transform.Find("Billboard").forward.y), 3);
        }

        [Fact]
        public void Protection_worm_and_instant_kill_are_vetoed_until_monsters_may_hurt_him()
        {
            using var w = new World("[Testing]\nDebugLog = true\n");
            var pal = w.SpawnPal(World.Inside(30f, 30f));
            w.Run("worm", "kill");
            Assert.Contains("[Debug] sample: sand worm ignored (inside).", w.Text);
            Assert.Contains("[Debug] sample: instant kill ignored (inside).", w.Text);
            Assert.False(pal.isEnemyDead);
            // He is moved to an outside position, the test waits 10.5 s, and a player is placed 5
            // m from him outdoors. Only then is the same worm command expected to kill him.
            Net.SendTeleport(pal.NetworkObjectId, new Vector3(20f, 0f, 30f), true);
            w.Run("wait 10.5");
            w.Run("player", pal.transform.position + new Vector3(0f, 0f, 5f), "outside");
            w.Run("worm");
            Assert.True(pal.isEnemyDead);
        }

        [Fact]
        public void Sprite_faces_the_camera_with_the_frame_for_its_angle_sized_from_the_eye_height()
        {
            using var w = new World();
            var pal = w.SpawnPal(World.Inside(15f, 15f));
            var board = pal.transform.Find("Billboard");
            // The player is placed 5 m along each direction in turn. The sprite must match that
            // side, and the board must face back along -camera within 1 degree.
            foreach (var (camera, frame) in new[] { (Vector3.forward, "front_idle"), (new Vector3(1f, 0f, 0f), "right_idle"),
                         (Vector3.back, "back_idle"), (new Vector3(-1f, 0f, 0f), "left_idle") })
            {
                w.Game.Player.transform.position = pal.transform.position + camera * 5f;
                Frame.Step();
                Assert.Equal(frame, World.Sprite(pal));
                Assert.True(Vector3.Angle(board.forward, -camera) < 1f);
            }
            // The board's height scale must equal Game.EyeHeight / 0.912.
            Assert.Equal(Game.EyeHeight / 0.912f, board.localScale.y, 3);
        }

        [Fact]
        public void Test_helpers_spawn_pals_on_landing_by_the_entrance_and_panic_after_the_delay()
        {
            // These settings turn on the Testing helpers: two guaranteed pals, spawned near the
            // entrance, with a panic 5 s after landing, and debug logging.
            using var w = new World("[Testing]\nGuaranteedSpawn = true\nGuaranteedSpawnCount = 2\nSpawnNearEntrance = true\nPanicAfterLanding = 5\nDebugLog = true\n");
            w.Run("land");
            var pals = w.Game.Manager.SpawnedEnemies.OfType<PaperPalAI>().ToList();
            Assert.Equal(2, pals.Count);
            Assert.Equal(World.Inside(0f, 0f), pals[0].transform.position);   // the node nearest the inside entrance
            // At 4.5 s the panic must not yet be logged, and by 5.5 s it must be, with every pal
            // in the Panic state.
            w.Run("wait 4.5");
            Assert.DoesNotContain("PanicAfterLanding", w.Text);
            Assert.Contains("[Debug] sample start:", w.Text);
            w.Run("wait 1");
            Assert.Contains("[Test] PanicAfterLanding: PaperPals panic (no apparatus pulled).", w.Text);
            Assert.All(pals, p => Assert.Equal(PaperPalAI.Panic, p.currentBehaviourStateIndex));
        }
    }
}
