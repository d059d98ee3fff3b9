/*
 * Starts the example scene as if a headset were present, by passing a model string as hmd, and
 * checks the VR paths. These cover rig tilt and device-view switching at start, keys F4, F8, F11
 * and F12, the simulated Leap device, and the controllers' touchpad, menu, grip and trigger.
 * Commands such as "vr right pad x y" or "leap on" go to Running's host as text, and Run joins
 * several prints so one assertion can search them all. State is checked both in that print and
 * directly on scene objects found by name. Most tests reuse the one four-frame video in Data.
 */
using UnityEngine;
using Xunit;

public class VrTests
{
    /// <summary>
    /// This string is passed as hmd by most tests here.
    /// </summary>
    const string Vive = "Vive MV";
    /// <summary>
    /// Created once when the class is first used and reused by every test that needs no particular
    /// frame count.
    /// </summary>
    static readonly string Data = TestVideo.Make(4);

    /// <summary>
    /// Runs the commands in order and concatenates their prints, so a line printed by an earlier
    /// command still counts.
    /// </summary>
    public static string Run(Running run, params string[] commands)
    {
        string print = "";
        foreach (string c in commands) print += run.host.Run(c);
        return print;
    }

    [Fact]
    public void HeadsetStartTiltsTheRigHidesTheDeviceViewAndPollsLeap()
    {
        // The separate process with the headset string starts with the view off and the rig at 0,
        // −1.2, 0.15, turned 345 on x.
        Assert.Contains("view off rig 0.00,-1.20,0.15 turn 345,0,0", Running.Process(Data, "frames 1\n", 30000, "--hmd \"" + Vive + "\""));
        // Leap plugged in before the events are hooked: only the poller can see it.
        using (Running run = new Running(Data, s => { s.disabler.blurMesh.SetActive(false); s.leap.GetLeapController().SetConnected(true); }, Vive))
        {
            ExampleScene s = run.scene;
            GameObject blurCamera = GameObject.Find("OVRCameraBlur");
            // After one frame the device-view help shows and the Leap and Oculus cameras are off.
            // The ear hangs from the rig, and the blur camera is still on while Leap is not yet
            // known.
            run.Fast(1);
            Assert.Equal(15f, s.cameraRig.GetComponent<MouseLook>().rotationY);
            Assert.True(s.disabler.mainDisplayHelp.activeSelf);
            Assert.False(s.disabler.leapCamera.activeSelf || s.disabler.allOculusCameras.activeSelf);
            Assert.Equal(s.cameraRig, s.disabler.earGameobject.transform.parent);
            Assert.True(blurCamera.activeSelf && !OculusDisabler.leapIsPresent);
            // Within seven frames in total, the blur camera is off and the poller has reported
            // Leap.
            run.Fast(6);
            Assert.False(blurCamera.activeSelf);
            Assert.True(OculusDisabler.leapIsPresent);
            // With a headset the announcement is still up after 657 frames (about 11 s) and hidden
            // by 727 (about 12.1 s), against 7 s without one.
            run.Fast(650);
            Assert.DoesNotContain("label Announcement hidden", run.host.Screen());
            run.Fast(70);
            Assert.Contains("label Announcement hidden", run.host.Screen());
        }
    }

    [Fact]
    public void WithoutSteamVrTheEarFollowsTheEyeAndWithoutHeadsetTheCamerasMoveForward()
    {
        // The inspector runs before the scene starts, so the scene starts after
        // SteamVR.Reset(null).
        using (Running run = new Running(Data, s => SteamVR.Reset(null), "Rift"))
        {
            // The rig stays at the origin but keeps the 345 tilt, and the ear is parented to Eye
            // instead of the rig.
            Assert.Contains("view off rig 0.00,0.00,0.00 turn 345,0,0", run.host.Run("frames 1"));
            Assert.Equal("Eye", run.scene.disabler.earGameobject.transform.parent.name);
        }
        // Without hmd the view is on, the rig sits at 0.15 on z and there is no tilt.
        using (Running run = new Running(Data))
            Assert.Contains("view on rig 0.00,0.00,0.15 turn 0,0,0", run.host.Run("frames 1"));
    }

    [Fact]
    public void F8TogglesTheDeviceViewAndF4TheEyeCamerasClearFlagsWithTheBlur()
    {
        using (Running run = new Running(Data, null, Vive))
        {
            GameObject blurCamera = GameObject.Find("OVRCameraBlur");
            Camera[] eyes = GameObject.Find("OVRCamera").GetComponentsInChildren<Camera>();
            run.Fast(10);
            // F8 flips the view from its starting off state to on and back, and the help shows
            // only while the view is off.
            Assert.Contains("view on", run.host.Run("key F8"));
            Assert.False(run.scene.disabler.mainDisplayHelp.activeSelf);
            Assert.Contains("view off", run.host.Run("key F8"));
            Assert.True(run.scene.disabler.mainDisplayHelp.activeSelf);
            // F4 alternates: the first press turns the blur camera off and every eye camera to
            // SolidColor, and the second restores Skybox and the blur camera.
            run.host.Run("key F4");
            Assert.False(blurCamera.activeSelf);
            Assert.All(eyes, e => Assert.Equal(CameraClearFlags.SolidColor, e.clearFlags));
            run.host.Run("key F4");
            Assert.True(blurCamera.activeSelf);
            Assert.All(eyes, e => Assert.Equal(CameraClearFlags.Skybox, e.clearFlags));
        }
        // Without the Oculus camera rig the Leap eye cameras follow and OVRCameraBlur stays.
        using (Running run = new Running(Data, s => GameObject.Find("OVRCamera").SetActive(false), Vive))
        {
            run.Fast(10);
            run.host.Run("key F4");
            Assert.Equal(CameraClearFlags.SolidColor, run.scene.main.leftLeapCamera.clearFlags);
            Assert.Equal(CameraClearFlags.SolidColor, run.scene.main.rightLeapCamera.clearFlags);
            Assert.True(GameObject.Find("OVRCameraBlur").activeSelf);
        }
    }

    [Fact]
    public void ControllersSwitchTheHelpHideTheCursorStopTheMouseAndAskToUnplugLeap()
    {
        using (Running run = new Running(Data, null, Vive))
        {
            MouseLook look = run.scene.cameraRig.GetComponent<MouseLook>();
            // With F1's help up and Mouse1 held, MouseLook is still enabled before any controller
            // connects.
            Run(run, "key F1", "hold Mouse1", "frames 1");
            MeshRenderer cursor = GameObject.Find("CursorPrefab(Clone)").GetComponentInChildren<MeshRenderer>();
            UICamera ui = GameObject.Find("UICamera").GetComponent<UICamera>();
            Assert.True(look.enabled);
            // With a right controller and Leap both present, the help lists controller keys, and
            // MouseLook, the cursor's renderer and UICamera are all off.
            string print = Run(run, "vr right connect", "leap on", "frames 1");
            Assert.Contains("label FunctionKeys: ESC\\nF 1\\nF4\\nBACKSPACE\\nVR Trackpad Up\\nP", print);
            Assert.Contains("label ControlKeys: VR Trackpad  Down\\nVR Trackpad Right", print);
            Assert.False(look.enabled || cursor.enabled || ui.enabled);
            Vector3 rig = run.scene.cameraRig.position;
            // A Mouse0 drag with an X axis of 3 over two frames must leave the rig where it was.
            Run(run, "release Mouse1", "hold Mouse0", "axis Mouse X 3", "frames 2", "release Mouse0");
            Assert.Equal(rig, run.scene.cameraRig.position);
            // After 120 frames with both devices present, the request to unplug Leap is on screen.
            run.Fast(120);
            Assert.Contains("label Announcement: If you want Interactive Skin to react with\\nVR controllers, unplug Leap Motion", run.host.Screen());
            // Disconnecting the controller brings back RETURN in the key list and turns the cursor
            // and UICamera on again.
            print = Run(run, "vr right disconnect", "frames 1");
            Assert.Contains("label FunctionKeys: ESC\\nF 1\\nF4\\nBACKSPACE\\nRETURN\\nP", print);
            Assert.True(cursor.enabled && ui.enabled);
        }
    }

    [Fact]
    public void TouchpadPlaysStepsWindsAndTogglesThePanelMenuPansAndGripTurns()
    {
        using (Running run = new Running(TestVideo.Make(30), null, Vive))
        {
            // Pressing the pad at 0, −0.9 (the play/pause quadrant) pauses the playing video, and
            // both controllers' icons switch to PlayQuad on and PauseQuad off.
            string print = Run(run, "frames 1", "vr left connect", "vr right connect", "vr right model x", "vr right pad 0 -0.9", "vr right press pad", "frames 1");
            Assert.Contains("paused", print);
            foreach (string side in new[] { "left", "right" })
            {
                Assert.Matches("icon " + side + @" PlayQuad \S+ scale \S+ on", print);
                Assert.Matches("icon " + side + @" PauseQuad \S+ scale \S+ off", print);
            }
            int paused = Running.Frame(print);
            // Pressing the pad at 0.9, 0 while paused steps exactly one frame forward.
            Assert.Equal(paused + 1, Running.Frame(Run(run, "vr right release pad", "vr right pad 0.9 0", "vr right press pad", "frames 1")));
            // Pressing the pad at 0, −0.9 again resumes playback.
            Assert.Contains("playing", Run(run, "vr right release pad", "vr right pad 0 -0.9", "vr right press pad", "frames 1"));
            // Played at 500 frames a second times rewindMultiplier (2.004 for 30 frames) times pad x.
            int before = Running.Frame(Run(run, "vr right release pad", "vr right pad 1 0"));
            int forward = Running.Frame(Run(run, "vr right press pad", "frames 1"));
            Assert.InRange(forward - before, 16, 17);
            // At pad x −1 the playhead winds back 15 or 16 frames.
            Assert.InRange(forward - Running.Frame(Run(run, "vr right release pad", "vr right pad -1 0", "vr right press pad", "frames 1")), 15, 16);

            // Pressing the pad at 0, 0.9 hides the timeline panel: SliderAndButton is gone, both
            // quadrant texts read Show, and the left hand material stays HandMedium.
            print = Run(run, "vr right release pad", "vr right pad 0 0.9", "vr right press pad", "frames 1");
            Assert.False(GameObject.Find("SliderAndButton"));
            Assert.Contains("text left ShowHideTimelineQuadrant \"Show\"", print);
            Assert.Contains("text right ShowHideTimelineQuadrant \"Show\"", print);
            Assert.Equal("HandMedium", run.scene.main.leftHandMesh.sharedMaterial.name);

            // Holding menu and moving the controller 0.05 on x moves the rig by −0.05 on x,
            // opposite to the hand.
            Assert.Contains("rig -0.05,-1.20,0.15 turn 345,0,0", Run(run, "vr right release pad", "vr right press menu", "vr right at 0.05 0 0", "frames 2"));
            // Holding grip and turning 10 on y turns the rig to 355, which is −5: half the angle,
            // reversed.
            Assert.Contains("rig -0.05,-1.20,0.15 turn 345,355,0", Run(run, "vr right release menu", "vr right press grip", "vr right turn 0 10 0", "frames 2"));
            // Adding a z roll to the same y turn prints no view line here, unlike the second
            // headset below.
            Assert.DoesNotContain("view", Run(run, "vr right turn 0 10 10", "frames 2"));
        }
        // An Oculus headset's controllers point along their up axis: a roll turns the view.
        using (Running run = new Running(Data, null, "Oculus Rift CV1"))
            Assert.Contains("turn 345,5,0", Run(run, "frames 1", "vr right connect", "vr right press grip", "vr right turn 0 0 10", "frames 2"));
    }

    [Fact]
    public void QuadrantsHighlightShrinkWhenPressedAndResetAtTheCentreButtonsAndTriggerRespond()
    {
        using (Running run = new Running(Data, null, Vive))
        {
            Run(run, "frames 1", "vr right connect", "vr right model x", "frames 1");
            // Hovering the forward quadrant shows its first icon white at scale 1.
            Assert.Contains("icon right ForwardQuad1 1.00,1.00,1.00 scale 1 on", Run(run, "vr right pad 0.9 0", "frames 1"));
            // Pressing shows the second icon green (0.04, 0.80, 0.00) at scale 0.85.
            Assert.Contains("icon right ForwardQuad2 0.04,0.80,0.00 scale 0.85 on", Run(run, "vr right press pad", "frames 1"));
            // Pressing the up quadrant greys the forward icon to 0.59 and shows the Show text
            // green, shrunk from 0.001 to 0.0009.
            string print = Run(run, "vr right release pad", "vr right pad 0 0.9", "vr right press pad", "frames 1");
            Assert.Contains("icon right ForwardQuad1 0.59,0.59,0.59 scale 1 on", print);
            Assert.Contains("text right ShowHideTimelineQuadrant \"Show\" 0.04,0.80,0.00 scale 0.0009", print);
            // Releasing the pad leaves the hovered text white at full scale, and taking the finger
            // off greys it.
            Assert.Contains("text right ShowHideTimelineQuadrant \"Show\" 1.00,1.00,1.00 scale 0.001", Run(run, "vr right release pad", "frames 1"));
            Assert.Contains("text right ShowHideTimelineQuadrant \"Show\" 0.59,0.59,0.59 scale 0.001", Run(run, "vr right pad off", "frames 1"));
            // Holding menu and grip turns all three of their labels green.
            print = Run(run, "vr right press menu", "vr right press grip", "frames 1");
            foreach (string button in new[] { "MenuButton \"Move\"", "GripButton \"Rotate\"", "GripButton2 \"Rotate\"" })
                Assert.Contains("text right " + button + " 0.04,0.80,0.00", print);
            // The expected pulses fit (t − 0.15) / 0.85 × 3999, cut to an integer: 0.575 gives 0.5
            // × 3999 = 1999.5, printed as 1999.
            Assert.Contains("right pulse 0 ", Run(run, "vr right trigger 0.15", "frames 1"));
            Assert.Contains("right pulse 1999 ", Run(run, "vr right trigger 0.575", "frames 1"));
            Assert.Contains("right pulse 3999 ", Run(run, "vr right trigger 1", "frames 1"));
        }
    }

    [Fact]
    public void ALoadedRenderModelGetsShadowCopiesTheBodyTextureAndItsButtonTexts()
    {
        using (Running run = new Running(Data, null, Vive))
        {
            // Loading the vr_controller_vive_1_5 model announces controller use and prints the
            // menu text grey at scale 0.001.
            string print = Run(run, "frames 1", "vr right connect", "vr right model vr_controller_vive_1_5");
            Assert.Contains("label Announcement: Use VR controller to move and to\\ncontrol video. Press F1 for help.", print);
            Assert.Contains("text right MenuButton \"Move\" 0.59,0.59,0.59 scale 0.001", print);
            Transform model = run.scene.rightController.transform.Find("Model");
            MeshRenderer shadow = model.Find("body_shadow").GetComponent<MeshRenderer>();
            // body_shadow sits on PropShadowLayer, casts shadows only, and shares the very mesh
            // instance of body.
            Assert.Equal(ExampleScene.PropShadowLayer, shadow.gameObject.layer);
            Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly, shadow.shadowCastingMode);
            Assert.Same(model.Find("body").GetComponent<MeshFilter>().mesh, shadow.GetComponent<MeshFilter>().mesh);
            // Quadrant icons get no shadow copy.
            Assert.Null(run.scene.rightController.transform.Find("PlayPauseQuadrant/PlayQuad_shadow"));
            // The 1_5 body takes the controller's bodyTexture, while the left controller's 1_0
            // body gets no main texture.
            Assert.Same(run.scene.rightController.bodyTexture, model.Find("body").GetComponent<MeshRenderer>().sharedMaterial.mainTexture);
            Run(run, "vr left connect", "vr left model vr_controller_vive_1_0");
            Assert.Null(run.scene.leftController.transform.Find("Model/body").GetComponent<MeshRenderer>().sharedMaterial.mainTexture);
        }
    }

    [Fact]
    public void F11AndF12ToggleSkinAndHapticsOnlyWithTheirDevicesPresent()
    {
        using (Running run = new Running(Data, null, Vive))
        {
            run.Fast(1);
            // F12 needs a controller and F11 needs a controller or Leap; with only Leap on, F12
            // still refuses.
            Assert.Contains("label Announcement: No VR controllers are\\npresent, cannot use Haptics", run.host.Run("key F12"));
            Assert.Contains("label Announcement: No VR controllers or Leap Motion is\\npresent, cannot use Interactive Skin", run.host.Run("key F11"));
            Assert.Contains("label Announcement: No VR controllers are\\npresent", Run(run, "leap on", "key F12"));
            // Skin starts on, so the first F11 press turns it off.
            Assert.Contains("label Announcement: Interactive Skin turned off", run.host.Run("key F11"));
            Assert.Contains("label Announcement: Interactive Skin turned on", run.host.Run("key F11"));
            // Once the left controller connects, F12 toggles haptics, which also start on.
            Assert.Contains("label Announcement: Haptics turned off", Run(run, "vr left connect", "key F12"));
            Assert.Contains("label Announcement: Haptics turned on", run.host.Run("key F12"));
        }
    }

    [Fact]
    public void LeapOnAndOffRaiseTheDeviceEvents()
    {
        using (Running run = new Running(Data, null, Vive))
        {
            run.Fast(1);
            // The leap on and leap off commands set and clear OculusDisabler.leapIsPresent, which
            // Running's constructor clears again for each new scene.
            run.host.Run("leap on");
            Assert.True(OculusDisabler.leapIsPresent);
            run.host.Run("leap off");
            Assert.False(OculusDisabler.leapIsPresent);
        }
    }
}
