/*
 * Models one production building. Its persisted state (level, vendors, storage, position, research
 * and a packed Flags word) lives in SerializableSaveData, and everything else is recomputed from
 * the template and bonus multipliers. Each Update refreshes blueprint data, output, duration and
 * the split of output between consumers, vendors and storage. The timer then advances while both
 * input slots are Ready; at cycle end, output is stored, vendor sales go through the transporter,
 * and the inputs are requested again from LeftResource and RightResource. ProduceForTime applies
 * the same flow in bulk for offline or time-warp periods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using MIDEVIA;
using static Tracking;
using UnityEngine;

public class FactoryModel : IResourceSource, IResourceTarget
{
    /// <summary>
    /// Sentinel placed in both position fields of new save data.
    /// </summary>
    public const int NEVER_MOVED_POS = 9999;
    
    [JsonIgnore]
    public SerializableSaveData Data
    {
        get { return SaveData; }
        set { SaveData = value; }
    }
    
	[JsonIgnore]
	public FactoryTemplate Template { get; private set; }
	
	[JsonIgnore]
    public FactoryModel LeftResource { get; internal set; }
	
	[JsonIgnore]
    public FactoryModel RightResource { get; internal set; }
	
	[JsonIgnore]
    public List<FactoryModel> Consumers { get; private set; }
	
	[JsonIgnore]
    public double CostIncreaseFactor { get { return Template.CostIncreaseFactor; } }

	[JsonIgnore]
    private SerializableSaveData SaveData;

	[JsonIgnore]
    public double Duration { get; private set; }
	
	/// <summary>
	/// Divides by the offline bonus; for example, a duration of 10 with multiplier 2 gives 5
	/// seconds per offline cycle.
	/// </summary>
	[JsonIgnore]
	public double OfflineDuration { get { return Duration / gameModel.BonusManager.GetMultiplier(BonusEffects.Offline_Production); } }

    private GameModel gameModel;
    
	[JsonIgnore]
    private ResourceTransporter transporter;

    private BlueprintTemplate workshopBlueprint;
    /// <summary>
    /// Starts below any non-negative meta version, so the first Update with a MetaManager refreshes
    /// blueprint data.
    /// </summary>
    private int metaVersion = -1;

    /// <summary>
    /// Storage gain from ProduceForTime that has not yet been doubled; it accumulates until it is
    /// applied or cleared.
    /// </summary>
    private double lastOfflineStored = 0;
    
	[JsonIgnore]
    public double BaseProductPrice
    {
        get
        {
            // Workshop revenue applies only on the current core model and only once the blueprint
            // has an upgrade level above 0. Every other case uses the template price.
            if(gameModel != Ingame.Instance.CoreModel)
            {
                return Template.ProductPrice;
            }
            else if(workshopBlueprint == null || workshopBlueprint.UpgradeLevel <= 0)
            {
                return Template.ProductPrice;
            }
            else
            {
                return workshopBlueprint.CurrentRevenue;
            }
        }
    }

    [JsonIgnore]
    private int fullProductionAmount;
    [JsonIgnore]
	public int FullProductionAmount { get { return fullProductionAmount; } }
	
	[JsonIgnore]
	public double ModifiedProductPrice { get { return BaseProductPrice * gameModel.BonusManager.GetMultiplier(BonusEffects.Income); } }
	
	[JsonIgnore]
	public double VendorProductPrice { get { return BaseProductPrice * gameModel.BonusManager.GetMultiplier(BonusEffects.Income) * gameModel.BonusManager.GetMultiplier(BonusEffects.Vendor_Revenue); } }
	
	/// <summary>
	/// The multiplier is truncated to an int, so 2.7 gives a capacity of 2 products per vendor per
	/// cycle.
	/// </summary>
	[JsonIgnore]
	public int VendorCapacity { get { return (int)gameModel.BonusManager.GetMultiplier(BonusEffects.Vendor_Capacity); } }
    
    /// <summary>
    /// Negative levels count as 0, so cost, input and demand formulas never scale by them.
    /// </summary>
    [JsonIgnore]
    public int PositiveLevel { get { return Math.Max(SaveData.Level, 0); } }
    
    /// <summary>
    /// One shared sender for Sell, so money from sales out of storage is not attributed to this
    /// factory as a source.
    /// </summary>
    private static StorageSource storageSource = new StorageSource();
    
    [Serializable]
    public class SerializableSaveData
    {
        public SerializableSaveData()
        {
            XPos = NEVER_MOVED_POS;
            YPos = NEVER_MOVED_POS;
        }
        
        public int Level { get; set; }
        public int PlacedVendors { get; set; }
        public int AutoBuild { get; set; }
        public int StartVendors { get; set; }
        public double AmountInStorage { get; set; }
        public int XPos { get; set; }
        public int YPos { get; set; }
        public double ResearchPointsInvested { get; set; }
        /// <summary>
        /// Bit 0 holds the speedup, bits 2-3 the left state, bits 4-5 the right state, bit 6
        /// minimized, bit 7 sell-from-storage, bit 8 production disabled and bit 9 unlock tracked.
        /// </summary>
        public int Flags{get;set;}

		[JsonIgnore]
		public bool SpeedupUsed
		{
			get { return (Flags & 0x1) == 0x1; }
			set{ Flags = (Flags & (int.MaxValue & ~0x1)) | (value ? 0x1 : 0x0); }
		}
		
		[JsonIgnore]
		public ResourceState LeftResourceState
		{
			get{ return (ResourceState)((Flags >> 2) & 0x3); }
			// Clears the two-bit field, then ORs in the enum value; Ready (3) sets both bits 2 and
			// 3.
			set{ Flags = (Flags & (int.MaxValue & ~(0x3 << 2))) | (((int)value) << 2); }
		}
		
		[JsonIgnore]
		public ResourceState RightResourceState
		{
			get{ return (ResourceState)((Flags >> 4) & 0x3); }
			set{ Flags = (Flags & (int.MaxValue & ~(0x3 << 4))) | (((int)value) << 4); }
		}

		[JsonIgnore]
		public bool Minimized
		{
			get { return ((Flags >> 6) & 0x1) == 0x1; }
			set { Flags = (Flags & (int.MaxValue & ~(0x1 << 6))) | ((value ? 0x1 : 0x0) << 6); }
		}

		[JsonIgnore]
		public bool SellFromStorage
		{
			get { return ((Flags >> 7) & 0x1) == 0x1; }
			set { Flags = (Flags & (int.MaxValue & ~(0x1 << 7))) | ((value ? 0x1 : 0x0) << 7); }
		}

		[JsonIgnore]
		public bool ProductionDisabled
		{
			get { return ((Flags >> 8) & 0x1) == 0x1; }
			set { Flags = (Flags & (int.MaxValue & ~(0x1 << 8))) | ((value ? 0x1 : 0x0) << 8); }
		}
		
		[JsonIgnore]
		public bool UnlockTracked
		{
			get { return ((Flags >> 9) & 0x1) == 0x1; }
			set { Flags = (Flags & (int.MaxValue & ~(0x1 << 9))) | ((value ? 0x1 : 0x0) << 9); }
		}
	}
    
    /// <summary>
    /// Per-cycle distribution values, recomputed by updateProductDistribution.
    /// </summary>
    [JsonIgnore]
    public int ProductsNeededForProduction { get; private set; }
    [JsonIgnore]
    public int ProductsNeededForFullProductionCycle { get; private set; }
    [JsonIgnore]
    public int ProductsSoldByVendors { get; private set; }
    [JsonIgnore]
    public int ProductsSoldFromStorage { get; private set; }
    [JsonIgnore]
    public int ProductsAddedToStorage { get; private set; }

	[JsonIgnore]
    public bool SpeedupUsed
    {
        get { return SaveData.SpeedupUsed; }
        private set { SaveData.SpeedupUsed = value; }
    }

	[JsonIgnore]
    public ResourceState LeftResourceState
    {
        get { return SaveData.LeftResourceState; }
        private set { SaveData.LeftResourceState = value; }
    }

	[JsonIgnore]
    public ResourceState RightResourceState
    {
        get { return SaveData.RightResourceState; }
        private set { SaveData.RightResourceState = value; }
    }

	[JsonIgnore]
    public bool Minimized
    {
        get { return SaveData.Minimized; }
        private set { SaveData.Minimized = value; }
    }

	[JsonIgnore]
    public bool SellFromStorage
    {
        // Always reports true, so the setter has no effect and the saved bit 7 is not consulted
        // here.
        get { return true; }
        private set { }
    }
    
	[JsonIgnore]
    public bool ProductionDisabled
    {
        get { return SaveData.ProductionDisabled; }
        private set { SaveData.ProductionDisabled = value; }
    }
    
	[JsonIgnore]
    public float TimeInvested { get; set; }

	[JsonIgnore]
    public int Level
    {
        get { return SaveData.Level; }
        // Every level change recomputes the full production amount.
        private set { SaveData.Level = value; updateProductionAmount(); }
    }

	[JsonIgnore]
    public int PlacedVendors
    {
        get { return SaveData.PlacedVendors; }
        private set { SaveData.PlacedVendors = value; }
    }

	[JsonIgnore]
    public int AutoBuild
    {
        get { return SaveData.AutoBuild; }
        private set { SaveData.AutoBuild = value; }
    }

	[JsonIgnore]
    public int StartVendors
    {
        get { return SaveData.StartVendors; }
        private set { SaveData.StartVendors = value; }
    }

	[JsonIgnore]
    public double AmountInStorage
    {
        get { return SaveData.AmountInStorage; }
        // Storage is clamped at zero when it is overdrawn.
        private set { SaveData.AmountInStorage = Math.Max(0, value); }
    }
	
	[JsonIgnore]
	public int XPos
	{
		get { return SaveData.XPos; }
        set { SaveData.XPos = value; }
	}

	[JsonIgnore]
	public int YPos
	{
		get { return SaveData.YPos; }
        set { SaveData.YPos = value; }
	}
	
	[JsonIgnore]
	public double ResearchPointsInvested
    {
        get { return SaveData.ResearchPointsInvested; }
        private set { SaveData.ResearchPointsInvested = Math.Round(value, 3); }
    }

	[JsonIgnore]
	public bool IsResearched { get { return SaveData.ResearchPointsInvested >= Template.DiscoveryPrice; } }
	
	[JsonIgnore]
	public bool HasBlueprint { get { return workshopBlueprint != null; } }
	
	[JsonIgnore]
	public bool IsBuilt { get { return SaveData.Level >= 1; } }

	[JsonIgnore]
	public bool IsOre { get { return Template.Type == FactoryTemplate.ItemType.Ore && (Template.Tags?.Contains("Ore")) == true; } }

	[JsonIgnore]
	public double AdditionalAmountOnSpeedup { get { return Math.Round(FullProductionAmount * (gameModel.BonusManager.GetMultiplier(BonusEffects.Click_Output) - 1), MidpointRounding.AwayFromZero); } }

    public FactoryModel(GameModel gameModel, FactoryTemplate template, SerializableSaveData saveData, ResourceTransporter resourceTransporter)
    {
        Consumers = new List<FactoryModel>();
        this.gameModel = gameModel;
        Template = template;
        transporter = resourceTransporter;
        workshopBlueprint = gameModel.Score.GetBlueprintForWorkshop(Template.Name);
       
        // A null saveData means a fresh factory; the first branch below sets its starting level
        // and resource states.
        SaveData = saveData ?? new SerializableSaveData();

        // Duration must be set before the random start time below uses it.
        updateDuration();

        if(saveData == null)
        {
	        // Optional factories without a workshop blueprint start at -3, and Update raises them
	        // to -2 once a blueprint appears.
	        if(template.Optional && workshopBlueprint == null)
	        {
	            SaveData.Level = -3;
	        }
	        else
	        {
	            SaveData.Level = -2;
	        }
            TimeInvested = 0;
            LeftResourceState = string.IsNullOrEmpty(Template.LeftResourceType) ? ResourceState.NotNeeded : ResourceState.NotAvailable;
            RightResourceState = string.IsNullOrEmpty(Template.RightResourceType) ? ResourceState.NotNeeded : ResourceState.NotAvailable;
        }
        else
        {
            // WaitForView is not restored on load; it becomes Ready.
            if(LeftResourceState == ResourceState.WaitForView)
                LeftResourceState = ResourceState.Ready;
            if(RightResourceState == ResourceState.WaitForView)
                RightResourceState = ResourceState.Ready;

            // A loaded, running, built factory starts at a random point between 0 and Duration in
            // its cycle.
            TimeInvested = SaveData.Level > 0 && !ProductionDisabled ? UnityEngine.Random.Range(0, (float)Duration) : 0;

            if(SaveData.Level > 0)
            {
                // A built factory counts as fully researched, whatever points were saved.
                ResearchPointsInvested = Template.DiscoveryPrice;
            }
        }
        
        updateProductionAmount();
    }

    private void updateDuration()
    {
        // For example, a template duration of 6 with a speed multiplier of 1.5 gives 4 seconds.
        Duration = Template.Duration / gameModel.BonusManager.GetMultiplier(BonusEffects.ProductionSpeed);
    }

    private bool hasAllResources()
    {
        return (string.IsNullOrEmpty(Template.LeftResourceType) || LeftResourceState == ResourceState.Ready)
            && (string.IsNullOrEmpty(Template.RightResourceType) || RightResourceState == ResourceState.Ready);
    }

    public void TransportResource(IResourceTarget target, IResourceTemplate template, int amount)
    {
        transporter.TransportResource(this, target, template, amount);
    }
    
    /// <summary>
    /// Sums the input demand of each active consumer at its positive level. productPieces scales
    /// that demand by this factory's template duration over the consumer's, giving the demand per
    /// own cycle. Example: a consumer needing 2 at level 3 with duration 20, fed by a factory with
    /// duration 10, adds 2*3*0.5 = 3 here and 6 to the full-cycle sum.
    /// </summary>
    private int productsNeededForProduction()
    {
	    float productsNeededForFullCycle = 0;
	    
        float productPieces = 0;
        foreach(FactoryModel consumer in Consumers)
        {
            if (consumer.ProductionDisabled)
                continue;

            // A consumer whose LeftResource is this factory uses its left amount; any other
            // consumer uses its right amount.
            int resourcesNeeded = (consumer.LeftResource == this ? consumer.Template.LeftResourceAmount : consumer.Template.RightResourceAmount);
            float factor = Template.Duration / consumer.Template.Duration;
            productPieces += resourcesNeeded * consumer.PositiveLevel * factor;
            
            productsNeededForFullCycle += resourcesNeeded * consumer.PositiveLevel;
        }
        
        ProductsNeededForFullProductionCycle = (int)Math.Ceiling(productsNeededForFullCycle);
        return (int)Math.Ceiling(productPieces);
    }
    
    private void updateProductDistribution()
    {
        // With production disabled, remainingProducts starts at 0, so it ends as minus the
        // consumer demand.
        int remainingProducts = ProductionDisabled ? 0 : FullProductionAmount;
        
        ProductsNeededForProduction = productsNeededForProduction();
        remainingProducts -= ProductsNeededForProduction;
        
        if (!ProductionDisabled)
        {
            int vendorCapacity = PlacedVendors * VendorCapacity;

            // Vendors get only what is left after consumers, up to their capacity. Example: 100
            // produced, 30 needed and 4 vendors at 10 each gives 40 sold, leaving 30 for storage.
            ProductsSoldByVendors = Math.Max(0, Math.Min(remainingProducts, vendorCapacity));

            if (SellFromStorage)
            {
                // Sales from storage keep twice a full consumer cycle in reserve and fill only the
                // vendor capacity that fresh output leaves unused.
                double amount = AmountInStorage - 2*ProductsNeededForFullProductionCycle;
                // The value is capped at int.MaxValue before the cast so a large stock cannot
                // overflow.
                ProductsSoldFromStorage = Math.Max(0, (int)Math.Min(Math.Min(amount, vendorCapacity - ProductsSoldByVendors), int.MaxValue));
            }
            else
            {
                ProductsSoldFromStorage = 0;
            }
            
            remainingProducts -= ProductsSoldByVendors;
        }
        else
        {
            ProductsSoldByVendors = 0;
            ProductsSoldFromStorage = 0;
        }
        
        // Storage sales are not subtracted here, because they come out of stock rather than fresh
        // output.
        ProductsAddedToStorage = remainingProducts;
    }
    
    public double InvestInResearch(double amount)
    {
        // Returns the points beyond the discovery price. With price 100 and 90 invested, adding 25
        // caps the total at 100 and returns 15; adding 5 returns 0.
        double missingResearchAmount = Template.DiscoveryPrice - (ResearchPointsInvested + amount);
        if(missingResearchAmount > 0)
        {
            ResearchPointsInvested += amount;
            return 0;
        }
        else
        {
            ResearchPointsInvested = Template.DiscoveryPrice;
            return -missingResearchAmount;
        }
    }
    
    public double GetConstructionCosts(int amount = 1)
    {
        double result = 0;
        for(int i = 0; i < amount; ++i)
        {
            // Sums a geometric cost per level. With base 10, factor 1.1, level 2 and amount 2, the
            // cost is 10*1.21 + 10*1.331 = 25.41.
            result += Template.ConstructionPrice * Math.Pow(CostIncreaseFactor, PositiveLevel + i);
        }
        return result;
    }

    /// <summary>
    /// The ore multiplier last applied, kept so Update can detect a bonus change.
    /// </summary>
    private double currentOreMultiplier = 1f;
    private void updateProductionAmount()
    {
        // Uses the raw level. For example, 5 per level at level 4 gives 20, and an ore multiplier
        // of 1.25 then floors the result to 25.
        fullProductionAmount = Template.ProductAmount * Level;
        if (IsOre)
        {
            currentOreMultiplier = gameModel.BonusManager.GetMultiplier(BonusEffects.OreOutput);
            fullProductionAmount = (int)Math.Min(Math.Floor(fullProductionAmount * currentOreMultiplier), int.MaxValue);
        }
    }

    public void Update(float elapsed)
    {
        // Refreshes blueprint data when the meta version has advanced, when the held blueprint has
        // left the workshop, or when a non-optional factory without a blueprint now has one
        // available.
        bool updateBlueprintStats = MetaManager.Instance != null && metaVersion < MetaManager.Instance.MetaVersion ||
                                    workshopBlueprint != null && !workshopBlueprint.InWorkshop ||
                                    !Template.Optional && workshopBlueprint == null && gameModel.Score.GetBlueprintForWorkshop(Template.Name) != null;

        if(updateBlueprintStats)
        {
            // Without a MetaManager the version seen so far is kept.
            metaVersion = MetaManager.Instance?.MetaVersion ?? metaVersion;
            workshopBlueprint = gameModel.Score.GetBlueprintForWorkshop(Template.Name);

            // A factory held at -3 moves to -2 once a blueprint exists, and the research manager
            // is notified.
            if(Level <= -3 && workshopBlueprint != null)
            {
                Level = -2;
                gameModel.ResearchManager.OptionalBlueprintAcquired(this);
            }
            else if(!MetaManager.IsGuest && workshopBlueprint == null && gameModel.GameType.Equals("CoreGame"))
            {
	            Minimized = false; // not allowed to placed minimized in this case
	            gameModel.ResearchManager.OptionalBlueprintAcquired(this);
            }
            
            updateProductionAmount();
        }

        // Unbuilt factories stop here, unless blueprint data was just refreshed.
        if (Level <= 0 && !updateBlueprintStats)
        {
            return;
        }

        if (IsOre && currentOreMultiplier != gameModel.BonusManager.GetMultiplier(BonusEffects.OreOutput))
            updateProductionAmount();

        // Duration and distribution are recomputed on every update, so bonus and consumer changes
        // take effect at once.
        updateDuration();
        
        updateProductDistribution();

        if (ProductionDisabled)
            return;

        if (hasAllResources())
        {
            TimeInvested += elapsed;
            double duration = Duration;
            // At most one cycle completes per call; excess time carries over.
            if(TimeInvested >= duration)
            {
                TimeInvested -= (float)duration;
                // The cycle uses up its inputs, so both slots return to NotAvailable, or NotNeeded
                // where there is no input, until new deliveries arrive.
                LeftResourceState = string.IsNullOrEmpty(Template.LeftResourceType) ? ResourceState.NotNeeded : ResourceState.NotAvailable;
                RightResourceState = string.IsNullOrEmpty(Template.RightResourceType) ? ResourceState.NotNeeded : ResourceState.NotAvailable;

                double amountToAdd = FullProductionAmount;
                if(SpeedupUsed)
                    amountToAdd += AdditionalAmountOnSpeedup;
                
                AmountInStorage += amountToAdd;

                double amountToSell;
                
                if(SellFromStorage)
                {
                    // Counts the stock after the new output is added and keeps twice a full
                    // consumer cycle. Example: 200 stored, a reserve of 2*30 and 5 vendors at 10
                    // each sells 50.
                    double productsSellable = AmountInStorage - 2 * ProductsNeededForFullProductionCycle;
                    int vendorCapacity = PlacedVendors * VendorCapacity;
                    amountToSell = Math.Max(0, Math.Min(productsSellable, vendorCapacity));
                }
                else
                {
                    amountToSell = ProductsSoldByVendors;
                }
                
                if(amountToSell > 0)
                {
                    AmountInStorage -= amountToSell;
                    // Revenue is rounded to whole money; the game model is passed as both target
                    // and template.
                    transporter.TransportResource(this, gameModel, gameModel, Math.Round(amountToSell * VendorProductPrice));
                }
                // The speedup bonus applies to one finished cycle only.
                SpeedupUsed = false;
            }
        }

        // Checked again after a finished cycle resets the inputs, so new inputs are requested in
        // the same update. A request goes out only when the supplier holds the full level-scaled
        // batch, and the slot stays NotAvailable until ReceiveResources marks it Ready.
        if(!hasAllResources())
        {
            if(LeftResourceState == ResourceState.NotAvailable && LeftResource.AmountInStorage >= (Template.LeftResourceAmount * PositiveLevel))
            {
                LeftResource.TransportResource(this, LeftResource.Template, Template.LeftResourceAmount * PositiveLevel);
            }
            if(RightResourceState == ResourceState.NotAvailable && RightResource.AmountInStorage >= (Template.RightResourceAmount * PositiveLevel))
            {
                RightResource.TransportResource(this, RightResource.Template, Template.RightResourceAmount * PositiveLevel);
            }
        }
    }

    public void ProduceForTime(float elapsed, ref double itemsProduced, ref double itemsSold, ref double revenueGenerated, bool isTimeWarp = false)
    {
        if(Level <= 0)
        {
            return;
        }
        
        updateProductDistribution();
        if (ProductionDisabled)
            return;
        
        // Time warp uses the live duration, while offline time uses the offline-adjusted duration.
        double duration = isTimeWarp ? Duration : OfflineDuration;

        // calculate possible turnovers
        double fullCycles = Math.Floor(elapsed / duration);
        // Turnovers are limited by whole elapsed cycles and by the number of level-scaled batches
        // each supplier holds. Example: 25 s at 10 s per cycle allows 2, but 30 in stock at 20 per
        // batch allows 1, so 1 turnover runs.
        double factoryCapacity = Math.Min(LeftResource != null ? Math.Floor(LeftResource.AmountInStorage / (Template.LeftResourceAmount * PositiveLevel)) : double.MaxValue,
                                          RightResource != null ? Math.Floor(RightResource.AmountInStorage / (Template.RightResourceAmount * PositiveLevel)) : double.MaxValue);

        double numTurnovers = Math.Max(Math.Min(fullCycles, factoryCapacity), 0);

        if(LeftResource != null)
        {
            // Inputs are taken straight from supplier storage, without the transporter.
            LeftResource.AmountInStorage -= Template.LeftResourceAmount * PositiveLevel * numTurnovers;
        }
        if(RightResource != null)
        {
            RightResource.AmountInStorage -= Template.RightResourceAmount * PositiveLevel * numTurnovers;
        }

        double amountProduced = FullProductionAmount * numTurnovers;

        double amountSold;
        double amountStored;
        double revenue;
        
        if(SellFromStorage && PlacedVendors > 0)
        {
            // Reserves the consumer need for every turnover plus one more cycle, and sells up to
            // vendor capacity times the number of turnovers.
            double productsSellable = AmountInStorage + amountProduced - ProductsNeededForProduction * (numTurnovers + 1);
            double vendorCapacity = PlacedVendors * VendorCapacity * numTurnovers;
            amountSold = Math.Max(0, Math.Min(productsSellable, vendorCapacity));
            amountStored = amountProduced - amountSold;
        }
        else
        {
            // Otherwise the per-cycle vendor figure from updateProductDistribution is scaled by
            // the number of turnovers.
            amountSold = ProductsSoldByVendors * numTurnovers;
            amountStored = amountProduced - amountSold;
        }

        revenue = Math.Round(amountSold * VendorProductPrice);
        AmountInStorage += amountStored;
        // Also accumulated for ApplyDoubleOfflineBonus, which can add the same amount a second
        // time.
        lastOfflineStored += amountStored;

        // Adds to the caller's running totals, so one set of counters can be passed through many
        // factories.
        itemsProduced += amountProduced;
        itemsSold += amountSold;
        revenueGenerated += revenue;

        Debug.Log(Template.Name + " produced: " + amountProduced + ", stored: " + amountStored + ", sold: " + amountSold + ", revenue: " + revenue);
    }

    public void Speedup()
    {
        SpeedupUsed = true;
        float maxTimeInvested = (float)Duration;
        float newTimeInvested = (maxTimeInvested - TimeInvested) * 0.5f;
        // Same halving as the expedition speedup: with a duration of 10 and 6 invested, the timer
        // moves to 8.
        TimeInvested = Math.Min(TimeInvested + newTimeInvested, maxTimeInvested - 0.1f);
    }
    
    public double Sell(double amount)
    {
        // Uses the income-adjusted price without the vendor bonus. The money is sent through the
        // shared storage source, and storage is clamped at zero.
        double sellPrice = Math.Round(amount * ModifiedProductPrice);
        transporter.TransportResource(storageSource, gameModel, gameModel, sellPrice);
        AmountInStorage -= amount;
        return sellPrice;
    }

    public void Upgrade(int amount, double price)
    {
        int oldLevel = Level;
        // The level setter recomputes production before any money changes.
        Level += amount;
        
        if(price > 0)
        {
            gameModel.ChangeMoney(-price);
            gameModel.H4xxMoneyToView(-price);
            Ingame.Instance.Options.Buy();
        }
        
        // Runs only when crossing from unbuilt to built. It unlocks the product, places free start
        // vendors, resets the input states and restarts the timer.
        if(oldLevel <= 0)
        {
            gameModel.Score.UnlockProduct(Template.Name);
            
            // Limited by what the game has available; for example, 3 start vendors, 1 placed and 1
            // available gives 1.
            int freeVendor = Math.Min(StartVendors - PlacedVendors, gameModel.AvailableVendors);
            gameModel.UseVendor(freeVendor);
            PlacedVendors += freeVendor;
            
            if(LeftResourceState != ResourceState.NotNeeded)
            {
                LeftResourceState = ResourceState.NotAvailable;
            }
            
            if(RightResourceState != ResourceState.NotNeeded)
            {
                RightResourceState = ResourceState.NotAvailable;
            }
            
            TimeInvested = 0;

            // The flag lives in save data, so the unlock is tracked once per saved factory.
            if (!Data.UnlockTracked)
            {
                Data.UnlockTracked = true;

                string product = null;

                // log event
                EventData activeEvent = MetaManager.Instance.GetActiveEvent();
                if (gameModel.GameType.Equals("CoreGame"))
                {
                    product = "CoreGame";
                }
                else if (activeEvent != null && activeEvent.Name.Equals(gameModel.EventName))
                {
                    product = activeEvent.Settings.MedalsName;
                }

                if (product != null)
                {
                    // Strips spaces, apostrophes, dots and commas from the template name to build
                    // the event name.
                    string name = Template.Name.Replace(" ", string.Empty).Replace("'", string.Empty).Replace(".", string.Empty).Replace(",", string.Empty);
                    
                    string eventName = Events.ProductUnlocked.ToString() + "_" + product + "_" + name;
                    Manager.SetCustomData(eventName, CustomDimensions.Level.ToString(), gameModel.Score.Level);
                    Manager.TrackEvent(eventName, EventCategories.GameProgress.ToString(), null, -1L);
                    Debug.Log("Log " + eventName);
                    
                    if (eventName == "ProductUnlocked_CoreGame_GoldOre")
                    {
                        BaseTenjin instance = Tenjin.getInstance( TenjinSetup.API_KEY );
                        instance.SendEvent(eventName);
                    }
                }
            }
        }
    }

    public void Downgrade(int amount)
    {
        // Negative amounts are ignored. Falling to 0 or below returns every placed vendor to the
        // game and recomputes the distribution.
        Level -= Math.Max(amount, 0);
        if (Level <= 0)
        {
            gameModel.FreeVendor(PlacedVendors);
            PlacedVendors = 0;
            updateProductDistribution();
        }
    }
    
    public void ShowPreview()
    {
        // Only raises the level; a level of -1 or higher is left unchanged.
        if(Level < -1)
        {
            Level = -1;
        }
    }
    
    public void MakeVisible()
    {
        if(Level < 0) // in any case
        {
            Level = 0;
        }
    }
    
    public void Hide()
    {
        // Sets -2 unconditionally, including for built factories.
        Level = -2;
    }

    public void IncreaseVendors(int amount)
    {
        gameModel.UseVendor(amount);
        PlacedVendors += amount;
    }

    public void DecreaseVendors(int amount)
    {
        // A request larger than the placed count is ignored entirely.
        if (PlacedVendors < amount) return;
        PlacedVendors -= amount;
        gameModel.FreeVendor(amount);
    }

    public void IncreaseAutoBuild(int amount)
    {
        AutoBuild += amount;
    }

    public void DecreaseAutoBuild(int amount)
    {
        AutoBuild = Math.Max(AutoBuild - amount, 0);
    }

    public void IncreaseStartVendors(int amount)
    {
        StartVendors += amount;
    }

    public void DecreaseStartVendors(int amount)
    {
        StartVendors = Math.Max(StartVendors - amount, 0);
    }

    [JsonIgnore]
    public string TransportIdentifier { get { return Template.Name; } }

    public void SendResources(string resourceName, double amount)
    {
        // Only shipments of this factory's own product reduce storage.
        if(resourceName.Equals(TransportIdentifier))
        {
            AmountInStorage -= amount;
        }
    }

    private void setResourceState(string resourceName, ResourceState state)
    {
        // Both checks run, so a template with the same type on both sides marks both slots.
        if(resourceName.Equals(Template.LeftResourceType))
        {
            LeftResourceState = state;
        }

        if(resourceName.Equals(Template.RightResourceType))
        {
            RightResourceState = state;
        }
    }

    public void ReceiveResources(string resourceName, double amount)
    {
        // The delivered amount is ignored; arrival only marks the matching slot Ready.
        setResourceState(resourceName, ResourceState.Ready);
    }

    public void ViewDone(string resourceName) { }

    public void Minimize(bool minimized)
    {
        Minimized = minimized;

        // Clears the current research, then runs the research manager with zero elapsed time.
        gameModel.ResearchManager.CurrentResearchName = null;
        gameModel.ResearchManager.Update(0);
    }

    public void SetSellFromStorage(bool sellFromStorage)
    {
        SellFromStorage = sellFromStorage;
    }

    public void SetStartVendors(int count)
    {
        StartVendors = count;
    }

    public void SetAutoBuild(int count)
    {
        AutoBuild = count;
    }

    public void SetProductionDisabled(bool productionDisabled)
    {
        ProductionDisabled = productionDisabled;
        // Resets the timer, so re-enabling production starts a fresh cycle.
        TimeInvested = 0;
    }

    /// <summary>
    /// Stored in two flag bits, so values must stay within 0..3.
    /// </summary>
    public enum ResourceState
    {
        NotNeeded = 0,
        NotAvailable = 1,
        WaitForView = 2,
        Ready = 3,
    }

    private class StorageSource : IResourceSource
    {
        public StorageSource() { }
        public string TransportIdentifier { get { return "Storage"; } }
        public void SendResources(string resourceName, double amount) { }
    }

    public void ApplyDoubleOfflineBonus()
    {
        // Adds the pending offline gain a second time, then clears it so the bonus cannot repeat.
        AmountInStorage = Math.Max(AmountInStorage + lastOfflineStored, 0);
        lastOfflineStored = 0;
    }

    public void ClearOfflineStored()
    {
        // Drops the pending gain without adding it.
        lastOfflineStored = 0;
    }
}
