/*
 * Builds the data-bound view model for one booster tab: a list of premium items that are used from
 * stock or bought with gems, plus an optional item unlocked by a rewarded video, each wrapped in a
 * nested Context whose Property fields drive the bound UI. The tab is constructed from parallel
 * arrays of product names and icon names. Each call to the tab's Update refreshes video
 * availability and the blink flag, then forwards to every entry's Update, which recomputes
 * usability, stock and the reward for the current game tab. Entries report hover through
 * OnSelectItem and OnUnselectItem, so the tab holds a single SelectedItem. Every use of an item
 * ends in MetaManager.UseItem, reached from stock, after a one-click gem purchase, or from a
 * validated video reward.
 */
using Slash.Unity.DataBind.Core.Data;

public class PremiumTabContext : Context {
	/// <summary>
	/// Shared base for every entry in a tab: bound display flags, usability derived from the active
	/// game tab, hover reporting to the parent, and the common UseItem path.
	/// </summary>
	public class BaseItemEntry : Context {
		protected PremiumTabContext parent;

		private readonly Property<string> itemTitleProperty = new Property<string>();
		private readonly Property<string> coreButtonInfoProperty = new Property<string>();
		private readonly Property<string> eventButtonInfoProperty = new Property<string>();
        private readonly Property<string> shopInfoLabelProperty = new Property<string>();
		private readonly Property<bool> canBeUsedProperty = new Property<bool>();
		private readonly Property<bool> isSelectedProperty = new Property<bool>();
		private readonly Property<bool> eventActiveProperty = new Property<bool>(false);

		/// <summary>
		/// Raw item key, used for the translation lookup, tracking, and the "Lore" and "TimeWarp"
		/// name checks below.
		/// </summary>
		public string ItemName;
		
		public BaseItemEntry(PremiumTabContext parent, string itemName) {
			this.parent = parent;
			ItemName = itemName;
			// A null translation falls back to the raw key, so the title is never left unset by a
			// missing entry.
			ItemTitle = Lean.LeanLocalization.GetTranslationText(itemName) ?? itemName;
		}

		public string ItemTitle {
			get { return itemTitleProperty.Value; }
			set { itemTitleProperty.Value = value; }
		}

		public string CoreButtonInfo {
			get { return coreButtonInfoProperty.Value; }
			set { coreButtonInfoProperty.Value = value; }
		}

		public string EventButtonInfo {
			get { return eventButtonInfoProperty.Value; }
			set { eventButtonInfoProperty.Value = value; }
		}
        
        public string ShopInfoLabel {
            get { return shopInfoLabelProperty.Value; }
            set { shopInfoLabelProperty.Value = value; }
        }
        
        public bool CanBeUsed {
			get { return canBeUsedProperty.Value; }
			set { canBeUsedProperty.Value = value; }
		}

		public bool IsSelected {
			get { return isSelectedProperty.Value; }
			set { isSelectedProperty.Value = value; }
		}

		public bool EventActive {
			get { return eventActiveProperty.Value; }
			set { eventActiveProperty.Value = value; }
		}

		/// <summary>
		/// Zero in the base, so only entries with a purchase context charge gems; PremiumItemEntry
		/// overrides it with its sale or regular price.
		/// </summary>
		public virtual int GemPrice {
			get { return 0; }
		}

		/// <summary>
		/// CanBeUsed becomes true for any name containing "Lore", for the CoreGame tab, or for the
		/// event tab while an event exists that has started (TimeToStart &lt;= 0), has not ended
		/// (TimeToEnd &gt; 0) and has an EventModel loaded.
		/// </summary>
		public virtual void Update(float elapsed) {
			EventData activeEvent = MetaManager.Instance.GetActiveEvent();

		    bool isLore = ItemName.Contains("Lore");
			bool isInCoreGame = Ingame.Instance.ActiveGameTab != null && Ingame.Instance.ActiveGameTab.Equals("CoreGame");
			bool isProperTab = isLore || isInCoreGame || (Ingame.Instance.IsInEventTab && activeEvent != null 
				&& activeEvent.TimeToStart <= 0 && activeEvent.TimeToEnd > 0 && Ingame.Instance.EventModel != null);

			// Writes only on change, so an unchanged update does not reassign the bound property.
			if (isProperTab != CanBeUsed) {
				CanBeUsed = isProperTab;
			}

			EventActive = Ingame.Instance.IsInEventTab;
		}

		/// <summary>
		/// Stock and video uses pass useGems false and cost 0. With gems, the name sent is the
		/// purchase context's RewardIdentifier rather than ItemName; within this class only
		/// PremiumItemEntry passes true.
		/// </summary>
		protected void UseItem(string location, bool useGems) {
			var price = useGems ? GemPrice : 0;
			
			UnityEngine.Debug.Log("Use " + ItemName + " in " + location + useGems);
			Tracking.Manager.TrackEvent(Tracking.Events.PremiumItemUsed.ToString(), Tracking.EventCategories.Monetization.ToString(), ItemName, -1);

			var itemName = useGems ? (this as PremiumItemEntry).PurchaseItemContext.RewardIdentifier : ItemName;
			
			MetaManager.Instance.UseItem(location, itemName, 1, price);

			if (ItemName.StartsWith("TimeWarp")) {
				Ingame.Instance.MetaContext.OnItemShopClosed();
			}
		}

		/// <summary>
		/// Registers with the parent before flagging itself, so the tab's SelectedItem and this
		/// entry's IsSelected change together; OnMouseOut undoes both.
		/// </summary>
		public void OnMouseIn() {
			parent.OnSelectItem(this);
			IsSelected = true;
		}

		public void OnMouseOut() {
			parent.OnUnselectItem(this);
			IsSelected = false;
		}
	}
	
	/// <summary>
	/// Entry unlocked by watching a rewarded video. It holds one VideoReward for each game location
	/// and exposes the one for the tab shown now.
	/// </summary>
	public class VideoItemEntry : BaseItemEntry {
		/// <summary>
		/// Starts true so that the first time the tab's Update finds an ad, the value changes and
		/// the tab's BlinkButton turns on.
		/// </summary>
		private readonly Property<bool> noVideoAvailableProperty = new Property<bool>(true);
		private readonly Property<string> itemIconProperty = new Property<string>();
		private readonly Property<VideoReward> coreVideoRewardProperty = new Property<VideoReward>();
		private readonly Property<VideoReward> eventVideoRewardProperty = new Property<VideoReward>();
		private readonly Property<VideoReward> currentTabVideoRewardProperty = new Property<VideoReward>();


		public VideoItemEntry(PremiumTabContext parent, string itemName, string placement, string iconName) : base(parent, itemName) {
			CoreVideoReward = new VideoReward(this, "CoreGame", placement);
			EventVideoReward = new VideoReward(this, "EventGame", placement);

			// Suffixes keep the two rewards apart; an item named X yields XCore and XEvent.
			CoreVideoReward.ProductName = itemName + "Core";
			EventVideoReward.ProductName = itemName + "Event";

			ItemIcon = iconName;
			// Must run after both rewards exist, because the override copies one of them into
			// CurrentTabVideoReward, which the tab's Update reads for the placement check.
			Update(0);
		}

		public bool NoVideoAvailable {
			get { return noVideoAvailableProperty.Value; }
			set { noVideoAvailableProperty.Value = value; }
		}

		public string ItemIcon {
			get { return itemIconProperty.Value; }
			set { itemIconProperty.Value = value; }
		}

		public VideoReward CoreVideoReward {
			get { return coreVideoRewardProperty.Value; }
			set { coreVideoRewardProperty.Value = value; }
		}

		public VideoReward EventVideoReward {
			get { return eventVideoRewardProperty.Value; }
			set { eventVideoRewardProperty.Value = value; }
		}

		public VideoReward CurrentTabVideoReward {
			get { return currentTabVideoRewardProperty.Value; }
			set { currentTabVideoRewardProperty.Value = value; }
		}

		public override void Update(float elapsed) {
			base.Update(elapsed);

			// The event tab selects the event reward; every other tab falls back to the core
			// reward.
			VideoReward selectedReward = Ingame.Instance.IsInEventTab ? EventVideoReward : CoreVideoReward;
			if (CurrentTabVideoReward != selectedReward) {
				CurrentTabVideoReward = selectedReward;
			}
		}

		/// <summary>
		/// Reward for one location. When the video platform validates it, OnRewardValidated uses
		/// the parent item in that location for free.
		/// </summary>
		public class VideoReward : BasePurchaseRewardContext, IVideoRewardProvider {
			private VideoItemEntry parent;
			private string location;
			public VideoReward(VideoItemEntry parent, string location, string placement) {
				this.parent = parent;
				this.location = location;
				Placement = placement;
			}

			public string Placement { get; private set; }
			/// <summary>
			/// Placement followed by location, e.g. placement P for the core reward gives
			/// PCoreGame.
			/// </summary>
			public string FullVideoIdentifier { get { return Placement + location;} }

			public override void OnRewardValidated() {
				parent.UseItem(location, false);
			}
		}
	}

	/// <summary>
	/// Entry backed by inventory stock and a gem purchase context; using it consumes stock first,
	/// then falls back to buying or opening the shop.
	/// </summary>
	public class PremiumItemEntry : BaseItemEntry {
		private readonly Property<string> shortTitleProperty = new Property<string>();
		private readonly Property<int> currentStockProperty = new Property<int>();
		private readonly Property<string> itemIconProperty = new Property<string>();
		private readonly Property<bool> blinkOutOfStockProperty = new Property<bool>(false);

		private readonly Property<PremiumItemPurchaseContext> purchaseItemContextProperty
			= new Property<PremiumItemPurchaseContext>();

		/// <summary>
		/// Last inventory version seen. Starting at -1 makes the first Update refresh the product,
		/// unless the manager's version is also -1.
		/// </summary>
		private int inventoryVersion = -1;

		public PremiumItemEntry(PremiumTabContext parent, IAPPopupContext iapContext, string productName, string iconName) : base(parent, productName) {
			PurchaseItemContext = new PremiumItemPurchaseContext(iapContext);
			PurchaseItemContext.ProductName = productName;
            PurchaseItemContext.NonBlockingPurchases = true;

			ItemIcon = iconName;
		}

		public string ShortTitle {
			get { return shortTitleProperty.Value; }
			set { shortTitleProperty.Value = value; }
		}

		public int CurrentStock {
			get { return currentStockProperty.Value; }
			set { currentStockProperty.Value = value; }
		}

		public string ItemIcon {
			get { return itemIconProperty.Value; }
			set { itemIconProperty.Value = value; }
		}

		public bool BlinkOutOfStock {
			get { return blinkOutOfStockProperty.Value; }
			set { blinkOutOfStockProperty.Value = value; }
		}

		public PremiumItemPurchaseContext PurchaseItemContext {
			get { return purchaseItemContextProperty.Value; }
			set { purchaseItemContextProperty.Value = value; }
		}

		/// <summary>
		/// Uses the sale price while a sale is active, otherwise the regular price; UseItem charges
		/// this amount when useGems is true.
		/// </summary>
		public override int GemPrice {
			get { return PurchaseItemContext.PriceSaleActive ? PurchaseItemContext.SalePrice : PurchaseItemContext.Price; }
		}

		public override void Update(float elapsed) {
			base.Update(elapsed);
			// Stock is read from the inventory on every update and written only when it differs.
			var amount = PremiumManager.GetInventoryCount(PurchaseItemContext.ProductName);

			if (CurrentStock != amount) {
				CurrentStock = amount;
			}

			// UpdateProduct runs once per inventory version change rather than on every update.
			if (inventoryVersion != PremiumManager.InventoryVersion) {
				inventoryVersion = PremiumManager.InventoryVersion;
				PurchaseItemContext.UpdateProduct();
			}


		}

		/// <summary>
		/// Picks EventGame while the event tab is shown, otherwise CoreGame.
		/// </summary>
		public void UseInCurrentTab() {
			string location = Ingame.Instance.IsInEventTab ? "EventGame" : "CoreGame";
			UseInTab(location);
		}

		public void UseInCoreTab() {
			UseInTab("CoreGame");
		}

		public void UseInEventTab() {
			UseInTab("EventGame");
		}

		/// <summary>
		/// Branch order matters. With stock the item is used free. If the item shop popup is
		/// already open, it only signals out of stock. With one-click buying it attempts a gem
		/// purchase. Otherwise it opens the matching shop tab. Without an internet connection
		/// nothing happens.
		/// </summary>
		public void UseInTab(string location) {
			if (Ingame.Instance.MetaContext.HasNoInternetConnection(true)) {
				return;
			}
			
			if (CurrentStock > 0) {
				UseItem(location, false);
			} else if (Ingame.Instance.MetaContext.ItemShopPopup) {
				// Setting true and then false through the property leaves the flag false, so the
				// next click changes it again.
				BlinkOutOfStock = true;
				blinkOutOfStockProperty.Value = false;
			} else if (Ingame.Instance.Options.OneClickBuy) {
				// The item is used with gems only when this call reports a purchase.
				var bought = PurchaseItemContext.ShowShopWhenNotEnoughPremium();
				if (bought) {
					UseItem(location, true);
				}
			} else {
				parent.OpenItemShopTab();
			}
		}

		/// <summary>
		/// Same effect as UseInCoreTab.
		/// </summary>
		public void UseInWorkshop() {
			UseInTab("CoreGame");
		}

		public void UseInEvent() {
			UseInTab("EventGame");
		}
	}

	private readonly Property<string> tabTitleProperty = new Property<string>();
	private readonly Property<string> shortTitleProperty = new Property<string>();
	private readonly Property<string> tabDescriptionProperty = new Property<string>();
	private readonly Property<string> tabRemainingTimeProperty = new Property<string>();
	private readonly Property<int> descriptionArgumentProperty = new Property<int>();

	private readonly Property<bool> blinkButtonProperty = new Property<bool>(false);
	private readonly Property<bool> videoAvailableProperty = new Property<bool>(false);
	private readonly Property<bool> restartAvailableProperty = new Property<bool>(true);

	private readonly Property<bool> isFocusedProperty = new Property<bool>();
	private readonly Property<BaseItemEntry> selectedItemProperty = new Property<BaseItemEntry>();

	private readonly Property<VideoItemEntry> videoItemProperty = new Property<VideoItemEntry>();
	private readonly Property<Collection<PremiumItemEntry>> premiumItemsProperty = new Property<Collection<PremiumItemEntry>>(new Collection<PremiumItemEntry>());

	/// <summary>
	/// Kept only for OpenIAPShop; the constructor also hands it to each premium item's purchase
	/// context.
	/// </summary>
	private IAPPopupContext iapContext;

	/// <summary>
	/// itemIcons needs one icon per premium item plus, when videoItem is given, one more after
	/// them. For example, three items use icons 0 to 2 and the video item uses icon 3.
	/// </summary>
	public PremiumTabContext(IAPPopupContext iapContext, string tab, string[] premiumItems, string[] itemIcons, string videoItem = null, string videoItemPlacement = null) {
		this.iapContext = iapContext;
		
		ShortTitle = tab;
		// Title and description are localization keys built from the tab name; tab T gives TTitle
		// and TDescription.
		TabTitle = tab + "Title";
		TabDescription = tab + "Description";

		int i = 0;
		foreach(var item in premiumItems) {
			var premiumItem = new PremiumItemEntry(this, iapContext, item, itemIcons[i]);
			// Short titles follow list position: the first item gets S, the second M, and so on up
			// to XL.
			premiumItem.ShortTitle = TSHIRT_SIZES[i++];
			PremiumItems.Add(premiumItem);
		}

		if(videoItem != null) {
			VideoItem = new VideoItemEntry(this, videoItem, videoItemPlacement, itemIcons[i]);
		}
		else {
			VideoAvailable = false;
		}

		BlinkButton = false;
		// Initial sync so availability, stock and usability are filled in before the first
		// external update.
		Update(0);
	}
	private static string[] TSHIRT_SIZES = new string[]{"S","M","L","XL"};

	public string TabTitle {
		get { return tabTitleProperty.Value; }
		set { tabTitleProperty.Value = value; }
	}

	public string ShortTitle {
		get { return shortTitleProperty.Value; }
		set { shortTitleProperty.Value = value; }
	}

	public string TabDescription {
		get { return tabDescriptionProperty.Value; }
		set { tabDescriptionProperty.Value = value; }
	}

	public string TabRemainingTime {
		get { return tabRemainingTimeProperty.Value; }
		set { tabRemainingTimeProperty.Value = value; }
	}

	public int DescriptionArgument {
		get { return descriptionArgumentProperty.Value; }
		set { descriptionArgumentProperty.Value = value; }
	}

	public bool BlinkButton {
		get { return blinkButtonProperty.Value; }
		set { blinkButtonProperty.Value = value; }
	}

	public bool VideoAvailable {
		get { return videoAvailableProperty.Value; }
		set { videoAvailableProperty.Value = value; }
	}

	public bool RestartAvailable {
		get { return restartAvailableProperty.Value; }
		set { restartAvailableProperty.Value = value; }
	}

	public bool IsFocused {
		get { return isFocusedProperty.Value; }
		set { isFocusedProperty.Value = value; }
	}

	public BaseItemEntry SelectedItem {
		get { return selectedItemProperty.Value; }
		set { selectedItemProperty.Value = value; }
	}

	public VideoItemEntry VideoItem {
		get { return videoItemProperty.Value; }
		set { videoItemProperty.Value = value; }
	}

	public Collection<PremiumItemEntry> PremiumItems {
		get { return premiumItemsProperty.Value; }
		set { premiumItemsProperty.Value = value; }
	}

	/// <summary>
	/// Focusing the tab clears the blink raised when a video became available.
	/// </summary>
	public void OnMouseIn() {
		IsFocused = true;
		BlinkButton = false;
	}

	/// <summary>
	/// The selected entry's OnMouseOut clears its IsSelected and calls OnUnselectItem; the
	/// selection is then cleared here as well.
	/// </summary>
	public void OnMouseOut() {
		IsFocused = false;
		if(SelectedItem != null) {
			SelectedItem.OnMouseOut();
		}
		SelectedItem = null;
	}

	public void OnSelectItem(BaseItemEntry entry) {
		if(SelectedItem != entry) {
			SelectedItem = entry;
		}
	}

	/// <summary>
	/// Clears the selection only when it still points at this entry, so a late mouse-out from an
	/// earlier entry leaves a newer selection in place.
	/// </summary>
	public void OnUnselectItem(BaseItemEntry entry) {
		if(SelectedItem == entry) {
			SelectedItem = null;
		}
	}

	public void Update(float elapsed, bool updateTimer = false) {
		if(VideoItem != null) {
			bool noVideo;
			// Speed tabs also hide the video while more than 43200 of the speed bonus remains.
			// When there is no Ingame instance or GameModel, the remaining time counts as 0.
			if (ShortTitle.StartsWith("Speed")) {
				float speedRemaining = Ingame.Instance != null && Ingame.Instance.GameModel != null ? Ingame.Instance.GameModel.BonusManager.GetRemainingBonusTime("SpeedBonus") : 0.0f;
				noVideo = !Updater.Instance.PlatformManager.IsAdAvailableForPlacement(VideoItem.CurrentTabVideoReward.Placement) || speedRemaining > 43200;
			} else {
				noVideo = !Updater.Instance.PlatformManager.IsAdAvailableForPlacement(VideoItem.CurrentTabVideoReward.Placement);
			}
			
			// Acts only on a change. BlinkButton turns on when a video becomes available and off
			// when it disappears.
			if (VideoItem.NoVideoAvailable != noVideo) {
				VideoAvailable = !noVideo;
				VideoItem.NoVideoAvailable = noVideo;
				BlinkButton = VideoAvailable;
			}
			
			VideoItem.Update(elapsed);
		}
		
		for(int i = 0; i < PremiumItems.Count; i++) {
			PremiumItems[i].Update(elapsed);
		}

		// Requires Ingame.Instance.GameModel, which is not null-checked here. ShortTitle doubles
		// as the bonus key. A positive duration is formatted into the active text, using the
		// no-prolong variant for speed tabs above 43200; otherwise the inactive text is shown.
		if (updateTimer) {
			float duration = Ingame.Instance.GameModel.BonusManager.GetRemainingBonusTime(ShortTitle);
			TabRemainingTime = duration > 0 ? string.Format(
				Lean.LeanLocalization.GetTranslationText((ShortTitle.StartsWith("Speed") && duration > 43200) ? "ActiveBoosterTextFormatNoProlong" : "ActiveBoosterTextFormat"), 
				MIDEVIA.LocaHelper.AsTimeString(duration, true, false)) : Lean.LeanLocalization.GetTranslationText("InactiveBoosterText");
		}
	}

	/// <summary>
	/// SpeedBonus goes to the video popup, Lore tabs to the DynastyItems shop, and all others to
	/// WorkshopItems, passing the core video placement when a video item exists.
	/// </summary>
	public void OpenItemShopTab() {
		if (ShortTitle.Equals("SpeedBonus")) {
			Ingame.Instance.GameViewContext.PopupContext.OnVideoIconClicked();
		} else if (ShortTitle.StartsWith("Lore")) {
			OpenShopTab("DynastyItems", null);
		} else { 
			OpenShopTab("WorkshopItems", VideoItem == null ? null : VideoItem.CoreVideoReward.Placement);
		}
	}

	public void OpenIAPShop() {
		iapContext.OpenIAPShop();
	}

	/// <summary>
	/// Tab names are rewritten before being passed on, e.g. a name AbcBonus becomes AbcBooster.
	/// </summary>
	public static void OpenShopTab(string tabName, string placementName) {
		Ingame.Instance.MetaContext.OnItemShopClicked(tabName.Replace("Bonus","Booster"), placementName);
	}
}
