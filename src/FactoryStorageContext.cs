/*
 * Data-bound view model for one factory's storage panel: it mirrors a FactoryModel into Property
 * fields for the UI and passes UI actions back to the model (sell everything, add or remove
 * vendors, toggle selling from storage). Update polls the model, writes a property only when its
 * value differs, and rebuilds the localized market, consumer and storage texts when their counts
 * change. Two nested contexts each hold a buy mode and route their clicks to IncreaseVendors or
 * DecreaseVendors on the parent. Free vendors come from GameModel, while placed vendors and all
 * product counts come from FactoryModel.
 */
using System;
using Slash.Unity.DataBind.Core.Data;

public class FactoryStorageContext : Context
{
    public FactoryStorageContext(GameModel gameModel, FactoryModel model)
    {
        this.Model = model;
        this.gameModel = gameModel;
        // Each nested context keeps this instance as its parent so its OnClick can call back into
        // the vendor methods, and it starts in Single buy mode.
        this.IncContext = new IncVendorsContext(this);
        this.DecContext = new DecVendorsContext(this);

        // Only the initial flag is copied here; after this it changes only through
        // OnVendorSellStorageToggled, which reads back the model's value.
        this.VendorsSellFromStorage = this.Model.SellFromStorage;
    }

    private readonly Property<IncVendorsContext> incContextProperty = new Property<IncVendorsContext>();
    private readonly Property<DecVendorsContext> decContextProperty = new Property<DecVendorsContext>();

    private readonly Property<double> amountProperty = new Property<double>();
    /// <summary>
    /// The amount caches start at double.MaxValue, which no int count from the model can equal, so
    /// the first Update always sees a change and builds the texts, even when every count is zero.
    /// </summary>
    private readonly Property<double> soldToMarketAmountProperty = new Property<double>(double.MaxValue);
    private readonly Property<double> addedToStorageAmountProperty = new Property<double>(double.MaxValue);
    private readonly Property<double> neededForProductionAmountProperty = new Property<double>(double.MaxValue);
    private readonly Property<double> soldFromStorageAmountProperty = new Property<double>(double.MaxValue);

    private readonly Property<string> addedToStorageProperty = new Property<string>();
    private readonly Property<string> neededAsResourceProperty = new Property<string>();
    private readonly Property<string> soldToMarketProperty = new Property<string>();
    
    private readonly Property<double> priceProperty = new Property<double>();
    private readonly Property<string> priceAsStringProperty = new Property<string>();
    private readonly Property<double> sellAllPriceProperty = new Property<double>();

    private readonly Property<double> vendorRevenuePerCycleProperty = new Property<double>();
    private readonly Property<double> timeWarpRevenueProperty = new Property<double>();

    
    private readonly Property<int> placedVendorsProperty = new Property<int>();
	private readonly Property<bool> vendorsSellFromStorageProperty = new Property<bool>();

	private readonly Property<bool> tooManyVendorsProperty = new Property<bool>();

    public IncVendorsContext IncContext
    {
        get { return this.incContextProperty.Value; }
        set { this.incContextProperty.Value = value; }
    }

    public DecVendorsContext DecContext
    {
        get { return this.decContextProperty.Value; }
        set { this.decContextProperty.Value = value; }
    }

    public double Amount
	{
		get { return this.amountProperty.Value; }
		set { this.amountProperty.Value = value; }
	}

	public double SoldToMarketAmount
	{
		get { return this.soldToMarketAmountProperty.Value; }
		set { this.soldToMarketAmountProperty.Value = value; }
	}

	public double AddedToStorageAmount
	{
		get { return this.addedToStorageAmountProperty.Value; }
		set { this.addedToStorageAmountProperty.Value = value; }
	}

	public double NeededForProductionAmount
	{
		get { return this.neededForProductionAmountProperty.Value; }
		set { this.neededForProductionAmountProperty.Value = value; }
	}

	public double SoldFromStorageAmount
	{
		get { return this.soldFromStorageAmountProperty.Value; }
		set { this.soldFromStorageAmountProperty.Value = value; }
	}

	public string AddedToStorage
	{
		get { return this.addedToStorageProperty.Value; }
		set { this.addedToStorageProperty.Value = value; }
	}

    public string NeededAsResource
	{
		get { return this.neededAsResourceProperty.Value; }
		set { this.neededAsResourceProperty.Value = value; }
	}

    public string SoldToMarket
    {
        get { return this.soldToMarketProperty.Value; }
        set { this.soldToMarketProperty.Value = value; }
    }

	public double Price
	{
		get { return this.priceProperty.Value; }
		set { this.priceProperty.Value = value; }
	}

	public string PriceAsString
	{
		get { return this.priceAsStringProperty.Value; }
		set { this.priceAsStringProperty.Value = value; }
	}

	public double SellAllPrice
	{
		get { return this.sellAllPriceProperty.Value; }
		set { this.sellAllPriceProperty.Value = value; }
	}

    public double VendorRevenuePerCycle
    {
        get { return this.vendorRevenuePerCycleProperty.Value; }
        set { this.vendorRevenuePerCycleProperty.Value = value; }
    }

    public double TimeWarpRevenuePerCycle
    {
        get { return this.timeWarpRevenueProperty.Value; }
        set { this.timeWarpRevenueProperty.Value = value; }
    }

    public int PlacedVendors
    {
        get { return this.placedVendorsProperty.Value; }
        set { this.placedVendorsProperty.Value = value; }
    }

    public bool VendorsSellFromStorage
    {
        get { return this.vendorsSellFromStorageProperty.Value; }
        set { this.vendorsSellFromStorageProperty.Value = value; }
    }

	public bool TooManyVendors
	{
		get { return this.tooManyVendorsProperty.Value; }
		set { this.tooManyVendorsProperty.Value = value; }
	}
    
    /// <summary>
    /// Both models are supplied by the constructor and read on every call; the GameModel is used
    /// only for the count of unplaced vendors.
    /// </summary>
    FactoryModel Model;
    GameModel gameModel;

	public void Sell()
    {
		// An empty storage sells nothing, and the options Sell call runs only if Ingame.Instance
		// exists.
		if (this.Model.AmountInStorage > 0)
        {
			this.Model.Sell(this.Model.AmountInStorage);

			if (Ingame.Instance != null)
			    Ingame.Instance.Options.Sell();
		}
	}

    public class IncVendorsContext : MultiBuyContext
    {
        private FactoryStorageContext parent;

        public IncVendorsContext(FactoryStorageContext parent)
        {
            this.parent = parent;
            this.CurrentBuyMode = MultiBuyHelper.BuyMode.Single;
        }

        public override void OnClick()
        {
            this.parent.IncreaseVendors(this.CurrentBuyMode);
        }

        protected override void onBuyModeChanged()
        {
        }
    }

    /// <summary>
    /// The numeric value of the mode is used as the count, capped by the free vendors; Max takes
    /// them all. For example, a mode worth 10 with 3 free vendors gives Math.Min(10, 3) = 3.
    /// </summary>
    public void IncreaseVendors(MultiBuyHelper.BuyMode mode)
    {
        if (this.gameModel.AvailableVendors>0)
        {
            int amount = 0;

            if (mode == MultiBuyHelper.BuyMode.Max) 
            {
				amount = gameModel.AvailableVendors;
            }
            else 
            {
				amount = Math.Min((int)mode, this.gameModel.AvailableVendors);
            }

			this.Model.IncreaseVendors(amount);     
        }
        else
        {
            // No vendors are taken in this branch; the vendor panel only signals the shortage.
            Ingame.Instance.GameViewContext.VendorContext.BlinkNotEnoughVendors();
        }
    }

    public class DecVendorsContext : MultiBuyContext
    {
        private FactoryStorageContext parent;

        public DecVendorsContext(FactoryStorageContext parent)
        {
            this.parent = parent;
			this.CurrentBuyMode = MultiBuyHelper.BuyMode.Single;
        }

		public override void OnClick()
		{
			this.parent.DecreaseVendors(this.CurrentBuyMode);
		}

		protected override void onBuyModeChanged()
        {
        }
    }

    /// <summary>
    /// The count is capped at the placed vendors, so with none placed the model is asked to remove
    /// 0.
    /// </summary>
    public void DecreaseVendors(MultiBuyHelper.BuyMode mode)
    {
        int amount = 0;

		if (mode == MultiBuyHelper.BuyMode.Max) {
			amount = Model.PlacedVendors;
		} else {
			amount = Math.Min((int)mode, this.Model.PlacedVendors);
		}

		this.Model.DecreaseVendors(amount);
	}

	public void Update(float elapsed)
	{
		// The price check runs before the amount check, so a price change first uses the old
		// Amount. If the amount also changed, the next block recomputes SellAllPrice, e.g. 12
		// units at 2.5 gives 30.
		double price = this.Model.ModifiedProductPrice;
        if (this.Price != price)
        {
            this.Price = this.Model.ModifiedProductPrice;
            this.PriceAsString = MIDEVIA.LocaHelper.AsExponentialString(this.Price, true, false, 2, 1, false, false);
            this.SellAllPrice = Math.Round(this.Amount * this.Price);
        }

		double amount = this.Model.AmountInStorage;
        if (this.Amount != amount)
        {
            this.Amount = amount;
			this.SellAllPrice = Math.Round(this.Amount * this.Price);
        }

		int placedVendors = this.Model.PlacedVendors;
		if (this.PlacedVendors != placedVendors) 
        {
			this.PlacedVendors = placedVendors;
		}

        int soldProducts = this.Model.ProductsSoldByVendors;
        int needed = this.Model.ProductsNeededForProduction;
        int addedProducts = this.Model.ProductsAddedToStorage;
		int soldFromStorage = this.Model.ProductsSoldFromStorage;

		// SoldFromStorageAmount is written only in the storage block further down. That lets this
		// block and the storage block both see the same change in storage sales; writing the cache
		// here would hide that change from the storage block.
		if (soldProducts != this.SoldToMarketAmount || soldFromStorage != this.SoldFromStorageAmount)
        {
            string marketText = MIDEVIA.LocaHelper.AsExponentialString((double)soldProducts, false, false, 2, 1, true, false);
			// With storage sales, the text shows the total sold and then the vendor-only figure in
			// brackets. For example, 40 sold by vendors plus 10 from storage gives "50 (40)"
			// before number formatting.
			if (soldFromStorage != 0) marketText = MIDEVIA.LocaHelper.AsExponentialString((double)(soldProducts + soldFromStorage), false, false, 2, 1, true, false) + " (" + marketText + ")";
			this.SoldToMarket = string.Format(Lean.LeanLocalization.GetTranslationText("MarketChangeFormat"), marketText);

			this.SoldToMarketAmount = soldProducts;
        }

		// True when all sales would still fit with one vendor fewer. For example, 3 placed vendors
		// with capacity 20 and 40 sold gives 40 <= 2 * 20, so one vendor is idle.
		bool tooManyVendors = soldProducts + soldFromStorage <= (this.PlacedVendors - 1) * Model.VendorCapacity;
		if (this.TooManyVendors != tooManyVendors)
		{
			this.TooManyVendors = tooManyVendors;
		}

		// NeededForProductionAmount is the cache for the consumer text, which is rebuilt only when
		// the number of products needed changes.
		if (needed != this.NeededForProductionAmount)
        {
            string neededText = MIDEVIA.LocaHelper.AsExponentialString((double)needed, false, false, 2, 1, true, false);
			this.NeededAsResource = string.Format(Lean.LeanLocalization.GetTranslationText("ConsumersChangeFormat"), neededText);

			this.NeededForProductionAmount = needed;
        }

        if(addedProducts!=this.AddedToStorageAmount || soldFromStorage!=this.SoldFromStorageAmount)
        {
            string storageText = MIDEVIA.LocaHelper.AsExponentialString((double)addedProducts, false, false, 2, 1, true, false);
			// With storage sales, the text shows the net change first (added minus sold from
			// storage) and the gross amount added in brackets. For example, 30 added and 10 sold
			// from storage gives "20 (30)".
			if (soldFromStorage != 0) storageText = MIDEVIA.LocaHelper.AsExponentialString((double)(addedProducts - soldFromStorage), false, false, 2, 1, true, false) + " (" + storageText + ")";
			this.AddedToStorage = string.Format(Lean.LeanLocalization.GetTranslationText("StorageChangeFormat"), storageText);

			this.AddedToStorageAmount = addedProducts;
			this.SoldFromStorageAmount = soldFromStorage;
        }


		// The revenue covers vendor sales and storage sales together and is rounded to whole
		// units; it uses the vendor price, not the modified price shown above.
		double vendorRevenue = Math.Round((soldProducts+soldFromStorage)*this.Model.VendorProductPrice);
		if(this.VendorRevenuePerCycle!=vendorRevenue)
			this.VendorRevenuePerCycle = vendorRevenue;

        // Time-warp revenue counts only products sold by vendors, not storage sales, and stays 0
        // unless the whole input chain is producing.
        double timewarpRevenue = 0;
		if (this.positiveResourceProduction(this.Model))
            timewarpRevenue = Math.Round(soldProducts * this.Model.VendorProductPrice);
        if(this.TimeWarpRevenuePerCycle != timewarpRevenue)
			this.TimeWarpRevenuePerCycle = timewarpRevenue;
	}

	/// <summary>
	/// Checks the LeftResource/RightResource inputs recursively. A missing input counts as
	/// satisfied; a present one needs level above 0, production enabled, a storage change of at
	/// least 0, and the same true for its own inputs.
	/// </summary>
	private bool positiveResourceProduction(FactoryModel model)
    {
        return
            (model.LeftResource==null || (model.LeftResource.Level>0 
                && !model.LeftResource.ProductionDisabled 
                && model.LeftResource.ProductsAddedToStorage>=0 
                && positiveResourceProduction(model.LeftResource)))
            &&
             (model.RightResource == null || (model.RightResource.Level > 0 
                 && !model.RightResource.ProductionDisabled
                 && model.RightResource.ProductsAddedToStorage >= 0 
                 && positiveResourceProduction(model.RightResource)));
    }

	public void OnVendorSellStorageToggled() {
		// The model gets the negation of the cached flag, then the flag is read back so the UI
		// shows whatever the model accepted.
		this.Model.SetSellFromStorage(!this.VendorsSellFromStorage);

		this.VendorsSellFromStorage = this.Model.SellFromStorage;
	}

    public void QuicklyIncreaseVendors()
    {
        // The mode comes from the keys held at the moment of the call, so the same shortcut can
        // add one or several vendors.
        MultiBuyHelper.BuyMode mode = MultiBuyHelper.GetBuyModeFromKeys();
		this.IncreaseVendors(mode);
    }

    public void QuicklyDecreaseVendors()
    {
		// The same key-based mode is used for removing vendors, capped by DecreaseVendors at the
		// number placed.
		MultiBuyHelper.BuyMode mode = MultiBuyHelper.GetBuyModeFromKeys();
		this.DecreaseVendors(mode);
    }
}
