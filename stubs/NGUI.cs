// Stand-in for NGUI (the UI toolkit; not the real one): widgets keep their text, colour and
// visibility; the slider keeps its value and tells its event receiver when it changes. Nothing is
// drawn; the host turns clicks and drags into the messages that NGUI's UICamera would send.
using UnityEngine;

public class UIWidget : MonoBehaviour
{
    public Color color = Color.white;
}

public class UILabel : UIWidget
{
    public string text;
}

public class UISprite : UIWidget { }

public class UISlicedSprite : UISprite { }

public class UISlider : MonoBehaviour
{
    public GameObject eventReceiver;
    public string functionName = "OnSliderChange";
    /// <summary>Set while the thumb, or the track, is held down by the pointer.</summary>
    public bool isThumbDown;
    public bool pressedTrack;

    float current;

    /// <summary>0..1; a change is sent to the event receiver's functionName with the new value.</summary>
    public float sliderValue
    {
        get { return current; }
        set
        {
            float v = Mathf.Clamp01(value);
            if (v == current) return;
            current = v;
            if (eventReceiver && !string.IsNullOrEmpty(functionName)) eventReceiver.SendMessage(functionName, v);
        }
    }
}

public class UICamera : MonoBehaviour { }
