/*
 * A Button that, only in the editor, logs each transition into or out of the Disabled state after
 * the normal transition has run.
 */
using UnityEngine;
using UnityEngine.UI;

public class DebugButton : Button
{
	protected override void DoStateTransition (SelectionState state, bool instant)
	{
		base.DoStateTransition (state, instant);

		if (Application.isEditor) {
			if (state == SelectionState.Disabled) {
				Debug.Log ("DebugButton " + name + ": State transition to Disabled: was " + currentSelectionState + ", " + instant);
			} else if (currentSelectionState == SelectionState.Disabled) {
				Debug.Log ("DebugButton " + name + ": State transition from Disabled: was " + state + ", " + instant);
			}
		}
	}
}
