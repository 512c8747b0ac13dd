using UnityEngine;
using TMPro;
using Firebase.Auth;

// starting point: this should be on, when the camera is enabled and should be off, when it's disabled
public class RecordingPanel : MonoBehaviour
{
    Animator anim;

    void Awake(){
        anim = GetComponent<Animator>();
    }

    void OnEnable(){
        if(AppManager.instance.ShouldShowSourcePicker()) {
            UIManager.instance.SetVideoDropdownData(AppManager.instance.GetCameraSources());
            UIManager.instance.SetAudioRecordDropdownData(AppManager.instance.GetMicSources());

            // The options are filled first so the stored indices point into the new lists.
            // SetValueWithoutNotify keeps the change callbacks from firing.
            UIManager.instance.audioDropDown.SetValueWithoutNotify(AppManager.instance.selectedMicIndex);
            UIManager.instance.videoDropdown.SetValueWithoutNotify(AppManager.instance.selectedCameraIndex);

            anim.SetBool("Dropdown", true);

            // The camera is started here only when the picker is shown.
            AppManager.instance.StartCamera();
        }
        else
            anim.SetBool("Dropdown", false);
    }

    public void DropDownChanged(bool isCamera){
        // Only a camera change restarts the camera; a mic change does nothing here.
        if(isCamera) {
            AppManager.instance.StopCamera();
            AppManager.instance.StartCamera();
        }
    }

    // Start recording the sound and video
    public void RecordingStart(){
        AppManager.instance.StartVideoKaraokeAndRecording();
    }

    // Restarts the camera
    public void CountdownStarted(){ // retrigger
        AppManager.instance.StopCamera();
        AppManager.instance.StartCamera();
    }
}
