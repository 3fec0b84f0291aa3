using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Binds one game view to the resource transporter model and feeds a pooled view data object to the
/// transport item setter for each transport started while that view is active.
/// </summary>
public class ResourceTransporterContext : Slash.Unity.DataBind.Core.Data.Context
{
	// holder for data that a transport is made off
	public class TransportViewData : MIDEVIA.IViewData
	{
		public double Amount { get; set; }
		public MIDEVIA.IResourceTemplate Template { get; set; }
		public string SourceId { get; set; }
		public string TargetId { get; set; }
		public string GameType { get; set; }

		public Callback OnArrive { get; set; }
		public delegate void Callback();
	}

	MIDEVIA.ResourceTransporter model;
	private GameViewContext parentContext;

	public ResourceTransporterContext(MIDEVIA.ResourceTransporter resourceTransport, GameViewContext parentContext)
	{
		this.parentContext = parentContext;
		model = resourceTransport;
		// The model holds this callback until the finalizer clears it, so the model keeps this
		// context reachable for that long.
		model.SetTransportStartedCallback( onNewTransport );
	}

	~ResourceTransporterContext()
	{
		model.SetTransportStartedCallback(null);
	}

	// pooling for ItemsSetter //

	private List<TransportViewData> transportViewDataPool = new List<TransportViewData>();
	/// <summary>
	/// Holds the pooled entries that are free to hand out; every entry here is also in
	/// transportViewDataPool.
	/// </summary>
	private List<TransportViewData> unusedTransportViewData = new List<TransportViewData>();

	private void pushTransportViewData( TransportViewData viewData )
	{
		// The Contains check lets Clear and an arrival callback both return the same entry without
		// it being listed twice and handed out twice.
		if( !unusedTransportViewData.Contains( viewData ) )
		{
			unusedTransportViewData.Add( viewData );
		}
	}

	private TransportViewData popTransportViewData()
	{
		// The pool only grows: a new entry is made when none is free, and entries are never
		// dropped.
		if( unusedTransportViewData.Count <= 0 )
		{
			// create a new one if none are left
			var newViewData = new TransportViewData();
			transportViewDataPool.Add( newViewData );
			unusedTransportViewData.Add( newViewData );
		}
		// get first viewData
		TransportViewData viewData = unusedTransportViewData[0];
		// Taking index 0 shifts the whole list, which costs little while the free list stays
		// small.
		unusedTransportViewData.RemoveAt(0);
		return viewData;
	}


	// initiate a resource transport while looking at //

	private void onNewTransport ( MIDEVIA.IResourceSource source, MIDEVIA.IResourceTarget target, MIDEVIA.IResourceTemplate template, double amount )
	{
		// don't do stuff for not-active view
		if(parentContext != Ingame.Instance.GameViewContext)
			return;

		// A reused entry still carries the previous transport's values, so every field is
		// overwritten below.
		var viewData = popTransportViewData();

		// needed for choosing perfab
		viewData.GameType = Ingame.Instance.GameModel.GameType;

		viewData.Template = template;
		viewData.Amount = amount;

		// try to display actual source / target icon
		viewData.SourceId = (source != null ? source.TransportIdentifier : null) ?? template.Name;
		// Without an identifier from the target, or with a null target, the template name is shown
		// instead, as for the source.
		viewData.TargetId = (target != null ? target.TransportIdentifier : null) ?? template.Name;

		// The lambda captures this exact entry, so the arrival returns the same object that was
		// popped.
		viewData.OnArrive = () => {
			// push it back on arrive
			pushTransportViewData(viewData);
		};

		// no coordinates here, handled by updater
		Updater.Instance.TransportItemsSetter.CreateItem( viewData );
	}

	/// <summary>
	/// Marks every pooled entry free, including ones whose transports are still in flight; their
	/// later arrival callbacks are absorbed by the Contains check.
	/// </summary>
	public void Clear()
	{
		// push viewData back for pool
		for(var i = 0; i < transportViewDataPool.Count; ++i)
		{
			pushTransportViewData(transportViewDataPool[i]);
		}
	}

	public void Update(float elapsed)
	{
	}
}
