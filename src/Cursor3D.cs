/*
 * Keeps a 3D cursor object at the point where a ray from the mouse position hits the NGUI layer,
 * and hides it when a VR controller is present. Start finds the MainAnimationController, creates
 * and scales the cursor from the prefab, and caches its mesh renderer and the UICamera on
 * rayCamera. LateUpdate then checks the controller state, matches the cursor's rotation to the
 * camera, and moves the cursor.
 */
using UnityEngine;

public class Cursor3D : MonoBehaviour 
{
    public bool isOculusCursor; 

    public GameObject cursorPrefab;
    public GameObject uiCameraRoot;

    public float cursorScale = 1.0F; //controls the scale of the cursor

    private UICamera[] cameras; 
    private MainAnimationController mainScript;

    private GameObject instancedCursor;
    private MeshRenderer cursorMesh;    // used to keep track/disable it if vr
    
    public Camera rayCamera;
    private UICamera uiCamera;

    private RaycastHit hit;
    private Vector3 mouseInputCoordinates = Vector3.zero;

    void Start()
	{
        mainScript = GameObject.FindObjectOfType(typeof(MainAnimationController)) as MainAnimationController; 
        // Later code uses instancedCursor and cursorMesh every frame, so cursorPrefab must be
        // assigned before Start runs.
        instancedCursor = Instantiate(cursorPrefab) as GameObject; 
        instancedCursor.transform.localScale = new Vector3 (cursorScale, cursorScale, cursorScale);
        cursorMesh = instancedCursor.GetComponentInChildren<MeshRenderer>(); 
       
       if (uiCameraRoot)
       {
           cameras = uiCameraRoot.GetComponentsInChildren<UICamera>();
       }

       if (rayCamera)
       {
           uiCamera = rayCamera.GetComponent<UICamera>();
       }
    }

	void LateUpdate () 
    {   
        // The show/hide work runs only on frames where vrControllerStatusChanged is set. With a
        // controller present, the early return also skips moving the cursor on that frame.
        if (mainScript && mainScript.vrControllerStatusChanged)
        {
            if (mainScript.vrWrapper.IsVrControllerPresent())
            {
                if (cursorMesh && cursorMesh.enabled)
                {
                    cursorMesh.enabled = false;
                }
                if (uiCamera && uiCamera.enabled)
                {
                    uiCamera.enabled = false; 
                }
                return;
            }
            else 
            {
                if (cursorMesh && !cursorMesh.enabled)
                {
                    cursorMesh.enabled = true;
                }
                if (uiCamera && !uiCamera.enabled)
                {
                    uiCamera.enabled = true; 
                }
            }

        }

        if (instancedCursor != null && rayCamera != null) 
        {
            instancedCursor.transform.rotation = rayCamera.transform.rotation;
        }

        mouseInputCoordinates = Input.mousePosition;
        
        Ray ray;
        // With a headset connected, VrWrapper turns the mouse position into a ray. Otherwise the
        // camera's ScreenPointToRay is used.
        if (VrWrapper.IsHmdConnected())
        {
            ray = VrWrapper.VrScreenPointToRay(mouseInputCoordinates, rayCamera);
        }
        else 
        {
            ray = rayCamera.ScreenPointToRay(mouseInputCoordinates);
        }

        // The ray only reaches 10 units and only tests the NGUI layer. On a miss the cursor keeps
        // its last position.
        if (Physics.Raycast(ray, out hit, 10f, LayerMask.GetMask("NGUI")))
        {
            instancedCursor.transform.position = hit.point; 
        }
	}
}
