using UnityEngine;

[RequireComponent(typeof(CharacterController))]


public class TranslateCamera : MonoBehaviour 
{

    private float rotationX;
    private float speed;
    public float walkSpeed = 1F;

    public float mouseDragSensitivity = 2F;
    public float mousewheelSensitivity = 3F;
    public float mousewheelMaxSpeed = 12F;

	public bool limitDiagonalSpeed;

    private float mouseWheelInput;
    private float zTarget;
    private float inputModifyFactor;

    private Vector3 moveDirection = Vector3.zero;
    private Vector3 forward = Vector3.zero;
    private Vector3 rotationChange = Vector3.zero; 
    private Vector3 controllerForwardVector = Vector3.forward; 
    private Vector3 tempVector = Vector3.zero;
    private Quaternion extraRotation = Quaternion.identity;

    private MainAnimationController mainScript;
    private CharacterController controller;
    
    private MouseLook mouseLook; 
    private Transform myTransform;

	void Start () 
    {
        mainScript = GameObject.FindObjectOfType(typeof(MainAnimationController)) as MainAnimationController; 
		controller = GetComponent<CharacterController>();
        mouseLook = GetComponent<MouseLook>();
        myTransform = transform;
        speed = walkSpeed;

        if (VrWrapper.IsHmdConnected() && VrWrapper.IsSteamVrAccessible())
        {
            string device = string.Empty;
            try 
            {
                // The model number can throw when SteamVR is not ready; the empty default then
                // keeps the standard mapping.
                device = SteamVR.instance.hmd_ModelNumber;
            }
            catch {}
            if (!string.IsNullOrEmpty(device))
            {
                if (device.Contains("Oculus"))
                {
                    // For Oculus headsets the controller's up axis, tilted 90 degrees about x, is
                    // taken as its pointing direction.
                    controllerForwardVector = Vector3.up; 
                    extraRotation = Quaternion.Euler(90, 0, 0);
                    // rotation applied for oculus devices, so that the controller pointing forward maps to the expected direction. 
                }
            }
        }
	}

	void Update()
    {
		// Get Input.
		float inputX = Input.GetAxis("Horizontal");
        float inputVert = Input.GetAxis("UpDown");
        float inputZ = Input.GetAxis("Vertical");

        // A) left mouse button drag translation      
        if (Input.GetKey(KeyCode.Mouse0) && !mainScript.isSliderDragged() && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl) && !mainScript.vrWrapper.IsVrControllerPresent())
            
		{
                inputX -= mouseDragSensitivity * Mathf.Clamp(Input.GetAxis("Mouse X"), -8, 8);  // Mouse x mouse y is the mouse vector
                inputVert -= mouseDragSensitivity * Mathf.Clamp(Input.GetAxis("Mouse Y"), -8, 8);
                
                // these values get clamped because if the drag is too fast, it slides around the screen seemingly on its own, which is a hard-to-use jitter
                // clamping feels cleaner to move, though it limits the max speed
		}

        // B) mouse wheel control logic
        mouseWheelInput += Input.GetAxis("Mouse ScrollWheel") * mousewheelSensitivity;
        
        // C) middle mouse button or control + left mouse button drag moves forward/backward
        if (!mainScript.isSliderDragged())
        {
            if (Input.GetKey(KeyCode.Mouse2) || (Input.GetKey(KeyCode.Mouse0) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))) )
		    {
                if (!mainScript.vrWrapper.IsVrControllerPresent())
                {
                    inputZ -= mouseDragSensitivity * Mathf.Clamp(Input.GetAxis("Mouse X"), -8, 8);
                }
            }
        }

		
        // Prevent user from speeding up while moving diagonally.
		inputModifyFactor = (inputX != 0.0f && inputZ != 0.0f && limitDiagonalSpeed) ? .7071f : 1.0f; // 1/ root(2)

        // Smoothly update the curve target based on the mouse-wheel control function 
        zTarget = Mathf.Lerp(0F, mouseWheelInput, mousewheelMaxSpeed * Time.fixedDeltaTime);
        mouseWheelInput -= zTarget; 

        // Allow forward/backward (unity's world z move) if the target is desirable
        if (Mathf.Abs(mouseWheelInput) < 0.1f || Mathf.Abs(mouseWheelInput) > 50f)
        { 
            mouseWheelInput = 0f;
        }
        else 
        { 
            inputZ += zTarget;
        }

        moveDirection = new Vector3(inputX, inputVert, inputZ); // then only rotate it - rotate every dimension {forward, up, side}

        // apply hmd forward-relative move inputs:
        forward.Set(myTransform.forward.x, myTransform.forward.y, myTransform.forward.z);
        forward.Normalize();
        // Input is rotated into the camera's facing, so forward always follows the view or
        // headset.
        moveDirection = Quaternion.LookRotation(forward) * moveDirection * speed * inputModifyFactor;

   		// D) vr controller control logic
   		if (mainScript.vrWrapper.IsVrControllerPresent())
   		{
            if (mainScript.vrWrapper.IsRightControllerPanning())
            {
                // Controller velocity is subtracted, so pulling the hand back moves forward; each
                // hand adds at most 5 units.
                moveDirection -= Vector3.ClampMagnitude(Quaternion.LookRotation(forward) * mainScript.vrWrapper.rightVive.GetVelocity(), 5.0f); 
            }
            if (mainScript.vrWrapper.IsLeftControllerPanning())
            {
                moveDirection -= Vector3.ClampMagnitude(Quaternion.LookRotation(forward) * mainScript.vrWrapper.leftVive.GetVelocity(), 5.0f); 
            }
            
            rotationChange = Vector3.zero;
            if (mainScript.vrWrapper.IsRightControllerRotating())
            {
                tempVector = extraRotation * mainScript.vrWrapper.rightVive.GetRotationChange() * controllerForwardVector;
                // x is mirrored so that turning the controller turns the view the same way.
                tempVector.x = -tempVector.x;
                rotationChange += tempVector;
            }
            if (mainScript.vrWrapper.IsLeftControllerRotating())
            {
                tempVector = extraRotation * mainScript.vrWrapper.leftVive.GetRotationChange() * controllerForwardVector;
                tempVector.x = -tempVector.x;
                rotationChange += tempVector;
            }

            if (rotationChange.x != 0f || rotationChange.y != 0f)
            {   
                // A rotation change of 1 gives 30 degrees; pitch is clamped to MouseLook's limits
                // so MouseLook stays in sync.
                rotationX = transform.localEulerAngles.y - 30f * rotationChange.x;
                mouseLook.rotationY += 30f * rotationChange.y;
                mouseLook.rotationY = Mathf.Clamp (mouseLook.rotationY, mouseLook.minimumY, mouseLook.maximumY);
        		transform.localEulerAngles = new Vector3(-(mouseLook.rotationY), rotationX, 0);
            }
   		}
        // moveDirection is a speed; multiplying by deltaTime makes motion independent of frame
        // rate.
        controller.Move(moveDirection * Time.deltaTime);
	}
}
