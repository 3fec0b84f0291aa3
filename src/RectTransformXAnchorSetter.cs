/*
 * Sizes a LayoutElement to the fraction of its parent's width given by the bound value's y minus
 * x, and resizes it when either changes. With (0.2, 0.7) and a 400 wide parent, both preferred and
 * minimum width become 200.
 */
using UnityEngine;
using UnityEngine.UI;
using Slash.Unity.DataBind.Foundation.Setters;

public class RectTransformXAnchorSetter : ComponentSingleSetter<LayoutElement,Vector2>
{
    private float currentParentWidth=0;
    private float currentWidthInPercent;


    protected override void OnValueChanged(Vector2 newValue)
    {
        currentWidthInPercent = newValue.y-newValue.x;
        setNewWidth();
    }
    public void Update()
    {
        RectTransform parentRect = Target.transform.parent as RectTransform;
        // With no RectTransform parent, the width counts as 0.
        float parentWidth = parentRect!=null ? parentRect.rect.width : 0;
        if (parentWidth != currentParentWidth)
        {
            currentParentWidth = parentWidth;
            setNewWidth();
        }
    }
    private void setNewWidth()
    {
        float width = currentWidthInPercent*currentParentWidth;

        Target.preferredWidth = width;
        Target.minWidth = width;
    }
}
