using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Text;
using UnityEngine;
using UnityEngine.VR;
using System;

public class MainAnimationController : MonoBehaviour {
	public GameObject mainMesh;
	public int frameRate = 30;
	private int initialFrameRate = 30;
	public int maxFrames = 2048;	//For ONI captures, there are actually roughly 5500 Frames.  
												//However, the VR headset only displays the standard 2048.
	private const int startAudioFrameIndex = 30;
	private const float sliderAudioMuteThreshold = 0.15f;
	private const float FPSUpdateInterval = 0.5f;
	public int currentFrameIndex = 1;

	public float volume = 1f;
	public float timeSinceFrameChange;
	public float floatFrameIndex;
	public float audioFrameDisplay;
	public bool freeviewMode = true;
	public bool isPlaying = true;
	private bool playPausedAxisInUse = false;


	public float stepKeyWaitTime = 0.2f;
	public int fastForwardAdder = 500; // Number of frames to move per second while moving the slider
	public bool skipEverySecondFrame = false;
	
	private float fastForwardInput;
	private float playPauseInput;
	private bool rewindAxisInUse = false;
	private bool fastForwardButtonWasDown = false;
	private float stepKeyPressedTime;
	private UISlider mSlider;
	public bool frameStepKeyDown;
	private float frameStepDeltaTime;
	private int incrementFrames;
	private float sliderValue;
	private bool changingSlider;
	private float sliderLastChanged = 0f;
	private UITogglePlayPause playPauseScript;

	private UISprite playSprite;
	private UISprite pauseSprite;

	public string audioBundleName = "audio.unity3d";
	public bool enableAudio = false;
	public bool forceAudioSync = false;
	private bool audioAttached;
	private AttachedAudio myAudio = new AttachedAudio();
	private bool audioInitialized;

	public OculusDisabler disabler;
	public bool threadedImageLoad = true;
	private ThreadedImageLoader imageLoader;
	public Announcements announce;
	private bool oculusPresent;
	private GameObject menuParent;
	private GameObject framerateDisplay;
	private GameObject controlPanel;
	private GameObject backgroundPanel;
	private GameObject ovrCameraBlur;
	private GameObject ovrCamera;
	private UILabel framerateLabel;
	private float FPSAccum = 0; // FPS accumulated over the interval
	private int FPSFrames = 0; // Frames drawn over the interval
	private float FPSTimeleft = FPSUpdateInterval; // Left time for current interval
	private Camera[] leapCameras = new Camera[2];

	public Material oniMaterial;
	public Shader freeviewShader;
	public Shader flatShader;

	public List <Material> handMaterials = new List<Material>();
	private float originalQuadSize = 1.01694f;
	public string shaderQuadPropertyName;
	public Transform firstPersonController;
	public VrWrapper vrWrapper;
	public bool useDistortion = true;
	public bool useIntersectionVibration = true;
	public bool vrControllerStatusChanged;
	private bool previousIsVrControllerPresent;
	public SkinnedMeshRenderer leftHandMesh;
	public SkinnedMeshRenderer rightHandMesh;
	public GameObject quadBackground;
	public Vector3 openVrHmdStartPosition = new Vector3(0,-1.2f,0.15f);
	private Dictionary<Light, LightShadows> lightDict = new Dictionary<Light, LightShadows>();
	public Camera leftLeapCamera;
	public Camera rightLeapCamera;
	public int handColorID;
	private void Awake() {
		audioAttached = GetComponent("AudioSource");
		vrWrapper = GetComponent<VrWrapper> ();
	}

	// Use this for initialization
	void Start () {
		announce = FindObjectOfType(typeof(Announcements)) as Announcements;
		menuParent = GameObject.Find ("HelpTexts");
		framerateDisplay = GameObject.Find ("FramerateDisplay");
		controlPanel = GameObject.Find ("SliderAndButton");
		backgroundPanel = GameObject.Find ("BackgroundPanel");
		ovrCamera = GameObject.Find ("OVRCamera");
		ovrCameraBlur = GameObject.Find("OVRCameraBlur");

		//Get all the lights and disable their shadows if needed
		Light[] lightComponents = FindObjectsOfType<Light>();
		if(lightComponents != null) {
			foreach(Light lightScript in lightComponents) {
				lightDict [lightScript] = lightScript.shadows;
			}
		}

	
		if (menuParent) {
			menuParent.SetActive (false);
		}

		if (backgroundPanel) {
			backgroundPanel.SetActive (false);
		}

		if (leftLeapCamera) {
			leapCameras [0] = leftLeapCamera;
		}
		if (rightLeapCamera) {
			leapCameras [1] = rightLeapCamera;
		}

		if (framerateDisplay) {
			framerateDisplay.SetActive (false);
			framerateLabel = framerateDisplay.GetComponent<UILabel>();
		}
			
		FPSTimeleft = FPSUpdateInterval;

		imageLoader = GetComponent<ThreadedImageLoader> ();
		playPauseScript = FindObjectOfType<UITogglePlayPause>();
		if (playPauseScript) {
			playSprite = playPauseScript.playSprite;
			pauseSprite = playPauseScript.pauseSprite;
		}
		if (!imageLoader)
		{
			UnityEngine.Debug.LogError(typeof(ThreadedImageLoader) + " was not found from gameobject " + gameObject.name);
			enabled = false;
			return;
		}
		
		//Hide the cursor outside the editor:
		if (!Application.isEditor) {
			Cursor.visible = false;
		}

		mSlider = FindObjectOfType(typeof(UISlider)) as UISlider;
		mSlider.sliderValue = 1.0f / maxFrames;
		mSlider.eventReceiver = gameObject;

		initialFrameRate = frameRate;

		disabler = FindObjectOfType<OculusDisabler>();

		if(VrWrapper.IsHmdConnected()) {
			VRSettings.showDeviceView = false;
			if (firstPersonController) {
				if (VrWrapper.IsSteamVrAccessible ()) {
					firstPersonController.position = openVrHmdStartPosition;
				}
				float startX = 345f;
				firstPersonController.rotation = Quaternion.Euler (new Vector3 (startX, 0, 0));
				MouseLook ml = FindObjectOfType<MouseLook> ();
				if (ml) {
					ml.rotationY = 360 - startX;
				}

			}
			oculusPresent = true;
			StartCoroutine (LeapMotionAndVrControllersAnnouncement ());
			StartCoroutine (InitOculusBlurCamera ());

		}

		if (announce) {
			announce.Announce ("Use mouse buttons and arrow keys\nto move camera. Press F1 for help.", oculusPresent ? 12 : 7, 30);
		} 
		string noAudioError = string.Empty;
		string storagePath = imageLoader.getTarPath (ref noAudioError);

		if (audioAttached) {
			if (GetComponent<AudioSource>()) {
				
				bool initializeAudio = false;
				
				AssetBundle myLoadedAssetBundle = null;
				if(File.Exists(storagePath + audioBundleName)) {
					myLoadedAssetBundle = AssetBundle.LoadFromFile(storagePath + audioBundleName);	
				}
				else {
					initializeAudio = true;
				}
				
				if (myLoadedAssetBundle) {
				   AudioClip audioClip = null;
				   if(myLoadedAssetBundle.mainAsset.GetType() == typeof(AudioClip)) {
						try {
							audioClip = myLoadedAssetBundle.mainAsset as AudioClip;
						}	
						catch(UnityException e) {
							initializeAudio = true;
							UnityEngine.Debug.LogError(e);
						}
						if(audioClip) {
								GetComponent<AudioSource>().clip = audioClip;
					   }
						else {
							initializeAudio = true;
						}
					}
					else {
							initializeAudio = true;
					}
				}  
				else {
					initializeAudio = true;
				}
				
				if(initializeAudio) {
					announce.Announce ("Could not load the file \n" + audioBundleName + " at \n" + storagePath + ",\naudio disabled.", 10000, 60);
					UnityEngine.Debug.LogError("Could not load the file " + audioBundleName + " at " + storagePath + ", audio disabled.");
					enableAudio = false;
				}
				
			}	
			myAudio.attachedAudioSource = GetComponent<AudioSource>();
			myAudio.fps = frameRate;
			myAudio.frameIndex = 0;
			myAudio.attachedAudioSource.Stop();
		}

		
		if(noAudioError != string.Empty) {
			announce.Announce (noAudioError, 10000, noAudioError.Split('\n').Length*15);
		}
	
		
		if (oniMaterial && oniMaterial.HasProperty(shaderQuadPropertyName)) {
			originalQuadSize = oniMaterial.GetFloat (shaderQuadPropertyName);
		}

		StartCoroutine(StartAudio());


		if (!oculusPresent && disabler) {
			if (disabler.normalCameras) {
				if (disabler.normalCameras.transform.parent) {
					disabler.normalCameras.transform.parent.position = new Vector3 (0, 0, 0.15f);
				}
			}
		}
	}
	IEnumerator LeapMotionAndVrControllersAnnouncement() {
		yield return new WaitForSeconds (2f);
		if (vrWrapper.IsVrControllerPresent () && (OculusDisabler.leapIsPresent)) {
			announce.Announce ("If you want Interactive Skin to react with\nVR controllers, unplug Leap Motion", oculusPresent ? 12 : 7, 30);
		}
	}
	IEnumerator InitOculusBlurCamera() {
		yield return new WaitForSeconds (0.1f);
		if (VrWrapper.IsHmdConnected ()) { 
			if (ovrCameraBlur && disabler && disabler.blurMesh) {
				ovrCameraBlur.SetActive (disabler.blurMesh.activeSelf);
			}
		}
	}

	IEnumerator OculusVsyncCheck() {
		yield return new WaitForSeconds(0.02f);
	}
	
	private IEnumerator StartAudio() {
		while(currentFrameIndex < startAudioFrameIndex) {
			yield return null;
		}
		if(audioAttached && enableAudio) {
			myAudio.frameIndex =  floatFrameIndex - 1;
			if (myAudio.frameIndex < 0)
				myAudio.frameIndex = 0;
			myAudio.Sync();
			myAudio.UnMute();
			myAudio.Play();
			audioInitialized = true;
		}
	}
	
	//Callback for the slider.
	void OnSliderChange(float val) {	//val = 0...1
		if(isSliderDragged()) {
			sliderValue = val;
		}
		changingSlider = true;
	}
	
	public void updateSliderPosition(int playheadPosition, int totalFrames) {
		if(mSlider == null)
        {
            mSlider = FindObjectOfType(typeof(UISlider)) as UISlider;
        }
		mSlider.sliderValue = (float) playheadPosition / totalFrames;
        
	}
	
	public bool isSliderDragged() {
		if (mSlider) {
            if(mSlider.isThumbDown || mSlider.pressedTrack)
			{
                return 
				Input.GetKey(KeyCode.Mouse0) ||
				Input.GetKey(KeyCode.Mouse1) ||
				Input.GetKey(KeyCode.Mouse2);
			}
		}
		return false;	
	}

	private void StepFramesWhenPlaying(float deltaTime, float frameRate) {
		timeSinceFrameChange+= deltaTime;
		floatFrameIndex = currentFrameIndex + timeSinceFrameChange;
		if(timeSinceFrameChange > 0) 
			incrementFrames = Mathf.FloorToInt(timeSinceFrameChange * frameRate);
		else
			incrementFrames = -Mathf.FloorToInt(Mathf.Abs(timeSinceFrameChange) * frameRate);
		currentFrameIndex += incrementFrames;
		if(incrementFrames != 0)
			timeSinceFrameChange = timeSinceFrameChange - incrementFrames / frameRate;
	}

	void OnApplicationQuit() {
		if (oniMaterial && oniMaterial.HasProperty(shaderQuadPropertyName)) {
			oniMaterial.SetFloat (shaderQuadPropertyName, originalQuadSize);
		}
	}

	// Update is called once per frame
	void Update () {
		if (vrWrapper.IsVrControllerPresent() != previousIsVrControllerPresent) {
			vrControllerStatusChanged = true;
		} else {
			vrControllerStatusChanged = false;
		}
		// Exit the program 
		if(Input.GetKeyDown(KeyCode.Escape)) {
			if (imageLoader) {
				imageLoader.BeginColorThreadQuit ();
			}
			Process.GetCurrentProcess ().Kill ();
		}

		if (Input.GetKeyDown (KeyCode.F8) && VrWrapper.IsHmdConnected ()) {


			VRSettings.showDeviceView = !VRSettings.showDeviceView;

			if (disabler && disabler.mainDisplayHelp) {
				disabler.mainDisplayHelp.SetActive (!VRSettings.showDeviceView);
			}
		}

		if (Input.GetKeyDown (KeyCode.F11)) {
			if (vrWrapper.IsVrControllerPresent () || OculusDisabler.leapIsPresent) {
				useDistortion = !useDistortion;
				if (useDistortion) {
					announce.Announce ("Interactive Skin turned on", oculusPresent ? 5 : 3, 15);

				} else {
					announce.Announce ("Interactive Skin turned off", oculusPresent ? 5 : 3, 15);
				}
			} else {
				announce.Announce ("No VR controllers or Leap Motion is\npresent, cannot use Interactive Skin", oculusPresent ? 5 : 3, 15);
			}
		}

		if (Input.GetKeyDown (KeyCode.F12)) {
			
			if (vrWrapper.IsVrControllerPresent ()) {
				useIntersectionVibration = !useIntersectionVibration;
				if (useIntersectionVibration) {
					announce.Announce ("Haptics turned on", oculusPresent ? 5 : 3, 15);
				} else {
					announce.Announce ("Haptics turned off", oculusPresent ? 5 : 3, 15);
				}
			} else {
				announce.Announce ("No VR controllers are\npresent, cannot use Haptics", oculusPresent ? 5 : 3, 15);
			}
		}
		
		// Press the P key to switch between 3D and 2D
		if(Input.GetKeyDown(KeyCode.P) && mainMesh) {
			MeshRenderer[] renderers = mainMesh.transform.GetComponentsInChildren<MeshRenderer>();
			for (int i = 0; i < 2; i++) {

				if (i == 1 && disabler && disabler.blurMesh) {
					renderers = disabler.blurMesh.transform.GetComponentsInChildren<MeshRenderer>(true);
				}
				if (freeviewMode) {
					if (firstPersonController) {
						if (VrWrapper.IsHmdConnected () && VrWrapper.IsSteamVrAccessible ()) {
							firstPersonController.position = openVrHmdStartPosition;
						} else {
							firstPersonController.position = Vector3.zero;
						}
						firstPersonController.rotation = Quaternion.identity;
					}
					if (i == 0 && oniMaterial && oniMaterial.HasProperty (shaderQuadPropertyName)) {
						oniMaterial.SetFloat (shaderQuadPropertyName, 1.05f);
					}
					foreach (MeshRenderer rend in renderers) {
						rend.material.shader = flatShader;
					}
				} else {
					if (firstPersonController && VrWrapper.IsHmdConnected () && VrWrapper.IsSteamVrAccessible ()) {
						firstPersonController.position = openVrHmdStartPosition;
						firstPersonController.rotation = Quaternion.identity;
					}
					if (i == 0 && oniMaterial && oniMaterial.HasProperty (shaderQuadPropertyName)) {
						oniMaterial.SetFloat (shaderQuadPropertyName, originalQuadSize);
					}
					foreach (MeshRenderer rend in renderers) {
						rend.material = oniMaterial;
					}	
				}
			}
			freeviewMode = !freeviewMode;
			if (freeviewMode) {
				announce.Announce ("Switched to Hologram Video Mode", oculusPresent ? 5 : 3, 15);
			} else {
				announce.Announce ("Switched to 2D Video Mode", oculusPresent ? 5 : 3, 15);
				}
			
			if (lightDict != null) {
				foreach (Light lightComponent in lightDict.Keys) {
					if (freeviewMode) {
						lightComponent.shadows = lightDict [lightComponent];
					} else {
						lightComponent.shadows = LightShadows.None;
					}
				}
			}
			if (menuParent) {
				Transform menuTransform = menuParent.transform.FindChild ("FreeviewToggle");
				if (menuTransform) {
					UILabel menuLabel = menuTransform.gameObject.GetComponent<UILabel> ();
					if (menuLabel) {
						if (freeviewMode) {
							menuLabel.text = "Switch to 2D Video";
						} else {
							menuLabel.text = "Switch to Hologram Video";
						}
					}
				}
			}
		}

		// Press the H key to cycle the hand color
		if((Input.GetKeyDown(KeyCode.H) || vrWrapper.ChangeLeapHandColor()) && disabler) {
			handColorID = (handColorID + 1) % 3;
			if (handMaterials [handColorID]) {
				if (leftHandMesh) {
					leftHandMesh.material = handMaterials [handColorID];
				}
				if (rightHandMesh) {
					rightHandMesh.material = handMaterials [handColorID];
				}
			}

		}

		if (Input.GetKeyDown(KeyCode.T)) {
		}
		
		// Press F1 to toggle help menu
		if(Input.GetKeyDown(KeyCode.F1)) {
			if (menuParent) {
				menuParent.SetActive (!menuParent.activeSelf);
			}
			if (backgroundPanel) {
				backgroundPanel.SetActive (!backgroundPanel.activeSelf);
			}
		}

		if (vrControllerStatusChanged) {
			if (menuParent) {
				bool vrControllersPresent = vrWrapper.IsVrControllerPresent();
				UILabel menuLabel;
				Transform menuTransform = menuParent.transform.FindChild ("FunctionKeys");
				if (menuTransform) {
					menuLabel = menuTransform.gameObject.GetComponent<UILabel> ();
					if (menuLabel) {
						if (vrControllersPresent) {
							menuLabel.text = "ESC\nF 1\nF4\nBACKSPACE\nVR Trackpad Up\nP";
						} else {
							menuLabel.text = "ESC\nF 1\nF4\nBACKSPACE\nRETURN\nP";
						}
					}
				} 
				menuTransform = menuParent.transform.FindChild ("ControlKeys");
				if (menuTransform) {
					menuLabel = menuTransform.gameObject.GetComponent<UILabel> ();
					if (menuLabel) {
						if (vrControllersPresent) {
							menuLabel.text = "VR Trackpad  Down\nVR Trackpad Right\nVR Trackpad  Left\nQ- and E-keys\nVR Rotate Button\nVR Move Button\n  ";
						} else {
							menuLabel.text = "ESC\nF 1\nF4\nBACKSPACE\nRETURN\nP";
						}
					}
				} 
			}
		}

		// Press enter to toggle controlpanel
		if(controlPanel) {
			if(Input.GetKeyDown(KeyCode.Return) || vrWrapper.ToggleControlPanelButton()) {
				controlPanel.SetActive(!controlPanel.activeSelf);
				if (menuParent) {
					Transform menuTransform = menuParent.transform.FindChild ("VideoControls");
					if (menuTransform) {
						UILabel menuLabel = menuTransform.gameObject.GetComponent<UILabel> ();
						if (menuLabel) {
							if (controlPanel.activeSelf) {	
								menuLabel.text = "Hide Control Panel";
							} else {
								menuLabel.text = "Show Control Panel";

								if (!vrWrapper.IsVrControllerPresent ()) {
									announce.Announce ("Press RETURN to show Control Panel", oculusPresent ? 5 : 3, 15);
								}
							}
						}
					}
				}

				if (vrWrapper.rightVive && vrWrapper.rightVive.hideTimelineButton) {
					if (controlPanel.activeSelf) {	
						vrWrapper.rightVive.hideTimelineButton.text = "Hide";
					} else {
						vrWrapper.rightVive.hideTimelineButton.text = "Show";
					}
				}
				if (vrWrapper.leftVive && vrWrapper.leftVive.hideTimelineButton) {
					if (controlPanel.activeSelf) {	
						vrWrapper.leftVive.hideTimelineButton.text = "Hide";
					} else {
						vrWrapper.leftVive.hideTimelineButton.text = "Show";
					}
				}
			}
		}

		if(framerateLabel) {
			// Press backspace to toggle the framerate display
			if(Input.GetKeyDown(KeyCode.Backspace)) {
				framerateDisplay.SetActive(!framerateDisplay.activeSelf);
				if (menuParent) {
					Transform menuTransform = menuParent.transform.FindChild ("Framerate");
					if (menuTransform) {
						UILabel menuLabel = menuTransform.gameObject.GetComponent<UILabel> ();
						if (menuLabel) {
							if (framerateDisplay.activeSelf) {	
								menuLabel.text = "Hide Framerate";
							} else {
								menuLabel.text = "Show Framerate";
							}
						}
					}
				}
			}
			
			FPSTimeleft -= Time.deltaTime;
			FPSAccum += Time.timeScale / Time.deltaTime;
			++FPSFrames;
			// Interval ended - update GUI text and start new interval
			if( FPSTimeleft <= 0.0 ) {
				float fps = FPSAccum/FPSFrames;
				framerateLabel.text = ((int)fps).ToString();
				FPSTimeleft = FPSUpdateInterval;
				FPSAccum = 0.0f;
				FPSFrames = 0;
			}
		}
		
		if (Input.GetKeyDown(KeyCode.F4) && disabler && disabler.blurMesh)
		{
			disabler.blurMesh.SetActive(!disabler.blurMesh.activeSelf);
			if (VrWrapper.IsHmdConnected()) {
				Camera[] allCameras = null;
				bool leapImageActive = (!ovrCamera && (rightLeapCamera && leftLeapCamera && leftLeapCamera.enabled));
				if(leapImageActive) {
					allCameras = leapCameras;
				}
				else {
					if (ovrCamera) {
						allCameras = ovrCamera.GetComponentsInChildren<Camera>();				
					}
				}
				if (allCameras != null) {
					if(!leapImageActive) {
						if (ovrCameraBlur) {
							ovrCameraBlur.SetActive(disabler.blurMesh.activeSelf);
						}
					}
					if (disabler.blurMesh.activeSelf) {
						foreach (Camera cam in allCameras) {
							cam.clearFlags = CameraClearFlags.Skybox;
						}
					} else {
						foreach (Camera cam in allCameras) {
							cam.clearFlags = CameraClearFlags.SolidColor;
						}
					}
				}
			}
			if (menuParent) {
				Transform menuTransform = menuParent.transform.FindChild ("BlurMesh");
				if (menuTransform) {
					UILabel menuLabel = menuTransform.gameObject.GetComponent<UILabel> ();
					if (menuLabel) {
						if (disabler.blurMesh.activeSelf) {	
							menuLabel.text = "Disable Edge Blur";
						} else {
							menuLabel.text = "Enable Edge Blur";
						}
					}
				}
			}
		}	

		playPauseInput = 0f;
		if(vrWrapper.IsVrControllerPresent()) {
			playPauseInput = vrWrapper.PlayPauseAxis();
		}
		if (playPauseInput == 0) {
			playPauseInput = Input.GetAxisRaw ("PlayPause");
		}
		if(playPauseInput == 0)
		{
			playPausedAxisInUse = false;
		}
		else if (!playPausedAxisInUse) {
			playPausedAxisInUse = true;
			if(isPlaying) {
				Stop ();
			}
			else {
				Play ();
			}
		}
		
		fastForwardInput = 0f;
		if(vrWrapper.IsVrControllerPresent()) {
			fastForwardInput = vrWrapper.RewindAxis();
		}
		if(fastForwardInput == 0) {
			fastForwardInput = Input.GetAxisRaw("FastForwardRewind");
		}
		fastForwardButtonWasDown = false;
		if(fastForwardInput == 0)
		{
			rewindAxisInUse = false;
		}
		else 
		{	
			if (!rewindAxisInUse) {
				rewindAxisInUse = true;
				fastForwardButtonWasDown = true;
			}
			// Mute the audio while moving backward or forward
			if(enableAudio) {
				myAudio.attachedAudioSource.volume = 0;
				sliderLastChanged = 0;
			}
		}

		if (!isPlaying) {
			stepKeyPressedTime += Time.deltaTime;
			frameStepKeyDown = false;
		
			if(fastForwardButtonWasDown && fastForwardInput > 0 && currentFrameIndex  < maxFrames) {
				currentFrameIndex++;
				stepKeyPressedTime = 0;
				frameStepKeyDown = true;
			}
			
			if(fastForwardButtonWasDown && fastForwardInput < 0) {
				currentFrameIndex--;
				if(skipEverySecondFrame) {
					currentFrameIndex--;
				}
				stepKeyPressedTime = 0;
				frameStepKeyDown = true;
			}
			if(!frameStepKeyDown && stepKeyPressedTime > stepKeyWaitTime) {
				if(fastForwardInput > 0 && currentFrameIndex < maxFrames) {
					frameStepDeltaTime = Time.deltaTime;
					frameStepKeyDown = true;
				}
				if(fastForwardInput < 0) {
					frameStepDeltaTime = -Time.deltaTime;
					frameStepKeyDown = true;
				}
				if(frameStepKeyDown) {
					StepFramesWhenPlaying(frameStepDeltaTime, initialFrameRate);	
				}
			}
		}
		else {
			if(!changingSlider) {
				frameStepKeyDown = false;
				if(fastForwardInput > 0 && currentFrameIndex  < maxFrames) { //Forwards, but not past max frame
					currentFrameIndex += (int)( Mathf.Abs(fastForwardInput) * fastForwardAdder * Time.deltaTime);
					stepKeyPressedTime = 0;
					frameStepKeyDown = true;
				}
				
				if(fastForwardInput < 0) { //Reverse
					currentFrameIndex -= (int)( Mathf.Abs(fastForwardInput) * fastForwardAdder * Time.deltaTime);
					stepKeyPressedTime = 0;
					frameStepKeyDown = true;
				}
				StepFramesWhenPlaying(Time.deltaTime, frameRate);
			}

			if(enableAudio) {
				if(currentFrameIndex >= maxFrames) {
					myAudio.attachedAudioSource.volume = 0;
					myAudio.frameIndex = maxFrames - 1;
					myAudio.Sync();
				}
				else {
#if !VIVEDEV
					if(forceAudioSync) {
						ForceAudioSync ();
					}
	#endif
					myAudio.attachedAudioSource.volume = volume * Mathf.Clamp01(10f * (sliderLastChanged - sliderAudioMuteThreshold));
				}
			}
		}
		if(changingSlider) {
			sliderLastChanged = 0;
			currentFrameIndex = (int) Mathf.Clamp(mSlider.sliderValue * maxFrames, 1, maxFrames);
			floatFrameIndex = currentFrameIndex;
			myAudio.frameIndex = currentFrameIndex-1;
			myAudio.Sync();
		}
		if(skipEverySecondFrame) {
			if(currentFrameIndex % 2 == 1) {
				currentFrameIndex += 1;
			}
		}

		if(currentFrameIndex > maxFrames || currentFrameIndex < 1) {
			if(!isSliderDragged() && isPlaying) {
				currentFrameIndex = 1;
				floatFrameIndex = 1;
			}
			else {
				if(currentFrameIndex > maxFrames) {
					currentFrameIndex = maxFrames;
					floatFrameIndex = maxFrames;
				}
				else {
					currentFrameIndex = 1;
					floatFrameIndex = 1;
				}
			}
			sliderLastChanged = sliderAudioMuteThreshold;
			UpdateAudio();
		}

		if(mSlider.pressedTrack && changingSlider) {
			sliderLastChanged = 0;
			currentFrameIndex = (int) Mathf.Clamp(mSlider.sliderValue * maxFrames, 1, maxFrames);
			floatFrameIndex = currentFrameIndex;
			myAudio.frameIndex = currentFrameIndex-1;
			myAudio.Sync();
		}
		if(!changingSlider) {
			sliderLastChanged += Time.deltaTime;
	    	mSlider.sliderValue=  (float) currentFrameIndex / maxFrames;
		}
		changingSlider = false;
		if (threadedImageLoad) {
			imageLoader.SetTextures (currentFrameIndex);
		}
		previousIsVrControllerPresent = vrWrapper.IsVrControllerPresent ();
	}
	private void ForceAudioSync() {
		float diff = myAudio.attachedAudioSource.time - (floatFrameIndex - 1) / frameRate;
		if(!myAudio.attachedAudioSource.isPlaying || (diff < -sliderAudioMuteThreshold || diff > sliderAudioMuteThreshold)) {
			UpdateAudio();
		}
	}
	
	/*
		Call these from control script
	*/
	public void Play() {
		stepKeyPressedTime = 0;
		frameRate = initialFrameRate;
		if(enableAudio) {
			myAudio.frameIndex = currentFrameIndex - 1;
			myAudio.Sync();
			myAudio.UnMute();
			myAudio.Play();
		}
		playSprite.enabled = false;
		pauseSprite.enabled = true;
		isPlaying = true;
		UpdateHelpMenuRewindText ();
		if (vrWrapper.leftVive) {
			if (vrWrapper.leftVive.playQuad) {
				vrWrapper.leftVive.playQuad.enabled = false;
			}
			if (vrWrapper.leftVive.pauseQuad) {
				vrWrapper.leftVive.pauseQuad.enabled = true;
			}
		}
		if (vrWrapper.rightVive) {
			if (vrWrapper.rightVive.playQuad) {
				vrWrapper.rightVive.playQuad.enabled = false;
			}
			if (vrWrapper.rightVive.pauseQuad) {
				vrWrapper.rightVive.pauseQuad.enabled = true;
			}
		}
	}

	public void Stop() {
		stepKeyPressedTime = 0;
		if(isPlaying) {
			frameRate = 0;
			if(enableAudio) {
				myAudio.Stop();
			}
		}
		playSprite.enabled = true;
		pauseSprite.enabled = false;
		isPlaying = false;
		UpdateHelpMenuRewindText ();
		if (vrWrapper.leftVive) {
			if (vrWrapper.leftVive.playQuad) {
				vrWrapper.leftVive.playQuad.enabled = true;
			}
			if (vrWrapper.leftVive.pauseQuad) {
				vrWrapper.leftVive.pauseQuad.enabled = false;
			}
		}
		if (vrWrapper.rightVive) {
			if (vrWrapper.rightVive.playQuad) {
				vrWrapper.rightVive.playQuad.enabled = true;
			}
			if (vrWrapper.rightVive.pauseQuad) {
				vrWrapper.rightVive.pauseQuad.enabled = false;
			}
		}
	}

	private void UpdateHelpMenuRewindText() {
		if (menuParent) {
			Transform menuTransform = menuParent.transform.FindChild ("RewindTexts");
			if (menuTransform) {
				UILabel menuLabel = menuTransform.gameObject.GetComponent<UILabel> ();
				if (menuLabel) {
					if (isPlaying) {
						menuLabel.text = "Fast Forward\nRewind";
					} else {
						menuLabel.text = "Frame Forward\nFrame Backward";
					}
				}
			}
		}
	}
	private void UpdateAudio() {
		if(enableAudio && audioAttached) {
			if(changingSlider) {
				myAudio.Stop();
			}
			else {
				if(isPlaying && audioInitialized) {
					myAudio.frameIndex =  floatFrameIndex - 1;
					if (myAudio.frameIndex < 0)
						myAudio.frameIndex = 0;
					myAudio.Sync();
					myAudio.Play();
				}
				else {
					myAudio.Stop();
				}
			}
		}
	}
}
