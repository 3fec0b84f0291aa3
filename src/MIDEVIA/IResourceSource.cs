namespace MIDEVIA
{
	/// <summary>
	/// An end a transport takes its goods from.
	/// </summary>
	public interface IResourceSource
	{
		string TransportIdentifier { get; }

		void SendResources(string resourceName, double amount);
	}
}
