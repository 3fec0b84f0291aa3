/*
 * Places the items created by a data-bound object list on a fixed grid, and registers each item
 * that has both an AnimationTarget and a ContextHolder with the AnimatedTransportItemsSetter;
 * clearing the list unregisters them and restarts the grid.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace MIDEVIA
{
	public class ProductionUnitPositionSetter : Slash.Unity.DataBind.Foundation.Setters.GameObjectItemsSetter<MonoBehaviour>
	{
		public AnimatedTransportItemsSetter AnimatedTransportItemsSetter;
		int count = 0;

		public void Start ()
		{
			base.Start ();
		}

		protected override void OnItemCreated(object itemContext, GameObject itemObject)
		{
			var cH = itemObject.GetComponent<Slash.Unity.DataBind.Core.Presentation.ContextHolder> ();

			if (AnimatedTransportItemsSetter != null && itemObject.GetComponent<AnimationTarget>() != null && cH != null)
			{
				// The context is set on the holder before registration, so the holder carries the
				// item's context when the transport setter receives it.
				cH.Context = itemContext; 
				AnimatedTransportItemsSetter.RegisterAsTarget (cH); 
			}

			base.OnItemCreated (itemContext, itemObject);
			// Columns wrap every 10 items and rows advance every 3 items; count 0 gives (-20,
			// -140), and count 6 gives (-100, -100).
			itemObject.transform.localPosition = new Vector3 (-100f + ((count + 4) % 10) * 20f, (float)(-140f + Math.Floor (count / 3f) * 20f));
			count++;
		}

		protected override void ClearItems()
		{
			if (AnimatedTransportItemsSetter != null)
			{
				foreach (var item in ItemGameObjects)
				{
					var cH = item.GetComponent<Slash.Unity.DataBind.Core.Presentation.ContextHolder> ();
					if (cH != null && item.GetComponent<AnimationTarget> () != null)
					{
						AnimatedTransportItemsSetter.UnregisterAsTarget (cH);
					}
				}
			}

			base.ClearItems ();
			// Resetting the counter makes the next batch start again at the first grid position.
			count = 0;
		}
	}
}
