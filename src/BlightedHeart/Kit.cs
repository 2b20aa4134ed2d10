using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;
using Logger = Jotunn.Logger;

namespace BlightedHeart
{
    /// <summary>
    /// The kit reader. Reads a kit's part list from the embedded resources,
    /// finds each part's mesh among the meshes the game has loaded, and
    /// assembles the parts on the prefab: each part on its bone, placed by its
    /// transform or baked into bone space, skinned where the kit gives weights.
    /// </summary>
    public static class BlightedSubBossKit
    {
        private static Dictionary<string, List<(Mesh mesh, Material[] mats)>> _meshes;
        private static Dictionary<string, Material> _materials;

        public class Trs
        {
            public float[] p;
            public float[] r;
            public float[] s;
        }

        public class MeshRef
        {
            public string name;
            public int verts;
            public string prefab;
            public string renderer;
        }

        public class Skin
        {
            public string[] bones;
            public int[][] bi;
            public float[][] bw;
        }

        public class Subdiv
        {
            public float[][] mids;
            public int[] tris;
        }

        public class Part
        {
            public Skin skin;
            public Subdiv subdiv;
            public string name;
            public string bone;
            public string mode;
            public MeshRef mesh;
            public int[] kept_tris;
            public float[][] L;
            public float[][] residual;
            public Trs trs;
            public string[] materials;
            /// <summary>
            /// Look names, one per material slot.
            /// </summary>
            public string[] looks;
        }

        public class Kit
        {
            public string id;
            public string donor;
            public string[] hide_renderers;
            public List<Part> parts;
        }

        /// <summary>
        /// Read a kit from the assembly's embedded JSON resources. A kit with
        /// no resource is absent.
        /// </summary>
        public static Kit Load(string id)
        {
            // Kits are embedded under BlightedHeart.SubBossKits, one JSON resource per id.
            string resource = "BlightedHeart.SubBossKits." + id + ".json";
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null)
                    return null;
                using (StreamReader reader = new StreamReader(stream))
                    return JsonConvert.DeserializeObject<Kit>(reader.ReadToEnd());
            }
        }

        private static string Key(string name, int verts)
        {
            // Name plus vertex count; "blade" with 1200 vertices gives "blade#1200". Assets alike
            // in both share one candidate list.
            return name + "#" + verts;
        }

        /// <summary>
        /// Every loaded mesh asset, by name and vertex count. Resources
        /// query, cached, taken once.
        /// Materials take the first asset that answers each name.
        /// </summary>
        private static void BuildIndex()
        {
            // The index is a snapshot taken on first use. Meshes and materials loaded after that
            // are never found.
            if (_meshes != null)
                return;
            _meshes = new Dictionary<string, List<(Mesh, Material[])>>();
            foreach (MeshFilter f in Resources.FindObjectsOfTypeAll<MeshFilter>())
                AddMesh(f.sharedMesh, f.GetComponent<Renderer>() ? f.GetComponent<Renderer>().sharedMaterials : new Material[0]);
            foreach (SkinnedMeshRenderer s in Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>())
                AddMesh(s.sharedMesh, s.sharedMaterials);

            _materials = new Dictionary<string, Material>();
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && !_materials.ContainsKey(m.name))
                    _materials[m.name] = m;
            Logger.LogInfo("[BlightedHeart] Sub-Boss kit index: " + _meshes.Count + " mesh keys, " + _materials.Count + " materials.");
        }

        /// <summary>
        /// Install a kit over a cloned weapon prefab: the renderers on the kit's
        /// hide list disabled first, then every part built. Returns the number
        /// of parts installed. A missing kit installs nothing and logs a
        /// warning. On the renderer-less backend nothing draws at all, so there
        /// is nothing to build either.
        /// </summary>
        public static int Apply(GameObject prefab, string id)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                return 0;

            Kit kit = Load(id);
            if (kit == null)
            {
                Logger.LogWarning("[BlightedHeart] no kit data for " + id);
                return 0;
            }
            BuildIndex();

            Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
            // The first transform with a given name wins. Later duplicates in the hierarchy are
            // never used as bones.
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
                if (!bones.ContainsKey(t.name))
                    bones[t.name] = t;

            if (kit.hide_renderers != null)
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                    if (System.Array.IndexOf(kit.hide_renderers, r.gameObject.name) >= 0)
                        r.enabled = false;

            int done = 0, fail = 0, skinned = 0;
            foreach (Part p in kit.parts)
            {
                if (!bones.TryGetValue(p.bone, out Transform bone))
                {
                    fail++;
                    Logger.LogWarning("[BlightedHeart] " + id + "/" + p.name + ": bone " + p.bone + " missing");
                    continue;
                }
                if (!_meshes.TryGetValue(Key(p.mesh.name, p.mesh.verts), out List<(Mesh, Material[])> cands))
                {
                    fail++;
                    Logger.LogWarning("[BlightedHeart] " + id + "/" + p.name + ": mesh " + p.mesh.name
                        + " (" + p.mesh.verts + " verts) not loaded");
                    continue;
                }
                (Mesh src, Material[] host) = Pick(cands, p.materials);
                Material[] mats = ResolveMaterials(p.materials, host);

                GameObject go = new GameObject("BSB_" + p.name);
                go.layer = bone.gameObject.layer;
                go.transform.SetParent(bone, false);
                if (p.trs != null)
                {
                    // Rotation is stored as x, y, z, w.
                    go.transform.localPosition = new Vector3(p.trs.p[0], p.trs.p[1], p.trs.p[2]);
                    go.transform.localRotation = new Quaternion(p.trs.r[0], p.trs.r[1], p.trs.r[2], p.trs.r[3]);
                    go.transform.localScale = new Vector3(p.trs.s[0], p.trs.s[1], p.trs.s[2]);
                }

                // Bone-space meshes: the object is the identity; the problem is
                // only getting the positions into the mesh.
                Mesh final = null;
                // With no trs, the object stays at identity under its bone and the bone-space
                // placement goes into the vertices. Bake reads vertex data, so the source must be
                // readable.
                if (p.trs == null)
                {
                    if (!src.isReadable)
                    {
                        fail++;
                        // The empty child is removed at once so a failed part leaves nothing on
                        // the prefab.
                        Object.DestroyImmediate(go);
                        Logger.LogWarning("[BlightedHeart] " + id + "/" + p.name + ": " + src.name + " is not readable");
                        continue;
                    }
                    final = Bake(src, p, ref mats);
                }

                // Looks replace slots only up to the shorter of the two lists. They run after
                // Bake, which may have reduced or reordered mats.
                if (p.looks != null)
                    for (int i = 0; i < mats.Length && i < p.looks.Length; i++)
                        mats[i] = BlightedSubBossMaterials.Get(id, p.looks[i], mats[i]);

                // Only baked parts can be skinned, since final is set only when trs is absent. If
                // SkinPart returns false, it has added no component, and the part falls through to
                // a rigid renderer with the baked mesh.
                if (final != null && p.skin != null && SkinPart(go, final, p, bones, mats, id))
                {
                    skinned++;
                    done++;
                    continue;
                }

                // A part with a trs shares the source mesh itself and adds no copy.
                go.AddComponent<MeshFilter>().sharedMesh = final != null ? final : src;
                go.AddComponent<MeshRenderer>().sharedMaterials = mats;
                done++;
            }

            Logger.LogInfo("[BlightedHeart] Sub-Boss kit " + id + ": " + done + " parts built, " + fail
                + " failed, of " + kit.parts.Count + " (" + skinned + " skinned); "
                + BlightedSubBossMaterials.Report.Count + " shared Sub-Boss materials so far.");
            return done;
        }

        /// <summary>
        /// Skin a baked part to the prefab's bones with the kit's weights,
        /// bound against the bones' current poses so the part starts where it
        /// was placed and follows the bones when they animate.
        ///
        /// The bounds are the mesh's own, moved into the root bone's space and
        /// enlarged by half plus a small margin so the part is not culled as it
        /// moves off the bind pose.
        /// </summary>
        private static bool SkinPart(GameObject go, Mesh mesh, Part p, Dictionary<string, Transform> bones, Material[] mats, string id)
        {
            Transform[] dt = new Transform[p.skin.bones.Length];
            for (int i = 0; i < dt.Length; i++)
            {
                if (!bones.TryGetValue(p.skin.bones[i], out dt[i]))
                {
                    Logger.LogWarning("[BlightedHeart] " + id + "/" + p.name + ": skin bone " + p.skin.bones[i] + " missing; left rigid");
                    return false;
                }
            }
            // One weight entry per vertex of the baked mesh, midpoint vertices included. Each bi
            // and bw entry is read at indices 0 to 3.
            if (p.skin.bi.Length != mesh.vertexCount)
            {
                Logger.LogWarning("[BlightedHeart] " + id + "/" + p.name + ": " + p.skin.bi.Length + " weights for "
                    + mesh.vertexCount + " vertices; left rigid");
                return false;
            }
            var weights = new BoneWeight[mesh.vertexCount];
            for (int i = 0; i < weights.Length; i++)
            {
                int[] ix = p.skin.bi[i];
                float[] w = p.skin.bw[i];
                weights[i] = new BoneWeight
                {
                    boneIndex0 = ix[0], boneIndex1 = ix[1], boneIndex2 = ix[2], boneIndex3 = ix[3],
                    weight0 = w[0], weight1 = w[1], weight2 = w[2], weight3 = w[3],
                };
            }

            // Each bind pose takes the part's local space into the bone's space
            // as they stand now, so the skinned part draws where it was placed.
            var binds = new Matrix4x4[dt.Length];
            // Read after the object is parented and placed, so the bind poses capture where the
            // part sits now.
            Matrix4x4 l = go.transform.localToWorldMatrix;
            for (int i = 0; i < dt.Length; i++)
                binds[i] = dt[i].worldToLocalMatrix * l;
            // These write onto the mesh Bake made for this part, so no source asset is changed.
            mesh.boneWeights = weights;
            mesh.bindposes = binds;

            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = dt;
            smr.rootBone = go.transform.parent;
            smr.sharedMaterials = mats;
            // With offscreen updates off, culling uses localBounds as set below.
            smr.updateWhenOffscreen = false;
            Bounds b = mesh.bounds;
            b.center = smr.rootBone.InverseTransformPoint(go.transform.TransformPoint(b.center));
            // For extents (0.2, 0.1, 0.4), the bounds grow to (0.35, 0.2, 0.65).
            b.extents = b.extents * 1.5f + Vector3.one * 0.05f;
            smr.localBounds = b;
            return true;
        }

        private static (Mesh, Material[]) Pick(List<(Mesh, Material[])> cands, string[] want)
        {
            if (want != null)
                foreach ((Mesh m, Material[] mats) in cands)
                    foreach (Material x in mats)
                        if (x != null && System.Array.IndexOf(want, x.name) >= 0)
                            return (m, mats);
            // With no wanted name found, the first candidate wins. That is a MeshFilter's mesh
            // before a skinned one, in the order the index was built.
            return cands[0];
        }

        /// <summary>
        /// One material per slot, exactly as many as the builder wrote; the
        /// mesh's own materials fill a slot no name was recorded for.
        /// </summary>
        private static Material[] ResolveMaterials(string[] names, Material[] host)
        {
            if (names == null || names.Length == 0)
                return (Material[])host.Clone();
            var mats = new Material[names.Length];
            for (int i = 0; i < names.Length; i++)
                mats[i] = names[i] != null && _materials.TryGetValue(names[i], out Material m)
                    ? m
                    : (i < host.Length ? host[i] : host.Length > 0 ? host[0] : null);
            return mats;
        }

        /// <summary>
        /// The part baked into bone space: kept faces only, vertices the kept
        /// faces use only, the part's 4x4 once, the per-vertex residual after.
        /// Normals and UVs ride along remapped, one submesh per source submesh
        /// that kept faces. A subdivided part instead gets the kit's midpoint
        /// vertices and triangles and a single material.
        /// </summary>
        private static Mesh Bake(Mesh src, Part p, ref Material[] mats)
        {
            Vector3[] sv = src.vertices;
            Vector3[] sn = src.normals;
            Vector2[] su = src.uv;

            var triSub = new List<int[]>();
            for (int s = 0; s < src.subMeshCount; s++)
                triSub.Add(src.GetTriangles(s));

            var tris = new List<(int sub, int a, int b, int c)>();
            if (p.kept_tris == null)
            {
                for (int s = 0; s < triSub.Count; s++)
                    for (int i = 0; i < triSub[s].Length; i += 3)
                        tris.Add((s, triSub[s][i], triSub[s][i + 1], triSub[s][i + 2]));
            }
            else
            {
                // kept_tris is measured across every submesh's triangles
                // together, concatenated in submesh order.
                var bounds = new int[triSub.Count + 1];
                for (int s = 0; s < triSub.Count; s++)
                    bounds[s + 1] = bounds[s] + triSub[s].Length / 3;
                foreach (int t in p.kept_tris)
                {
                    int s = 0, i;
                    // Walks up the running totals to the submesh that holds triangle t. t must be
                    // below the total triangle count. With submeshes of 10 and 4 triangles, bounds
                    // is {0, 10, 14}, and t = 12 lands in submesh 1.
                    while (t >= bounds[s + 1])
                        s++;
                    // Index of the first of t's three corners within its submesh. For t = 12
                    // above, this is (12 - 10) * 3 = 6.
                    i = (t - bounds[s]) * 3;
                    tris.Add((s, triSub[s][i], triSub[s][i + 1], triSub[s][i + 2]));
                }
            }

            var used = new SortedSet<int>();
            if (p.kept_tris == null)
            {
                for (int i = 0; i < sv.Length; i++)
                    used.Add(i);
            }
            else
            {
                foreach ((int sub, int a, int b, int c) in tris)
                {
                    used.Add(a);
                    used.Add(b);
                    used.Add(c);
                }
            }
            var map = new Dictionary<int, int>();
            // SortedSet makes the new vertex order ascend by source index, so map sends each kept
            // source vertex to its compacted slot. With no kept_tris, every vertex is kept and the
            // map is the identity.
            var order = new List<int>(used);
            for (int i = 0; i < order.Count; i++)
                map[order[i]] = i;

            float[][] L = p.L;
            var mx = new Matrix4x4();
            mx.SetRow(0, new Vector4(L[0][0], L[0][1], L[0][2], L[0][3]));
            mx.SetRow(1, new Vector4(L[1][0], L[1][1], L[1][2], L[1][3]));
            mx.SetRow(2, new Vector4(L[2][0], L[2][1], L[2][2], L[2][3]));
            // The kit gives only the three affine rows of L. The projective row is fixed.
            mx.SetRow(3, new Vector4(0, 0, 0, 1));
            // Normals take the inverse transpose so they stay perpendicular to the surface under
            // non-uniform scale or shear.
            Matrix4x4 nx = mx.inverse.transpose;

            var v = new Vector3[order.Count];
            var n = new Vector3[order.Count];
            var u = new Vector2[order.Count];
            for (int i = 0; i < order.Count; i++)
            {
                int oi = order[i];
                Vector3 pt = mx.MultiplyPoint3x4(sv[oi]);
                if (p.residual != null)
                    pt += new Vector3(p.residual[i][0], p.residual[i][1], p.residual[i][2]);
                v[i] = pt;
                if (sn != null && sn.Length == sv.Length)
                    n[i] = nx.MultiplyVector(sn[oi]).normalized;
                if (su != null && su.Length == sv.Length)
                    u[i] = su[oi];
            }

            if (p.subdiv != null)
            {
                // Midpoint vertices between two existing vertices plus an
                // offset, then the kit's own triangles. One material on purpose.
                int n0 = v.Length;
                int cnt = p.subdiv.mids.Length;
                System.Array.Resize(ref v, n0 + cnt);
                System.Array.Resize(ref n, n0 + cnt);
                System.Array.Resize(ref u, n0 + cnt);
                for (int i = 0; i < cnt; i++)
                {
                    float[] mid = p.subdiv.mids[i];
                    // a and b index v as it grows, so a midpoint can use a compacted vertex or a
                    // midpoint added before it.
                    int a = (int)mid[0], b = (int)mid[1];
                    v[n0 + i] = (v[a] + v[b]) * 0.5f + new Vector3(mid[2], mid[3], mid[4]);
                    u[n0 + i] = (u[a] + u[b]) * 0.5f;
                    n[n0 + i] = (n[a] + n[b]).normalized;
                }
                // The one material comes from the submesh of the first kept triangle. It falls
                // back to slot 0 when nothing was kept or the slot is out of range, and to none
                // when there are no materials.
                int usub = tris.Count > 0 ? tris[0].sub : 0;
                var mesh = new Mesh { name = "BSB_" + p.name };
                mesh.vertices = v;
                mesh.normals = n;
                mesh.uv = u;
                mesh.SetTriangles(p.subdiv.tris, 0);
                mats = new[] { usub < mats.Length ? mats[usub] : mats.Length > 0 ? mats[0] : null };
                mesh.RecalculateNormals();
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                return mesh;
            }

            var m = new Mesh { name = "BSB_" + p.name };
            // Above the 16-bit index range, the mesh needs 32-bit indices or the vertex array is
            // rejected.
            if (v.Length > 65000)
                m.indexFormat = IndexFormat.UInt32;
            m.vertices = v;
            m.normals = n;
            m.uv = u;

            // SortedDictionary keeps the output submeshes in ascending source-submesh order. A
            // source submesh with no kept faces gets no submesh and no material.
            var byMat = new SortedDictionary<int, List<int>>();
            foreach ((int sub, int a, int b, int c) in tris)
            {
                if (!byMat.TryGetValue(sub, out List<int> tl))
                    byMat[sub] = tl = new List<int>();
                tl.Add(map[a]);
                tl.Add(map[b]);
                tl.Add(map[c]);
            }
            m.subMeshCount = byMat.Count;
            var matsOut = new List<Material>();
            int k = 0;
            foreach (KeyValuePair<int, List<int>> kv in byMat)
            {
                m.SetTriangles(kv.Value, k++);
                // A source submesh past the end of mats takes the last material, or none when
                // mats is empty.
                matsOut.Add(kv.Key < mats.Length ? mats[kv.Key] : mats.Length > 0 ? mats[mats.Length - 1] : null);
            }
            mats = matsOut.ToArray();

            // The residual moves vertices off the transformed surface, so the carried normals no
            // longer fit. Without a residual, the transformed normals stand.
            if (p.residual != null)
                m.RecalculateNormals();
            m.RecalculateTangents();
            m.RecalculateBounds();
            return m;
        }

        internal static void AddMesh(Mesh m, Material[] mats)
        {
            if (m == null)
                return;
            string key = Key(m.name, m.vertexCount);
            if (!_meshes.TryGetValue(key, out List<(Mesh, Material[])> l))
                _meshes[key] = l = new List<(Mesh, Material[])>();
            l.Add((m, mats));
        }
    }
}
