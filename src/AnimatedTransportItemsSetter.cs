using System.Collections.Generic;
using System.Linq;
using MIDEVIA;
using Slash.Unity.DataBind.Core.Presentation;
using UnityEngine;

/// <summary>
/// Flies each transport from its source to its target in the view. The source is told when the
/// goods leave (ViewSent), the target when they land (ViewArrived), then the transport's OnArrive
/// runs. Ends are the targets registered under their transport id, else the units, money and
/// storage of the shown game view.
/// </summary>
public class AnimatedTransportItemsSetter : MonoBehaviour
{
	const float TRAVEL_TIME = 0.5f;

	class TransportItem
	{
		public ResourceTransporterContext.TransportViewData Data;
		public float TimeLeft;
	}

	readonly List<TransportItem> items = new List<TransportItem>();

	public Dictionary<string, ContextHolder> Targets { get; } = new Dictionary<string, ContextHolder>();

	/// <summary>
	/// The holder's context must be set, as its transport id is the key.
	/// </summary>
	public void RegisterAsTarget(ContextHolder holder)
	{
		var target = holder.Context as IWaitForView;
		if (target != null && target.TransportIdentifier != null)
		{
			Targets[target.TransportIdentifier] = holder;
		}
	}

	public void UnregisterAsTarget(ContextHolder holder)
	{
		foreach (var id in Targets.Where(e => e.Value == holder).Select(e => e.Key).ToList())
		{
			Targets.Remove(id);
		}
	}

	public void CreateItem(IViewData viewData)
	{
		var data = (ResourceTransporterContext.TransportViewData)viewData;
		var source = findTarget(data.SourceId);
		if (source != null)
		{
			source.ViewSent(data.Template.Name, data.Amount);
		}
		items.Add(new TransportItem { Data = data, TimeLeft = TRAVEL_TIME });
	}

	/// <summary>
	/// Drops the transports in flight, without landing them.
	/// </summary>
	public void ResetInstances()
	{
		items.Clear();
	}

	void Update()
	{
		foreach (var item in items)
		{
			item.TimeLeft -= Time.deltaTime;
		}
		if (!items.Any(e => e.TimeLeft <= 0))
		{
			return;
		}
		var arrived = items.Where(e => e.TimeLeft <= 0).ToList();
		items.RemoveAll(e => e.TimeLeft <= 0);
		for (var i = 0; i < arrived.Count; i++)
		{
			var data = arrived[i].Data;
			// The last of the goods of one kind on their way to one target completes them there.
			bool isLast = !items.Concat(arrived.Skip(i + 1)).Any(e => e.Data.TargetId == data.TargetId && e.Data.Template.Name == data.Template.Name);
			var target = findTarget(data.TargetId);
			if (target != null)
			{
				target.ViewArrived(data.Template.Name, data.Amount, isLast);
			}
			if (data.OnArrive != null)
			{
				data.OnArrive();
			}
		}
	}

	IWaitForView findTarget(string id)
	{
		ContextHolder holder;
		if (id == null)
		{
			return null;
		}
		if (Targets.TryGetValue(id, out holder) && holder != null)
		{
			return holder.Context as IWaitForView;
		}
		var view = Ingame.Instance != null ? Ingame.Instance.GameViewContext : null;
		if (view == null)
		{
			return null;
		}
		if (id == view.VisibleMoney.TransportIdentifier)
		{
			return view.VisibleMoney;
		}
		if (id == view.VisibleMoney.StorageContext.TransportIdentifier)
		{
			return view.VisibleMoney.StorageContext;
		}
		return (IWaitForView)view.FactoryContexts.FirstOrDefault(e => e.TransportIdentifier == id) ?? view.ExpeditionContexts.FirstOrDefault(e => e.TransportIdentifier == id);
	}
}
