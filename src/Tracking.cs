/*
 * Defines analytics identifiers and owns the static TrackingManager that other code reaches as
 * Tracking.Manager. Start creates the manager with Google Analytics and a user-id factory, then
 * reports an app open if focus arrived before Start; later focus gains report opens directly.
 * Update sends pending ten-cent revenue events from a PlayerPrefs counter, at most one per
 * 3-second tick. Static helpers map names to custom dimension or metric indexes.
 */
using UnityEngine;
using MIDEVIA;

public class Tracking : MonoBehaviour {    
    /// <summary>
    /// Values start at 1, and Max, one past the last entry, bounds the name lookups below.
    /// </summary>
    public enum CustomMetrics {
        OnlinePlaytimeInSeconds = 1,
        OfflinePlaytimeInSeconds = 2,
        SessionCount = 3,
        VideoCount = 4,
        UserRevenueInUSDCent = 5,
        Level = 6,
        MaxMoneyBase10 = 7,
        NumVendorsBought = 8,
        NumScientistsBought = 9,

        SecondsSinceLastTime = 10,
        FreeCount = 11,
        ProlongedCount = 12,
        WatchedCount = 13,
        FailedCount = 14,

        AdditionalLevels = 15,
        ReceivedPoints = 16,
        PaidPremium = 17,
        BoughtPremium = 18,
        Max = 19
    }

    public enum CustomDimensions
    {
        LoggedIn = 1,
        CurrentSession = 2,
        PopupReason = 3,
        ActionAvailable = 4,
        Reward = 5,
        Success = 6,
        Browser = 7,
        HostURL = 8,
        Level = 9,
        OnlinePlaytime = 10,
        OfflinePlaytime = 11,
        UserBucket = 12,
        PremiumOrderOfMagnitude = 13,
        PayingUser = 14,
        SessionWithPurchase = 15,
        LastViewedProduct = 16,
        GemProduct = 17,
        PromoState = 18,
        Max = 19
    }
    


    public enum BonusesPopupShowReason {
        BonusesClicked,
        PremiumItemsClicked,
        OfflineSummary
    };

    public enum EventCategories {
        UserSessions,
        Monetization,
        GameProgress,
        Expedition,
        Social,
        FTUE
    }

    public enum Events {
        Loaded,
        GuestConnected,
        GuestNoSaveWarning,
        GuestContinueAfterWarning,
        GuestOverrideRemote,
        GuestOverrideLocal,
        NewGame,
        NewEventGame,
        QuitWithBack,
        LocalGameReplaced,
        Bonus,
        UserBucketSet,
        PromoStateSet,
        AdStarted,
        AdFinished,
        PremiumInventoryUpdated,
        PremiumSpent,
        PremiumItemUsed,
        PromotionStarted,
        IAPButtonClicked,
        IAPConversionPromoOffered,
        IAPConversionPromoAccepted,
        RatingPopupStart,
        RatingPopupSkipped,
        RatingPopupRejected,
        RatingPopupComplete,
        RatingPopupOpenedStore,
        BoosterPackReset,
        BoosterPackOpen,
        BoosterPackReward,
        ProductUnlocked,
        TenCentRevenue,
		OfferWallOpened,
		LevelReset,
		LevelResetReward,
        MetaReset,
        LoreSpent,
        BlueprintMerged,
        BlueprintSold,
        BlueprintSplit,
		FTUESkipped,
		FacebookClicked,
		TwitterClicked,
		RedditClicked,
        IdleClickerClicked,
        WebLinkClicked,
        AssetBundleFound
    };

    public GoogleAnalyticsV4 GoogleAnalytics;
	public PlatformManager PlatformManager;
	public static TrackingManager Manager;
	private bool isFocused;
    private float lastTenCentTracked = 0;

	/// <summary>
	/// Compares enum names for 0 to Max-1. Value 0 has no name and prints as "0". A match returns
	/// the entry's number, for example "Reward" gives 5; an unknown name or "Max" gives -1.
	/// </summary>
	public static int dimensionIdxForString(string name) {
		for (int i = 0; i < (int)Tracking.CustomDimensions.Max; i++) {
			if (((Tracking.CustomDimensions)i).ToString().Equals(name))
				return i;
		}
		return -1;
	}

	public static int metricIdxForString(string name) {
		for (int i = 0; i < (int)Tracking.CustomMetrics.Max; i++) {
			if (((Tracking.CustomMetrics)i).ToString().Equals(name))
				return i;
		}
		return -1;
	}

	void Start()
    {
		// The factory concatenates PlatformManager.UserId with a random float between 1e9 and
		// 1e10.
		Manager = new TrackingManager(GoogleAnalytics, () => {return PlatformManager.UserId + Random.Range(1000000000f, 10000000000f);});
		// Focus can arrive before Start while Manager is still null; isFocused remembers it, so
		// the open is reported here.
		if (isFocused)
			OnApplicationFocus(true);
    }

	void OnApplicationFocus(bool focus) {
		if (focus && Manager != null)
			Manager.AppOpened();
		isFocused = focus;
	}

	public void TrackJavaScriptError(string err)
	{
		Manager.TrackException("JavaScriptError "+err, true);
	}

	// Update is called once per frame
	public void Update ()
    {
        lastTenCentTracked += Time.deltaTime;
        // Example with a counter of 3: events go out at about 3, 6 and 9 seconds, and nothing goes
        // out at 0. The timer resets on every tick, even when nothing is pending.
        if (lastTenCentTracked > 3.0f)
        {
            int centsCount = PlayerPrefs.HasKey("tencents") ? PlayerPrefs.GetInt("tencents") : 0;
            if (centsCount > 0)
            {
                Manager.TrackTenCentRevenue();
                PlayerPrefs.SetInt("tencents", centsCount -1);
            }
            lastTenCentTracked = 0;
        }
	}
}
