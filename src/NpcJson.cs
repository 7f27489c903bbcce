/*
 * Describes an NPC's npc.json as serializable classes and turns it into an NpcDefinition whose
 * properties merge the file with per-NPC config entries. Load reads and checks the file, fills in
 * any missing sections and repairs heightCm and eyeLevel. BindConfig then adds one config section
 * named after the id. Most entries default to a sentinel, empty or -1, that means "use the file".
 * On each call a property reads the live config value and falls back to the file value, with its
 * own floor or clamp, when the entry is unbound or holds the sentinel or an out-of-range number.
 */
using BepInEx.Configuration;
using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

// One file per NPC on disk: npc.json. Config entries can override it;
// "" / -1 mean "use the file".
namespace PaperPals
{
    [Serializable]
    public class NpcJson
    {
        /// <summary>
        /// Load rejects any value other than 1.
        /// </summary>
        public int format = 1;
        /// <summary>
        /// Must match ^[a-z0-9_]+$ and also names the config section.
        /// </summary>
        public string id = "";
        public string displayName = "";
        public string scanSubtext = "";
        public VoiceJson voice = new VoiceJson();
        public SpriteJson sprite = new SpriteJson();
        public PosesJson poses = new PosesJson();
        public FearJson fear = new FearJson();
        public StatsJson stats = new StatsJson();
        public FeaturesJson features = new FeaturesJson();
    }

    [Serializable]
    public class VoiceJson
    {
        public string targetPlayer = "";
        /// <summary>
        /// Comma-separated category names; the panic, fear and hurt lists use the same form.
        /// </summary>
        public string categories = "frase,afirmacion,risa,llamada,seguir,aviso,nave,botin,ayuda,nombre,respuesta";
        public string panicCategories = "grito,ayuda,aviso";
        public string fearCategories = "ayuda,aviso,grito";
        /// <summary>Voice categories used when he is hurt.</summary>
        public string hurtCategories = "grito,ayuda";
    }

    [Serializable]
    public class SpriteJson
    {
        public float eyeLevel = 0.912f;   // 1.0 = top edge; eyes land here
        public float heightCm = 180f;
    }

    [Serializable]
    public class PosesJson
    {
        public float crouchChance = 0f;     // 0-1
    }

    [Serializable]
    public class FearJson
    {
        public bool enabled = true;
        /// <summary>
        /// The config entries FearEnabled, FearRadius and FearRunDistance can override these;
        /// calmDelay has no entry and is floored at 0.5 when read.
        /// </summary>
        public float radius = 10f;
        public float calmDelay = 3f;
        public float runDistance = 4f;
    }

    [Serializable]
    public class StatsJson
    {
        /// <summary>
        /// Read through Hp, Rarity and WalkSpeed, which also accept config overrides.
        /// </summary>
        public int hp = 6;
        public float walkSpeed = 2.6f;
        public int rarity = 25;
    }

    [Serializable]
    public class FeaturesJson
    {
        public bool meltdownPanic = true;
        public bool deathScream = true;
    }

    /// <summary>One NPC loaded from disk: what npc.json says plus the config entries that can
    /// override it.</summary>
    internal sealed class NpcDefinition
    {
        public NpcJson J;
        public string JsonPath;             // .../npc.json
        public string Dir;
        public SpriteSet Sprites;
        public VoiceLibrary Voice;
        public EnemyType Type;
        public int Index;
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<string> TargetPlayerCfg;
        public ConfigEntry<string> ScanNameCfg, FearEnabledCfg;
        public ConfigEntry<int> RarityCfg, HpCfg;
        public ConfigEntry<float> WalkSpeedCfg, HeightCmCfg, FearRadiusCfg, FearRunCfg;

        public string Id { get { return J.id; } }
        /// <summary>
        /// A config name that is not blank wins, trimmed; otherwise the file's displayName is used,
        /// and the id when that is blank too.
        /// </summary>
        public string DisplayName { get { return string.IsNullOrWhiteSpace(ScanNameCfg?.Value) ? (string.IsNullOrWhiteSpace(J.displayName) ? J.id : J.displayName) : ScanNameCfg.Value.Trim(); } }
        public string TargetPlayer { get { return string.IsNullOrWhiteSpace(TargetPlayerCfg?.Value) ? (J.voice.targetPlayer ?? "").Trim() : TargetPlayerCfg.Value.Trim(); } }
        /// <summary>
        /// Any config value of 0 or above is used as is, so a 0 from config is honoured; -1 falls
        /// back to the file value floored at 0.
        /// </summary>
        public int Rarity { get { return RarityCfg == null || RarityCfg.Value < 0 ? Math.Max(0, J.stats.rarity) : RarityCfg.Value; } }
        /// <summary>
        /// Unlike Rarity, a 0 in config also falls back here, and the file value is raised to at
        /// least 1.
        /// </summary>
        public int Hp { get { return HpCfg == null || HpCfg.Value <= 0 ? Math.Max(1, J.stats.hp) : HpCfg.Value; } }
        /// <summary>
        /// The negated comparison also sends NaN to the file value, which is floored at 0.5 m/s.
        /// </summary>
        public float WalkSpeed { get { return WalkSpeedCfg == null || !(WalkSpeedCfg.Value > 0f) ? Mathf.Max(0.5f, J.stats.walkSpeed) : WalkSpeedCfg.Value; } }

        /// <summary>How tall he looks on the field: the picture's own height (1-200 cm, default 180 =
        /// eyes level with a player). Read live, so the setting applies without a restart; the hitbox
        /// and the scan node are sized once when he spawns.</summary>
        public float HeightCm { get { return ClampHeight(HeightCmCfg != null && HeightCmCfg.Value >= 0f ? HeightCmCfg.Value : J.sprite.heightCm, false); } }
        /// <summary>The torso box and scan node are both authored at 180.</summary>
        public float HeightScale { get { return HeightCm / 180f; } }

        /// <summary>
        /// Uses the same range that Load enforces: a value at or below 0.05, or above 1, gives
        /// 0.912.
        /// </summary>
        public float EyeLevel { get { return J.sprite.eyeLevel > 0.05f && J.sprite.eyeLevel <= 1f ? J.sprite.eyeLevel : 0.912f; } }
        /// <summary>
        /// The config string is trimmed and parsed; an empty value, or anything bool.TryParse
        /// rejects such as "yes", means the file value.
        /// </summary>
        public bool FearEnabled { get { return FearEnabledCfg == null || !bool.TryParse(FearEnabledCfg.Value?.Trim(), out var v) ? J.fear.enabled : v; } }
        /// <summary>
        /// A config value of 0 is accepted here, unlike WalkSpeed; a negative value or NaN falls
        /// back to the file radius floored at 0.
        /// </summary>
        public float FearRadius { get { return FearRadiusCfg == null || !(FearRadiusCfg.Value >= 0f) ? Mathf.Max(0f, J.fear.radius) : FearRadiusCfg.Value; } }
        public float FearRunDistance { get { return FearRunCfg == null || !(FearRunCfg.Value >= 0f) ? Mathf.Max(0f, J.fear.runDistance) : FearRunCfg.Value; } }
        public float CalmDelay { get { return Mathf.Max(0.5f, J.fear.calmDelay); } }
        /// <summary>
        /// Clamp01 turns a file value of 1.5 into 1 and -0.2 into 0.
        /// </summary>
        public float CrouchChance { get { return Mathf.Clamp01(J.poses.crouchChance); } }

        /// <summary>
        /// Load calls it with warn set and HeightCm without it, so a live config value is clamped
        /// silently.
        /// </summary>
        public static float ClampHeight(float cm, bool warn, string who = null)
        {
            // NaN or infinity becomes 180 before clamping, so it passes with no warning.
            if (float.IsNaN(cm) || float.IsInfinity(cm)) cm = 180f;
            // Example: 250 gives 200 and, with warn set, logs a warning; 0 gives 1.
            float v = Mathf.Clamp(cm, 1f, 200f);
            if (warn && !Mathf.Approximately(v, cm))
                Plugin.Log.LogWarning($"{who}: heightCm {cm} clamped to {v} (allowed 1-200).");
            return v;
        }

        /// <summary>Returns null (and logs) when the file is missing, broken or from an unknown
        /// format.</summary>
        public static NpcDefinition Load(string path)
        {
            string text;
            // Each failure below logs and returns null, so no definition is made for that file.
            try { text = File.ReadAllText(path); }
            catch (Exception e) { Plugin.Log.LogError($"Cannot read {path}: {e.Message}"); return null; }
            var j = new NpcJson();
            // Fields absent from the text keep the defaults set by the NpcJson initialisers.
            try { JsonUtility.FromJsonOverwrite(text, j); }
            catch (Exception e) { Plugin.Log.LogError($"Skipping {path}: invalid JSON ({e.Message})."); return null; }
            if (j.format != 1)
            {
                Plugin.Log.LogError($"Skipping {path}: unknown npc.json format {j.format} (this PaperPals reads format 1). Update PaperPals.");
                return null;
            }
            if (string.IsNullOrEmpty(j.id) || !Regex.IsMatch(j.id, "^[a-z0-9_]+$"))
            {
                Plugin.Log.LogError($"Skipping {path}: \"id\" must be lowercase letters, digits or _ (got \"{j.id}\").");
                return null;
            }
            // Replaces any section left null after parsing, so the properties can dereference them
            // without checks.
            j.voice = j.voice ?? new VoiceJson();
            j.sprite = j.sprite ?? new SpriteJson();
            j.poses = j.poses ?? new PosesJson();
            j.fear = j.fear ?? new FearJson();
            j.stats = j.stats ?? new StatsJson();
            j.features = j.features ?? new FeaturesJson();
            // FromJsonOverwrite keeps the default when the key is missing, so check the text itself.
            if (!Regex.IsMatch(text, "\"heightCm\"\\s*:\\s*-?[0-9]"))
            {
                // A quoted or missing value, for example "heightCm": "tall", fails the pattern and
                // is reset here.
                Plugin.Log.LogWarning($"{j.id}: sprite.heightCm missing or not a number, using 180.");
                j.sprite.heightCm = 180f;
            }
            // Clamped with warnings, so HeightCm only ever sees 1-200 from the file.
            j.sprite.heightCm = ClampHeight(j.sprite.heightCm, true, j.id);
            if (j.sprite.eyeLevel <= 0.05f || j.sprite.eyeLevel > 1f)
            {
                Plugin.Log.LogWarning($"{j.id}: sprite.eyeLevel {j.sprite.eyeLevel} is not between 0.05 and 1, using 0.912.");
                j.sprite.eyeLevel = 0.912f;
            }
            // The config entries are still unbound here, so the properties return file values
            // until BindConfig runs.
            return new NpcDefinition { J = j, JsonPath = path, Dir = Path.GetDirectoryName(path) };
        }

        /// <summary>
        /// Needs J from Load, and the entry descriptions quote the file values as they stand at
        /// bind time.
        /// </summary>
        public void BindConfig(ConfigFile cfg)
        {
            var s = J.id;
            // Enabled is the only entry whose default is a real value, true, rather than a
            // sentinel.
            Enabled = cfg.Bind(s, "Enabled", true, "Spawn " + J.displayName + " at all. Needs a restart.");
            TargetPlayerCfg = cfg.Bind(s, "TargetPlayer", "",
                "Whose MirageVoces clips he speaks (Steam name, SteamID64 or 'yo' for the host). Empty = use npc.json (\"" + J.voice.targetPlayer + "\"). Host only.");
            ScanNameCfg = cfg.Bind(s, "ScanName", "",
                "Scanner name. Empty = use npc.json (\"" + J.displayName + "\").");
            RarityCfg = cfg.Bind(s, "Rarity", -1,
                $"Indoor spawn weight. -1 = use npc.json ({J.stats.rarity}). Needs a restart.");
            HpCfg = cfg.Bind(s, "HP", -1, $"Hits he survives. -1 = use npc.json ({J.stats.hp}).");
            WalkSpeedCfg = cfg.Bind(s, "WalkSpeed", -1f, $"Walking speed (m/s). -1 = use npc.json ({J.stats.walkSpeed}).");
            // With the -1 sentinel, HeightCm treats any value of 0 or above as an override and
            // clamps it to 1-200.
            HeightCmCfg = cfg.Bind(s, "HeightCm", -1f,
                $"How tall he looks, 1-200 (180 = eyes level with a player). -1 = use npc.json ({J.sprite.heightCm}). The picture updates live; hitbox and scan node after a restart. Every player should use the same value.");
            // Kept as a string so that empty can mean "use the file" alongside true and false.
            FearEnabledCfg = cfg.Bind(s, "FearEnabled", "",
                "true/false. Empty = use npc.json (" + J.fear.enabled.ToString().ToLowerInvariant() + "). Host only.");
            FearRadiusCfg = cfg.Bind(s, "FearRadius", -1f,
                $"Metres at which a visible monster scares him. -1 = use npc.json ({J.fear.radius}). Host only.");
            FearRunCfg = cfg.Bind(s, "FearRunDistance", -1f,
                $"Closer than this he runs. -1 = use npc.json ({J.fear.runDistance}). Host only.");
        }
    }
}
