namespace MIDEVIA
{
	/// <summary>
	/// The kind of goods a transport carries: its name is the resource name both ends are told.
	/// </summary>
	public interface IResourceTemplate
	{
		string Name { get; }
		string Icon { get; }
	}
}
