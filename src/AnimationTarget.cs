using UnityEngine;

/// <summary>
/// Marks a view item that transports fly to and from.
/// </summary>
public class AnimationTarget : MonoBehaviour
{
}
