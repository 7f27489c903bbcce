/*
 * BepInEx entry point that finds PaperPal definitions, turns each one into a networked enemy
 * prefab and registers it for spawning. Awake binds the global config first, since registration
 * reads values such as HearingDistance. It then scans the plugins folder for npc.json files,
 * skipping Template folders and keeping the first of any duplicate ids. Each enabled definition
 * whose sprites load gets a voice library, an index and a place in Defs before BuildAndRegister
 * builds its prefab and EnemyType. Harmony patches are applied only after that. Defs is the shared
 * list that the patches and the AI read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using LethalLib.Modules;

namespace PaperPals
{
    /// <summary>
    /// The dependency attribute makes BepInEx load LethalLib first, whose NetworkPrefabs and
    /// Enemies modules registration uses.
    /// </summary>
    [BepInPlugin(Guid, "PaperPals", Version)]
    [BepInDependency("evaisa.lethallib")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "aldaro.paperpals";
        public const string Version = "1.0.0";

        /// <summary>
        /// Assigned in Awake, so it is null before the plugin starts.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Folder of this plugin's DLL; InTemplateFolder measures paths against it.
        /// </summary>
        internal static string PluginDir;

        // --- global config
        internal static ConfigEntry<string> MirageFolder;
        internal static ConfigEntry<string> FearIgnore;
        internal static ConfigEntry<bool> OnlyPaperPals, GuaranteedSpawn, SpawnNearEntrance, DebugLog;
        internal static ConfigEntry<bool> MatchPlayerEyes, PanicEnabled;
        internal static ConfigEntry<int> GuaranteedSpawnCount;
        internal static ConfigEntry<float> Volume, HearingDistance, MouthThreshold, StepTime;
        internal static ConfigEntry<float> CooldownMin, CooldownMax, AloneMin, AloneMax, TalkRange;
        internal static ConfigEntry<float> PanicSpeed, PanicAfterLanding, ShoutPauseMin, ShoutPauseMax;
        internal static ConfigEntry<float> DoorTimeout, LieOffset, SneakSpeed;
        internal static ConfigEntry<float> WitnessRange, WitnessCloseRange, GraceSeconds;

        /// <summary>
        /// Holds only the definitions whose registration succeeded. Each entry's Index equals its
        /// position here. An empty list turns off every test helper in Patches.
        /// </summary>
        internal static readonly List<NpcDefinition> Defs = new List<NpcDefinition>();

        private void Awake()
        {
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);

            BindGlobalConfig();

            foreach (var def in FindDefinitions())
            {
                // Each definition binds its own entries, including Enabled, before anything else
                // is loaded for it.
                def.BindConfig(Config);
                if (!def.Enabled.Value) { Log.LogInfo($"{def.Id}: disabled in config."); continue; }
                def.Sprites = SpriteSet.Load(def);
                // A failed sprite load is skipped before it gets an index, because
                // BuildAndRegister needs its Quad mesh.
                if (!def.Sprites.Ok) continue; // its own error is already logged
                def.Voice = new VoiceLibrary(def);
                // Index is taken from the count before Add. A failed registration removes that
                // same last entry, so the next definition reuses the number. With two registered
                // and a third failing, the fourth gets Index 2.
                def.Index = Defs.Count;
                Defs.Add(def);
                try { BuildAndRegister(def); }
                catch (Exception e) { Log.LogError($"{def.Id}: registration failed: {e}"); Defs.Remove(def); }
            }

            // Applied after Defs is filled; PatchAll with the type patches only the Patches class.
            new Harmony(Guid).PatchAll(typeof(Patches));
            Log.LogInfo($"PaperPals {Version} loaded: {Defs.Count} PaperPal(s) [{string.Join(", ", Defs.Select(d => d.Id))}]"
                + (OnlyPaperPals.Value || GuaranteedSpawn.Value ? "  ** TEST HELPERS ON **" : ""));
        }

        private void BindGlobalConfig()
        {
            // Each entry is read through .Value where it is used. Entries marked Host only affect
            // the server's decisions; Live ones can change during play.
            MirageFolder = Config.Bind("Voice", "MirageFolder", "", "Mirage data folder. Empty = <game folder>/Mirage. Host only.");
            Volume = Config.Bind("Voice", "Volume", 1f, "0 to 1.");
            HearingDistance = Config.Bind("Voice", "HearingDistance", 28f, "Metres at which their voices fade out.");
            CooldownMin = Config.Bind("Voice", "CooldownMin", 20f, "Minimum seconds between lines to a player. Host only.");
            CooldownMax = Config.Bind("Voice", "CooldownMax", 60f, "Maximum seconds between lines to a player. Host only.");
            AloneMin = Config.Bind("Voice", "AloneMin", 90f, "Lines said to nobody: minimum seconds between them. 0 = never. Host only.");
            AloneMax = Config.Bind("Voice", "AloneMax", 240f, "Lines said to nobody: maximum seconds between them. Host only.");
            TalkRange = Config.Bind("Voice", "TalkRange", 12f, "They talk to a player in view within this many metres. Host only.");
            MouthThreshold = Config.Bind("Sprite", "MouthThreshold", 0.02f, "Audio loudness (RMS) above which the mouth opens.");
            StepTime = Config.Bind("Sprite", "StepTime", 0.32f, "Seconds each walking frame is shown at normal speed. Live.");
            MatchPlayerEyes = Config.Bind("Sprite", "MatchPlayerEyeHeight", true, "Size every pal from a standing player's eye height (a 180 cm pal has his eyes level with yours).");
            PanicEnabled = Config.Bind("Meltdown", "Enabled", true, "Pulling the apparatus makes every pal panic and run to the ship. Host only.");
            PanicSpeed = Config.Bind("Meltdown", "RunSpeed", 6.5f, "Running speed (meltdown and fleeing).");
            ShoutPauseMin = Config.Bind("Meltdown", "ShoutPauseMin", 1.5f, "Seconds between panic/fear lines (min).");
            ShoutPauseMax = Config.Bind("Meltdown", "ShoutPauseMax", 4f, "Seconds between panic/fear lines (max).");
            DoorTimeout = Config.Bind("Meltdown", "DoorTimeout", 40f, "If a pal can't reach the main entrance in time, he goes through it anyway.");
            LieOffset = Config.Bind("Health", "LieOffset", 0.12f, "Dead pals lie this far above the floor so clutter doesn't poke through.");
            SneakSpeed = Config.Bind("Fear", "SneakSpeed", 1.4f, "Crouched sneaking speed (m/s).");
            FearIgnore = Config.Bind("Fear", "FearIgnore", "Manticoil,Docile Locust Bees", "Monsters (enemyName, comma-separated) that never scare pals. Other PaperPals never do.");
            WitnessRange = Config.Bind("Witness", "WitnessRange", 30f, "Outside, monsters may hurt a pal only while a player within this range can see him...");
            WitnessCloseRange = Config.Bind("Witness", "WitnessCloseRange", 15f, "...or a player is within this range (no sight needed).");
            GraceSeconds = Config.Bind("Witness", "GraceSeconds", 10f, "Full immunity from monsters after spawning and after first stepping outside.");
            // The Testing entries drive the helpers in Patches; OnlyPaperPals and GuaranteedSpawn
            // also flag the load message.
            OnlyPaperPals = Config.Bind("Testing", "OnlyPaperPals", false, "TEST ONLY (host): every inside monster spawn becomes a random pal; no other monsters.");
            GuaranteedSpawn = Config.Bind("Testing", "GuaranteedSpawn", false, "TEST ONLY (host): spawn pals on every landing.");
            GuaranteedSpawnCount = Config.Bind("Testing", "GuaranteedSpawnCount", 1, "How many (cycles through the installed pals).");
            SpawnNearEntrance = Config.Bind("Testing", "SpawnNearEntrance", false, "TEST ONLY: the first guaranteed pal spawns by the main entrance.");
            PanicAfterLanding = Config.Bind("Testing", "PanicAfterLanding", 0f, "TEST ONLY (host): start the meltdown panic this many seconds after landing, without pulling the apparatus. 0 = off.");
            DebugLog = Config.Bind("Testing", "DebugLog", false, "Log state every 10 s and every ignored monster hit (host).");
        }

        // ------------------------------------------------------- discovery

        private static IEnumerable<NpcDefinition> FindDefinitions()
        {
            // If the scan throws, the list stays empty and no PaperPal is registered.
            var files = new List<string>();
            try
            {
                // Only files named exactly npc.json are kept. Ordinal path order fixes which file
                // wins when two share an id.
                files = Directory.GetFiles(Paths.PluginPath, "npc.json", SearchOption.AllDirectories)
                    .Where(f => Path.GetFileName(f) == "npc.json")
                    .Where(f => !InTemplateFolder(f))
                    .OrderBy(f => f, StringComparer.Ordinal).ToList();
            }
            catch (Exception e) { Log.LogError("Scanning for npc.json failed: " + e.Message); }

            Log.LogInfo($"{files.Count} npc.json file(s) found.");
            var defs = new Dictionary<string, NpcDefinition>();
            foreach (string file in files)
            {
                // A null from Load means the file could not be used; it is skipped.
                NpcDefinition def = NpcDefinition.Load(file);
                if (def == null) continue;
                // The first file in path order keeps the id. A later duplicate is logged and
                // dropped.
                if (defs.TryGetValue(def.Id, out NpcDefinition first))
                    Log.LogError($"Duplicate PaperPal id '{def.Id}' in {file}; keeping {first.JsonPath}.");
                else
                    defs[def.Id] = def;
            }
            // Results come back in ordinal id order, so indices follow ids rather than file paths.
            return defs.Values.OrderBy(d => d.Id, StringComparer.Ordinal);
        }

        private static bool InTemplateFolder(string file)
        {
            // Files outside this plugin's own folder are never treated as templates.
            if (!file.StartsWith(PluginDir, StringComparison.OrdinalIgnoreCase)) return false;
            // Any folder segment below PluginDir named exactly Template (case-sensitive) excludes
            // the file. PluginDir/Template/npc.json is skipped, while PluginDir/Templates/npc.json
            // is not.
            bool template = file.Substring(PluginDir.Length)
                .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Any(p => p == "Template");
            if (template) Log.LogInfo($"Skipping template file {file}.");
            return template;
        }

        // ------------------------------------------------------- registration

        private static void BuildAndRegister(NpcDefinition def)
        {
            // Every size below scales with this. At 0.5 the agent is 0.9 m tall with a 0.175 m
            // radius; the Max calls stop very small scales from going below 0.3 m and 0.1 m.
            float s = def.HeightScale;

            // ---- prefab (EnemyAI.Start assumes NavMeshAgent, colliders and
            // AudioSources already exist)
            GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("PaperPal_" + def.Id);

            // Per the note above, the agent, colliders and audio source are added before
            // PaperPalAI so Start finds them.
            var agent = prefab.AddComponent<NavMeshAgent>();
            agent.speed = def.WalkSpeed;
            agent.angularSpeed = 360f;
            agent.acceleration = 8f;
            agent.stoppingDistance = 0.3f;
            agent.radius = Mathf.Max(0.1f, 0.35f * s);
            agent.height = Mathf.Max(0.3f, 1.8f * s);
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
            agent.avoidancePriority = 99; // pals give way to everything

            var eye = new GameObject("Eye").transform;
            eye.SetParent(prefab.transform, false);
            // The eye sits at 1.6 m times the scale; the voice below uses the same height.
            eye.localPosition = new Vector3(0f, 1.6f * s, 0f);

            // ---- the whole PaperPal: one quad that turns about Y to face the
            // player and swaps frames.
            var billboard = new GameObject("Billboard");
            billboard.transform.SetParent(prefab.transform, false);
            var mf = billboard.AddComponent<MeshFilter>();
            // The mesh is shared from the loaded SpriteSet rather than built per prefab.
            mf.sharedMesh = def.Sprites.Quad;
            var mr = billboard.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = true;

            // ---- voice
            var vocal = new GameObject("Voice");
            vocal.transform.SetParent(prefab.transform, false);
            vocal.transform.localPosition = new Vector3(0f, 1.6f * s, 0f);
            // A fully 3D source with linear falloff from 2 m out to HearingDistance, taken as read
            // when registration ran. Doppler is off.
            var src = vocal.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2f;
            src.maxDistance = HearingDistance.Value;
            src.dopplerLevel = 0f;
            vocal.AddComponent<AudioLowPassFilter>(); // inert unless the Occlusion component drives it
            vocal.AddComponent<OccludeAudio>();        // vanilla door/wall muffling

            // ---- AI script
            var ai = prefab.AddComponent<PaperPalAI>();
            // Links each spawned pal back to its Defs entry through the index set in Awake.
            ai.DefIndex = def.Index;
            ai.eye = eye;
            ai.enemyHP = def.Hp;
            ai.updatePositionThreshold = 0.25f;
            ai.syncMovementSpeed = 0.15f;
            ai.exitVentAnimationTime = 0.1f;
            // The behaviour states come from PaperPalAI.
            ai.enemyBehaviourStates = PaperPalAI.MakeStates();

            // ---- scan node
            var node = new GameObject("ScanNode");
            node.transform.SetParent(prefab.transform, false);
            node.transform.localPosition = new Vector3(0f, 1.3f * s, 0f);
            node.layer = 22; // ScanNode
            var box = node.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // The scan box grows with the scale, but not below 0.3 times its base size.
            box.size = new Vector3(1f, 2.2f, 1f) * Mathf.Max(0.3f, s);
            var scan = node.AddComponent<ScanNodeProperties>();
            scan.headerText = def.DisplayName;
            // Null subtext is replaced by an empty string.
            scan.subText = def.J.scanSubtext ?? "";
            scan.nodeType = 1;
            scan.minRange = 1;
            scan.maxRange = 25;
            scan.requiresLineOfSight = true;
            scan.creatureScanID = -1;

            // ---- hit detection
            var detect = new GameObject("Collision");
            detect.transform.SetParent(prefab.transform, false);
            detect.tag = "Enemy";
            detect.layer = 19;
            var cap = detect.AddComponent<CapsuleCollider>();
            cap.isTrigger = true;
            cap.radius = Mathf.Max(0.1f, 0.35f * s);
            cap.height = Mathf.Max(0.3f, 1.8f * s);
            cap.center = new Vector3(0f, 0.9f * s, 0f);
            // A kinematic rigidbody without gravity lets the trigger capsule report contacts
            // without physics moving it.
            var rb = detect.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            // Hits on this collider are forwarded to the pal's AI script.
            detect.AddComponent<EnemyAICollisionDetect>().mainScript = ai;

            // ---- EnemyType
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.name = "PaperPal_" + def.Id;
            type.enemyName = def.DisplayName;
            type.enemyPrefab = prefab;
            type.PowerLevel = 0f;
            type.MaxCount = 1;
            type.DiversityPowerLevel = 0;
            // Both flags false mark pals as inside enemies, so ReplaceSpawn's outside check never
            // cancels them.
            type.isOutsideEnemy = false;
            type.isDaytimeEnemy = false;
            // Both curves hold 1 at the 0 and 1 keys.
            type.probabilityCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
            type.numberSpawnedFalloff = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
            type.EnemySize = global::EnemySize.Giant;
            type.canDie = true;
            type.canBeStunned = false;
            type.canBeDestroyed = true;
            type.destroyOnDeath = false;
            type.disableAnimatorWhenFar = false;
            // Together with loudnessMultiplier 0 and empty clip lists, touching a pal neither
            // pushes nor makes noise.
            type.pushPlayerForce = 0f;   // no shove when touched
            type.pushPlayerDistance = 0f;
            type.loudnessMultiplier = 0f;
            type.audioClips = Array.Empty<AudioClip>();
            type.miscAnimations = Array.Empty<MiscAnimation>();
            ai.enemyType = type;
            // Patches match pals by comparing against this exact EnemyType reference, and
            // guaranteed spawns use it.
            def.Type = type;

            // Registered for every level type with the definition's rarity, through LethalLib's
            // default spawn type.
            Enemies.RegisterEnemy(type, def.Rarity, LethalLib.Modules.Levels.LevelTypes.All, Enemies.SpawnType.Default);

            Log.LogInfo($"Registered PaperPal '{def.Id}' ({def.DisplayName}, {def.HeightCm} cm, eyeLevel {def.EyeLevel}, " +
                        $"rarity {def.Rarity}, voice '{def.TargetPlayer}', hp {def.Hp}, walk {def.WalkSpeed}, " +
                        $"fear {def.FearEnabled}/{def.FearRadius}/{def.FearRunDistance}/{def.CalmDelay}).");
        }
    }
}
