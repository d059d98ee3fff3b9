/*
 * Turns the scene's MouseLook on only while the navigation mouse buttons are held, and forces it
 * off when a VR controller is present. Both MainAnimationController and MouseLook are found once
 * in Start, so each must exist in the scene.
 */
using UnityEngine;

public class MouseNavigate : MonoBehaviour 
{
	public Transform target;
	public float distance = 5.0F;
	public float xSpeed = 120.0F;
	public float ySpeed = 120.0F;
	
	public float yMinLimit = -20;
	public float yMaxLimit = 80;
	
	public float distanceMin = .5F;
	public float distanceMax = 15F;

    private MainAnimationController mainScript;
    private MouseLook mouseLookScript;

	void Start () 
    {
        mainScript = GameObject.FindObjectOfType(typeof(MainAnimationController)) as MainAnimationController; 
        mouseLookScript = GameObject.FindObjectOfType(typeof(MouseLook)) as MouseLook;

		if (GetComponent<Rigidbody>())
        {
			GetComponent<Rigidbody>().freezeRotation = true;
        }
	}

    /// <summary>
    /// When a VR controller is present, MouseLook is switched off and the method returns before any
    /// mouse input is read.
    /// </summary>
    void LateUpdate() 
    {
        //Right mouse button, or left mouse button with an alt key held, enables camera navigation while pressed

        if (mainScript.vrWrapper.IsVrControllerPresent())
        {
            if (mouseLookScript.enabled)
            {
                mouseLookScript.enabled = false;
            }
            return; 
        }

        if (Input.GetKey(KeyCode.Mouse1) || (Input.GetKey(KeyCode.Mouse0) && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.AltGr))) )
        {
            // MouseLook is not switched on while a UI slider is being dragged. If it is already
            // on, it stays on until the buttons are released.
            if (!mouseLookScript.enabled && !mainScript.isSliderDragged())
            { 
                mouseLookScript.enabled = true;
            }
        }
        else 
        {
            if (mouseLookScript.enabled)
            {
                mouseLookScript.enabled = false;
            }
        }
	}
	
	/// <summary>
	/// Wraps the angle by a single step of 360, then clamps it. For example, -400 with limits -20
	/// and 80 becomes -40, then -20.
	/// </summary>
	public static float ClampAngle(float angle, float min, float max) 
    {
		if (angle < -360)
			angle += 360;
		if (angle > 360)
			angle -= 360;
		return Mathf.Clamp (angle, min, max);
	}
}
