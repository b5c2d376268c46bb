// Stand-in for Unity's meshes and what draws them (UnityEngine, UnityEngine.Rendering, Unity.Collections): a Mesh
// keeps what it is given and gives it back, and works out its normals and bounds from its triangles; materials,
// shaders, textures and renderers only hold their values; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles, Quads, Lines, LineStrip, Points }

    public sealed class Mesh : Object
    {
        Vector3[] v = new Vector3[0], n = new Vector3[0];
        Vector2[] u = new Vector2[0];
        Vector4[] t = new Vector4[0];
        List<int[]> subs = new List<int[]> { new int[0] };
        public IndexFormat indexFormat = IndexFormat.UInt16;
        public bool isReadable = true;
        public Bounds bounds;

        public void MarkDynamic() { }

        public Vector3[] vertices { get => (Vector3[])v.Clone(); set { v = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])n.Clone(); set => n = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])u.Clone(); set => u = (Vector2[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])t.Clone(); set => t = (Vector4[])value.Clone(); }
        public int vertexCount => v.Length;

        public int[] triangles
        {
            get => subs.SelectMany(s => s).ToArray();
            set { subs = new List<int[]> { (int[])value.Clone() }; }
        }

        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                while (subs.Count < value) subs.Add(new int[0]);
                if (subs.Count > value) subs.RemoveRange(value, subs.Count - value);
            }
        }

        public void Clear()
        {
            v = new Vector3[0]; n = new Vector3[0]; u = new Vector2[0]; t = new Vector4[0];
            subs = new List<int[]> { new int[0] };
        }

        public void SetVertices(List<Vector3> list) { v = list.ToArray(); RecalculateBounds(); }
        public void SetVertices(Vector3[] a, int start, int length) { v = a.Skip(start).Take(length).ToArray(); RecalculateBounds(); }
        public void SetNormals(List<Vector3> list) => n = list.ToArray();
        public void SetNormals(Vector3[] a, int start, int length) => n = a.Skip(start).Take(length).ToArray();
        public void SetUVs(int channel, List<Vector2> list) => u = list.ToArray();
        public void SetUVs(int channel, Vector2[] a, int start, int length) => u = a.Skip(start).Take(length).ToArray();
        public void SetTangents(List<Vector4> list) => t = list.ToArray();
        public void SetTangents(Vector4[] a, int start, int length) => t = a.Skip(start).Take(length).ToArray();

        public void SetTriangles(int[] tris, int sub) => Sub(sub, tris);
        public void SetTriangles(List<int> tris, int sub) => Sub(sub, tris.ToArray());
        public void SetTriangles(List<int> tris, int sub, bool calculateBounds) => Sub(sub, tris.ToArray());

        void Sub(int sub, int[] tris)
        {
            if (tris.Any(i => i < 0 || i >= v.Length)) throw new ArgumentException("a triangle names a vertex the mesh does not have");
            subMeshCount = Math.Max(subMeshCount, sub + 1);
            subs[sub] = tris;
        }

        public int[] GetTriangles(int sub) => (int[])subs[sub].Clone();
        public uint GetIndexCount(int sub) => (uint)subs[sub].Length;
        public MeshTopology GetTopology(int sub) => MeshTopology.Triangles;

        public void RecalculateBounds()
        {
            if (v.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = v[0], hi = v[0];
            foreach (Vector3 p in v) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // Each vertex takes the sum of the faces it is a corner of, each face weighed by its area.
        public void RecalculateNormals()
        {
            var sum = new Vector3[v.Length];
            foreach (int[] s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(v[s[i + 1]] - v[s[i]], v[s[i + 2]] - v[s[i]]);
                    for (int k = 0; k < 3; k++) sum[s[i + k]] += f;
                }
            n = sum.Select(f => f.normalized).ToArray();
        }

        // A tangent square to each normal, as no texture direction is worked out here.
        public void RecalculateTangents()
        {
            if (n.Length != v.Length) RecalculateNormals();
            t = n.Select(x =>
            {
                Vector3 a = Vector3.Cross(x, Math.Abs(x.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                return new Vector4(a.x, a.y, a.z, 1f);
            }).ToArray();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        public bool receiveShadows;
        public ShadowCastingMode shadowCastingMode;
        readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        Material[] materials = new Material[0];

        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set => materials = new[] { value };
        }

        public void GetPropertyBlock(MaterialPropertyBlock into, int index)
        {
            into.Clear();
            if (blocks.TryGetValue(index, out MaterialPropertyBlock b)) into.CopyFrom(b);
        }

        public void SetPropertyBlock(MaterialPropertyBlock from, int index)
        {
            var b = new MaterialPropertyBlock();
            b.CopyFrom(from);
            blocks[index] = b;
        }

        // The renderer's own block lies apart from its materials' blocks, so null clears none of those; nothing reads it.
        public void SetPropertyBlock(MaterialPropertyBlock from) { }
    }

    public class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public bool isSupported = true;

        public static Shader Find(string name) => new Shader { name = name };

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly Dictionary<int, Vector2> scales = new Dictionary<int, Vector2>(), offsets = new Dictionary<int, Vector2>();
        public Shader shader;
        public int renderQueue = 2000;

        public Material(Shader shader)
        {
            this.shader = shader;
            foreach (string p in new[] { "_Color", "_MainTex" }) values[Shader.PropertyToID(p)] = null;
            values[Shader.PropertyToID("_Color")] = Color.white;
        }

        public bool HasProperty(string p) => values.ContainsKey(Shader.PropertyToID(p));
        public bool HasProperty(int id) => values.ContainsKey(id);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color GetColor(string p) => GetColor(Shader.PropertyToID(p));
        public Color GetColor(int id) => values.TryGetValue(id, out object o) && o is Color c ? c : Color.white;
        public void SetColor(string p, Color c) => values[Shader.PropertyToID(p)] = c;
        public void SetFloat(string p, float f) => values[Shader.PropertyToID(p)] = f;
        public Texture GetTexture(string p) => GetTexture(Shader.PropertyToID(p));
        public Texture GetTexture(int id) => values.TryGetValue(id, out object o) ? o as Texture : null;
        public void SetTexture(string p, Texture t) => values[Shader.PropertyToID(p)] = t;
        public Vector2 GetTextureScale(int id) => scales.TryGetValue(id, out Vector2 s) ? s : new Vector2(1, 1);
        public Vector2 GetTextureOffset(int id) => offsets.TryGetValue(id, out Vector2 o) ? o : Vector2.zero;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, Color> colours = new Dictionary<int, Color>();
        public void Clear() => colours.Clear();
        public bool isEmpty => colours.Count == 0;
        public void SetColor(int id, Color c) => colours[id] = c;
        public Color GetColor(int id) => colours.TryGetValue(id, out Color c) ? c : Color.white;
        internal void CopyFrom(MaterialPropertyBlock b) { foreach (var kv in b.colours) colours[kv.Key] = kv.Value; }
    }

    public enum TextureFormat { RGB24, RGBA32, ARGB32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode, wrapModeU, wrapModeV;
        public FilterMode filterMode;
        public int anisoLevel;
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        public bool isReadable = true;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixels(Color[] px) => pixels = (Color[])px.Clone();
        public void SetPixels32(Color32[] px) => pixels = px.Select(c => (Color)c).ToArray();

        // The second argument drops the copy the processor holds, as Unity does.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
            Drawn = (Color[])pixels.Clone();
        }

        // What the graphics card holds after Apply.
        internal Color[] Drawn;
    }

    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear }

    public sealed class RenderTexture : Texture
    {
        internal Color32[] held;
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat f, RenderTextureReadWrite rw) =>
            new RenderTexture { width = w, height = h, held = new Color32[w * h] };
        public static void ReleaseTemporary(RenderTexture t) { }
    }

    public static class Graphics
    {
        // Copies a texture's drawn pixels into a render texture of another size, nearest pixel.
        public static void Blit(Texture from, RenderTexture to)
        {
            var t = from as Texture2D;
            Color[] px = t?.Drawn;
            for (int y = 0; y < to.height; y++)
                for (int x = 0; x < to.width; x++)
                {
                    Color c = Color.white;
                    if (px != null && px.Length > 0) c = px[(y * t.height / to.height) * t.width + x * t.width / to.width];
                    to.held[y * to.width + x] = c;
                }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }

    public struct AsyncGPUReadbackRequest
    {
        internal Color32[] data;
        public bool hasError => data == null;
        public bool done => true;
        public Unity.Collections.NativeArray<T> GetData<T>(int layer) where T : struct => new Unity.Collections.NativeArray<T>((T[])(object)data);
    }

    // Copies a render texture's pixels and hands them back on a later frame.
    public static class AsyncGPUReadback
    {
        static readonly List<(int frame, Color32[] data, Action<AsyncGPUReadbackRequest> back)> waiting = new List<(int, Color32[], Action<AsyncGPUReadbackRequest>)>();

        public static void Request(RenderTexture t, int mip, TextureFormat format, Action<AsyncGPUReadbackRequest> back) =>
            waiting.Add((Time.frameCount, (Color32[])t.held.Clone(), back));

        // Called by the frame loop.
        public static void Frame()
        {
            foreach (var w in waiting.ToArray())
            {
                if (w.frame >= Time.frameCount) continue;
                waiting.Remove(w);
                w.back(new AsyncGPUReadbackRequest { data = w.data });
            }
        }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        readonly T[] items;
        public NativeArray(T[] items) { this.items = items; }
        public int Length => items.Length;
        public T[] ToArray() => (T[])items.Clone();
    }
}
