/*
 * Wraps a TMP_InputField: it shows and hides the touch keyboard in festival mode, runs a callback
 * on submit, and calls ValidateInputVisual 0.6 seconds after the last edit. ValidateInput and
 * ValidateEmail check the current text on request.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public class InputField : MonoBehaviour
{
    public TMP_InputField tmpInput;
    public int numberOfCharsVerification = 3;

    public UnityEvent callback = null;

    public string text { get { return tmpInput.text; } }

    private bool hasBeenTimeValidated = true;
    private float timeAtLastChange = 0;

    private void Awake()
    {
        // Replaces any assigned reference with the component on this object, so the TMP_InputField
        // must sit on the same GameObject.
        tmpInput = GetComponent<TMP_InputField>();
        tmpInput.onDeselect.AddListener(OnDeselectInput);
        tmpInput.onSelect.AddListener(OnSelectInput);
        tmpInput.onSubmit.AddListener(OnSubmitInput);
        tmpInput.onValueChanged.AddListener(OnValueChangedInput);
    }

    private void Update()
    {
        // Typing at 2.0 s runs the visual check on the first frame after 2.6 s, once per burst of
        // edits.
        if(Time.time - timeAtLastChange > 0.6f)
        {
            if(!hasBeenTimeValidated)
            {
                hasBeenTimeValidated = true;
                ValidateInputVisual();
            }
        }
    }

    private void OnDeselectInput(string t)
    {
    }

    public void OnSelectInput(string t)
    {
        if (AppManager.instance.isFestival)
            AppManager.instance.ShowTouchKeyboard();
    }

    private void OnSubmitInput(string t)
    {
        if(AppManager.instance.isFestival)
        {
            AppManager.instance.HideTouchKeyboard();
            this.callback.Invoke();
        }  
    }

    private void OnValueChangedInput(string t)
    {
        this.timeAtLastChange = Time.time;
        hasBeenTimeValidated = false;
    }

    public virtual bool ValidateInput()
    {
        if (tmpInput.text.Length < numberOfCharsVerification)
        {
            return false;
        }

        // Rejects text made only of spaces: with the default minimum of 3, "   " fails while " a "
        // passes.
        if (tmpInput.text.Count(c => c == ' ') == tmpInput.text.Length)
        {
            return false;
        }

        return true;
    }

    public virtual void ValidateInputVisual()
    {

    }

    public bool ValidateEmail()
    {
        var regex = new System.Text.RegularExpressions.Regex(@"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,})+)$");
        var match = regex.Match(tmpInput.text);
        return match.Success;
    }


}
