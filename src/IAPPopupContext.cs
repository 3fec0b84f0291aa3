/// <summary>
/// Contextimplementation for IAPPopup.
/// </summary>
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Slash.Unity.DataBind.Core.Data;
using Lean;
using System.Text.RegularExpressions;

/// <summary>
/// Backs the data-bound premium shop popup. The constructor builds five gem tiers. Update is then
/// called every frame: it syncs the gem balance, rebuilds the promoted special deal or the daily
/// deal when their source ids change, and refreshes countdowns and the blink flag about once per
/// tick of 1. It also recalculates each package's bonus percentage whenever the premium inventory
/// version changes. The nested classes are the bound entries for packages, deals and daily rewards,
/// and each keeps a reference back to this context.
/// </summary>
public class IAPPopupContext : Context
{
	#region fields
	/// <summary>
	/// Starting badge colour of every GemPackageEntry. It stays in place until the inventory
	/// supplies a hex colour for that package.
	/// </summary>
	private static Color DEFAULT_BADGE_COLOR = new Color(0.30196078431f,0.41960784313f,0.76862745098f);

	//just one player will use this class at the same time - so we can take static members
	private const float TIME_TO_BLINK_AGAIN = 7200;

	/// <summary>
	/// Starts at -1 so the first updateValuesFromInventory call, from the constructor, runs the
	/// full recalculation unless PremiumManager.InventoryVersion is itself -1.
	/// </summary>
	private int currentInventoryVersion = -1;
	/// <summary>
	/// Starts at the blink threshold, so BlinkSpecialDeal turns true on the first timer tick. It
	/// stays true until OnPromotionOpened resets this to 0.
	/// </summary>
	private float timeSinceOpenedLastTime = TIME_TO_BLINK_AGAIN;
	/// <summary>
	/// Starts at 1 so the very first Update counts as a timer tick and fills the remaining-time
	/// strings at once, without waiting for a full unit of elapsed time.
	/// </summary>
	private float lastTimerUpdates = 1f;

	private static readonly string WEBLINKBUTTON_ID = "SOLVETRAWebLinkButton";
	private static readonly string WEBLINKBUTTON_CSS = "'position:fixed; top:579px; left:320px; height:60px; width:360px; opacity:0;'";

	/// <summary>
	/// The tier 1 package. Its price divided by its gem reward is the per-gem reference price that
	/// every FreePercent calculation compares against.
	/// </summary>
	private GemPackageEntry referenceGemPackage;
	/// <summary>
	/// OnClose calls webLinkPromoClosed only while this is true.
	/// </summary>
	private bool webLinkButtonActive = false;
	#endregion

	/// <summary>
	/// Order matters here. The tier 1 entry must be created and stored as the reference before
	/// updateValuesFromInventory divides by its reward. Entries are appended, so GemPackages keeps
	/// tier order 1 to 5.
	/// </summary>
	public IAPPopupContext()
		: base()
	{
		referenceGemPackage = addGemPackageEntry(1, "GemShopUI/HandFullOfGems");
		addGemPackageEntry(2, "GemShopUI/PouchOfGems");
		addGemPackageEntry(3, "GemShopUI/PlumpBagOfGems");
		addGemPackageEntry(4, "GemShopUI/ChestOfGems");
		addGemPackageEntry(5, "GemShopUI/TreasuryOfGems");

		// Fills prices, badges and FreePercent right away, so the bound list is not empty before
		// the first Update.
		updateValuesFromInventory();
	}

	#region Properties
	/// <summary>
	/// Context property.
	/// </summary>
	private readonly Property<double> premiumCurrencyProperty = new Property<double>();
	/// <summary>
	/// Kept in sync with PremiumManager.CurrentPremiumCurrency by Update. It is written only when
	/// the value differs, which avoids redundant binding notifications.
	/// </summary>
	public double PremiumCurrency { get { return this.premiumCurrencyProperty.Value; } set { this.premiumCurrencyProperty.Value = value; } }
	/// <summary>
	/// Context property.
	/// </summary>
	private readonly Property<int> lastPremiumPriceProperty = new Property<int>();
	/// <summary>
	/// Set by NotEnoughPremium to the price of the item the player tried to buy.
	/// </summary>
	public int LastPremiumPrice { get { return this.lastPremiumPriceProperty.Value; } set { this.lastPremiumPriceProperty.Value = value; } }
	/// <summary>
	/// Context property.
	/// </summary>
	private readonly Property<int> lastPremiumPriceDifferenceProperty = new Property<int>();
	/// <summary>
	/// Shortfall computed in NotEnoughPremium as price minus PremiumCurrency, truncated to int. For
	/// example, price 500 with 320 gems gives 180.
	/// </summary>
	public int LastPremiumPriceDifference { get { return this.lastPremiumPriceDifferenceProperty.Value; } set { this.lastPremiumPriceDifferenceProperty.Value = value; } }
	/// <summary>
	/// Context property.
	/// </summary>
	private readonly Property<string> lastPremiumNameProperty = new Property<string>();
	/// <summary>
	/// Display name of the last item routed to the shop, with newlines replaced by spaces.
	/// GemPackageEntry passes it to IAP tracking after a validated purchase.
	/// </summary>
	public string LastPremiumName { get { return this.lastPremiumNameProperty.Value; } set { this.lastPremiumNameProperty.Value = value; } }

	/// <summary>
	/// Context property.
	/// </summary>
	private readonly Property<Collection<GemPackageEntry>> gemPackagesProperty = new Property<Collection<GemPackageEntry>>(new Collection<GemPackageEntry>());
	/// <summary>
	/// Initialised with an empty collection before the constructor body runs, so addGemPackageEntry
	/// can append to it straight away.
	/// </summary>
	public Collection<GemPackageEntry> GemPackages { get { return this.gemPackagesProperty.Value; } set { this.gemPackagesProperty.Value = value; } }

	/// <summary>
	/// Context property.
	/// </summary>
	private readonly Property<SpecialDeal> currentSpecialDealProperty = new Property<SpecialDeal>();
	/// <summary>
	/// Rebuilt by setSpecialDeal whenever the first promoted product changes, and null when no
	/// promotion type is handled.
	/// </summary>
	public SpecialDeal CurrentSpecialDeal { get { return this.currentSpecialDealProperty.Value; } set { this.currentSpecialDealProperty.Value = value; } }

	/// <summary>
	/// Context property.
	/// </summary>
	private readonly Property<DailyDealReward> currentDailyDealProperty = new Property<DailyDealReward>();
	/// <summary>
	/// Before replacing the deal, the setter clears the outgoing deal's DealString. The old object
	/// then no longer carries the reward id once it has been swapped out.
	/// </summary>
	public DailyDealReward CurrentDailyDeal { get { return this.currentDailyDealProperty.Value; } set { if (currentDailyDealProperty.Value != null) currentDailyDealProperty.Value.DealString = null; this.currentDailyDealProperty.Value = value; } }

	/// <summary>
	/// Context property.
	/// </summary>
	private readonly Property<bool> blinkSpecialDealProperty = new Property<bool>();
	/// <summary>
	/// Recomputed on each timer tick as timeSinceOpenedLastTime &gt;= TIME_TO_BLINK_AGAIN.
	/// </summary>
	public bool BlinkSpecialDeal { get { return this.blinkSpecialDealProperty.Value; } set { this.blinkSpecialDealProperty.Value = value; } }

	/// <summary>
	/// Context property.
	/// </summary>
	private readonly Property<string> remainingTimeStringProperty = new Property<string>();
	/// <summary>
	/// Mirrors the remaining-time text of the special deal if there is one, otherwise of the daily
	/// deal. It is null when neither exists.
	/// </summary>
	public string RemainingTimeString { get { return this.remainingTimeStringProperty.Value; } set { this.remainingTimeStringProperty.Value = value; } }

	/// <summary>
	/// Context property.
	/// </summary>
	private readonly Property<bool> crossPromoVisibleProperty = new Property<bool>(false);
	/// <summary>
	/// Starts hidden. Update may show it once, and the link and decline handlers hide it again.
	/// </summary>
	public bool CrossPromoVisible { get { return this.crossPromoVisibleProperty.Value; } set { this.crossPromoVisibleProperty.Value = value; } }

	#endregion
	#region handling purchase packages
	/// <summary>
	/// Creates a package entry named "GemPackageTier" plus the tier, for example tier 3 gives
	/// "GemPackageTier3", and appends it to GemPackages. The entry is returned so the caller can
	/// keep the reference tier.
	/// </summary>
	private GemPackageEntry addGemPackageEntry(int tier, string packImage)
	{
		GemPackageEntry ec = new GemPackageEntry(this);

		ec.ProductName = "GemPackageTier"+tier;
		ec.PackImage = packImage;
		GemPackages.Add(ec);

		return ec;
	}
	/// <summary>
	/// Fills the product name, name, description, remaining time and icon shared by all deal types.
	/// It expects PremiumManager.CurrentPromotedProducts to hold at least one entry, and it uses
	/// the first. Products with a multiplier above 1 get their text from a localisation key with
	/// the number stripped off. Other products use a translation, then the display name, then the
	/// raw product name.
	/// </summary>
	private void initSpecialDealCommonProperties(SpecialDeal newSpecialDeal)
	{
		//determine values from product name
		newSpecialDeal.ProductName = PremiumManager.CurrentPromotedProducts[0];
		string descriptionString = null;
		string nameString = null;
		int multi = PremiumManager.GetProductMulti(newSpecialDeal.ProductName);
		if (multi > 1)
		{
			// Finds the first run of digits anywhere in the product name.
			Match m = Regex.Match(newSpecialDeal.ProductName, @"[0-9]+");

			string nameKey = newSpecialDeal.ProductName;
			if (m.Success)
			{
				// Cuts as many characters from the end of the name as the digit run is long. For
				// example, "Research_SpeedEvent10" matches "10" and becomes the key
				// "Research_SpeedEvent".
				nameKey = newSpecialDeal.ProductName.Substring(0, newSpecialDeal.ProductName.Length-m.Value.Length);
			}

			var tmpNameString = Lean.LeanLocalization.GetTranslationText(nameKey); ;
			var tmpDescriptionString = Lean.LeanLocalization.GetTranslationText(nameKey + "Description");
			string part2;
			// The second description part is added only for multipliers from 2 to 5, and only if a
			// translation for it exists.
			if (multi <= 5)
			{
				part2 = Lean.LeanLocalization.GetTranslationText(nameKey + "DescriptionPart2");
				if (!string.IsNullOrEmpty(part2)) tmpDescriptionString += "\n" +  part2;
			}
			
			// The timed-event suffix is appended for every multiplier above 1.
			tmpDescriptionString = tmpDescriptionString + "\n" + Lean.LeanLocalization.GetTranslationText("TimedEventSuffix");
			
			var mString = Lean.LeanLocalization.GetTranslationText("Multi" + multi);
			// Without a "Multi" plus number translation, the bare number is used. For example,
			// multi 3 gives "3".
			if (mString == null) mString = ""+multi;
			var m2String = mString;
			// A multiplier word longer than two characters that is not already of the form "x"
			// followed by a digit gets the number appended. With a translation "triple", multi 3
			// becomes "triple (x3)". "x3" and "3" pass unchanged. m2String keeps the unadorned
			// form.
			if (mString.Length > 2 && (!mString.ToLower().StartsWith("x") || !Char.IsDigit(mString.ElementAt(1))))
			{
				mString = string.Format("{0} (x{1})", mString, multi);
			}


			// Lore events always show the plain number in the name and as the second description
			// argument.
			if (nameKey.StartsWith ("BonusLoreEvent")) {
				m2String = multi.ToString ();
			}




			// The description template receives the decorated multiplier as {0} and the plain form
			// as {1}. The name template receives only the plain form, as {0}.
			if (tmpDescriptionString != null) descriptionString = string.Format(tmpDescriptionString, mString, m2String);
			if (tmpNameString != null)
			{
				nameString = string.Format(tmpNameString, m2String);

				// Capitalises a lowercase first letter, in case the template starts with the
				// multiplier word.
				if (!string.IsNullOrEmpty(nameString) && Char.IsLower(nameString[0]))
					nameString = Char.ToUpper(nameString[0]) + nameString.Substring(1);
			}
		}
		else
		{
			
			descriptionString = Lean.LeanLocalization.GetTranslationText(newSpecialDeal.ProductName + "Description");
			var nameTranslation = Lean.LeanLocalization.GetTranslationText(newSpecialDeal.ProductName);
			if (nameTranslation == null)
			{
				nameTranslation = PremiumManager.GetProductDisplayName(newSpecialDeal.ProductName);
				if (nameTranslation == null) nameTranslation = newSpecialDeal.ProductName;
			}
			
			nameString = nameTranslation;
		}

		// A translation under the product's loca key overrides whichever name was worked out
		// above. Without one, the computed name stays.
		var loca = Lean.LeanLocalization.GetTranslationText(PremiumManager.GetProductLocaKey(newSpecialDeal.ProductName));
		if (loca == null) loca = nameString;
		nameString = loca;
		// The description prefers the loca key's "Description" translation, then the computed
		// description. If the result is null or empty, the product description from PremiumManager
		// is used instead.
		newSpecialDeal.Description = Lean.LeanLocalization.GetTranslationText(PremiumManager.GetProductLocaKey(newSpecialDeal.ProductName) + "Description") ?? descriptionString;
		newSpecialDeal.LocalizedName = nameString;

		if (string.IsNullOrEmpty(newSpecialDeal.Description)) {
			newSpecialDeal.Description = PremiumManager.GetProductDescription (newSpecialDeal.ProductName);
		}
		newSpecialDeal.RemainingTime = PremiumManager.CurrentRemainingPromotionTime;

		// The icon is chosen by the first matching test in this chain. For example, "GemSalePack"
		// hits the "Pack" test before the GemSale test. Names matching nothing get the generic
		// deals icon.
		if (newSpecialDeal.ProductName.Contains("Bundle") || newSpecialDeal.ProductName.Contains("Pack") || newSpecialDeal.ProductName.Contains("Bundle")
		    || newSpecialDeal.ProductName.StartsWith("Sale"))
		{
			newSpecialDeal.Icon = "Sprites/BundleOnscreenOffer";
		}
		else if (newSpecialDeal.ProductName.StartsWith("IncomeEvent"))
		{
			newSpecialDeal.Icon = "Sprites/IncomeEventOnscreenOffer";
		}
		else if (newSpecialDeal.ProductName.StartsWith("Research_SpeedEvent"))
		{
			newSpecialDeal.Icon = "Sprites/ResearchEventOnscreenOffer";
		}
		else if (newSpecialDeal.ProductName.StartsWith("Vendor_RevenueEvent"))
		{
			newSpecialDeal.Icon = "Sprites/MerchantEventOnscreenOffer";
		}
		else if (newSpecialDeal.ProductName.StartsWith("BonusLoreEvent"))
		{
			newSpecialDeal.Icon = "Sprites/LoreEventOnscreenOffer";
		}
		else if (newSpecialDeal.ProductName.StartsWith("Click_OutputEvent"))
		{
			newSpecialDeal.Icon = "Sprites/ClickEventOnscreenOffer";
		}
		else if (newSpecialDeal.ProductName.StartsWith("FastForward"))
		{
			newSpecialDeal.Icon = "Sprites/SpeedEventOnscreenOffer";
		}
		else if (newSpecialDeal.ProductName.StartsWith("GemSale"))
		{
			newSpecialDeal.Icon = "Sprites/GemSaleOnscreenOffer";
		}
		else if (newSpecialDeal.ProductName.StartsWith("FreeGemsContest"))
		{
			newSpecialDeal.Icon = "Sprites/ShareScreenshotContestOnscreenOffer";
		}
		else
		{
			newSpecialDeal.Icon = "Sprites/Deals_shopIcon";
		}
		
	}

	/// <summary>
	/// Per-gem price of the tier 1 package. For example, price 500 for 100 gems gives 5.
	/// updatePackageWorth uses it to turn a Kreds package's gem worth into a price.
	/// </summary>
	public double CalcReferencePrice()
	{
		return referenceGemPackage.Price / referenceGemPackage.RewardAmount;
	}

	/// <summary>
	/// Computes worth and FreePercent for package deals. Because &amp;&amp; binds tighter than ||,
	/// it runs for any KredsPackage, and for a PremiumPackage only when the product lists more than
	/// two items. Null deals are ignored.
	/// </summary>
	private void updatePackageWorth(SpecialDeal specialDeal)
	{
		if (specialDeal == null) return;
		if (specialDeal.DealType.Equals("KredsPackage") || specialDeal.DealType.Equals("PremiumPackage") && PremiumManager.GetProductItems(specialDeal.ProductName).Count > 2)
		{
			PackageDeal packageDeal = specialDeal as PackageDeal;

			// This call goes through the PackageDeal type, so it runs SpecialDeal.UpdateProduct.
			// The hiding UpdateProduct of PremiumPackageDeal is not reached from here.
			packageDeal.UpdateProduct();

			int packageWorth = PremiumManager.CalcPackageWorthInGems(specialDeal.ProductName);
			packageDeal.PackageWorth = packageWorth;

			if (specialDeal.DealType.Equals("KredsPackage"))
			{
				double referencePrice = CalcReferencePrice();

				// For a Kreds package, the worth of the contents plus the gem reward is priced at
				// the reference rate. With worth 300, reward 200, reference price 2 and price 800,
				// that gives 500 gems, then 1000, then 1000/800 - 1 = 0.25.
				packageDeal.TotalWorth = packageWorth + packageDeal.RewardAmount;
				double packageWorthInEuro = packageDeal.TotalWorth * referencePrice;

				packageDeal.FreePercent =	Math.Round(packageWorthInEuro / packageDeal.Price -1, 2);
			}
			else
			{
				packageDeal.TotalWorth = packageWorth;
				// A premium package compares its gem worth directly with its price. For example,
				// worth 1200 at price 1000 gives 0.2.
				packageDeal.FreePercent =	Math.Round(packageDeal.TotalWorth / packageDeal.Price -1, 2);
			}

			// Bonuses under 3 percent are shown as none.
			if (packageDeal.FreePercent<0.03) packageDeal.FreePercent = 0;
			packageDeal.ButtonLabel = packageDeal.LocalizedName;

			// A package with no positive worth switches to the limited-offer format with
			// FreePercent fixed at 1.
			if (packageDeal.TotalWorth>0)
			{
				packageDeal.FreeFormat = "ForFreeFormat";
			} else
			{
				packageDeal.FreeFormat = "LimitedOffer";
				packageDeal.FreePercent = 1;
			}

		}
	}

	/// <summary>
	/// Builds a Kreds package deal. initSpecialDealCommonProperties must run first because it sets
	/// ProductName, which UpdateProduct and the worth calculation read. The presentation is
	/// reported to tracking each time the deal is rebuilt.
	/// </summary>
	private SpecialDeal handleKredsPackage()
	{
		KredsPackageDeal ptDeal = new KredsPackageDeal(this);


		ptDeal.DealType = "KredsPackage";
		initSpecialDealCommonProperties(ptDeal);


		ptDeal.UpdateProduct();
		updatePackageWorth(ptDeal);

		Tracking.Manager.PresentPromotion(ptDeal.ProductName);


		return ptDeal;
	}

	/// <summary>
	/// Builds a premium package deal. With the event overlay's alternate version active, an "Event"
	/// product yields null. Update then sees no deal whose name matches and calls setSpecialDeal
	/// again on every frame while that product stays promoted.
	/// </summary>
	private SpecialDeal handlePremiumPackage()
	{
		if (Ingame.Instance.EventOverlayContext.UseAltVersion)
		{
			if (PremiumManager.CurrentPromotedProducts[0].StartsWith("Event"))
			{
				return null;
			}
		}

		PremiumPackageDeal ptDeal = new PremiumPackageDeal(this);

		//determine values from product name
		ptDeal.DealType = "PremiumPackage";
		initSpecialDealCommonProperties(ptDeal);

		ptDeal.ButtonLabel = ptDeal.LocalizedName;

		// Called on the PremiumPackageDeal type so its own UpdateProduct runs and points
		// PurchaseItemContext at the right product. updatePackageWorth then only reaches the
		// SpecialDeal version.
		ptDeal.UpdateProduct();
		updatePackageWorth(ptDeal);

		Tracking.Manager.PresentPromotion(ptDeal.ProductName);

		return ptDeal;
	}

	/// <summary>
	/// Builds a web link deal from the product's item list, read as address, fallback label and
	/// button text. At least three items are required.
	/// </summary>
	private SpecialDeal handleWebLink()
	{
		WebLinkDeal ptDeal = new WebLinkDeal(this);

		//determine values from product name
		ptDeal.DealType = "WebLink";
		initSpecialDealCommonProperties(ptDeal);
		List<String> splitList = PremiumManager.GetProductItems(ptDeal.ProductName);
		ptDeal.Address = splitList[0];
		// The localised name wins. The second item is the label only when no name was found.
		ptDeal.ButtonLabel = ptDeal.LocalizedName ?? splitList[1];
		ptDeal.ActionButtonText = splitList[2];
		ptDeal.FreeFormat = "ForFreeFormat";

		return ptDeal;
	}

	/// <summary>
	/// Builds a sale whose first product item names the popup to open. The discount shown depends
	/// on that action and on the product's price and reward numbers.
	/// </summary>
	private SpecialDeal handleSale()
	{
		Sale ptDeal = new Sale(this);

		//determine values from product name
		ptDeal.DealType = "Sale";
		initSpecialDealCommonProperties(ptDeal);
		List<String> splitList = PremiumManager.GetProductItems(ptDeal.ProductName);
		ptDeal.ButtonLabel = ptDeal.LocalizedName;
		ptDeal.ActionPopup = splitList[0];

		int price = PremiumManager.GetProductPrice(ptDeal.ProductName);
		int reward = PremiumManager.GetProductReward(ptDeal.ProductName);

		// A gem sale is always shown as 50 percent.
		if (ptDeal.ActionPopup.Equals("IAP"))
		{
			ptDeal.FreeFormat = "GemSale";
			ptDeal.FreePercent = 0.5;
		}
		else if (price > 0)
		{
			ptDeal.FreeFormat = "PriceDiscountFormat";
			ptDeal.FreePercent = 1 - price * 0.01;
		}
		else if (reward > 0)
		{
			ptDeal.FreeFormat = "ForFreeFormat";
			ptDeal.FreePercent = reward * 0.01;
		}

		return ptDeal;
	}

	/// <summary>
	/// Replaces CurrentSpecialDeal according to PremiumManager.CurrentPromotionType. An empty or
	/// unknown type clears it, and an unknown type also logs a warning.
	/// </summary>
	private void setSpecialDeal()
	{
		string type = PremiumManager.CurrentPromotionType;

		if (String.IsNullOrEmpty(type))
		{
			CurrentSpecialDeal = null;
		}
		else if (type.Equals("KredsPackage"))
		{
			CurrentSpecialDeal = handleKredsPackage();
		}
		else if (type.Equals("PremiumPackage"))
		{
			CurrentSpecialDeal = handlePremiumPackage();
		}
		else if (type.Equals("WebLink"))
		{
			CurrentSpecialDeal = handleWebLink();
		}
		else if (type.Equals("Sale"))
		{
			CurrentSpecialDeal = handleSale();
		}
		else
		{
			Debug.LogWarning("Client cannot handle promotion type " + type);
			CurrentSpecialDeal = null;
		}
	}

	/// <summary>
	/// Replaces CurrentDailyDeal from PremiumManager.CurrentDailyReward. Ids starting with
	/// "DailyVideo" are accepted only while an ad is available for the "DailyDeal" placement. With
	/// friends enabled, only "DailyRate" ids produce a deal here. Everything else clears it.
	/// </summary>
	private void setDailyDeal()
	{
		string id = PremiumManager.CurrentDailyReward;
		if (!String.IsNullOrEmpty(id) && 
		    (!id.StartsWith("DailyVideo") || Updater.Instance.PlatformManager.IsAdAvailableForPlacement("DailyDeal")))
		{
			bool isFriends = !Ingame.Instance.MetaContext.EnableFriends || id.StartsWith("DailyRate");
			if (isFriends)
			{
				if (CurrentDailyDeal != null)
				{
					// Assigning null first makes the property setter clear the old deal's
					// DealString. The following assignment then finds no previous deal to clear.
					CurrentDailyDeal = null;
				}
				
				CurrentDailyDeal = new DailyDealReward(id, this);
			}
			else
			{
				CurrentDailyDeal = null;
			}
		}
		else
		{
			CurrentDailyDeal = null;
		}
	}
	#endregion
	#region handling actions
	/// <summary>
	/// Called every frame with the time passed since the last call. Cheap checks run every frame.
	/// Countdown refreshes and the blink flag run only on ticks, once the accumulated time reaches
	/// 1. The remainder is dropped: with 0.4 per frame the sums are 0.4, 0.8 and 1.2, a tick fires,
	/// and counting restarts from 0.
	/// </summary>
	public void Update(float elapsed)
	{
		lastTimerUpdates += elapsed;
		bool updateTimers = lastTimerUpdates >= 1;
		if (updateTimers)
		{
			lastTimerUpdates = 0f;
		}

		//update premium currency
		int currentPremiumCurrency = PremiumManager.CurrentPremiumCurrency;
		if (PremiumCurrency != currentPremiumCurrency) PremiumCurrency = currentPremiumCurrency;

		//update specialDeals
		if (PremiumManager.CurrentPromotedProducts == null || PremiumManager.CurrentPromotedProducts.Count <= 0 || !PremiumManager.CurrentPromotedProducts[0].Equals(CurrentSpecialDeal != null ? CurrentSpecialDeal.ProductName : null))
		{
			setSpecialDeal();
		}

		// Rebuilds the daily deal when there is none, or when its reward id no longer matches
		// PremiumManager's current one.
		if (CurrentDailyDeal == null || !CurrentDailyDeal.DealString.Equals(PremiumManager.CurrentDailyReward))
		{
			setDailyDeal();
		}

		if (CurrentSpecialDeal != null)
		{
			// The blink timer only advances while the deal has less than 12 hours (43200) left.
			if (CurrentSpecialDeal.RemainingTime<12*60*60)
			{
				timeSinceOpenedLastTime += elapsed;
			}

			if (updateTimers)
			{
				CurrentSpecialDeal.RemainingTime = PremiumManager.CurrentRemainingPromotionTime;
				// The countdown text is hidden for deals ending more than 7 days (604800) away,
				// and for expired deals.
				if (CurrentSpecialDeal.RemainingTime > 7 * 24 * 60 * 60 || CurrentSpecialDeal.RemainingTime <= 0)
				{
					CurrentSpecialDeal.RemainingTimeString = null;
				}
				else
				{
					CurrentSpecialDeal.RemainingTimeString = MIDEVIA.LocaHelper.AsTimeString(CurrentSpecialDeal.RemainingTime, true, false);
				}

				BlinkSpecialDeal = (timeSinceOpenedLastTime>= TIME_TO_BLINK_AGAIN);
			}
			RemainingTimeString = CurrentSpecialDeal.RemainingTimeString;
		}
		else if (CurrentDailyDeal != null)
		{
			if (updateTimers)
			{
				CurrentDailyDeal.RemainingTime = PremiumManager.CurrentRemainingDailyRewardTime;
				CurrentDailyDeal.RemainingTimeString = CurrentDailyDeal.RemainingTime > 0 ? MIDEVIA.LocaHelper.AsTimeString(CurrentDailyDeal.RemainingTime, true, false) : null;
				RemainingTimeString = CurrentDailyDeal.RemainingTimeString;
				
				BlinkSpecialDeal = (timeSinceOpenedLastTime >= TIME_TO_BLINK_AGAIN);
			}
		}
		else
		{
			RemainingTimeString = null;
		}

		// Runs every frame, but returns at once unless the inventory version has changed.
		updateValuesFromInventory();


		// The cross-promo is offered after the first-time flow is complete, as long as the
		// "ISCPromoShown" preference has never been written. The remote "TimeToCrossPromo" value
		// must also be positive and already exceeded by the score's ElapsedSinceStartDay.
		if (!CrossPromoVisible && Ingame.Instance.CoreModel != null 
		    && Ingame.Instance.CoreModel.FTUEManager.FTUECompleted 
		    && !PlayerPrefs.HasKey("ISCPromoShown"))
		{
			double tOnline = MIDEVIA.Constants.Instance.GetRemoteDouble("TimeToCrossPromo", true, false);
			if (tOnline>0 && Ingame.Instance.CoreModel.Score.ElapsedSinceStartDay>tOnline)
			{
				CrossPromoVisible = true;
				Tracking.Manager.TrackEvent("CrossPromoVisible", "General");
			}
		}



	}


	/// <summary>
	/// Tracks the opening and shows the cross-promo popup through the meta context.
	/// </summary>
	public void OnOpenCrossPromo()
	{
		Tracking.Manager.TrackEvent("CrossPromoOpened", "General");
		Ingame.Instance.MetaContext.CrossPromoPopup = true;

	}

	public void OnCrossPromoLink()
	{
		// Writing the key in either handler, whatever the value, stops Update from offering the
		// promo again, because Update checks HasKey only.
		PlayerPrefs.SetInt("ISCPromoShown",1);

		Tracking.Manager.TrackEvent("CrossPromoLink", "General");
		Ingame.Instance.MetaContext.CrossPromoPopup = CrossPromoVisible = false;
		Application.OpenURL("https://promo.example/cicpromo");

	}

	public void OnCrossPromoDecline()
	{
		PlayerPrefs.SetInt("ISCPromoShown",0);
		
		Tracking.Manager.TrackEvent("CrossPromoDecline", "General");
		Ingame.Instance.MetaContext.CrossPromoPopup = CrossPromoVisible = false;
	}



	/// <summary>
	/// When PremiumManager.InventoryVersion changes, refreshes each package's product data and
	/// badge, then the current deal's worth, then every package's FreePercent. Packages are
	/// refreshed first so the reference price reads the new tier 1 values.
	/// </summary>
	private void updateValuesFromInventory()
	{
		int inventoryVersion = PremiumManager.InventoryVersion;
		if (currentInventoryVersion != inventoryVersion)
		{
			currentInventoryVersion = inventoryVersion;

			foreach (GemPackageEntry gempack in GemPackages)
			{
				gempack.UpdateProduct();

				// Expected as "badge|RRGGBB". Only a non-empty first part replaces the badge text.
				var colStr = PremiumManager.GetProductBadgeAndColor(gempack.ProductName);
				if (!string.IsNullOrEmpty(colStr))
				{
					var s = colStr.Split(new char[]{'|'});
					if (s.Length>0 && !string.IsNullOrEmpty(s[0]))
					{
						gempack.ExtraBadge = s[0];
					}
					// Reads the first six characters as hex byte pairs scaled to 0 to 1. For
					// example, "FF8000" gives red 1, green about 0.502 and blue 0. Non-hex
					// characters make Convert.ToUInt32 throw.
					if (s.Length>1 && !string.IsNullOrEmpty(s[1]) && s[1].Length>=6)
					{
						var s1 = s[1].Substring(0,2);
						var s2 = s[1].Substring(2,2);
						var s3 = s[1].Substring(4,2);
						gempack.BadgeColor = new Color(Convert.ToUInt32(s1,16) / 255f, Convert.ToUInt32(s2,16) / 255f, Convert.ToUInt32(s3,16) / 255f);
					}
				}
				
			}

			updatePackageWorth(CurrentSpecialDeal);

			double referencePrice = referenceGemPackage.Price / referenceGemPackage.RewardAmount;
			foreach (GemPackageEntry gempack in GemPackages)
			{

				// Prices the package's gems at the reference rate and compares that with its
				// price. With reference 5, 1200 gems and price 5000, this gives 6000/5000 - 1 =
				// 0.2. Results under 0.03 become 0.
				double rewardGems = gempack.FinalRewardAmount;
				double realValue = rewardGems * referencePrice;

				int packagePrice = gempack.FinalPrice;
				gempack.FreePercent =	Math.Round(realValue / packagePrice -1, 2);
				if (gempack.FreePercent<0.03) gempack.FreePercent = 0;
			}
		}
	}

	#endregion

	/// <summary>
	/// Looks up the booster pack for an item and returns the localised name of its token icon.
	/// </summary>
	private string getLocalizedTokenName(string tokenName)
	{
		BoosterPackTemplate tokenTemplate = PremiumManager.GetBoosterPackForItem(tokenName);
		return ItemShopContext.GetLocaForItem(tokenTemplate.TokenIcon);
	}
	/// <summary>
	/// Opens Premium shop for user and indicates that product is not affordablewith premium currency.
	/// </summary>
	/// <param name="productName">Product name.</param>
	/// <param name="price">Price.</param>
	public void NotEnoughPremium(string productName, int price, bool trackClickPromotion = true)
	{
		// With IsSOLVETRA set, nothing happens while the meta context reports no internet
		// connection.
		if (Updater.IsSOLVETRA && Ingame.Instance.MetaContext.HasNoInternetConnection(true))
		{
			return;
		}
		string productString = LeanLocalization.GetTranslationText (productName);

		// If the product is the item inside the current premium package deal, the deal's localised
		// name is shown instead of the item's own translation.
		if (CurrentSpecialDeal is PremiumPackageDeal && (CurrentSpecialDeal as PremiumPackageDeal).PurchaseItemContext.ProductName.Equals(productName))
		{
			productString = CurrentSpecialDeal.LocalizedName;
		}

		// Small and large bundles without a translation get a format string filled with the
		// localised token name of their first item.
		if (string.IsNullOrEmpty(productString) && productName != null)
		{
			var items = PremiumManager.GetProductItems(productName);
			if (items != null && productName.EndsWith("SmallBundle"))
			{
				productString = string.Format(LeanLocalization.GetTranslationText("SmallBundleFormat"), getLocalizedTokenName(items.FirstOrDefault()));
			}
			else if (items != null && (productName.EndsWith("Large1Bundle") || productName.EndsWith("Large2Bundle")))
			{
				productString = string.Format(LeanLocalization.GetTranslationText("LargeBundleFormat"), getLocalizedTokenName(items.FirstOrDefault()));
			}
		}

		productString = productString ?? productName;

		Debug.Log("Open premium shop for "+productString);
		// Newlines are flattened so the name fits the single-line shop header. LastPremiumName is
		// also the name that later purchase tracking reports.
		LastPremiumName = productString != null ? productString.Replace('\n',' '):productName;
		LastPremiumPrice = price;
		LastPremiumPriceDifference = (int) (price - PremiumCurrency);

		Ingame.Instance.MetaContext.OnIAPClicked();

		// Callers can skip the promotion click tracking, for example when the click was already
		// reported elsewhere.
		if (trackClickPromotion) Tracking.Manager.ClickPromotion(false, productName);
	}


	/// <summary>
	/// Runs the web link hook only when the current deal is a WebLinkDeal.
	/// </summary>
	public void OnOpen()
	{
		if (CurrentSpecialDeal is WebLinkDeal)
		{
			webLinkPromoOpened();
		}
	}

	public void OnClose()
	{
		if (webLinkButtonActive)
		{
			webLinkPromoClosed();
		}
	}

	#region webLinkPromo
	private void webLinkPromoOpened()
	{
	}

	private void webLinkPromoClosed()
	{
	}
	#endregion

	/// <summary>
	/// Opens the shop with no product and a price of 0. The shortfall therefore comes out as minus
	/// the current gem balance.
	/// </summary>
	public void OpenIAPShop()
	{
		NotEnoughPremium(null, 0);
	}

	/// <summary>
	/// Resetting the timer turns blinking off at the next tick, until the deal is close to ending
	/// and the timer climbs back past the threshold. Tracking receives the special deal's product
	/// name, or "DailyDeal" when there is none.
	/// </summary>
	public void OnPromotionOpened()
	{
		timeSinceOpenedLastTime = 0;

		Ingame.Instance.MetaContext.OnItemShopClicked("DailyDeal");
		Tracking.Manager.ClickPromotion(true, CurrentSpecialDeal != null ? CurrentSpecialDeal.ProductName : "DailyDeal");
	}

	#region VideoReward

	/// <summary>
	/// Daily reward built from a pipe-separated id read as product, fallback name, icon and bonus
	/// key. Shorter ids are padded, so missing parts read as null, which then means no icon.
	/// </summary>
	public class DailyDealReward : GemPurchaseRewardContext, IVideoRewardProvider
	{
		public string Placement { get { return "DailyDeal"; } }
		public string FullVideoIdentifier { get { return this.Placement; } }

		public DailyDealReward(string dealString, IAPPopupContext iapContext) : base (iapContext)
		{
			this.DealString = dealString;
			//parse dealString for real values
			string[] dealElements = dealString.Split('|');
			if (dealElements.Length<4) {
				Debug.Log("Missing parts for DailyDeal! "+dealString);
				// A missing bonus key reads as empty and is shown as an unknown key below.
				Array.Resize(ref dealElements, 4);
				dealElements[3] = string.Empty;
			}
			this.ProductName = dealElements[0];
			var bonusString = LeanLocalization.GetTranslationText(dealElements[3]);
			string bonusPercentString = string.Empty;
			
		
			// The bonus key's prefix picks the localised bonus wording. Unknown keys show the
			// premium currency sprite tag, with the raw key as the bonus text.
			if (dealElements[3].StartsWith("Click"))
			{
				bonusPercentString = LeanLocalization.GetTranslationText("ClickBonusBonus");
			}
			else if (dealElements[3].StartsWith("Vendor"))
			{
				bonusPercentString = LeanLocalization.GetTranslationText("VendorBonusBonus");
			}
			else if (dealElements[3].StartsWith("Offline"))
			{
				bonusPercentString = LeanLocalization.GetTranslationText("OfflineBonusBonus");
			}
			else if (dealElements[3].StartsWith("Research"))
			{
				bonusPercentString = LeanLocalization.GetTranslationText("ResearchBonusBonus");
			}
			else if (dealElements[3].StartsWith("TimeWarp"))
			{
				bonusPercentString = LeanLocalization.GetTranslationText("TimeWarp");
			}
			else
			{
				bonusPercentString = "<sprite=\"Premium\" index=0>";
				bonusString = dealElements[3];
			}
			
			// With no bonus translation the fallback name from the id is shown. Products other
			// than DailyFree, DailyVideo and DailyRate use an empty format and end up with an
			// empty name.
			if (bonusString != null)
			{
				string dailyRewardFormat = String.Empty;
				if (this.ProductName.Equals("DailyFree"))
				{
					dailyRewardFormat = LeanLocalization.GetTranslationText("DailyFreeFormat");
				}
				else if (this.ProductName.Equals("DailyVideo"))
				{
					dailyRewardFormat = LeanLocalization.GetTranslationText("DailyVideoFormat");
				}
				else if (this.ProductName.Equals("DailyRate"))
				{
					dailyRewardFormat = LeanLocalization.GetTranslationText("DailyRateFormat");
				}
				this.LocalizedName = string.Format(dailyRewardFormat, bonusString, bonusPercentString);
			}
			else this.LocalizedName = dealElements[1];
			this.Icon = string.IsNullOrEmpty(dealElements[2]) ? null : dealElements[2];
			this.UpdateProduct ();
		}

		private readonly Property<string> localizedNameProperty = new Property<string>();
		public string LocalizedName { get { return this.localizedNameProperty.Value; } set { this.localizedNameProperty.Value = value; } }

		private readonly Property<string> dealStringProperty = new Property<string>();
		public string DealString { get { return this.dealStringProperty.Value; } set { this.dealStringProperty.Value = value; } }

		private readonly Property<string> iconProperty = new Property<string>();
		public string Icon { get { return this.iconProperty.Value; } set { this.iconProperty.Value = value; } }

		private readonly Property<float> remainingTimeProperty = new Property<float>();
		public float RemainingTime { get { return this.remainingTimeProperty.Value; } set { this.remainingTimeProperty.Value = value; } }

		private readonly Property<string> remainingTimeStringProperty = new Property<string>();
		public string RemainingTimeString { get { return this.remainingTimeStringProperty.Value; } set { this.remainingTimeStringProperty.Value = value; } }

		/// <summary>
		/// Makes a video reward claim its purchase only once per instance, even if validation is
		/// reported more than once.
		/// </summary>
		private bool clicked = false;

		public override void OnRewardValidated()
		{
			if (ProductName.Contains ("Video") && !clicked) {
                clicked = true;
                OnPurchaseClicked();
            }
		}

		/// <summary>
		/// Claims the reward before opening the store page.
		/// </summary>
		public void OnRateClicked()
		{
			OnPurchaseClicked();
			Ingame.Instance.MetaContext.OpenStorePage();
		}



		/// <summary>
		/// Claims the reward before handing over to the options context's feedback flow.
		/// </summary>
		public void OnFeedbackClicked()
		{
			OnPurchaseClicked();
			Ingame.Instance.MetaContext.OptionsContext.OnFeedbackClicked();
		}
	}
	#endregion

	/// <summary>
	/// One purchasable gem package. The bound fields are its bonus percentage, badge text and
	/// colour, and pack image.
	/// </summary>
	public class GemPackageEntry : BasePurchaseRewardContext
	{
		public GemPackageEntry(IAPPopupContext parentContext)
			: base ()
		{
			this.parentContext = parentContext;
		}

		private IAPPopupContext parentContext;

		private readonly Property<double> freePercentProperty = new Property<double>();
		public double FreePercent { get { return this.freePercentProperty.Value; } set { this.freePercentProperty.Value = value; } }

		private readonly Property<string> extraBadgeProperty = new Property<string>();
		public string ExtraBadge { get { return this.extraBadgeProperty.Value; } set { this.extraBadgeProperty.Value = value; } }

		private readonly Property<Color> badgeColorProperty = new Property<Color>(DEFAULT_BADGE_COLOR);
		public Color BadgeColor { get { return this.badgeColorProperty.Value; } set { this.badgeColorProperty.Value = value; } }

		private readonly Property<string> packImageProperty = new Property<string>();
		public string PackImage { get { return this.packImageProperty.Value; } set { this.packImageProperty.Value = value; } }


		

		/// <summary>
		/// Reports the validated purchase to tracking with its final price, order id, gem amount
		/// and the parent context's LastPremiumName.
		/// </summary>
		public override void OnRewardValidated()
		{
			Debug.Log("Gem purchase validated! "+FinalRewardAmount);
			Tracking.Manager.IAPTransaction(this.RewardIdentifier, this.FinalPrice, PremiumManager.LastOrderId.ToString(), (int)this.FinalRewardAmount, parentContext.LastPremiumName);
		}

	}

	#region SpecialDeals
	/// <summary>
	/// Base of all promoted deals. It adds type, texts, icon, countdown and an optional bundle
	/// view. It stores its own parent context to pass to BundleContext.
	/// </summary>
	public class SpecialDeal : GemPackageEntry
	{

		public SpecialDeal(IAPPopupContext parentContext)
			: base(parentContext)
		{
			this.parentContext = parentContext;
		}

		private IAPPopupContext parentContext;

		private readonly Property<string> dealTypeProperty = new Property<string>();
		public string DealType { get { return this.dealTypeProperty.Value; } set { this.dealTypeProperty.Value = value; } }

		private readonly Property<string> localizedNameProperty = new Property<string>();
		public string LocalizedName { get { return this.localizedNameProperty.Value; } set { this.localizedNameProperty.Value = value; } }

		private readonly Property<string> descriptionProperty = new Property<string>();
		public string Description { get { return this.descriptionProperty.Value; } set { this.descriptionProperty.Value = value; } }

		private readonly Property<string> buttonLabelProperty = new Property<string>();
		public string ButtonLabel { get { return this.buttonLabelProperty.Value; } set { this.buttonLabelProperty.Value = value; } }

		private readonly Property<string> iconProperty = new Property<string>();
		public string Icon { get { return this.iconProperty.Value; } set { this.iconProperty.Value = value; } }

		private readonly Property<string> freeLabelProperty = new Property<string>();
		public string FreeFormat { get { return this.freeLabelProperty.Value; } set { this.freeLabelProperty.Value = value; } }

		private readonly Property<float> remainingTimeProperty = new Property<float>();
		public float RemainingTime { get { return this.remainingTimeProperty.Value; } set { this.remainingTimeProperty.Value = value; } }

		private readonly Property<string> remainingTimeStringProperty = new Property<string>();
		public string RemainingTimeString { get { return this.remainingTimeStringProperty.Value; } set { this.remainingTimeStringProperty.Value = value; } }


		private readonly Property<BundleContext> bundleProperty = new Property<BundleContext>();
		public BundleContext Bundle { get { return this.bundleProperty.Value; } set { this.bundleProperty.Value = value; } }

		/// <summary>
		/// True when the package contains more than two premium items in total, counting
		/// quantities. For example, counts 2 and 1 give 3, so the bundle view is used.
		/// </summary>
		private bool showWithBundleContext()
		{
			Dictionary<String, int> itemsCount = PremiumManager.CountPremiumItemsInPackage(ProductName);
			return (itemsCount.Values.Sum() > 2);
		}

		/// <summary>
		/// After the base refresh, keeps a BundleContext only for packages with more than two
		/// items. An existing one is reused and pointed at the current product. Otherwise it is
		/// dropped.
		/// </summary>
		public void UpdateProduct()
		{
			base.UpdateProduct();

			if (!showWithBundleContext())
			{
				this.Bundle = null;
			}
			else
			{
				if (this.Bundle == null)
				{
					this.Bundle = new BundleContext(this.parentContext);

				}
				this.Bundle.ProductName = ProductName;
				this.Bundle.UpdateProductName(ProductName);
			}
		}
	}


	/// <summary>
	/// Adds the gem worth of the package contents and the total that FreePercent is computed from.
	/// </summary>
	public class PackageDeal : SpecialDeal
	{
		public PackageDeal(IAPPopupContext parentContext)
			: base(parentContext)
		{
		}


		private readonly Property<double> packageWorthProperty = new Property<double>();
		public double PackageWorth { get { return this.packageWorthProperty.Value; } set { this.packageWorthProperty.Value = value; } }

		private readonly Property<double> totalWorthProperty = new Property<double>();
		public double TotalWorth { get { return this.totalWorthProperty.Value; } set { this.totalWorthProperty.Value = value; } }
	}

	public class KredsPackageDeal : PackageDeal
	{
		public KredsPackageDeal(IAPPopupContext parentContext)
			: base(parentContext)
		{
			// Created up front. SpecialDeal.UpdateProduct still drops it when the package holds
			// two items or fewer.
			this.Bundle = new BundleContext(parentContext);
		}

		public override void OnRewardValidated()
		{
			base.OnRewardValidated();

			// A validated Kreds purchase also closes the promotion after the base tracking.
			Ingame.Instance.MetaContext.OnPromotionClosed();
		}


	}

	public class PremiumPackageDeal : PackageDeal
	{
		public PremiumPackageDeal(IAPPopupContext parentContext)
			: base(parentContext)
		{
			// Holds the single item this deal sells. It is created once and retargeted on every
			// UpdateProduct.
			this.PurchaseItemContext = new PremiumItemPurchaseContext(parentContext);
		}


		private readonly Property<PremiumItemPurchaseContext> purchaseItemContextProperty = new Property<PremiumItemPurchaseContext>();
		public PremiumItemPurchaseContext PurchaseItemContext { get { return this.purchaseItemContextProperty.Value; } set { this.purchaseItemContextProperty.Value = value; } }

		/// <summary>
		/// Overridden with no action, so GemPackageEntry's IAP tracking does not run for this deal.
		/// </summary>
		public override void OnRewardValidated()
		{
		}
		public new void UpdateProduct()
		{
			//set name of current item
			base.UpdateProduct();

			List<String> splitList = PremiumManager.GetProductItems(ProductName);

			// With one or two items, the first item is the product bought. Otherwise the package
			// itself is.
			if (splitList.Count > 0 && splitList.Count <= 2)
			{
			    PurchaseItemContext.ProductName = splitList[0];
			}
			else
			{
			    PurchaseItemContext.ProductName = ProductName;
			}
			PurchaseItemContext.UpdateProduct();

		}
	}

	public class WebLinkDeal : SpecialDeal
	{
		public WebLinkDeal(IAPPopupContext parentContext)
			: base (parentContext)
		{
		}

		private readonly Property<string> addressProperty = new Property<string>();
		public string Address { get { return this.addressProperty.Value; } set { this.addressProperty.Value = value; } }

		private readonly Property<string> actionButtonTextProperty = new Property<string>();
		public string ActionButtonText { get { return this.actionButtonTextProperty.Value; } set { this.actionButtonTextProperty.Value = value; } }

		/// <summary>
		/// Tracks the click with the address and then opens it in the browser.
		/// </summary>
		public void OnAddressClicked()
		{
			Tracking.Manager.TrackEvent(Tracking.Events.WebLinkClicked.ToString(), Tracking.EventCategories.Social.ToString(), Address);
			Application.OpenURL(Address);
		}
	}

	#region Sale
	public class Sale : SpecialDeal
	{
		public Sale(IAPPopupContext parentContext)
			: base(parentContext)
		{
		}

		private readonly Property<string> actionPopupProperty = new Property<string>();
		public string ActionPopup { get { return this.actionPopupProperty.Value; } set { this.actionPopupProperty.Value = value; } }

		/// <summary>
		/// "IAP" opens the gem shop and leaves the promotion open. Every other action closes the
		/// promotion first. "ResetPopup" then opens the level-up popup. "DynastyTab" switches the
		/// game tab. A "Premium" prefix selects the item shop tab named by the rest of the string,
		/// so "PremiumBoosts" opens tab "Boosts".
		/// </summary>
		public void OnPopupClicked()
		{
			if (ActionPopup.Equals("IAP"))
			{
				Ingame.Instance.MetaContext.OnIAPClicked();
				return;
			}

			PopupContext popup = Ingame.Instance.GameViewContext.PopupContext;
			Ingame.Instance.MetaContext.OnPromotionClosed();

			if (ActionPopup.Equals("ResetPopup"))
			{
				popup.OnLevelup();
			}
			else if (ActionPopup.StartsWith("Premium"))
			{
				string itemShopTab = ActionPopup.Substring("Premium".Length);
				Ingame.Instance.MetaContext.ActivePremiumTab = itemShopTab;
				Ingame.Instance.MetaContext.OnItemShopClicked(null);
			}
			else if (ActionPopup.Equals("DynastyTab"))
			{
				Ingame.Instance.ActiveGameTab = "MetaGame";
			}
		}
	}

	#endregion
	#endregion
}
