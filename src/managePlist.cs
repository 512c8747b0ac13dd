/*
 * Declares ManagePlist as a MonoBehaviour with no fields or methods.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ManagePlist : MonoBehaviour
{
    

    
}
