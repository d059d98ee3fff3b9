/*
 * Builds the player's whole scene in code. Build resets the engine, VR and input state, and Make
 * creates every game object, adds the player's components and links their inspector fields to one
 * another. The small helpers create parented objects with fixed components. Label also records
 * each label it makes, so the host can print label text. The public fields keep the components the
 * host later drives and reads; all are set inside Build, and Start must follow once any inspector
 * values have been changed.
 */
using System.Collections.Generic;
using System.IO;
using Leap.Unity;
using UnityEngine;

/// <summary>
/// The player's scene: the game objects and components that the scripts find by name and type,
/// with their inspector values. Build makes it without waking it, so a caller may change inspector
/// values first; Start wakes it (Awake, OnEnable) and the first frame starts it.
/// </summary>
public class ExampleScene
{
    /// <summary>
    /// Layer indices. Build names both in LayerMask.layerNames, and Make moves every object under
    /// UIRoot onto NguiLayer.
    /// </summary>
    public const int NguiLayer = 8;
    public const int PropShadowLayer = 9;

    /// <summary>
    /// Each of these fields is assigned exactly once, in Make, so all are set when Build returns.
    /// </summary>
    public MainAnimationController main;
    public ThreadedImageLoader loader;
    public VrWrapper vrWrapper;
    public AudioSource audio;
    public ImageSequencePlayerFrameByFrame colorPlayer;
    public ImageSequencePlayerFrameByFrame depthPlayer;
    public Announcements announcements;
    public UISlider slider;
    public UITogglePlayPause playPause;
    public OculusDisabler disabler;
    public Transform cameraRig;
    public Camera mainCamera;
    public Cursor3D cursor;
    public OpenVrController leftController;
    public OpenVrController rightController;
    public LeapServiceProvider leap;
    public Material oniMaterial;
    public Material blurMaterial;
    /// <summary>
    /// Every UILabel in creation order, whether made through Label or added by hand like the
    /// announcement; Program.Screen walks this list to print label changes.
    /// </summary>
    public readonly List<UILabel> labels = new List<UILabel>();

    /// <summary>hmd: the headset's model number when one is present (the VR runtime with it), else null.</summary>
    public static ExampleScene Build(string dataPath, string hmd = null)
    {
        Player.Reset();
        // A null model leaves VR off. SteamVR.Reset with null also marks the runtime as not
        // installed, so OpenVR.IsHmdPresent throws instead of returning false.
        UnityEngine.VR.VRDevice.isPresent = UnityEngine.VR.VRSettings.enabled = hmd != null;
        UnityEngine.VR.VRSettings.showDeviceView = true;
        // Clears the controller devices and event listeners, so a new scene starts with no
        // connected controllers and no handlers from an earlier build.
        SteamVR.Reset(hmd);
        // Gives an absolute folder with no trailing separator; run from /work, "data/" becomes
        // "/work/data".
        Application.dataPath = Path.GetFullPath(dataPath).TrimEnd('/', '\\');
        LayerMask.layerNames[NguiLayer] = "NGUI";
        LayerMask.layerNames[PropShadowLayer] = "PropShadow";
        // Each axis the scripts read starts at 0, so nothing moves the rig or the playhead on the
        // first frame unless the host sets it.
        foreach (string axis in new[] { "PlayPause", "FastForwardRewind", "UpDown", "Horizontal", "Vertical", "Mouse X", "Mouse Y", "Mouse ScrollWheel" })
            Input.SetAxis(axis, 0f);
        ExampleScene s = new ExampleScene();
        s.Make();
        return s;
    }

    public void Start()
    {
        Player.Load();
    }

    /// <summary>
    /// SetParent with false keeps the new object's local position, rotation and scale at their
    /// defaults instead of offsetting them to hold a world pose; a null parent makes a scene root.
    /// </summary>
    static GameObject Node(string name, Transform parent)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>
    /// Labels made any other way must be added to labels by hand, or Screen never prints them.
    /// </summary>
    UILabel Label(string name, Transform parent, string text)
    {
        UILabel label = Node(name, parent).AddComponent<UILabel>();
        label.text = text;
        labels.Add(label);
        return label;
    }

    /// <summary>
    /// Each object gets its own empty Mesh but shares the given material, so a change to that
    /// material shows on every renderer made with it.
    /// </summary>
    static MeshRenderer MeshObject(string name, Transform parent, Material material)
    {
        GameObject go = Node(name, parent);
        go.AddComponent<MeshFilter>().mesh = new Mesh();
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }

    void Make()
    {
        // The hologram shader is used both for oniMaterial and as main.freeviewShader. The flat
        // shader becomes main.flatShader and also draws the cursor mesh.
        Shader hologram = Shader.Find("Hologram");
        Shader flat = Shader.Find("Unlit/Texture");
        oniMaterial = new Material(hologram) { name = "OniMaterial" };
        oniMaterial.SetFloat("_QuadSize", 1.01694f);
        oniMaterial.SetFloat("_maxDepth", 6f);
        oniMaterial.SetFloat("_fovIR", 58.5f);
        oniMaterial.SetFloat("_cxIR", 0.5f);
        oniMaterial.SetFloat("_cyIR", 0.5f);
        // Copying a material takes its shader and the values just set, so blurMaterial must be
        // made after those SetFloat calls or it would miss them.
        blurMaterial = new Material(oniMaterial) { name = "BlurMaterial" };

        // Camera rig, moved by the keyboard and mouse.
        GameObject rig = Node("FirstPersonController", null);
        cameraRig = rig.transform;
        rig.AddComponent<CharacterController>();
        rig.AddComponent<TranslateCamera>();
        // MouseLook works only in Update while enabled, so mouse motion does not turn the rig
        // until another script enables it.
        rig.AddComponent<MouseLook>().enabled = false;
        rig.AddComponent<MouseNavigate>();
        GameObject normalCameras = Node("NormalCameras", cameraRig);
        mainCamera = Node("MainCamera", normalCameras.transform).AddComponent<Camera>();
        GameObject eye = Node("Eye", cameraRig);
        // Eye and Ear are empty children of the rig, handed to the OculusDisabler below.
        GameObject ear = Node("Ear", cameraRig);

        // VR controllers, each with a tracked object, shown while connected.
        Texture2D body = new Texture2D(2, 2) { name = "ControllerBody" };
        // Both controllers share one body texture. Each starts inactive and appears only when the
        // host connects it.
        leftController = Controller("Controller (left)", body);
        rightController = Controller("Controller (right)", body);

        // Hologram meshes.
        MeshRenderer mainMeshRenderer = MeshObject("MainMesh", null, oniMaterial);
        // MeshGrid goes only on MainMesh. BlurMesh is handed to the disabler rather than to main.
        mainMeshRenderer.gameObject.AddComponent<MeshGrid>();
        GameObject blurMesh = MeshObject("BlurMesh", null, blurMaterial).gameObject;

        // Cameras for the headset and Leap's image.
        GameObject ovrCamera = Node("OVRCamera", null);
        Node("LeftEyeAnchor", ovrCamera.transform).AddComponent<Camera>();
        Node("RightEyeAnchor", ovrCamera.transform).AddComponent<Camera>();
        Node("OVRCameraBlur", null).AddComponent<Camera>();
        GameObject oculusCameras = Node("OculusCameras", null);
        GameObject leapCamera = Node("LeapCamera", null);
        Camera leftLeapEye = Node("LeftLeapEye", leapCamera.transform).AddComponent<Camera>();
        Camera rightLeapEye = Node("RightLeapEye", leapCamera.transform).AddComponent<Camera>();
        GameObject mainDisplayHelp = Node("MainDisplayHelp", null);
        // MainDisplayHelp starts inactive and is handed to the disabler.
        mainDisplayHelp.SetActive(false);

        Light light = Node("Light", null).AddComponent<Light>();
        light.shadows = LightShadows.Soft;

        // Leap hands.
        leap = Node("LeapHandController", null).AddComponent<LeapServiceProvider>();
        List<Material> handMaterials = new List<Material>();
        // Three hand materials in light, medium, dark order. Both hand meshes start with the
        // first, and main.handMaterials gets the whole list.
        foreach (string colour in new[] { "HandLight", "HandMedium", "HandDark" })
            handMaterials.Add(new Material(Shader.Find("Hands")) { name = colour });
        SkinnedMeshRenderer leftHand = Node("LeftHand", leap.transform).AddComponent<SkinnedMeshRenderer>();
        SkinnedMeshRenderer rightHand = Node("RightHand", leap.transform).AddComponent<SkinnedMeshRenderer>();
        leftHand.sharedMaterial = rightHand.sharedMaterial = handMaterials[0];
        List<Transform> hands = new List<Transform>();
        // Four palm and finger transforms under the Leap object, later appended to the depth
        // player's object pool after the two controllers.
        foreach (string hand in new[] { "LeftPalm", "RightPalm", "LeftFinger", "RightFinger" })
            hands.Add(Node(hand, leap.transform).transform);

        // On-screen UI (NGUI) on its own layer, seen by the UI camera.
        GameObject uiRoot = Node("UIRoot", null);
        Camera uiCamera = Node("UICamera", uiRoot.transform).AddComponent<Camera>();
        uiCamera.gameObject.AddComponent<UICamera>();
        GameObject announcement = Node("Announcement", uiRoot.transform);
        GameObject announcementBackground = Node("AnnouncementBackground", uiRoot.transform);
        // A black backing at 60% opacity behind the announcement text.
        announcementBackground.AddComponent<UISlicedSprite>().color = new Color(0f, 0f, 0f, 0.6f);
        // Added to labels directly rather than through Label, because the same object also carries
        // Announcements.
        labels.Add(announcement.AddComponent<UILabel>());
        announcements = announcement.AddComponent<Announcements>();
        announcements.backgroundTransform = announcementBackground.transform;

        GameObject helpTexts = Node("HelpTexts", uiRoot.transform);
        Label("FreeviewToggle", helpTexts.transform, "Switch to 2D Video");
        Label("FunctionKeys", helpTexts.transform, "ESC\nF 1\nF4\nBACKSPACE\nRETURN\nP");
        Label("ControlKeys", helpTexts.transform, "ESC\nF 1\nF4\nBACKSPACE\nRETURN\nP");
        Label("VideoControls", helpTexts.transform, "Hide Control Panel");
        Label("Framerate", helpTexts.transform, "Show Framerate");
        Label("BlurMesh", helpTexts.transform, "Disable Edge Blur");
        Label("RewindTexts", helpTexts.transform, "Fast Forward\nRewind");
        Node("BackgroundPanel", uiRoot.transform).AddComponent<UISprite>();
        // Starts empty and sits directly under UIRoot, outside HelpTexts.
        Label("FramerateDisplay", uiRoot.transform, "");

        GameObject controlPanel = Node("SliderAndButton", uiRoot.transform);
        slider = Node("Slider", controlPanel.transform).AddComponent<UISlider>();
        // Colliders give the slider and button a size that physics ray casts can hit. The track
        // spans 1.6 across its centre at x 0.1, from -0.7 to 0.9.
        slider.gameObject.AddComponent<BoxCollider>().size = new Vector3(1.6f, 0.05f, 0.01f);
        slider.transform.localPosition = new Vector3(0.1f, -0.8f, 2f);
        playPause = Node("PlayPauseButton", controlPanel.transform).AddComponent<UITogglePlayPause>();
        playPause.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.1f, 0.01f);
        // At x -0.8 with width 0.1 the button covers -0.85 to -0.75, left of the track's start at
        // -0.7, so the two colliders do not overlap.
        playPause.transform.localPosition = new Vector3(-0.8f, -0.8f, 2f);
        playPause.playSprite = Node("PlaySprite", playPause.transform).AddComponent<UISprite>();
        playPause.pauseSprite = Node("PauseSprite", playPause.transform).AddComponent<UISprite>();
        // Runs after every UI object exists; passing true includes inactive children. Any object
        // added under UIRoot later keeps the default layer 0.
        foreach (Transform t in uiRoot.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = NguiLayer;

        // Program.Screen finds the cursor's copy of this object by the name "CursorPrefab(Clone)",
        // which is the name Unity gives an instantiated copy.
        GameObject cursorPrefab = Node("CursorPrefab", null);
        MeshObject("CursorMesh", cursorPrefab.transform, new Material(flat));
        cursor = Node("Cursor3D", null).AddComponent<Cursor3D>();
        cursor.cursorPrefab = cursorPrefab;
        cursor.uiCameraRoot = uiRoot;
        cursor.rayCamera = uiCamera;

        // The disabler gets the camera groups, blur mesh, Leap camera, eye, ear and help objects
        // made above, so it must be set up after all of them.
        disabler = Node("OculusDisabler", null).AddComponent<OculusDisabler>();
        disabler.normalCameras = normalCameras;
        disabler.allOculusCameras = oculusCameras;
        disabler.blurMesh = blurMesh;
        disabler.leapCamera = leapCamera;
        disabler.eyeGameobject = eye;
        disabler.earGameobject = ear;
        disabler.mainDisplayHelp = mainDisplayHelp;

        // The player itself: frame players, loader, controller and audio.
        colorPlayer = FramePlayer("ColorPlayer", false, "rgbframe", "_MainTex");
        depthPlayer = FramePlayer("DepthPlayer", true, "depframe", "_DepthTex");
        // The pool holds six transforms: right controller, left controller, then the four hand
        // transforms. physicalObjects lists the same two controllers in the same order, followed
        // by two nulls.
        depthPlayer.objectPool = new List<Transform> { rightController.transform, leftController.transform };
        depthPlayer.objectPool.AddRange(hands);
        depthPlayer.physicalObjects = new List<Transform> { rightController.transform, leftController.transform, null, null };

        // The controller, loader, VR wrapper and audio share one object, so scene.audio is the
        // AudioSource on the main controller's own object.
        GameObject mainObject = Node("MainAnimationController", null);
        main = mainObject.AddComponent<MainAnimationController>();
        loader = mainObject.AddComponent<ThreadedImageLoader>();
        vrWrapper = mainObject.AddComponent<VrWrapper>();
        audio = mainObject.AddComponent<AudioSource>();
        loader.colorPlayer = colorPlayer;
        loader.depthPlayer = depthPlayer;
        vrWrapper.leftVive = leftController;
        vrWrapper.rightVive = rightController;
        main.enableAudio = true;
        main.mainMesh = mainMeshRenderer.gameObject;
        main.oniMaterial = oniMaterial;
        main.freeviewShader = hologram;
        main.flatShader = flat;
        main.shaderQuadPropertyName = "_QuadSize";
        main.handMaterials = handMaterials;
        main.firstPersonController = cameraRig;
        main.leftHandMesh = leftHand;
        main.rightHandMesh = rightHand;
        main.leftLeapCamera = leftLeapEye;
        main.rightLeapCamera = rightLeapEye;
        // Both controllers report to the same MainAnimationController.
        leftController.mainScript = rightController.mainScript = main;
    }

    /// <summary>
    /// Sets the player's role, frame name prefix and shader property. oniMaterial and blurMaterial
    /// must already exist, which is why Make creates them first.
    /// </summary>
    ImageSequencePlayerFrameByFrame FramePlayer(string name, bool depth, string prefix, string textureId)
    {
        ImageSequencePlayerFrameByFrame p = Node(name, null).AddComponent<ImageSequencePlayerFrameByFrame>();
        p.isDepthFrame = depth;
        p.frameNamePrefix = prefix;
        p.textureIdInShader = textureId;
        p.affectedMaterial = oniMaterial;
        p.affectedMaterialRGB = blurMaterial;
        return p;
    }

    /// <summary>A controller (inactive until it connects) with its render model and the button texts and quadrant icons it shows.</summary>
    static OpenVrController Controller(string name, Texture2D body)
    {
        GameObject go = Node(name, null);
        // The object is deactivated before its components are added, so Unity does not wake the
        // controller's scripts until it is activated on connect.
        go.SetActive(false);
        go.AddComponent<SteamVR_TrackedObject>();
        OpenVrController c = go.AddComponent<OpenVrController>();
        c.bodyTexture = body;
        GameObject model = Node("Model", go.transform);
        model.AddComponent<SteamVR_RenderModel>();
        // A body mesh drawn with the Standard shader under Model, beside the SteamVR_RenderModel.
        MeshObject("body", model.transform, new Material(Shader.Find("Standard")));
        // This icon material is shared by all quadrant icons of this controller, so one colour
        // change recolours them all; Screen prints this shared colour.
        Material icon = new Material(Shader.Find("Unlit/Transparent"));
        // Each entry is an object name, its text, and then any icon names. For example,
        // {"PlayPauseQuadrant", "", "PlayQuad", "PauseQuad"} makes an empty TextMesh with two icon
        // meshes beneath it.
        foreach (string[] t in new[] { new[] { "MenuButton", "Move" }, new[] { "GripButton", "Rotate" }, new[] { "GripButton2", "Rotate" }, new[] { "ShowHideTimelineQuadrant", "Hide" },
            new[] { "PlayPauseQuadrant", "", "PlayQuad", "PauseQuad" }, new[] { "ForwardQuadrant", "", "ForwardQuad1", "ForwardQuad2", "ForwardQuad3" }, new[] { "RewindQuadrant", "", "RewindQuad1", "RewindQuad2", "RewindQuad3" } })
        {
            TextMesh text = Node(t[0], go.transform).AddComponent<TextMesh>();
            text.text = t[1];
            // Only the text-only button labels are shrunk to a thousandth. Quadrant objects keep
            // scale 1, which Screen prints as each icon's parent scale.
            if (t.Length == 2) text.transform.localScale = 0.001f * Vector3.one;
            for (int i = 2; i < t.Length; i++) MeshObject(t[i], text.transform, icon);
        }
        return c;
    }
}
