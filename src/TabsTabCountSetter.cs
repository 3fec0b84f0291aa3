/*
 * Shows only the first N tabs by replacing the Tabs target's array with a prefix of the array
 * saved at Awake. Negative values are ignored.
 */
using Slash.Unity.DataBind.Foundation.Setters;
using UnityEngine;
using UIWidgets;

public class TabsTabCountSetter : ComponentSingleSetter<Tabs, int>
{
	private Tab[] originalTabs;

	public void Awake()
	{
		base.Awake();
		this.originalTabs = this.Target.TabObjects;
	}

	protected override void OnValueChanged(int newValue)
	{
        if (newValue >= 0)
        {
            // newValue must not exceed the number of tabs saved at Awake, because every entry is
            // copied from originalTabs.
            Tab[] targetTabs = new Tab[newValue];
            for (int i = 0; i < newValue; i++)
            {
                targetTabs[i] = originalTabs[i];
            }

            this.Target.TabObjects = targetTabs;
        }
	}
}
