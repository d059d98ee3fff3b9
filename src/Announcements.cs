/*
 * Shows a text announcement on a label for a set time, then fades it out together with an optional
 * sliced-sprite background and hides both. Announce sets the text, restarts the countdown,
 * restores full opacity and sets the background's height; Update counts down each frame while show
 * is true. The background's alpha is scaled from the colour captured in Awake, so Awake must run
 * before Announce.
 */
using UnityEngine;

public class Announcements : MonoBehaviour
{

    MainAnimationController mainAnimationController;

    UILabel label;
    UISlicedSprite background;
    Color backgroundColor;

    /// <summary>
    /// Fading begins once less than this fraction of the duration remains; with a duration of 3 it
    /// covers the last 1.2 seconds.
    /// </summary>
    const float fadeThreshold = 0.4f;
    public Transform backgroundTransform;
    public bool show = true;
    float timeLimit = 3, timeLeft = 3;

    void Awake()
    {

        mainAnimationController = FindObjectOfType(typeof(MainAnimationController)) as MainAnimationController;

        label = GetComponent<UILabel>();
        if (label == null)
        {
            // Disabling the component stops Update from running against a missing label.
            enabled = false;
        }

        if (backgroundTransform)
        {
            background = this.backgroundTransform.GetComponent<UISlicedSprite>();
            if (background)
            {
                backgroundColor = background.color;
            }
        }
    }

    void Update()
    {
        if (show)
        {
            timeLeft -= Time.deltaTime;
            if (timeLeft < fadeThreshold * timeLimit)
            {
                // Alpha falls linearly to zero; 0.6 seconds left of 3 gives 0.6 / 1.2 = 0.5.
                label.color = new Color(label.color.r, label.color.g, label.color.b, Mathf.Clamp01(timeLeft / (fadeThreshold * timeLimit)));

                if (background)
                {
                    // Scales the alpha captured in Awake, so the background never becomes more
                    // opaque than it started.
                    background.color = new Color(background.color.r, background.color.g, background.color.b, backgroundColor.a*Mathf.Clamp01(timeLeft / (fadeThreshold * timeLimit)));
                }
            }

            if (timeLeft <= 0)
            {
                show = false;
                label.enabled = false;
                if (background)
                {
                    background.enabled = false;
                }
            }
        }
    }

    public void Announce(string text, float duration, float height)
    {
        label.text = text;
        timeLimit = duration;
        timeLeft = duration;
        show = true;
        label.enabled = true;
        label.color = new Color(label.color.r, label.color.g, label.color.b, 1.0f);

        if (backgroundTransform)
        {
            // Only the y scale changes; x and z keep their current values.
            backgroundTransform.localScale = new Vector3(backgroundTransform.localScale.x, height, backgroundTransform.localScale.z);
            if (background)
            {
                background.enabled = true;
                // Restores the captured colour, undoing any earlier fade.
                background.color = backgroundColor;
            }
        }

    }

}
