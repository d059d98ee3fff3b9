/*
 * Checks the example player's start-up and playback, driving it either in-process through
 * Running's host and its text commands or as a separate mono process fed standard input. Each test
 * builds its data with TestVideo, runs commands, and reads numbers back out of the printed screen
 * with Numbers. The assertions therefore depend on the exact wording of the program's print.
 * FrameColour from TestVideo recomputes the colour a frame should show on screen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using Xunit;

public class StartTests
{
    /// <summary>
    /// Reads the first match of pattern in print and returns its capture groups as integers, in
    /// order; a failed match fails the test and shows the whole print. For example, "frame 7 shown
    /// 7" with @"frame (\d+) shown (\d+)" gives {7, 7}. This differs from Running.Frame, which
    /// reads the last match.
    /// </summary>
    static int[] Numbers(string print, string pattern)
    {
        Match m = Regex.Match(print, pattern);
        Assert.True(m.Success, print);
        int[] n = new int[m.Groups.Count - 1];
        for (int i = 0; i < n.Length; i++) n[i] = int.Parse(m.Groups[i + 1].Value);
        return n;
    }

    [Fact]
    public void PlaysTheVideoFromItsTarsAndLoopsAfterTheLastFrame()
    {
        // Twelve frames, so maxFrames is 12 and the playhead stays within 1..12.
        using (Running run = new Running(TestVideo.Make(12)))
        {
            string first = run.host.Run("frames 1");
            Assert.Contains("label Announcement: Use mouse buttons and arrow keys\\nto move camera. Press F1 for help.", first);
            Assert.Equal(12, run.scene.main.maxFrames);
            Assert.Contains("playing", first);

            // 1/6 s of frames at 30 per second moves the playhead five frames.
            int before = Numbers(run.host.Run("frames 1"), @"frame (\d+)")[0];
            int after = Numbers(run.host.Run("frames 10"), @"frame (\d+)")[0];
            Assert.Equal(before + 5, after);

            // The frame on screen follows the playhead and carries that frame's pixels, channels as
            // the loader hands them to the RGB24 texture (System.Drawing's blue-first byte order).
            bool wrapped = false;
            int last = after, matched = 0;
            for (int i = 0; i < 30; i++)
            {
                string print = run.host.Run("frames 4");
                int[] n = Numbers(print, @"frame (\d+) shown (\d+) pixel (\d+),(\d+),(\d+)");
                // A drop in the playhead between readings is taken as the loop back to the start.
                if (n[0] < last) wrapped = true;
                last = n[0];
                Assert.InRange(n[0], 1, 12);
                // Only readings where the shown frame equals the playhead are checked against that
                // frame's colour, and the ±6 range allows for JPEG error.
                if (n[1] == n[0])
                {
                    System.Drawing.Color c = TestVideo.FrameColour(n[1]);
                    Assert.InRange(n[2], c.B - 6, c.B + 6);
                    Assert.InRange(n[3], c.G - 6, c.G + 6);
                    Assert.InRange(n[4], c.R - 6, c.R + 6);
                    matched++;
                }
            }
            Assert.True(wrapped, "playback did not start again at frame 1");
            // At least 11 of the 30 readings must show the playhead's own frame.
            Assert.True(matched > 10, "the frame on screen did not follow the playhead");

            // The start announcement lasts 7 s, then hides.
            run.Fast(420);
            Assert.Contains("label Announcement hidden", run.host.Screen());
        }
    }

    [Fact]
    public void AnnouncesAMissingVideosFolderOrAnIncompleteVideoAndKeepsRunning()
    {
        // This is a fresh, empty data folder with nothing beside it.
        string data = Path.Combine(Path.GetTempPath(), "player-test-" + Guid.NewGuid().ToString("N"), "Player_Data");
        Directory.CreateDirectory(data);
        string output = Running.Process(data, "frames 2\nframes 2\n");
        // The announcement names the data folder's parent, and the process goes on to print for
        // both frames commands.
        Assert.Contains("label Announcement: 'Videos' directory not found at\\n" + Path.GetDirectoryName(data), output);
        Assert.Equal(2, Regex.Matches(output, "playing").Count);

        // A video folder holding only an empty seek.dat and no archives is the incomplete case.
        string video = Path.Combine(Path.GetDirectoryName(data), "videos", "clip");
        Directory.CreateDirectory(video);
        File.WriteAllText(Path.Combine(video, "seek.dat"), "");
        output = Running.Process(data, "frames 2\n");
        Assert.Contains("label Announcement: None of the sub-directories at\\n", output);
    }

    [Fact]
    public void PlaysOnWhenTheArchiveOfALaterFrameIsMissing()
    {
        // seek.dat lists 5002 frames over the test's four, so frames 5001 and 5002 lie in the
        // depth and colour archives 010000, which are missing: first both, then the colour one.
        string data = TestVideo.Make(4), video = Path.Combine(Path.GetDirectoryName(data), "videos", "clip") + "/";
        long[][] seek = TestVideo.Seek(video);
        using (FileStream f = File.Create(video + "seek.dat"))
            for (int i = 0; i < 4; i++) new BinaryFormatter().Serialize(f, Enumerable.Range(0, i < 2 ? 5002 : 2501).Select(k => seek[i][k % seek[i].Length]).ToArray());
        foreach (bool depthThere in new[] { false, true })
        {
            // On the second pass the depth archive exists under the later name, so only the colour
            // one is missing.
            if (depthThere) File.Copy(video + "dep005000.tar", video + "dep010000.tar");
            string output = Running.Process(data, "frames 1\nslider 0.9996\nframes 30\nframes 30\n");
            // Cutting the output at the last "frame " print makes Numbers read the final state,
            // not the first print.
            int[] n = Numbers(output.Substring(output.LastIndexOf("frame ")), @"frame (\d+) shown (\d+)");
            // The shown frame may trail the playhead by up to three frames but must not lead it.
            Assert.InRange(n[1], n[0] - 3, n[0]);
        }
    }

    [Fact]
    public void QuitEndsTheProcessAtOnceWithItsLoaderThread()
    {
        Stopwatch clock = Stopwatch.StartNew();
        string output = Running.Process(TestVideo.Make(4), "frames 6\nquit\nframes 600\n", 10000);
        // Only the print from "frames 6" may appear, so the commands after quit are never run;
        // Process itself fails if the exit takes longer than 10 s.
        Assert.Single(Regex.Matches(output, @"frame \d+ shown"));
        Assert.True(clock.ElapsedMilliseconds < 10000);
    }
}
