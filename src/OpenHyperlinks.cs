using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;


// This script should be placed on the TMP_Text object that uses RichText and hyperlinks.
// It checks for a click, determines if a hyperlink was clicked, and then opens it.

[RequireComponent(typeof(TMPro.TextMeshProUGUI))]
public class OpenHyperlinks : MonoBehaviour, IPointerClickHandler
{
    /// <summary>
    /// Must be assigned; RequireComponent does not fill this field.
    /// </summary>
    public TextMeshProUGUI text;
    public Camera raycastCam;

    public void OnPointerClick(PointerEventData eventData)
    {
        // The camera must match the canvas's render camera for the hit test to line up.
        int linkIndex = TMP_TextUtilities.FindIntersectingLink(text, Input.mousePosition, raycastCam);

        if (linkIndex != -1)
        { // was a link clicked?
            TMP_LinkInfo linkInfo = text.textInfo.linkInfo[linkIndex];

            // open the link id as a url, which is the metadata we added in the text field
            Application.OpenURL(linkInfo.GetLinkID());
        }
    }
}
