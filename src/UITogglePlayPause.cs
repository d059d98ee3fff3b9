/*
 * Play/pause button. Start shows the pause sprite while the animation is playing and the play
 * sprite otherwise. Each click calls Stop or Play depending on isPlaying.
 */
using UnityEngine;

public class UITogglePlayPause : MonoBehaviour 
{
    public UISprite playSprite;
    public UISprite pauseSprite;

    private MainAnimationController mainScript;

	void Start () 
    {
        mainScript = GameObject.FindObjectOfType(typeof(MainAnimationController)) as MainAnimationController; 

        if (mainScript.isPlaying)
        {
            playSprite.enabled = false;
            pauseSprite.enabled = true;
        }
        else 
        {
            playSprite.enabled = true;
            pauseSprite.enabled = false; 
        }
	}

    //use UICamera.onClick for delegate usage.
    void OnClick()
    {
        if (mainScript.isPlaying)
        {
            mainScript.Stop();
        }
        else 
        {
            mainScript.Play();
        }
    }
}
