/*
 * Binds the vendor-hiring panel to the GameModel. Update polls the model every frame, mirrors the
 * vendor counts and recomputes the multi-buy price whenever money or the vendor count changes; it
 * also decides whether the badge shows. VendorBuyContext forwards button clicks to HireVendor and
 * buy-mode changes to UpdatePriceForBuyMode. HireVendor hires NumLevelUps vendors at the cached
 * VendorPrice, or flashes a warning when the money is short.
 */
using System;
using Slash.Unity.DataBind.Core.Data;
using UnityEngine;
using Collection = Slash.Unity.DataBind.Core.Data.Collection;
using Object = System.Object;

public class VendorContext : Slash.Unity.DataBind.Core.Data.Context
{
	public class VendorBuyContext : MultiBuyContext
	{
		VendorContext parent;
		public VendorBuyContext(VendorContext parent) : base()
		{
			this.parent = parent;
		}

		public override void OnClick ()
		{
			this.parent.HireVendor();
		}

		protected override void onBuyModeChanged ()
		{
			this.parent.UpdatePriceForBuyMode( CurrentBuyMode );
		}
	}

	private GameModel model;
	private readonly Property<VendorBuyContext> buyContextProperty = new Property<VendorBuyContext>();
	public VendorBuyContext BuyContext
	{
		get { return this.buyContextProperty.Value; }
		set { this.buyContextProperty.Value = value; }
	}
	private readonly Slash.Unity.DataBind.Core.Data.Property<double> vendorPriceProperty = new Slash.Unity.DataBind.Core.Data.Property<double>(0);
	private readonly Slash.Unity.DataBind.Core.Data.Property<int> numLevelUpsProperty = new Slash.Unity.DataBind.Core.Data.Property<int>(0);
	private readonly Slash.Unity.DataBind.Core.Data.Property<double> vendorCountProperty = new Slash.Unity.DataBind.Core.Data.Property<double>(0);
	private readonly Slash.Unity.DataBind.Core.Data.Property<int> vendorsInUseProperty = new Slash.Unity.DataBind.Core.Data.Property<int>(0);
	private readonly Slash.Unity.DataBind.Core.Data.Property<int> vendorsAvailableProperty = new Slash.Unity.DataBind.Core.Data.Property<int>(0);
	private readonly Slash.Unity.DataBind.Core.Data.Property<bool> hasEnoughMoneyProperty = new Slash.Unity.DataBind.Core.Data.Property<bool>(true);
	private readonly Slash.Unity.DataBind.Core.Data.Property<bool> flashNotEnoughMoneyProperty = new Slash.Unity.DataBind.Core.Data.Property<bool>(false);
	private readonly Slash.Unity.DataBind.Core.Data.Property<bool> flashNotEnoughVendorsProperty = new Slash.Unity.DataBind.Core.Data.Property<bool>(false);
	private readonly Slash.Unity.DataBind.Core.Data.Property<bool> showBadgeProperty = new Slash.Unity.DataBind.Core.Data.Property<bool>(false);
	/// <summary>
	/// The last money value the price was computed for; -1 makes the first Update compute a price
	/// unless the model's money is exactly -1.
	/// </summary>
	private double money = -1;

	public VendorContext(GameModel model)
	{
		this.model = model;
		this.BuyContext = new VendorBuyContext( this );
	}
	
	public double VendorPrice
	{
		get { return this.vendorPriceProperty.Value; }
		set { this.vendorPriceProperty.Value = value; }
	}

	public int NumLevelUps
	{
		get { return this.numLevelUpsProperty.Value; }
		set { this.numLevelUpsProperty.Value = value; }
	}

	public double VendorCount
	{
		get { return this.vendorCountProperty.Value; }
		set { this.vendorCountProperty.Value = value; }
	}

	public int VendorsInUse
	{
		get { return this.vendorsInUseProperty.Value; }
		set { this.vendorsInUseProperty.Value = value; }
	}

	public int VendorsAvailable
	{
		get { return this.vendorsAvailableProperty.Value; }
		set { this.vendorsAvailableProperty.Value = value; }
	}

	public bool HasEnoughMoney
	{
		get { return this.hasEnoughMoneyProperty.Value; }
		set { this.hasEnoughMoneyProperty.Value = value; }
	}

	public bool FlashNotEnoughMoney
	{
		get { return this.flashNotEnoughMoneyProperty.Value; }
		set { this.flashNotEnoughMoneyProperty.Value = value; }
	}

	public bool FlashNotEnoughVendors
	{
		get { return this.flashNotEnoughVendorsProperty.Value; }
		set { this.flashNotEnoughVendorsProperty.Value = value; }
	}

	public bool ShowBadge
	{
		get { return this.showBadgeProperty.Value; }
		set { this.showBadgeProperty.Value = value; }
	}

	public void Update(float elapsed)
	{
		var vendorCountChanged = this.VendorCount != this.model.VendorCount;
		if(vendorCountChanged)
		{
			this.VendorCount = this.model.VendorCount;
		}

		this.VendorsAvailable = this.model.AvailableVendors;
		// Example: VendorCount 5 with 2 available gives 3 in use; the cast drops any fraction of
		// VendorCount.
		this.VendorsInUse = (int)this.VendorCount - this.VendorsAvailable;

		var money = this.model.Money;
		// The price depends on both money and vendor count, so a change in either recomputes it
		// for the current buy mode.
		if(this.money != money || vendorCountChanged)
		{
			this.money = money;
			this.UpdatePriceForBuyMode( this.BuyContext.CurrentBuyMode );
		}

		// The badge shows only from the VendorsUnlocked step on, with at most 3 vendors, and when the hire
		// is affordable.
		var showBadge = this.model.FTUEManager.CurrentStep >= FTUEManager.Step.VendorsUnlocked && this.VendorCount <= 3 && this.HasEnoughMoney;
		// Written only on a change, so bindings are notified only when the badge flips.
		if(showBadge != this.ShowBadge)
		{
			this.ShowBadge = showBadge;
		}
	}

	public void UpdatePriceForBuyMode( MultiBuyHelper.BuyMode mode )
	{
		int levels;
		double vendorPrice;
		// Fills in the number of levels and the total price for the buy mode, from the vendor base
		// price, its increase factor, the current vendor count and the available money.
		MultiBuyHelper.AmountAndPriceForBuyMode( out levels, out vendorPrice, mode, GameModel.VENDOR_BASE_PRICE, GameModel.VENDOR_INCREASE_FACTOR, this.model.VendorCount, this.model.Money );
		this.NumLevelUps = levels;
		this.VendorPrice = vendorPrice;
		this.HasEnoughMoney = this.model.HasEnoughMoney ( this.VendorPrice );
	}

	public void HireVendor()
	{
		// Compares against the price cached by the last UpdatePriceForBuyMode, which belongs to
		// the same NumLevelUps.
		if(this.model.Money < this.VendorPrice)
		{
			// Setting true and then false right away sends two change notifications, so bound
			// views see a one-off pulse rather than a lasting state.
			this.FlashNotEnoughMoney = true;
			flashNotEnoughMoneyProperty.Value = false;
		}
		else
		{
		    this.model.HireVendor(this.NumLevelUps);
			// Recomputed at once because money and the vendor count have changed; otherwise the
			// new price would appear only on a later Update.
			this.UpdatePriceForBuyMode( this.BuyContext.CurrentBuyMode );
		}
	}

	public void BlinkNotEnoughVendors()
	{
		// The same true-then-false pulse as the not-enough-money flash.
		this.FlashNotEnoughVendors = true;
		flashNotEnoughVendorsProperty.Value = false;
	}
}
