using System.Collections.Generic;

namespace MIDEVIA
{
	/// <summary>
	/// Moves goods between a source and a target. The source gives them up when the transport
	/// starts, so its stock can not be asked for twice; the target receives them on the next Update,
	/// whatever time it covers, so a consumer never asks again for a batch still on its way. The
	/// view is told of each start and shows the flight on its own.
	/// </summary>
	public class ResourceTransporter
	{
		public delegate void TransportStartedCallback(IResourceSource source, IResourceTarget target, IResourceTemplate template, double amount);

		private class Transport
		{
			public IResourceTarget Target;
			public string ResourceName;
			public double Amount;
		}

		private List<Transport> transports = new List<Transport>();
		private TransportStartedCallback transportStartedCallback;

		public void SetTransportStartedCallback(TransportStartedCallback callback)
		{
			transportStartedCallback = callback;
		}

		public void TransportResource(IResourceSource source, IResourceTarget target, IResourceTemplate template, double amount)
		{
			source.SendResources(template.Name, amount);
			transports.Add(new Transport { Target = target, ResourceName = template.Name, Amount = amount });
			if (transportStartedCallback != null)
			{
				transportStartedCallback(source, target, template, amount);
			}
		}

		/// <summary>
		/// Delivers every transport started before this call, in start order. Transports a delivery
		/// starts wait for the next Update.
		/// </summary>
		public void Update(float elapsed)
		{
			var arriving = transports;
			transports = new List<Transport>();
			foreach (var transport in arriving)
			{
				transport.Target.ReceiveResources(transport.ResourceName, transport.Amount);
			}
		}
	}
}
