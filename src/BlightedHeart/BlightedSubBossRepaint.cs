/*
 * Repaints one sub-boss body per kit by blending embedded per-texel mask maps over the body's own
 * main texture and a bark texture taken from a loaded TheHive_Mat material. Apply reads the kit
 * from the embedded repaint.json table, finds the body material and both source textures, and
 * passes them to Repaint, which computes colours as floats and bakes an albedo and an emission
 * texture. The results go onto a cloned material that replaces only the matching renderer slots,
 * and the textures and a per-kit outcome line are kept in the static dictionaries. On every
 * failure path the renderers keep their materials, and Report records the reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace BlightedHeart
{
    public static class BlightedSubBossRepaint
    {
        /// <summary>
        /// Manifest resource names are this prefix plus a file name, such as "repaint.json" or
        /// kitId + "_hive.png".
        /// </summary>
        private const string Prefix = "BlightedHeart.SubBossRepaint.";

        private static JObject _table;
        private static Texture _bark;
        /// <summary>
        /// One line per kit id, holding either the success summary or Warn's "NOT repainted" text;
        /// the latest attempt overwrites it.
        /// </summary>
        internal static readonly Dictionary<string, string> Report = new Dictionary<string, string>();
        internal static readonly Dictionary<string, Texture2D> Albedo = new Dictionary<string, Texture2D>();
        internal static readonly Dictionary<string, Texture2D> Emission = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Luminance weights summing to 1, so white has luminance 1 and mid grey 0.5 has 0.5.
        /// </summary>
        private static readonly Vector3 LumW = new Vector3(0.30f, 0.59f, 0.11f);
        /// <summary>
        /// Kit ids already logged, so each kit's warning reaches the log once while Report still
        /// updates on every failure.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();

        private static JObject Table()
        {
            if (_table != null) return _table;
            using (Stream s = Res("repaint.json"))
            {
                // With no embedded table, an empty object is cached, so every kit lookup then
                // fails and the resource is not searched for again.
                if (s == null) return _table = new JObject();
                using (StreamReader r = new StreamReader(s)) _table = JObject.Parse(r.ReadToEnd());
            }
            return _table;
        }

        private static Stream Res(string name)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(Prefix + name);
        }

        /// <summary>
        /// Decodes an embedded PNG into raw pixels; size is the decoded width, and callers index
        /// the result as a size×size square. Returns null with size 0 when the resource is absent.
        /// </summary>
        private static Color32[] Png(string name, out int size)
        {
            using (Stream s = Res(name))
            {
                size = 0;
                if (s == null) return null;
                byte[] bytes = new byte[s.Length];
                s.Read(bytes, 0, bytes.Length);
                Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
                ImageConversion.LoadImage(t, bytes, false);
                size = t.width;
                Color32[] px = t.GetPixels32();
                UnityEngine.Object.Destroy(t);
                return px;
            }
        }

        /// <summary>
        /// A missing kit key makes the indexer throw here, which Apply's catch turns into a
        /// warning.
        /// </summary>
        private static Vector3 V3(JToken t) { return new Vector3((float)t[0], (float)t[1], (float)t[2]); }
        private static Vector3 Mul(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        private static float Clip(float x, float lo, float hi) { return x < lo ? lo : (x > hi ? hi : x); }

        /// <summary>Repaint the cloned body's material named by the kit. Returns false
        /// (and leaves the vanilla body untouched) on any failure.</summary>
        public static bool Apply(GameObject prefab, string kitId)
        {
            // Without a graphics device no texture can be read back or created, so the body is
            // left alone.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return false;
            // The null-conditional yields null, and so false, when the table has no "kits" object
            // or no entry for this id.
            JObject kit = Table()["kits"]?[kitId] as JObject;
            if (kit == null) return false;

            string matName = (string)kit["material"];
            Material mat = null;
            List<Renderer> renderers = new List<Renderer>();
            // Inactive children are included; each renderer is collected once (break stops at its
            // first matching slot), and mat holds the matched material.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (m != null && m.name == matName) { mat = m; renderers.Add(r); break; }
            if (mat == null) { Warn(kitId, "no renderer uses '" + matName + "'"); return false; }

            Texture bark = BarkTexture();
            if (bark == null) { Warn(kitId, "TheHive_Mat's bark texture not found"); return false; }

            Texture mainTex = mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
            if (mainTex == null) { Warn(kitId, matName + " has no _MainTex"); return false; }

            try
            {
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                // Everything that can throw, including missing maps and kit keys, runs before any
                // renderer is touched, so the catch can report it and leave the body as it was.
                Repaint(kitId, kit, mat, mainTex, bark, out Texture2D albedoTex, out Texture2D emTex, out string note);

                // A FRESH material on this body only - never edits the shared original.
                Material repainted = new Material(mat) { name = mat.name + "_BSB_" + kitId.Replace("BlightedSB_", ""), hideFlags = HideFlags.HideAndDontSave };
                repainted.SetTexture("_MainTex", albedoTex);
                if (repainted.HasProperty("_EmissionMap")) repainted.SetTexture("_EmissionMap", emTex);
                float strength = (float)kit["strength"];
                // The map already holds the coloured glow, so the emission colour acts as a grey
                // multiplier: strength 2 doubles every emissive texel.
                if (repainted.HasProperty("_EmissionColor")) repainted.SetVector("_EmissionColor", new Vector4(strength, strength, strength, 1f));
                repainted.EnableKeyword("_EMISSION");

                // Swap only the slots that were using the body material.
                foreach (Renderer r in renderers)
                {
                    // sharedMaterials returns a copy, so the edited array has to be assigned back
                    // for the swap to take effect.
                    Material[] shared = r.sharedMaterials;
                    for (int i = 0; i < shared.Length; i++) if (shared[i] == mat) shared[i] = repainted;
                    r.sharedMaterials = shared;
                }

                // Written only after a successful swap; a failed later attempt leaves earlier
                // textures for this kit in place.
                Albedo[kitId] = albedoTex;
                Emission[kitId] = emTex;
                Report[kitId] = $"{note}; {renderers.Count} renderer(s) on {repainted.name}, emission x{strength}; {sw.ElapsedMilliseconds} ms";
                return true;
            }
            catch (Exception e) { Warn(kitId, "repaint failed: " + e.Message); return false; }
        }

        private static void Warn(string kitId, string msg)
        {
            Report[kitId] = "NOT repainted: " + msg;
            if (Warned.Add(kitId)) Jotunn.Logger.LogWarning($"[BlightedHeart] Sub-Boss repaint {kitId}: {msg}; it keeps the vanilla body.");
        }

        /// <summary>TheHive_Mat's main texture - the main boss's bark.</summary>
        private static Texture BarkTexture()
        {
            // Only a found texture is cached, so a failed search is repeated on the next Apply and
            // can succeed once the hive material is loaded.
            if (_bark != null) return _bark;
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.name == "TheHive_Mat" && m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null)
                    return _bark = m.GetTexture("_MainTex");
            return null;
        }

        // THE REPAINT - a per-texel mask.

        private static void Repaint(string kitId, JObject kit, Material body, Texture mainTex, Texture barkTex,
            out Texture2D albedoTex, out Texture2D emTex, out string note)
        {
            // All three maps are required; S, the hive map's width, sets the output resolution,
            // and the regions map is indexed at the same S×S.
            Color32[] hive = Png(kitId + "_hive.png", out int S);
            Color32[] regions = Png(kitId + "_regions.png", out _);
            Color32[] bark = Png(kitId + "_bark.png", out int barkSize);
            if (hive == null || regions == null || bark == null) throw new InvalidOperationException("a map is missing");
            int N = S * S;
            // bark_px scales a decoded UV into texel coordinates of the bark read-back, which is
            // fixed at 512×512.
            int bp = (int)Table()["bark_px"];
            string formula = (string)kit["formula"];

            Color32[] au = BlightedSubBossMaterials.ReadBack(mainTex, S, S);
            Color32[] bk = BlightedSubBossMaterials.ReadBack(barkTex, 512, 512);
            // 262144 is 512×512, one entry per read-back bark texel.
            Vector3[] barkAlb = new Vector3[262144];
            for (int i = 0; i < barkAlb.Length; i++) barkAlb[i] = new Vector3(bk[i].r / 255f, bk[i].g / 255f, bk[i].b / 255f);

            bool[] inBody = new bool[N];
            int[] rcol = new int[N];
            // Red above 127 marks texels covered by the body; blue is the region code the formulas
            // below test (1, 2, 3, 4 and 5).
            for (int i = 0; i < N; i++) { inBody[i] = regions[i].r > 127; rcol[i] = regions[i].b; }

            // Each output texel gathers an rW×rW block of bark-map pixels: with barkSize 2048 and
            // S 512, rW is 4 and up to 16 samples are averaged.
            int rW = barkSize / S;
            Vector3[] coat = new Vector3[N];
            int[] cc = new int[N];
            for (int y = 0; y < barkSize; y++)
                for (int x = 0; x < barkSize; x++)
                {
                    Color32 p = bark[y * barkSize + x];
                    // An all-zero pixel carries no UV and adds nothing; a texel whose block has no
                    // samples keeps a black coat.
                    if (p.r + p.g + p.b + p.a == 0) continue;
                    // UV is packed as two 16-bit values, r and g for u, b and a for v: r=128, g=0
                    // gives u = 32768/65536 = 0.5, which with bark_px 512 lands on column 256.
                    float u = (p.r * 256 + p.g) / 65536f, v = (p.b * 256 + p.a) / 65536f;
                    int px = (int)(u * bp), py = (int)(v * bp);
                    // 2×2 box average of the bark at (px, py) and its right and lower neighbours.
                    Vector3 sample = (barkAlb[py * 512 + px] + barkAlb[(py + 1) * 512 + px] + barkAlb[py * 512 + px + 1] + barkAlb[(py + 1) * 512 + px + 1]) * 0.25f;
                    // Integer division maps bark-map pixel (x, y) to output texel (x/rW, y/rW);
                    // x=9, y=6 with rW 4 goes to row 1, column 2.
                    int tx = y / rW * S + x / rW;
                    coat[tx] += sample; cc[tx]++;
                }
            for (int i = 0; i < N; i++) if (cc[i] > 0) coat[i] /= cc[i];

            Vector3[] pelt = new Vector3[N];
            float[] lum = new float[N];
            double sLum = 0, sH = 0, sS = 0;
            int nB = 0;
            for (int i = 0; i < N; i++)
            {
                pelt[i] = new Vector3(au[i].r / 255f, au[i].g / 255f, au[i].b / 255f);
                lum[i] = Vector3.Dot(pelt[i], LumW);
                if (inBody[i]) { sLum += lum[i]; sH += (pelt[i].x + pelt[i].y + pelt[i].z) / 3; sS += (coat[i].x + coat[i].y + coat[i].z) / 3; nB++; }
            }
            // Means cover body texels only; Math.Max(nB, 1) makes them 0 rather than NaN when no
            // texel is covered.
            float meanLum = (float)(sLum / Math.Max(nB, 1));
            float meanH = (float)(sH / Math.Max(nB, 1));
            float meanS = (float)(sS / Math.Max(nB, 1));

            Color32[] moss = formula == "A" ? Png(kitId + "_moss.png", out _) : null;
            Color32[] mouth = kit["fold_darken"] != null ? Png(kitId + "_mouth.png", out _) : null;
            Vector3 barkTint = V3(kit["bark_tint"]);
            Vector3 sick = V3(kit["sick_skin"]);
            Vector3 root = V3(kit["root_colour"]);
            Vector3 vein = V3(kit["vein_albedo"]);
            float exDark = (float)kit["extremity_darken"];
            float marg = (float)kit["infection_margin_darken"];
            bool capRed = kit["head_cap"] != null && (bool)kit["head_cap"];

            Vector3[] dst = new Vector3[N];
            for (int i = 0; i < N; i++)
            {
                // Texels outside the body keep the original colour here; the dilation below
                // overwrites those near the body.
                if (!inBody[i]) { dst[i] = pelt[i]; continue; }
                // Hive r is bark-coat cover, g extremity darkening and a root infection; regions
                // alpha is the vein weight; each becomes a 0..1 blend weight.
                float a = hive[i].r / 255f, g = hive[i].g / 255f, infW = hive[i].a / 255f, mg = regions[i].a / 255f;
                // Brightness relative to the body average keeps the original shading: lum 0.3 with
                // meanLum 0.2 gives hot 1.5.
                float hot = lum[i] / Math.Max(1e-6f, meanLum);

                Vector3 c;

                if (formula == "A")
                {
                    // In formula A, regions green is the moss weight; full moss replaces hot with
                    // 0.92.
                    float mw = regions[i].g / 255f;
                    hot = hot * (1 - mw) + 0.92f * mw; // the moss renders light
                    // With head_cap set, region 1 is never brighter than the body average.
                    if (capRed && rcol[i] == 1) hot = Mathf.Min(hot, 1.0f);
                    // The coat multiplier runs from 0.45 at hot 0 to 1.55 at hot 2 or above, with
                    // the bark tinted per channel by the kit colour.
                    Vector3 coatField = Mul(coat[i], barkTint) * (0.45f + 0.55f * Clip(hot, 0f, 2f));
                    // a blends hot-shaded sick skin toward the bark coat: a=0 is all skin, a=1 all
                    // coat.
                    Vector3 flesh = sick * Clip(hot, 0f, 2.5f) * (1f - a) + coatField * a;

                    float mm = moss[i].r / 255f;
                    flesh = flesh * (1f - mm) + V3(kit["moss_colour"]) * Clip(hot, 0.4f, 1.4f) * mm;
                    flesh *= 1f - exDark * g;
                    // 4a(1-a) is 0 at a=0 and a=1 and peaks at 1 for a=0.5, so only the coat's
                    // edge darkens: with marg 0.3 a half-coat texel is scaled by 0.7.
                    flesh *= 1f - marg * 4f * a * (1f - a);
                    // Roots and veins are applied after all shading, so their colours replace the
                    // result by weight rather than being scaled by hot.
                    flesh = flesh * (1f - infW) + root * infW;
                    flesh = flesh * (1f - mg) + vein * mg;           // veins win the overlap
                    if (mouth != null)
                    {
                        // Mouth map channels: r opening, g gum, b fold ring; the opening is
                        // painted last and covers gum and folds.
                        float op = mouth[i].r / 255f, gum = mouth[i].g / 255f, ring = mouth[i].b / 255f;
                        flesh *= 1f - (float)kit["fold_darken"] * ring;              // folds are shadow
                        flesh = flesh * (1 - gum) + V3(kit["gum_colour"]) * Clip(hot, 0.5f, 1.6f) * gum;
                        flesh = flesh * (1 - op) + V3(kit["mouth_opening_colour"]) * op;
                    }
                    c = flesh;
                }
                else
                {
                    float hotC = Clip(hot, 0f, 2.5f);
                    Vector3 coatField = Mul(coat[i], barkTint) * (0.45f + 0.55f * Clip(hotC, 0f, 2f));
                    float sickMix = (float)kit["sick_mix"];
                    Vector3 flesh;
                    // brood scales the sick tint by meanLum/0.4, so a body with meanLum 0.2 gets
                    // half the tint; sickMix 0 keeps the original pelt in every formula.
                    if (formula == "brood")
                        flesh = pelt[i] * (1 - sickMix) + sick * (hotC * meanLum / 0.4f * sickMix);
                    else
                        flesh = pelt[i] * (1 - sickMix) + sick * (hotC * sickMix);

                    // With antler_weather set, region 2 becomes 45% pelt plus the weather colour
                    // scaled by hot and the body's mean grey level.
                    if (kit["antler_weather"] != null && rcol[i] == 2)
                        flesh = pelt[i] * 0.45f + V3(kit["antler_weather"]) * (hotC * 0.55f * meanH);

                    c = flesh * (1f - a) + coatField * a;
                    c *= 1f - exDark * g;
                    c *= 1f - marg * 4f * a * (1f - a);

                    if (formula == "brood")
                    {
                        // Wings skip the coat blend and darkening above; their brightness follows
                        // hot and the coat's grey relative to meanS, reaching 1.0 where the coat
                        // equals its body mean.
                        if (rcol[i] == 3 || rcol[i] == 4)
                            c = V3(kit["wing_colour"]) * (hotC * meanLum / 0.4f * (0.6f + 0.4f * ((coat[i].x + coat[i].y + coat[i].z) / 3) / Math.Max(1e-6f, meanS)));
                        if (rcol[i] == 5) c = V3(kit["mandible_colour"]) * Clip(hotC, 0f, 1.3f);
                    }

                    // Applied after the brood overrides, so roots and veins also cover wings and
                    // mandibles.
                    c = c * (1f - infW) + root * infW;
                    c = c * (1f - mg) + vein * mg;
                }
                dst[i] = c;
            }

            // Dilate the body colours into the unused texels
            dst = DilateFill(dst, inBody, S, 8);

            Color32[] outPx = new Color32[N];
            for (int i = 0; i < N; i++)
            {
                // Brood region 4 becomes fully transparent; every other texel keeps the original
                // main texture's alpha.
                byte oa = formula == "brood" && rcol[i] == 4 ? (byte)0 : au[i].a;
                outPx[i] = new Color32(B(dst[i].x), B(dst[i].y), B(dst[i].z), oa);
            }
            // Albedo is created as sRGB (linear false) because it holds colour; the emission map
            // below is created linear.
            albedoTex = Make(kitId + "_albedo", S, outPx, false);

            // ---------------- EMISSION ----------------
            Vector3 blight = V3(kit["blight_colour"]);
            float sm = (float)kit["strength_in_map"];
            float ownEm = (float)kit["own_emission"];
            Vector3[] ownGlow = null;
            // The body's own glow is folded in only when own_emission is positive and the material
            // has an emission map.
            if (ownEm > 0 && body.HasProperty("_EmissionMap") && body.GetTexture("_EmissionMap") != null)
            {
                Color32[] em = BlightedSubBossMaterials.ReadBack(body.GetTexture("_EmissionMap"), S, S);
                Vector4 ec = body.GetVector("_EmissionColor");
                ownGlow = new Vector3[N];
                for (int i = 0; i < N; i++)
                {
                    Color lin = em[i];
                    // Each texel is converted from gamma to linear before being scaled by the
                    // original _EmissionColor, matching the linear emission texture it goes into.
                    lin = lin.linear;
                    ownGlow[i] = new Vector3(lin.r * ec.x, lin.g * ec.y, lin.b * ec.z);
                }
            }
            Color32[] emPx = new Color32[N];
            Vector3 halo = formula == "brood" ? V3(kit["halo_colour"]) : Vector3.zero;
            for (int i = 0; i < N; i++)
            {
                // Hive blue sets how strongly blight glows: blue 255 with strength_in_map 0.8
                // gives 0.8 of blight_colour.
                Vector3 e = blight * (Clip(hive[i].b / 255f, 0f, 1f) * sm);
                // Brood takes the per-channel maximum of the blight glow and a halo at half the
                // regions-green weight, so the halo never dims the blight.
                if (formula == "brood") e = new Vector3(Mathf.Max(e.x, halo.x * (regions[i].g / 255f * 0.5f)), Mathf.Max(e.y, halo.y * (regions[i].g / 255f * 0.5f)), Mathf.Max(e.z, halo.z * (regions[i].g / 255f * 0.5f)));
                if (ownGlow != null) e += ownGlow[i] * ownEm;
                emPx[i] = new Color32(B(e.x), B(e.y), B(e.z), 255);
            }
            emTex = Make(kitId + "_emission", S, emPx, true);

            note = $"{S}px, formula {formula}, bark {barkSize}px ({rW}x{rW} sub-samples), {nB} covered texels, mean luminance {meanLum:0.000}" +
                   (ownGlow != null ? $", own glow x{ownEm}" : "");
        }

        /// <summary>Fill invalid texels from their valid neighbours, over n passes.</summary>
        private static Vector3[] DilateFill(Vector3[] img, bool[] valid, int S, int n)
        {
            Vector3[] o = (Vector3[])img.Clone();
            bool[] v = (bool[])valid.Clone();
            for (int pass = 0; pass < n; pass++)
            {
                // Each pass reads the previous pass's arrays and writes copies, so a texel filled
                // now spreads only on the next pass; the fill reaches at most n texels from the
                // body.
                Vector3[] o2 = (Vector3[])o.Clone();
                bool[] v2 = (bool[])v.Clone();
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++)
                    {
                        int i = y * S + x;
                        // Valid texels, whether body or already filled, never change.
                        if (v[i]) continue;
                        Vector3 s = Vector3.zero;
                        int cnt = 0;
                        // Neighbours wrap around the edges, matching the Repeat wrap mode set in
                        // Make, so fills cross the texture border.
                        int yl = (y + S - 1) % S, yr = (y + 1) % S, xl = (x + S - 1) % S, xr = (x + 1) % S;
                        int i1 = yl * S + x, i2 = yr * S + x, i3 = y * S + xl, i4 = y * S + xr;
                        if (v[i1]) { s += o[i1]; cnt++; }
                        if (v[i2]) { s += o[i2]; cnt++; }
                        if (v[i3]) { s += o[i3]; cnt++; }
                        if (v[i4]) { s += o[i4]; cnt++; }
                        // Averages the valid 4-neighbours; a texel with none stays invalid for
                        // this pass.
                        if (cnt > 0) { o2[i] = s / cnt; v2[i] = true; }
                    }
                o = o2; v = v2;
            }
            return o;
        }

        /// <summary>
        /// Rounds to the nearest byte and clamps: 0.5 gives 128, 1.2 gives 255, -0.1 gives 0.
        /// </summary>
        private static byte B(float v) { return (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255); }

        private static Texture2D Make(string name, int S, Color32[] px, bool linear)
        {
            // Apply(true, true) below builds mipmaps and drops the CPU copy, so the textures
            // stored in Albedo and Emission cannot be read back with GetPixels.
            Texture2D t = new Texture2D(S, S, TextureFormat.RGBA32, true, linear) { name = "BSB_" + name, hideFlags = HideFlags.HideAndDontSave };
            t.wrapMode = TextureWrapMode.Repeat;
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }
    }
}
