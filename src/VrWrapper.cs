/*
 * Wraps VR availability checks and Vive controller input behind static probes whose results are
 * cached. This way, the OpenVR and SteamVR calls that can throw are tried only until they fail
 * once. Instance accessors first require OpenVR to be reachable, then map buttons and trackpad
 * axes of the left and right OpenVrController to panning, rotation, menu, play/pause and rewind
 * actions. VrScreenPointToRay builds a world-space ray from a screen point for a camera rendering
 * in stereo.
 */
using UnityEngine;
using UnityEngine.VR;



public class VrWrapper : MonoBehaviour
{
    /// <summary>
    /// These static flags are shared by every instance and are never reset. A single failure or
    /// success decides the answer for the rest of the run.
    /// </summary>
    private static bool isOpenVrAccessible = false;
    private static bool failedToAccessOpenVr = false;
    private static int hmdCheckCount = 0;
    private static bool isHmdPresent = false;
    private static bool isSteamVrAccessible = false;
    private static bool failedToAccessSteamVr = false;

    public OpenVrController leftVive;
    public OpenVrController rightVive;
    private Valve.VR.EVRButtonId panningButton = Valve.VR.EVRButtonId.k_EButton_ApplicationMenu;
    private Valve.VR.EVRButtonId rotationButton = Valve.VR.EVRButtonId.k_EButton_Grip;

    // Rewind two or ten times faster when rewinding with touch pad inside a dead circle (1st) or around the ring (2nd)
    public float rewindMultiplier = 10.0f;


	// Use this for initialization
	void Start ()
    {

	}




    /***********    Steam VR Presence Accessors    ***************/
    public static bool IsOpenVrAccessible()
    {
        // A successful OpenVR call is cached as available. Any exception is cached as unavailable,
        // so the call is never retried after it fails.
        if(isOpenVrAccessible)
        {
            return true;
        }
        if (failedToAccessOpenVr)
        {
            return false;
        }
        try
        {
            Valve.VR.OpenVR.IsHmdPresent();
            isOpenVrAccessible = true;
        }
        catch
        {
            failedToAccessOpenVr = true;
        }
        if (isOpenVrAccessible)
        {
            return true;
        }
        return false;
    }


    /// <summary>
    /// The first five calls each probe the hardware and increment the counter. From the sixth call
    /// on, the answer from the fifth call is returned without probing again.
    /// </summary>
    public static bool IsHmdConnected()
    {
        if(hmdCheckCount > 4)
        {
            return isHmdPresent;
        }

        // Unity's own VR device check comes first and needs no OpenVR call.
        if(UnityEngine.VR.VRDevice.isPresent && UnityEngine.VR.VRSettings.enabled)
        {
            hmdCheckCount++;
            isHmdPresent = true;
            return true;
        }

        if (isOpenVrAccessible)
        {
            hmdCheckCount++;
            isHmdPresent = Valve.VR.OpenVR.IsHmdPresent() && UnityEngine.VR.VRSettings.enabled;
            return isHmdPresent;
        }
        
        bool result = false;
        if(!failedToAccessOpenVr)
        {
            // This is the same single-attempt OpenVR probe as IsOpenVrAccessible, and it shares
            // the same failure flag.
            try
            {
                result = Valve.VR.OpenVR.IsHmdPresent() && UnityEngine.VR.VRSettings.enabled;
                isOpenVrAccessible = true;
            }
            catch
            {
                failedToAccessOpenVr = true;
            }
        }
        hmdCheckCount++;
        isHmdPresent =result;
        return result;
    }



    public static bool IsSteamVrAccessible()
    {
        if (isSteamVrAccessible)
        {
            return true;
        }
        if(!failedToAccessSteamVr)
        {
            try
            {
                
                // A null SteamVR instance counts as a failure, just like an exception, and is not
                // retried.
                if(SteamVR.instance != null)
                {
                    isSteamVrAccessible = true;
                }
                else
                {
                    failedToAccessSteamVr = true;
                }
            }
            catch
            {
                failedToAccessSteamVr = true;
            }
            if (isSteamVrAccessible)
            {
                return true;
            }
        }
        return false;
    }


    /***********    Input accessors    ***************/

    /// <summary>
    /// At least one vive controller (right, left) is connected and next used if HMD is detected in mainAnimationControlled
    /// </summary>
    /// <returns>Returns controllers availability</returns>
    public bool IsVrControllerPresent()
    {
        // The OpenVR check runs first, so the controllers are not queried when OpenVR is unusable.
        // The same guard appears in every accessor below.
        return (IsOpenVrAccessible() && (rightVive.IsConnected() || leftVive.IsConnected()));
    }



    public bool IsRightControllerPanning()
    {
        return (IsOpenVrAccessible() && rightVive.IsDown(panningButton));
    }



    public bool IsLeftControllerPanning()
    {
        return (IsOpenVrAccessible() && leftVive.IsDown(panningButton));
    }



    public bool IsRightControllerRotating()
    {
        return (IsOpenVrAccessible() && rightVive.IsDown(rotationButton));
    }



    public bool IsLeftControllerRotating()
    {
        return (IsOpenVrAccessible() && leftVive.IsDown(rotationButton));
    }



    public bool ToggleControlPanelButton()
    {
        return (IsOpenVrAccessible() && ( rightVive.WasUpButtonPressed() || leftVive.WasUpButtonPressed()) );
    }



    /// <summary>
    /// This reads the same up-button press as ToggleControlPanelButton, so one press triggers both
    /// actions.
    /// </summary>
    public bool ChangeLeapHandColor()
    {
        return (IsOpenVrAccessible() && (rightVive.WasUpButtonPressed() || leftVive.WasUpButtonPressed()));
    }



    /// <summary>
    /// Returns 1 only in the frame a down button was pressed on either controller, and 0 otherwise.
    /// </summary>
    public float PlayPauseAxis()
    {
        if(IsOpenVrAccessible())
        {
            if (rightVive.WasDownButtonPressed() || leftVive.WasDownButtonPressed())
            {
                return 1.0f;
            }
        }
        return 0f;
    }



    /// <summary>
    /// Each controller adds its scaled trackpad X value when its left or right trackpad button is
    /// held, and both hands add up. Example: a multiplier of 10 with the right controller's right
    /// button held at x = 0.5 gives 5.
    /// </summary>
    public float RewindAxis()
    {
        float axis = 0.0f;

        if(IsOpenVrAccessible())
        {
            if(rightVive.IsLeftButtonDown())
            {
                axis += rewindMultiplier * rightVive.GetTrackpadXAxis();
            }
            if (leftVive.IsLeftButtonDown())
            {
                axis += rewindMultiplier * leftVive.GetTrackpadXAxis();
            }
            if (rightVive.IsRightButtonDown())
            {
                axis += rewindMultiplier * rightVive.GetTrackpadXAxis();
            }
            if (leftVive.IsRightButtonDown())
            {
                axis += rewindMultiplier * leftVive.GetTrackpadXAxis();
            }
        }
        return axis;
    }




    /// <summary>
    /// Helper function to convert screen points to rays.
    /// 
    /// The Camera.ScreenPointToRay function assumes the whole screen describes
    /// the projection, but in VR this function will actually consider each eye independently.
    /// 
    /// See http://forum.unity3d.com/threads/camera-screenpointtoray-with-vr.260990/ for discussion.
    ///
    /// Find the center of gaze
    /// </summary>
    public static Ray VrScreenPointToRay(Vector2 screenPoint, Camera cam)
    {
        // Unity's object bool conversion catches both a missing and a destroyed camera. Either
        // way, the result is a default ray.
        if (!cam)
        {
            return new Ray();
        }

        Ray result;

        float width = 1.0f;
        float height = 1.0f;
        float x = 0.0f;
        float y = 0.0f;

        float screenAspect = (float)Screen.width / Screen.height;
        float stereoAspect = (float)VRSettings.eyeTextureWidth / VRSettings.eyeTextureHeight;
        if (screenAspect < stereoAspect)
        {
            width = 1.0f;
            x = 0.0f;
        }
        else
        {
            height = 1.0f;
            y = 0.0f;
        }

        // The origin is the camera shifted left by the stereo separation in its local space. The
        // direction maps the screen point to the -1..1 range on x and y at camera-space z = -1,
        // converts it to world space, then subtracts the camera position. For example, the screen
        // centre gives the camera's forward direction.
        result = new Ray(
            cam.transform.TransformPoint(Vector3.right * -cam.stereoSeparation),
            cam.cameraToWorldMatrix.MultiplyPoint(
                new Vector3(
                    2.0f * (width * screenPoint.x / Screen.width - 0.5f + x),
                    2.0f * (height * screenPoint.y / Screen.height - 0.5f + y),
                    -1)) - cam.transform.position);

        return result;
    }
}
