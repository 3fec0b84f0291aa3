namespace MIDEVIA
{
	/// <summary>
	/// A pooled view instance that is switched on and off instead of being destroyed.
	/// </summary>
	public interface IActivatableInstance
	{
		void SetActive(bool active);
	}
}
