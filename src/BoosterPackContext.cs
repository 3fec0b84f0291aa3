/*
 * Builds the data-bound model behind a booster pack popup from a BoosterPackTemplate: a
 * RewardEntry per template reward (visible or still hidden), a RuleEntry per template rule, and
 * two token bundles. Update polls PremiumManager.InventoryVersion to refresh the token count and
 * the hidden rewards' state. For event packs it also drives visibility, remaining time and
 * shutdown. Opening a reward flows from RewardEntry into OpenReward, which blocks re-entry with
 * openRewardInProgress, may ask for a gem confirmation, and then calls
 * MetaManager.OpenBoosterPackReward. That request is answered by onOpenRewardAnswer, which clears
 * the flag and tracks the result.
 */
using Slash.Unity.DataBind.Core.Data;
using System;
using System.Linq;
using UnityEngine;
using Lean;
using MIDEVIA;

public class BoosterPackContext : Slash.Unity.DataBind.Core.Data.Context
{
	/// <summary>
	/// A purchasable token bundle whose amount and discount are derived from its package contents
	/// and the per-unit price of the pack's token product.
	/// </summary>
	public class TokenBundle : BundleContext
	{
		private string tokenType;

		private readonly Property<int> amountProperty = new Property<int>();

		private readonly Property<int> discountProperty = new Property<int>();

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

		public int Discount
		{
			get
			{
				return discountProperty.Value;
			}
			set
			{
				discountProperty.Value = value;
			}
		}

		public TokenBundle(string tokenType, IAPPopupContext iapContext) : base(iapContext)
		{
			this.tokenType = tokenType;
		}

		/// <summary>
		/// Takes the amount from the event tokens entry if there is one, else from the first item.
		/// With neither, Amount keeps its previous value. The discount is rounded to whole tens of
		/// percent, and midpoints round to even under Math.Round's default. Example: unit price 10,
		/// Amount 5, so the full price is 50. Price 35 gives 10*35/50 = 7, which becomes 70, so
		/// Discount = 30. Call it after UpdateProductName, which fills Items and EventTokens.
		/// </summary>
		public void UpdateAmountAndDiscount()
		{
			if (EventTokens != null)
			{
				Amount = EventTokens.Amount;
			}
			else if (Items != null && Items.Count > 0)
			{
				Amount = Items[0].Amount;
			}
			int unitPrice = PremiumManager.GetProductPrice(tokenType);
			int fullPrice = unitPrice * Amount;
			Discount = 100 - (int)Math.Round(10f * Price / fullPrice) * 10;
		}
	}

	/// <summary>
	/// One reward slot of the pack. Index is its position in both Rewards and the template's reward
	/// list, and IsStillHidden marks a slot not yet revealed.
	/// </summary>
	public class RewardEntry : BasePurchaseRewardContext
	{
		private BoosterPackContext parent;

		public int Index { get; set; }

		private readonly Property<string> iconProperty = new Property<string>();

		private readonly Property<string> rewardNameProperty = new Property<string>();

		private readonly Property<int> amountProperty = new Property<int>();

		private readonly Property<string> currencyIconProperty = new Property<string>();

		private readonly Property<bool> isStillHiddenProperty = new Property<bool>();

		private readonly Property<bool> wasDiscardedProperty = new Property<bool>();

		private readonly Property<bool> hasTokensProperty = new Property<bool>();

		private readonly Property<bool> flashNoTokensProperty = new Property<bool>();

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

		public string RewardName
		{
			get
			{
				return rewardNameProperty.Value;
			}
			set
			{
				rewardNameProperty.Value = value;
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

		public string CurrencyIcon
		{
			get
			{
				return currencyIconProperty.Value;
			}
			set
			{
				currencyIconProperty.Value = value;
			}
		}

		public bool IsStillHidden
		{
			get
			{
				return isStillHiddenProperty.Value;
			}
			set
			{
				isStillHiddenProperty.Value = value;
			}
		}

		public bool WasDiscarded
		{
			get
			{
				return wasDiscardedProperty.Value;
			}
			set
			{
				wasDiscardedProperty.Value = value;
			}
		}

		public bool HasTokens
		{
			get
			{
				return hasTokensProperty.Value;
			}
			set
			{
				hasTokensProperty.Value = value;
			}
		}

		public bool FlashNoTokens
		{
			get
			{
				return flashNoTokensProperty.Value;
			}
			set
			{
				flashNoTokensProperty.Value = value;
			}
		}

		public RewardEntry(BoosterPackContext parent)
		{
			this.parent = parent;
		}

		/// <summary>
		/// A hidden slot with tokens is opened through the parent. Otherwise, whether the slot is
		/// out of tokens or already revealed, FlashNoTokens is set and cleared at once. Each call
		/// then gives bound views a short true pulse to react to.
		/// </summary>
		public void OpenReward()
		{
			if (IsStillHidden)
			{
				if (HasTokens)
				{
					parent.OpenReward(Index);
				}
				else
				{
					FlashNoTokens = true;
					flashNoTokensProperty.Value = false;
				}
			}
			else
			{
				FlashNoTokens = true;
				flashNoTokensProperty.Value = false;
			}
		}

		/// <summary>
		/// There is no balance check here; the parent's OpenReward checks the gem balance against
		/// this slot's Price.
		/// </summary>
		public void OpenRewardWithGems()
		{
			if (IsStillHidden)
			{
				parent.OpenReward(Index, true);
			}
		}

		public override void OnRewardValidated()
		{
		}
	}

	/// <summary>
	/// One template rule: its localized text, every factory carrying the rule's tag, and how many
	/// blueprint rewards in the pack have that tag.
	/// </summary>
	public class RuleEntry : Slash.Unity.DataBind.Core.Data.Context
	{
		private BoosterPackContext parent;

		private readonly Property<Collection<BlueprintItemContext>> blueprintItemsProperty = new Property<Collection<BlueprintItemContext>>(new Collection<BlueprintItemContext>());

		private readonly Property<string> textProperty = new Property<string>();

		private readonly Property<int> countProperty = new Property<int>();

		private readonly Property<int> foundProperty = new Property<int>();

		public Collection<BlueprintItemContext> BlueprintItems
		{
			get
			{
				return blueprintItemsProperty.Value;
			}
			set
			{
				blueprintItemsProperty.Value = value;
			}
		}

		public string Text
		{
			get
			{
				return textProperty.Value;
			}
			set
			{
				textProperty.Value = value;
			}
		}

		public int Count
		{
			get
			{
				return countProperty.Value;
			}
			set
			{
				countProperty.Value = value;
			}
		}

		public int Found
		{
			get
			{
				return foundProperty.Value;
			}
			set
			{
				foundProperty.Value = value;
			}
		}

		public RuleEntry(BoosterPackContext parent, BoosterPackTemplate.BoosterPackRule rule)
		{
			this.parent = parent;
			// Tag label fallback: the "Tag"+tag key, then the tag+"SetAchievementBonus" key, then
			// the raw tag. The ?? chain relies on missing keys returning null.
			string tag = Lean.LeanLocalization.GetTranslationText("Tag" + rule.Tag) ?? Lean.LeanLocalization.GetTranslationText(rule.Tag + "SetAchievementBonus") ?? rule.Tag;
			// In the format, {0} is the required amount and {1} is the tag label.
			Text = string.Format(Lean.LeanLocalization.GetTranslationText(rule.Tag + "RuleFormat") ?? Lean.LeanLocalization.GetTranslationText("DefaultRuleFormat"), rule.Amount, tag);
			Count = rule.Amount;
			for (int j = 0; j < Ingame.Instance.CoreModel.Factories.Count; j++)
			{
				FactoryTemplate factoryTemplate = Ingame.Instance.CoreModel.Factories[j].Template;
				if (factoryTemplate.Tags.Contains(rule.Tag))
				{
					BlueprintItems.Add(new BlueprintItemContext(this, factoryTemplate.Icon, factoryTemplate.Name));
				}
			}
			int found = 0;
			// Reads parent.template, so the parent must assign its template before building rules;
			// its constructor does. Hidden rewards have type "Hidden", so they are never counted
			// in Found.
			for (int k = 0; k < parent.template.Rewards.Count; k++)
			{
				BoosterPackTemplate.BoosterPackReward reward = parent.template.Rewards[k];
				if (reward.Type.Equals("Blueprint"))
				{
					FactoryTemplate item = Ingame.Instance.CoreModel.GetFactory(reward.Value).Template;
					if (item.Tags.Contains(rule.Tag))
					{
						found++;
					}
				}
			}
			Found = found;
		}

		public class BlueprintItemContext : Slash.Unity.DataBind.Core.Data.Context
		{
			private RuleEntry parent;

			private readonly Property<string> locaKeyProperty = new Property<string>();

			private readonly Property<string> iconProperty = new Property<string>();

			private readonly Property<bool> tooltipProperty = new Property<bool>();

			public string LocaKey
			{
				get
				{
					return locaKeyProperty.Value;
				}
				set
				{
					locaKeyProperty.Value = value;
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

			/// <summary>
			/// The constructor receives the factory template's Icon and Name, and the Name is
			/// stored as the localization key.
			/// </summary>
			public BlueprintItemContext(RuleEntry parent, string icon, string locaKey)
			{
				Icon = icon;
				LocaKey = locaKey;
				this.parent = parent;
			}

			/// <summary>
			/// Reads its own state first, then clears the tooltip on every blueprint item across
			/// all rules, and finally flips its own. At most one tooltip is open at a time, and
			/// clicking an open one closes it.
			/// </summary>
			public void OnTooltip()
			{
				bool tooltip = Tooltip;
				for (int i = 0; i < parent.parent.Rules.Count; i++)
				{
					RuleEntry ruleEntry = parent.parent.Rules[i];
					for (int j = 0; j < ruleEntry.BlueprintItems.Count; j++)
					{
						ruleEntry.BlueprintItems[j].Tooltip = false;
					}
				}
				Tooltip = !tooltip;
			}
		}
	}

	private BoosterPackTemplate template;

	private IAPPopupContext iapContext;

	/// <summary>
	/// True from the moment an open request is sent until onOpenRewardAnswer runs. While it is
	/// true, OpenReward ignores further calls.
	/// </summary>
	private bool openRewardInProgress;

	private readonly Property<Collection<RewardEntry>> rewardsProperty = new Property<Collection<RewardEntry>>(new Collection<RewardEntry>());

	private readonly Property<Collection<RuleEntry>> rulesProperty = new Property<Collection<RuleEntry>>(new Collection<RuleEntry>());

	private readonly Property<TokenBundle> smallBundleProperty = new Property<TokenBundle>();

	private readonly Property<TokenBundle> largeBundleProperty = new Property<TokenBundle>();

	private readonly Property<string> boosterPackNameProperty = new Property<string>();

	private readonly Property<int> tokensProperty = new Property<int>();

	private readonly Property<string> tokenIconProperty = new Property<string>();

	private readonly Property<string> remainingTimeProperty = new Property<string>();

	private readonly Property<bool> canDiscardProperty = new Property<bool>();

	private readonly Property<bool> RewardsLeftProperty = new Property<bool>();

	private readonly Property<int> tokensToOpenAllProperty = new Property<int>();

	private readonly Property<bool> isEnabledProperty = new Property<bool>(true);

	private readonly Property<bool> isVisibleProperty = new Property<bool>(true);

	/// <summary>
	/// Starts at -1 so the first Update sees a different version and refreshes the token state.
	/// </summary>
	private int currentInventoryVersion = -1;

	/// <summary>
	/// Index of the reward last requested. The value 999 marks an open-all request, which
	/// onOpenRewardAnswer skips when tracking a single reward.
	/// </summary>
	private int lastOpenedIndex = -1;

	public string BoosterPackUniqueId { get; set; }

	public string BoosterPackTypeId { get; set; }

	public Collection<RewardEntry> Rewards
	{
		get
		{
			return rewardsProperty.Value;
		}
		set
		{
			rewardsProperty.Value = value;
		}
	}

	public Collection<RuleEntry> Rules
	{
		get
		{
			return rulesProperty.Value;
		}
		set
		{
			rulesProperty.Value = value;
		}
	}

	public TokenBundle SmallBundle
	{
		get
		{
			return smallBundleProperty.Value;
		}
		set
		{
			smallBundleProperty.Value = value;
		}
	}

	public TokenBundle LargeBundle
	{
		get
		{
			return largeBundleProperty.Value;
		}
		set
		{
			largeBundleProperty.Value = value;
		}
	}

	public string BoosterPackName
	{
		get
		{
			return boosterPackNameProperty.Value;
		}
		set
		{
			boosterPackNameProperty.Value = value;
		}
	}

	public int Tokens
	{
		get
		{
			return tokensProperty.Value;
		}
		set
		{
			tokensProperty.Value = value;
		}
	}

	public string TokenIcon
	{
		get
		{
			return tokenIconProperty.Value;
		}
		set
		{
			tokenIconProperty.Value = value;
		}
	}

	public string RemainingTime
	{
		get
		{
			return remainingTimeProperty.Value;
		}
		set
		{
			remainingTimeProperty.Value = value;
		}
	}

	public bool CanDiscard
	{
		get
		{
			return canDiscardProperty.Value;
		}
		set
		{
			canDiscardProperty.Value = value;
		}
	}

	public bool RewardsLeft
	{
		get
		{
			return RewardsLeftProperty.Value;
		}
		set
		{
			RewardsLeftProperty.Value = value;
		}
	}

	public int TokensToOpenAll
	{
		get
		{
			return tokensToOpenAllProperty.Value;
		}
		set
		{
			tokensToOpenAllProperty.Value = value;
		}
	}

	public bool IsEnabled
	{
		get
		{
			return isEnabledProperty.Value;
		}
		set
		{
			isEnabledProperty.Value = value;
		}
	}

	public bool IsVisible
	{
		get
		{
			return isVisibleProperty.Value;
		}
		set
		{
			isVisibleProperty.Value = value;
		}
	}

	/// <summary>
	/// Recomputed from the template on every read.
	/// </summary>
	private string tokenIcon => GetTokenIconPath(template);

	/// <summary>
	/// Token icon names starting with "Event" are placed under the event products folder, and
	/// others are used as-is. Example: "EventFoo" becomes "Items/EventProducts/EventFoo".
	/// </summary>
	public static string GetTokenIconPath(BoosterPackTemplate template)
	{
		return template.TokenIcon.StartsWith("Event") ? ("Items/EventProducts/" + template.TokenIcon) : template.TokenIcon;
	}

	/// <summary>
	/// Order matters here: the template must be stored before the rules are built, because each
	/// RuleEntry reads parent.template.
	/// </summary>
	public BoosterPackContext(string typeId, BoosterPackTemplate template, IAPPopupContext iapContext)
	{
		openRewardInProgress = false;
		this.iapContext = iapContext;
		this.template = template;
		BoosterPackUniqueId = template.UniqueId;
		BoosterPackTypeId = typeId;
		TokenIcon = tokenIcon;
		// The template's TokenIcon doubles as the localization key for the pack name, with the
		// template Name as fallback.
		BoosterPackName = (Lean.LeanLocalization.GetTranslationText(template.TokenIcon) ?? template.Name);
		Tokens = template.Tokens;
		foreach (BoosterPackTemplate.BoosterPackRule rule in template.Rules)
		{
			Rules.Add(new RuleEntry(this, rule));
		}
		// index numbers the rewards in template order, anyVisible marks that some reward is visible
		// (which enables discarding), and hiddenCount counts hidden rewards.
		int index = 0;
		bool anyVisible = false;
		int hiddenCount = 0;
		GameModel coreModel = Ingame.Instance.CoreModel;
		foreach (BoosterPackTemplate.BoosterPackReward reward in template.Rewards)
		{
			RewardEntry item = new RewardEntry(this);
			item.Index = index++;
			item.ProductName = typeId;
			if (reward.Type.Equals("Blueprint"))
			{
				item.Icon = coreModel.GetFactory(reward.Value).Template.Icon;
				item.RewardName = (Lean.LeanLocalization.GetTranslationText(reward.Value) ?? reward.Value);
				item.Amount = reward.Amount;
				item.IsStillHidden = false;
				anyVisible = true;
			}
			else if (reward.Type.Equals("Hidden"))
			{
				item.IsStillHidden = true;
				hiddenCount++;
			}
			else
			{
				// Any other reward type is treated as a shop item. The tab is chosen by the reward
				// value's prefix; these prefixes cannot overlap, so at most one assignment
				// applies. With no matching tab, or no item named exactly like the value, Icon
				// stays unset.
				ItemShopContext itemShopContext = Ingame.Instance.MetaContext.ItemShopContext;
				PremiumTabContext premiumTabContext = null;
				premiumTabContext = ((!reward.Value.StartsWith("TimeWarp")) ? premiumTabContext : itemShopContext.TimeWarpTab);
				premiumTabContext = ((!reward.Value.StartsWith("Click")) ? premiumTabContext : itemShopContext.ClickBoosterTab);
				premiumTabContext = ((!reward.Value.StartsWith("Offline")) ? premiumTabContext : itemShopContext.OfflineBoosterTab);
				premiumTabContext = ((!reward.Value.StartsWith("Research")) ? premiumTabContext : itemShopContext.ResearchBoosterTab);
				premiumTabContext = ((!reward.Value.StartsWith("Vendor")) ? premiumTabContext : itemShopContext.VendorBoosterTab);
				premiumTabContext = ((!reward.Value.StartsWith("Lore")) ? premiumTabContext : itemShopContext.LorePackTab);
				if (premiumTabContext != null)
				{
					PremiumTabContext.PremiumItemEntry premiumItemEntry = premiumTabContext.PremiumItems.FirstOrDefault((PremiumTabContext.PremiumItemEntry e) => e.ItemName.Equals(reward.Value));
					if (premiumItemEntry != null)
					{
						item.Icon = premiumItemEntry.ItemIcon;
					}
				}
				item.RewardName = (Lean.LeanLocalization.GetTranslationText(reward.Value) ?? reward.Value);
				item.Amount = reward.Amount;
				item.IsStillHidden = false;
				anyVisible = true;
			}
			// Copied for every reward type, hidden ones included.
			item.WasDiscarded = reward.Discarded;
			Rewards.Add(item);
		}
		// Example: one blueprint and two hidden rewards give CanDiscard true, RewardsLeft true and
		// TokensToOpenAll 2, so opening all costs one token per hidden reward.
		CanDiscard = anyVisible;
		RewardsLeft = (hiddenCount > 0);
		TokensToOpenAll = hiddenCount;
		SmallBundle = new TokenBundle(typeId, iapContext);
		LargeBundle = new TokenBundle(typeId, iapContext);
		string smallBundleSuffix = MIDEVIA.Constants.Instance.GetRemoteString("SmallTokenBundle");
		string largeBundleSuffix = MIDEVIA.Constants.Instance.GetRemoteString("LargeTokenBundle");
		// Event packs share one token product name, so their bundles resolve to the same products
		// whatever the event's type id.
		string tokenName = typeId.StartsWith("Event") ? "ActiveEventToken" : typeId;
		UnityEngine.Debug.Log("TokenBundle " + tokenName + largeBundleSuffix);
		// Each bundle needs its product name set before UpdateAmountAndDiscount, which reads the
		// Items and EventTokens that UpdateProductName fills.
		SmallBundle.UpdateProductName(tokenName + smallBundleSuffix);
		SmallBundle.UpdateAmountAndDiscount();
		LargeBundle.UpdateProductName(tokenName + largeBundleSuffix);
		LargeBundle.UpdateAmountAndDiscount();
		// Runs the first refresh immediately, so Tokens, the currency icons, HasTokens and event
		// visibility are filled before the popup binds.
		Update(0f);
	}

	/// <summary>
	/// The token refresh runs only when the inventory version changes, and HasTokens is updated
	/// only for hidden rewards. For event packs, visibility and remaining time are checked on every
	/// call.
	/// </summary>
	public void Update(float elapsed)
	{
		int inventoryVersion = PremiumManager.InventoryVersion;
		if (currentInventoryVersion != inventoryVersion)
		{
			currentInventoryVersion = inventoryVersion;
			Tokens = template.Tokens;
			foreach (RewardEntry item in Rewards)
			{
				if (item.IsStillHidden)
				{
					item.CurrencyIcon = tokenIcon;
					item.UpdateProduct();
					item.HasTokens = (Tokens > 0);
				}
			}
		}
		if (BoosterPackTypeId.StartsWith("Event"))
		{
			EventData activeEvent = MetaManager.Instance.GetActiveEvent();
			float num = (activeEvent != null) ? activeEvent.TimeToStart : 0f;
			// The pack is hidden while its event has yet to start. With no active event, the time
			// counts as 0, so the pack is shown.
			if (num > 0f)
			{
				if (IsVisible)
				{
					IsVisible = false;
				}
			}
			else if (!IsVisible)
			{
				IsVisible = true;
			}
			float num2 = (activeEvent != null) ? activeEvent.TimeToEnd : 0f;
			// After the event ends, the review window's remaining time is shown. Once that is also
			// over, IsEnabled guards a one-time shutdown: the time-over text is set, the pack is
			// disabled, and popups are closed for as long as this pack stays selected.
			if (num2 <= 0f)
			{
				float timeToEndReview = (activeEvent != null) ? activeEvent.TimeToEndReview : 0f;
				if (timeToEndReview > 0f)
				{
					RemainingTime = LocaHelper.AsTimeString(timeToEndReview);
				}
				else if (IsEnabled)
				{
					RemainingTime = Lean.LeanLocalization.GetTranslationText("BoosterPackTimeOver");
					IsEnabled = false;
					while (Ingame.Instance.MetaContext.SelectedBoosterPack == this)
					{
						Ingame.Instance.MetaContext.OnCloseAllPopups();
					}
				}
			}
		}
	}

	public void OpenBoosterPack()
	{
		Ingame.Instance.MetaContext.OpenBoosterPack(BoosterPackTypeId);
	}

	/// <summary>
	/// Tracks how many rewards were still hidden, marks a transaction in progress, and asks
	/// MetaManager to discard the pack. The result goes to the default request callback.
	/// </summary>
	public void ResetBoosterPack()
	{
		UnityEngine.Debug.Log("Discarding pack " + BoosterPackTypeId);
		Tracking.Manager.TrackEvent(Tracking.Events.BoosterPackReset.ToString(), Tracking.EventCategories.Monetization.ToString(), BoosterPackTypeId, Rewards.Count((RewardEntry r) => r.IsStillHidden));
		Ingame.Instance.MetaContext.SetTransactionInProgress(true);
		MetaManager.Instance.DiscardBoosterPack(BoosterPackTypeId, Ingame.Instance.MetaContext.DefaultMetaRequestCallback);
	}

	/// <summary>
	/// The flag is cleared first, even on failure, so another open can be tried.
	/// </summary>
	private void onOpenRewardAnswer(bool success)
	{
		openRewardInProgress = false;
		Ingame.Instance.MetaContext.DefaultMetaRequestCallback(success);
		if (success)
		{
			// Tokens <= 0 is taken as the sign that the open was paid in gems, the same test
			// OpenReward uses to choose gem payment.
			if (Tokens <= 0)
			{
				Tracking.Manager.GemsTransaction(BoosterPackTypeId, PremiumManager.GetProductPrice(BoosterPackTypeId));
			}
			Tracking.Manager.TrackEvent(Tracking.Events.BoosterPackOpen.ToString(), Tracking.EventCategories.Monetization.ToString(), BoosterPackTypeId);
			// Skipped for the open-all index 999. Otherwise the reward is looked up in
			// MetaManager's current pack data at the stored index.
			if (lastOpenedIndex < 999)
			{
				BoosterPackTemplate.BoosterPackReward boosterPackReward = MetaManager.Instance.GetCurrentBoosterPacks()[BoosterPackTypeId].Rewards[lastOpenedIndex];
				Tracking.Manager.TrackEvent(Tracking.Events.BoosterPackReward.ToString(), Tracking.EventCategories.Monetization.ToString(), boosterPackReward.Value, boosterPackReward.Amount);
			}
		}
	}

	/// <summary>
	/// Runs only when the tokens cover every hidden reward. It sends index 999 with no gem payment
	/// and no sale, and otherwise does nothing.
	/// </summary>
	public void OpenAllBoosterPacks()
	{
		UnityEngine.Debug.Log("Open all pack " + BoosterPackTypeId);
		if (Tokens >= TokensToOpenAll)
		{
			Ingame.Instance.MetaContext.SetTransactionInProgress(true);
			lastOpenedIndex = 999;
			MetaManager.Instance.OpenBoosterPackReward(BoosterPackUniqueId, lastOpenedIndex, false, null, onOpenRewardAnswer);
			Tracking.Manager.TrackEvent("BoosterPackOpenAll", Tracking.EventCategories.Monetization.ToString(), null, TokensToOpenAll);
		}
	}

	public void OpenReward(int index, bool useGems = false)
	{
		if (openRewardInProgress)
		{
			return;
		}
		// The token path needs at least one token, and the gem path needs a balance of at least
		// the reward's Price. Any other case ends in the not-enough-premium prompt with that
		// price.
		if ((!useGems && Tokens > 0) || (useGems && PremiumManager.CurrentPremiumCurrency >= Rewards[index].Price))
		{
			// The action is deferred, so for gem payments the in-progress flag and the request
			// start only after confirmation. Tokens is read when the action runs.
			Action action = delegate
			{
				openRewardInProgress = true;
				UnityEngine.Debug.Log((object)("Open " + index + " of " + BoosterPackUniqueId));
				lastOpenedIndex = index;
				string currentSale = Rewards[index].CurrentSale;
				Ingame.Instance.MetaContext.SetTransactionInProgress(true);
				// Gems are charged when they were chosen or when no tokens are left. The reward's
				// current sale is passed along.
				MetaManager.Instance.OpenBoosterPackReward(BoosterPackUniqueId, index, useGems || Tokens <= 0, currentSale, onOpenRewardAnswer);
			};
			if (useGems)
			{
				Ingame.Instance.MetaContext.SpendConfirmationContext.ShowConfirm("BoosterToken", Rewards[index].Price, action);
			}
			else
			{
				action();
			}
		}
		else
		{
			iapContext.NotEnoughPremium(BoosterPackTypeId, Rewards[index].Price);
		}
	}

	public void ClosePopup()
	{
		Ingame.Instance.MetaContext.OnCloseAllPopups();
	}
}
