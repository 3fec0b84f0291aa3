/*
 * Keeps the item shop's data-bound view state up to date: one premium tab per shop category, plus
 * booster-upgrade and daily-gem entries, each with button texts, icons and timers. The constructor
 * creates the tabs and entries. A per-frame Update then refreshes premium currency, bonus timers
 * once per second, time-warp money values when income or the game view changes, and lore-pack
 * values when the meta version changes, and finally updates every tab and wrapper. Static name and
 * icon arrays are parallel lists, so the static lookups GetIconForItem and GetLocaForItem match an
 * item name by index; entries use the same lookup for their icons. Inventory-driven values are
 * recomputed only when the premium inventory version changes.
 */
using Lean;
using MIDEVIA;
using Slash.Unity.DataBind.Core.Data;
using System;

/// <summary>
/// Holds bound properties for every tab, wrapper and entry. The constructor must run before Update,
/// since Update dereferences every tab and wrapper property the constructor assigns.
/// </summary>
public class ItemShopContext : Context
{
    /// <summary>
    /// Kept for OpenIAPShop and for each PersistentEntry created later by addPersistentEntry.
    /// </summary>
    private IAPPopupContext iapContext;

    /// <summary>
    /// Event-view state from the previous Update; a change forces the time-warp money texts to be
    /// rebuilt. It starts false, so a first Update on the event view counts as a switch.
    /// </summary>
    private bool isEventTab;

    /// <summary>
    /// Shop entry for a permanent upgrade, such as a booster effect level or daily gems.
    /// updatePersistentEntry rebuilds its product name from BaseName plus the current level.
    /// </summary>
    public class PersistentEntry : GemPurchaseRewardContext
    {
        public PersistentEntry (IAPPopupContext iapContext) : base (iapContext)
        {
        }

        /// <summary>
        /// Product name without the level suffix, e.g. "ClickBonusEffect"; updatePersistentEntry
        /// appends the level to form ProductName.
        /// </summary>
        public string BaseName;
        private readonly Property<double> currentValueProperty = new Property<double>();

        /// <summary>
        /// Current level of the upgrade, written by updatePersistentEntry.
        /// </summary>
        public double CurrentValue {
            get { return this.currentValueProperty.Value; }
            set { this.currentValueProperty.Value = value; }
        }

        private readonly Property<double> percentChangeProperty = new Property<double>();

        /// <summary>
        /// RewardAmount divided by the current level, minus one, as computed in
        /// updatePersistentEntry.
        /// </summary>
        public double PercentChange {
            get { return this.percentChangeProperty.Value; }
            set { this.percentChangeProperty.Value = value; }
        }

        private readonly Property<string> iconProperty = new Property<string>();

        /// <summary>
        /// Sprite path found by GetIconForItem for ProductName; null when neither a list nor a
        /// booster pack matches.
        /// </summary>
        public string Icon {
            get { return this.iconProperty.Value; }
            set { this.iconProperty.Value = value; }
        }

        /// <summary>
        /// Overrides the base reward handling with no action for these entries.
        /// </summary>
        public override void OnRewardValidated ()
        {
        }
    }

    /// <summary>
    /// Pairs a PremiumTabContext with a quick-access text. While the tab is focused it shows the
    /// selected item's info; otherwise it shows a core or event default that ItemShopContext
    /// supplies.
    /// </summary>
    public class PremiumTabContextWrapper : Context
    {
        private readonly Property<PremiumTabContext> tabContextProperty = new Property<PremiumTabContext> ();

        public PremiumTabContext TabContext {
            get { return this.tabContextProperty.Value; }
            set { this.tabContextProperty.Value = value; }
        }

        private readonly Property<string> quickAccessCoreDefaultValueProperty = new Property<string> ();

        /// <summary>
        /// Core-game default, written by updateRemainingBonusTime, by Update from time-warp income,
        /// or from the lore quick-access translation.
        /// </summary>
        public string QuickAccessCoreDefaultValue {
            get { return this.quickAccessCoreDefaultValueProperty.Value; }
            set { this.quickAccessCoreDefaultValueProperty.Value = value; }
        }

        private readonly Property<string> quickAccessDefaultValueProperty = new Property<string> ();

        /// <summary>
        /// Event counterpart of the core default; stays unchanged when no event model exists.
        /// </summary>
        public string QuickAccessEventDefaultValue {
            get { return this.quickAccessDefaultValueProperty.Value; }
            set { this.quickAccessDefaultValueProperty.Value = value; }
        }

        private readonly Property<string> quickAccessValueProperty = new Property<string> ();

        /// <summary>
        /// Text actually shown; recomputed on every call to Update.
        /// </summary>
        public string QuickAccessValue {
            get { return this.quickAccessValueProperty.Value; }
            set { this.quickAccessValueProperty.Value = value; }
        }

        public PremiumTabContextWrapper (PremiumTabContext tabContext)
        {
            TabContext = tabContext;
        }

        /// <summary>
        /// ItemShopContext calls this each frame after refreshing the defaults, so the default
        /// branch shows current values. Ingame.Instance.IsInEventTab picks the event or core
        /// variant.
        /// </summary>
        public void Update (float elapsed)
        {
            // A focused tab with no selected item still falls back to the default text.
            if (TabContext.IsFocused && TabContext.SelectedItem != null) {
                // For TimeWarpTab these two infos hold the core and event money values written by
                // updateMoneyForTimeWarp.
                QuickAccessValue = Ingame.Instance.IsInEventTab ? TabContext.SelectedItem.EventButtonInfo : TabContext.SelectedItem.CoreButtonInfo;
            } else {
                QuickAccessValue = Ingame.Instance.IsInEventTab ? QuickAccessEventDefaultValue : QuickAccessCoreDefaultValue;
            }
        }
    }

    /// <summary>
    /// Scales a lore reward by lifetime lore. The exponent is 1 until log10(alltimeLore + 1) passes
    /// 3.5, then grows by 1/8 per further power of ten. Example: alltimeLore 999,999 gives log10 =
    /// 6 and exponent 1 + 2.5/8 = 1.3125; reward 100 becomes about 421.7, times pointsToLore 1.0,
    /// floored to 421. With alltimeLore 3,000 the exponent stays 1.
    /// </summary>
    public static int CalcLoreForReward (int reward)
    {
        double pointsToLore = MetaManager.Instance.GetPointsToLore ();
        long alltimeLore = MetaManager.Instance.GetAlltimeLore ();
        // Floor runs before the int cast, so fractional lore is always rounded down.
        int trueReward =
            (int)System.Math.Floor (
                System.Math.Pow (
                    reward,
                    System.Math.Max ((System.Math.Log10 (alltimeLore + 1)) - 3.5, 0) / 8.0 + 1.0)
                * pointsToLore);
        return trueReward;
    }

    /// <summary>
    /// Builds all tabs and entries in a fixed order. The order of the setupBoosterTab calls decides
    /// the BoosterUpgrades indices read at the end.
    /// </summary>
    public ItemShopContext (IAPPopupContext iapContext)
    {
        this.iapContext = iapContext;

        // These arrays are static, so emptying them here lasts for the whole process. It also
        // removes their matches from GetIconForItem and GetLocaForItem, and from every later
        // instance.
        if (!Updater.IAPEnabled) {
            TIME_WARPS = NO_PREMIUM;
            CLICK_BOOSTER = NO_PREMIUM;
            OFFLINE_BOOSTER = NO_PREMIUM;
            RESEARCH_BOOSTER = NO_PREMIUM;
            VENDOR_BOOSTER = NO_PREMIUM;
            SPEED_BOOSTER = NO_PREMIUM;
            LORE_PACKS = NO_PREMIUM;
        }

        // plus one daily gems
        PlusOneDailyGems = new PersistentEntry (iapContext);
        PlusOneDailyGems.BaseName = "PlusOneDailyGems";
        // Runs before updateValuesFromInventory has set DailyGemsAmount. That later call
        // recomputes the entry once the inventory version differs from the initial -1.
        updatePersistentEntry (PlusOneDailyGems);

        // plus five daily gems
        PlusFiveDailyGems = new PersistentEntry (iapContext);
        PlusFiveDailyGems.BaseName = "PlusFiveDailyGems";
        updatePersistentEntry (PlusFiveDailyGems);

        // time warp
        TimeWarpTab = new PremiumTabContext (iapContext, "TimeWarp", TIME_WARPS, TIME_WARPS_ICONS, "TimeWarpVideo", "Item_Shop_TimeWarp");
        // This wrapper's core and event defaults come from time-warp income in Update, not from
        // bonus timers.
        TimeWarpTabMoney = new PremiumTabContextWrapper (TimeWarpTab);
        // NOTE: We have to do this dance because of how tab context wrapper works
        TimeWarpTabForTime = setupBoosterTab (iapContext, "TimeWarp", TIME_WARPS, TIME_WARPS_ICONS, false, true);

        // click booster
        ClickBoosterTab = setupBoosterTab (iapContext, "ClickBonus", CLICK_BOOSTER, CLICK_BOOSTER_ICONS);
        // Time-remaining wrappers get their defaults once per second from
        // updateRemainingBonusTime.
        ClickBoosterTabTimeRemaining = new PremiumTabContextWrapper (ClickBoosterTab);

        // offline booster
        OfflineBoosterTab = setupBoosterTab (iapContext, "OfflineBonus", OFFLINE_BOOSTER, OFFLINE_BOOSTER_ICONS);
        OfflineBoosterTabTimeRemaining = new PremiumTabContextWrapper (OfflineBoosterTab);

        // research booster
        ResearchBoosterTab = setupBoosterTab (iapContext, "ResearchBonus", RESEARCH_BOOSTER, RESEARCH_BOOSTER_ICONS);
        ResearchBoosterTabTimeRemaining = new PremiumTabContextWrapper (ResearchBoosterTab);

        // vendor booster
        VendorBoosterTab = setupBoosterTab (iapContext, "VendorBonus", VENDOR_BOOSTER, VENDOR_BOOSTER_ICONS);
        VendorBoosterTabTimeRemaining = new PremiumTabContextWrapper (VendorBoosterTab);

        // speed booster
        SpeedBoosterTab = setupBoosterTab (iapContext, "SpeedBonus", SPEED_BOOSTER, SPEED_BOOSTER_ICONS, false);
        // Speed booster passes false, so it adds no upgrade entry; its premium item list is always
        // empty.
        SpeedBoosterTabTimeRemaining = new PremiumTabContextWrapper (SpeedBoosterTab);

        // lore pack
        LorePackTab = new PremiumTabContext (iapContext, "LorePack", LORE_PACKS, LORE_PACKS_ICONS, null, null);
        // The lore wrapper's core default is set in Update when the meta version changes.
        LorePackTabWrapper = new PremiumTabContextWrapper (LorePackTab);

        // Fills daily gem amounts, upgrade entries and description arguments before the tabs are
        // listed.
        updateValuesFromInventory ();

        // Workshop tab order comes from these Add calls, not from the order of construction.
        WorkshopTabTypes.Add (TimeWarpTab);
        WorkshopTabTypes.Add (ClickBoosterTab);
        WorkshopTabTypes.Add (VendorBoosterTab);
        WorkshopTabTypes.Add (ResearchBoosterTab);
        WorkshopTabTypes.Add (OfflineBoosterTab);
        WorkshopTabTypes.Add (SpeedBoosterTab);
        DynastyTabTypes.Add (LorePackTab);
        // With IAP off no upgrade entries were added, so none is bound.
        if (!Updater.IAPEnabled) return;
        // Indices follow the setupBoosterTab calls that add entries: ClickBonus 0, OfflineBonus 1,
        // ResearchBonus 2, VendorBonus 3. TimeWarp and SpeedBonus add none.
        ClickBoosterUpgrade = BoosterUpgrades [0];
        OfflineBoosterUpgrade = BoosterUpgrades [1];
        ResearchBoosterUpgrade = BoosterUpgrades [2];
        VendorBoosterUpgrade = BoosterUpgrades [3];
    }

    /// <summary>
    /// Shared empty list that replaces the purchasable lists when IAP is disabled.
    /// </summary>
    private static readonly string[] NO_PREMIUM = new string[0];
    /// <summary>
    /// Each name list is parallel to its icon list: index i of the names maps to index i of the
    /// icons.
    /// </summary>
    private static string[] TIME_WARPS = new [] {
        "TimeWarp1", "TimeWarp6", "TimeWarp24", "TimeWarp168" };
    private static string[] CLICK_BOOSTER = new [] {
        "ClickBonus15", "ClickBonus60", "ClickBonus360" };
    private static string[] OFFLINE_BOOSTER = new [] {
        "OfflineBonus6", "OfflineBonus24", "OfflineBonus144" };
    private static string[] RESEARCH_BOOSTER = new [] {
        "ResearchBonus1", "ResearchBonus4", "ResearchBonus24" };
    private static string[] VENDOR_BOOSTER = new [] {
        "VendorBonus1", "VendorBonus4", "VendorBonus24" };
    private static string[] SPEED_BOOSTER = NO_PREMIUM;
    private static string[] LORE_PACKS = new [] {
        "LorePackSmall", "LorePackMedium", "LorePackLarge", "LorePackMega" };

    /// <summary>
    /// Daily-gem and upgrade names end in a level number so that BaseName + level from
    /// updatePersistentEntry matches them, e.g. "ClickBonusEffect" at level 3 gives
    /// "ClickBonusEffect3".
    /// </summary>
    private static string[] DAILY_GEMS = new [] {
        "PlusOneDailyGems4", "PlusOneDailyGems9" };
    private static string[] RESEARCH_BOOSTER_UPGRADE = new [] {
        "ResearchBonusEffect4", "ResearchBonusEffect6", "ResearchBonusEffect10" };
    private static string[] OFFLINE_BOOSTER_UPGRADE = new [] {
        "OfflineBonusEffect2", "OfflineBonusEffect3", "OfflineBonusEffect5" };
    private static string[] CLICK_BOOSTER_UPGRADE = new [] {
        "ClickBonusEffect2", "ClickBonusEffect3", "ClickBonusEffect5" };
    private static string[] VENDOR_BOOSTER_UPGRADE = new [] {
        "VendorBonusEffect2", "VendorBonusEffect3", "VendorBonusEffect5" };

    private static string[] GENERIC_BOOSTER = new [] { "SmallBoost", "MediumBoost", "LargeBoost" };

    /// <summary>
    /// Holds one more entry than TIME_WARPS. getIconForList never reaches that last index, because
    /// it stops at the name list's length.
    /// </summary>
    private static string[] TIME_WARPS_ICONS = new [] {
        "Sprites/TimeWarp_S", "Sprites/TimeWarp_M", "Sprites/TimeWarp_L", "Sprites/TimeWarp_XL", "Sprites/TimeWarp_Video" };
    private static string[] CLICK_BOOSTER_ICONS = new [] {
        "Sprites/ClickBoost_S", "Sprites/ClickBoost_M", "Sprites/ClickBoost_L", "Sprites/ClickBoost_Video" };
    private static string[] OFFLINE_BOOSTER_ICONS = new [] {
        "Sprites/OfflineBoost_S", "Sprites/OfflineBoost_M", "Sprites/OfflineBoost_L", "Sprites/OfflineBoost_Video" };
    private static string[] RESEARCH_BOOSTER_ICONS = new [] {
        "Sprites/ResearchBoost_S", "Sprites/ResearchBoost_M", "Sprites/ResearchBoost_L", "Sprites/ResearchBoost_Video" };
    private static string[] VENDOR_BOOSTER_ICONS = new [] {
        "Sprites/MerchantBoost_S", "Sprites/MerchantBoost_M", "Sprites/MerchantBoost_L", "Sprites/MerchantBoost_Video" };
    private static string[] SPEED_BOOSTER_ICONS = new [] {
        "Sprites/SpeedBoost_Video" };
    private static string[] LORE_PACKS_ICONS = new [] {
        "Sprites/LorePacks_S", "Sprites/LorePacks_M", "Sprites/LorePacks_L", "Sprites/LorePacks_XL" };

    private static string[] DAILY_GEMS_ICONS = new [] { "Sprites/5DailyGems", "Sprites/10DailyGems" };
    private static string[] RESEARCH_BOOSTER_UPGRADE_ICONS = new [] {
        "Sprites/ResearchBoost_S_6", "Sprites/ResearchBoost_S_10", "Sprites/ResearchBoost_S_20" };
    private static string[] OFFLINE_BOOSTER_UPGRADE_ICONS = new [] {
        "Sprites/OfflineBoost_S_3", "Sprites/OfflineBoost_S_5", "Sprites/OfflineBoost_S_10" };
    private static string[] CLICK_BOOSTER_UPGRADE_ICONS = new [] {
        "Sprites/ClickBoost_S_3", "Sprites/ClickBoost_S_5", "Sprites/ClickBoost_S_10" };
    private static string[] VENDOR_BOOSTER_UPGRADE_ICONS = new [] {
        "Sprites/MerchantBoost_S_3", "Sprites/MerchantBoost_S_5", "Sprites/MerchantBoost_S_10" };

    private static string[] GENERIC_BOOSTER_ICONS = new [] {
        "Sprites/SmallBoostsReward", "Sprites/MediumBoostsReward", "Sprites/LargeBoostsReward" };

    /// <summary>
    /// Linear, case-sensitive search that returns the icon at the first matching index, or null
    /// when the name is absent or the list is empty. GetLocaForItem uses it only as a membership
    /// test.
    /// </summary>
    private static string getIconForList (string itemName, string[] itemNames, string[] icons)
    {
        for (int i = 0; i < itemNames.Length; i++) {
            if (itemNames [i].Equals (itemName)) {
                return icons [i];
            }
        }
        return null;
    }

    /// <summary>
    /// Lists are tried in the order shown and the first hit wins. Only when none match does it fall
    /// back to booster-pack token icons.
    /// </summary>
    public static string GetIconForItem (string item)
    {
        string result =
            getIconForList (item, TIME_WARPS, TIME_WARPS_ICONS) ??
            getIconForList (item, CLICK_BOOSTER, CLICK_BOOSTER_ICONS) ??
            getIconForList (item, OFFLINE_BOOSTER, OFFLINE_BOOSTER_ICONS) ??
            getIconForList (item, RESEARCH_BOOSTER, RESEARCH_BOOSTER_ICONS) ??
            getIconForList (item, VENDOR_BOOSTER, VENDOR_BOOSTER_ICONS) ??
            getIconForList (item, LORE_PACKS, LORE_PACKS_ICONS) ??
            getIconForList (item, DAILY_GEMS, DAILY_GEMS_ICONS) ??
            getIconForList (item, RESEARCH_BOOSTER_UPGRADE, RESEARCH_BOOSTER_UPGRADE_ICONS) ??
            getIconForList (item, OFFLINE_BOOSTER_UPGRADE, OFFLINE_BOOSTER_UPGRADE_ICONS) ??
            getIconForList (item, CLICK_BOOSTER_UPGRADE, CLICK_BOOSTER_UPGRADE_ICONS) ??
            getIconForList (item, VENDOR_BOOSTER_UPGRADE, VENDOR_BOOSTER_UPGRADE_ICONS) ??
            // Event specific
            getIconForList (item, GENERIC_BOOSTER, GENERIC_BOOSTER_ICONS) ??
            null;

        // Unlisted names, including all purchasable ones when IAP is off, are resolved through the
        // booster pack registered for the item.
        if (result == null) {
            var boosterTemplate = PremiumManager.GetBoosterPackForItem (item);
            if (boosterTemplate != null) {
                return BoosterPackContext.GetTokenIconPath (boosterTemplate);
            } else {
                // When no pack exists for "ActiveEventToken", the first of the two named token
                // packs that exists supplies the icon.
                if (item.Equals ("ActiveEventToken")) {
                    boosterTemplate =
                        PremiumManager.GetBoosterPackForItem ("TokenRenaissance") ??
                        PremiumManager.GetBoosterPackForItem ("TokenTools");
                    if (boosterTemplate != null) {
                        return BoosterPackContext.GetTokenIconPath (boosterTemplate);
                    }
                }
            }
        }

        // Null when neither a list nor a booster pack matches.
        return result;
    }

    /// <summary>
    /// Builds a display name. Boosters and time warps get the translated item plus a category word;
    /// upgrades and daily gems fill a format string with the product reward; anything else,
    /// including lore packs and generic boosts, is translated as is.
    /// </summary>
    public static string GetLocaForItem (string item)
    {
        if (getIconForList (item, TIME_WARPS, TIME_WARPS_ICONS) != null) {
            return LeanLocalization.GetTranslationText (item) + " " + LeanLocalization.GetTranslationText ("TimeWarp");
        }

        if (getIconForList (item, CLICK_BOOSTER, CLICK_BOOSTER_ICONS) != null) {
            return LeanLocalization.GetTranslationText (item) + " " + LeanLocalization.GetTranslationText ("ClickBonusBonus");
        }

        if (getIconForList (item, OFFLINE_BOOSTER, OFFLINE_BOOSTER_ICONS) != null) {
            return LeanLocalization.GetTranslationText (item) + " " + LeanLocalization.GetTranslationText ("OfflineBonusBonus");
        }

        if (getIconForList (item, RESEARCH_BOOSTER, RESEARCH_BOOSTER_ICONS) != null) {
            return LeanLocalization.GetTranslationText (item) + " " + LeanLocalization.GetTranslationText ("ResearchBonusBonus");
        }

        if (getIconForList (item, VENDOR_BOOSTER, VENDOR_BOOSTER_ICONS) != null) {
            return LeanLocalization.GetTranslationText (item) + " " + LeanLocalization.GetTranslationText ("VendorBonusBonus");
        }

        // Format argument 0 is the translated booster category and argument 1 the product reward,
        // e.g. ClickBonusEffect3 fills in the ClickBonusBonus text and its reward amount.
        if (getIconForList (item, CLICK_BOOSTER_UPGRADE, CLICK_BOOSTER_UPGRADE_ICONS) != null) {
            return string.Format (
                LeanLocalization.GetTranslationText ("BoostEffectUpgradeFormat"),
                LeanLocalization.GetTranslationText ("ClickBonusBonus"),
                PremiumManager.GetProductReward (item));
        }

        if (getIconForList (item, OFFLINE_BOOSTER_UPGRADE, OFFLINE_BOOSTER_UPGRADE_ICONS) != null) {
            return string.Format (
                LeanLocalization.GetTranslationText ("BoostEffectUpgradeFormat"),
                LeanLocalization.GetTranslationText ("OfflineBonusBonus"),
                PremiumManager.GetProductReward (item));
        }

        if (getIconForList (item, RESEARCH_BOOSTER_UPGRADE, RESEARCH_BOOSTER_UPGRADE_ICONS) != null) {
            return string.Format (
                LeanLocalization.GetTranslationText ("BoostEffectUpgradeFormat"),
                LeanLocalization.GetTranslationText ("ResearchBonusBonus"),
                PremiumManager.GetProductReward (item));
        }

        if (getIconForList (item, VENDOR_BOOSTER_UPGRADE, VENDOR_BOOSTER_UPGRADE_ICONS) != null) {
            return string.Format (
                LeanLocalization.GetTranslationText ("BoostEffectUpgradeFormat"),
                LeanLocalization.GetTranslationText ("VendorBonusBonus"),
                PremiumManager.GetProductReward (item));
        }

        // The daily-gem format takes the reward as its only argument.
        if (getIconForList (item, DAILY_GEMS, DAILY_GEMS_ICONS) != null) {
            return string.Format (
                LeanLocalization.GetTranslationText ("DailyGemUpgradeFormat"),
                PremiumManager.GetProductReward (item));
        }

        // Also reached for every purchasable name when IAP is off, since their lists are then
        // empty.
        return LeanLocalization.GetTranslationText (item);
    }

    private readonly Property<double> premiumCurrencyProperty = new Property<double> ();

    public double PremiumCurrency {
        get { return this.premiumCurrencyProperty.Value; }
        set { this.premiumCurrencyProperty.Value = value; }
    }

    /// <summary>
    /// Formatted countdown, refreshed only on the once-per-second timer tick.
    /// </summary>
    private readonly Property<string> timeToNextFreeGemsProperty = new Property<string> ();

    public string TimeToNextFreeGems {
        get { return this.timeToNextFreeGemsProperty.Value; }
        set { this.timeToNextFreeGemsProperty.Value = value; }
    }

    /// <summary>
    /// Last seen PremiumManager.InventoryVersion. The value -1 makes the first
    /// updateValuesFromInventory call refresh, unless the version itself is -1.
    /// </summary>
    private int currentInventoryVersion = -1;

    private readonly Property<int> dailyGemsAmountProperty = new Property<int> ();

    public int DailyGemsAmount {
        get { return this.dailyGemsAmountProperty.Value; }
        set { this.dailyGemsAmountProperty.Value = value; }
    }

    private readonly Property<int> bonusGemsAmountProperty = new Property<int> ();

    public int BonusGemsAmount {
        get { return this.bonusGemsAmountProperty.Value; }
        set { this.bonusGemsAmountProperty.Value = value; }
    }

    /// <summary>
    /// Filled only by addPersistentEntry, in setupBoosterTab call order; stays empty when IAP is
    /// disabled.
    /// </summary>
    private readonly Property<Collection<PersistentEntry>> boosterUpgradesProperty = new Property<Collection<PersistentEntry>> (new Collection<PersistentEntry> ());

    public Collection<PersistentEntry> BoosterUpgrades {
        get { return this.boosterUpgradesProperty.Value; }
        set { this.boosterUpgradesProperty.Value = value; }
    }

    private readonly Property<PersistentEntry> plusOneDailyGemsProperty = new Property<PersistentEntry> ();

    public PersistentEntry PlusOneDailyGems {
        get { return this.plusOneDailyGemsProperty.Value; }
        set { this.plusOneDailyGemsProperty.Value = value; }
    }

    private readonly Property<PersistentEntry> plusFiveDailyGemsProperty = new Property<PersistentEntry> ();

    public PersistentEntry PlusFiveDailyGems {
        get { return this.plusFiveDailyGemsProperty.Value; }
        set { this.plusFiveDailyGemsProperty.Value = value; }
    }

    private readonly Property<PremiumTabContext> timeWarpTabProperty = new Property<PremiumTabContext> ();

    public PremiumTabContext TimeWarpTab {
        get { return this.timeWarpTabProperty.Value; }
        set { this.timeWarpTabProperty.Value = value; }
    }

    private readonly Property<PremiumTabContext> timeWarpTabForTimeProperty = new Property<PremiumTabContext> ();

    /// <summary>
    /// Holds the same time-warp items as TimeWarpTab, but its button texts keep the time strings
    /// from setupBoosterTab, because Update rewrites money values only on TimeWarpTab.
    /// </summary>
    public PremiumTabContext TimeWarpTabForTime {
        get { return this.timeWarpTabForTimeProperty.Value; }
        set { this.timeWarpTabForTimeProperty.Value = value; }
    }

    private readonly Property<PremiumTabContext> lorePackTabProperty = new Property<PremiumTabContext> ();

    public PremiumTabContext LorePackTab {
        get { return this.lorePackTabProperty.Value; }
        set { this.lorePackTabProperty.Value = value; }
    }

    private readonly Property<PremiumTabContext> clickBoosterTabProperty = new Property<PremiumTabContext> ();

    public PremiumTabContext ClickBoosterTab {
        get { return this.clickBoosterTabProperty.Value; }
        set { this.clickBoosterTabProperty.Value = value; }
    }

    private readonly Property<PremiumTabContext> offlineBoosterTabProperty = new Property<PremiumTabContext> ();

    public PremiumTabContext OfflineBoosterTab {
        get { return this.offlineBoosterTabProperty.Value; }
        set { this.offlineBoosterTabProperty.Value = value; }
    }

    private readonly Property<PremiumTabContext> researchBoosterTabProperty = new Property<PremiumTabContext> ();

    public PremiumTabContext ResearchBoosterTab {
        get { return this.researchBoosterTabProperty.Value; }
        set { this.researchBoosterTabProperty.Value = value; }
    }

    private readonly Property<PremiumTabContext> vendorBoosterTabProperty = new Property<PremiumTabContext> ();

    public PremiumTabContext VendorBoosterTab {
        get { return this.vendorBoosterTabProperty.Value; }
        set { this.vendorBoosterTabProperty.Value = value; }
    }

    private readonly Property<PremiumTabContext> speedBoosterTabProperty = new Property<PremiumTabContext> ();

    public PremiumTabContext SpeedBoosterTab {
        get { return this.speedBoosterTabProperty.Value; }
        set { this.speedBoosterTabProperty.Value = value; }
    }

    private readonly Property<PremiumTabContextWrapper> timeWarpTabMoneyProperty = new Property<PremiumTabContextWrapper> ();

    public PremiumTabContextWrapper TimeWarpTabMoney {
        get { return this.timeWarpTabMoneyProperty.Value; }
        set { this.timeWarpTabMoneyProperty.Value = value; }
    }

    private readonly Property<PremiumTabContextWrapper> lorePackTabWrapperProperty = new Property<PremiumTabContextWrapper> ();

    public PremiumTabContextWrapper LorePackTabWrapper {
        get { return this.lorePackTabWrapperProperty.Value; }
        set { this.lorePackTabWrapperProperty.Value = value; }
    }

    private readonly Property<PremiumTabContextWrapper> clickBoosterTabTimeRemainingProperty = new Property<PremiumTabContextWrapper> ();

    public PremiumTabContextWrapper ClickBoosterTabTimeRemaining {
        get { return this.clickBoosterTabTimeRemainingProperty.Value; }
        set { this.clickBoosterTabTimeRemainingProperty.Value = value; }
    }

    private readonly Property<PremiumTabContextWrapper> offlineBoosterTabTimeRemainingProperty = new Property<PremiumTabContextWrapper> ();

    public PremiumTabContextWrapper OfflineBoosterTabTimeRemaining {
        get { return this.offlineBoosterTabTimeRemainingProperty.Value; }
        set { this.offlineBoosterTabTimeRemainingProperty.Value = value; }
    }

    private readonly Property<PremiumTabContextWrapper> researchBoosterTabTimeRemainingProperty = new Property<PremiumTabContextWrapper> ();

    public PremiumTabContextWrapper ResearchBoosterTabTimeRemaining {
        get { return this.researchBoosterTabTimeRemainingProperty.Value; }
        set { this.researchBoosterTabTimeRemainingProperty.Value = value; }
    }

    private readonly Property<PremiumTabContextWrapper> vendorBoosterTabTimeRemainingProperty = new Property<PremiumTabContextWrapper> ();

    public PremiumTabContextWrapper VendorBoosterTabTimeRemaining {
        get { return this.vendorBoosterTabTimeRemainingProperty.Value; }
        set { this.vendorBoosterTabTimeRemainingProperty.Value = value; }
    }

    private readonly Property<PremiumTabContextWrapper> speedBoosterTabTimeRemainingProperty = new Property<PremiumTabContextWrapper> ();

    public PremiumTabContextWrapper SpeedBoosterTabTimeRemaining {
        get { return this.speedBoosterTabTimeRemainingProperty.Value; }
        set { this.speedBoosterTabTimeRemainingProperty.Value = value; }
    }

    /// <summary>
    /// Listed in the order added at the end of the constructor.
    /// </summary>
    private readonly Property<Collection<PremiumTabContext>> workshopTabTypesProperty = new Property<Collection<PremiumTabContext>> (new Collection<PremiumTabContext> ());

    public Collection<PremiumTabContext> WorkshopTabTypes {
        get { return this.workshopTabTypesProperty.Value; }
        set { this.workshopTabTypesProperty.Value = value; }
    }

    private readonly Property<Collection<PremiumTabContext>> dynastyTabTypesProperty = new Property<Collection<PremiumTabContext>> (new Collection<PremiumTabContext> ());

    public Collection<PremiumTabContext> DynastyTabTypes {
        get { return this.dynastyTabTypesProperty.Value; }
        set { this.dynastyTabTypesProperty.Value = value; }
    }

    /// <summary>
    /// Last time-warp income per minute seen. The value -1 makes the first Update rebuild the money
    /// texts, unless the income is exactly -1.
    /// </summary>
    private double coreMoneyPerMinute = -1;

    private double eventMoneyPerMinute = -1;

    private readonly Property<float> workshopTabScrollPosProperty = new Property<float> ();

    public float WorkshopTabScrollPos {
        get { return this.workshopTabScrollPosProperty.Value; }
        set { this.workshopTabScrollPosProperty.Value = value; }
    }

    private readonly Property<bool> supportsOfferWallProperty = new Property<bool> (false);

    public bool SupportsOfferWall {
        get { return this.supportsOfferWallProperty.Value; }
        set { this.supportsOfferWallProperty.Value = value; }
    }

    /// <summary>
    /// Last MetaVersion used for lore values; -1 forces a first computation unless the version
    /// itself is -1.
    /// </summary>
    private int currentMetaVersion = -1;

    private readonly Property<PersistentEntry> clickBoosterUpgradeProperty = new Property<PersistentEntry> ();

    /// <summary>
    /// These four properties alias BoosterUpgrades entries. They are set only when IAP is enabled
    /// and otherwise stay null.
    /// </summary>
    public PersistentEntry ClickBoosterUpgrade {
        get { return this.clickBoosterUpgradeProperty.Value; }
        set { this.clickBoosterUpgradeProperty.Value = value; }
    }

    private readonly Property<PersistentEntry> offlineBoosterUpgradeProperty = new Property<PersistentEntry> ();

    public PersistentEntry OfflineBoosterUpgrade {
        get { return this.offlineBoosterUpgradeProperty.Value; }
        set { this.offlineBoosterUpgradeProperty.Value = value; }
    }

    private readonly Property<PersistentEntry> vendorBoosterUpgradeProperty = new Property<PersistentEntry> ();

    public PersistentEntry VendorBoosterUpgrade {
        get { return this.vendorBoosterUpgradeProperty.Value; }
        set { this.vendorBoosterUpgradeProperty.Value = value; }
    }

    private readonly Property<PersistentEntry> researchBoosterUpgradeProperty = new Property<PersistentEntry> ();

    public PersistentEntry ResearchBoosterUpgrade {
        get { return this.researchBoosterUpgradeProperty.Value; }
        set { this.researchBoosterUpgradeProperty.Value = value; }
    }

    /// <summary>
    /// Creates a booster tab and fills each item's button info with its reward as a time span. The
    /// upgrade entry named tab + "Effect" is added only when both createPersistandItem and IAP are
    /// on.
    /// </summary>
    private PremiumTabContext setupBoosterTab (IAPPopupContext iapContext, string tab, string[] premiumItems, string[] icons, bool createPersistandItem = true, bool timeWarp = false)
    {
        if (createPersistandItem && Updater.IAPEnabled) {
            addPersistentEntry (tab + "Effect");
        }

        // calculate quick acces info text
        string sourceText;
        // The prefix of the tab name picks the source tag passed to the tab; TimeWarp matches none
        // and gets "Item_Store".
        if (tab.StartsWith ("Speed")) {
            sourceText = "Speed_Popup";
        } else if (tab.StartsWith ("Click")) {
            sourceText = "Production_Panel";
        } else if (tab.StartsWith ("Offline")) {
            sourceText = "Offline_Panel";
        } else if (tab.StartsWith ("Research")) {
            sourceText = "Research_Panel";
        } else if (tab.StartsWith ("Vendor")) {
            sourceText = "Market_Panel";
        } else {
            sourceText = "Item_Store";
        }
        var result = new PremiumTabContext (iapContext, tab, premiumItems, icons, tab + "Video", sourceText);

        foreach (PremiumTabContext.PremiumItemEntry i in result.PremiumItems) {
            // The reward is multiplied by 60 before formatting, e.g. a reward of 15 gives 900.
            // Time warps show '-' and other boosters '+'; a non-positive result shows the
            // InactiveBonus text.
            var buttonInfo = remainingBonusTimeAsString (PremiumManager.GetProductReward (i.ItemName) * 60, timeWarp ? '-' : '+');
            // Core and event get the same text here; for TimeWarpTab, Update later replaces both
            // with money values.
            i.CoreButtonInfo = buttonInfo;
            i.EventButtonInfo = buttonInfo;
            i.ShopInfoLabel = i.ItemTitle;
        }

        // The video item gets the same time formatting as the paid items.
        var videoButtonInfo = remainingBonusTimeAsString (PremiumManager.GetProductReward (result.VideoItem.ItemName) * 60, timeWarp ? '-' : '+');
        result.VideoItem.CoreButtonInfo = videoButtonInfo;
        result.VideoItem.EventButtonInfo = videoButtonInfo;
        result.VideoItem.ShopInfoLabel = result.VideoItem.ItemTitle;

        return result;
    }

    /// <summary>
    /// Every entry added here is refreshed by updateValuesFromInventory on each inventory version
    /// change.
    /// </summary>
    private PersistentEntry addPersistentEntry (string name)
    {
        var persistentItem = new PersistentEntry (iapContext);
        persistentItem.BaseName = name;
        BoosterUpgrades.Add (persistentItem);
        return persistentItem;
    }

    /// <summary>
    /// Recomputes an entry from its level. Daily gem entries use DailyGemsAmount when gem upgrades
    /// are offered and 10 otherwise; other entries ask PremiumManager for the level of BaseName.
    /// </summary>
    private void updatePersistentEntry (PersistentEntry entry)
    {
        int bonusLevel =
            entry == PlusOneDailyGems || entry == PlusFiveDailyGems ?
                PremiumManager.OfferGemUpgrades ? DailyGemsAmount : 10 :
                PremiumManager.GetBonusLevel (entry.BaseName);
        entry.CurrentValue = bonusLevel;
        // Example: BaseName "OfflineBonusEffect" at level 2 gives "OfflineBonusEffect2", which
        // sits at index 0 of OFFLINE_BOOSTER_UPGRADE and so yields the icon
        // "Sprites/OfflineBoost_S_3".
        entry.ProductName = entry.BaseName + bonusLevel;
        entry.PercentChange = entry.RewardAmount / bonusLevel - 1;
        entry.Icon = GetIconForItem (entry.ProductName);
    }

    private float remainingBonusTime (BonusManager model, string bonusName)
    {
        return model.GetRemainingBonusTime (bonusName);
    }

    /// <summary>
    /// A positive time is wrapped in a green color tag with the sign in front of the formatted
    /// time; zero or negative shows the InactiveBonus translation.
    /// </summary>
    private string remainingBonusTimeAsString (float remainingTime, char sign)
    {
        if (remainingTime > 0) {
            return "<color=green>" + sign + LocaHelper.AsTimeString (remainingTime) + "</color>";
        }
        return LeanLocalization.GetTranslationText ("InactiveBonus");
    }

    /// <summary>
    /// Sets both defaults from the bonus named by the tab's ShortTitle, with a space as the sign.
    /// The event default keeps its old value when no event model exists.
    /// </summary>
    private void updateRemainingBonusTime (PremiumTabContextWrapper tabContextWrapper)
    {
        float remainingTimeCore = remainingBonusTime (Ingame.Instance.CoreModel.BonusManager, tabContextWrapper.TabContext.ShortTitle);
        tabContextWrapper.QuickAccessCoreDefaultValue = remainingBonusTimeAsString (remainingTimeCore, ' ');

        if (Ingame.Instance.EventModel != null) {
            float remainingTimeEvent = remainingBonusTime (Ingame.Instance.EventModel.BonusManager, tabContextWrapper.TabContext.ShortTitle);
            tabContextWrapper.QuickAccessEventDefaultValue = remainingBonusTimeAsString (remainingTimeEvent, ' ');
        }
    }

    /// <summary>
    /// Money from a time warp is income per minute times the item's reward; e.g. 1,000 per minute
    /// and reward 60 give "+" followed by 60,000 in exponential form. Zero or negative income
    /// leaves the button info null.
    /// </summary>
    private void updateMoneyForTimeWarp (PremiumTabContext.BaseItemEntry item, bool core)
    {
        if (core) {
            double result = coreMoneyPerMinute * PremiumManager.GetProductReward (item.ItemName);
            item.CoreButtonInfo = result > 0 ? "+" + LocaHelper.AsExponentialString (result) : null;
        } else {
            double result = eventMoneyPerMinute * PremiumManager.GetProductReward (item.ItemName);
            item.EventButtonInfo = result > 0 ? "+" + LocaHelper.AsExponentialString (result) : null;
        }
        // The label uses whichever of the two infos matches the active game tab, so the core call
        // and the event call leave the same label.
        item.ShopInfoLabel =
            item.ItemTitle +
            "\n<color=#76b600>" +
            (Ingame.Instance.ActiveGameTab.Equals ("CoreGame") ? item.CoreButtonInfo : item.EventButtonInfo) +
            "</color>";
    }

    /// <summary>
    /// Starts at 1 so the first Update already counts as a timer tick.
    /// </summary>
    private float lastTimerUpdates = 1;

    /// <summary>
    /// Per-frame refresh. It relies on the constructor having created every tab and wrapper, and on
    /// Ingame.Instance having a core view context.
    /// </summary>
    public void Update (float elapsed)
    {
        lastTimerUpdates += elapsed;
        // A timer tick happens once at least one second has built up. The counter then resets to
        // 0, so any time beyond that second is dropped.
        bool doUpdateTimers = lastTimerUpdates >= 1;
        if (doUpdateTimers) {
            lastTimerUpdates = 0;
        }
        var isEventTab = Ingame.Instance.GameViewContext == Ingame.Instance.EventGameViewContext;
        // True on the first frame after a switch between the core and event views.
        var changedTab = !(isEventTab == this.isEventTab);
        this.isEventTab = isEventTab;

        // Read every frame; PremiumCurrency is assigned only when the value differs.
        var premiumCurrency = PremiumManager.CurrentPremiumCurrency;
        if (PremiumCurrency != premiumCurrency) {
            PremiumCurrency = premiumCurrency;
        }

        if (doUpdateTimers) {
            TimeToNextFreeGems = LocaHelper.AsTimeString (PremiumManager.TimeToNextFreePremiumCurrency);
        }

        var coreIncome = Ingame.Instance.CoreGameViewContext.VisibleMoney.TimeWarpIncomePerMinute;
        // Rebuilt only when income changes or the view switches, not every frame.
        if (coreMoneyPerMinute != coreIncome || changedTab) {
            coreMoneyPerMinute = coreIncome;
            TimeWarpTabMoney.QuickAccessCoreDefaultValue = "+" + LocaHelper.AsExponentialString (coreMoneyPerMinute * PremiumManager.GetProductReward ("TimeWarpVideo"));
            updateMoneyForTimeWarp (TimeWarpTab.VideoItem, true);
            foreach (PremiumTabContext.PremiumItemEntry i in TimeWarpTab.PremiumItems) {
                updateMoneyForTimeWarp (i, true);
            }
        }
        // With no event view, event income counts as 0, so the event time-warp infos become null.
        var eventIncome = Ingame.Instance.EventGameViewContext != null ? Ingame.Instance.EventGameViewContext.VisibleMoney.TimeWarpIncomePerMinute : 0d;
        if (eventMoneyPerMinute != eventIncome || changedTab) {
            eventMoneyPerMinute = eventIncome;
            TimeWarpTabMoney.QuickAccessEventDefaultValue = "+" + LocaHelper.AsExponentialString (eventMoneyPerMinute * PremiumManager.GetProductReward ("TimeWarpVideo"));
            updateMoneyForTimeWarp (TimeWarpTab.VideoItem, false);
            foreach (PremiumTabContext.PremiumItemEntry i in TimeWarpTab.PremiumItems) {
                updateMoneyForTimeWarp (i, false);
            }
        }

        // new scope for lore products
        var metaVersion = MetaManager.Instance.MetaVersion;
        // Lore rewards depend on MetaManager values, so they are recomputed only when MetaVersion
        // changes.
        if (currentMetaVersion != metaVersion) {
            currentMetaVersion = metaVersion;
            // Only the core default is set here; the lore wrapper gets no event default.
            LorePackTabWrapper.QuickAccessCoreDefaultValue = LeanLocalization.GetTranslationText ("LoreQuickAccessDefault");

            foreach (PremiumTabContext.PremiumItemEntry i in LorePackTab.PremiumItems) {
                // Example: a product reward of 100 with alltimeLore at most 3,161 and pointsToLore
                // 2 gives 200.
                var newValue = CalcLoreForReward (PremiumManager.GetProductReward (i.ItemName));
                i.CoreButtonInfo = string.Format (
                    LeanLocalization.GetTranslationText ("LoreItemRewardFormat"),
                    LocaHelper.AsExponentialString (newValue, false));
                // The shop label shows the same formatted lore text as the button.
                i.ShopInfoLabel = i.CoreButtonInfo;
            }
        }

        // Time warp and lore tabs always pass false as the second argument; booster tabs pass the
        // timer tick.
        TimeWarpTab.Update (elapsed, false);
        TimeWarpTabForTime.Update (elapsed, false);
        ClickBoosterTab.Update (elapsed, doUpdateTimers);
        OfflineBoosterTab.Update (elapsed, doUpdateTimers);
        ResearchBoosterTab.Update (elapsed, doUpdateTimers);
        VendorBoosterTab.Update (elapsed, doUpdateTimers);
        SpeedBoosterTab.Update (elapsed, doUpdateTimers);
        LorePackTab.Update (elapsed, false);

        // Defaults are refreshed before the wrappers update below, so a tick shows in the same
        // frame.
        if (doUpdateTimers) {
            updateRemainingBonusTime (ClickBoosterTabTimeRemaining);
            updateRemainingBonusTime (OfflineBoosterTabTimeRemaining);
            updateRemainingBonusTime (ResearchBoosterTabTimeRemaining);
            updateRemainingBonusTime (VendorBoosterTabTimeRemaining);
            updateRemainingBonusTime (SpeedBoosterTabTimeRemaining);
        }

        // TimeWarpTabForTime has no wrapper; only TimeWarpTab is wrapped, through
        // TimeWarpTabMoney.
        TimeWarpTabMoney.Update (elapsed);
        ClickBoosterTabTimeRemaining.Update (elapsed);
        OfflineBoosterTabTimeRemaining.Update (elapsed);
        ResearchBoosterTabTimeRemaining.Update (elapsed);
        VendorBoosterTabTimeRemaining.Update (elapsed);
        SpeedBoosterTabTimeRemaining.Update (elapsed);
        LorePackTabWrapper.Update (elapsed);

        // Cheap when nothing changed, since it compares inventory versions first.
        updateValuesFromInventory ();
        // Queried each frame; SupportsOfferWall is written only when the answer changes.
        var hasOfferWall = Updater.Instance.PlatformManager.IsOfferWallAvailable ();
        if (SupportsOfferWall != hasOfferWall) {
            SupportsOfferWall = hasOfferWall;
        }
    }

    /// <summary>
    /// True only while the item shop popup is open on the FreeGems tab and neither the promotion
    /// nor the transaction popup is showing.
    /// </summary>
    private bool isFreeGemsTabVisible {
        get { return Ingame.Instance.MetaContext.ItemShopPopup && !Ingame.Instance.MetaContext.PromotionPopup && !Ingame.Instance.MetaContext.TransactionPopup && Ingame.Instance.MetaContext.ActivePremiumTab.Equals ("FreeGems"); }
    }

    /// <summary>
    /// Amounts are set before the entries because updatePersistentEntry reads DailyGemsAmount for
    /// the daily gem entries.
    /// </summary>
    private void updateValuesFromInventory ()
    {
        int inventoryVersion = PremiumManager.InventoryVersion;
        if (this.currentInventoryVersion != inventoryVersion) {
            this.currentInventoryVersion = inventoryVersion;
            DailyGemsAmount = PremiumManager.DailyPremiumCurrency;
            BonusGemsAmount = PremiumManager.DailyBonusPremiumCurrency;
            updatePersistentEntry (PlusOneDailyGems);
            updatePersistentEntry (PlusFiveDailyGems);

            foreach (PersistentEntry e in BoosterUpgrades) {
                updatePersistentEntry (e);
            }

            // Tab descriptions receive the current effect levels, the same levels used to name the
            // upgrade products.
            ClickBoosterTab.DescriptionArgument = PremiumManager.GetBonusLevel ("ClickBonusEffect");
            OfflineBoosterTab.DescriptionArgument = PremiumManager.GetBonusLevel ("OfflineBonusEffect");
            ResearchBoosterTab.DescriptionArgument = PremiumManager.GetBonusLevel ("ResearchBonusEffect");
            VendorBoosterTab.DescriptionArgument = PremiumManager.GetBonusLevel ("VendorBonusEffect");
        }
    }

    /// <summary>
    /// Delegates to the IAP popup context given to the constructor.
    /// </summary>
    public void OpenIAPShop ()
    {
        this.iapContext.OpenIAPShop ();
    }

    /// <summary>
    /// Delegates to the platform manager; Update tracks availability separately in
    /// SupportsOfferWall.
    /// </summary>
    public void OpenOfferWall ()
    {
        Updater.Instance.PlatformManager.OpenOfferWall ();
    }
}
