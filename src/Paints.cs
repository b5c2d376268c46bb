using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Fragmentation
{
    /// <summary>
    /// The paint on a part. A material's colour picture is copied, small, by the graphics card and read back without waiting for it, so the colour at any point of a part's surface can be looked up once the copy has come back. Which way up the rows come back is found once, with a test picture.
    /// </summary>
    internal static class Paints
    {
        /// <summary>
        /// Every picture is copied down to Side by Side, whatever its own size, so each read-back
        /// holds 128 × 128 = 16384 colours and one index rule fits them all.
        /// </summary>
        private const int Side = 128;
        /// <summary>
        /// Keyed by texture, so materials that share a picture share one copy. An entry is put in
        /// before its copy comes back, so a picture still on its way is not asked for again.
        /// </summary>
        private static readonly Dictionary<Texture, Read> read = new Dictionary<Texture, Read>();
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        /// <summary>
        /// 0 while not known, 1 when rows come back as a texture's, -1 when they come back the
        /// other way up.
        /// </summary>
        private static int order;
        private static bool testing, failed;
        /// <summary>How many pictures were asked for, and how many came back - the count, for the log.</summary>
        public static int Asked, Got;
        /// <summary>A vessel's pictures, asked for ahead, so that by the time a part breaks and its paint is needed the copy is already there to read.</summary>
        public static void Warm(Vessel v)
        {
            if (v == null || v.parts == null) return;
            try
            {
                foreach (var p in v.parts)
                {
                    if (p == null) continue;
                    foreach (var r in p.FindModelComponents<Renderer>())
                    {
                        if (r == null || r is ParticleSystemRenderer) continue;
                        foreach (var m in r.sharedMaterials) Ask(m);
                    }
                }
            }
            catch (Exception e) { Frag.Log("could not read the paint of " + v.GetDisplayName() + ": " + e.Message); }
        }

        /// <summary>Asks for a material's colour picture to be copied and read back, once.</summary>
        public static void Ask(Material m)
        {
            if (failed || m == null || !m.HasProperty(MainTex)) return;
            var t = m.GetTexture(MainTex);
            if (t == null || read.ContainsKey(t)) return;
            // The first ask starts the test. Until it comes back, order stays 0 and At gives none,
            // though pictures may still be asked for meanwhile.
            if (order == 0 && !testing) Test();
            if (failed) return;
            var r = new Read();
            read[t] = r;
            Draw(t, px => r.px = px);
        }

        /// <summary>The copy's colour of a material's picture at a point of it, if it is ready for this one, or none yet.</summary>
        public static bool At(Material m, Vector2 uv, out Color c)
        {
            c = Color.white;
            if (order == 0 || m == null || !m.HasProperty(MainTex)) return false;
            var t = m.GetTexture(MainTex);
            if (t == null) return false;
            if (!read.TryGetValue(t, out var r)) { Ask(m); return false; }
            if (r.px == null) return false;
            var scale = m.GetTextureScale(MainTex);
            var off = m.GetTextureOffset(MainTex);
            var u = uv.x * scale.x + off.x;
            var vt = uv.y * scale.y + off.y;
            // Wraps a tiled or offset coordinate into 0..1. For example, 1.25 becomes 0.25, which
            // is column 32, and -0.25 becomes 0.75.
            u -= Mathf.Floor(u);
            vt -= Mathf.Floor(vt);
            // A value just under 1 can still round up to 128, so it is held to the last column.
            int x = Mathf.Min(Side - 1, (int)(u * Side));
            int y = Mathf.Min(Side - 1, (int)(vt * Side));
            if (order < 0) y = Side - 1 - y;
            c = r.px[y * Side + x];
            return true;
        }

        /// <summary>Copies a picture into a small render texture and reads its colours back from the graphics card, handing them on when they come, or none if they cannot be had.</summary>
        private static void Draw(Texture t, Action<Color32[]> got)
        {
            if (!SystemInfo.supportsAsyncGPUReadback) { failed = true; got(null); return; } // the only way to read a drawn picture back without stopping the game for it
            RenderTexture copy = null;
            try
            {
                copy = RenderTexture.GetTemporary(Side, Side, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                Graphics.Blit(t, copy);
                Asked++;
                // The copy has to live until the read-back ends, so it is let go inside the
                // callback rather than here.
                var held = copy;
                AsyncGPUReadback.Request(copy, 0, TextureFormat.RGBA32, req =>
                {
                    Color32[] px = null;
                    try { if (!req.hasError && req.done) { px = req.GetData<Color32>(0).ToArray(); Got++; } }
                    catch (Exception) { px = null; }
                    RenderTexture.ReleaseTemporary(held);
                    // Anything short of a full Side × Side array is handed on as none, so the
                    // index in At can never fall outside it.
                    got(px != null && px.Length >= Side * Side ? px : null);
                });
            }
            catch (Exception e)
            {
                if (copy != null) RenderTexture.ReleaseTemporary(copy);
                Frag.Log("could not read the paint of " + (t != null ? t.name : "a texture") + ": " + e.Message);
                got(null);
            }
        }

        /// <summary>A picture half black half white, copied and read back the same way, to work out which way up the rows come back - the answer is the same for every picture, and so is kept.</summary>
        private static void Test()
        {
            testing = true;
            var tex = new Texture2D(Side, Side, TextureFormat.RGBA32, false);
            tex.name = "Fragmentation paint test";
            tex.filterMode = FilterMode.Point;
            var px = new Color32[Side * Side];
            for (int i = 0; i < px.Length; i++) px[i] = i / Side < Side / 2 ? new Color32(0, 0, 0, 255) : new Color32(255, 255, 255, 255);
            tex.SetPixels32(px);
            tex.Apply(false);
            Draw(tex, back =>
            {
                // 128 splits black (0) from white (255). The first 64 rows are black, so black at
                // the start means rows come back as the texture's, and white at the start means
                // the other way up.
                if (back != null) order = back[0].r < Side && back[back.Length - 1].r >= Side ? 1 : (back[0].r >= Side && back[back.Length - 1].r < Side ? -1 : 0);
                if (order == 0)
                {
                    failed = true;
                    Frag.Log("cannot read the parts' paint: the test picture " + (back == null ? "could not be read back" : "came back neither way up"));
                }
                testing = false;
                UnityEngine.Object.Destroy(tex);
            });
        }

        public static string Say() => "paint: " + read.Count + " textures, " + Asked + " asked, " + Got + " read, rows " + (order > 0 ? "as a texture's" : order < 0 ? "the other way up" : "not known") + (failed ? ", failed" : "");

        private sealed class Read { public Color32[] px; }
    }
}
