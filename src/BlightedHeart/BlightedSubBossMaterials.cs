using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace BlightedHeart
{
  // Gives every body part of the Sub-Boss kits its own material.
  //
  // Each part carries one material, named like "<look>.<sub-mesh index>". The
  // embedded table maps a kit and a look to a material definition: either a copy
  // of a loaded Custom/Creature material or a copy of the part's own material,
  // with its albedo, colour, finish and emission set from the table.
  public static class BlightedSubBossMaterials
  {
    private const string TableResource = "BlightedHeart.SubBossKits.materials.json";
    private const string EyeMaskResource = "BlightedHeart.SubBossEyeMask.png";

    private static JObject _table;
    private static readonly Dictionary<string, Material> Built =
      new Dictionary<string, Material>();
    private static readonly HashSet<string> Warned = new HashSet<string>();
    internal static readonly Dictionary<string, string> Report =
      new Dictionary<string, string>();

    private static Texture2D _eyeMask;
    private static Color32[] _eyeMaskPx;

    // One donor per process: a loaded material that runs Valheim's creature shader.
    // Cached so every part of every kit copies the same thing.
    private static Material _creatureDonor;

    // A key is the look stripped of its sub-mesh index: one key is one material.
    internal static string KeyOf(string look)
    {
      // Strips a four-character ".NNN" tail only when the dot sits fourth from the end and the
      // last character is a digit, so "Claw.012" gives "Claw". Anything shorter, or "Eye.1", is
      // returned as it stands.
      if (look == null || look.Length <= 4 || look[look.Length - 4] != '.' ||
          !char.IsDigit(look[look.Length - 1]))
        return look;
      return look.Substring(0, look.Length - 4);
    }

    private static JObject Table()
    {
      if (_table != null) return _table;
      using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(TableResource))
      {
        if (s == null)
        {
          Warn("table", "no embedded material table; the Sub-Boss parts keep their vanilla materials");
          // The empty table is cached, so the warning shows once and every later Get returns its
          // host.
          return _table = new JObject();
        }
        using (var r = new StreamReader(s))
          return _table = JObject.Parse(r.ReadToEnd());
      }
    }

    // Warn once per key. A part that cannot be matched keeps the material it was
    // composed with.
    private static void Warn(string key, string msg)
    {
      if (Warned.Add(key))
        Jotunn.Logger.LogWarning("[BlightedHeart] Sub-Boss materials: " + msg);
    }

    // ---- entry point ---------------------------------------------------------

    // The material the named part should wear in kit <kitId>. <host> is the part's
    // existing material; asking twice returns the same instance. Returns <host>
    // unchanged whenever there is nothing to give it.
    public static Material Get(string kitId, string look, Material host)
    {
      if (host == null || look == null) return host;
      var key = KeyOf(look);
      // The host name is part of the id, so one look on parts with different host materials gets a
      // separate copy for each.
      var id = kitId + "/" + key + "/" + host.name;
      Material m;
      // A destroyed Unity material compares equal to null, so it is rebuilt rather than returned.
      if (Built.TryGetValue(id, out m) && m != null) return m;
      var def = Table()["kits"]?[kitId]?[key] as JObject;
      if (def == null)
      {
        Warn(kitId + "/" + key, "no table entry for " + kitId + "/" + key +
                                "; that slot keeps " + host.name);
        return host;
      }
      try { m = Build(kitId, key, def, host); }
      catch (Exception ex)
      {
        Warn(id, kitId + "/" + key + " failed (" + ex.Message + "); that slot keeps " + host.name);
        m = host;
      }
      // Failures are cached as the host too, so a failed build is not retried and warns only once.
      return Built[id] = m;
    }

    /// <summary>
    /// Needs at least three elements. A missing token throws, and Get catches that and keeps the
    /// host.
    /// </summary>
    private static Vector4 V(JToken t, float a = 1f) =>
      new Vector4((float)t[0], (float)t[1], (float)t[2], a);

    private static Material Build(string kitId, string key, JObject def, Material host)
    {
      var creature = (string)def["shader"] == "creature";
      Material m;
      if (creature)
      {
        var donor = CreatureDonor();
        if (donor == null)
          throw new InvalidOperationException("no loaded Custom/Creature material to copy");
        m = new Material(donor);
        // The donor's emission is cleared; the table turns it back on for the
        // parts that glow.
        if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", null);
        // A neutral metal colour.
        if (m.HasProperty("_MetalColor")) m.SetVector("_MetalColor", Vector4.one);
        if (m.HasProperty("_EmissionColor")) m.SetVector("_EmissionColor", new Vector4(0f, 0f, 0f, 1f));
      }
      else
        m = new Material(host);

      // For example, "BlightedSB_Wraith" with key "Eye" gives "BSB_Wraith_Eye". The same name keys
      // the weathered texture cache, together with the source texture.
      m.name = "BSB_" + kitId.Replace("BlightedSB_", "") + "_" + key;
      m.hideFlags = HideFlags.HideAndDontSave; // shared across every instance

      // Taken from the host even for creature copies, so the donor's own albedo is never used.
      var src = host.HasProperty("_MainTex") ? host.GetTexture("_MainTex") : null;
      var parts = new List<string> { creature ? "Custom/Creature" : "copy of " + host.name };

      // albedo
      var albedo = def["albedo"];
      if (creature)
      {
        m.SetTexture("_MainTex", src);
        // The donor's normal map belongs to another mesh's UVs.
        if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
      }
      // "eye_pupil" and object albedos need a source. Without one, _MainTex stays as it was.
      if (albedo?.Type == JTokenType.String && (string)albedo == "white")
      {
        m.SetTexture("_MainTex", Texture2D.whiteTexture);
        parts.Add("white albedo");
      }
      else if (albedo?.Type == JTokenType.String && (string)albedo == "eye_pupil" && src != null)
      {
        // Cached by key and source texture, so kits and hosts that share both share the texture.
        m.SetTexture("_MainTex", EyeTexture(src, key + "_pupil", EyeOp.Pupil));
        parts.Add("pupil-darkened albedo");
      }
      else if (albedo is JObject po && src != null)
      {
        m.SetTexture("_MainTex", Weathered(src, V(po["pre"] ?? new JArray(1, 1, 1)),
          ((float?)po["saturation"]) ?? 1f, m.name));
        parts.Add($"weathered albedo (saturation x{((float?)po["saturation"]) ?? 1f})");
      }

      // colour and finish
      if (def["color"] != null) { m.SetVector("_Color", V(def["color"])); parts.Add("_Color " + def["color"].ToString(Formatting.None)); }
      if (def["gloss"] != null && m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", (float)def["gloss"]);
      if (def["moss"] != null && m.HasProperty("_MossAlpha")) m.SetFloat("_MossAlpha", (float)def["moss"]);

      // emission: off, or lit from its own map
      var em = def["emission"];
      if (em?.Type == JTokenType.String && (string)em == "off")
      {
        if (m.HasProperty("_EmissionColor")) m.SetVector("_EmissionColor", new Vector4(0f, 0f, 0f, 1f));
        parts.Add("emission off");
      }
      else if (em is JObject eo)
      {
        var map = eo["map"]?.Type == JTokenType.String ? (string)eo["map"] : null;
        var tex = map == "main"                ? src
                : (map == "eye_core" && src)   ? EyeTexture(src, key + "_core", EyeOp.Core)
                : (map == "brood" && src)      ? EyeTexture(src, key + "_brood", EyeOp.Brood)
                : null;
        if (tex != null && m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", tex);
        if (m.HasProperty("_EmissionColor")) m.SetVector("_EmissionColor", V(eo["color"]));
        // Enabled for every emission object, even one whose colour is black.
        m.EnableKeyword("_EMISSION");
        parts.Add("emission " + eo["color"].ToString(Formatting.None) + (map != null ? " map " + map : ""));
      }

      // Keyed without the host, so the last part built for a key sets the line.
      Report[kitId + "/" + key] = string.Join(", ", parts) + "; shader " + m.shader?.name;
      return m;
    }

    // ---- the donor -----------------------------------------------------------
    // A loaded material running Valheim's own creature shader. One named "troll"
    // is preferred; otherwise the first Custom/Creature material found will do.
    private static Material CreatureDonor()
    {
      if (_creatureDonor != null) return _creatureDonor;
      Material fallback = null;
      foreach (var mat in Resources.FindObjectsOfTypeAll<Material>())
      {
        if (mat == null || mat.shader == null || mat.shader.name != "Custom/Creature") continue;
        // Stops on "troll" at once; otherwise the first match is kept. A null result is not
        // cached, so the search runs again on the next call.
        if (mat.name == "troll") return _creatureDonor = mat;
        if (fallback == null) fallback = mat;
      }
      return _creatureDonor = fallback;
    }

    // ---- pixels --------------------------------------------------------------

    // The embedded eye mask: green marks the eye disc, red the glowing core.
    private static Color32[] EyeMask(out int size)
    {
      if (_eyeMaskPx == null)
      {
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(EyeMaskResource))
        {
          if (s == null) throw new InvalidOperationException("no embedded eye mask");
          var bytes = new byte[s.Length];
          s.Read(bytes, 0, bytes.Length);
          // Linear, so the mask channels are read as raw values with no sRGB conversion. LoadImage
          // replaces the 2x2 size.
          _eyeMask = new Texture2D(2, 2, TextureFormat.RGBA32, false, true)
          { hideFlags = HideFlags.HideAndDontSave };
          ImageConversion.LoadImage(_eyeMask, bytes);
          _eyeMaskPx = _eyeMask.GetPixels32();
        }
      }
      // The mask is assumed square. The source is read back at the mask's size so each pixel index
      // lines up with the mask.
      size = _eyeMask.width;
      return _eyeMaskPx;
    }

    private static readonly Dictionary<(string, Texture), Texture2D> Textures = new Dictionary<(string, Texture), Texture2D>();

    // The eye mask applied per pixel to the source albedo, read back at the mask's
    // size. Pupil darkens the albedo by the green channel, Core keeps it where the
    // red channel is lit, and Brood is a grey ramp of red plus green.
    private enum EyeOp { Pupil, Core, Brood }

    private static Texture2D EyeTexture(Texture src, string name, EyeOp op)
    {
      if (Textures.TryGetValue((name, src), out var t) && t != null) return t;

      var maskPx = EyeMask(out int maskSize);
      var px = ReadBack(src, maskSize, maskSize);
      for (int i = 0; i < px.Length; i++)
      {
        var r = maskPx[i].r / 255f; // glowing core
        var g = maskPx[i].g / 255f; // eye disc

        // Work in linear light, then back.
        var lin = ((Color)px[i]).linear;
        // A full disc leaves 8% of the linear value, so 0.5 becomes 0.04.
        if (op == EyeOp.Pupil) lin = lin * (1f - 0.92f * g);
        else if (op == EyeOp.Core) lin = lin * r;
        else { var grey = Mathf.Pow(Mathf.Clamp01(r + g), 0.45f); lin = new Color(grey, grey, grey); }
        var o = lin.gamma;
        px[i] = new Color32(B(o.r), B(o.g), B(o.b), 255);
      }
      return Textures[(name, src)] = Make(name, maskSize, maskSize, px);
    }

    // The source albedo scaled by <pre> per channel, then its saturation scaled by
    // <sat>, keeping the source alpha.
    private static Texture2D Weathered(Texture src, Vector4 pre, float sat, string name)
    {
      if (Textures.TryGetValue((name, src), out var t) && t != null) return t;

      // Clamped at 1024 per side.
      int w = Mathf.Min(src.width, 1024), h = Mathf.Min(src.height, 1024);

      var px = ReadBack(src, w, h);
      for (int i = 0; i < px.Length; i++)
      {
        var lin = ((Color)px[i]).linear;
        lin = new Color(lin.r * pre.x, lin.g * pre.y, lin.b * pre.z);
        Color.RGBToHSV(lin, out var hue, out var s, out var v);
        // With hdr, values above 1 from <pre> survive here and are clamped only in B.
        lin = Color.HSVToRGB(hue, Mathf.Clamp01(s * sat), v, hdr: true);
        var o = lin.gamma;
        px[i] = new Color32(B(o.r), B(o.g), B(o.b), px[i].a);
      }
      return Textures[(name, src)] = Make(name, w, h, px);
    }

    /// <summary>
    /// For example, 1.2 gives 255 and -0.1 gives 0.
    /// </summary>
    private static byte B(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);

    private static Texture2D Make(string name, int w, int h, Color32[] px)
    {
      var t = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: true, linear: false)
      { name = "BSB_" + name, hideFlags = HideFlags.HideAndDontSave };
      t.wrapMode = TextureWrapMode.Repeat;
      t.SetPixels32(px);
      // The CPU copy is freed, so these textures can only be read again through ReadBack.
      t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
      return t;
    }

    // Source textures may not be readable with GetPixels32, so they are blitted into
    // a temporary render texture and read back. The caller's active target is saved
    // and restored.
    internal static Color32[] ReadBack(Texture src, int w, int h)
    {
      // An sRGB target makes the blit store gamma-encoded values, matching the non-linear
      // Texture2D below.
      var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
      var prev = RenderTexture.active;
      Texture2D tex = null;
      try
      {
        Graphics.Blit(src, rt);
        RenderTexture.active = rt;
        tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
        tex.ReadPixels(new Rect(0, 0, w, h), 0, 0, recalculateMipMaps: false);
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        var px = tex.GetPixels32();
        bool any = false;
        // Samples every 31st pixel. A source that is all zero at those samples, even a truly black
        // one, counts as a failed read-back.
        for (int i = 0; i < px.Length; i += 31) if (px[i].r != 0 || px[i].g != 0 || px[i].b != 0 || px[i].a != 0) { any = true; break; }
        if (!any) throw new InvalidOperationException("read-back returned only zeros");
        return px;
      }
      finally
      {
        // Restored before the release, so the temporary is no longer the active target.
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        if (tex != null) UnityEngine.Object.Destroy(tex);
      }
    }
  }
}
