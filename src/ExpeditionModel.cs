/*
 * Models an expedition that consumes factory output rank by rank. Each time the timer passes
 * DURATION seconds, every needed factory is asked to ship whatever it can spare toward the
 * remaining needs. Incoming amounts reported through ReceiveResources reduce those needs. Once
 * every need is met, the rank rises and the needs are refilled from the original amounts, scaled
 * by rank. All persistent state lives in an ExpeditionData set by InitFromData, which must run
 * before any setter is used; only the CurrentRank, Paused and DoesExist getters tolerate missing
 * data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using MIDEVIA;
using UnityEngine;

public class ExpeditionModel : IResourceTarget
{
	public const float DURATION = 10f;
	
	private GameModel gameModel;
	private ExpeditionData data;
	private Dictionary<string, FactoryModel> needFactories = new Dictionary<string, FactoryModel>();
	
	/// <summary>
	/// Persisted expedition state; both positions start at FactoryModel.NEVER_MOVED_POS.
	/// </summary>
	public class ExpeditionData
	{
		public ExpeditionData()
		{
			CurrentRank = 0;

			XPos = FactoryModel.NEVER_MOVED_POS;
			YPos = FactoryModel.NEVER_MOVED_POS;

			OriginalNeeds = new Dictionary<string, double>();
			RemainingNeeds = new Dictionary<string, double>();
		}
		
		public int CurrentRank { get; set; }
		public Dictionary<string, double> OriginalNeeds { get; set; }
		public Dictionary<string, double> RemainingNeeds { get; set; }
		
		public int Flags { get; set; }
		
		public int XPos { get; set; }
		public int YPos { get; set; }
		
		[JsonIgnore]
		public bool Paused
		{
			get { return (Flags & 0x1) == 0x1; }
			// Rewrites only bit 0 and keeps the other flag bits; the int.MaxValue mask also clears
			// the sign bit.
			set { Flags = (Flags & (int.MaxValue & ~0x1)) | (value ? 0x1 : 0x0); }
		}
	}
	
	public ExpeditionModel(int index, GameModel gameModel)
	{
		this.gameModel = gameModel;
		
		TimeInvested = 0;
		Duration = DURATION;
		
		// For example, index 2 gives "Expedition2".
		TransportIdentifier = "Expedition" + index;
	}
	
	public int XPos
	{
		get { return data.XPos; }
		set { data.XPos = value; }
	}
	
	public int YPos
	{
		get { return data.YPos; }
		set { data.YPos = value; }
	}
	
	public int CurrentRank
	{
		get { return (data != null) ? data.CurrentRank : 0; }
		set { data.CurrentRank = value; }
	}
	
	public bool Paused
	{
		// With no data the expedition counts as paused, so Update returns at once.
		get { return (data != null) ? data.Paused : true; }
		set { data.Paused = value; }
	}
	
	public Dictionary<string, double> OriginalNeeds
	{
		get { return data.OriginalNeeds; }
		set { data.OriginalNeeds = value; }
	}
	
	public Dictionary<string, double> RemainingNeeds
	{
		get { return data.RemainingNeeds; }
		set { data.RemainingNeeds = value; }
	}
	
	public float TimeInvested { get; private set; }
	public float Duration { get; private set; }
	public bool SpeedupUsed { get; private set; }
	
	public bool DoesExist
	{
		// An expedition exists only once data with at least one original need is set.
		get { return (data != null) ? data.OriginalNeeds.Count > 0 : false; }
	}
	
	public string TransportIdentifier { get; private set; }
	
	/// <summary>
	/// Rank 0 gives 1, and rank 3 gives 4^1.5 = 8.
	/// </summary>
	public double RankDifficultyFactor { get { return Math.Pow(data.CurrentRank + 1, 1.5); } }
	
	public Dictionary<string, FactoryModel> NeedFactories { get { return needFactories; } }
	
	public void InitFromData(ExpeditionData data)
	{
		// The factory map is rebuilt from OriginalNeeds only, so a resource that appears only in
		// RemainingNeeds is never requested from a factory.
		needFactories.Clear();
		this.data = data;
		
		if(data != null)
		{
			foreach(string resourceName in data.OriginalNeeds.Keys)
			{
				FactoryModel factory = gameModel.GetFactory(resourceName);
				needFactories.Add(resourceName, factory);
			}
		}
		
		TimeInvested = 0;
	}
	
	public void Speedup()
	{
		SpeedupUsed = true;
		float maxTimeInvested = Duration;
		// Halves the time left in the cycle. With Duration 10 and 4 invested, 3 is added to give
		// 7. The cap keeps the timer 0.1 short of Duration, so the cycle still completes in
		// Update.
		float newTimeInvested = (maxTimeInvested - TimeInvested) * 0.5f;
		TimeInvested = Math.Min(TimeInvested + newTimeInvested, maxTimeInvested - 0.1f);
	}
	
	public void Update(float elapsed)
	{
		if(!DoesExist || Paused)
			return;
		
		TimeInvested += elapsed;
		// At most one cycle completes per call; excess time carries over into the next cycle.
		if(TimeInvested >= Duration)
		{
			TimeInvested -= Duration;
			
			foreach(KeyValuePair<string, FactoryModel> pair in needFactories)
			{
				double remainingAmount = data.RemainingNeeds.ContainsKey(pair.Key) ? data.RemainingNeeds[pair.Key] : 0;
				FactoryModel factory = pair.Value;
				
				// Each factory keeps twice its own production need in reserve; for example, 50
				// stored with a need of 10 leaves 30 to ship.
				double storableAmount = Math.Max(factory.AmountInStorage - (factory.ProductsNeededForProduction * 2), 0);
				if(remainingAmount <= 0 || storableAmount <= 0)
					continue;
				
				// Ships the smaller of the remaining need and the spare stock, capped at 1e9 so
				// the value fits an int. Any fraction is truncated.
				int amount = (int)Math.Min(Math.Min(remainingAmount, storableAmount), 1e9);

				factory.TransportResource(this, factory.Template, amount);
			}
		}
		
		// Checked on every active update, not only at cycle end; entries disappear as
		// ReceiveResources removes fulfilled needs.
		if(RemainingNeeds.Count == 0)
		{
			nextRankReached();
		}
	}
	
	public void ReceiveResources(string resourceName, double amount)
	{
		double remainingAmount = data.RemainingNeeds.ContainsKey(resourceName) ? data.RemainingNeeds[resourceName] : 0;
		// An exact or excess delivery removes the key. For example, 5 remaining and 7 received
		// removes the entry.
		double amountLeft = remainingAmount - amount;
		if(amountLeft > 0)
		{
			data.RemainingNeeds[resourceName] = amountLeft;
		}
		else
		{
			data.RemainingNeeds.Remove(resourceName);
		}
	}
	
	private void nextRankReached()
	{
		data.CurrentRank++;
		foreach(KeyValuePair<string, double> pair in data.OriginalNeeds)
		{
			// Uses the already incremented rank. Reaching rank 1 sets each need to its original
			// amount times 2^1.5 ≈ 2.83, rounded.
			data.RemainingNeeds[pair.Key] = Math.Round(pair.Value * RankDifficultyFactor);
		}
	}
}
