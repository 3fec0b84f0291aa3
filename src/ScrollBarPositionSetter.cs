/*
 * Copies a bound float into the Scrollbar's value and ignores negative numbers, which leave the
 * current position unchanged.
 */
using Slash.Unity.DataBind.Foundation.Setters;
using UnityEngine;
using UnityEngine.UI;

public class ScrollBarPositionSetter : ComponentSingleSetter<Scrollbar, float>
{
	protected override void OnValueChanged(float newValue)
	{
        if (newValue >= 0)
        {
            this.Target.value = newValue;
        }
	}
}
