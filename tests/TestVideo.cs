/*
 * Builds throwaway video fixtures in a fresh temp folder: a Player_Data directory and, beside it,
 * videos/clip with tar archives of encoded frames, a seek.dat index into them and an optional
 * zipped WAV. Make encodes each image with Solid and Encode, then packs the images with WriteTar,
 * whose returned data offsets become the position arrays of seek.dat. Seek reads those four arrays
 * back so tests can rewrite the index. Tests share FrameColour to recompute a frame's expected
 * pixel from its number.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

/// <summary>
/// Makes a player data folder with a video beside it: videos/NAME/ with seek.dat, rgb005000.tar
/// (one solid-colour 640x480 JPEG a frame), dep005000.tar (one 640x480 RGBA PNG for two frames)
/// and, optionally, audio.unity3d holding a silent WAV of the given length.
/// </summary>
public static class TestVideo
{
    /// <summary>
    /// Each channel is reduced modulo so it stays a valid byte, and blue stays within 60..255.
    /// Frame 3 gives R 60, G 255 − 60 = 195 and B 60 + 45 = 105.
    /// </summary>
    public static Color FrameColour(int frame) { return Color.FromArgb(20 * frame % 256, 255 - 20 * frame % 256, 60 + 15 * frame % 196); }

    public static string Make(int frames, float audioSeconds = 1f, Func<int, Bitmap> depthImage = null)
    {
        // A new Guid per call means no two fixtures share files.
        string root = Path.Combine(Path.GetTempPath(), "player-test-" + Guid.NewGuid().ToString("N"));
        string data = Path.Combine(root, "Player_Data");
        string video = Path.Combine(root, "videos", "clip");
        Directory.CreateDirectory(data);
        Directory.CreateDirectory(video);

        List<byte[]> colour = new List<byte[]>(), depth = new List<byte[]>();
        for (int i = 1; i <= frames; i++) colour.Add(Encode(Solid(FrameColour(i)), ImageFormat.Jpeg));
        // There are (frames + 1) / 2 depth images, one per pair of frames rounded up: 12 frames
        // give 6 and 5 give 3. depthImage receives the 1-based image number, and the default image
        // is opaque black.
        for (int i = 1; i <= (frames + 1) / 2; i++) depth.Add(Encode(depthImage != null ? depthImage(i) : Solid(Color.FromArgb(255, 0, 0, 0)), ImageFormat.Png));

        // The offsets point at each entry's data, past its header, and are written into seek.dat.
        long[] colourPositions = WriteTar(Path.Combine(video, "rgb005000.tar"), "rgbframe", ".jpg", colour);
        long[] depthPositions = WriteTar(Path.Combine(video, "dep005000.tar"), "depframe", ".raw.png", depth);
        // seek.dat holds four BinaryFormatter long arrays in this order: colour offsets, colour
        // lengths, depth offsets, depth lengths. Seek relies on the same order.
        using (FileStream seek = File.Create(Path.Combine(video, "seek.dat")))
        {
            BinaryFormatter f = new BinaryFormatter();
            f.Serialize(seek, colourPositions);
            f.Serialize(seek, colour.ConvertAll(b => (long)b.Length).ToArray());
            f.Serialize(seek, depthPositions);
            f.Serialize(seek, depth.ConvertAll(b => (long)b.Length).ToArray());
        }
        // An audioSeconds of zero or less writes no audio bundle.
        if (audioSeconds > 0) WriteAudioBundle(Path.Combine(video, "audio.unity3d"), audioSeconds);
        return data;
    }

    /// <summary>The four arrays of a video's seek.dat (the folder with its trailing slash).</summary>
    public static long[][] Seek(string video)
    {
        // The count is fixed at four to match what Make writes; each Deserialize reads the next
        // array from the stream position.
        long[][] seek = new long[4][];
        using (FileStream f = File.OpenRead(video + "seek.dat"))
            for (int i = 0; i < 4; i++) seek[i] = (long[])new BinaryFormatter().Deserialize(f);
        return seek;
    }

    public static Bitmap Solid(Color c)
    {
        Bitmap b = new Bitmap(640, 480, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(b)) g.Clear(c);
        return b;
    }

    public static byte[] Encode(Bitmap b, ImageFormat format)
    {
        // The bitmap is disposed once saved, so each caller must pass a bitmap it no longer needs.
        using (b)
        using (MemoryStream m = new MemoryStream())
        {
            b.Save(m, format);
            return m.ToArray();
        }
    }

    /// <summary>Writes a ustar archive and returns each entry's data offset (after its 512-byte header).</summary>
    static long[] WriteTar(string path, string prefix, string suffix, List<byte[]> files)
    {
        long[] positions = new long[files.Count];
        using (FileStream tar = File.Create(path))
        {
            for (int i = 0; i < files.Count; i++)
            {
                byte[] header = new byte[512];
                // The name field is at offset 0 and numbered from 1, for example
                // rgbframe000001.jpg.
                Put(header, 0, prefix + (i + 1).ToString("000000") + suffix);
                Put(header, 100, "0000644");
                Put(header, 108, "0000000");
                Put(header, 116, "0000000");
                // The size is written as 11 octal digits, so a 1000-byte entry gives 00000001750.
                Put(header, 124, Convert.ToString(files[i].Length, 8).PadLeft(11, '0'));
                Put(header, 136, "00000000000");
                // Type flag '0' marks a regular file.
                header[156] = (byte)'0';
                Put(header, 257, "ustar");
                Put(header, 263, "00");
                // The checksum field counts as eight spaces while the header bytes are summed; the
                // sum is then written over it as six octal digits, and the trailing spaces are
                // kept.
                for (int k = 148; k < 156; k++) header[k] = (byte)' ';
                int sum = 0;
                foreach (byte b in header) sum += b;
                Put(header, 148, Convert.ToString(sum, 8).PadLeft(6, '0'));
                header[155] = (byte)' ';
                tar.Write(header, 0, 512);
                // This is the data offset just after the 512-byte header that is returned for
                // seek.dat.
                positions[i] = tar.Position;
                tar.Write(files[i], 0, files[i].Length);
                // Pads data to a multiple of 512. A 1000-byte entry gets (512 − 488) % 512 = 24
                // zero bytes, and the outer % 512 gives 0 rather than a whole block for an exact
                // multiple.
                tar.Write(new byte[(512 - files[i].Length % 512) % 512], 0, (512 - files[i].Length % 512) % 512);
            }
            // Two zero blocks of 512 bytes end the archive.
            tar.Write(new byte[1024], 0, 1024);
        }
        return positions;
    }

    static void Put(byte[] header, int at, string text) { Encoding.ASCII.GetBytes(text, 0, text.Length, header, at); }

    public static void WriteAudioBundle(string path, float seconds)
    {
        const int rate = 8000;
        // The sample count is truncated, so 1.5 s gives 12000 samples.
        int samples = (int)(seconds * rate);
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (BinaryWriter w = new BinaryWriter(zip.CreateEntry("audio.wav").Open()))
        {
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size is the data bytes plus 36: "WAVE", the 24-byte fmt chunk and the
            // 8-byte data header.
            w.Write(36 + samples * 2);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            // PCM format 1, one channel, 8000 Hz, 16000 bytes a second, 2-byte frames, 16 bits.
            w.Write((short)1);
            w.Write((short)1);
            w.Write(rate);
            w.Write(rate * 2);
            w.Write((short)2);
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(samples * 2);
            // Zero samples are silence in 16-bit PCM.
            w.Write(new byte[samples * 2]);
        }
    }
}
