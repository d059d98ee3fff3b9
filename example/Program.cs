/*
 * Runs the player from the console. Main builds and starts the scene, then reads commands one line
 * at a time until "quit" or the end of input, and Quit ends the process. Run turns each command
 * into engine input, controller state or frames, then returns Screen's text. Screen always prints
 * the playhead, sprites, camera and cursor. It prints labels, hands and VR items only when they
 * differ from the last print, judged by the two dictionaries, so every print must come from the
 * same Program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using UnityEngine;
using Valve.VR;

/// <summary>
/// The host program: starts the scene on the data folder, turns typed commands into input, runs
/// the frame loop and prints what the screen shows after each command.
/// </summary>
public class Program
{
    /// <summary>
    /// About 16.67 ms, used both as the engine's time step and for real-time pacing in Frames.
    /// </summary>
    public const float FrameTime = 1f / 60f;

    public readonly ExampleScene scene;
    /// <summary>
    /// Last printed state per label, either " hidden" or ": text". A label missing from this
    /// dictionary counts as hidden, so a hidden label is not printed the first time.
    /// </summary>
    readonly Dictionary<UILabel, string> shownLabels = new Dictionary<UILabel, string>();
    /// <summary>
    /// Last printed line per key, used by Changed.
    /// </summary>
    readonly Dictionary<string, string> shownVr = new Dictionary<string, string>();

    public Program(ExampleScene scene)
    {
        this.scene = scene;
    }

    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Example DATA [--hmd MODEL]   (DATA: the player's data folder; videos/ sits beside it; MODEL: a headset's model number)");
            return 2;
        }
        // --hmd counts only after the data folder (index above 0) and when a value follows. "data
        // --hmd X" gives model X, while a trailing "--hmd" gives null, meaning no headset.
        int hmd = Array.IndexOf(args, "--hmd");
        Program host = new Program(ExampleScene.Build(args[0], hmd > 0 && hmd + 1 < args.Length ? args[hmd + 1] : null));
        host.scene.Start();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line == "quit") break;
            if (line.Length == 0) continue;
            // Each print is flushed at once, so a program driving this one sees it before sending
            // its next command.
            Console.Write(host.Run(line));
            Console.Out.Flush();
        }
        // Quit exits the process itself.
        host.Quit();
        return 0;
    }

    /// <summary>Carries out one typed command and returns the screen print.</summary>
    public string Run(string command)
    {
        // Empty entries are dropped, so extra spaces don't shift the arguments.
        string[] words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        switch (words[0])
        {
            case "frames":
                Frames(int.Parse(words[1]));
                break;
            case "key":
                // The key is down for exactly one frame and up afterwards, so scripts see it held
                // through that frame only.
                Input.SetKey(Key(words[1]), true);
                Frames(1);
                Input.SetKey(Key(words[1]), false);
                break;
            case "hold":
                // Stays down across later commands until "release".
                Input.SetKey(Key(words[1]), true);
                break;
            case "release":
                Input.SetKey(Key(words[1]), false);
                break;
            case "axis":
                // The axis name may contain spaces: every word between the command and the last
                // word forms the name. "axis Mouse X 0.5" sets "Mouse X" to 0.5.
                Input.SetAxis(string.Join(" ", words, 1, words.Length - 2), Number(words[words.Length - 1]));
                break;
            case "mouse":
                Input.mousePosition = new Vector3(Number(words[1]), Number(words[2]), 0f);
                break;
            case "click":
                // GameObject.Find returns only active objects, so a hidden button is reported as
                // missing instead of clicked.
                GameObject target = GameObject.Find(words[1]);
                if (target) target.SendMessage("OnClick");
                else Console.Error.WriteLine("no UI object " + words[1]);
                Frames(1);
                break;
            case "slider":
                // The thumb and Mouse0 stay down while the value is set and for one frame, then
                // both are released. The setter clamps to 0..1 and notifies its receiver only when
                // the value changes.
                scene.slider.isThumbDown = true;
                Input.SetKey(KeyCode.Mouse0, true);
                scene.slider.sliderValue = Number(words[1]);
                Frames(1);
                Input.SetKey(KeyCode.Mouse0, false);
                scene.slider.isThumbDown = false;
                break;
            case "vr":
                // "left" selects device 1; any other side word selects the right controller and
                // device 2.
                Vr(words[1] == "left" ? scene.leftController : scene.rightController, words[1] == "left" ? 1 : 2, words);
                break;
            case "leap":
                // On: Device is raised. Off: DeviceLost, then Disconnect.
                scene.leap.GetLeapController().SetConnected(words[1] == "on");
                break;
            default:
                Console.Error.WriteLine("unknown command: " + command);
                break;
        }
        // Every command returns a print, unknown ones included.
        return Screen();
    }

    /// <summary>A controller's device (index 1 left, 2 right) connects, moves or is pressed, as SteamVR reports it.</summary>
    static void Vr(OpenVrController controller, int index, string[] w)
    {
        // Input creates the device on first use, so commands sent before "connect" act on a fresh,
        // disconnected device.
        SteamVR_Controller.Device device = SteamVR_Controller.Input(index);
        SteamVR_TrackedObject tracked = controller.GetComponent<SteamVR_TrackedObject>();
        // The fourth word names the button: "pad" is the touchpad, "grip" the grip, and any other
        // word the menu. With fewer than four words it is 0, which only button-less commands
        // reach.
        EVRButtonId button = w.Length < 4 ? 0 : w[3] == "pad" ? EVRButtonId.k_EButton_Axis0 : w[3] == "grip" ? EVRButtonId.k_EButton_Grip : EVRButtonId.k_EButton_ApplicationMenu;
        switch (w[2])
        {
            case "connect":
            case "disconnect":
                tracked.index = (SteamVR_TrackedObject.EIndex)index;
                // Validity, connection and tracking are set together, all true on connect and all
                // false on disconnect, and the controller is shown or hidden to match.
                tracked.isValid = device.connected = device.hasTracking = w[2] == "connect";
                controller.gameObject.SetActive(device.connected);
                break;
            // "pad off" centres the touchpad at 0,0; otherwise the next two numbers are its x and
            // y.
            case "pad": device.SetAxis(EVRButtonId.k_EButton_Axis0, w[3] == "off" ? Vector2.zero : new Vector2(Number(w[3]), Number(w[4]))); break;
            // SetPress stamps the following frame, so the down or up is seen only after the next
            // frame runs.
            case "press": device.SetPress(button, true); break;
            case "release": device.SetPress(button, false); break;
            // The trigger's value is carried in x alone.
            case "trigger": device.SetAxis(EVRButtonId.k_EButton_Axis1, new Vector2(Number(w[3]), 0f)); break;
            case "at": controller.transform.localPosition = new Vector3(Number(w[3]), Number(w[4]), Number(w[5])); break;
            case "turn": controller.transform.localEulerAngles = new Vector3(Number(w[3]), Number(w[4]), Number(w[5])); break;
            // Sends render_model_loaded to listeners, as a finished load would.
            case "model": controller.transform.Find("Model").GetComponent<SteamVR_RenderModel>().ModelLoaded(w[3]); break;
        }
    }

    /// <summary>
    /// Case is ignored, so "space" parses to KeyCode.Space; an unknown name throws.
    /// </summary>
    static KeyCode Key(string name) { return (KeyCode)Enum.Parse(typeof(KeyCode), name, true); }

    /// <summary>
    /// Invariant culture, so "0.5" parses as one half whatever the machine's locale.
    /// </summary>
    static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

    /// <summary>Runs frames of 1/60 s, paced in real time.</summary>
    public void Frames(int count)
    {
        Stopwatch clock = Stopwatch.StartNew();
        for (int i = 1; i <= count; i++)
        {
            UnityEngine.Player.Frame(FrameTime);
            // Frame i is due at i/60 s after the start. Frame 3 is due at 50 ms, so with 20 ms
            // elapsed it sleeps 30 ms. A slow frame gives a negative wait, and later frames run
            // back to back until they catch up.
            int wait = (int)(i * FrameTime * 1000 - clock.ElapsedMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
        }
    }

    /// <summary>The playhead, the frame on screen with its centre pixel, play state, slider, the play/pause sprites and control panel, and the labels changed since the last print.</summary>
    public string Screen()
    {
        StringBuilder s = new StringBuilder();
        Texture2D frame = scene.colorPlayer.currentFrame;
        // Channels are scaled to 0..255, so a pixel of (1, 0.2, 0) prints as 255,51,0.
        Color c = frame.GetPixel(frame.width / 2, frame.height / 2);
        s.AppendFormat(CultureInfo.InvariantCulture, "frame {0} shown {1} pixel {2},{3},{4} {5} slider {6:0.000}\n",
            scene.main.currentFrameIndex, scene.loader.currentTextureIndex,
            Mathf.RoundToInt(c.r * 255), Mathf.RoundToInt(c.g * 255), Mathf.RoundToInt(c.b * 255),
            scene.main.isPlaying ? "playing" : "paused", scene.slider.sliderValue);
        // The panel counts as shown while the slider's parent, SliderAndButton, is active itself.
        s.Append("sprites").Append(scene.playPause.playSprite.enabled ? " play" : "").Append(scene.playPause.pauseSprite.enabled ? " pause" : "")
            .Append(scene.slider.transform.parent.gameObject.activeSelf ? " panel shown\n" : " panel hidden\n");
        Vector3 p = scene.cameraRig.position, e = scene.cameraRig.eulerAngles;
        // Without a cursor copy, the cursor prints at 0,0,0 as hidden.
        GameObject pointer = GameObject.Find(scene.cursor.cursorPrefab.name + "(Clone)");
        Vector3 q = pointer ? pointer.transform.position : Vector3.zero;
        // Pitch turns Unity's 0..360 x angle into signed degrees, up positive. x 350 gives 180 -
        // Repeat(530, 360) = 10, and x 20 gives 180 - 200 = -20.
        s.AppendFormat(CultureInfo.InvariantCulture, "camera {0:0.00},{1:0.00},{2:0.00} yaw {3:0.0} pitch {4:0.0}\ncursor {5:0.00},{6:0.00},{7:0.00} {8}\n",
            p.x, p.y, p.z, e.y, 180f - Mathf.Repeat(e.x + 180f, 360f), q.x, q.y, q.z,
            pointer && pointer.GetComponentInChildren<MeshRenderer>().enabled ? "shown" : "hidden");
        if (scene.audio)
            s.AppendFormat(CultureInfo.InvariantCulture, "audio {0:0.000} {1} volume {2:0.00}\n", scene.audio.time, scene.audio.isPlaying ? "playing" : "stopped", scene.audio.volume);
        foreach (UILabel label in scene.labels)
        {
            // Shown means enabled and active in the hierarchy. Newlines print as \n so each label
            // stays on one line.
            string state = label.enabled && label.gameObject.activeInHierarchy ? ": " + label.text.Replace("\n", "\\n") : " hidden";
            string before;
            if (!shownLabels.TryGetValue(label, out before)) before = " hidden";
            if (state != before) s.Append("label ").Append(label.name).Append(state).Append('\n');
            shownLabels[label] = state;
        }
        Changed(s, "hands", "hands " + scene.main.leftHandMesh.sharedMaterial.name);
        // VR: device view and rig pose, controller texts and icons when changed; with a headset each controller's
        // strongest pulse since the last print and vibration, and the Interactive Skin intensities while it is on.
        Changed(s, "view", string.Format(CultureInfo.InvariantCulture, "view {0} rig {1:0.00},{2:0.00},{3:0.00} turn {4},{5},{6}", UnityEngine.VR.VRSettings.showDeviceView ? "on" : "off",
            p.x, p.y, p.z, Math.Round(e.x) % 360, Math.Round(e.y) % 360, Math.Round(e.z) % 360));
        foreach (OpenVrController vive in new[] { scene.leftController, scene.rightController })
        {
            string side = vive == scene.leftController ? "left" : "right";
            foreach (TextMesh t in vive.GetComponentsInChildren<TextMesh>())
                Changed(s, side + t.name, string.Format(CultureInfo.InvariantCulture, "text {0} {1} \"{2}\" {3:0.00},{4:0.00},{5:0.00} scale {6:0.####}", side, t.name, t.text.Replace("\n", "\\n"), t.color.r, t.color.g, t.color.b, t.transform.localScale.x));
            foreach (MeshRenderer r in vive.GetComponentsInChildren<MeshRenderer>())
                if (r.name.Contains("Quad"))
                    Changed(s, side + r.name, string.Format(CultureInfo.InvariantCulture, "icon {0} {1} {2:0.00},{3:0.00},{4:0.00} scale {5:0.##} {6}", side, r.name, r.sharedMaterial.color.r, r.sharedMaterial.color.g, r.sharedMaterial.color.b, r.transform.parent.localScale.x, r.enabled ? "on" : "off"));
            // Pulse and vibration are printed only with a headset and for a connected controller.
            if (!UnityEngine.VR.VRDevice.isPresent || !vive.gameObject.activeSelf) continue;
            SteamVR_Controller.Device d = SteamVR_Controller.Input(side == "left" ? 1 : 2);
            s.AppendFormat(CultureInfo.InvariantCulture, "{0} pulse {1} vibration {2:0.000}\n", side, d.strongestPulse, vive.vibrationStrength);
            // Cleared after printing, so each print shows the strongest pulse since the previous
            // one.
            d.strongestPulse = 0;
        }
        float[] m = scene.oniMaterial.GetFloatArray("_objectMomentums");
        // Four values, at indices 0, 9, 18 and 27, printed only while _distortionEnabled is 1.
        if (scene.oniMaterial.GetInt("_distortionEnabled") == 1) s.AppendFormat(CultureInfo.InvariantCulture, "skin {0:0.000} {1:0.000} {2:0.000} {3:0.000}\n", m[0], m[9], m[18], m[27]);
        return s.ToString();
    }

    /// <summary>
    /// Appends state on a key's first call or when it differs from the stored state, then stores
    /// it. Unlike labels, an item's first appearance always prints.
    /// </summary>
    void Changed(StringBuilder s, string key, string state)
    {
        string before;
        if (!shownVr.TryGetValue(key, out before) || before != state) s.Append(state).Append('\n');
        shownVr[key] = state;
    }

    /// <summary>The application quits: OnApplicationQuit (the loader thread ends), then the process exits.</summary>
    public void Quit()
    {
        UnityEngine.Player.Quit();
        Console.Out.Flush();
        // Output is flushed first, and Environment.Exit ends the process with code 0, so this
        // method does not return.
        Environment.Exit(0);
    }
}
