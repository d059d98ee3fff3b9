/*
 * xUnit tests that drive a player scene through Running and TestVideo and read its audio state
 * from the host's printed screen line, which gives the audio time, playing or stopped, and the
 * volume. Frames run at 30 per second, so frame f should match audio time (f − 1) / 30. The resync
 * test shows that one Fast step moves audio time by 1/60 s, which is half a frame. The tests cover
 * play and pause, muting while seeking or moving the slider, a missing audio bundle, forced resync
 * of drift, and AttachedAudio called directly.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class AudioTests
{
    /// <summary>The audio line: time, volume; playing or stopped.</summary>
    static float[] Audio(string print, out bool playing)
    {
        // Parses the screen line into { time, volume } and sets playing; the test fails if the
        // line has no audio part.
        Match m = Regex.Match(print, @"audio ([\d.]+) (playing|stopped) volume ([\d.]+)");
        Assert.True(m.Success, print);
        playing = m.Groups[2].Value == "playing";
        return new[] { float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) };
    }

    /// <summary>
    /// The audio must be playing and within 0.15 s of (frame − 1) / 30, so frame 31 expects about
    /// 1.0 s.
    /// </summary>
    static void InStep(string print)
    {
        bool playing;
        float time = Audio(print, out playing)[0];
        Assert.True(playing, print);
        Assert.InRange(time - (Running.Frame(print) - 1) / 30f, -0.15f, 0.15f);
    }

    static float Volume(string print) { bool playing; return Audio(print, out playing)[1]; }

    [Fact]
    public void PlaysTheAudioTrackInStepWithTheFrames()
    {
        using (Running run = new Running(TestVideo.Make(60, 2f)))
        {
            string print = "";
            while (run.scene.main.currentFrameIndex < 60)
            {
                run.Fast(1);
                print = run.host.Screen();
                // Before frame 30 the audio must be stopped; from frame 30 on it must be in step.
                if (Running.Frame(print) < 30) Assert.Contains("stopped", print);
                else InStep(print);
            }
            // After the last of the 60 frames the volume reads 0.
            Assert.Equal(0f, Volume(print));

            run.Fast(20);
            // Twenty steps later, pausing reports the audio stopped at time 0.
            Assert.Contains("audio 0.000 stopped", run.host.Run("click PlayPauseButton"));
            run.Fast(10);
            // Resuming after ten more steps plays in step from a frame between 8 and 12.
            print = run.host.Run("click PlayPauseButton");
            InStep(print);
            Assert.InRange(Running.Frame(print), 8, 12);

            foreach (string direction in new[] { "1", "-1" })
            {
                // Holding fast-forward (1) or rewind (-1) mutes the audio.
                run.host.Run("axis FastForwardRewind " + direction);
                run.Fast(2);
                Assert.Equal(0f, Volume(run.host.Screen()));
            }
            run.host.Run("axis FastForwardRewind 0");
            // Thirty steps after the axis is released, the volume is back to 1.
            run.Fast(30);
            Assert.Equal(1f, Volume(run.host.Screen()));

            // The volume goes to 0 from the frame after the slider moved.
            InStep(run.host.Run("slider 0.5"));
            run.Fast(1);
            Assert.Equal(0f, Volume(run.host.Screen()));
            // The volume is back to full within thirty steps.
            run.Fast(30);
            Assert.Equal(1f, Volume(run.host.Screen()));
        }
    }

    [Fact]
    public void WithoutTheAudioBundleAnnouncesItAndPlaysOn()
    {
        // The announcement checked below shows that no audio bundle is found for this clip.
        string data = TestVideo.Make(12, 0f), failures = "";
        // Collects only exceptions logged while the player runs; the test ends by requiring that
        // there were none.
        Application.LogCallback log = (text, trace, type) => { if (type == LogType.Exception) failures += text + "\n"; };
        Application.logMessageReceived += log;
        try
        {
            using (Running run = new Running(data))
            {
                // The announcement names the clip folder beside the data folder with a trailing
                // slash, and its line breaks appear as the two characters \n.
                string folder = Path.Combine(Path.GetDirectoryName(data), "videos", "clip") + "/";
                Assert.Contains("label Announcement: Could not load the file \\naudio.unity3d at \\n" + folder + ",\\naudio disabled.", run.host.Run("frames 1"));
                run.Fast(10);
                // From frame 1, ten half-frame steps reach frame 6.
                Assert.Equal(6, Running.Frame(run.host.Screen()));
                // The slider at 0.5 of 12 frames jumps to frame 6.
                Assert.Contains("frame 6 ", run.host.Run("slider 0.5"));
                run.host.Run("slider 0.9");
                run.Fast(10);
                // Playback carries on after the slider moves, while the audio stays stopped at 0.
                Assert.Contains("audio 0.000 stopped", run.host.Screen());
            }
        }
        finally { Application.logMessageReceived -= log; }
        Assert.Equal("", failures);
    }

    [Fact]
    public void ForceAudioSyncResyncsADriftBeyondThreshold()
    {
        // The setup callback turns on forceAudioSync before the run starts.
        using (Running run = new Running(TestVideo.Make(90, 3f), s => s.main.forceAudioSync = true))
        {
            // After 70 steps and a short fast-forward, the audio must be in step again once the
            // axis is released.
            run.Fast(70);
            InStep(run.host.Screen());
            run.host.Run("axis FastForwardRewind 1");
            run.Fast(2);
            run.host.Run("axis FastForwardRewind 0");
            run.Fast(1);
            InStep(run.host.Screen());

            // A 0.1 s drift is kept: one step later the time has only moved on by 1/60 s, so this
            // drift stays under the resync threshold.
            float drift = run.scene.audio.time + 0.1f;
            run.scene.audio.time = drift;
            run.Fast(1);
            Assert.Equal(drift + 1 / 60f, run.scene.audio.time, 3);
            // A further 0.2 s, about 0.3 s of drift in all, is pulled back into step within one
            // step.
            run.scene.audio.time += 0.2f;
            run.Fast(1);
            InStep(run.host.Screen());
            // A stopped source is started again, in step, after one step.
            run.scene.audio.Stop();
            run.Fast(1);
            InStep(run.host.Screen());
        }
    }

    [Fact]
    public void AttachedAudioSetsTheTimeFromTheFrameAndIgnoresAMissingSource()
    {
        // With no source set, all four calls must run without throwing.
        AttachedAudio none = new AttachedAudio { frameIndex = 45 };
        none.Sync(); none.UnMute(); none.Play(); none.Stop();

        // Writes a 2 s clip into a temporary bundle.
        string bundle = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".unity3d");
        TestVideo.WriteAudioBundle(bundle, 2f);
        AudioSource source = new GameObject("Audio").AddComponent<AudioSource>();
        source.clip = (AudioClip)AssetBundle.LoadFromFile(bundle).mainAsset;
        AttachedAudio audio = new AttachedAudio { attachedAudioSource = source, frameIndex = 45 };
        source.mute = true;
        audio.Sync();
        audio.UnMute();
        audio.Play();
        // Frame 45 gives 45 / 30 = 1.5 s, and frame 15 below gives 0.5 s; UnMute clears the mute
        // that was set before Sync.
        Assert.Equal(1.5f, source.time);
        Assert.True(source.isPlaying && !source.mute);
        audio.frameIndex = 15;
        audio.Sync();
        audio.Play();
        Assert.Equal(0.5f, source.time);
        audio.Stop();
        Assert.False(source.isPlaying);
    }
}
