/*
 * Checks desktop navigation: keyboard axes moving the camera rig, mouse buttons panning and moving
 * it, the scroll wheel easing it forward, mouse look turning and tilting it, the UI cursor
 * following the pointer, and MouseNavigate.ClampAngle. Helpers parse the host's printed camera
 * line into x, y, z, yaw and pitch, and compare each value against its expected value within
 * 0.011.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class NavigationTests
{
    /// <summary>
    /// One capture group: an optional minus sign, then digits and dots.
    /// </summary>
    const string Num = @"(-?[\d.]+)";

    /// <summary>
    /// Returns every capture group of the first match as a float, parsed in invariant culture. A
    /// failed match fails the assertion with the whole print as its message.
    /// </summary>
    static float[] Print(string print, string pattern)
    {
        Match m = Regex.Match(print, pattern);
        Assert.True(m.Success, print);
        float[] n = new float[m.Groups.Count - 1];
        for (int i = 0; i < n.Length; i++) n[i] = float.Parse(m.Groups[i + 1].Value, CultureInfo.InvariantCulture);
        return n;
    }

    static float[] Camera(string print) { return Print(print, "camera " + Num + "," + Num + "," + Num + " yaw " + Num + " pitch " + Num); }

    /// <summary>
    /// The from offset lets yaw and pitch, at indices 3 and 4 of the camera values, be checked on
    /// their own.
    /// </summary>
    static void Near(float[] expected, float[] actual, int from = 0)
    {
        for (int i = 0; i < expected.Length; i++) Assert.InRange(actual[from + i], expected[i] - 0.011f, expected[i] + 0.011f);
    }

    /// <summary>
    /// The commands take effect before the frames run; the pose is then read from the host's
    /// current screen.
    /// </summary>
    static float[] Run(Running run, int frames, params string[] commands)
    {
        foreach (string c in commands) run.host.Run(c);
        run.Fast(frames);
        return Camera(run.host.Screen());
    }

    /// <summary>
    /// Each half-second leg moves 1 unit at walk speed 2. The diagonal leg moves 0.5 × 2 / √2 ≈
    /// 0.707 on each axis, so x goes 1 → 1.707 and z goes 1.15 → 0.443.
    /// </summary>
    [Fact]
    public void KeyboardAxesMoveTheRigRelativeToItsFacingAtWalkSpeed()
    {
        using (Running run = new Running(TestVideo.Make(4), s =>
        {
            // Walk speed 2 and a rig turned 90 degrees about y, so every axis is checked in
            // rotated space.
            s.cameraRig.GetComponent<TranslateCamera>().walkSpeed = 2f;
            s.cameraRig.GetComponent<TranslateCamera>().limitDiagonalSpeed = true;
            s.cameraRig.rotation = Quaternion.Euler(0, 90, 0);
        }))
        {
            // Start pose: (0, 0, 0.15), yaw 90, pitch 0.
            Near(new[] { 0f, 0f, 0.15f, 90f, 0f }, Camera(run.host.Run("frames 1")));
            // Facing +x: forward is +x, right is -z, up is +y; 0.5 s at 2 units a second.
            Near(new[] { 1f, 0f, 0.15f }, Run(run, 30, "axis Vertical 1"));
            Near(new[] { 1f, 0f, 1.15f }, Run(run, 30, "axis Vertical 0", "axis Horizontal -1"));
            Near(new[] { 1f, 1f, 1.15f }, Run(run, 30, "axis Horizontal 0", "axis UpDown 1"));
            // Diagonal: each axis slowed by 1/sqrt(2).
            Near(new[] { 1.707f, 1f, 0.443f }, Run(run, 30, "axis UpDown 0", "axis Vertical 1", "axis Horizontal 1"));
        }
    }

    [Fact]
    public void MouseButtonsPanAndMoveForwardAndTheWheelEasesForward()
    {
        using (Running run = new Running(TestVideo.Make(4)))
        {
            // The first frame fixes the start pose at (0, 0, 0.15).
            run.host.Run("frames 1");
            // Mouse0 drag pans against the mouse.
            Near(new[] { -1f, -0.5f, 0.15f }, Run(run, 30, "axis Mouse X 1", "axis Mouse Y 0.5", "hold Mouse0"));
            // Ctrl with Mouse0: no pan, Mouse X moves back; Mouse2 alone the same.
            Near(new[] { -1f, -0.5f, -0.85f }, Run(run, 30, "hold LeftControl"));
            // With Mouse X at −1 the same move runs forward, undoing the 1 unit from the Ctrl
            // step.
            Near(new[] { -1f, -0.5f, 0.15f }, Run(run, 30, "release LeftControl", "release Mouse0", "axis Mouse X -1", "hold Mouse2"));
            // Dragging the slider (Mouse0 held) moves nothing.
            run.host.Run("release Mouse2");
            Near(new[] { -1f, -0.5f, 0.15f }, Camera(run.host.Run("slider 0.5")));
            // The wheel: a part at once, the rest over the next frames (3 units a notch, 0.24 of what is left a frame).
            Near(new[] { -1f, -0.5f, 0.27f }, Run(run, 1, "axis Mouse X 0", "axis Mouse Y 0", "axis Mouse ScrollWheel 10"));
            // The remaining 0.38 shrinks by a factor of 0.76 each frame and is almost nothing
            // after 40 frames, so z settles at 0.65.
            Near(new[] { -1f, -0.5f, 0.65f }, Run(run, 40, "axis Mouse ScrollWheel 0"));
        }
    }

    [Fact]
    public void MouseLookTurnsAndTiltsOnlyWhileItsButtonsAreHeldAndTheSliderIsNotDragged()
    {
        using (Running run = new Running(TestVideo.Make(4)))
        {
            run.host.Run("frames 1");
            // Mouse movement with no button held turns nothing over two frames; yaw and pitch are
            // read from index 3.
            Near(new[] { 0f, 0f }, Run(run, 2, "axis Mouse X 1", "axis Mouse Y 1"), 3);
            // Mouse1: on from the next frame, 15 degrees a frame; the tilt stops at MouseLook's maximum.
            Near(new[] { 30f, 30f }, Run(run, 3, "hold Mouse1"), 3);
            // Three more frames add 45: yaw goes 30 → 75, while pitch would reach 75 but stops at
            // 60.
            Near(new[] { 75f, 60f }, Run(run, 3), 3);
            run.host.Run("axis Mouse X 0");
            run.host.Run("axis Mouse Y 0");
            Run(run, 1, "release Mouse1");
            // After the release, the mouse axes turn nothing.
            Near(new[] { 75f, 60f }, Run(run, 3, "axis Mouse X 1", "axis Mouse Y -1"), 3);
            // An Alt key with Mouse0.
            Near(new[] { 105f, 30f }, Run(run, 3, "hold LeftAlt", "hold Mouse0"), 3);
            // The Alt drag above took two frames of 15: yaw 75 → 105, and with Mouse Y −1, pitch
            // 60 → 30. Released with Alt still held, the next frame turns once more, to 120 and
            // 15, the same one-frame lag as on press.
            run.host.Run("release Mouse0");
            run.Fast(1);
            // Not while the slider is dragged.
            run.host.Run("slider 0.5");
            // The slider drag holds Mouse0 with Alt down, yet the pose stays at yaw 120, pitch 15.
            Near(new[] { 120f, 15f }, Camera(run.host.Run("frames 1")), 3);
        }
    }

    /// <summary>
    /// Sends a command, then steps one frame and returns that frame's print, so the command's
    /// effect shows in it.
    /// </summary>
    static string Frame(Running run, string command)
    {
        run.host.Run(command);
        return run.host.Run("frames 1");
    }

    [Fact]
    public void CursorFacesAsTheRayCameraAndSitsWhereThePointerMeetsAUiCollider()
    {
        using (Running run = new Running(TestVideo.Make(4), s =>
        {
            // Cursor scale 0.5 and a moved, turned UI camera root, so position and facing are
            // checked away from the default pose.
            s.cursor.cursorScale = 0.5f;
            s.cursor.uiCameraRoot.transform.position = new Vector3(1f, 0.5f, -2f);
            s.cursor.uiCameraRoot.transform.rotation = Quaternion.Euler(0, 30, 0);
        }))
        {
            string cursor = "cursor " + Num + "," + Num + "," + Num + " shown";
            // Before any pointer input the cursor sits at the origin.
            Near(new[] { 0f, 0f, 0f }, Print(run.host.Run("frames 1"), cursor));
            Transform slider = run.scene.slider.transform, button = run.scene.playPause.transform;
            Vector3 at = slider.position;
            // At screen point (671, 110) the pointer meets the slider, and the cursor moves to the
            // slider's position.
            Near(new[] { at.x, at.y, at.z }, Print(Frame(run, "mouse 671 110"), cursor));
            Transform made = GameObject.Find("CursorPrefab(Clone)").transform;
            // The cursor instance takes the ray camera's rotation and the configured scale.
            Assert.True(made.eulerAngles == run.scene.cursor.rayCamera.transform.eulerAngles);
            Assert.True(made.localScale == new Vector3(0.5f, 0.5f, 0.5f));
            // A point that meets nothing leaves the cursor where it last hit.
            Near(new[] { at.x, at.y, at.z }, Print(Frame(run, "mouse 0 0"), cursor));

            // Straight ahead: a collider off the NGUI layer or past 10 units is not met.
            button.gameObject.layer = 0;
            button.localPosition = new Vector3(0, 0, 5);
            slider.localPosition = new Vector3(0, 0, 12);
            // With the button off its layer and the slider 12 units out, neither is met, so the
            // cursor stays at the old slider position.
            Near(new[] { at.x, at.y, at.z }, Print(Frame(run, "mouse 640 360"), cursor));
            // Moved to 9 units out, the slider is met on the next frame with no new pointer
            // command.
            slider.localPosition = new Vector3(0, 0, 9);
            at = slider.position;
            Near(new[] { at.x, at.y, at.z }, Print(run.host.Run("frames 1"), cursor));
        }
    }

    /// <summary>
    /// One turn is added or taken first: −400 → −40 and 400 → 40, both inside ±90. −800 becomes
    /// only −440 and clamps to −90, while 100 and −30 clamp to the range [−20, 80].
    /// </summary>
    [Fact]
    public void ClampAngleWrapsOneTurnThenClamps()
    {
        Assert.Equal(-40f, MouseNavigate.ClampAngle(-400f, -90f, 90f));
        Assert.Equal(40f, MouseNavigate.ClampAngle(400f, -90f, 90f));
        Assert.Equal(-90f, MouseNavigate.ClampAngle(-800f, -90f, 90f));
        Assert.Equal(80f, MouseNavigate.ClampAngle(100f, -20f, 80f));
        Assert.Equal(-20f, MouseNavigate.ClampAngle(-30f, -20f, 80f));
    }
}
