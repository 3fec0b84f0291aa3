/*
 * Models a purchasable package for display. UpdateProductName rebuilds it from PremiumManager's
 * item counts for the product: positive counts go to Items, others to PermaItems, and the
 * "ActiveEventToken" entry becomes EventTokens. It then computes Value, the package's worth
 * relative to its final price. Item tooltips are mutually exclusive across all three groups, and
 * clicking the event tokens entry opens its booster pack instead.
 */
using Slash.Unity.DataBind.Core.Data;
using System;
using System.Collections.Generic;
using UnityEngine;
using MIDEVIA;

public class BundleContext : GemPurchaseRewardContext
{
	public class ItemEntryContext : Slash.Unity.DataBind.Core.Data.Context
	{
		private BundleContext parent;

		private readonly Property<string> itemNameProperty = new Property<string>();

		private readonly Property<string> iconProperty = new Property<string>();

		private readonly Property<int> amountProperty = new Property<int>();

		private readonly Property<bool> tooltipProperty = new Property<bool>();

		public string ItemName
		{
			get
			{
				return itemNameProperty.Value;
			}
			set
			{
				itemNameProperty.Value = value;
			}
		}

		public string Icon
		{
			get
			{
				return iconProperty.Value;
			}
			set
			{
				iconProperty.Value = value;
			}
		}

		public int Amount
		{
			get
			{
				return amountProperty.Value;
			}
			set
			{
				amountProperty.Value = value;
			}
		}

		public bool Tooltip
		{
			get
			{
				return tooltipProperty.Value;
			}
			set
			{
				tooltipProperty.Value = value;
			}
		}

		public ItemEntryContext(BundleContext parent, string itemName, string icon, int amount)
		{
			this.parent = parent;
			// Display name fallback: localization by item name, then by icon, then the raw item
			// name.
			ItemName = (ItemShopContext.GetLocaForItem(itemName) ?? ItemShopContext.GetLocaForItem(icon) ?? itemName);
			Icon = icon;
			Amount = amount;
		}

		/// <summary>
		/// Reads its own state first, clears every tooltip in Items, PermaItems and EventTokens,
		/// then flips its own. At most one stays open, and a second click closes it.
		/// </summary>
		public void OnTooltip()
		{
			bool tooltip = Tooltip;
			for (int i = 0; i < parent.Items.Count; i++)
			{
				parent.Items[i].Tooltip = false;
			}
			for (int j = 0; j < parent.PermaItems.Count; j++)
			{
				parent.PermaItems[j].Tooltip = false;
			}
			if (parent.EventTokens != null)
			{
				parent.EventTokens.Tooltip = false;
			}
			Tooltip = !tooltip;
		}

		public virtual void OnClick()
		{
			OnTooltip();
		}
	}

	/// <summary>
	/// The template's TokenIcon is passed as the item name, so the display name is looked up from
	/// it. Without a template, the name falls back to the icon.
	/// </summary>
	public class EventTokensContext : ItemEntryContext
	{
		private BoosterPackTemplate boosterTemplate;

		public EventTokensContext(BundleContext parent, BoosterPackTemplate boosterTemplate, string icon, int amount)
			: base(parent, (boosterTemplate != null) ? boosterTemplate.TokenIcon : null, icon, amount)
		{
			this.boosterTemplate = boosterTemplate;
		}

		public void OnOpenBoosterPack()
		{
			// The booster pack is opened by the template's TokenIcon, which is used here as its
			// id. Without a template nothing opens.
			Ingame.Instance.MetaContext.OpenBoosterPack(boosterTemplate?.TokenIcon);
		}

		public override void OnClick()
		{
			OnOpenBoosterPack();
		}
	}

	private readonly Property<string> bundleLocaKeyProperty = new Property<string>();

	private readonly Property<int> valueProperty = new Property<int>();

	private readonly Property<Collection<ItemEntryContext>> itemsProperty = new Property<Collection<ItemEntryContext>>(new Collection<ItemEntryContext>());

	private readonly Property<Collection<ItemEntryContext>> permaItemsProperty = new Property<Collection<ItemEntryContext>>(new Collection<ItemEntryContext>());

	private readonly Property<EventTokensContext> eventTokensProperty = new Property<EventTokensContext>();

	public string BundleLocaKey
	{
		get
		{
			return bundleLocaKeyProperty.Value;
		}
		set
		{
			bundleLocaKeyProperty.Value = value;
		}
	}

	public int Value
	{
		get
		{
			return valueProperty.Value;
		}
		set
		{
			valueProperty.Value = value;
		}
	}

	public Collection<ItemEntryContext> Items
	{
		get
		{
			return itemsProperty.Value;
		}
		set
		{
			itemsProperty.Value = value;
		}
	}

	public Collection<ItemEntryContext> PermaItems
	{
		get
		{
			return permaItemsProperty.Value;
		}
		set
		{
			permaItemsProperty.Value = value;
		}
	}

	public EventTokensContext EventTokens
	{
		get
		{
			return eventTokensProperty.Value;
		}
		set
		{
			eventTokensProperty.Value = value;
		}
	}

	public BundleContext(IAPPopupContext iapContext)
		: base(iapContext)
	{
	}

	/// <summary>
	/// Clears all entries before refilling, so each call fully replaces the previous product's
	/// contents.
	/// </summary>
	public void UpdateProductName(string newName)
	{
		ProductName = newName;
		BundleLocaKey = (PremiumManager.GetProductLocaKey(newName) ?? newName);
		Items.Clear();
		PermaItems.Clear();
		EventTokens = null;
		Dictionary<string, int> itemCounts = PremiumManager.CountPremiumItemsInPackage(newName);
		foreach (KeyValuePair<string, int> item in itemCounts)
		{
			string key = item.Key;
			string iconForItem = ItemShopContext.GetIconForItem(key);
			// Items with no icon are left out entirely.
			if (iconForItem != null)
			{
				if (key.Equals("ActiveEventToken"))
				{
					EventTokens = new EventTokensContext(this, PremiumManager.GetBoosterPackForItem(key), iconForItem, item.Value);
					// The event token is kept only as EventTokens and is never listed among the
					// items.
					continue;
				}
				ItemEntryContext entry = new ItemEntryContext(this, key, iconForItem, item.Value);
				if (item.Value > 0)
				{
					Items.Add(entry);
				}
				else
				{
					PermaItems.Add(entry);
				}
			}
		}
		// Without a SKU, the reference price stays 1.0 and no product reward is added. Example:
		// worth 500 with FinalPrice 100 gives relativeWorth 5.0, so Value is 5.
		int worth = PremiumManager.CalcPackageWorthInGems(newName);
		double referencePrice = 1.0;
		if (!string.IsNullOrEmpty(PremiumManager.GetProductSKU(newName)))
		{
			referencePrice = iapContext.CalcReferencePrice();
			worth += PremiumManager.GetProductReward(newName);
		}
		double relativeWorth = worth * referencePrice / FinalPrice;
		UnityEngine.Debug.Log(newName + " bundle worth: " + worth + " => " + relativeWorth);
		Value = (int)Math.Round(relativeWorth);
	}

	public override void OnRewardValidated()
	{
	}
}
