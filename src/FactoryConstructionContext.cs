/*
 * Backs the construction panel of one factory with data-bound properties: how many levels can be
 * bought and at what price, how many can be sold, and the factory's auto-build and start-vendor
 * counts. Update polls GameModel.Money and FactoryModel.Level, recomputes the buy offer whenever
 * either changes, and recomputes the sell amount when the level changes. Nested MultiBuyContext
 * subclasses hold the chosen buy mode for each button and forward clicks and mode changes back to
 * this parent. Selling takes two steps: OnSell records the amount and shows a confirmation, then
 * OnDowngrade or OnCancelDowngrade closes it.
 */
using Slash.Unity.DataBind.Core.Data;
using System;

public class FactoryConstructionContext : Context
{
	private readonly Property<LevelBuyContext> buyContextProperty = new Property<LevelBuyContext>();

	private readonly Property<LevelSellContext> sellContextProperty = new Property<LevelSellContext>();

	private readonly Property<IncAutoBuildContext> incAutoContextProperty = new Property<IncAutoBuildContext>();

	private readonly Property<DecAutoBuildContext> decAutoContextProperty = new Property<DecAutoBuildContext>();

	private readonly Property<IncStartVendorsContext> incVendorsContextProperty = new Property<IncStartVendorsContext>();

	private readonly Property<DecStartVendorsContext> decVendorsContextProperty = new Property<DecStartVendorsContext>();

	private readonly Property<int> numLevelUpsProperty = new Property<int>(0);

	private readonly Property<int> numLevelDownsProperty = new Property<int>(0);

	private readonly Property<int> autoBuildProperty = new Property<int>(0);

	private readonly Property<int> startVendorsProperty = new Property<int>(0);

	private readonly Property<double> leftAmountProperty = new Property<double>(0.0);

	private readonly Property<double> rightAmountProperty = new Property<double>(0.0);

	private readonly Property<double> productAmountProperty = new Property<double>(0.0);

	private readonly Property<string> productBackgroundProperty = new Property<string>();

	private readonly Property<double> priceProperty = new Property<double>();

	private readonly Property<bool> showDowngradeConfirmProperty = new Property<bool>(false);

	private readonly Property<bool> hasEnoughMoneyProperty = new Property<bool>(true);

	private readonly Property<bool> flashNotEnoughMoneyProperty = new Property<bool>(false);

	private readonly Property<string> autoBuiltTextProperty = new Property<string>();

	private FactoryModel Model;

	private GameModel gameModel;

	/// <summary>
	/// Last money and level seen by Update; starting both at -1 lets the first Update see a change
	/// and compute the buy offer, unless the model itself reports -1.
	/// </summary>
	private double money = -1.0;

	private int level = -1;

	/// <summary>
	/// Levels captured when the sell confirmation opened; OnDowngrade uses this rather than
	/// NumLevelDowns, so a mode or level change while the dialog is open doesn't alter the
	/// confirmed amount.
	/// </summary>
	private int confirmedDowngradeAmount;

	public LevelBuyContext BuyContext
	{
		get => this.buyContextProperty.Value;
		set => this.buyContextProperty.Value = value;
	}

	public LevelSellContext SellContext
	{
		get => this.sellContextProperty.Value;
		set => this.sellContextProperty.Value = value;
	}

	public IncAutoBuildContext IncAutoContext
	{
		get => this.incAutoContextProperty.Value;
		set => this.incAutoContextProperty.Value = value;
	}

	public DecAutoBuildContext DecAutoContext
	{
		get => this.decAutoContextProperty.Value;
		set => this.decAutoContextProperty.Value = value;
	}

	public IncStartVendorsContext IncVendorsContext
	{
		get => this.incVendorsContextProperty.Value;
		set => this.incVendorsContextProperty.Value = value;
	}

	public DecStartVendorsContext DecVendorsContext
	{
		get => this.decVendorsContextProperty.Value;
		set => this.decVendorsContextProperty.Value = value;
	}

	public int NumLevelUps
	{
		get => this.numLevelUpsProperty.Value;
		set => this.numLevelUpsProperty.Value = value;
	}

	public int NumLevelDowns
	{
		get => this.numLevelDownsProperty.Value;
		set => this.numLevelDownsProperty.Value = value;
	}

	public int AutoBuild
	{
		get => this.autoBuildProperty.Value;
		set => this.autoBuildProperty.Value = value;
	}

	public int StartVendors
	{
		get => this.startVendorsProperty.Value;
		set => this.startVendorsProperty.Value = value;
	}

	public double LeftAmount
	{
		get => this.leftAmountProperty.Value;
		set => this.leftAmountProperty.Value = value;
	}

	public double RightAmount
	{
		get => this.rightAmountProperty.Value;
		set => this.rightAmountProperty.Value = value;
	}

	public double ProductAmount
	{
		get => this.productAmountProperty.Value;
		set => this.productAmountProperty.Value = value;
	}

	public string ProductBackground
	{
		get => this.productBackgroundProperty.Value;
		set => this.productBackgroundProperty.Value = value;
	}

	public double Price
	{
		get => this.priceProperty.Value;
		private set => this.priceProperty.Value = value;
	}

	public bool ShowDowngradeConfirm
	{
		get => this.showDowngradeConfirmProperty.Value;
		set => this.showDowngradeConfirmProperty.Value = value;
	}

	public bool HasEnoughMoney
	{
		get => this.hasEnoughMoneyProperty.Value;
		set => this.hasEnoughMoneyProperty.Value = value;
	}

	public bool FlashNotEnoughMoney
	{
		get => this.flashNotEnoughMoneyProperty.Value;
		set => this.flashNotEnoughMoneyProperty.Value = value;
	}

	public string AutoBuiltText
	{
		get => this.autoBuiltTextProperty.Value;
		set => this.autoBuiltTextProperty.Value = value;
	}

	public FactoryConstructionContext(GameModel gameModel, FactoryModel model)
	{
		this.Model = model;
		this.gameModel = gameModel;
		// Model and gameModel must be assigned before this point, because the LevelSellContext
		// constructor immediately calls DoUpdateSell, which reads Model.Level.
		this.BuyContext = new LevelBuyContext(this);
		this.SellContext = new LevelSellContext(this);
		this.IncAutoContext = new IncAutoBuildContext(this);
		this.DecAutoContext = new DecAutoBuildContext(this);
		this.IncVendorsContext = new IncStartVendorsContext(this);
		this.DecVendorsContext = new DecStartVendorsContext(this);
	}

	public void SetAutoBuiltText(string text)
	{
		// The property is set to the text and then cleared, so bindings see the text followed by
		// null, and setting the same text again still produces a change.
		this.AutoBuiltText = text;
		autoBuiltTextProperty.Value = null;
	}

	private void DoUpdateBuy(MultiBuyHelper.BuyMode mode)
	{
		int numLevelUps;
		double price;
		// MultiBuyHelper works out the number of levels the mode buys and their total price from
		// the template's construction price, the cost increase factor, the current level and the
		// current money.
		MultiBuyHelper.AmountAndPriceForBuyMode(out numLevelUps, out price, mode, this.Model.Template.ConstructionPrice, this.Model.CostIncreaseFactor, this.Model.Level, this.gameModel.Money);
		this.NumLevelUps = numLevelUps;
		this.Price = price;
		// OnBuy relies on this flag and on Price, so both must be refreshed together.
		this.HasEnoughMoney = this.gameModel.HasEnoughMoney(this.Price);
	}

	private void DoUpdateSell(MultiBuyHelper.BuyMode mode)
	{
		// Max sells every level; other modes use their integer value as the count, capped at the
		// current level, so a value of 10 at level 3 gives 3.
		if (mode == MultiBuyHelper.BuyMode.Max)
		{
			this.NumLevelDowns = this.Model.Level;
		}
		else
		{
			this.NumLevelDowns = Math.Min((int)mode, this.Model.Level);
		}
	}

	public void OnBuy()
	{
		// Price and NumLevelUps come from the last DoUpdateBuy, so OnBuy acts on the offer
		// currently shown.
		if (this.HasEnoughMoney)
		{
			// A level-0 factory is deployed through the research context instead of upgraded on
			// the model.
			if (this.Model.Level == 0)
			{
				Ingame.Instance.GameViewContext.ResearchContext.DoDeploy(this.Model.Template.Name, this.Price, this.NumLevelUps);
			}
			else
			{
				this.Model.Upgrade(this.NumLevelUps, this.Price);
			}
		}
		else
		{
			this.FlashNotEnoughMoney = true;
		}
		// Resetting right after setting true turns each failed buy into a true-then-false pulse on
		// the flash binding, so the next failure changes the value again.
		flashNotEnoughMoneyProperty.Value = false;
	}

	public void OnSell()
	{
		this.ShowDowngradeConfirm = true;
		this.confirmedDowngradeAmount = this.NumLevelDowns;
	}

	public void OnDowngrade()
	{
		this.ShowDowngradeConfirm = false;
		this.Model.Downgrade(this.confirmedDowngradeAmount);
		// Once no levels remain, the research context rechecks which research is available.
		if (this.Model.Level <= 0)
		{
			Ingame.Instance.GameViewContext.ResearchContext.CheckForNewResearchs();
		}
	}

	public void OnCancelDowngrade()
	{
		this.ShowDowngradeConfirm = false;
	}

	public void IncreaseAutoBuild(MultiBuyHelper.BuyMode mode)
	{
		// The mode's integer value is the amount to add; a mode whose value isn't positive adds
		// nothing.
		int amount = (int)mode;
		if (amount > 0)
		{
			this.Model.IncreaseAutoBuild(amount);
		}
	}

	public void DecreaseAutoBuild(MultiBuyHelper.BuyMode mode)
	{
		int amount = 0;
		// Max removes all auto-build; other modes remove their integer value, capped at the
		// model's current count.
		if (mode == MultiBuyHelper.BuyMode.Max)
		{
			amount = this.Model.AutoBuild;
		}
		else
		{
			amount = Math.Min((int)mode, this.Model.AutoBuild);
		}
		this.Model.DecreaseAutoBuild(amount);
	}

	public void IncreaseStartVendors(MultiBuyHelper.BuyMode mode)
	{
		int amount = (int)mode;
		if (amount > 0)
		{
			this.Model.IncreaseStartVendors(amount);
		}
	}

	public void DecreaseStartVendors(MultiBuyHelper.BuyMode mode)
	{
		// Same rule as DecreaseAutoBuild: Max clears all start vendors, other modes are capped at
		// the current count.
		int amount = 0;
		if (mode == MultiBuyHelper.BuyMode.Max)
		{
			amount = this.Model.StartVendors;
		}
		else
		{
			amount = Math.Min((int)mode, this.Model.StartVendors);
		}
		this.Model.DecreaseStartVendors(amount);
	}

	public void Update(float elapsed)
	{
		double newMoney = this.gameModel.Money;
		int newLevel = this.Model.Level;
		// A level change forces both the buy offer and the sell amount to be recomputed; a money
		// change alone only affects the buy offer.
		bool forceUpdate = this.level != newLevel;
		if (money != newMoney || forceUpdate)
		{
			this.money = newMoney;
			this.level = newLevel;
			this.DoUpdateBuy(this.BuyContext.CurrentBuyMode);
		}
		if (forceUpdate)
		{
			this.DoUpdateSell(this.SellContext.CurrentBuyMode);
		}
		// Copied only when different, so the bound property changes only when the model's count
		// does.
		int newAutoBuild = this.Model.AutoBuild;
		if (newAutoBuild != this.AutoBuild)
		{
			this.AutoBuild = newAutoBuild;
		}
		int newStartVendors = this.Model.StartVendors;
		if (newStartVendors != this.StartVendors)
		{
			this.StartVendors = newStartVendors;
		}
	}

	/// <summary>
	/// Buy button: a click buys, and a mode change recomputes the offer at once instead of waiting
	/// for money or level to change.
	/// </summary>
	public class LevelBuyContext : MultiBuyContext
	{
		private FactoryConstructionContext parent;

		public LevelBuyContext(FactoryConstructionContext parent)
		{
			this.parent = parent;
		}

		public override void OnClick()
		{
			this.parent.OnBuy();
		}

		protected override void onBuyModeChanged()
		{
			this.parent.DoUpdateBuy(this.CurrentBuyMode);
		}
	}

	public class LevelSellContext : MultiBuyContext
	{
		private FactoryConstructionContext parent;

		public LevelSellContext(FactoryConstructionContext parent)
		{
			this.parent = parent;
			// Computes NumLevelDowns for the initial mode as soon as the sell context exists.
			this.onBuyModeChanged();
		}

		public override void OnClick()
		{
			this.parent.OnSell();
		}

		protected override void onBuyModeChanged()
		{
			this.parent.DoUpdateSell(this.CurrentBuyMode);
		}
	}

	/// <summary>
	/// The adjust contexts keep nothing per mode; the amount is read from CurrentBuyMode at click
	/// time, so their mode-change hooks are empty.
	/// </summary>
	public class IncAutoBuildContext : MultiBuyContext
	{
		private FactoryConstructionContext parent;

		public IncAutoBuildContext(FactoryConstructionContext parent)
		{
			this.parent = parent;
		}

		public override void OnClick()
		{
			this.parent.IncreaseAutoBuild(this.CurrentBuyMode);
		}

		protected override void onBuyModeChanged()
		{
		}
	}

	public class DecAutoBuildContext : MultiBuyContext
	{
		private FactoryConstructionContext parent;

		public DecAutoBuildContext(FactoryConstructionContext parent)
		{
			this.parent = parent;
		}

		public override void OnClick()
		{
			this.parent.DecreaseAutoBuild(this.CurrentBuyMode);
		}

		protected override void onBuyModeChanged()
		{
		}
	}

	public class IncStartVendorsContext : MultiBuyContext
	{
		private FactoryConstructionContext parent;

		public IncStartVendorsContext(FactoryConstructionContext parent)
		{
			this.parent = parent;
		}

		public override void OnClick()
		{
			this.parent.IncreaseStartVendors(this.CurrentBuyMode);
		}

		protected override void onBuyModeChanged()
		{
		}
	}

	public class DecStartVendorsContext : MultiBuyContext
	{
		private FactoryConstructionContext parent;

		public DecStartVendorsContext(FactoryConstructionContext parent)
		{
			this.parent = parent;
		}

		public override void OnClick()
		{
			this.parent.DecreaseStartVendors(this.CurrentBuyMode);
		}

		protected override void onBuyModeChanged()
		{
		}
	}
}
