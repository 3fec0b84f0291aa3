/// <summary>
/// A view end of resource transports: told when goods leave it and when they land on it.
/// </summary>
public interface IWaitForView
{
	string TransportIdentifier { get; }

	void ViewSent(string id, double amount);

	void ViewArrived(string id, double amount, bool isLast);
}
