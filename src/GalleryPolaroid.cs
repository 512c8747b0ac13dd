/*
 * Bundles a RectTransform, a Button and a RawImage as public fields for other code to use.
 */
using UnityEngine;
using UnityEngine.UI;

public class GalleryPolaroid : MonoBehaviour
{
    public RectTransform rt;
    public Button btn;
    public RawImage img;
}
