/*
 * Makes the target RectTransform square by setting its width and height to the bound integer with
 * its current anchors.
 */
using Slash.Unity.DataBind.Foundation.Setters;
using UnityEngine;

public class TransformSizeSetter : ComponentSingleSetter<RectTransform, int>
{
	protected override void OnValueChanged(int newValue)
	{
        Target.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, newValue);
        Target.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, newValue);
	}
}
