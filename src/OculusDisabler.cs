/*
 * Chooses the camera setup at start depending on whether VrWrapper reports a connected headset,
 * and tracks whether a Leap Motion device is present in the static leapIsPresent flag. Start hooks
 * LeapListener's handlers to the Leap controller's events when a LeapServiceProvider is found,
 * then starts LeapPoller, which reads the controller's IsConnected for about ten seconds. Both
 * paths write the same flags.
 */
using UnityEngine;
using System.Collections;
using Leap;
using Leap.Unity;
using System;

public class OculusDisabler : MonoBehaviour 
{
	public GameObject normalCameras;
	public GameObject allOculusCameras;
	public GameObject blurMesh;

	public GameObject leapCamera;

	public GameObject oculusCamera;
	public GameObject oculusBlurCamera;


    public GameObject eyeGameobject;
    public GameObject earGameobject;

    public GameObject mainDisplayHelp;

    public LeapServiceProvider leapService;

    /// <summary>
    /// Being static, it is shared by every instance and written by both the listener callbacks and
    /// the poller.
    /// </summary>
    public static bool leapIsPresent = false;
    public LeapListener leapListener = new LeapListener();

    public class LeapListener 
    {
        public bool leapIsConnected;

        public void OnConnect(object sender, DeviceEventArgs args)
        {
            Debug.Log("Leap Motion Connected");
            leapIsConnected = true;
            leapIsPresent = true;
        }

        public void OnDeviceLost(object sender, DeviceEventArgs args)
        {
            Debug.Log("Leap Motion Lost");
            leapIsConnected = false;
            leapIsPresent = false;
        }
        public void OnDisconnect(object sender, ConnectionLostEventArgs args)
        {
            Debug.Log("Leap Motion Disconnected");
            leapIsConnected = false;
            leapIsPresent = false;
        }
    }

	void Start ()
    { 
        if( VrWrapper.IsHmdConnected() )
		{

            if (mainDisplayHelp)
            {
                mainDisplayHelp.SetActive(true);
            }

            // Without SteamVR, the ear object is parented to the eye object and zeroed, so it
            // follows the eye's position and rotation.
            if ( VrWrapper.IsSteamVrAccessible() == false && eyeGameobject && earGameobject )
            {
                earGameobject.transform.parent = eyeGameobject.transform;
                earGameobject.transform.localPosition = Vector3.zero;
                earGameobject.transform.localRotation = Quaternion.identity;
            }


            leapService = FindObjectOfType<LeapServiceProvider>();

            if (leapService)
            {
                // Any exception from the Leap library is swallowed, so Start still reaches
                // StartCoroutine.
                try
                {
                    if (leapService.GetLeapController() != null)
                    {
                        leapService.GetLeapController().Device += leapListener.OnConnect;
                        leapService.GetLeapController().DeviceLost += leapListener.OnDeviceLost;
                        leapService.GetLeapController().Disconnect += leapListener.OnDisconnect;

                    }
                }
                catch
                {
                }
            }

            leapCamera.SetActive(false);

			if( allOculusCameras )
				allOculusCameras.SetActive(false);

		}else
		{
			// allOculusCameras is deactivated in both branches. Only the headset branch also shows
			// the help display and turns off leapCamera.
			if(allOculusCameras )
				allOculusCameras.SetActive(false);
			
		}

        StartCoroutine(LeapPoller());
	}

    /// <summary>
    /// Reads IsConnected at 0.1 s and then once a second up to 10.1 s, stopping early once
    /// connected or if the first read threw. A device that connects at 3.5 s is seen at 4.1 s. When
    /// no headset is found, leapService keeps its inspector value, so polling can still run.
    /// </summary>
    System.Collections.IEnumerator LeapPoller()
    {
        yield return new WaitForSeconds(0.1f);

        if (leapService != null && leapListener != null)
        {
            bool failedToAccessLeapLibrary = false;
            try
            {
                if (leapService.GetLeapController() != null)
                {
                    leapListener.leapIsConnected = leapService.GetLeapController().IsConnected;
                    leapIsPresent = leapListener.leapIsConnected;
                }
            }
            catch (Exception)
            {
                failedToAccessLeapLibrary = true;
            }

            for (int i = 0; i < 10; i++)
            {
                if ( leapListener.leapIsConnected == true || failedToAccessLeapLibrary == true)
                    break;

                yield return new WaitForSeconds(1f);

                if (leapService.GetLeapController() != null)
                {
                    leapListener.leapIsConnected = leapService.GetLeapController().IsConnected;
                    leapIsPresent = leapListener.leapIsConnected;
                }
            }
        }
    }
}
