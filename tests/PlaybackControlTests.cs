/*
 * Checks playback controls on a generated video: play and pause, fast forward and rewind, frame
 * stepping while paused, the timeline slider, the help texts, the control panel, the framerate
 * readout, edge blur, the switch between hologram and 2D video, hand materials, Escape and
 * announcement fading. Each test starts a Running, sends text commands and key presses to its
 * host, and reads either the printed screen or the scene's components.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class PlaybackControlTests
{
    /// <summary>
    /// Shared by every test. Its frames run 1 to 12, which is why the slider reads 0.083 ≈ 1/12 on
    /// frame 1.
    /// </summary>
    static readonly string Data = TestVideo.Make(12);


    [Fact]
    public void PlayPauseAxisTogglesOncePerPressAndTheButtonToo()
    {
        using (Running run = new Running(Data))
        {
            // Playback starts playing, with the pause sprite showing.
            Assert.Contains("playing slider 0.083\nsprites pause panel shown", run.host.Run("frames 1"));
            // F1 shows the help labels; while playing, the rewind label names fast forward and
            // rewind.
            Assert.Contains("label RewindTexts: Fast Forward\\nRewind", run.host.Run("key F1"));
            run.host.Run("axis PlayPause 1");
            // Held over three frames, the axis toggles only once. Once paused, the labels switch
            // to frame stepping.
            string paused = run.host.Run("frames 3");
            Assert.Matches("paused slider .*\nsprites play panel shown\n", paused);
            Assert.Contains("label RewindTexts: Frame Forward\\nFrame Backward", paused);
            run.host.Run("axis PlayPause 0");
            run.host.Run("frames 1");
            // Going through 0 ends the press, so −1 counts as a new one and plays again; the axis
            // sign does not matter.
            run.host.Run("axis PlayPause -1");
            Assert.Contains("playing", run.host.Run("frames 1"));
            // Each click on the button toggles as well.
            Assert.Matches("paused slider .*\nsprites play panel", run.host.Run("click PlayPauseButton"));
            Assert.Matches("playing slider .*\nsprites pause panel", run.host.Run("click PlayPauseButton"));
        }
    }

    [Fact]
    public void FastForwardAndRewindMoveThePlayheadByTheAdderWhilePlaying()
    {
        using (Running run = new Running(Data, s => s.main.fastForwardAdder = 120))
        {
            run.Fast(1);
            run.host.Run("axis FastForwardRewind 1");
            int[] seen = new int[8];
            for (int i = 0; i < seen.Length; i++) seen[i] = Running.Frame(run.host.Run("frames 1"));
            // Forward moves 2 or 3 frames per frame and wraps past 12 back to the start: 11 → 1 →
            // 4.
            Assert.Equal(new[] { 3, 6, 8, 11, 1, 4, 6, 9 }, seen);
            run.host.Run("axis FastForwardRewind -1");
            for (int i = 0; i < seen.Length; i++) seen[i] = Running.Frame(run.host.Run("frames 1"));
            // Rewind moves back 1 or 2 frames per frame and stops at frame 1 instead of wrapping.
            Assert.Equal(new[] { 7, 6, 4, 3, 1, 1, 1, 1 }, seen);
        }
    }

    [Fact]
    public void FrameStepWhilePausedStepsOnceThenKeepsSteppingWhenHeld()
    {
        using (Running run = new Running(Data))
        {
            run.host.Run("axis PlayPause 1");
            run.Fast(1);
            run.host.Run("axis PlayPause 0");
            // Paused, then sought to the last frame.
            run.host.Run("slider 1");
            run.host.Run("axis FastForwardRewind -1");
            // The first frame of a held rewind steps once, 12 → 11.
            Assert.Equal(11, Running.Frame(run.host.Run("frames 1")));
            run.Fast(11);
            // Held for 11 more frames, it stays on 11; over the next 12 it repeats, stepping down
            // to 6.
            Assert.Equal(11, Running.Frame(run.host.Screen()));
            run.Fast(12);
            Assert.Equal(6, Running.Frame(run.host.Screen()));
            run.host.Run("axis FastForwardRewind 0");
            run.Fast(1);
            run.scene.main.skipEverySecondFrame = true;
            // With skipEverySecondFrame set, a fresh press steps two frames, 6 → 4.
            run.host.Run("axis FastForwardRewind -1");
            Assert.Equal(4, Running.Frame(run.host.Run("frames 1")));
        }
    }

    [Fact]
    public void TimelineSliderSeeksAndFollowsThePlayheadAndLoopsOnlyWhilePlaying()
    {
        using (Running run = new Running(Data))
        {
            run.host.Run("axis PlayPause 1");
            run.Fast(1);
            run.host.Run("axis PlayPause 0");
            // While paused, the slider at 0.5 seeks to frame 6.
            Assert.Equal(6, Running.Frame(run.host.Run("slider 0.5")));
            string print = "";
            // Steps batches of 5 frames, at most 40 batches, until the print starts with frame 6
            // shown 6. The slider must still read 0.500, and playback must still be paused.
            for (int i = 0; i < 40 && !print.StartsWith("frame 6 shown 6 "); i++) print = run.host.Run("frames 5");
            Assert.StartsWith("frame 6 shown 6 ", print);
            Assert.Contains("paused slider 0.500", print);
            Assert.Equal(1, Running.Frame(run.host.Run("slider 0")));
            run.host.Run("slider 1");
            run.host.Run("axis FastForwardRewind 1");
            // Frame forward at the last frame while paused stays at 12 instead of looping.
            Assert.Equal(12, Running.Frame(run.host.Run("frames 3")));
            run.host.Run("axis FastForwardRewind 0");

            // Playing again with the thumb held down, the playhead stays at 12 for 10 frames.
            run.host.Run("click PlayPauseButton");
            run.host.Run("hold Mouse0");
            run.scene.slider.isThumbDown = true;
            run.Fast(10);
            Assert.Equal(12, Running.Frame(run.host.Screen()));
            run.host.Run("release Mouse0");
            run.scene.slider.isThumbDown = false;
            // Once released, it wraps to frame 1 within two frames and reaches frame 5 eight
            // frames later, where the slider reads 5/12 ≈ 0.417.
            Assert.StartsWith("frame 1 ", run.host.Run("frames 2"));
            Assert.Matches("^frame 5 .* playing slider 0.417", run.host.Run("frames 8"));
        }
    }

    [Fact]
    public void F1ShowsAndHidesTheHelpTextsAndTheirBackground()
    {
        using (Running run = new Running(Data))
        {
            Assert.DoesNotContain("label FreeviewToggle", run.host.Run("frames 1"));
            // BackgroundPanel exists only while the help texts are shown; Find gives null
            // otherwise.
            Assert.Null(GameObject.Find("BackgroundPanel"));
            Assert.Contains("label FreeviewToggle: Switch to 2D Video", run.host.Run("key F1"));
            Assert.NotNull(GameObject.Find("BackgroundPanel"));
            Assert.Contains("label RewindTexts hidden", run.host.Run("key F1"));
            Assert.Null(GameObject.Find("BackgroundPanel"));
        }
    }

    [Fact]
    public void ReturnHidesAndShowsTheControlPanel()
    {
        using (Running run = new Running(Data))
        {
            run.host.Run("key F1");
            // With the help shown, Return hides the panel, announces how to bring it back and
            // flips the VideoControls label.
            string hidden = run.host.Run("key Return");
            Assert.Contains("panel hidden", hidden);
            Assert.Contains("label Announcement: Press RETURN to show Control Panel", hidden);
            Assert.Contains("label VideoControls: Show Control Panel", hidden);
            string shown = run.host.Run("key Return");
            Assert.Contains("panel shown", shown);
            Assert.Contains("label VideoControls: Hide Control Panel", shown);
        }
    }

    [Fact]
    public void BackspaceShowsTheFramerateRenewedEveryHalfSecond()
    {
        using (Running run = new Running(Data))
        {
            run.host.Run("key F1");
            // Right after Backspace, the readout is empty.
            string shown = run.host.Run("key Backspace");
            Assert.Contains("label Framerate: Hide Framerate", shown);
            Assert.Contains("label FramerateDisplay: \n", shown);
            // After 20 frames at 60 fps, the screen has no framerate line yet; 8 frames later it
            // reads 59 or 60.
            run.Fast(20);
            Assert.DoesNotContain("FramerateDisplay", run.host.Screen());
            run.Fast(8);
            Assert.Matches("label FramerateDisplay: (59|60)\n", run.host.Screen());
            // Sixteen frames of 1/30 s, about 0.53 s, bring the next renewal at the new rate: 29
            // or 30.
            for (int i = 0; i < 16; i++) UnityEngine.Player.Frame(1f / 30f);
            Assert.Matches("label FramerateDisplay: (29|30)\n", run.host.Screen());
            string hidden = run.host.Run("key Backspace");
            Assert.Contains("label Framerate: Show Framerate", hidden);
            Assert.Contains("label FramerateDisplay hidden", hidden);
        }
    }

    [Fact]
    public void F4TurnsTheEdgeBlurOffAndOn()
    {
        using (Running run = new Running(Data))
        {
            run.host.Run("key F1");
            // F4 deactivates the blur mesh object, and the label then offers to enable it.
            Assert.Contains("label BlurMesh: Enable Edge Blur", run.host.Run("key F4"));
            Assert.False(run.scene.disabler.blurMesh.activeSelf);
            Assert.Contains("label BlurMesh: Disable Edge Blur", run.host.Run("key F4"));
            Assert.True(run.scene.disabler.blurMesh.activeSelf);
        }
    }

    [Fact]
    public void PSwitchesBetweenHologramAnd2DVideo()
    {
        using (Running run = new Running(Data))
        {
            MeshRenderer main = run.scene.main.mainMesh.GetComponent<MeshRenderer>();
            MeshRenderer blur = run.scene.disabler.blurMesh.GetComponent<MeshRenderer>();
            Light light = Object.FindObjectOfType<Light>();
            run.host.Run("key F1");
            // Two round trips show that the switch repeats in both directions.
            for (int trip = 0; trip < 2; trip++)
            {
                string flat = run.host.Run("key P");
                Assert.Contains("label Announcement: Switched to 2D Video Mode", flat);
                Assert.Contains("label FreeviewToggle: Switch to Hologram Video", flat);
                Assert.Same(run.scene.main.flatShader, main.sharedMaterial.shader);
                Assert.Same(run.scene.main.flatShader, blur.sharedMaterial.shader);
                // In 2D mode, both meshes use the flat shader, the quad size is 1.05 and the light
                // casts no shadows.
                Assert.Equal(1.05f, run.scene.oniMaterial.GetFloat("_QuadSize"));
                Assert.Equal(LightShadows.None, light.shadows);

                string hologram = run.host.Run("key P");
                Assert.Contains("label Announcement: Switched to Hologram Video Mode", hologram);
                Assert.Contains("label FreeviewToggle: Switch to 2D Video", hologram);
                Assert.Same(run.scene.oniMaterial, main.sharedMaterial);
                Assert.Same(run.scene.oniMaterial, blur.sharedMaterial);
                // In hologram mode, both meshes share the oni material again with the freeview
                // shader, a quad size of 1.01694 and soft shadows.
                Assert.Same(run.scene.main.freeviewShader, run.scene.oniMaterial.shader);
                Assert.Equal(1.01694f, run.scene.oniMaterial.GetFloat("_QuadSize"));
                Assert.Equal(LightShadows.Soft, light.shadows);
            }

            // Ends in 2D mode. After Player.Quit, the shared oni material's quad size reads the
            // hologram value 1.01694 again.
            run.host.Run("key P");
            UnityEngine.Player.Quit();
            Assert.Equal(1.01694f, run.scene.oniMaterial.GetFloat("_QuadSize"));
        }
    }

    [Fact]
    public void HCyclesTheHandMaterials()
    {
        using (Running run = new Running(Data))
        {
            // Starting from index 0, the presses go 1, 2 and back to 0, and the printed name is
            // the material both hands now share.
            foreach (int i in new[] { 1, 2, 0 })
            {
                Assert.Contains("hands " + run.scene.main.handMaterials[i].name + "\n", run.host.Run("key H"));
                Assert.Same(run.scene.main.handMaterials[i], run.scene.main.leftHandMesh.sharedMaterial);
                Assert.Same(run.scene.main.handMaterials[i], run.scene.main.rightHandMesh.sharedMaterial);
            }
        }
    }

    [Fact]
    public void EscapeEndsTheProcess()
    {
        // Runs in its own process with a 10 s limit, with Escape between two frames commands.
        string output = Running.Process(Data, "frames 3\nkey Escape\nframes 3\n", 10000);
        // Only the first frames command prints a frame line; the process ends on Escape before the
        // second one.
        Assert.Single(Regex.Matches(output, @"frame \d+ shown"));
    }

    [Fact]
    public void AnnouncementsFadeOverTheLastFortyPercentAndHide()
    {
        using (Running run = new Running(Data))
        {
            UILabel label = run.scene.announcements.GetComponent<UILabel>();
            UISlicedSprite background = run.scene.announcements.backgroundTransform.GetComponent<UISlicedSprite>();
            run.host.Run("key P");
            // P shows an announcement whose background is 15 units high.
            Assert.Equal(15f, run.scene.announcements.backgroundTransform.localScale.y);
            // After 100 frames nothing has faded yet: the label is at alpha 1, the background at
            // 0.6.
            run.Fast(100);
            Assert.Equal(1f, label.color.a);
            Assert.Equal(0.6f, background.color.a, 3);
            // At frame 144 both are at half their starting alpha. These counts fit a 180-frame
            // life whose fade spans its last 40%, frames 108 to 180, with frame 144 as the
            // midpoint.
            run.Fast(44);
            Assert.Equal(0.5f, label.color.a, 2);
            Assert.Equal(0.3f, background.color.a, 2);
            // By frame 184 the label is hidden and the background disabled.
            run.Fast(40);
            Assert.Contains("label Announcement hidden", run.host.Screen());
            Assert.False(background.enabled);
            // A new announcement restores full alpha and enables the background again.
            Assert.Contains("label Announcement: Switched to Hologram Video Mode", run.host.Run("key P"));
            Assert.Equal(1f, label.color.a);
            Assert.Equal(0.6f, background.color.a, 3);
            Assert.True(background.enabled);
        }
    }
}
