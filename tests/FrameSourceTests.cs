/*
 * xUnit tests for how the player gets frame images from loose files, Resources, asset bundles and
 * tar archives (through the byte jobs and TarExplorer), plus the BZip2 helper, the mesh grids and
 * CopyComponent. Every image is a solid colour from TestVideo.FrameColour, so one sampled pixel
 * tells which colour frame or depth image a texture holds. Colour frame f pairs with depth image
 * (f + 1) / 2, and Play checks that pairing on both oniMaterial and blurMaterial after each step.
 * SharpZipLib's tar classes come in through the zip extern alias.
 */
extern alias zip;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.BZip2;
using UnityEngine;
using Xunit;
using SD = System.Drawing;
using TarEntry = zip::ICSharpCode.SharpZipLib.Tar.TarEntry;
using TarOutputStream = zip::ICSharpCode.SharpZipLib.Tar.TarOutputStream;

public class FrameSourceTests
{
    /// <summary>
    /// Pads the number to six digits: prefix rgbframe, 3 and .jpg give rgbframe000003.jpg.
    /// </summary>
    static string Name(string prefix, int n, string ext) { return prefix + n.ToString("000000") + ext; }
    /// <summary>
    /// Depth image n is drawn in the colour of frame n + 3.
    /// </summary>
    static SD.Color DepthColour(int image) { return TestVideo.FrameColour(image + 3); }
    /// <summary>
    /// Colour frames are JPEG, which is lossy, and depth images are PNG, which is lossless; this is
    /// why colour checks allow a tolerance.
    /// </summary>
    static byte[] Colour(int frame) { return TestVideo.Encode(TestVideo.Solid(TestVideo.FrameColour(frame)), ImageFormat.Jpeg); }
    static byte[] Depth(int image) { return TestVideo.Encode(TestVideo.Solid(DepthColour(image)), ImageFormat.Png); }

    /// <summary>Writes colour frames and their depth images (one for two frames) as FOLDER/NAME.</summary>
    static void Frames(string folder, string colourExt, string depthExt, params int[] frames)
    {
        Directory.CreateDirectory(folder);
        foreach (int f in frames)
        {
            File.WriteAllBytes(Path.Combine(folder, Name("rgbframe", f, colourExt)), Colour(f));
            // Frames 1 and 2 both write depth image 1, and frames 3 and 4 write image 2; the
            // second write replaces the file with identical bytes.
            File.WriteAllBytes(Path.Combine(folder, Name("depframe", (f + 1) / 2, depthExt)), Depth((f + 1) / 2));
        }
    }

    /// <summary>An asset bundle of colour frames or depth images, each a .bytes text asset.</summary>
    static void Bundle(string path, bool depth, params int[] numbers)
    {
        // The bundle is a zip archive whose entries are named like rgbframe000001.bytes for colour
        // and depframe000001.raw.bytes for depth.
        using (ZipArchive bundle = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (int n in numbers)
            {
                byte[] b = depth ? Depth(n) : Colour(n);
                using (Stream s = bundle.CreateEntry(depth ? Name("depframe", n, ".raw.bytes") : Name("rgbframe", n, ".bytes")).Open()) s.Write(b, 0, b.Length);
            }
    }

    static void AssertPixel(Texture texture, SD.Color c)
    {
        // Samples one pixel and allows ±6 per channel for JPEG loss.
        UnityEngine.Color p = ((Texture2D)texture).GetPixel(320, 240);
        Assert.InRange(p.r * 255, c.R - 6, c.R + 6);
        Assert.InRange(p.g * 255, c.G - 6, c.G + 6);
        Assert.InRange(p.b * 255, c.B - 6, c.B + 6);
    }

    /// <summary>Runs frames; after each, the materials hold the frame's colour, its depth image and the even-frame flag. Returns the frames shown.</summary>
    static SortedSet<int> Play(Running run, int frames)
    {
        SortedSet<int> shown = new SortedSet<int>();
        for (int i = 0; i < frames; i++)
        {
            // One Fast step is half a frame, so a frame can be seen twice; the set records each
            // frame once.
            run.Fast(1);
            Material m = run.scene.oniMaterial, blur = run.scene.blurMaterial;
            int f = (int)m.GetFloat("_frameIndex");
            shown.Add(f);
            AssertPixel(m.GetTexture("_MainTex"), TestVideo.FrameColour(f));
            AssertPixel(blur.GetTexture("_MainTex"), TestVideo.FrameColour(f));
            AssertPixel(m.GetTexture("_DepthTex"), DepthColour((f + 1) / 2));
            AssertPixel(blur.GetTexture("_DepthTex"), DepthColour((f + 1) / 2));
            // _evenFrame is 1 for even frame numbers and 0 for odd ones.
            Assert.Equal(f % 2 == 0 ? 1f : 0f, m.GetFloat("_evenFrame"));
            Assert.Equal(f % 2 == 0 ? 1f : 0f, blur.GetFloat("_evenFrame"));
        }
        return shown;
    }

    [Fact]
    public void PlaysLooseFramesWithDepthFromFilesOrResources()
    {
        string data = TestVideo.Make(2, 0);
        // Four colour frames and depth images 1 and 2 go into one loose folder.
        Frames(Path.Combine(data, "Frames"), ".jpg", ".raw.png", 1, 2, 3, 4);
        // Twelve half-frame steps pass maxFrames 4 and wrap, so exactly frames 1 to 4 are shown.
        using (Running run = new Running(data, s =>
        {
            s.main.threadedImageLoad = false;
            s.main.maxFrames = 4;
            s.colorPlayer.folderPathInAssets = "Frames";
            // The depth folder has leading and trailing slashes and the colour folder has none;
            // both must resolve to Frames.
            s.depthPlayer.folderPathInAssets = "/Frames/";
        }))
            Assert.Equal(new[] { 1, 2, 3, 4 }, Play(run, 12));

        // Resources/depth receives files for frames 1 and 3, which write depth images 1 and 2.
        Frames(Path.Combine(data, "Resources", "depth"), ".jpg", ".raw.png", 1, 3);
        using (Running run = new Running(data, s =>
        {
            s.main.threadedImageLoad = false;
            s.main.maxFrames = 4;
            s.colorPlayer.folderPathInAssets = "Frames";
            s.depthPlayer.useResourceDepthTextures = true;
        }))
            Assert.Equal(new[] { 1, 2, 3, 4 }, Play(run, 12));
    }

    [Fact]
    public void PlaysFramesFromAssetBundlesSwitchingBundlesAndLoggingMissingOnes()
    {
        string data = TestVideo.Make(2, 0);
        // Frames 1 and 2 are in the first bundle so playback can restart there after it wraps past
        // frame 6002.
        Bundle(data + "/rgb006000.unity3d", false, 1, 2, 5999, 6000);
        Bundle(data + "/rgb012000.unity3d", false, 6001);
        // Depth image 3000 serves frames 5999 and 6000 through (f + 1) / 2; frame 6001 needs image
        // 3001, whose bundle dep006000 does not exist.
        Bundle(data + "/dep003000.unity3d", true, 1, 3000);
        List<string> errors = new List<string>();
        // Collects logged errors so the two expected load failures can be checked.
        Application.LogCallback log = (message, trace, type) => { if (type == LogType.Error) errors.Add(message); };
        Application.logMessageReceived += log;
        try
        {
            using (Running run = new Running(data, s =>
            {
                s.main.threadedImageLoad = false;
                s.main.maxFrames = 6002;
                // Starts near the end of the first colour bundle so one run crosses into the next
                // bundle and then past maxFrames.
                s.main.currentFrameIndex = 5999;
                s.colorPlayer.useAssetBundle = s.depthPlayer.useAssetBundle = true;
                s.depthPlayer.bundleName = "dep003000.unity3d";
            }))
            {
                // Four half-frame steps show frames 5999 and 6000.
                Assert.Equal(new[] { 5999, 6000 }, Play(run, 4));
                run.Fast(2);
                // Frame 6001's colour comes from the second bundle; Play is not used for it
                // because its depth image cannot load.
                Assert.Equal(6001f, run.scene.oniMaterial.GetFloat("_frameIndex"));
                AssertPixel(run.scene.oniMaterial.GetTexture("_MainTex"), TestVideo.FrameColour(6001));
                run.Fast(2);
                Assert.Contains("Failed to load " + data + "/dep006000.unity3d", errors);
                // Frame 6002 is looked for in rgb012000, which does not hold it.
                Assert.Contains("Frame 6002. Couldn't find rgbframe006002 from " + data + "/rgb012000.unity3d", errors);
                // After the end the first bundles load again.
                Assert.Equal(new[] { 1, 2 }, Play(run, 4));
            }
        }
        finally { Application.logMessageReceived -= log; }
    }

    /// <summary>
    /// Starts the job, polls Update every millisecond until it reports done, then asks it to quit
    /// and returns it so its byte fields can be read.
    /// </summary>
    static T Run<T>(T job, string colour, string depth) where T : ThreadedJob
    {
        job.Start(colour, depth);
        while (!job.Update()) Thread.Sleep(1);
        job.BeginQuit();
        return job;
    }

    [Fact]
    public void SlowJobGivesDecodedPixelsOrStoredBytesFromTarsAndLooseFiles()
    {
        // Depth images are drawn with DepthColour so the depth data in the tar match the expected
        // colour.
        string data = TestVideo.Make(4, 0, i => TestVideo.Solid(DepthColour(i)));
        string video = Path.Combine(Path.GetDirectoryName(data), "videos", "clip") + "/", loose = data + "/";
        // Seek gives colour positions, colour sizes, depth positions and depth sizes; as the reads
        // below show, index 2 is colour frame 3 and index 1 is depth image 2.
        long[][] seek = TestVideo.Seek(video);
        Func<string, long, long, byte[]> stored = (tar, position, size) =>
        {
            byte[] b = new byte[size];
            using (FileStream f = File.OpenRead(video + tar)) { f.Position = position; f.Read(b, 0, b.Length); }
            return b;
        };
        // The stored bytes are the encoded files themselves; they are copied to loose files so the
        // tar and loose paths have the same content.
        byte[] colour = stored("rgb005000.tar", seek[0][2], seek[1][2]), depth = stored("dep005000.tar", seek[2][1], seek[3][1]);
        File.WriteAllBytes(loose + "rgbframe000003.jpg", colour);
        File.WriteAllBytes(loose + "depframe000002.raw.png", depth);

        // The fast job's output is the reference for decoded bytes.
        LoadImageBytesJob fast = Run(new LoadImageBytesJob { tarPath = video, colorFilePosition = seek[0], colorFileSize = seek[1], depthFilePosition = seek[2], depthFileSize = seek[3] }, "rgbframe000003.jpg", "depframe000002.raw.png");
        // Loose runs pass full paths under the data folder, and tar runs pass bare entry names.
        Func<bool, bool, bool, bool, LoadImageBytesJobSlow> slow = (tar, decode, twoThreads, depthImage) => Run(new LoadImageBytesJobSlow
        {
            tarPath = video, loadFromTar = tar, decodeJPG = decode, decodePNG = decode, twoThreads = twoThreads, depthImage = depthImage,
            colorFilePosition = seek[0], colorFileSize = seek[1], depthFilePosition = seek[2], depthFileSize = seek[3]
        }, (tar ? "" : loose) + "rgbframe000003.jpg", (tar ? "" : loose) + "depframe000002.raw.png");

        foreach (bool tar in new[] { true, false })
        {
            // With decoding on, the slow job must match the fast job; with it off, it must return
            // the stored JPEG and PNG bytes unchanged.
            LoadImageBytesJobSlow decoded = slow(tar, true, false, false), raw = slow(tar, false, false, false);
            Assert.Equal(fast.colorImageBytes, decoded.colorImageBytes);
            Assert.Equal(fast.depthImageBytes, decoded.depthImageBytes);
            Assert.Equal(colour, raw.colorImageBytes);
            Assert.Equal(depth, raw.depthImageBytes);
        }
        SD.Color c = TestVideo.FrameColour(3), d = DepthColour(2);
        // Decoded pixels are in B, G, R, A order; the PNG depth pixel must be exact and the JPEG
        // colour pixel within 6.
        Assert.Equal(new[] { d.B, d.G, d.R, d.A }, fast.depthImageBytes.Take(4));
        Assert.All(new[] { c.B - fast.colorImageBytes[0], c.G - fast.colorImageBytes[1], c.R - fast.colorImageBytes[2] }, v => Assert.InRange(v, -6, 6));

        // With two threads, depthImage picks which half the job loads, and the other half stays
        // null.
        LoadImageBytesJobSlow depthHalf = slow(true, false, true, true), colourHalf = slow(true, false, true, false);
        Assert.Equal(depth, depthHalf.depthImageBytes);
        Assert.Null(depthHalf.colorImageBytes);
        Assert.Equal(colour, colourHalf.colorImageBytes);
        Assert.Null(colourHalf.depthImageBytes);
    }

    [Fact]
    public void TarExplorerIndexesFileEntriesAndLoadsOneIntoTheMaterial()
    {
        string tar = Path.Combine(Path.GetTempPath(), "player-test-" + Guid.NewGuid().ToString("N") + ".tar");
        // A directory entry and an empty file come before the three JPEG frames, and readImage(2)
        // must still give frame 2's colour.
        using (TarOutputStream t = new TarOutputStream(File.Create(tar), Encoding.ASCII))
        {
            t.PutNextEntry(TarEntry.CreateTarEntry("frames/"));
            t.PutNextEntry(TarEntry.CreateTarEntry("frames/empty"));
            t.CloseEntry();
            for (int i = 1; i <= 3; i++)
            {
                byte[] b = Colour(i);
                TarEntry e = TarEntry.CreateTarEntry("frames/" + i + ".jpg");
                e.Size = b.Length;
                t.PutNextEntry(e);
                t.Write(b, 0, b.Length);
                t.CloseEntry();
            }
        }
        using (Running run = new Running(TestVideo.Make(2, 0)))
        {
            TarExplorer explorer = new TarExplorer { imageTexture = new Texture2D(2, 2) };
            // Builds the entry index that readImage uses.
            explorer.ExtractTarByEntry(tar, "");
            explorer.readImage(2, ref run.scene.blurMaterial, tar, "");
            // The material holds the explorer's own texture object, not a copy.
            Assert.Same(explorer.imageTexture, run.scene.blurMaterial.GetTexture("_MainTex"));
            AssertPixel(explorer.imageTexture, TestVideo.FrameColour(2));
        }
    }

    [Fact]
    public void BZip2RoundTripsAndClosesTheStreamsOnlyWhenItOwnsThem()
    {
        // The text 0,1,...,2999 repeats digits, so the compressed form must be shorter.
        byte[] input = Encoding.ASCII.GetBytes(string.Join(",", Enumerable.Range(0, 3000)));
        foreach (bool owner in new[] { true, false })
        {
            MemoryStream source = new MemoryStream(input), packed = new MemoryStream();
            // With owner true both streams are closed after the call, and a closed MemoryStream
            // reports CanRead false; with owner false both stay open.
            BZip2.Compress(source, packed, owner, 9);
            Assert.Equal(!owner, source.CanRead);
            Assert.Equal(!owner, packed.CanRead);
            MemoryStream compressed = new MemoryStream(packed.ToArray()), output = new MemoryStream();
            BZip2.Decompress(compressed, output, owner);
            Assert.Equal(!owner, compressed.CanRead);
            Assert.Equal(!owner, output.CanRead);
            Assert.Equal(input, output.ToArray());
            Assert.True(packed.ToArray().Length < input.Length);
        }
        // Null streams must throw whatever the ownership flag.
        Assert.ThrowsAny<Exception>(() => BZip2.Compress(null, new MemoryStream(), true, 9));
        Assert.ThrowsAny<Exception>(() => BZip2.Decompress(new MemoryStream(), null, true));
    }

    [Fact]
    public void MeshGridsBuildTheirMeshesOnStart()
    {
        using (Running run = new Running(TestVideo.Make(2, 0)))
        {
            // The old grid gets tiling 2 by 1 before its Start runs on the next step.
            MeshGridOld old = new GameObject("OldGrid").AddComponent<MeshGridOld>();
            old.uTile = 2;
            old.vTile = 1;
            run.Fast(1);

            Mesh mesh = run.scene.main.mainMesh.GetComponent<MeshFilter>().mesh;
            // 27966 = 6 × 79 × 59: each of the 79 × 59 cells has its own six vertices, and the
            // triangles list them in order.
            Assert.Equal(27966, mesh.vertices.Length);
            Assert.Equal(Enumerable.Range(0, 27966), mesh.triangles);
            // Cell (row 1, column 2) starts at vertex 6 * (79 + 2): six copies of its tile-mapped corner at z 0.1 .. 3.1.
            Vector3[] cell = mesh.vertices.Skip(6 * 81).Take(6).ToArray();
            Assert.Equal(new[] { 0.1f, 1.1f, 2.1f, 0.1f, 2.1f, 3.1f }, cell.Select(v => v.z));
            Assert.All(cell, v => { Assert.Equal(2f / (79 * 8), v.x, 5); Assert.Equal(1f / (59 * 8), v.y, 5); });
            // The bounds are set to a cube of 500 units.
            Assert.Equal(Vector3.one * 500, mesh.bounds.size);

            mesh = old.GetComponent<MeshFilter>().mesh;
            // The old grid is a shared lattice of 160 × 120 vertices, and its last vertex is at
            // (159, 119, 1).
            Assert.Equal(160 * 120, mesh.vertices.Length);
            Assert.Equal(new Vector3(159, 119, 1), mesh.vertices[160 * 120 - 1]);
            Assert.Equal(new Vector2(0.5f, 0.25f), mesh.uv[0]);
            Assert.Equal(new Vector2(0.75f, 0.5f), mesh.uv[160 * 120 - 1]);
            // There are 159 × 119 quads of two triangles each; the first quad joins vertices 0 and
            // 1 with 160 and 161 on the next row.
            Assert.Equal(159 * 119 * 6, mesh.triangles.Length);
            Assert.Equal(new[] { 0, 160, 161, 0, 161, 1 }, mesh.triangles.Take(6));
            Assert.Equal(Vector3.one * 500, mesh.bounds.size);
        }
    }

    [Fact]
    public void CopyComponentAddsACopyOfAComponentOfTheSameTypeOnly()
    {
        using (Running run = new Running(TestVideo.Make(2, 0)))
        {
            GameObject go = new GameObject("Copy");
            MeshFilter filter = run.scene.main.mainMesh.GetComponent<MeshFilter>();
            // A copied MeshFilter keeps the same Mesh object.
            Assert.Same(filter.mesh, CopyComponent.AddComponent(go, filter).mesh);
            SteamVR_TrackedObject tracked = run.scene.leftController.GetComponent<SteamVR_TrackedObject>();
            // A non-default index shows that field values are copied onto a new component on the
            // target object.
            tracked.index = (SteamVR_TrackedObject.EIndex)3;
            SteamVR_TrackedObject copy = CopyComponent.AddComponent(go, tracked);
            Assert.Same(go, copy.gameObject);
            Assert.Equal((SteamVR_TrackedObject.EIndex)3, copy.index);
            // Asking for Renderer while passing a MeshRenderer must give null.
            Assert.Null(CopyComponent.AddComponent<Renderer>(go, run.scene.main.mainMesh.GetComponent<MeshRenderer>()));
        }
    }
}
