/*
 * Checks how the right controller's vibration and pulses answer contact with a depth surface, and
 * how the controllers feed the interactive skin's shader arrays. DepthVideo paints flat depth
 * patches into every frame of a generated video. Start connects the right controller and waits for
 * a depth frame. Vibration places the controller at the 3D point that a texture pixel and a depth
 * project to, and Pulses records the strongest pulse of each frame. Every test drives one Running
 * through text commands to its host and frame steps with Fast, then reads the printed screen or
 * scene fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using Xunit;

public class HapticsTests
{
    /// <summary>
    /// The headset name that each Running in this class is started with.
    /// </summary>
    const string Hmd = "Index";
    // The depth camera's focal length in frame widths for the scene's 58.5 degree field of view.
    static readonly float F = 0.5f / Mathf.Tan(58.5f * Mathf.PI / 360f);

    /// <summary>
    /// A depth video whose texture holds in each patch (x, y, half size in texture pixels, odd and even frames' mm) the
    /// odd frames' high/low byte in red/green, the even frames' in blue/alpha. The loader gives the texture the bitmap's
    /// bytes (blue, green, red, alpha) as alpha, red, green, blue, turned half a turn.
    /// </summary>
    static string DepthVideo(params int[][] patches)
    {
        // The frame builder ignores its index, so every frame of the video carries the same image.
        return TestVideo.Make(4, 0, i =>
        {
            // 640 by 480 pixels at 4 bytes each; pixels outside every patch stay zero.
            byte[] px = new byte[640 * 480 * 4];
            // Each patch is a square of side 2 × half size + 1 around its centre, clipped to the
            // image. Later patches overwrite earlier ones where they overlap, and a patch centred
            // on the edge, such as x 639, keeps only its inner half.
            foreach (int[] p in patches)
                for (int x = Math.Max(p[0] - p[2], 0); x <= Math.Min(p[0] + p[2], 639); x++)
                    for (int y = Math.Max(p[1] - p[2], 0); y <= Math.Min(p[1] + p[2], 479); y++)
                    {
                        // Mirrors both axes to undo the loader's half turn: texture pixel (x, y)
                        // lands in bitmap row 479 − y, column 639 − x, so (0, 0) becomes the last
                        // pixel in memory.
                        int at = ((479 - y) * 640 + 639 - x) * 4;
                        // Memory order is blue, green, red, alpha: the even frames' low byte, the
                        // odd frames' high byte, the odd frames' low byte, then the even frames'
                        // high byte. For 1500 mm that gives high 5 and low 220, since 5 × 256 +
                        // 220 = 1500.
                        px[at] = (byte)p[4]; px[at + 1] = (byte)(p[3] >> 8); px[at + 2] = (byte)p[3]; px[at + 3] = (byte)(p[4] >> 8);
                    }
            Bitmap b = new Bitmap(640, 480, PixelFormat.Format32bppArgb);
            BitmapData d = b.LockBits(new Rectangle(0, 0, 640, 480), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            // Copying the whole array in one call relies on each row being exactly 640 × 4 bytes,
            // which holds for 32 bits per pixel at this width.
            Marshal.Copy(px, 0, d.Scan0, px.Length);
            b.UnlockBits(d);
            return b;
        });
    }

    /// <summary>
    /// One patch centred at (320, 240) with half size 320 covers the whole texture at 1000 mm on
    /// odd and even frames: a wall 1 m away.
    /// </summary>
    static readonly string Surface = DepthVideo(new[] { 320, 240, 320, 1000, 1000 });

    /// <summary>With the headset and the right controller, once a depth frame is loaded.</summary>
    static Running Start(string video)
    {
        Running run = new Running(video, null, Hmd);
        run.host.Run("vr right connect");
        // Steps single frames, at most 300, until the print no longer shows " pixel 0,0,0 ", taken
        // here as a depth frame having arrived. It returns after 300 frames even if none has.
        for (int i = 0; i < 300 && run.host.Run("frames 1").Contains(" pixel 0,0,0 "); i++) { }
        return run;
    }

    /// <summary>The right controller's vibration a frame after it is put where texture pixel (px, py) at depth z lies.</summary>
    static float Vibration(Running run, float px, float py, float z)
    {
        // Inverts the pinhole projection about the texture centre (320, 240) with a focal length
        // of F × 640 pixels. With F near 0.893, pixel (440, 340) at 1 m gives about (0.21, 0.175,
        // 1). Invariant culture keeps the decimal point a dot for the command parser.
        run.host.Run(string.Format(CultureInfo.InvariantCulture, "vr right at {0} {1} {2}", (px - 320) / (640 * F) * z, (py - 240) / (640 * F) * z, z));
        run.Fast(1);
        return run.scene.rightController.vibrationStrength;
    }

    static List<int> Pulses(Running run, int frames)
    {
        List<int> pulses = new List<int>();
        // Device index 2 is the one this class reads as the right controller; the slap test
        // disconnects the same index.
        SteamVR_Controller.Device right = SteamVR_Controller.Input(2);
        for (int i = 0; i < frames; i++)
        {
            // Zeroed before each frame so that each entry holds only that frame's strongest pulse.
            right.strongestPulse = 0;
            run.Fast(1);
            pulses.Add(right.strongestPulse);
        }
        return pulses;
    }

    [Fact]
    public void AControllerOnTheSurfaceVibratesAndPulsesUntilHapticsAreOffOrItIsDisabled()
    {
        using (Running run = Start(Surface))
        {
            OpenVrController right = run.scene.rightController;
            // At 0.9 m the controller is 10 cm in front of the 1 m wall, so there is no contact
            // and neither pulse nor vibration.
            Assert.Contains("right pulse 0 vibration 0.000", VrTests.Run(run, "vr right at 0 0 0.9", "frames 1"));
            string print = VrTests.Run(run, "vr right at 0 0 1", "frames 1");
            Assert.True(right.vibrationStrength > 0.2f);
            // On the first frame of contact the vibration equals the collision delta. After 60
            // still frames the delta falls to 0 while pulses go on, with at least one silent frame
            // among eight.
            Assert.Equal(right.vibrationStrength, right.collisionDelta);
            Assert.Matches(@"right pulse [1-9]\d* vibration 0\.[1-9]", print);
            run.Fast(60);
            Assert.Equal(0f, right.collisionDelta);
            Assert.Contains(0, Pulses(run, 8));
            // The first F12 turns haptics off and the print shows zeros; the second turns them
            // back on.
            Assert.Contains("right pulse 0 vibration 0.000", VrTests.Run(run, "key F12", "frames 10"));
            VrTests.Run(run, "key F12", "frames 10");
            Assert.True(right.vibrationStrength > 0f);
            // Disabling the controller component zeroes the strength on the next frame and stops
            // all pulses.
            right.enabled = false;
            run.Fast(1);
            Assert.Equal(0f, right.vibrationStrength);
            Assert.DoesNotContain(Pulses(run, 10), p => p > 0);
        }
    }

    [Fact]
    public void ContactIsFoundWhereThePointProjectsIntoTheDepthImageWithinTheNearAndFarCutOffs()
    {
        // Patches: (440, 340) at 1 m, (200, 120) at 0.45 m, (200, 340) at 6.1 m, (440, 120) at 5.5
        // m, and (639, 240) at 1 m, cut in half by the right edge.
        string video = DepthVideo(new[] { 440, 340, 30, 1000, 1000 }, new[] { 200, 120, 30, 450, 450 }, new[] { 200, 340, 30, 6100, 6100 },
            new[] { 440, 120, 30, 5500, 5500 }, new[] { 639, 240, 30, 1000, 1000 });
        using (Running run = Start(video))
        {
            Assert.True(Vibration(run, 440, 340, 1f) > 0.2f);
            // Pixel (200, 340) holds 6.1 m, so a controller at 1 m touches nothing there; the same
            // goes for (440, 140), which lies inside the 5.5 m patch.
            Assert.Equal(0f, Vibration(run, 200, 340, 1f));
            Assert.Equal(0f, Vibration(run, 440, 140, 1f));
            Assert.Equal(0f, Vibration(run, 440, 340, 0.9f));
            // Contact is found at 1 m but not at 0.45 m, and at 5.5 m but not at 6.1 m. The near
            // cut-off therefore lies above 0.45 m, and the far one lies between 5.5 and 6.1 m.
            Assert.Equal(0f, Vibration(run, 200, 120, 0.45f));
            Assert.Equal(0f, Vibration(run, 200, 340, 6.1f));
            Assert.True(Vibration(run, 440, 120, 5.5f) > 0.2f);
            // A point projecting to x 645, six pixels past the edge beside the edge patch, still
            // vibrates; one at x 700 does not.
            Assert.True(Vibration(run, 645, 240, 1f) > 0f);
            Assert.Equal(0f, Vibration(run, 700, 240, 1f));
        }
    }

    [Fact]
    public void OddFramesReadDepthFromRedGreenAndEvenFramesFromBlueAlpha()
    {
        // Odd frames carry 1000 mm and even frames 1500 mm over the whole texture.
        using (Running run = Start(DepthVideo(new[] { 320, 240, 320, 1000, 1500 })))
        {
            foreach (float z in new[] { 1f, 1.5f })
            {
                run.host.Run("vr right at 0 0 " + z.ToString(CultureInfo.InvariantCulture));
                for (int i = 0; i < 6; i++)
                {
                    // The parity is read before the step. The vibration after the step must show
                    // contact exactly when that frame's depth matches the controller's: 1 m on odd
                    // frames, 1.5 m on even ones.
                    bool odd = run.scene.main.currentFrameIndex % 2 == 1;
                    run.Fast(1);
                    Assert.Equal(odd == (z == 1f), run.scene.rightController.vibrationStrength > 0f);
                }
            }
        }
    }

    [Fact]
    public void PulsesFollowTheStrengthAndHeartbeatWithGapsAtRestAndRunOnAfterASlap()
    {
        using (Running run = Start(Surface))
        {
            // Walks from 0.9 m to 1.0 m in 21 steps of 5 mm, one frame each, so the wall is
            // reached slowly rather than slapped.
            for (int i = 0; i <= 20; i++) Vibration(run, 320, 240, 0.9f + i * 0.005f);
            run.Fast(30);
            List<int> rest = Pulses(run, 120);
            // The plain pulse for the current strength on the 3999 scale. The smallest nonzero
            // rest pulse must lie within one of it, the largest must be over 1.4 times it, and no
            // two neighbouring frames may both pulse.
            int least = (int)(3999 * run.scene.rightController.vibrationStrength);
            Assert.InRange(rest.Where(p => p > 0).Min(), least - 1, least + 1);
            Assert.True(rest.Max() > 1.4f * least);
            for (int i = 1; i < rest.Count; i++) Assert.False(rest[i] > 0 && rest[i - 1] > 0);
            // Backs off to 0.9 m for 30 frames, then jumps onto the wall in one frame. The first
            // pulse reaches 3999, and none of the five frames is silent.
            VrTests.Run(run, "vr right at 0 0 0.9", "frames 30");
            run.host.Run("vr right at 0 0 1");
            List<int> slap = Pulses(run, 5);
            Assert.Equal(3999, slap[0]);
            Assert.DoesNotContain(0, slap);
            // The device drops out mid-slap while its controller stays in the scene: the frames go on.
            VrTests.Run(run, "vr left connect", "vr right at 0 0 0.8", "frames 30", "vr right at 0 0 0.9", "frames 1");
            SteamVR_Controller.Input(2).connected = false;
            run.host.Run("vr right at 0 0 1");
            // The two frames run on a worker task, and the assertion fails if they take longer
            // than 5 s.
            Assert.True(System.Threading.Tasks.Task.Run(() => run.Fast(2)).Wait(5000), "the frame loop froze");
        }
    }

    [Fact]
    public void InteractiveSkinFadesTheControllersInAndOutAndF11OffSendsZeros()
    {
        // Built without Start, so the right controller is not connected at first.
        using (Running run = new Running(Surface, null, Hmd))
        {
            Material oni = run.scene.oniMaterial, blur = run.scene.blurMaterial;
            // A controller moved before it connects adds no skin line.
            Assert.DoesNotContain("skin", VrTests.Run(run, "frames 1", "vr right at 0.1 0.2 0.3"));
            // One frame after connecting, the first slot shows 0.033, about 1/30; fifteen frames
            // in, the fade reaches 0.5.
            Assert.Contains("skin 0.033 0.000 0.000 0.000", VrTests.Run(run, "vr right connect", "frames 1"));
            run.Fast(14);
            float[] m = oni.GetFloatArray("_objectMomentums");
            Assert.Equal(0.5f, m[0], 3);
            // Slots 1 to 3 carry the position set before the controller connected. Both materials
            // hold the same array, and both have distortion on.
            Assert.Equal(new[] { 0.1f, 0.2f, 0.3f }, m.Skip(1).Take(3));
            Assert.Equal(m, blur.GetFloatArray("_objectMomentums"));
            Assert.Equal(2, oni.GetInt("_distortionEnabled") + blur.GetInt("_distortionEnabled"));
            // Disconnecting fades back down from 0.5, reaching 0.467 one frame later.
            Assert.Contains("skin 0.467 0.000 0.000 0.000", VrTests.Run(run, "vr right disconnect", "frames 1"));
            // F11 turns the skin off: no skin line, distortion off on both materials and every
            // momentum value zero.
            VrTests.Run(run, "vr right connect", "key F11");
            Assert.DoesNotContain("skin", run.host.Run("frames 1"));
            Assert.Equal(0, oni.GetInt("_distortionEnabled") + blur.GetInt("_distortionEnabled"));
            Assert.All(oni.GetFloatArray("_objectMomentums").Concat(blur.GetFloatArray("_objectMomentums")), v => Assert.Equal(0f, v));
        }
        // With Leap present the four hands are the physical objects; a swap fades each slot in anew.
        using (Running run = new Running(Surface, null, Hmd))
        {
            // Forty frames after connecting, the fade is complete at 1.000.
            Assert.Contains("skin 1.000 0.000 0.000 0.000", VrTests.Run(run, "frames 1", "vr right connect", "frames 40"));
            // Turning Leap on restarts all four slots at 0.033.
            Assert.Contains("skin 0.033 0.033 0.033 0.033", VrTests.Run(run, "leap on", "frames 1"));
            // The physical objects are the pool's entries from index 2 on.
            Assert.Equal(run.scene.depthPlayer.objectPool.Skip(2), run.scene.depthPlayer.physicalObjects);
            // Turning Leap off hands the first slot back to the controller, which fades in from
            // 0.033 again.
            Assert.Contains("skin 0.033 0.000 0.000 0.000", VrTests.Run(run, "frames 40", "leap off", "frames 1"));
        }
    }

    [Fact]
    public void JiggleRisesWithSpeedAndTriggerKeepsItsPhaseAndArraysGoUpOnlyOnChange()
    {
        using (Running run = new Running(Surface, null, Hmd))
        {
            Func<float[]> momentums = () => run.scene.oniMaterial.GetFloatArray("_objectMomentums");
            // After 40 frames the fade is done, so nothing changes from one frame to the next.
            VrTests.Run(run, "vr right connect", "frames 40");
            float[] idle = momentums();
            run.Fast(1);
            // The same instance comes back, so an unchanged frame uploads no new array.
            Assert.Same(idle, momentums());
            // 0.3 m/s stays under velocityLimit; 3 m/s is over it.
            VrTests.Run(run, "vr right at 0.005 0 0", "frames 1");
            float[] slow = momentums();
            Assert.NotSame(idle, slow);
            // Slot 7 holds the jiggle: 0 under the velocity limit, and 7/60 at 3 m/s (0.05 m in
            // one frame).
            Assert.Equal(0f, slow[7]);
            VrTests.Run(run, "vr right at 0.055 0 0", "frames 1");
            float[] fast = momentums();
            Assert.Equal(7f / 60, fast[7], 4);
            // The jiggle's phase goes on at the old frequency (jiggleFreq / (jiggle + 0.1)) across the change.
            double phase = slow[8] + 17.0 / 60 / 0.1;
            // The slow frame's phase plus one 1/60 s frame at 17 / (0 + 0.1) = 170, about 2.83
            // more. Sine and cosine are compared, so a wrap by a whole turn does not matter.
            Assert.Equal(Math.Sin(phase), Math.Sin(fast[8]), 3);
            Assert.Equal(Math.Cos(phase), Math.Cos(fast[8]), 3);
            VrTests.Run(run, "vr right trigger 1", "frames 1");
            // With the trigger at 1, the jiggle reads 0.6 although the controller has not moved
            // this frame.
            Assert.Equal(0.6f, momentums()[7]);
        }
    }
}
