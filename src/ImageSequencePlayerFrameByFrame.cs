/*
 * Plays a numbered image sequence by loading the frame that MainAnimationController reports into a
 * texture and binding it to the materials. A frame can be a colour JPEG or a packed depth PNG,
 * read from disk, from an asset bundle or from Resources. For depth players with a headset
 * connected, Update also does two more things. It samples the current depth texture around each VR
 * controller to set a vibration strength. It also tracks the tracked objects' position, velocity,
 * fading intensity and jiggle, packs them at nine floats per object into objectMomentums, and
 * uploads that array to both materials when anything changed. Awake must run first: it builds the
 * textures, resolves paths, reads the depth camera intrinsics and sizes the state arrays.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System;

public class ImageSequencePlayerFrameByFrame : MonoBehaviour {

	/// <summary>
	/// Shader property names: the frame index, and a 1/0 flag telling the shader which channel pair
	/// of the depth texture holds the current frame.
	/// </summary>
	public const string frameNumberInShader = "_frameIndex";
	public const string evenFrameInShader = "_evenFrame";

	/// <summary>
	/// AddZeros pads every frame and bundle number to this many digits.
	/// </summary>
	public const int frameNumberDigits = 6;
	public const int frameWidth = 640;
	public const int frameHeight = 480;
	/// <summary>
	/// Bundles are named by the last frame number they hold, so RGB frame 6001 maps to bundle
	/// 012000: ((6001 - 1) / 6000 + 1) * 6000.
	/// </summary>
	private const int bundleRGBFileCount = 6000;
	private const int bundleDepthFileCount = 3000;
	private const float normalizedPixelWidth = 0.0015625f; // (4 / 2560) just to be sure, this avoids problems on some platforms
	private const float nearCutOff = 0.5f;
	private const float farCutOff = 5f;
	/// <summary>
	/// Height over width of the 640x480 frame, used to convert between width-normalised and
	/// height-normalised image coordinates.
	/// </summary>
	private const float inverseAspect = 3f / 4f;
	/// <summary>
	/// Multiplying a [0,1] channel by 256*255 gives its byte value times 256, so two channels form
	/// one 16-bit value; e.g. b = 1/255, a = 0 gives 256, and the 0.001 scale then makes 0.256.
	/// </summary>
	private const int depthValBigMult = 256 * 255;

	public string bundleName = "rgb006000.unity3d";

	public Material affectedMaterial;
	public Material affectedMaterialDepth;
	public Material affectedMaterialRGB;
	public string textureIdInShader;
	public bool isDepthFrame;
	public string folderPathInAssets;
	public string frameNamePrefix;
	public bool useAssetBundle;
	public AssetBundle bundle;
	TextAsset byteFile;
	public bool useResourceDepthTextures;

	string filePath;
	string bundlePath;
	public Texture2D currentFrame;
	Texture2D previousFrame;
	WWW www;

	MainAnimationController mainAnimationController;

	public bool useDistortion;
	public List<Transform> physicalObjects;
	public List<Transform> objectPool;
	private bool[] objectWasPresent;
	private float[] objectMomentums; // [0]: intensity, [1-3]: position, [4-6]: velocity, [7]: jiggle, [8]: jiggle time
	private float[] objectIntensity;
	private float[] objectJiggle;
	private float[] jigglePhase;
	private Vector3[] objectVelocity;
	public float velocityLimit = 0.5f;
	private float[] previousObjectIntensity;
	private Vector3[] previousObjectPosition;
	private Vector3[] previousObjectVelocity;
	[Range(0.0f, 1.0f)]
	public float jiggleTest = 1.0f;
	public float jiggleFreq = 17.0f;
	private bool hasAnyObjectBeenActivated;
	private float rightControllerIntersection;
	private float leftControllerIntersection;
	private int pixelX;
	private int pixelY;
	private float pixelDepthValue;
	private float projectedX;
	private float projectedY;
	private float cxIR;
	private float cyIR;
	private int boxLimXLow;
	private int boxLimXHigh;
	private int boxLimYLow;
	private int boxLimYHigh;
	private bool isEvenFrame;
	/// <summary>
	/// Starting at -1 makes the first Update differ from any real index, so the first frame is
	/// always loaded.
	/// </summary>
	private int previousFrameIndex = -1;
	private float[] previousColumnDepthValues;
	private float previousRowDepthValue;
	private float zStretchHorizontal;
	private float zStretchVertical;
	private float zLongestStretch;
	private Color depthPixel;
	public int rayRowCount = 11;
	public float intersectionRadius = 0.035f;
	/// <summary>
	/// Overwritten from intersectionRadius in ResetDistortionParameters, so the initial value only
	/// matters before that runs.
	/// </summary>
	private float intersectionRadiusSquared = 0.0009f;
	private float intersectionRadiusFactor = 1.0f;
	/// <summary>
	/// pixelRadius, pixelSkip, voxelEdgeLength and calculatedVertex are scratch values rewritten on
	/// each SphereAndMeshIntersectionStrength call.
	/// </summary>
	private int pixelRadius = 5;
	private int pixelSkip = 4;
	private float voxelEdgeLength = 0.1f;
	private float fIR = 1.0f;
	private float fovIR = 1.0f;
	private float maxDepth = 6f;
	private Vector3 calculatedVertex = Vector3.zero;
	public Vector3 distortionCenterOffset = Vector3.zero;

	// Use this for initialization
	public void Awake() {
		// Update and SphereAndMeshIntersectionStrength both dereference this controller without a
		// null check, so one must exist in the scene.
		this.mainAnimationController = FindObjectOfType(typeof(MainAnimationController)) as MainAnimationController;

		TextureFormat textureFormat;
		bool mipmap = false;
		bool linear = true;
		FilterMode filterMode;
		
		// Point filtering keeps each sampled depth texel's packed channel bytes exact instead of
		// blending neighbours into meaningless values.
		if (isDepthFrame) {
			textureFormat = TextureFormat.ARGB32;
			mipmap = false;
			filterMode = FilterMode.Point;
		} else {
			textureFormat = TextureFormat.RGB24;
			mipmap = false;
			filterMode = FilterMode.Bilinear;
		}
		currentFrame = new Texture2D(frameWidth, frameHeight, textureFormat, mipmap, linear);
		currentFrame.filterMode = filterMode;
		currentFrame.wrapMode = TextureWrapMode.Clamp;
		previousFrame = new Texture2D(frameWidth, frameHeight, textureFormat, mipmap, linear);
		previousFrame.filterMode = filterMode;
		previousFrame.wrapMode = TextureWrapMode.Clamp;

		// Colour frames replace the clamp mode set above with repeat.
		if (!isDepthFrame) {
			currentFrame.wrapMode = TextureWrapMode.Repeat;
			previousFrame.wrapMode = TextureWrapMode.Repeat;

			currentFrame.anisoLevel = 1;
			previousFrame.anisoLevel = 1;
		}

		filePath = Application.dataPath;
		bundlePath = filePath + "/";
		
		// Normalises the folder to start and end with a slash, e.g. "Frames" becomes "/Frames/"
		// and an empty string becomes "/".
		string relativePath = folderPathInAssets;
		if (folderPathInAssets.Length == 0 || folderPathInAssets[folderPathInAssets.Length - 1] != '/')
			relativePath = folderPathInAssets + '/';
		if (relativePath[0] != '/')
			relativePath = '/' + relativePath;
		
		filePath += relativePath;

		if (useAssetBundle) {
			// Bundles are loaded from the data folder root, not from the frame folder.
			bundle = AssetBundle.LoadFromFile(bundlePath + bundleName);
		}

		if (isDepthFrame) {
			maxDepth = affectedMaterial.GetFloat("_maxDepth");
			fovIR = affectedMaterial.GetFloat("_fovIR");
			cxIR = affectedMaterial.GetFloat("_cxIR");
			cyIR = affectedMaterial.GetFloat("_cyIR");
			// Focal length in width-normalised units from the field of view in degrees; a 90
			// degree fov gives 0.5 / tan(45°) = 0.5.
			fIR = (0.5f / Mathf.Tan(fovIR * Mathf.PI / 360.0f));
		}

		if (VrWrapper.IsSteamVrAccessible()) {
			// set different distortion center offset for HTC Vive
			if (SteamVR.instance != null && !string.IsNullOrEmpty(SteamVR.instance.hmd_ModelNumber) && SteamVR.instance.hmd_ModelNumber.Contains("Vive"))
				distortionCenterOffset = new Vector3(0f, -0.030f, 0.015f);
		}

		// Allocates the per-object and per-row arrays that Update and the intersection test index
		// into.
		ResetDistortionParameters();
	}

	/// <summary>
	/// Projects the sphere centre into the depth image with the pinhole intrinsics, then scans a
	/// square pixel box around it at a stride. Each valid sample is rebuilt as a 3D point, and
	/// every point inside the sphere adds a surface-area-like term. Returns 0 when the centre lies
	/// outside the depth range or the box misses the image.
	/// </summary>
	private float SphereAndMeshIntersectionStrength(Vector3 sphereCenter) {

		float intersectionStrength = 0f;
		int rayRowIndex = 0;
		// weird approximation is ported from the shader, since the code has to correspond to the real deal

		if (sphereCenter.z > nearCutOff && sphereCenter.z < maxDepth) {
			// convert to pixel coordinates in the texture map
			projectedX = sphereCenter.x * fIR / sphereCenter.z + cxIR;
			// fIR is in width units, so the vertical offset is divided by 3/4 to become a fraction
			// of the height.
			projectedY = ((sphereCenter.y * fIR) / sphereCenter.z) / inverseAspect + cyIR;

			intersectionRadiusFactor = intersectionRadius * fIR / sphereCenter.z;
			// E.g. radius 0.035, fIR 0.5 and depth 1 give a factor of 0.0175, and 640 * 0.0175 =
			// 11.2 rounds up to 12 pixels.
			pixelRadius = Mathf.CeilToInt(frameWidth * intersectionRadiusFactor);

			pixelX = (int)(projectedX * frameWidth);
			pixelY = (int)(projectedY * frameHeight);

			// Continues only if the box around the projected centre overlaps the image at all.
			if (pixelX - pixelRadius < frameWidth && pixelX > -pixelRadius && pixelY - pixelRadius < frameHeight && pixelY > -pixelRadius) {

				// Spaces samples so about rayRowCount of them span the box diameter; a radius of
				// 12 gives 25 / 11 + 1 = 3.
				pixelSkip = Mathf.Clamp(((2 * pixelRadius + 1) / rayRowCount) + 1, 1, 9);

				boxLimXLow = Mathf.Max(pixelX - pixelRadius, 0);
				boxLimXHigh = Mathf.Min(pixelX + pixelRadius, frameWidth - 1);
				boxLimYLow = Mathf.Max(pixelY - pixelRadius, 0);
				boxLimYHigh = Mathf.Min(pixelY + pixelRadius, frameHeight - 1);
				// Each depth image holds two consecutive frames: even indices use the b/a channels
				// and odd indices use r/g, matching the _evenFrame flag set in Update.
				isEvenFrame = mainAnimationController.currentFrameIndex % 2 == 0;

				for (int i = boxLimXLow; i <= boxLimXHigh; i += pixelSkip) {

					rayRowIndex = 0;
					// Resets the vertical neighbour for each new column, so stretch is never
					// measured across columns.
					previousRowDepthValue = 0;

					for (int j = boxLimYLow; j <= boxLimYHigh; j += pixelSkip) {

						depthPixel = currentFrame.GetPixel(i, j);
						
						if (isEvenFrame)
							pixelDepthValue = (0.001f * (depthPixel.b * depthValBigMult + depthPixel.a * 255f));
						else
							pixelDepthValue = (0.001f * (depthPixel.r * depthValBigMult + depthPixel.g * 255f));

						if (pixelDepthValue > nearCutOff && pixelDepthValue < maxDepth) {

							// Inverts the projection above: image offset times depth over focal
							// length, with y scaled back by the aspect.
							calculatedVertex.Set((i / (float)frameWidth - cxIR) * pixelDepthValue / fIR, inverseAspect * ((j / (float)frameHeight) - cyIR) * pixelDepthValue / fIR, pixelDepthValue);

							if ((calculatedVertex - sphereCenter).sqrMagnitude < intersectionRadiusSquared) {

								// World size of one sample step at this depth, since
								// normalizedPixelWidth is one pixel of the 640-wide frame; skip 3,
								// depth 1 and fIR 0.5 give 0.009375.
								voxelEdgeLength = pixelSkip * normalizedPixelWidth * (pixelDepthValue) / fIR;

								if (previousRowDepthValue > 0f)
									zStretchVertical = pixelDepthValue - previousRowDepthValue;
								else
									zStretchVertical = 0f;
								
								if (previousColumnDepthValues[rayRowIndex] > 0f)
									zStretchHorizontal = pixelDepthValue - previousColumnDepthValues[rayRowIndex];
								else 
									zStretchHorizontal = 0f;
									
								// Takes the larger signed depth change to the previous sample in
								// the column and the same row slot of the previous column.
								zLongestStretch = Mathf.Max(zStretchVertical, zStretchHorizontal);
								// Adds edge * sqrt(edge² + stretch²), the area of a tilted patch,
								// so steep surfaces count more; flat neighbours add just edge².
								intersectionStrength += voxelEdgeLength * Mathf.Sqrt(voxelEdgeLength * voxelEdgeLength + (zLongestStretch * zLongestStretch));
			
								// Neighbours are remembered only for samples inside the sphere;
								// any other sample stores 0 so the next one measures no stretch.
								previousColumnDepthValues[rayRowIndex] = pixelDepthValue;
								previousRowDepthValue = pixelDepthValue;

							} else {
									
								previousColumnDepthValues[rayRowIndex] = 0f;
								previousRowDepthValue = 0f;
							}
						} else {

							previousColumnDepthValues[rayRowIndex] = 0f;
							previousRowDepthValue = 0f;
						}
						
						rayRowIndex += 1;
						
						// Keeps the slot index inside the array, so extra samples in a column
						// share the last slot.
						if (rayRowIndex >= previousColumnDepthValues.Length)
							rayRowIndex -= 1;
					} // for j

				} // for i

				// Clears the slots the last column used, so the next call starts without stale
				// neighbours.
				for (int k = 0; k < Mathf.Min(rayRowIndex, previousColumnDepthValues.Length); ++k)
					previousColumnDepthValues[k] = 0f;
			}
		}

		return (100f * intersectionStrength);
	}

	/// <summary>
	/// Reallocates every per-object array for the current physicalObjects count, filled with zeros,
	/// and sizes the row buffer to twice rayRowCount. Call it again after either of these changes,
	/// because Update and the intersection test index these arrays directly.
	/// </summary>
	public void ResetDistortionParameters() {

		// set objectMomentums values to zero
		objectMomentums = new float[9 * physicalObjects.Count];
		for (int i = 0; i < objectMomentums.Length; ++i) 
			objectMomentums[i] = 0f;

		objectWasPresent = new bool[physicalObjects.Count];
		for (int i = 0; i < objectWasPresent.Length; ++i) 
			objectWasPresent[i] = false;
		
		objectIntensity = new float[physicalObjects.Count];
		for (int i = 0; i < objectIntensity.Length; ++i) 
			objectIntensity[i] = 0f;

		objectJiggle = new float[physicalObjects.Count];
		for (int i = 0; i < objectJiggle.Length; ++i) 
			objectJiggle[i] = 0f;

		jigglePhase = new float[physicalObjects.Count];
		for (int i = 0; i < jigglePhase.Length; ++i) 
			jigglePhase[i] = 0f;

		objectVelocity = new Vector3[physicalObjects.Count];
		for (int i = 0; i < objectVelocity.Length; ++i) 
			objectVelocity[i] = Vector3.zero;

		previousObjectIntensity = new float[physicalObjects.Count];
		for (int i = 0; i < previousObjectIntensity.Length; ++i) 
			previousObjectIntensity[i] = 0f;

		previousObjectPosition = new Vector3[physicalObjects.Count];
		for (int i = 0; i < previousObjectPosition.Length; ++i)
			previousObjectPosition[i] = Vector3.zero;

		previousObjectVelocity = new Vector3[physicalObjects.Count];
		for (int i = 0; i < previousObjectVelocity.Length; ++i) 
			previousObjectVelocity[i] = Vector3.zero;

		intersectionRadiusSquared = intersectionRadius * intersectionRadius;

		previousColumnDepthValues = new float[2 * rayRowCount];
		for (int i = 0; i < previousColumnDepthValues.Length; ++i) 
			previousColumnDepthValues[i] = 0f; 
	}

	// Update is called once per frame
	public void Update() {

		// Haptics and object distortion run only for the depth player with a headset connected.
		// Frame loading runs for every player when the index changes.
		int frameIndex = mainAnimationController.currentFrameIndex;

		if (isDepthFrame && VrWrapper.IsHmdConnected()) {

			// HMD distortion

			if (mainAnimationController.useIntersectionVibration && mainAnimationController.vrWrapper.IsVrControllerPresent()) {

				float intersectionVibration = 0f;

				// The vibration point is the controller position plus the centre offset rotated
				// into the controller's frame. collisionDelta is the change from
				// previousVibrationStrength.
				if (mainAnimationController.vrWrapper.rightVive.enabled) {
					intersectionVibration = SphereAndMeshIntersectionStrength(mainAnimationController.vrWrapper.rightVive.transform.position + mainAnimationController.vrWrapper.rightVive.transform.rotation * distortionCenterOffset);
					mainAnimationController.vrWrapper.rightVive.vibrationStrength = intersectionVibration;
					mainAnimationController.vrWrapper.rightVive.collisionDelta = mainAnimationController.vrWrapper.rightVive.vibrationStrength - mainAnimationController.vrWrapper.rightVive.previousVibrationStrength;
				} else if (mainAnimationController.vrWrapper.rightVive.vibrationStrength > 0f) {
					mainAnimationController.vrWrapper.rightVive.vibrationStrength = 0f;
					mainAnimationController.vrWrapper.rightVive.previousVibrationStrength = 0f;
					mainAnimationController.vrWrapper.rightVive.collisionDelta = 0f;
				}

				if (mainAnimationController.vrWrapper.leftVive.enabled) {
					intersectionVibration = SphereAndMeshIntersectionStrength(mainAnimationController.vrWrapper.leftVive.transform.position + mainAnimationController.vrWrapper.leftVive.transform.rotation * distortionCenterOffset);
					mainAnimationController.vrWrapper.leftVive.vibrationStrength = intersectionVibration;
					mainAnimationController.vrWrapper.leftVive.collisionDelta = mainAnimationController.vrWrapper.leftVive.vibrationStrength - mainAnimationController.vrWrapper.leftVive.previousVibrationStrength;
				} else if (mainAnimationController.vrWrapper.leftVive.vibrationStrength > 0f) {
					mainAnimationController.vrWrapper.leftVive.vibrationStrength = 0f;
					mainAnimationController.vrWrapper.leftVive.previousVibrationStrength = 0f;
					mainAnimationController.vrWrapper.leftVive.collisionDelta = 0f;
				}
			} else {
				mainAnimationController.vrWrapper.rightVive.vibrationStrength = 0f;
				mainAnimationController.vrWrapper.rightVive.previousVibrationStrength = 0f;
				mainAnimationController.vrWrapper.rightVive.collisionDelta = 0f;
				mainAnimationController.vrWrapper.leftVive.vibrationStrength = 0f;
				mainAnimationController.vrWrapper.leftVive.previousVibrationStrength = 0f;
				mainAnimationController.vrWrapper.leftVive.collisionDelta = 0f;
			}

			// OBJECT DISTORTION

			if (mainAnimationController.useDistortion) {
				// Acts only on transitions: it zeroes the state and pushes the empty array and the
				// enable flag to both materials.
				if (!useDistortion) {
					if (mainAnimationController.vrWrapper.IsVrControllerPresent() || OculusDisabler.leapIsPresent) {
						useDistortion = true;
						ResetDistortionParameters();
						affectedMaterial.SetFloatArray("_objectMomentums", objectMomentums);
						affectedMaterialRGB.SetFloatArray("_objectMomentums", objectMomentums);
						affectedMaterial.SetInt("_distortionEnabled", 1);
						affectedMaterialRGB.SetInt("_distortionEnabled", 1);
					}
				}
			} else {
				if (useDistortion) {
					useDistortion = false;
					ResetDistortionParameters();
					affectedMaterial.SetFloatArray("_objectMomentums", objectMomentums);
					affectedMaterialRGB.SetFloatArray("_objectMomentums", objectMomentums);
					affectedMaterial.SetInt("_distortionEnabled", 0);
					affectedMaterialRGB.SetInt("_distortionEnabled", 0);
				}
			}

			if (useDistortion) {

				// HACK! When starting Leap, the physicalObjects may be VR controllers and not Leap hands when they are at their prefab default positions.
				if (OculusDisabler.leapIsPresent) {
					// Hard-codes four tracked slots, filled from pool entries 2 to 5 with Leap or
					// 0 and 1 without it. Intensities are zeroed so swapped-in objects fade in.
					if (physicalObjects[0] != objectPool[2]) {
						physicalObjects[0] = objectPool[2];
						physicalObjects[1] = objectPool[3];
						physicalObjects[2] = objectPool[4];
						physicalObjects[3] = objectPool[5];
						objectMomentums[0 * 9 + 0] = objectIntensity[0] = 0f;
						objectMomentums[1 * 9 + 0] = objectIntensity[1] = 0f;
						objectMomentums[2 * 9 + 0] = objectIntensity[2] = 0f;
						objectMomentums[3 * 9 + 0] = objectIntensity[3] = 0f;
					}
				} else {
					if (physicalObjects[0] != objectPool[0]) {
						physicalObjects[0] = objectPool[0];
						physicalObjects[1] = objectPool[1];
						physicalObjects[2] = null;
						physicalObjects[3] = null;
						objectMomentums[0 * 9 + 0] = objectIntensity[0] = 0f;
						objectMomentums[1 * 9 + 0] = objectIntensity[1] = 0f;
						objectMomentums[2 * 9 + 0] = objectIntensity[2] = 0f;
						objectMomentums[3 * 9 + 0] = objectIntensity[3] = 0f;
					}
				}

				bool updateNeeded = false;

				for (int i = 0; i < physicalObjects.Count; ++i) {

					// Null slots, such as 2 and 3 without Leap, are skipped, and their momentums
					// stay as last written.
					if (!physicalObjects[i])
						continue;

					// Finite-difference velocity, capped at length 5.
					objectVelocity[i] = Vector3.ClampMagnitude((physicalObjects[i].position - previousObjectPosition[i]) / Time.deltaTime, 5f);

					objectMomentums[i * 9 + 1] = physicalObjects[i].position.x;
					objectMomentums[i * 9 + 2] = physicalObjects[i].position.y;
					objectMomentums[i * 9 + 3] = physicalObjects[i].position.z;

					objectMomentums[i * 9 + 4] = objectVelocity[i].x;
					objectMomentums[i * 9 + 5] = objectVelocity[i].y;
					objectMomentums[i * 9 + 6] = objectVelocity[i].z;
					
					if (physicalObjects[i].gameObject.activeInHierarchy) {

						if (objectIntensity[i] < 1f) {
							// Fades in at 2 per second, so full intensity takes half a second.
							objectIntensity[i] = Mathf.MoveTowards(objectIntensity[i], 1f, 2.0f * Time.deltaTime);
							updateNeeded = true;
						}

						float velocity = objectVelocity[i].magnitude;
						if (velocity > this.velocityLimit) {
							if (objectJiggle[i] < 1f) {
								// The target grows with speed over the limit; e.g. speed 1.0 with
								// limit 0.5 targets 0.75, approached at 7 per second.
								objectJiggle[i] = Mathf.MoveTowards(objectJiggle[i], Mathf.Clamp01(1.5f * (velocity - this.velocityLimit)), 7.0f * Time.deltaTime);
								updateNeeded = true;
							}
						} else {
							if (objectJiggle[i] > 0f) {
								objectJiggle[i] = Mathf.MoveTowards(objectJiggle[i], 0f, 1.0f * Time.deltaTime);
								updateNeeded = true;
							}
						}

						// Button presses jiggle the controllers
						if (i == 0 && mainAnimationController.vrWrapper.rightVive.enabled && mainAnimationController.vrWrapper.rightVive.triggerValue > OpenVrController.triggerThreshold) {
							// A pulled trigger sets a jiggle floor of 0.6 times the trigger value.
							objectJiggle[i] = Mathf.Max(objectJiggle[i], 0.6f * mainAnimationController.vrWrapper.rightVive.triggerValue);
							updateNeeded = true;
						}

						if (i == 1 && mainAnimationController.vrWrapper.leftVive.enabled && mainAnimationController.vrWrapper.leftVive.triggerValue > OpenVrController.triggerThreshold) {
							objectJiggle[i] = Mathf.Max(objectJiggle[i], 0.6f * mainAnimationController.vrWrapper.leftVive.triggerValue);
							updateNeeded = true;
						}

						if (objectIntensity[i] > 0f && physicalObjects[i].position != previousObjectPosition[i])
							updateNeeded = true;

					} else {

						if (objectIntensity[i] > 0f) {
							objectIntensity[i] = Mathf.MoveTowards(objectIntensity[i], 0f, 2.0f * Time.deltaTime);
							updateNeeded = true;
						}

						if (objectJiggle[i] > 0f) {
							objectJiggle[i] = Mathf.MoveTowards(objectJiggle[i], 0f, 1.0f * Time.deltaTime);
						}
					}

					// Slot 0 of the object's block is written only when the intensity moved.
					if (previousObjectIntensity[i] != objectIntensity[i]) {
						objectMomentums[i * 9 + 0] = objectIntensity[i];
						updateNeeded = true;
					}

					if (objectMomentums[i * 9 + 0] > 0f && objectJiggle[i] > 0f)
						updateNeeded = true;

					// The jiggle frequency is jiggleFreq / (jiggle + 0.1), e.g. 170 at 0 and about
					// 15.5 at 1. When jiggle changes, the phase offset is shifted so the wave's
					// argument stays continuous instead of jumping.
					if (objectJiggle[i] != objectMomentums[i * 9 + 7]) {
						float currentPhase = (jiggleFreq * Time.time / (objectMomentums[i * 9 + 7] + 0.1f) + jigglePhase[i]) % (2f * Mathf.PI);
						float newFreqTime = (jiggleFreq * Time.time / (objectJiggle[i] + 0.1f)) % (2f * Mathf.PI);
						jigglePhase[i] = currentPhase - newFreqTime;
					}

					objectMomentums[i * 9 + 7] = objectJiggle[i];
					objectMomentums[i * 9 + 8] = (jiggleFreq * Time.time / (objectMomentums[i * 9 + 7] + 0.1f) + jigglePhase[i]); // sin(5t) looks like an earthquake, rather use a base frequency
					
					if (objectIntensity[i] == 0f)
						objectWasPresent[i] = false;
					else
						objectWasPresent[i] = true;

					previousObjectIntensity[i] = objectIntensity[i];
					previousObjectPosition[i] = physicalObjects[i].position;
				}

				// The arrays go to the GPU only on frames where some object's values changed.
				if (updateNeeded) {
					affectedMaterial.SetFloatArray("_objectMomentums", objectMomentums);
					affectedMaterialRGB.SetFloatArray("_objectMomentums", objectMomentums);
				}
			}
		}

		// With threaded loading, the disk reads below are skipped but the texture is still rebound
		// every frame.
		if (previousFrameIndex != frameIndex || mainAnimationController.threadedImageLoad) {
				
			if (!isDepthFrame) {
				
				// E.g. frame 42 with prefix "f" reads "f000042.jpg".
				string zeros = AddZeros(frameIndex);
				string imageName = frameNamePrefix + zeros + ".jpg";

				if (!useAssetBundle) {
					if (!mainAnimationController.threadedImageLoad)
						currentFrame.LoadImage(System.IO.File.ReadAllBytes(filePath + imageName));
				} else {
					LoadImageFromBundle(frameNamePrefix + zeros, frameIndex);
				}

				affectedMaterial.SetTexture(textureIdInShader, currentFrame);
				affectedMaterialRGB.SetTexture(textureIdInShader, currentFrame);
				
				if (previousFrame != null)
					previousFrame = null;
				
				previousFrame = currentFrame;
				
			} else {

				// Two frame indices share one depth image: 1 and 2 map to 1, 3 and 4 map to 2.
				int actualFrame = (frameIndex + 1) / 2;
				string zeros = AddZeros(actualFrame);
				string imageName = frameNamePrefix + zeros + ".raw.png";

				// Resources paths have no extension, and the loaded asset replaces the allocated
				// texture.
				if (useResourceDepthTextures) {
					imageName = "depth/" + frameNamePrefix + zeros + ".raw";
					currentFrame = null;
					currentFrame = Resources.Load(imageName, typeof(Texture2D)) as Texture2D;
				} else if (useAssetBundle) {
					LoadImageFromBundle(frameNamePrefix + zeros + ".raw", actualFrame);
				} else {
					if (!mainAnimationController.threadedImageLoad)
						currentFrame.LoadImage(System.IO.File.ReadAllBytes(filePath + imageName));
				}
				
				affectedMaterial.SetTexture(textureIdInShader, currentFrame);
				affectedMaterial.SetFloat(frameNumberInShader, frameIndex);
				
				affectedMaterialRGB.SetTexture(textureIdInShader, currentFrame);

				if (frameIndex % 2 == 0) {
					affectedMaterial.SetFloat(evenFrameInShader, 1.0f);
					affectedMaterialRGB.SetFloat(evenFrameInShader, 1.0f);
				} else {
					affectedMaterial.SetFloat(evenFrameInShader, 0.0f);
					affectedMaterialRGB.SetFloat(evenFrameInShader, 0.0f);
				}
				
				previousFrame = currentFrame;
			}

			previousFrameIndex = frameIndex;
		}
	}

	/// <summary>
	/// Finds the bundle whose range covers imageIndex. If it differs from the open one, the old
	/// bundle and its loaded objects are unloaded and the new one is opened. The named TextAsset's
	/// bytes are then decoded into currentFrame. E.g. depth image 3001 maps to ((3000 / 3000) + 1)
	/// * 3000, giving "dep006000.unity3d".
	/// </summary>
	void LoadImageFromBundle(string imageName, int imageIndex) {

		string requestedBundle;
		
		if (isDepthFrame)
			requestedBundle = AddZeros(((imageIndex - 1) / bundleDepthFileCount + 1) * bundleDepthFileCount);
		else
			requestedBundle = AddZeros(((imageIndex - 1) / bundleRGBFileCount + 1) * bundleRGBFileCount);

		// Characters 3 to 8 hold the number after the three-letter prefix, e.g. "006000" from
		// "rgb006000.unity3d".
		if (requestedBundle != bundleName.Substring(3, 6)) {
			bundleName = (isDepthFrame ? "dep" : "rgb") + requestedBundle + ".unity3d";
			if (bundle)
				bundle.Unload(true);
			bundle = AssetBundle.LoadFromFile(bundlePath + bundleName);
		}
		
		if (bundle) {
			byteFile = bundle.LoadAsset(imageName, typeof(TextAsset)) as TextAsset;
			if (byteFile) {
				currentFrame.LoadImage(byteFile.bytes);
				// The TextAsset is released once decoded, so only the texture keeps the frame.
				Resources.UnloadAsset(byteFile);
			} else
				Debug.LogError("Frame " + imageIndex + ". Couldn't find " + imageName + " from " + bundlePath + bundleName);
		} else
			Debug.LogError("Failed to load " + bundlePath + bundleName);
	}

	/// <summary>
	/// Left-pads to frameNumberDigits, e.g. 42 becomes "000042". Numbers that already have six or
	/// more digits are returned unchanged, because the default loop does not run.
	/// </summary>
	string AddZeros(int number) {
		string zeros = number.ToString();
		switch (frameNumberDigits - zeros.Length) {
			case 0: zeros = string.Empty + zeros; break;
			case 1: zeros = "0" + zeros; break;
			case 2: zeros = "00" + zeros; break;
			case 3: zeros = "000" + zeros; break;
			case 4: zeros = "0000" + zeros; break;
			case 5: zeros = "00000" + zeros; break;
			default: while (zeros.Length < frameNumberDigits) { zeros = "0" + zeros; } break;
		}
		return zeros;
	}
}
