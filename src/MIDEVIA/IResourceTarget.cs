namespace MIDEVIA
{
	/// <summary>
	/// An end a transport delivers its goods to.
	/// </summary>
	public interface IResourceTarget
	{
		string TransportIdentifier { get; }

		void ReceiveResources(string resourceName, double amount);
	}
}
