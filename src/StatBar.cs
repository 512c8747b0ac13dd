/*
 * Shows one region's label, percentage and fill bar, and toggles the animator's Star flag.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class StatBar : MonoBehaviour
{
    public TextMeshProUGUI regionLabel = null;
    public TextMeshProUGUI percentLabel = null;
    public Image barFill = null;

    public Animator anim = null;
    public  void SetStar(bool active)
    {
        StartCoroutine(WaitAndSetStarCR(active));
    }

    private void OnDisable() {
        StopAllCoroutines();
    }

    /// <summary>
    /// Waits until the animator's object is active in the hierarchy before setting Star; OnDisable
    /// drops any pending wait.
    /// </summary>
    IEnumerator WaitAndSetStarCR(bool active)
    {
        while(!anim.gameObject.activeInHierarchy)
        {
            yield return null;
        }
        
        anim.SetBool("Star", active);
    }
}
