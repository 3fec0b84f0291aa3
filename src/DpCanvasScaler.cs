using UnityEngine;

/// <summary>
/// The canvas root scaled for the screen density; its scale is the current scale factor.
/// </summary>
public class DpCanvasScaler : MonoBehaviour
{
	public static float CurrentScaleFactor { get; private set; }

	void Awake()
	{
		CurrentScaleFactor = transform.localScale.x;
	}

	void Update()
	{
		CurrentScaleFactor = transform.localScale.x;
	}
}
