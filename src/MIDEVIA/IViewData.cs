namespace MIDEVIA
{
	/// <summary>
	/// Data a view item is made from.
	/// </summary>
	public interface IViewData
	{
	}
}
