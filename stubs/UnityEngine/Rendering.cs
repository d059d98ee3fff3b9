// Stand-in for the UnityEngine engine (not the real engine): textures that hold and decode their
// pixels, materials that keep their properties, meshes, renderers, cameras and lights. Nothing is
// drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { On, ShadowsOnly }
}

namespace UnityEngine
{
    public enum TextureFormat { ARGB32 = 5, RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightShadows { None, Soft }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
    }

    /// <summary>Pixels as raw bytes in the texture's format, rows from the bottom up as in the engine.</summary>
    public class Texture2D : Texture
    {
        byte[] data;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipmap) : this(width, height, format, mipmap, false) { }
        /// <summary>
        /// mipmap and linear are ignored in this stub, which keeps a single level of raw bytes;
        /// Unity allocates mip levels when mipmap is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipmap, bool linear)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            data = new byte[width * height * BytesPerPixel(format)];
        }

        public TextureFormat format { get; private set; }

        static int BytesPerPixel(TextureFormat f) { return f == TextureFormat.RGB24 ? 3 : 4; }

        public void LoadRawTextureData(byte[] raw)
        {
            if (raw.Length < data.Length) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            Buffer.BlockCopy(raw, 0, data, 0, data.Length);
        }

        /// <summary>
        /// Does nothing in this stub, because pixels are read straight from the byte array; Unity
        /// uploads pending pixel changes to the GPU here.
        /// </summary>
        public void Apply() { }

        public Color GetPixel(int x, int y)
        {
            x = Wrap(x, width);
            y = Wrap(y, height);
            int i = (y * width + x) * BytesPerPixel(format);
            switch (format)
            {
                case TextureFormat.RGB24: return new Color(data[i] / 255f, data[i + 1] / 255f, data[i + 2] / 255f, 1f);
                case TextureFormat.ARGB32: return new Color(data[i + 1] / 255f, data[i + 2] / 255f, data[i + 3] / 255f, data[i] / 255f);
                default: return new Color(data[i] / 255f, data[i + 1] / 255f, data[i + 2] / 255f, data[i + 3] / 255f);
            }
        }

        int Wrap(int v, int size)
        {
            if (wrapMode == TextureWrapMode.Repeat) return ((v % size) + size) % size;
            return v < 0 ? 0 : v >= size ? size - 1 : v;
        }

        /// <summary>Decodes a PNG or JPEG into the texture, resizing it; the format stays RGB24 or ARGB32 as it was, others become ARGB32.</summary>
        public bool LoadImage(byte[] encoded)
        {
            Bitmap bitmap;
            try { bitmap = new Bitmap(new MemoryStream(encoded)); }
            catch (ArgumentException) { return false; }
            using (bitmap)
            {
                if (format != TextureFormat.RGB24) format = TextureFormat.ARGB32;
                width = bitmap.Width;
                height = bitmap.Height;
                int bpp = BytesPerPixel(format);
                data = new byte[width * height * bpp];
                BitmapData locked = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                byte[] row = new byte[width * 4];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(locked.Scan0 + y * locked.Stride, row, 0, row.Length);
                    int target = (height - 1 - y) * width * bpp;
                    for (int x = 0; x < width; x++)
                    {
                        byte b = row[x * 4], g = row[x * 4 + 1], r = row[x * 4 + 2], a = row[x * 4 + 3];
                        int t = target + x * bpp;
                        if (bpp == 3) { data[t] = r; data[t + 1] = g; data[t + 2] = b; }
                        else { data[t] = a; data[t + 1] = r; data[t + 2] = g; data[t + 3] = b; }
                    }
                }
                bitmap.UnlockBits(locked);
            }
            return true;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader in this stub; Unity's Shader.Find returns null for a name it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
        }

        public Shader shader { get; set; }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        /// <summary>
        /// Here any name that has been passed to a setter counts as a property; in Unity,
        /// HasProperty depends on the properties the shader declares.
        /// </summary>
        public bool HasProperty(string propertyName) { return propertyName != null && properties.ContainsKey(propertyName); }

        T Get<T>(string propertyName)
        {
            object value;
            return propertyName != null && properties.TryGetValue(propertyName, out value) && value is T ? (T)value : default(T);
        }

        public void SetFloat(string propertyName, float value) { properties[propertyName] = value; }
        public float GetFloat(string propertyName) { return Get<float>(propertyName); }
        public void SetInt(string propertyName, int value) { properties[propertyName] = (float)value; }
        public int GetInt(string propertyName) { return (int)Get<float>(propertyName); }
        public void SetColor(string propertyName, Color value) { properties[propertyName] = value; }
        public Color GetColor(string propertyName) { return HasProperty(propertyName) ? Get<Color>(propertyName) : Color.white; }
        public void SetTexture(string propertyName, Texture value) { properties[propertyName] = value; }
        public Texture GetTexture(string propertyName) { return Get<Texture>(propertyName); }
        public void SetFloatArray(string propertyName, float[] values) { properties[propertyName] = (float[])values.Clone(); }
        public float[] GetFloatArray(string propertyName) { return Get<float[]>(propertyName); }
    }

    public class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0];
        int[] triangleArray = new int[0];

        public Vector3[] vertices { get { return (Vector3[])vertexArray.Clone(); } set { vertexArray = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Bounds bounds { get; set; }

        /// <summary>Indices beyond the vertices are refused with an error, as the engine does.</summary>
        public int[] triangles
        {
            get { return (int[])triangleArray.Clone(); }
            set
            {
                foreach (int i in value)
                    if (i < 0 || i >= vertexArray.Length)
                    {
                        Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                        return;
                    }
                triangleArray = (int[])value.Clone();
            }
        }

        /// <summary>
        /// Empty in this stub; Unity computes normals from the triangles.
        /// </summary>
        public void RecalculateNormals() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
    }

    public class Renderer : Component
    {
        Material shared;
        bool instanced;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get { return shared; } set { shared = value; instanced = false; } }

        /// <summary>The renderer's own copy of its material, made when it holds a shared one (also one assigned here), as the engine does.</summary>
        public Material material
        {
            get
            {
                if (!instanced && shared != null) shared = new Material(shared);
                instanced = true;
                return shared;
            }
            set { sharedMaterial = value; }
        }

        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool motionVectors { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Fixed and read-only in this stub; Unity's fieldOfView can be set, and 60 is only its
        /// default.
        /// </summary>
        public float fieldOfView { get; } = 60f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public float stereoSeparation { get; } = 0.022f;

        /// <summary>Camera space looks down -z, as in the engine.</summary>
        public Matrix4x4 cameraToWorldMatrix
        {
            get { return Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1, 1, -1)); }
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = (float)Screen.width / Screen.height;
            Vector3 local = new Vector3((2f * position.x / Screen.width - 1f) * tan * aspect, (2f * position.y / Screen.height - 1f) * tan, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightShadows shadows { get; set; }
    }
}
