using UnityEngine;
using UnityEngine.UI;

namespace MIDEVIA
{
	/// <summary>
	/// A UI line through its points; null draws no line.
	/// </summary>
	public class UILineTextureRenderer : MaskableGraphic
	{
		public Vector2[] Points { get; set; }
	}
}
