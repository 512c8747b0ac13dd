/*
 * Deactivates the GameObject it sits on whenever AnimEnded is called.
 */
using UnityEngine;

public class SaveAnimTriggers : MonoBehaviour
{
    public void AnimEnded()
    {
        this.gameObject.SetActive(false);
    }
}
