using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace PaperPals
{
    /// <summary>The poses a pal is drawn in. Each has one frame per direction, and a mouth-open frame.</summary>
    internal enum Pose { Idle, Walk1, Walk2, Run1, Run2, Sneak1, Sneak2, Crouch }

    /// <summary>One pal's frames: the PNGs beside his npc.json, named "&lt;direction&gt;_&lt;pose&gt;.png" and
    /// "&lt;direction&gt;_&lt;pose&gt;_open.png".</summary>
    internal sealed class SpriteSet
    {
        /// <summary>In the order of Get's dir: 0 front, 1 back, 2 left, 3 right.</summary>
        private static readonly string[] Directions = { "front", "back", "left", "right" };

        // [direction, pose, mouth]
        private readonly Material[,,] frames = new Material[4, 8, 2];

        /// <summary>False when a required frame (idle, walk1, walk2 in every direction) is missing or no image.</summary>
        public bool Ok;
        /// <summary>Each optional set counts only when it is complete in all four directions.</summary>
        public bool HasRun, HasSneak, HasCrouch;
        /// <summary>1 high with its bottom centre at the pivot, as wide as the front idle frame, facing like
        /// Unity's built-in quad.</summary>
        public Mesh Quad;

        public static SpriteSet Load(NpcDefinition def)
        {
            var set = new SpriteSet();
            var missing = new List<string>();
            for (int d = 0; d < 4; d++)
                for (int p = 0; p < 8; p++)
                    for (int m = 0; m < 2; m++)
                    {
                        string name = Directions[d] + "_" + ((Pose)p).ToString().ToLowerInvariant() + (m == 1 ? "_open" : "");
                        var tex = LoadTexture(Path.Combine(def.Dir, name + ".png"));
                        if (tex == null)
                        {
                            if (m == 0 && p <= (int)Pose.Walk2) missing.Add(name + ".png");
                            continue;
                        }
                        var mat = new Material(Shader.Find("HDRP/Lit")) { name = name, mainTexture = tex };
                        // Alpha clipping cuts the figure out of its transparent background.
                        mat.SetFloat("_AlphaCutoffEnable", 1f);
                        mat.SetFloat("_AlphaCutoff", 0.5f);
                        mat.EnableKeyword("_ALPHATEST_ON");
                        set.frames[d, p, m] = mat;
                    }
            if (missing.Count > 0)
            {
                Plugin.Log.LogError($"{def.Id}: missing or unreadable sprite frame(s) in {def.Dir}: {string.Join(", ", missing)}. Skipping him.");
                return set;
            }
            set.HasRun = set.Complete(Pose.Run1, Pose.Run2);
            set.HasSneak = set.Complete(Pose.Sneak1, Pose.Sneak2);
            set.HasCrouch = set.Complete(Pose.Crouch);
            var front = set.frames[0, (int)Pose.Idle, 0].mainTexture;
            set.Quad = MakeQuad(def.Id, front.width / (float)front.height);
            set.Ok = true;
            return set;
        }

        /// <summary>The frame for a direction (0 front, 1 back, 2 left, 3 right), a pose and the mouth (1 open).
        /// A missing open frame falls back to the closed one.</summary>
        public Material Get(int dir, Pose pose, int mouth) => frames[dir, (int)pose, mouth] ?? frames[dir, (int)pose, 0];

        private bool Complete(params Pose[] poses) => poses.All(p => Enumerable.Range(0, 4).All(d => frames[d, (int)p, 0] != null));

        /// <summary>Null when the file is missing or is no image.</summary>
        private static Texture2D LoadTexture(string path)
        {
            if (!File.Exists(path)) return null;
            var tex = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(path) };
            return ImageConversion.LoadImage(tex, File.ReadAllBytes(path)) ? tex : null;
        }

        private static Mesh MakeQuad(string id, float width)
        {
            float w = width / 2f;
            var mesh = new Mesh
            {
                name = "PaperPal_" + id,
                vertices = new[] { new Vector3(-w, 0f, 0f), new Vector3(w, 0f, 0f), new Vector3(-w, 1f, 0f), new Vector3(w, 1f, 0f) },
                uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) },
                // Wound like the built-in quad, so its face is seen from -Z.
                triangles = new[] { 0, 3, 1, 3, 0, 2 },
                normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back },
            };
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
