/*
 * Drives one SteamVR tracked controller. It reads trackpad, grip, menu and trigger input through
 * SteamVR_Controller, splits the trackpad into four direction quadrants, and recolors and rescales
 * on-controller labels and icons to show hover and press states. When SteamVR reports a render
 * model loaded, OnRenderModelLoaded finds those labels by child name, caches their materials and
 * adds shadow-only copies of the other child meshes; until then the label fields may be empty and
 * the per-frame code skips them. Update samples the controller's local pose each frame to get
 * velocity and rotation change, which GetVelocity and GetRotationChange return. A coroutine
 * started in OnEnable turns vibrationStrength, collisionDelta, velocity and a synthetic heartbeat
 * into haptic pulses.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Valve.VR;

/// <summary>
/// Expects a SteamVR_TrackedObject on the same GameObject; without one, every input query returns
/// its default and Update does nothing.
/// </summary>
public class OpenVrController : MonoBehaviour
{
    /// <summary>
    /// Static, so one value is shared by every controller instance: a trackpad position whose
    /// coordinates are both within this magnitude is the center dead zone in Update, and each hover
    /// test needs its own axis at least this far out.
    /// </summary>
    public static float buttonCenterEdge = 0.1f;
    /// <summary>
    /// Hover tests reject positions whose cross-axis coordinate reaches this magnitude, e.g. right
    /// hover needs |y| &lt; 0.7, so the pad corners belong to no quadrant.
    /// </summary>
    public static float buttonOuterEdge = 0.7f;
    /// <summary>
    /// Trigger values above this start a haptic pulse in Update; the remaining 0.15 to 1 range is
    /// rescaled to 0 to 1 before it is mapped to a pulse length.
    /// </summary>
    public static float triggerThreshold = 0.15f;

    /// <summary>
    /// Overall multiplier on the computed pulse strength in VibrationCoroutine; Mathf.Lerp clamps
    /// the result, so a strength pushed above 1 just gives the maximum pulse of 3999.
    /// </summary>
    [Range(0.1f, 10f)]
    public float vibrationStrengthFactor = 1f;
    /// <summary>
    /// Shortens bursts and gaps as the controller moves faster: both are divided by 1 + this factor
    /// times the speed in local units per second.
    /// </summary>
    [Range(0.1f, 10f)]
    public float vibrationVelocityFactor = 1f;
    /// <summary>
    /// Scales the pause between continuous-vibration bursts; at the default 5 and zero speed the
    /// gap is 5 × 0.0111 = 0.0555 s.
    /// </summary>
    [Range(0.01f, 10f)]
    public float vibrationGapMultiplier = 5f;
    /// <summary>
    /// Scales each burst length; at 1 and zero speed a burst lasts 0.0111 s, which at 90 frames per
    /// second is a single frame.
    /// </summary>
    [Range(0.01f, 10f)]
    public float vibrationLengthMultiplier = 1f;

    /// <summary>
    /// Needs to be assigned before the component is enabled: VibrationCoroutine reads its
    /// useIntersectionVibration and currentFrameIndex on each pass, while the render-model handler
    /// checks it before use.
    /// </summary>
    public MainAnimationController mainScript;

    /// <summary>
    /// Base beats per minute for the haptic heartbeat; VibrationCoroutine varies the live rate
    /// between 1.0 and 1.2 times this value.
    /// </summary>
    public float heartRate = 70f;
    /// <summary>
    /// Strength is multiplied by 1 + heartSignal × this, so at 1 the peak of a beat doubles the
    /// continuous part of the pulse.
    /// </summary>
    public float heartBeatIntensity = 1f;

    /// <summary>
    /// Overwritten in OnRenderModelLoaded when a child with the matching name is found; only one of
    /// playQuad and pauseQuad is enabled, chosen from mainScript.isPlaying.
    /// </summary>
    public Transform playPauseButton;
    public MeshRenderer playQuad;
    public MeshRenderer pauseQuad;

    public Transform rewindButton;
    public Transform forwardButton;
    public TextMesh hideTimelineButton;

    /// <summary>
    /// Label TextMeshes recolored in Update while the menu or grip button is held; after the model
    /// loads their scale is set from originalMoveButtonScale and originalRotateButtonScale.
    /// </summary>
    public TextMesh moveButton;
    public TextMesh rotateButton1;
    public TextMesh rotateButton2;

    /// <summary>
    /// Assigned to the main texture of the render model's body child, and only for the one model
    /// name checked in OnRenderModelLoaded.
    /// </summary>
    public Texture2D bodyTexture;

    /// <summary>
    /// Supplies the controller index used by every SteamVR_Controller.Input call; fetched from the
    /// same GameObject in Awake.
    /// </summary>
    private SteamVR_TrackedObject steamVRTrackedObject;

    /// <summary>
    /// Heart rate in use right now, recomputed from heartRate on each coroutine pass while
    /// vibration is active.
    /// </summary>
    private float liveHeartRate = 70f;

    /// <summary>
    /// Local scales given to the text labels after the model loads; the timeline label also uses
    /// its value as the unpressed scale and shrinks to textScale times it when pressed.
    /// </summary>
    private Vector3 originalMoveButtonScale = 0.001f * Vector3.one;
    private Vector3 originalRotateButtonScale = 0.001f * Vector3.one;
    private Vector3 originalHideButtonScale = 0.001f * Vector3.one;

    /// <summary>
    /// Collision depth threshold: collisionDelta above this, together with speed above
    /// slapVelocityLimit, produces a slap.
    /// </summary>
    [Range(0f, 0.4f)]
    public float collisionDeltaLimit = 0.08f;
    /// <summary>
    /// Speed threshold, in local units per second, that a slap must exceed.
    /// </summary>
    [Range(0f, 4f)]
    public float slapVelocityLimit = 1f;
    /// <summary>
    /// Weights the slap both as a direct addition to strength and in the still-collision term,
    /// which drops to zero once slapMultiplier × slapMagnitude reaches 0.02.
    /// </summary>
    [Range(0.5f, 20f)]
    public float slapMultiplier = 1f;

    /// <summary>
    /// Uniform scale for a pressed icon quadrant; a quadrant shrinks only when its x scale is
    /// exactly 1, and goes back to 1 on release or reset.
    /// </summary>
    private float iconScale = 0.85f;
    /// <summary>
    /// Factor applied to originalHideButtonScale while the timeline label is pressed.
    /// </summary>
    private float textScale = 0.9f;

    /// <summary>
    /// Components of highlightColor, combined once in Awake; changing them later does not affect
    /// the cached color.
    /// </summary>
    private float redValue = 1f;
    private float greenValue = 1f;
    private float blueValue = 1f;

    /// <summary>
    /// Update and ResetAllQuadrantsExcept tell the label states apart only by the red channel
    /// (0.04, 0.59, and 1 for highlightColor), so two colors sharing a red value would make the
    /// code skip switching between them.
    /// </summary>
    private Color pressedColor = new Color(0.04f,0.8f,0f);
    private Color normalColor = new Color(0.59f, 0.59f, 0.59f);
    /// <summary>
    /// Drives the continuous haptic buzz in VibrationCoroutine; zero stops it, and a positive value
    /// is the base of the pulse strength.
    /// </summary>
    public float vibrationStrength = 0f;
    /// <summary>
    /// Set to vibrationStrength before the coroutine yields on its idle, pulse and gap paths.
    /// </summary>
    public float previousVibrationStrength = 0f;

    /// <summary>
    /// Collision depth read by the coroutine: compared with collisionDeltaLimit for slaps and
    /// weighted as Clamp01(10 × collisionDelta), which reaches full weight at 0.1.
    /// </summary>
    public float collisionDelta;

    /// <summary>
    /// Per-frame motion in local space, written by Update: velocity in units per second, and
    /// rotationChange such that localRotation × rotationChange equals the previous local rotation.
    /// </summary>
    private Vector3 velocity = Vector3.zero;
    private Vector3 lastPosition = Vector3.zero;
    private Quaternion rotationChange = Quaternion.identity;
    private Quaternion lastRotation = Quaternion.identity;

    /// <summary>
    /// Heartbeat envelope from 0 to 1, computed by VibrationCoroutine; 0 outside the first part of
    /// each beat or while vibration is off.
    /// </summary>
    private float heartSignal;

    /// <summary>
    /// Materials of the first two enabled renderers under each quadrant; a slot stays null if fewer
    /// than two are enabled.
    /// </summary>
    Material[] forwardQuadMats;
    Material[] rewindQuadMats;
    Material playQuadMat;
    Material pauseQuadMat;

    /// <summary>
    /// Set while the thumb is outside the center zone, so Update resets all quadrants once when it
    /// comes back instead of on every frame.
    /// </summary>
    private bool highlightingOccurred = false;
    private Color highlightColor;

    /// <summary>
    /// Holds the most recently created shadow object during OnRenderModelLoaded.
    /// </summary>
    private GameObject tempGameObject;

    float coroutineLastUpdateTime;

    /// <summary>
    /// If OpenVR is not accessible the component disables itself, so Update does not run.
    /// </summary>
    void Awake()
    {
        steamVRTrackedObject = GetComponent<SteamVR_TrackedObject>();

        if (!VrWrapper.IsOpenVrAccessible())
            enabled = false;

        highlightColor = new Color(redValue, greenValue,blueValue);
    }

    void Start()
    {
        // Seeds liveHeartRate from the inspector value; the coroutine overwrites it once vibration
        // is active.
        liveHeartRate = heartRate;
    }

    void OnEnable()
    {
        // Subscribes to render-model loads and starts the vibration loop, whose while (true) has
        // no exit of its own.
        SteamVR_Utils.Event.Listen("render_model_loaded", OnRenderModelLoaded);
        StartCoroutine(VibrationCoroutine());
    }

    void OnDisable()
    {
        // Unsubscribes the handler added in OnEnable, so later model loads do not call into a
        // disabled component.
        SteamVR_Utils.Event.Remove("render_model_loaded", OnRenderModelLoaded);
    }

    /// <summary>
    /// SteamVR event handler: args[0] is the loaded SteamVR_RenderModel and args[1] says whether
    /// loading succeeded; a failed load changes nothing.
    /// </summary>
    void OnRenderModelLoaded(params object[] args)
    {
        SteamVR_RenderModel renderModel = (SteamVR_RenderModel)args[0];
        bool bSuccess = (bool)args[1];
        if (bSuccess)
        {
            // Collected before shadows are added; this list drives the name switch further down.
            TextMesh[] tmComponents = transform.GetComponentsInChildren<TextMesh>();
            MeshRenderer[] renderers;
            MeshRenderer destRenderer;
            MeshFilter sourceMeshFilter, meshFilter;
            Transform tempTrans;
            int layer = -1;

            // The array is gathered before the loop, so shadow renderers created inside the loop
            // are not visited in this call.
            renderers = this.gameObject.GetComponentsInChildren<MeshRenderer>();
            foreach (MeshRenderer meshRend in renderers)
            {
                if (!meshRend)
                    continue;
                // Labels and icon quads get no shadow; every other renderer under the controller
                // gets a shadow-only twin.
                if (meshRend.GetComponent<TextMesh>() || meshRend.name == "PlayQuad" || meshRend.name == "PauseQuad" || meshRend.name.Contains("ForwardQuad") || meshRend.name.Contains("RewindQuad"))
                    continue;

                // Sibling of the source with the same local position, rotation and scale, so it
                // overlaps the visible mesh exactly.
                tempGameObject = new GameObject();
                tempGameObject.name = meshRend.name + "_shadow";
                tempGameObject.transform.parent = meshRend.transform.parent;
                tempGameObject.transform.localPosition = meshRend.transform.localPosition;
                tempGameObject.transform.localRotation = meshRend.transform.localRotation;
                tempGameObject.transform.localScale = meshRend.transform.localScale;

                // If the project defines no layer with this name, NameToLayer returns -1 and the
                // shadow keeps the layer a new GameObject starts on.
                layer = LayerMask.NameToLayer("PropShadow");
                if (layer >= 0)
                {
                    tempGameObject.layer = layer;
                }

                // A renderer without a MeshFilter still gets a shadow renderer, but with no mesh
                // it casts nothing.
                sourceMeshFilter = meshRend.GetComponent<MeshFilter>();
                if (sourceMeshFilter)
                {
                    meshFilter = CopyComponent.AddComponent<MeshFilter>(tempGameObject, sourceMeshFilter);
                    meshFilter.mesh = sourceMeshFilter.mesh;
                }

                // The copy uses the source's material and casts shadows only, so the shadow
                // appears without the mesh being drawn twice.
                destRenderer = CopyComponent.AddComponent<MeshRenderer>(tempGameObject, meshRend);
                if (destRenderer)
                {
                    //Add the shadow caster
                    destRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
                    destRenderer.receiveShadows = false;
                    destRenderer.motionVectors = false;
                    destRenderer.material = meshRend.material;
                }
            }

            // Retextures the body part of one specific controller model only; other models keep
            // their own textures.
            if (renderModel && renderModel.renderModelName == "vr_controller_vive_1_5" && bodyTexture)
            {
                tempTrans = renderModel.gameObject.transform.Find("body");
                if (tempTrans)
                {
                    destRenderer = tempTrans.GetComponent<MeshRenderer>();
                    if (destRenderer && destRenderer.material)
                    {
                        destRenderer.material.mainTexture = bodyTexture;
                    }
                }
            }

            // Binds labels by exact GameObject name; names not listed are ignored, and if two
            // children share a name the later one stays bound.
            foreach (TextMesh tm in tmComponents)
            {
                switch (tm.gameObject.name)
                {
                    case "MenuButton":
                        moveButton = tm;
                        if (moveButton)
                        {
                            // Writing each color into the label and reading it back stores in
                            // pressedColor and normalColor exactly what a TextMesh returns, which
                            // the red-channel checks in Update compare against; the label ends on
                            // normalColor.
                            moveButton.color = pressedColor;
                            pressedColor = moveButton.color;
                            moveButton.color = normalColor;
                            normalColor = moveButton.color;
                        }
                        break;
                    case "GripButton":
                        rotateButton1 = tm;
                        if (rotateButton1)
                        {
                            rotateButton1.color = pressedColor;
                            pressedColor = rotateButton1.color;
                            rotateButton1.color = normalColor;
                            normalColor = rotateButton1.color;
                        }
                        break;
                    case "GripButton2":
                        rotateButton2 = tm;
                        if (rotateButton2)
                        {
                            rotateButton2.color = pressedColor;
                            pressedColor = rotateButton2.color;
                            rotateButton2.color = normalColor;
                            normalColor = rotateButton2.color;
                        }
                        break;
                    case "ShowHideTimelineQuadrant":
                        hideTimelineButton = tm;
                        if (hideTimelineButton)
                        {
                            hideTimelineButton.color = pressedColor;
                            pressedColor = hideTimelineButton.color;
                            hideTimelineButton.color = normalColor;
                            normalColor = hideTimelineButton.color;
                        }
                        break;
                    case "PlayPauseQuadrant":

                        // The play/pause quadrant holds two icon quads, and only the one matching
                        // mainScript.isPlaying is enabled, e.g. while playing the pause icon
                        // shows.
                        playPauseButton = tm.transform;
                        if (playPauseButton)
                        {
                            tempTrans = playPauseButton.FindChild("PlayQuad");
                            if (tempTrans)
                            {
                                playQuad = tempTrans.GetComponent<MeshRenderer>();
                                if (playQuad)
                                {
                                    // Renderer.material gives this renderer its own material
                                    // instance, so later recoloring affects only this quad.
                                    playQuadMat = playQuad.material;
                                }
                            }

                            tempTrans = playPauseButton.FindChild("PauseQuad");
                            if (tempTrans)
                            {
                                pauseQuad = tempTrans.GetComponent<MeshRenderer>();
                                if (pauseQuad)
                                {
                                    pauseQuadMat = pauseQuad.material;
                                }
                            }

                            if(mainScript)
                            {
                                if (mainScript.isPlaying)
                                {
                                    if (playQuad)
                                        playQuad.enabled = false;
                                    if (pauseQuad)
                                        pauseQuad.enabled = true;
                                }
                                else
                                {
                                    if (playQuad)
                                        playQuad.enabled = true;
                                    if (pauseQuad)
                                        pauseQuad.enabled = false;
                                }
                            }
                        }

                        break;
                    case "ForwardQuadrant":
                        forwardButton = tm.transform;
                        if (forwardButton)
                        {
                            // Expects exactly three renderers under the quadrant; with any other
                            // count both material slots stay null and the quadrant is only
                            // rescaled, never recolored.
                            renderers = forwardButton.GetComponentsInChildren<MeshRenderer>();
                            forwardQuadMats = new Material[2];

                            if (renderers != null && renderers.Length == 3)
                            {
                                for (int j = 0, i = 0; j < 2 && i < 3; i++)
                                {
                                    if (renderers[i].enabled)
                                    {
                                        forwardQuadMats[j] = renderers[i].material;
                                        j++;
                                    }
                                }
                            }
                        }
                        break;
                    case "RewindQuadrant":
                        rewindButton = tm.transform;
                        if (rewindButton)
                        {
                            // Same selection as for the forward quadrant, filling rewindQuadMats.
                            renderers = rewindButton.GetComponentsInChildren<MeshRenderer>();
                            rewindQuadMats = new Material[2];

                            if (renderers != null && renderers.Length == 3)
                            {
                                for (int j = 0, i = 0; j < 2 && i < 3; i++)
                                {
                                    if (renderers[i].enabled)
                                    {
                                        rewindQuadMats[j] = renderers[i].material;
                                        j++;
                                    }
                                }
                            }
                        }

                        break;
                    default:
                        break;
                }
            }

            // Puts all four quadrants on normalColor at scale 1, and the labels at their base
            // scale, before any input arrives.
            ResetAllQuadrantsExcept(-1);
            if (moveButton)
            {
                moveButton.transform.localScale = originalMoveButtonScale;
            }
            if (rotateButton1)
            {
                rotateButton1.transform.localScale = originalRotateButtonScale;
            }
            if (rotateButton2)
            {
                rotateButton2.transform.localScale = originalRotateButtonScale;
            }

            // Shows an on-screen hint through mainScript's announce object after each successful
            // load.
            if (mainScript && mainScript.announce)
                mainScript.announce.Announce("Use VR controller to move and to\ncontrol video. Press F1 for help.",12f,30f);
        }
    }

    void Update()
    {
        // Every step in Update runs only while the controller index is set and the device is
        // connected.
        if (steamVRTrackedObject && steamVRTrackedObject.index != SteamVR_TrackedObject.EIndex.None && SteamVR_Controller.Input((int)steamVRTrackedObject.index).connected)
        {
            // While the pose is invalid, motion is zeroed but the stored pose is still refreshed,
            // so the next valid velocity is measured from a recent pose and not from one stored
            // before the loss.
            if (steamVRTrackedObject.isValid)
            {
                // Divides by Time.deltaTime: a move of 0.02 units over 0.0111 s gives about 1.8
                // units per second.
                velocity = (transform.localPosition - lastPosition) / Time.deltaTime;
                lastPosition = transform.localPosition;

                rotationChange = Quaternion.Inverse(transform.localRotation) * lastRotation;
                lastRotation = transform.localRotation;
            }
            else
            {
                velocity = Vector3.zero;
                lastPosition = transform.localPosition;
                rotationChange = Quaternion.identity;
                lastRotation = transform.localRotation;
            }

            if (triggerValue > triggerThreshold)
            {
                // Worked example: a trigger value of 0.575 gives (0.575 − 0.15) / 0.85 = 0.5; Lerp
                // gives 1999.5 and the ushort cast truncates it to 1999.
                SteamVR_Controller.Input((int)steamVRTrackedObject.index).TriggerHapticPulse((ushort)Mathf.Lerp(0f, 3999f, (triggerValue - triggerThreshold) / (1f - triggerThreshold)), EVRButtonId.k_EButton_Axis0);
            }

            if (moveButton)
            {
                // Colors are written only when the red channel differs, so a held button does not
                // reassign the color every frame.
                if (IsDown(EVRButtonId.k_EButton_ApplicationMenu))
                {
                    if (moveButton.color.r != pressedColor.r)
                    {
                        moveButton.color = pressedColor;
                    }
                }
                else if (moveButton.color.r != normalColor.r)
                {
                    moveButton.color = normalColor;
                }
            }
            if (rotateButton1 && rotateButton2)
            {
                // One grip button recolors both grip labels together.
                if (IsDown(EVRButtonId.k_EButton_Grip))
                {
                    if (rotateButton1.color.r != pressedColor.r)
                    {
                        rotateButton1.color = pressedColor;
                    }
                    if (rotateButton2.color.r != pressedColor.r)
                    {
                        rotateButton2.color = pressedColor;
                    }
                }
                else
                {
                    if (rotateButton1.color.r != normalColor.r)
                    {
                        rotateButton1.color = normalColor;
                    }
                    if (rotateButton2.color.r != normalColor.r)
                    {
                        rotateButton2.color = normalColor;
                    }
                }
            }

            // The center test is a square: the thumb counts as outside when either coordinate
            // exceeds 0.1 in magnitude.
            Vector2 padPosition = SteamVR_Controller.Input((int)steamVRTrackedObject.index).GetAxis(EVRButtonId.k_EButton_Axis0);

            if (padPosition.x < -buttonCenterEdge || padPosition.x > buttonCenterEdge || padPosition.y < -buttonCenterEdge || padPosition.y > buttonCenterEdge)
            {
                // Hover tests are tried in the order left, right, up, down, and at most one branch
                // runs; a position outside the center that matches none, e.g. (0.8, 0.75),
                // recolors nothing but still sets highlightingOccurred.
                if (IsLeftButtonHovering())
                {
                    if (rewindButton)
                    {
                        // A held pad click shrinks the icon and shows pressedColor; hovering alone
                        // keeps scale 1 and shows highlightColor.
                        if (SteamVR_Controller.Input((int)steamVRTrackedObject.index).GetPress(EVRButtonId.k_EButton_Axis0))
                        {
                            if (rewindButton.localScale.x == 1f)
                            {
                                rewindButton.localScale = iconScale * Vector3.one;
                            }
                            if (rewindQuadMats != null && rewindQuadMats.Length == 2)
                            {
                                if (rewindQuadMats[0])
                                {
                                    if (rewindQuadMats[0].color.r != pressedColor.r)
                                    {
                                        rewindQuadMats[0].color = pressedColor;
                                    }
                                }
                                if (rewindQuadMats[1])
                                {
                                    if (rewindQuadMats[1].color.r != pressedColor.r)
                                    {
                                        rewindQuadMats[1].color = pressedColor;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (rewindButton.localScale.x != 1f)
                            {
                                rewindButton.localScale = Vector3.one;
                            }
                            if (rewindQuadMats != null && rewindQuadMats.Length == 2)
                            {
                                if (rewindQuadMats[0])
                                {
                                    if (rewindQuadMats[0].color.r != highlightColor.r)
                                    {
                                        rewindQuadMats[0].color = highlightColor;
                                    }
                                }
                                if (rewindQuadMats[1])
                                {
                                    if (rewindQuadMats[1].color.r != highlightColor.r)
                                    {
                                        rewindQuadMats[1].color = highlightColor;
                                    }
                                }
                            }
                        }
                    }

                    // Every other quadrant returns to normal; 9 is the code
                    // ResetAllQuadrantsExcept uses to leave rewind alone.
                    ResetAllQuadrantsExcept(9);
                }
                else if (IsRightButtonHovering())
                {
                    if (forwardButton)
                    {
                        if (SteamVR_Controller.Input((int)steamVRTrackedObject.index).GetPress(EVRButtonId.k_EButton_Axis0))
                        {
                            if (forwardButton.localScale.x == 1f)
                            {
                                forwardButton.localScale = iconScale * Vector3.one;
                            }
                            if (forwardQuadMats != null && forwardQuadMats.Length == 2)
                            {
                                if (forwardQuadMats[0])
                                {
                                    if (forwardQuadMats[0].color.r != pressedColor.r)
                                    {
                                        forwardQuadMats[0].color = pressedColor;
                                    }
                                }
                                if (forwardQuadMats[1])
                                {
                                    if (forwardQuadMats[1].color.r != pressedColor.r)
                                    {
                                        forwardQuadMats[1].color = pressedColor;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (forwardButton.localScale.x != 1f)
                            {
                                forwardButton.localScale = Vector3.one;
                            }
                            if (forwardQuadMats != null && forwardQuadMats.Length == 2)
                            {
                                if (forwardQuadMats[0])
                                {
                                    if (forwardQuadMats[0].color.r != highlightColor.r)
                                    {
                                        forwardQuadMats[0].color = highlightColor;
                                    }
                                }
                                if (forwardQuadMats[1])
                                {
                                    if (forwardQuadMats[1].color.r != highlightColor.r)
                                    {
                                        forwardQuadMats[1].color = highlightColor;
                                    }
                                }
                            }
                        }
                    }

                    // 3 leaves the forward quadrant out of the reset.
                    ResetAllQuadrantsExcept(3);
                }
                else if (IsUpButtonHovering())
                {
                    if (hideTimelineButton)
                    {
                        if (SteamVR_Controller.Input((int)steamVRTrackedObject.index).GetPress(EVRButtonId.k_EButton_Axis0))
                        {
                            // The timeline label is text, so its base scale is
                            // originalHideButtonScale rather than 1, and pressing scales it by
                            // textScale, e.g. from 0.001 to 0.0009.
                            if (hideTimelineButton.transform.localScale.x == originalHideButtonScale.x)
                            {
                                hideTimelineButton.transform.localScale = textScale * originalHideButtonScale;
                            }
                            if (hideTimelineButton.color.r != pressedColor.r)
                            {
                                hideTimelineButton.color = pressedColor;
                            }
                        }
                        else
                        {
                            if (hideTimelineButton.transform.localScale.x != originalHideButtonScale.x)
                            {
                                hideTimelineButton.transform.localScale = originalHideButtonScale;
                            }
                            if (hideTimelineButton.color.r != highlightColor.r)
                            {
                                hideTimelineButton.color = highlightColor;
                            }
                        }
                    }

                    // 12 leaves the timeline label out of the reset.
                    ResetAllQuadrantsExcept(12);
                }
                else if (IsDownButtonHovering())
                {
                    if (playPauseButton)
                    {
                        if (SteamVR_Controller.Input((int)steamVRTrackedObject.index).GetPress(EVRButtonId.k_EButton_Axis0))
                        {
                            if (playPauseButton.localScale.x == 1f)
                            {
                                playPauseButton.localScale = iconScale * Vector3.one;
                            }
                            // Both play and pause materials are recolored even though only one
                            // quad is visible, so the hidden icon already has the right color when
                            // it is switched on.
                            if (playQuadMat)
                            {
                                if (playQuadMat.color.r != pressedColor.r)
                                {
                                    playQuadMat.color = pressedColor;
                                }
                            }
                            if (pauseQuadMat)
                            {
                                if (pauseQuadMat.color.r != pressedColor.r)
                                {
                                    pauseQuadMat.color = pressedColor;
                                }
                            }
                        }
                        else
                        {
                            if (playPauseButton.localScale.x != 1f)
                            {
                                playPauseButton.localScale = Vector3.one;
                            }
                            if (playQuadMat)
                            {
                                if (playQuadMat.color.r != highlightColor.r)
                                {
                                    playQuadMat.color = highlightColor;
                                }
                            }
                            if (pauseQuadMat)
                            {
                                if (pauseQuadMat.color.r != highlightColor.r)
                                {
                                    pauseQuadMat.color = highlightColor;
                                }
                            }
                        }
                    }

                    // 6 leaves play/pause out of the reset.
                    ResetAllQuadrantsExcept(6);
                }

                highlightingOccurred = true;
            }
            else
            {
                // Runs once after the thumb returns to the center, so idle frames do not touch any
                // materials.
                if (highlightingOccurred)
                {
                    ResetAllQuadrantsExcept(-1);
                    highlightingOccurred = false;
                }
            }

        }
    }


    /// <summary>
    /// Restores scale 1 and normalColor on each quadrant except the one whose code is passed: 9
    /// rewind, 3 forward, 12 timeline label (reset to originalHideButtonScale) and 6 play/pause;
    /// any other value resets all four. Null buttons or materials are skipped.
    /// </summary>
    void ResetAllQuadrantsExcept(int i)//-1 does all
    {
        if (i != 9)
        {
            if (rewindButton)
            {
                if (rewindButton.localScale.x != 1f)
                {
                    rewindButton.localScale = Vector3.one;
                }
                if (rewindQuadMats != null && rewindQuadMats.Length == 2)
                {
                    if (rewindQuadMats[0])
                    {
                        if (rewindQuadMats[0].color.r != normalColor.r)
                        {
                            rewindQuadMats[0].color = normalColor;
                        }
                    }
                    if (rewindQuadMats[1])
                    {
                        if (rewindQuadMats[1].color.r != normalColor.r)
                        {
                            rewindQuadMats[1].color = normalColor;
                        }
                    }
                }
            }
        }

        if (i != 3)
        {
            if (forwardButton)
            {
                if (forwardButton.localScale.x != 1f)
                {
                    forwardButton.localScale = Vector3.one;
                }
                if (forwardQuadMats != null && forwardQuadMats.Length == 2)
                {
                    if (forwardQuadMats[0])
                    {
                        if (forwardQuadMats[0].color.r != normalColor.r)
                        {
                            forwardQuadMats[0].color = normalColor;
                        }
                    }
                    if (forwardQuadMats[1])
                    {
                        if (forwardQuadMats[1].color.r != normalColor.r)
                        {
                            forwardQuadMats[1].color = normalColor;
                        }
                    }
                }
            }
        }

        if(i != 12)
        {
            if (hideTimelineButton)
            {
                if (hideTimelineButton.transform.localScale.x != originalHideButtonScale.x)
                {
                    hideTimelineButton.transform.localScale = originalHideButtonScale;
                }
                if (hideTimelineButton.color.r != normalColor.r)
                {
                    hideTimelineButton.color = normalColor;
                }
            }
        }

        if (i != 6)
        {
            if (playPauseButton)
            {
                if (playPauseButton.localScale.x != 1f)
                {
                    playPauseButton.localScale = Vector3.one;
                }
                if (playQuadMat)
                {
                    if (playQuadMat.color.r != normalColor.r)
                    {
                        playQuadMat.color = normalColor;
                    }
                }
                if (pauseQuadMat)
                {
                    if (pauseQuadMat.color.r != normalColor.r)
                    {
                        pauseQuadMat.color = normalColor;
                    }
                }
            }
        }
    }


    /// <summary>
    /// Raw horizontal trackpad coordinate, or 0 when disconnected, so callers cannot tell a
    /// disconnected controller from a centered thumb.
    /// </summary>
    public float GetTrackpadXAxis()
    {
        if (steamVRTrackedObject && steamVRTrackedObject.index != SteamVR_TrackedObject.EIndex.None && SteamVR_Controller.Input((int)steamVRTrackedObject.index).connected)
        {
            return SteamVR_Controller.Input((int)steamVRTrackedObject.index).GetAxis(EVRButtonId.k_EButton_Axis0).x;
        }
        return 0;
    }

    /// <summary>
    /// Unlike the other checks, this also requires the tracked object's GameObject to be active
    /// itself; activeSelf ignores whether its parents are active.
    /// </summary>
    public bool IsConnected()
    {
        return steamVRTrackedObject && steamVRTrackedObject.index != SteamVR_TrackedObject.EIndex.None && SteamVR_Controller.Input((int)steamVRTrackedObject.index).connected && steamVRTrackedObject.gameObject.activeSelf;
    }

    /// <summary>
    /// True on every frame the thumb is in the right quadrant with the pad clicked, because
    /// GetPress reports the held state.
    /// </summary>
    public bool IsRightButtonDown()
    {
        if (!steamVRTrackedObject)
            return false;

        return IsRightButtonHovering() && SteamVR_Controller.Input((int)steamVRTrackedObject.index).GetPress(EVRButtonId.k_EButton_Axis0);
    }

    /// <summary>
    /// Returns the velocity from the last Update without recomputing it, or zero while the device
    /// reports no tracking.
    /// </summary>
    public Vector3 GetVelocity()
    {
        if (steamVRTrackedObject && steamVRTrackedObject.index != SteamVR_TrackedObject.EIndex.None && SteamVR_Controller.Input((int)steamVRTrackedObject.index).connected && SteamVR_Controller.Input((int)steamVRTrackedObject.index).hasTracking)
        {
            return velocity;
        }
        return Vector3.zero;
    }

    /// <summary>
    /// Same gating as GetVelocity; identity means no rotation.
    /// </summary>
    public Quaternion GetRotationChange()
    {
        if (steamVRTrackedObject && steamVRTrackedObject.index != SteamVR_TrackedObject.EIndex.None && SteamVR_Controller.Input((int)steamVRTrackedObject.index).connected && SteamVR_Controller.Input((int)steamVRTrackedObject.index).hasTracking)
        {
            return rotationChange;
        }
        return Quaternion.identity;
    }


    /// <summary>
    /// IsLeftButtonHovering returns false first when the index is unset or disconnected, so Input
    /// is only reached with a usable index.
    /// </summary>
    public bool IsLeftButtonDown()
    {
        return IsLeftButtonHovering() && SteamVR_Controller.Input((int)steamVRTrackedObject.index).GetPress(EVRButtonId.k_EButton_Axis0);
    }

    public bool IsUpButtonDown()
    {
        return IsUpButtonHovering() && SteamVR_Controller.Input((int)steamVRTrackedObject.index).GetPress(EVRButtonId.k_EButton_Axis0);
    }

    public bool IsDownButtonDown()
    {
        return IsDownButtonHovering() && SteamVR_Controller.Input((int)steamVRTrackedObject.index).GetPress(EVRButtonId.k_EButton_Axis0);
    }

    /// <summary>
    /// GetPressDown is true only on the frame the click starts, so this fires once per press,
    /// unlike IsUpButtonDown.
    /// </summary>
    public bool WasUpButtonPressed()
    {
        return IsUpButtonHovering() && SteamVR_Controller.Input((int)steamVRTrackedObject.index).GetPressDown(EVRButtonId.k_EButton_Axis0);
    }

    public bool WasDownButtonPressed()
    {
        return IsDownButtonHovering() && SteamVR_Controller.Input((int)steamVRTrackedObject.index).GetPressDown(EVRButtonId.k_EButton_Axis0);
    }

    /// <summary>
    /// Right quadrant: x at least buttonCenterEdge, angle strictly between -45 and 45 degrees and
    /// |y| below buttonOuterEdge; e.g. (0.5, 0.3) lies at about 31 degrees and counts.
    /// </summary>
    public bool IsRightButtonHovering()
    {
        if (!steamVRTrackedObject || steamVRTrackedObject.index == SteamVR_TrackedObject.EIndex.None || !SteamVR_Controller.Input((int)steamVRTrackedObject.index).connected)
            return false;

        Vector2 axisValues = SteamVR_Controller.Input((int)steamVRTrackedObject.index).GetAxis(EVRButtonId.k_EButton_Axis0);

        if (axisValues.x < buttonCenterEdge)
            return false;

        float xyAngle = Mathf.Atan2(axisValues.y, axisValues.x) * Mathf.Rad2Deg;

        return xyAngle > -45f && xyAngle < 45f && axisValues.y < buttonOuterEdge && axisValues.y > -buttonOuterEdge;
    }

    /// <summary>
    /// Left quadrant: x at most -buttonCenterEdge and angle beyond ±135 degrees, because Atan2
    /// jumps from 180 to -180 across the negative x axis; e.g. (-0.5, 0.3) lies at about 149
    /// degrees.
    /// </summary>
    public bool IsLeftButtonHovering()
    {
        if (!steamVRTrackedObject || steamVRTrackedObject.index == SteamVR_TrackedObject.EIndex.None || !SteamVR_Controller.Input((int)steamVRTrackedObject.index).connected)
            return false;

        Vector2 axisValues = SteamVR_Controller.Input((int)steamVRTrackedObject.index).GetAxis(EVRButtonId.k_EButton_Axis0);

        if (axisValues.x > -buttonCenterEdge)
            return false;

        float xyAngle = Mathf.Atan2(axisValues.y, axisValues.x) * Mathf.Rad2Deg;

        return (xyAngle < -135f || xyAngle > 135f) && axisValues.y < buttonOuterEdge && axisValues.y > -buttonOuterEdge;
    }

    /// <summary>
    /// Up quadrant: y at least buttonCenterEdge, angle from 45 to 135 degrees inclusive and |x|
    /// below buttonOuterEdge; the inclusive bounds make an exact diagonal such as (0.5, 0.5) count
    /// as up, not right.
    /// </summary>
    public bool IsUpButtonHovering()
    {
        if (!steamVRTrackedObject || steamVRTrackedObject.index == SteamVR_TrackedObject.EIndex.None || !SteamVR_Controller.Input((int)steamVRTrackedObject.index).connected)
            return false;

        Vector2 axisValues = SteamVR_Controller.Input((int)steamVRTrackedObject.index).GetAxis(EVRButtonId.k_EButton_Axis0);

        if (axisValues.y < buttonCenterEdge)
            return false;

        float xyAngle = Mathf.Atan2(axisValues.y, axisValues.x) * Mathf.Rad2Deg;

        return xyAngle >= 45f && xyAngle <= 135f && axisValues.x < buttonOuterEdge && axisValues.x > -buttonOuterEdge;
    }

    /// <summary>
    /// Down quadrant mirrors up: y at most -buttonCenterEdge, angle from -135 to -45 degrees
    /// inclusive and |x| below buttonOuterEdge, so (0.5, -0.5) counts as down.
    /// </summary>
    public bool IsDownButtonHovering()
    {
        if (!steamVRTrackedObject || steamVRTrackedObject.index == SteamVR_TrackedObject.EIndex.None || !SteamVR_Controller.Input((int)steamVRTrackedObject.index).connected)
            return false;

        Vector2 axisValues = SteamVR_Controller.Input((int)steamVRTrackedObject.index).GetAxis(EVRButtonId.k_EButton_Axis0);

        if (axisValues.y > -buttonCenterEdge)
            return false;

        float xyAngle = Mathf.Atan2(axisValues.y, axisValues.x) * Mathf.Rad2Deg;

        return xyAngle <= -45f && xyAngle >= -135f && axisValues.x < buttonOuterEdge && axisValues.x > -buttonOuterEdge;
    }

    /// <summary>
    /// Held state of any button on the current frame; false when disconnected.
    /// </summary>
    public bool IsDown(EVRButtonId buttonId)
    {
        if (steamVRTrackedObject && steamVRTrackedObject.index != SteamVR_TrackedObject.EIndex.None && SteamVR_Controller.Input((int)steamVRTrackedObject.index).connected)
            return SteamVR_Controller.Input((int)steamVRTrackedObject.index).GetPress(buttonId);
        return false;
    }

    /// <summary>
    /// True only on the frame the button goes down.
    /// </summary>
    public bool WasPressed(EVRButtonId buttonId)
    {
        if (steamVRTrackedObject && steamVRTrackedObject.index != SteamVR_TrackedObject.EIndex.None && SteamVR_Controller.Input((int)steamVRTrackedObject.index).connected)
            return SteamVR_Controller.Input((int)steamVRTrackedObject.index).GetPressDown(buttonId);
        return false;
    }

    /// <summary>
    /// True only on the frame the button is released.
    /// </summary>
    public bool WasReleased(EVRButtonId buttonId)
    {
        if (steamVRTrackedObject && steamVRTrackedObject.index != SteamVR_TrackedObject.EIndex.None && SteamVR_Controller.Input((int)steamVRTrackedObject.index).connected)
            return SteamVR_Controller.Input((int)steamVRTrackedObject.index).GetPressUp(buttonId);
        return false;
    }

    /// <summary>
    /// Trigger pull read from the x component of Axis1; reads 0 when disconnected.
    /// </summary>
    public float triggerValue
    {
        get
        {
            if (steamVRTrackedObject && steamVRTrackedObject.index != SteamVR_TrackedObject.EIndex.None && SteamVR_Controller.Input((int)steamVRTrackedObject.index).connected)
                return SteamVR_Controller.Input((int)steamVRTrackedObject.index).GetAxis(EVRButtonId.k_EButton_Axis1).x;
            return 0;
        }
    }

    /// <summary>
    /// Each pass updates the heartbeat, then either idles one frame or plays a burst of per-frame
    /// pulses lasting length seconds; a gap of gapLength seconds follows only when
    /// vibrationStrength is active and there is no slap, so slap bursts run back to back.
    /// </summary>
    private IEnumerator VibrationCoroutine()
    {
        // Base durations in seconds for a burst and a gap, before the multipliers and the speed
        // divisor are applied.
        float gapLength = 0.0111f;
        float gapQuanta = 0.0111f;
        float strength = 1f;
        float length = 0.0111f;
        float lengthQuanta = 0.0111f;

        float slapMagnitude = 0f;

        float stillCollisionStrength = 0f;

        while (true)
        {
            if (vibrationStrength > 0f && mainScript.useIntersectionVibration)
            {
                // Slowly varying phase built from mainScript's frame index and time; the cosine
                // keeps liveHeartRate between 1.0 and 1.2 times heartRate, e.g. 70 to 84 at the
                // default.
                float fluctuationVariable = 0.0333f * mainScript.currentFrameIndex * 0.007f * (1f + 0.7f * Mathf.Sin(0.004f * Time.time));
                liveHeartRate = heartRate * (1.1f + 0.1f * Mathf.Cos(fluctuationVariable));

                // Worked example at 75 beats per minute: period 0.8 s, half 0.4 s and first beat
                // 0.16 s, so heartSignal rises to 1 at 0.08 s, is back to 0 at 0.16 s, and stays 0
                // until the next period.
                float heartCyclePhase = Time.time % (60f / liveHeartRate);
                float heartCycleHalfLength = 0.5f * (60f / liveHeartRate);

                if (heartCyclePhase < heartCycleHalfLength)
                {
                    float firstBeatInterval = 0.4f * heartCycleHalfLength;
                    if (heartCyclePhase < firstBeatInterval)
                    {
                        heartSignal = Mathf.Sin(Mathf.PI * heartCyclePhase / firstBeatInterval);
                    }
                    else
                    {
                        heartSignal = 0f;
                    }
                }
                else
                {
                    heartSignal = 0f;
                }
            }
            else
            {
                heartSignal = 0f;
            }

            // Idles when nothing drives vibration or mainScript has the feature off; a slap that
            // is still decaying keeps the burst path running after vibrationStrength drops to 0.
            if ((vibrationStrength == 0f && slapMagnitude == 0f) || !mainScript.useIntersectionVibration)
            {
                previousVibrationStrength = vibrationStrength;
                yield return null;
            }
            else
            {
                float velocityMagnitude = velocity.magnitude;

                // Faster motion means shorter bursts: at speed 1 with both factors at 1, length is
                // 0.0111 / 2 = 0.00555 s, still one frame because the loop starts with i at 0.
                length = vibrationLengthMultiplier * lengthQuanta / (1f + vibrationVelocityFactor * velocityMagnitude);

                // Worked example: collisionDelta 0.12 and speed 2 with the default limits give
                // (0.12 − 0.08) × (2 − 1) = 0.04; below either limit the slap fades toward 0 at 15
                // per second.
                if (collisionDelta > collisionDeltaLimit && velocityMagnitude > slapVelocityLimit)
                {
                    slapMagnitude = (collisionDelta - collisionDeltaLimit) * (velocityMagnitude - slapVelocityLimit);
                }
                else
                {
                    slapMagnitude = Mathf.MoveTowards(slapMagnitude, 0f, 15f * Time.deltaTime);
                }

                // Advances by Time.deltaTime, so a burst lasts at least one frame and sends at
                // most one pulse per frame.
                for (float i = 0f; i < length; i += Time.deltaTime)
                {
                    // Without tracking, no pulse is sent for that pass, but the frame still passes.
                    if (steamVRTrackedObject && steamVRTrackedObject.index != SteamVR_TrackedObject.EIndex.None && SteamVR_Controller.Input((int)steamVRTrackedObject.index).connected && SteamVR_Controller.Input((int)steamVRTrackedObject.index).hasTracking)
                    {
                        if (vibrationStrength > 0f || slapMagnitude > 0f)
                        {
                            // The still-collision term is large only while the slap is small:
                            // slapMultiplier × slapMagnitude of 0 gives 1, 0.01 gives 0.5, and
                            // 0.02 or more gives 0, handing over to the slap term.
                            stillCollisionStrength = slapMultiplier * slapMagnitude;

                            stillCollisionStrength = stillCollisionStrength < 0.02f ? 50f * (0.02f - stillCollisionStrength) : 0f;

                            // Example: vibrationStrength 0.3, no slap, collisionDelta 0.05 and
                            // heartSignal 0 give 1 × (0.3 + 1 × 0.5) × 1 = 0.8, sent as 3199; Lerp
                            // clamps anything above 1 to 3999.
                            strength = vibrationStrengthFactor * (vibrationStrength + stillCollisionStrength * Mathf.Clamp01(10f * collisionDelta)) * (1f + heartSignal * heartBeatIntensity) + slapMultiplier * slapMagnitude;
                        }
                        else
                        {
                            // Ends the burst early once both drivers have reached zero.
                            break;
                        }

                        SteamVR_Controller.Input((int)steamVRTrackedObject.index).TriggerHapticPulse((ushort)Mathf.Lerp(0f, 3999f, strength), EVRButtonId.k_EButton_Axis0);

                        previousVibrationStrength = vibrationStrength;
                        yield return null;
                    }
                    else
                    {
                        yield return null;
                    }
                }

                if (vibrationStrength > 0f && slapMagnitude == 0f)
                {
                    // The gap shrinks with speed the same way the burst does, e.g. 0.0555 s at
                    // rest with the default settings.
                    gapLength = vibrationGapMultiplier * gapQuanta / (1f + vibrationVelocityFactor * velocity.magnitude);

                    previousVibrationStrength = vibrationStrength;
                    yield return new WaitForSeconds(gapLength);
                }
            }
        }
    }

    /// <summary>
    /// Pulses every frame at a fixed strength for length seconds; strength maps through Lerp onto 0
    /// to 3999, so values outside 0 to 1 are clamped, and disconnected frames send nothing but
    /// still count toward length.
    /// </summary>
    private IEnumerator LongVibration(float length, float strength)
    {
        for (float i = 0f; i < length; i += Time.deltaTime)
        {
            if (steamVRTrackedObject && steamVRTrackedObject.index != SteamVR_TrackedObject.EIndex.None && SteamVR_Controller.Input((int)steamVRTrackedObject.index).connected)
            {
                SteamVR_Controller.Input((int)steamVRTrackedObject.index).TriggerHapticPulse((ushort)Mathf.Lerp(0f, 3999f, strength), EVRButtonId.k_EButton_Axis0);
            }
            yield return null;
        }
    }

    /// <summary>
    /// Plays vibrationCount bursts of vibrationLength seconds with gapLength between them and no
    /// gap before the first, waiting for each burst through StartCoroutine; e.g. 3, 0.1 and 0.05
    /// take about 0.4 s, and a count of zero or less does nothing.
    /// </summary>
    private IEnumerator PulsedVibration(int vibrationCount, float vibrationLength, float gapLength, float strength)
    {
        strength = Mathf.Clamp01(strength);

        for (int i = 0; i < vibrationCount; i++)
        {
            if (i != 0)
            {
                yield return new WaitForSeconds(gapLength);
            }
            yield return StartCoroutine(LongVibration(vibrationLength, strength));
        }
    }
}
