// Stand-in for the UnityEngine engine (not the real engine): asset bundles, text assets, audio
// clips and sources, and Resources. No sound is output.
//
// An asset bundle here is a zip archive whose entries are its assets: an asset's name is the
// entry's name less its last extension, a ".wav" entry is an AudioClip, any other a TextAsset, and
// the first entry is the bundle's mainAsset.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public byte[] bytes { get; internal set; }
    }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        /// <summary>Reads a PCM WAV file's header; the clip's length is its data size over its byte rate.</summary>
        internal static AudioClip FromWav(string name, byte[] wav)
        {
            using (BinaryReader r = new BinaryReader(new MemoryStream(wav)))
            {
                if (new string(r.ReadChars(4)) != "RIFF") return null;
                r.ReadInt32();
                if (new string(r.ReadChars(4)) != "WAVE") return null;
                int byteRate = 0;
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    string id = new string(r.ReadChars(4));
                    int size = r.ReadInt32();
                    if (id == "fmt ")
                    {
                        r.ReadBytes(8);
                        byteRate = r.ReadInt32();
                        r.ReadBytes(size - 12);
                    }
                    else if (id == "data")
                    {
                        return byteRate > 0 ? new AudioClip { name = name, length = (float)size / byteRate } : null;
                    }
                    else r.ReadBytes(size);
                }
            }
            return null;
        }
    }

    /// <summary>Time advances with game time while playing and stops at the clip's end.</summary>
    public sealed class AudioSource : Behaviour
    {
        float position;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool mute { get; set; }
        public bool isPlaying { get; private set; }
        public float time
        {
            get { return position; }
            set { position = clip ? Mathf.Clamp(value, 0f, clip.length) : 0f; }
        }

        public void Play() { isPlaying = clip; }
        public void Stop() { isPlaying = false; position = 0f; }

        internal void Advance(float deltaTime)
        {
            if (!isPlaying) return;
            position += deltaTime;
            if (position >= clip.length) Stop();
        }
    }

    public class AssetBundle : Object
    {
        readonly List<Object> assets = new List<Object>();

        public Object mainAsset { get { return assets.Count > 0 ? assets[0] : null; } }

        public static AssetBundle LoadFromFile(string path)
        {
            AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path) };
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(path))
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        byte[] bytes = new byte[entry.Length];
                        using (Stream s = entry.Open())
                            for (int read = 0; read < bytes.Length;) read += s.Read(bytes, read, bytes.Length - read);
                        string assetName = Path.GetFileNameWithoutExtension(entry.Name);
                        Object asset = Path.GetExtension(entry.Name).ToLowerInvariant() == ".wav" ? (Object)AudioClip.FromWav(assetName, bytes) : new TextAsset { name = assetName, bytes = bytes };
                        if (asset) bundle.assets.Add(asset);
                    }
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            return bundle;
        }

        public Object LoadAsset(string assetName, Type type)
        {
            foreach (Object a in assets)
                if (a.name == assetName && type.IsInstanceOfType(a)) return a;
            return null;
        }

        public void Unload(bool unloadAllLoadedObjects) { assets.Clear(); }
    }

    /// <summary>Loads assets from the Resources folder under Application.dataPath: a texture from PATH.png or PATH.jpg, a text asset from PATH.bytes.</summary>
    public static class Resources
    {
        public static Object Load(string path, Type type)
        {
            string file = Path.Combine(Path.Combine(Application.dataPath, "Resources"), path);
            if (typeof(Texture2D).IsAssignableFrom(type))
                foreach (string ext in new[] { ".png", ".jpg" })
                    if (File.Exists(file + ext))
                    {
                        Texture2D texture = new Texture2D(2, 2) { name = Path.GetFileName(path) };
                        return texture.LoadImage(File.ReadAllBytes(file + ext)) ? texture : null;
                    }
            if (type.IsAssignableFrom(typeof(TextAsset)) && File.Exists(file + ".bytes"))
                return new TextAsset { name = Path.GetFileName(path), bytes = File.ReadAllBytes(file + ".bytes") };
            return null;
        }

        public static void UnloadAsset(Object assetToUnload) { }
    }

    public sealed class WWW { }
}
