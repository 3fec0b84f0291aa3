/*
 * Keeps the player's premium inventory (currency, bonuses, items, store products, promotions and
 * daily rewards) as received from a storage backend, and exposes it through static accessors that
 * return fixed defaults while nothing is loaded. The inventory object lives on the storage,
 * because CurrentPremiumInventory reads and writes storage.PremiumData, so SetStorage must be
 * called before Update, purchases or refreshes. Update runs with elapsed seconds, counts time
 * since the last refresh and asks the storage for a new inventory when a timer runs out. Purchase
 * and refresh replies all pass through setNewInventory, which swaps the inventory, bumps
 * InventoryVersion and pushes tracking properties. Local "smart" promotions, timed in PlayerPrefs
 * against the player's seconds since first start, can override the server's promotion type and
 * promoted products.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Lean;
using UnityEngine;

// --------------------------------------------------------------------------------------------------------
public class PremiumManager
{
    /// <summary>
    /// Passed to ConsumePremiumCurrency; it receives null on success and the storage's error text
    /// on failure.
    /// </summary>
    public delegate void OnPremiumCurrencySpentCallback(string error = null);
    public delegate void OnRefreshDoneCallback();
    /// <summary>
    /// The non-blocking purchase path passes true every time it calls this.
    /// </summary>
    public delegate void OnOutOfSyncCallback(bool trackException);

	/// <summary>
	/// Inventory deserialized with Newtonsoft; a member marked Required.Always makes
	/// deserialization throw when the JSON lacks it. Time fields hold seconds remaining at the
	/// moment of the refresh, and the static accessors subtract timeSinceLastRefresh from them.
	/// </summary>
	public class PremiumInventory
	{
        /// <summary>
        /// One store entry, keyed by product name in Products; the static GetProduct* getters
        /// return -1, empty or null when the name is absent.
        /// </summary>
        public class Product
        {
            public int Price;
            public int Reward;
            public int Multi;
            /// <summary>
            /// Kept as "Default" when the JSON omits the field.
            /// </summary>
            public string UserBucket = "Default";
            public string Description;
            public string DisplayName;
            /// <summary>
            /// Item names granted by the product; read by handleTokensAfterPurchase,
            /// CalcPackageWorthInGems and CountPremiumItemsInPackage.
            /// </summary>
            public List<string> Items;

            /// <summary>
            /// GoogleSKU is the SKU that FindAllSKUs, GetProductSKU and ProductIdForSKU match
            /// against.
            /// </summary>
            public string GoogleSKU;
            public string AppleSKU;

            public string BadgeAndColor;
			public string LocaKey;
        }

		/// <summary>
		/// A missing currency field fails the whole deserialization instead of defaulting to 0.
		/// </summary>
		[JsonProperty(Required = Required.Always)]
		public int PremiumCurrency;
        [JsonProperty(Required = Required.Always)]
        public string Bucket;
        [JsonProperty(Required = Required.Always)]
        public Dictionary<string, int> PersistentBonuses;
        [JsonProperty(Required = Required.Always)]
        public Dictionary<string, int> ItemInventory;
        [JsonProperty(Required = Required.Always)]
        public Dictionary<string, Product> Products;
		[JsonProperty(Required = Required.Always)]
		public int DailyPremiumCurrency;
		/// <summary>
		/// Seconds left per reward as of the last refresh; TimeUntilDailyRewardAvailale subtracts
		/// the time elapsed since.
		/// </summary>
		public Dictionary<string, float> DailyRewardsRemaining; // <Reward, TimeRemaining>
		public int DailyBonusPremiumCurrency;
        public int EarnedCurrencySinceLastRefresh;
        /// <summary>
        /// Update requests a refresh once this value minus timeSinceLastRefresh falls below -1.
        /// </summary>
        public float TimeToNextFreePremiumCurrency;
        /// <summary>
        /// -1 means no order; the IsLastOrderFraud setter writes either -1 or FRAUD_ORDER_ID here.
        /// </summary>
        public int LastOrderId = -1;
        /// <summary>
        /// The static AdsAvailable returns 0 while no inventory is loaded, not this field default.
        /// </summary>
        public int IsAdAvailable = 999; // Available by Default
        /// <summary>
        /// setNewInventory compares this against the previous value for tracking and stores it in
        /// PlayerPrefs.
        /// </summary>
        public int PromoState = 1; // Active by default
        public bool OfferGemUpgrades;
        /// <summary>
        /// SpentAmount and SpentCount feed the average-spend user properties computed in
        /// setNewInventory.
        /// </summary>
        public int SpentAmount;
        public int SpentCount;

        /// <summary>
        /// Null or empty means no server promotion; CurrentPromotionType returns a smart
        /// promotion's type in place of this one while that promotion is active.
        /// </summary>
        public string PromotionType;
        /// <summary>
        /// The smart-promo checks only inspect the first entry of this list.
        /// </summary>
        public List<string> PromotedProducts;
        public float RemainingPromotionTime;
        public string ConversionPromo;

        /// <summary>
        /// When set, Update refreshes once RemainingDailyRewardTime minus the elapsed time falls
        /// below -1.
        /// </summary>
        public string DailyReward;
        public float RemainingDailyRewardTime;
    }

    //-------------------------------------------------------------------------
    public static int InventoryVersion { get; set; }

    //-------------------------------------------------------------------------
    private BaseStorage storage;
    /// <summary>
    /// Null when no manager exists or nothing is loaded; every static accessor tests this before
    /// reading.
    /// </summary>
    private static PremiumInventory Inventory { get { return (Instance != null ? Instance.CurrentPremiumInventory : null); } }

    /// <summary>
    /// One slot per request kind, so a second ConsumePremiumCurrency issued before the first reply
    /// replaces the stored callback and product name.
    /// </summary>
    private OnPremiumCurrencySpentCallback onPremiumCurrencySpentCallback;
	private OnRefreshDoneCallback onRefreshDoneCallback;
    private OnOutOfSyncCallback onOutOfSyncCallback;

    /// <summary>
    /// Product name of the pending blocking purchase; it is logged and used for token handling,
    /// then cleared when the reply arrives.
    /// </summary>
    private string currentProduct;
    /// <summary>
    /// Set by RefreshInventory and cleared by the reply, so Update and other callers cannot start
    /// overlapping refreshes.
    /// </summary>
    private bool refreshInProgress;
    /// <summary>
    /// Captures a run of letters or spaces and the digits after it, for example "ClickBonusEffect3"
    /// gives "ClickBonusEffect" and 3.
    /// </summary>
    private static Regex persistentItemRegex = new Regex("([A-Za-z ]+)([0-9]+)");
    
	//-------------------------------------------------------------------------
	public PremiumManager()
	{
        // The static Instance points at the most recently constructed manager, and the version
        // counter restarts at 0.
        InventoryVersion = 0;
		Instance = this;
    }

	//-------------------------------------------------------------------------
	public void Update(float elapsed)
	{
        // The link promo is only considered when Updater.IsSOLVETRA is false.
        if (!Updater.IsSOLVETRA)
        {
            updateSOLVETRALinkPromo(elapsed);
        }

		// timeSinceLastRefresh is static and starts at FORCED_REFRESH_TIME, so the first Update
		// with a positive elapsed time already exceeds the forced-refresh limit.
		timeSinceLastRefresh += elapsed;

		// The -1 thresholds allow one second past zero; for example, a value of 30 at refresh time
		// reads -1.5 after 31.5 seconds and triggers a refresh. With no inventory this accessor
		// starts from 86400.
		bool refreshForFreeGemsNeeded = (TimeToNextFreePremiumCurrency < -1.0f);
		// Smart promotions report their remaining time from PlayerPrefs, so the end of a smart
		// promotion also counts as an ended promotion here.
		bool promotionEnded = string.IsNullOrEmpty(CurrentPromotionType) ? false : (CurrentRemainingPromotionTime < -1.0f);
		bool dailyRewardAvailable = string.IsNullOrEmpty(CurrentDailyReward) ? false : (CurrentRemainingDailyRewardTime < -1.0f);

        // Forces a refresh after two hours without a new inventory.
        bool forcedRefreshNeeded = timeSinceLastRefresh > FORCED_REFRESH_TIME;

        if (!refreshInProgress)
        {
            if (refreshForFreeGemsNeeded || promotionEnded || dailyRewardAvailable || forcedRefreshNeeded)
            {
				// Guests never refresh, the storage must be connected, and at least
				// MIN_REFRESH_DELAY seconds must have passed. timeSinceLastRefresh is reset only
				// when an inventory is applied, so after a failed reply the next Update may
				// request again right away.
				if (!MetaManager.IsGuest && storage.IsConnectedProperly && (timeSinceLastRefresh > MIN_REFRESH_DELAY))
				{
					RefreshInventory();
				}
			}
		}

        // Smart promotions are re-evaluated on every Update, whether or not a refresh was
        // requested.
        checkSmartPromoActive();
        // Reset by ResumeAfterSuspend; checkSmartPromoActive waits for this counter to reach the
        // remote SmartPromoStartAfterResume value.
        secondsAfterResume += elapsed;
    }

    //-------------------------------------------------------------------------
    private void updateSOLVETRALinkPromo(float elapsed)
    {
        // CurrentPromotionType includes smart promotions, so the link promo starts only when
        // neither the server nor a smart promotion is active, an inventory is loaded, and the
        // player is past TIME_TO_START_SOLVETRA_PROMO seconds since first start.
        if (CurrentPromotionType == null && CurrentPremiumInventory != null && Ingame.Instance != null && Ingame.Instance.CoreModel != null &&
            Ingame.Instance.CoreModel.Score.SecondsAfterFirstStart > TIME_TO_START_SOLVETRA_PROMO)
        {
            // Add promo
            PremiumInventory.Product product = new PremiumInventory.Product();
            // The entries are the store link followed by the localized preview and button texts.
            product.Items = new List<string> { SOLVETRA_STORE_LINK, LeanLocalization.GetTranslationText(SOLVETRA_PROMO_PREVIEW), LeanLocalization.GetTranslationText(SOLVETRA_PROMO_BUTTON) };
            product.Description = LeanLocalization.GetTranslationText(SOLVETRA_PROMO_DESCRIPTION);

            // Dictionary.Add throws if the key already exists. Once the promo is added,
            // PromotionType is "WebLink", so later Updates skip this block until a new inventory
            // clears the type.
            CurrentPremiumInventory.Products.Add(SOLVETRA_PROMO_HEADER, product);

            CurrentPremiumInventory.PromotionType = "WebLink";
            // With float.MaxValue the remaining time never falls below -1, so Update never treats
            // this promotion as ended.
            CurrentPremiumInventory.RemainingPromotionTime = float.MaxValue;
            CurrentPremiumInventory.PromotedProducts = new List<string> { SOLVETRA_PROMO_HEADER };
            Ingame.Instance.MetaContext.OnPromotionClicked();
        }
    }

    //-------------------------------------------------------------------------
    public void SetStorage(BaseStorage storage)
    {
        // Every inventory read and write and every request goes through this storage, so it must
        // be set first.
        this.storage = storage;
    }

    //-------------------------------------------------------------------------
    public void ConsumePremiumCurrency(string productIdentifier, OnPremiumCurrencySpentCallback callback)
    {
        // The product name and callback are kept for onPremiumCurrencyConsumed, which handles the
        // storage's reply.
        currentProduct = productIdentifier;
        onPremiumCurrencySpentCallback = callback;
        storage.BuyPremiumProduct(productIdentifier, onPremiumCurrencyConsumed);
    }

    //-------------------------------------------------------------------------
    public void ConsumePremiumCurrencyNonBlocking(string productIdentifier, int count, int price)
    {
        // No callback is kept for this call; the reply goes to onNonBlockingRequestDone.
        storage.BuyPremiumProductNonBlocking(productIdentifier, count, price, onNonBlockingRequestDone);
    }

    //-------------------------------------------------------------------------
    public void RefreshInventory(OnRefreshDoneCallback onRefreshDoneCallback = null)
    {
		// While a refresh is pending, the call does nothing, and the callback passed with it is
		// never invoked.
		if (!refreshInProgress)
		{
			UnityEngine.Debug.Log("Refresh premium inventory");
			refreshInProgress = true;
			// Invoked once after a successful reply and then cleared. After an error it stays
			// stored until the next RefreshInventory overwrites it.
			this.onRefreshDoneCallback = onRefreshDoneCallback;
			storage.RefreshPremium(onInventoryRefreshed);
		}
	}

    //-------------------------------------------------------------------------
    public void OnInventoryRefreshed(PremiumInventory newInventory)
    {
		// Runs the same path as a successful storage reply, so it also clears refreshInProgress
		// and fires any pending refresh callback.
		onInventoryRefreshed(newInventory, null);
	}

    //-------------------------------------------------------------------------
    public void ResumeAfterSuspend()
    {
        // Restarts the resume timer, so a smart promo must again wait for
        // SmartPromoStartAfterResume seconds.
        secondsAfterResume = 0f;
    }

    //-------------------------------------------------------------------------
    private void setNewInventory(PremiumInventory newInventory)
    {
		// A null inventory, such as a reply of another type after the as-cast, leaves the current
		// inventory and all counters untouched.
		if (newInventory != null)
		{
            string oldPromoName = (CurrentPremiumInventory != null && CurrentPremiumInventory.PromotedProducts != null && CurrentPremiumInventory.PromotedProducts.Count > 0) ? CurrentPremiumInventory.PromotedProducts[0] : null;

            // The old bucket and PromoState are read before the swap, because the static accessors
            // read whatever inventory is current. With no previous inventory PromoState reads 1,
            // so a first inventory with state 1 is not tracked.
            string oldUserBucket = CurrentPremiumInventory != null ? CurrentPremiumInventory.Bucket : null;
            int oldPromoState = PromoState;
			// This writes through to storage.PremiumData.
			CurrentPremiumInventory = newInventory;
			// Readers can compare InventoryVersion with a stored copy to notice any inventory or
			// promotion change.
			InventoryVersion++;
			// All remaining-time accessors now count from this new inventory.
			timeSinceLastRefresh = 0f;

            // On the first load the old bucket is null, so the new bucket is always reported.
            if (!newInventory.Bucket.Equals(oldUserBucket)) 
            {
                Tracking.Manager.SetPremiumBucket(newInventory.Bucket);
            }

            if (newInventory.PromoState != oldPromoState)
            {
                Tracking.Manager.SetPromoState(newInventory.PromoState);
            }

            // The bucket and promo state are kept in PlayerPrefs as well.
            UnityEngine.PlayerPrefs.SetString("UserBucket", newInventory.Bucket);
            UnityEngine.PlayerPrefs.SetInt("PromoState", newInventory.PromoState);

            // These accessors now read the new inventory; with no purchases the average is 0.
            float avg = SpentCount > 0 ? ((float)SpentAmount / SpentCount) : 0;
            Tracking.Manager.SetUserProperty("SpentAmount", SpentAmount.ToString());
            Tracking.Manager.SetUserProperty("SpentCount", SpentCount.ToString());
            Tracking.Manager.SetUserProperty("SpentAvg", avg.ToString() );
            // The average is rounded up to a multiple of 50 and capped at 300: an average of 120
            // gives ceil(2.4)*50 = 150 and "UpTo150", an average of 400 gives "UpTo300", and 0
            // gives "Nothing".
            int avgBase = (int) Math.Ceiling(avg / 50f) * 50;
            avgBase = Math.Min(avgBase, 300);
            string avgBucket;
            if (avg <= 0)
            {
                avgBucket = "Nothing";
            }
            else
            {
                avgBucket = "UpTo" + avgBase;
            }
            Tracking.Manager.SetUserProperty("SpentAvgBucket", avgBucket);

            // Re-checked right away, because the new promoted products can block or allow smart
            // promotions.
            checkSmartPromoActive();
         }
	}

    //-------------------------------------------------------------------------
    private void onInventoryRefreshed(object newInventory, string error)
    {
		// Cleared before the error check, so a failed reply still allows a new request.
		refreshInProgress = false;
		if (!string.IsNullOrEmpty(error))
		{
            // Failures are only logged while the storage reports a proper connection.
            if (storage.IsConnectedProperly)
            {
                UnityEngine.Debug.Log("Failed to refresh inventory: " + error);
            }
            return;
		}

        // A reply that is not a PremiumInventory becomes null and is ignored, but the refresh
        // callback below still fires.
        setNewInventory(newInventory as PremiumInventory);

		if (onRefreshDoneCallback != null)
		{
			// Runs after the new inventory is applied, and it is cleared so it fires only once.
			onRefreshDoneCallback();
			onRefreshDoneCallback = null;
		}
    }

    //-------------------------------------------------------------------------
    public static BoosterPackTemplate GetBoosterPackForItem(string item)
    {
		// Resolves an item name to a booster pack: it looks up the name as a key first, then takes
		// the first pack whose TokenIcon equals the name. It returns null when no packs exist or
		// nothing matches.
		EventData activeEvent = MetaManager.Instance.GetActiveEvent();
		Dictionary<string, BoosterPackTemplate> boosterPacks = MetaManager.Instance.GetCurrentBoosterPacks();
		if (boosterPacks == null)
		{
			return null;
		}

		// "ActiveEventToken" stands for the active event's token, and becomes "None" when the
		// event has no token name.
		if (item.Equals("ActiveEventToken") && activeEvent != null)
		{
			item = activeEvent.Settings.TokenName ?? "None";
		}

        return boosterPacks.ContainsKey(item) ? boosterPacks[item] : System.Linq.Enumerable.FirstOrDefault(boosterPacks.Values, e => e.TokenIcon.Equals(item));
	}

    //-------------------------------------------------------------------------
    private void handleTokensAfterPurchase(string productName)
	{
        // Remove potential item id
        string mainProdName = productName.Split('|')[0];
        // For example, "Bundle|42" becomes "Bundle" before the product lookup.
        List<string> items = GetProductItems(mainProdName);
        if (items != null)
        {
            // Each item backed by a booster pack adds one token, so an item listed twice adds two.
            for (int i = 0; i < items.Count; i++)
            {
                string itemName = items[i];
				BoosterPackTemplate bpTemplate = GetBoosterPackForItem(itemName);
				if (bpTemplate != null)
				{
					bpTemplate.Tokens++;
				}
			}
		}
	}

    //-------------------------------------------------------------------------
    private void onPremiumCurrencyConsumed(object newInventory, string error)
	{
        // On failure, the error is logged, sent to tracking and passed to the caller's callback.
        if (!string.IsNullOrEmpty(error))
        {
            string txt = "Failed to buy " + currentProduct + ": " + error;
            UnityEngine.Debug.Log(txt);
            Tracking.Manager.TrackException(txt);

            if (onPremiumCurrencySpentCallback != null)
            {
                onPremiumCurrencySpentCallback(error);
            }
        }
        else
        {
            // Tokens are added before the callback runs, so the caller already sees them.
            UnityEngine.Debug.Log("Bought " + currentProduct);
            handleTokensAfterPurchase(currentProduct);

            if (onPremiumCurrencySpentCallback != null)
            {
                onPremiumCurrencySpentCallback();
            }
        }

        // Applied for success and failure alike. Callbacks run before this line, so during a
        // callback CurrentPremiumInventory still holds the inventory from before the purchase.
        setNewInventory(newInventory as PremiumInventory);
        // Clearing both prevents a later reply from reusing the old product or callback.
        onPremiumCurrencySpentCallback = null;
        currentProduct = null;
    }

    //-------------------------------------------------------------------------
    public void SetOnOutOfSyncCallback(OnOutOfSyncCallback callback)
    {
        onOutOfSyncCallback = callback;
    }

    //-------------------------------------------------------------------------
    private void onNonBlockingRequestDone(object metaObject, string error)
    {
        if (onOutOfSyncCallback != null)
        {
            // The non-blocking path always reports out-of-sync with tracking enabled. It has no
            // product or callback of its own, so it only takes the server's inventory.
            onOutOfSyncCallback(true);
        }

        // A reply of another type becomes null and leaves the inventory unchanged.
        setNewInventory(metaObject as PremiumInventory);
    }

    //-------------------------------------------------------------------------
    public PremiumInventory CurrentPremiumInventory { get { return storage ? storage.PremiumData : null; } set { storage.PremiumData = value; } }
    /// <summary>
    /// Becomes true once the storage holds an inventory, and false again after NewUser.
    /// </summary>
    public static bool IsInitialized { get { return (Inventory != null); } }
    public static PremiumManager Instance { get; private set; }
    /// <summary>
    /// These accessors return fixed defaults while no inventory is loaded.
    /// </summary>
    public static int AdsAvailable { get { return (Inventory != null) ? Inventory.IsAdAvailable : 0; } }
    public static int CurrentPremiumCurrency { get { return (Inventory != null) ? Inventory.PremiumCurrency : 0; } }
    public static int DailyPremiumCurrency { get { return (Inventory != null) ? Inventory.DailyPremiumCurrency : 0; } }
	public static int DailyBonusPremiumCurrency { get { return (Inventory != null) ? Inventory.DailyBonusPremiumCurrency : 0; } }
    public static int EarnedCurrencySinceLastRefresh { get { return (Inventory != null) ? Inventory.EarnedCurrencySinceLastRefresh : 0; } }
    /// <summary>
    /// With no inventory this counts down from 86400, so Update would request a refresh after about
    /// a day even without the forced refresh.
    /// </summary>
    public static float TimeToNextFreePremiumCurrency { get { return ((Inventory != null ? Inventory.TimeToNextFreePremiumCurrency : 86400f) - timeSinceLastRefresh); } }
    public static int LastOrderId { get { return (Inventory != null) ? Inventory.LastOrderId : -1; } }
    public static string CurrentDailyReward { get { return (Inventory != null) ? Inventory.DailyReward : null; } }
    /// <summary>
    /// Update only checks this while CurrentDailyReward is non-empty, and that requires a loaded
    /// inventory.
    /// </summary>
    public static float CurrentRemainingDailyRewardTime { get { return ((Inventory != null) ? Inventory.RemainingDailyRewardTime : 0f) - timeSinceLastRefresh; } }
    public static string UserBucket { get { return (Inventory != null) ? Inventory.Bucket : "Default"; } }
    public static string ConversionPromo { get { return (Inventory != null) ? Inventory.ConversionPromo : null; } }
    public static int PromoState { get { return (Inventory != null) ? Inventory.PromoState : 1; } }
    public static bool OfferGemUpgrades { get { return (Inventory != null) ? Inventory.OfferGemUpgrades : false; } }
    public static int SpentAmount { get { return (Inventory != null) ? Inventory.SpentAmount : 0; } }
    public static int SpentCount { get { return (Inventory != null) ? Inventory.SpentCount : 0; } }

    /// <summary>
    /// Compares LastOrderId with the FRAUD_ORDER_ID constant, and is false while nothing is loaded.
    /// </summary>
    public static bool IsLastOrderFraud { get { return (Inventory != null) ? Inventory.LastOrderId == FRAUD_ORDER_ID : false; }
        set
        {
            // Needs an Instance with a loaded inventory; it writes the sentinel value or -1.
            Instance.CurrentPremiumInventory.LastOrderId = value ? FRAUD_ORDER_ID : -1;
        } 
    }

    // Begin: Promo and ChapterEvents
    private const int FRAUD_ORDER_ID = 1337;

    //-------------------------------------------------------------------------
    public static string CurrentPromotionType { get
        {
            // Priority is starter pack, then smart sale, then the server value. Instance must
            // exist, because its fields are read directly.
            if (Instance.smartStarterPackActive)
            {
                return "PremiumPackage";
            }
            else if (Instance.smartPromoActive)
            {
                return "Sale";
            }

            return (Inventory != null) ? Inventory.PromotionType : null;
        } }

    //-------------------------------------------------------------------------
    public static List<string> CurrentPromotedProducts { get
        {
            // The shared static lists are returned themselves, so callers that modify them change
            // them for every later read.
            if (Instance.smartStarterPackActive)
            {
                return SMART_START_BUNDLE;
            }
            else if (Instance.smartPromoActive)
            {
                return SMART_PROMO;
            }

            return (Inventory != null) ? Inventory.PromotedProducts : null;
        } }

    //-------------------------------------------------------------------------
    public static float CurrentRemainingPromotionTime { get
        {
            // A smart promotion's remaining time is its PlayerPrefs end time minus seconds since
            // first start. A server promotion's time counts down from the last refresh.
            if (Instance.smartStarterPackActive)
            {
                return (float)Instance.getSmartStarterPackRemaining();
            }
            else if (Instance.smartPromoActive)
            {
                return (float)Instance.getSmartPromoRemaining();
            }

            return ((Inventory != null) ? Inventory.RemainingPromotionTime : 0f) - timeSinceLastRefresh; 
        } }

    //-------------------------------------------------------------------------
    public static int GetBonusLevel(string bonusName)
    {
        // PersistentBonuses is required in the JSON, so it is present after deserialization, and
        // an unknown bonus name gives level 0.
        return (Inventory != null && Inventory.PersistentBonuses.ContainsKey(bonusName)) ? Instance.CurrentPremiumInventory.PersistentBonuses[bonusName] : 0;
    }

    //-------------------------------------------------------------------------
    public static int GetInventoryCount(string itemName)
    {
        // Unknown items count as 0.
        return (Inventory != null && Inventory.ItemInventory.ContainsKey(itemName)) ? Instance.CurrentPremiumInventory.ItemInventory[itemName] : 0;
    }

    //-------------------------------------------------------------------------
    // Product
    //-------------------------------------------------------------------------
    private static bool containsProduct(string productName)
    {
        // Every product getter below goes through this check.
        return (Inventory != null) && Inventory.Products.ContainsKey(productName);
    }

    //-------------------------------------------------------------------------
    public static int GetProductPrice(string productName)
    {
        // -1 means the product is unknown or no inventory is loaded.
        return (containsProduct(productName) ? Instance.CurrentPremiumInventory.Products[productName].Price : -1);
    }

    //-------------------------------------------------------------------------
    public static string GetProductUserBucket(string productName)
    {
        return (containsProduct(productName) ? Instance.CurrentPremiumInventory.Products[productName].UserBucket : string.Empty);
    }

    //-------------------------------------------------------------------------
    public static string GetProductBadgeAndColor(string productName)
    {
        return (containsProduct(productName) ? Instance.CurrentPremiumInventory.Products[productName].BadgeAndColor : string.Empty);
    }

    //-------------------------------------------------------------------------
    public static string GetProductSKU(string productName)
    {
        // Seems there is a rare case where products is null after a server update
        PremiumInventory.Product product = containsProduct(productName) ? Instance.CurrentPremiumInventory.Products[productName] : null;
        // An unknown product, or one without a GoogleSKU, gives an empty string instead of null.
        if (product == null)
        {
            return string.Empty;
        }
        return product.GoogleSKU ?? string.Empty;
    }

    //-------------------------------------------------------------------------
    public static string GetProductDescription(string productName)
    {
        return (containsProduct(productName) ? Instance.CurrentPremiumInventory.Products[productName].Description : string.Empty);
    }

    //-------------------------------------------------------------------------
    public static int GetProductReward(string productName)
    {
        return (containsProduct(productName) ? Instance.CurrentPremiumInventory.Products[productName].Reward : -1);
    }

    //-------------------------------------------------------------------------
    public static int GetProductMulti(string productName)
    {
        return (containsProduct(productName) ? Instance.CurrentPremiumInventory.Products[productName].Multi : -1);
    }

    //-------------------------------------------------------------------------
    public static List<string> GetProductItems(string productName)
    {
        return (containsProduct(productName) ? Instance.CurrentPremiumInventory.Products[productName].Items : null);
    }

    //-------------------------------------------------------------------------
    public static string GetProductDisplayName(string productName)
    {
        return (containsProduct(productName) ? Instance.CurrentPremiumInventory.Products[productName].DisplayName : null);
    }

    //-------------------------------------------------------------------------
    public static string GetProductLocaKey(string productName)
    {
        return (containsProduct(productName) ? Instance.CurrentPremiumInventory.Products[productName].LocaKey : null);
    }

    //-------------------------------------------------------------------------
	public static List<string> FindAllSKUs()
	{
		// Returns an empty list while nothing is loaded. It skips products without a GoogleSKU and
		// keeps duplicates.
		List<string> ret = new List<string>();
        if (Instance != null && Instance.CurrentPremiumInventory != null)
        {
            var products = Instance.CurrentPremiumInventory.Products;
            foreach (var e in products)
            {
                if (!string.IsNullOrEmpty(e.Value.GoogleSKU))
                {
                    ret.Add(e.Value.GoogleSKU);
                }
            }
        }
		return ret;
	}

    // Based on server implementation of "PromotedProducts"
    //-------------------------------------------------------------------------
	public static string ProductIdForSKU(string sku)
	{
        // When several products share a SKU, a currently promoted one is returned at once;
        // otherwise the last match in dictionary order is returned, or null when none matches.
        // Instance and a loaded inventory are required.
        string ret = null;
        var products = Instance.CurrentPremiumInventory.Products;
		foreach (var entry in products)
		{
			if (sku.Equals(entry.Value.GoogleSKU))
			{
				ret = entry.Key;
                if (CurrentPromotedProducts != null && CurrentPromotedProducts.Contains(ret))
                {
                    return ret;
                }
			}
		}
		return ret;
	}

    //-------------------------------------------------------------------------
    public static float TimeUntilDailyRewardAvailale(string reward)
    {
        // An unknown reward, or no inventory, gives 0, which callers can read as available now.
        if (Inventory == null || Inventory.DailyRewardsRemaining == null || !Inventory.DailyRewardsRemaining.ContainsKey(reward))
        {
            return 0f;
        }
        // For example, 600 seconds at refresh time and 100 seconds elapsed since then gives 500.
        return Inventory.DailyRewardsRemaining[reward] - timeSinceLastRefresh;
    }

    //-------------------------------------------------------------------------
    public static bool IsConsumable(string sku)
    {
        // A SKU containing one of these tier markers is non-consumable, and every other SKU counts
        // as consumable.
        return (!sku.Contains(".income.tier") && !sku.Contains(".click.tier") && !sku.Contains(".vendor.tier") && !sku.Contains(".research.tier") && !sku.Contains(".speed.tier"));
    }

    /// <summary>
    /// Minimum number of seconds between refreshes that Update starts.
    /// </summary>
    private const float MIN_REFRESH_DELAY = 10f;
    private const string SOLVETRA_STORE_LINK = "market://details?id=com.ValroRo.CraftingIdleClicker";
    private const string SOLVETRA_PROMO_BUTTON = "OpenPlayStore";
    private const string SOLVETRA_PROMO_PREVIEW = "SOLVETRAPromoPreview";
    private const string SOLVETRA_PROMO_HEADER = "SOLVETRAPromoHeader";
    private const string SOLVETRA_PROMO_DESCRIPTION = "SOLVETRAPromoDescription";
    /// <summary>
    /// One day in seconds since first start.
    /// </summary>
    private const float TIME_TO_START_SOLVETRA_PROMO = 86400f;
    private const float FORCED_REFRESH_TIME = 2 * 3600; // 2 h
    /// <summary>
    /// Shared by all instances, and reset to 0 only by setNewInventory.
    /// </summary>
    private static float timeSinceLastRefresh = FORCED_REFRESH_TIME;
    //-------------------------------------------------------------------------
    // Smart Promotion
    //-------------------------------------------------------------------------
    private static List<string> SMART_PROMO = new List<string> { "GemSale" };
    /// <summary>
    /// Product lists that CurrentPromotedProducts returns while the matching smart promotion is
    /// active.
    /// </summary>
    private static List<string> SMART_START_BUNDLE = new List<string> { "StarterBundle" };

    //-------------------------------------------------------------------------
    public static void ResetSmartPromoToNow()
    {
        // Does nothing while a smart promo is running or no game model exists. Otherwise it sets
        // the last end time to now minus 60, which makes the cooldown start from the present. For
        // example, calling it at 5000 stores 4940, and with NextSmartPromo at 3600 a new promo can
        // start once secondsElapsed exceeds 8540.
        if (Ingame.Instance == null || Ingame.Instance.CoreModel == null || Instance.getSmartPromoRemaining() > 0)
        {
            return;
        }

        float reduced = (float)(Ingame.Instance.CoreModel.Score.SecondsAfterFirstStart - 60);
        PlayerPrefs.SetFloat("LastSmartPromoEndTime", reduced);
    }

    //-------------------------------------------------------------------------
    private double getSmartStarterPackRemaining()
    {
        // -1 means no game model, which counts as inactive.
        if (Ingame.Instance == null || Ingame.Instance.CoreModel == null)
        {
            return -1;
        }

        // A missing key reads as 0, which gives a negative remaining time.
        double smartStarterPackEnd = (PlayerPrefs.HasKey("SmartStarterPack") ? PlayerPrefs.GetFloat("SmartStarterPack") : 0);
        double secondsAfterFirstStart = Ingame.Instance.CoreModel.Score.SecondsAfterFirstStart;

        return smartStarterPackEnd - secondsAfterFirstStart;
    }

    //-------------------------------------------------------------------------
    private double getSmartPromoRemaining()
    {
        if (Ingame.Instance == null || Ingame.Instance.CoreModel == null)
        {
            return -1;
        }

        // With no key, remaining is minus the seconds since first start, so the first promo needs
        // secondsElapsed above both NextSmartPromo and FirstSmartPromo.
        double lastSmartPromoEnd = (PlayerPrefs.HasKey("LastSmartPromoEndTime") ? PlayerPrefs.GetFloat("LastSmartPromoEndTime") : 0);
        double secondsAfterFirstStart = Ingame.Instance.CoreModel.Score.SecondsAfterFirstStart;

        return lastSmartPromoEnd - secondsAfterFirstStart;
    }

    //-------------------------------------------------------------------------
    private bool isPromoEvent(string promoName)
    {
        // Server promotions whose first product starts with one of these prefixes count as event
        // promos for the SmartPromoOnlyNoEvent setting.
        return promoName.StartsWith("FastForward") || promoName.StartsWith("BonusLoreEvent") || promoName.StartsWith("IncomeEvent") ||
                promoName.StartsWith("Vendor_RevenueEvent") || promoName.StartsWith("Research_SpeedEvent") || promoName.StartsWith("Click_OutputEvent");
    }

    //-------------------------------------------------------------------------
    private bool checkSmartStarterPack(double secondsElapsed) 
    {
        // Once the starter pack has been activated, a server promotion whose first product starts
        // with "Starter" is removed, together with its type. Callers must ensure an inventory is
        // loaded.
        if (PlayerPrefs.HasKey("SmartStarterPack"))
        {
            if (Inventory.PromotedProducts != null && Inventory.PromotedProducts.Count > 0 && Inventory.PromotedProducts[0].StartsWith("Starter"))
            {
                Inventory.PromotedProducts.Clear();
                Inventory.PromotionType = null;
                UnityEngine.Debug.Log("Remove UnsmartStarterPack");
            }
        }
        else if (secondsElapsed < 48*3600 && !PlayerPrefs.HasKey("SmartStarterPack") && Ingame.Instance.CoreModel.FTUEManager.FTUECompleted)
        {
            // The pack starts once secondsElapsed passes this remotely configured value.
            double start = MIDEVIA.Constants.Instance.GetRemoteDouble("SmartStarterPackStart", true, false);
            if (secondsElapsed > start)
            {
                double durationSSP = MIDEVIA.Constants.Instance.GetRemoteDouble("SmartStarterPackDuration", true, false);
                // A zero or negative remote duration means the pack is not activated.
                if (durationSSP <= 0)
                {
                    return false;
                }

                // For example, activation at 7200 seconds with a duration of 86400 stores an end
                // time of 93600.
                float end = (float)(secondsElapsed + durationSSP);
                PlayerPrefs.SetFloat("SmartStarterPack", end);
                Tracking.Manager.TrackEvent("ActivateSmartStarterPack", "General");
                UnityEngine.Debug.Log("Activate SmartStarterPack " + end);
                // Bumped so readers notice the changed promotion.
                InventoryVersion++;
                return true;
            }
        }

        // After activation the pack stays active while its stored end time lies ahead.
        if (getSmartStarterPackRemaining() > 0)
        {
            return true;
        }

        return false;
    }

    //-------------------------------------------------------------------------
    private void checkSmartPromoActive()
    {
        bool promoOnlyNoPromo = MIDEVIA.Constants.Instance.GetRemoteBool("SmartPromoOnlyNoPromo", true, false);
        bool promoOnlyNoEvent = MIDEVIA.Constants.Instance.GetRemoteBool("SmartPromoOnlyNoEvent", true, false);

        // Smart logic is skipped without a game model or inventory. It is also skipped when the
        // server promotes a product and that product contains "Sale", SmartPromoOnlyNoPromo is
        // set, or the product is an event promo with SmartPromoOnlyNoEvent set. The early return
        // keeps both active flags at their previous values.
        if (Ingame.Instance == null || Ingame.Instance.CoreModel == null || Inventory == null || 
            (Inventory.PromotedProducts != null && Inventory.PromotedProducts.Count > 0 && (Inventory.PromotedProducts[0].Contains("Sale") || promoOnlyNoPromo || (promoOnlyNoEvent && isPromoEvent(Inventory.PromotedProducts[0])))))
        {
            return;
        }

        double secondsElapsed = Ingame.Instance.CoreModel.Score.SecondsAfterFirstStart;
        // An active starter pack takes precedence, and the smart sale is not evaluated in that
        // case.
        if (checkSmartStarterPack(secondsElapsed))
        {
            smartStarterPackActive = true;
            return;
        }
        else
        {
            smartStarterPackActive = false;
        }

        string smartPromoType = MIDEVIA.Constants.Instance.GetRemoteString("SmartPromoType", true, false);
        // Only the value "OnlyNonSpenders" limits promos to players whose remote WillNotSpend flag
        // is true. Any other value lets every player through.
        bool onlyNonSpenders = smartPromoType.Equals("OnlyNonSpenders");
        // Check if player is a potential IAP
        if (!onlyNonSpenders || MIDEVIA.Constants.Instance.GetRemoteBool("WillNotSpend", true, false))
        {
            double smartPromoRemaining = getSmartPromoRemaining();
            double smartPromoStart = MIDEVIA.Constants.Instance.GetRemoteDouble("FirstSmartPromo", true, false);
            double smartPromoTime = MIDEVIA.Constants.Instance.GetRemoteDouble("NextSmartPromo", true, false);
            double smartPromoDuration = MIDEVIA.Constants.Instance.GetRemoteDouble("DurationSmartPromo", true, false);
            double smartPromoAfterResume = MIDEVIA.Constants.Instance.GetRemoteDouble("SmartPromoStartAfterResume", true, false);

            // For example, with FirstSmartPromo 600, NextSmartPromo 3600 and a last end of 1000, a
            // promo can start at 4700 (remaining -3700 < -3600), as long as the player has been
            // resumed long enough. Its end is then 4700 plus DurationSmartPromo.
            if (secondsElapsed > smartPromoStart && smartPromoRemaining < -smartPromoTime && secondsAfterResume >= smartPromoAfterResume)
            {
                float end = (float)(secondsElapsed + smartPromoDuration);
                PlayerPrefs.SetFloat("LastSmartPromoEndTime", end);
                Tracking.Manager.TrackEvent("ActivateSmartPromo", "General");
                UnityEngine.Debug.Log("Activate smart promo " + end);
            }
        }

        // Both the start and the end of a smart promo change the state and bump InventoryVersion.
        bool active = getSmartPromoRemaining() > 0;
        if (smartPromoActive != active)
        {
            smartPromoActive = active;
            InventoryVersion++;
        }
    }

    // Calculate how much a package would be worth
    //-------------------------------------------------------------------------
    public static int CalcPackageWorthInGems(string itemName)
    {
        // Adds the product price of each listed item that isPersistantItemBetter accepts. An
        // "ActiveEventToken" item is first replaced by its booster pack's TokenIcon, so its price
        // is looked up under that name. A package that is not a known product is worth 0.
        List<string> items = GetProductItems(itemName);
        if (items == null)
        {
            return 0;
        }

        int countWorth = 0;
        foreach (var item in items)
        {
            string itemKey = item;
            if (itemKey.Equals("ActiveEventToken"))
            {
                BoosterPackTemplate boosterPackForItem = GetBoosterPackForItem(itemKey);
                if (boosterPackForItem != null)
                {
                    itemKey = boosterPackForItem.TokenIcon;
                }
            }

            // A persistent upgrade below the player's current level adds nothing; for example,
            // "ClickBonusEffect2" is skipped at level 3.
            if (isPersistantItemBetter(itemKey))
            {
                countWorth += GetProductPrice(itemKey);
            }
        }

        return countWorth;
    }

    // Handle "PlusOneDailyGems" item within a package
    //-------------------------------------------------------------------------
    public static Dictionary<string, int> CountPremiumItemsInPackage(string itemName)
    {
        // Plain items are counted by occurrence. For each base name, persistent items collapse to
        // the highest level not below the player's current one. For example, ["Gems", "Gems",
        // "ClickBonusEffect2", "ClickBonusEffect4"] at level 3 gives {"Gems": 2,
        // "ClickBonusEffect4": 0}.
        List<string> items = GetProductItems(itemName);
        Dictionary<string, int> countValues = new Dictionary<string, int>();
        if (items == null)
        {
            return countValues;
        }

        Dictionary<string, int> betterItems = new Dictionary<string, int>();
        foreach (var item in items)
        {
            Tuple<string, int> baseName = getBaseName(item);
            if (baseName == null)
            {
                if (!countValues.ContainsKey(item))
                {
                    countValues[item] = 0;
                }
                countValues[item]++;
                continue;
            }

            // -1 when the base name is first seen, so any acceptable level beats it.
            int compareValue = betterItems.ContainsKey(baseName.Item1) ? betterItems[baseName.Item1] : -1;
            if (isPersistantItemBetter(item, compareValue))
            {
                betterItems[baseName.Item1] = baseName.Item2;
            }
        }

        foreach (var pair in betterItems)
        {
            // Persistent entries are rebuilt from base name and level and carry a count of 0.
            countValues[pair.Key + pair.Value] = 0;
        }

        return countValues;
    }

    //-------------------------------------------------------------------------
    private static Tuple<string, int> getBaseName(string itemName)
    {
        // Only these five prefixes count as persistent items; any other name is handled as a plain
        // item.
        bool isPersistent = itemName.StartsWith("PlusOneDailyGems") || itemName.StartsWith("ResearchBonusEffect") || itemName.StartsWith("OfflineBonusEffect") ||
            itemName.StartsWith("ClickBonusEffect") || itemName.StartsWith("VendorBonusEffect");
        if (!isPersistent)
        {
            return null;
        }
        
        var match = persistentItemRegex.Match(itemName);
        if (match.Success)
        {
            // The base name comes from the first regex group and the level from the digits that
            // follow it.
            return new Tuple<string, int>(match.Groups[1].Value, int.Parse(match.Groups[2].Value));
        }

        return null;
    }

    //-------------------------------------------------------------------------
    private static bool isPersistantItemBetter(string itemName, int comparedValue = -1)
    {
        // Names that do not match the regex count as better. "PlusOneDailyGems" levels are
        // compared with DailyPremiumCurrency, and other levels with GetBonusLevel of their base
        // name. In both cases the level must also exceed comparedValue.
        var match = persistentItemRegex.Match(itemName);
        if (match.Success)
        {
            string iName = match.Groups[1].Value;
            int value = int.Parse(match.Groups[2].Value);

            if (iName.StartsWith("PlusOneDailyGems"))
            {
                return ((value >= DailyPremiumCurrency) && value > comparedValue);
            }
            return ((value >= GetBonusLevel(iName)) && value > comparedValue);
        }

        return true;
    }

    // Begin Smart Promo mechanism
    private bool smartPromoActive = false;
    /// <summary>
    /// Set by checkSmartPromoActive; CurrentPromotionType, CurrentPromotedProducts and
    /// CurrentRemainingPromotionTime read this and smartPromoActive.
    /// </summary>
    private bool smartStarterPackActive = false;
    /// <summary>
    /// Seconds since the last resume, advanced in Update.
    /// </summary>
    private float secondsAfterResume = 0;
    // End: Promo and ChapterEvents

    public void NewUser()
    {
        // After this the storage holds no inventory, so IsInitialized is false and every static
        // accessor returns its default.
        CurrentPremiumInventory = null;
        storage.PremiumData = null;
    }
}
