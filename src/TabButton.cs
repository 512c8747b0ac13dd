using UnityEngine;
using TMPro;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class TabButton : MonoBehaviour, IPointerUpHandler, IPointerClickHandler
{
    public Animator anim;

    bool _selected;
    bool selected
    {
        get { return _selected; }
        set 
        { 
            _selected = value;
            // Every write also sets the Animator's "Selected" bool, so anim must exist before the
            // first write.
            anim.SetBool("Selected", selected); 
        }
    }

    public bool startState = false;
    public UnityEvent actionWhenPressed;

    public int index;

    public delegate void TabButtonPressed(int index); // POINTR OF SOME METHOD
    public event TabButtonPressed OnTabButtonPressed;

    public TextMeshProUGUI label;
    public string GetTabName()
    {
        return label.text;
    }

    void Awake()
    {
        // This replaces any Animator assigned in the Inspector.
        anim = GetComponent<Animator>();
    }

    // Start is called before the first frame update
    void Start()
    {
        // This runs in Start so that Awake has already fetched the Animator.
        selected = startState;
    }

    public void SetTabSelected(bool active){
        selected = active;
    }

    public bool isSelected {get {return selected;}}

    public void OnPointerClick(PointerEventData eventData)
    {
    }

    public void OnPointerUp(PointerEventData eventData) // Something to do when mouse button is raised
    {
        // A press does not change the selection itself; listeners call SetTabSelected. Index
        // listeners run before the UnityEvent.
        if(OnTabButtonPressed != null){ // did something subscribe to the event?
            OnTabButtonPressed(index); // Yes, then do something
        }

        if(actionWhenPressed!=null)
            actionWhenPressed.Invoke(); // what should i do when the tab is pressed
    }
}
