/*
 * Keeps a set of TabButtons mutually exclusive by listening to each button's press event and
 * marking only matching tabs selected.
 */
using UnityEngine;

public class TabGroup : MonoBehaviour
{
    public TabButton[] tabButtons;

    void Start()
    {
        
    }

    private void OnEnable()
    {
        // With no buttons assigned, child TabButtons are collected; OnDisable removes the same
        // handlers, so re-enabling never subscribes twice.
        if(tabButtons.Length == 0)
        {
            tabButtons = GetComponentsInChildren<TabButton>();
        }

        foreach (var button in tabButtons)
        {
            button.OnTabButtonPressed += HandleOnTabBtnPressed;
        }    
    }
    private void OnDisable()
    {
        foreach (var button in tabButtons)
        {
            button.OnTabButtonPressed -= HandleOnTabBtnPressed;
        }
    }

    void HandleOnTabBtnPressed(int index)
    {
        for (int i = 0; i < tabButtons.Length; i++)
        {
            var tabBtn = tabButtons[i];
            // Matches on each button's own index field, not its position in the array.
            tabBtn.SetTabSelected(tabBtn.index == index);
        }
    }

    public bool isAnyTabSelected
    {
        get
        {
            var result = false;
            foreach (var tab in tabButtons)
            {
                if(tab.isSelected)
                {
                    result = true;
                }
            }
            return result;
        }
    }

    public int selectedIndex
    {
        get
        {
            // Returns the array position of the first selected tab, and 0 when none is, so check
            // isAnyTabSelected to tell these apart.
            var i = 0;
            for (int j = 0; j < tabButtons.Length; j++)
            {
                if(tabButtons[j].isSelected)
                {
                    i = j;
                    break;
                }
            }
            return i;
        }
    }

    public void SelectIndex(int index)
    {
        HandleOnTabBtnPressed(index);
    }

    public void DeselectAll()
    {
        foreach (var button in tabButtons)
        {
            button.SetTabSelected(false);
        }
    }

}
