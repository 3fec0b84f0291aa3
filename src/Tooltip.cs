/*
 * Holds a tooltip object, records its parent whenever the object is assigned through the property,
 * and hides it at start.
 */
using UnityEngine;

[RequireComponent(typeof(RectTransform))]
public class Tooltip : MonoBehaviour
{
    [SerializeField]
    private GameObject tooltipObject;

    [SerializeField]
    public float ShowDelay = 0.3f;

    private Vector2 anchoredPosition;
    private Transform tooltipObjectParent;
    private Vector3 position;

    public GameObject TooltipObject
    {
        get
        {
            return tooltipObject;
        }
        set
        {
            this.tooltipObject = value;
            if (tooltipObject != null)
            {
                this.tooltipObjectParent = this.tooltipObject.transform.parent;
            }
        }
    }
    // Use this for initialization
    void Start()
    {
        // Passes the serialized field through the setter, so the parent is also recorded for an
        // object assigned in the inspector.
        TooltipObject = this.tooltipObject;
        if (TooltipObject != null)
        {
            TooltipObject.SetActive(false);
        }
    }
}
