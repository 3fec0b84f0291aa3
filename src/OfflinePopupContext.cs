/*
 * Fills the welcome-back or time-warp popup from a GameModel's offline results: time away, items
 * produced, items sold by vendors and vendor revenue. It also offers a rewarded video that doubles
 * that bonus. Update is called repeatedly and reformats only when the model's LastOfflineData
 * object or its elapsed seconds change. On every call it also mirrors the earned free gems and
 * whether the friends context has rewards waiting. The nested StartBoostReward supplies the video
 * reward's identifiers and, once the reward is validated, calls ApplyDoubleOfflineBonus. That
 * method applies the bonus in the model and shows the doubled strings that Update prepared.
 */
using Slash.Unity.DataBind.Core.Data;
using MIDEVIA;

public class OfflinePopupContext : Context
{
    /// <summary>
    /// Identifiers come from the model's game type, e.g. "EventGame" gives reward id
    /// "EventGameStartupBonus" and full video id "StartupEventGame".
    /// </summary>
    public class StartBoostReward : Context, IVideoRewardProvider
    {
        private OfflinePopupContext parent;

        public StartBoostReward(OfflinePopupContext parent)
        {
            this.parent = parent;
        }

        public string Placement
        {
            get
            {
                return "Startup";
            }
        }

        public string RewardIdentifier
        {
            get
            {
                return parent.model.GameType + "StartupBonus";
            }
        }

        public string FullVideoIdentifier
        {
            get
            {
                return Placement + parent.model.GameType;
            }
        }
        public void OnRewardValidated()
        {
            parent.ApplyDoubleOfflineBonus();
        }
    }
    /// <summary>
    /// Offline time must be strictly above this many seconds for the doubling offer;
    /// STARTUP_BONUS_EFFECT is the factor used for the doubled preview strings.
    /// </summary>
    public const float STARTUP_MIN_ELAPSED = 60f;
    public const int STARTUP_BONUS_EFFECT = 2;

    internal GameModel model;

    /// <summary>
    /// currentData and currentDataElapsedTime remember what was last formatted, so Update can
    /// detect new offline data.
    /// </summary>
    private GameModel.OfflineData currentData;
    private float currentDataElapsedTime;

    private readonly Property<StartBoostReward> startBoostProperty =
        new Property<StartBoostReward>();

    private readonly Property<string> timeSinceLastSessionProperty =
        new Property<string>();

    private readonly Property<string> doubleTimeProperty =
        new Property<string>();

    private readonly Property<string> producedItemsProperty =
        new Property<string>();

    private readonly Property<string> doubleItemsProperty =
        new Property<string>();

    private readonly Property<string> soldItemsByVendorsProperty =
        new Property<string>();

    private readonly Property<string> doubleSoldProperty =
        new Property<string>();

    private readonly Property<string> vendorRevenueProperty =
        new Property<string>();

    private readonly Property<string> doubleRevenueProperty =
        new Property<string>();

    private readonly Property<string> headerLocaKeyProperty =
        new Property<string>();

    private readonly Property<int> earnedFreeGemsProperty =
        new Property<int>();

    private readonly Property<bool> showDoubleBonusOfferProperty =
        new Property<bool>();

    private readonly Property<bool> showDynastyRewardsAvailableProperty =
        new Property<bool>(false);

    /// <summary>
    /// Starts at -1, so the first Update pushes the gem count to the bound property unless the
    /// count is itself -1.
    /// </summary>
    private int earnedFreeGems = -1;
    /// <summary>
    /// Set by Update, cleared by ApplyDoubleOfflineBonus, so the offer is accepted at most once per
    /// formatted data set.
    /// </summary>
    private bool startupBoostPossible;

    public OfflinePopupContext(GameModel model)
    {
        this.model = model;
        this.StartBoost = new StartBoostReward(this);
    }

    public StartBoostReward StartBoost
    {
        get { return this.startBoostProperty.Value; }

        set { this.startBoostProperty.Value = value; }
    }

    public string TimeSinceLastSession
    {
        get { return this.timeSinceLastSessionProperty.Value; }

        set { this.timeSinceLastSessionProperty.Value = value; }
    }

    public string DoubleTime
    {
        get { return this.doubleTimeProperty.Value; }

        set { this.doubleTimeProperty.Value = value; }
    }

	public string ProducedItems
    {
        get { return this.producedItemsProperty.Value; }

        set { this.producedItemsProperty.Value = value; }
    }

    public string DoubleItems
    {
        get { return this.doubleItemsProperty.Value; }

        set { this.doubleItemsProperty.Value = value; }
    }

    public string SoldItemsByVendors
    {
        get { return this.soldItemsByVendorsProperty.Value; }

        set { this.soldItemsByVendorsProperty.Value = value; }
    }

    public string DoubleSold
    {
        get { return this.doubleSoldProperty.Value; }

        set { this.doubleSoldProperty.Value = value; }
    }

    public string VendorRevenue
    {
        get { return this.vendorRevenueProperty.Value; }

        set { this.vendorRevenueProperty.Value = value; }
    }

    public string DoubleRevenue
    {
        get { return this.doubleRevenueProperty.Value; }

        set { this.doubleRevenueProperty.Value = value; }
    }

    public string HeaderLocaKey
    {
        get { return this.headerLocaKeyProperty.Value; }

        set { this.headerLocaKeyProperty.Value = value; }
    }

    public int EarnedFreeGems
    {
        get { return this.earnedFreeGemsProperty.Value; }

        set { this.earnedFreeGemsProperty.Value = value; }
    }

    public bool ShowDoubleBonusOffer
    {
        get { return this.showDoubleBonusOfferProperty.Value; }

        set { this.showDoubleBonusOfferProperty.Value = value; }
    }

    public bool ShowDynastyRewardsAvailable
    {
        get { return this.showDynastyRewardsAvailableProperty.Value; }

        set { this.showDynastyRewardsAvailableProperty.Value = value; }
    }

    public void Update(float elapsed)
    {
        // Reformats when a different object arrives, or when the same object now reports a
        // different elapsed time.
        if (this.model.LastOfflineData != this.currentData || (this.model.LastOfflineData != null && this.model.LastOfflineData.SecondsSinceLastSession != currentDataElapsedTime))
        {
            this.currentData = this.model.LastOfflineData;

            if (this.currentData != null)
            {
                currentDataElapsedTime = currentData.SecondsSinceLastSession;
                this.TimeSinceLastSession = LocaHelper.AsTimeString(currentData.SecondsSinceLastSession, true, false);
                this.ProducedItems = LocaHelper.AsExponentialString(currentData.ProducedItems, false, false, 2, 1, true, false);
                this.SoldItemsByVendors = LocaHelper.AsExponentialString(currentData.SoldItemsByVendors, false, false, 2, 1, true, false);
                this.VendorRevenue = LocaHelper.AsExponentialString(currentData.VendorRevenue, true, false, 2, 1, true, false);
                this.HeaderLocaKey = currentData.WasTimeWarp ? "TimeWarp" : "WelcomeBack";
                var elapsedIsBigEnough = currentData.SecondsSinceLastSession > STARTUP_MIN_ELAPSED;
                // Example: 61 seconds qualifies, exactly 60 does not, and a time warp never does.
                startupBoostPossible = !currentData.WasTimeWarp && elapsedIsBigEnough;
                this.ShowDoubleBonusOffer = startupBoostPossible;

                if (startupBoostPossible)
                {
                    // Doubled strings are only computed when the offer is shown, e.g. 3600 seconds
                    // previews as the time string for 7200.
                    this.DoubleTime = LocaHelper.AsTimeString(currentData.SecondsSinceLastSession * STARTUP_BONUS_EFFECT, true, false);
                    this.DoubleItems = LocaHelper.AsExponentialString(currentData.ProducedItems * STARTUP_BONUS_EFFECT, false, false, 2, 1, true, false);
                    this.DoubleSold = LocaHelper.AsExponentialString(currentData.SoldItemsByVendors * STARTUP_BONUS_EFFECT, false, false, 2, 1, true, false);
                    this.DoubleRevenue = LocaHelper.AsExponentialString(currentData.VendorRevenue * STARTUP_BONUS_EFFECT, true, false, 2, 1, true, false);
                }
            }
            else
            {
                // Clearing the cached time means later non-null data is compared fresh.
                currentDataElapsedTime = 0;
            }
        }

        var newEarnedFreeGems = PremiumManager.EarnedCurrencySinceLastRefresh;
        if (this.earnedFreeGems != newEarnedFreeGems)
        {
            this.earnedFreeGems = newEarnedFreeGems;
            this.EarnedFreeGems = earnedFreeGems;
        }

        // Needs Ingame.Instance, its MetaContext and FriendsContext to exist whenever Update runs.
        var newShowDynastyRewardsAvailable = Ingame.Instance.MetaContext.FriendsContext.AvailableRewardCount > 0;

        if (newShowDynastyRewardsAvailable != ShowDynastyRewardsAvailable)
        {
            this.ShowDynastyRewardsAvailable = newShowDynastyRewardsAvailable;
        }
    }

    /// <summary>
    /// Shows the doubled strings from the last Update that found the boost possible, so it belongs
    /// after such an Update.
    /// </summary>
    public void ApplyDoubleOfflineBonus()
    {
        this.model.ApplyDoubleOfflineBonus();

        TimeSinceLastSession = DoubleTime;
        ProducedItems = DoubleItems;
        SoldItemsByVendors = DoubleSold;
        VendorRevenue = DoubleRevenue;
        // Hides the offer; it returns only after Update formats new data that qualifies again.
        ShowDoubleBonusOffer = startupBoostPossible = false;
    }

    public void OpenDynasty()
    {
        Ingame.Instance.ActiveGameTab = "Dynasty";
    }
}
