/*
 * Backs the data-bound meta-game screen. It owns the child contexts for shop, options, resets,
 * blueprints, friends and confirmations, exposes popup flags and lore and score values as bindable
 * properties, and routes the button handlers. Each Update passes the tick to the child contexts.
 * While the meta or dynasty tab is showing, it also polls the meta and premium managers' version
 * counters and recomputes lore, blueprint capacity, booster packs and the dynasty score when they
 * change. Most popup setters mirror their value into BlockGameInput, and OnCloseAllPopups closes
 * popups in a fixed priority order. Actions that need the server first pass through
 * HasNoInternetConnection, which also applies the guest and minimum-version checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIDEVIA;
using Lean;
using Slash.Unity.DataBind.Core.Data;
using static Tracking;
using UnityEngine;

public class MetaContext : Context
{
    private readonly Property<bool> showQuitWithBackProperty = new Property<bool>(false);
    private readonly Property<OptionsContext> optionsContextProperty = new Property<OptionsContext>();
    private readonly Property<HardResetContext> hardResetContextProperty = new Property<HardResetContext>();
    private readonly Property<IAPPopupContext> iapPopupContextProperty = new Property<IAPPopupContext>();
    private readonly Property<ConversionPromoContext> conversionPromoContextProperty = new Property<ConversionPromoContext>();
    private readonly Property<RatingContext> ratingContextProperty = new Property<RatingContext>();
    private readonly Property<ItemShopContext> itemShopContextProperty = new Property<ItemShopContext>();
    private readonly Property<MetaResetPopupContext> metaResetPopupContextProperty = new Property<MetaResetPopupContext>();
    private readonly Property<BlueprintsContext> blueprintsContextProperty = new Property<BlueprintsContext>();
    private readonly Property<FriendsContext> friendsContextProperty = new Property<FriendsContext>();
    private readonly Property<SpendConfirmationContext> spendConfirmationContextProperty = new Property<SpendConfirmationContext>();
    /// <summary>
    /// Written by most popup setters and by SelectedBoosterPack, so it holds whatever the last of
    /// them wrote; OnCloseAllPopups recomputes it where a popup is stacked over another.
    /// </summary>
    private readonly Property<bool> blockGameInputProperty = new Property<bool>(false);
    private readonly Property<bool> itemShopPopupProperty = new Property<bool>(false);
    private readonly Property<bool> optionsPopupProperty = new Property<bool>(false);
    private readonly Property<bool> hardResetPopupProperty = new Property<bool>(false);
    private readonly Property<bool> savePopupProperty = new Property<bool>(false);
    private readonly Property<bool> promotionPopupProperty = new Property<bool>(false);
    private readonly Property<bool> metaResetPopupProperty = new Property<bool>(false);
    private readonly Property<bool> crossPromoPopupProperty = new Property<bool>(false);
    private readonly Property<bool> mergeBlueprintPopupProperty = new Property<bool>(false);
    private readonly Property<bool> privacyPopupProperty = new Property<bool>(false);
    private readonly Property<string> privacyTextProperty = new Property<string>();
    private readonly Property<BoosterPackContext> selectedBoosterPackProperty = new Property<BoosterPackContext>();
    private readonly Property<bool> transactionInProgressProperty = new Property<bool>(false);
    private readonly Property<bool> conversionPromoPopupProperty = new Property<bool>(false);
    private readonly Property<bool> ratingPopupProperty = new Property<bool>(false);
    private readonly Property<bool> changeDynastyPopupProperty = new Property<bool>(false);
    private readonly Property<bool> deleteFriendPopupProperty = new Property<bool>(false);

    /// <summary>
    /// Unlike the other popup flags this one leaves BlockGameInput alone, which is why
    /// HandleBackButton checks it separately.
    /// </summary>
    private readonly Property<bool> transactionPopupProperty = new Property<bool>(false);

    private readonly Property<string> transactionMessageProperty = new Property<string>();

    private readonly Property<Collection<BoosterPackContext>> boosterPacksProperty =
        new Property<Collection<BoosterPackContext>>(new Collection<BoosterPackContext>());

    private readonly Property<string> currentPointsToLoreConversionProperty = new Property<string>();
    private readonly Property<string> newPointsToLoreConversionProperty = new Property<string>();
    private readonly Property<double> alltimeLoreProperty = new Property<double>();
    private readonly Property<double> availableLoreProperty = new Property<double>();
    private readonly Property<double> loreScoreProperty = new Property<double>();
    private readonly Property<double> blueprintScoreProperty = new Property<double>();
    private readonly Property<double> achievementScoreProperty = new Property<double>();
    private readonly Property<double> dynastyScoreProperty = new Property<double>();

    private readonly Property<double> neededLoreForNextHigherConversionProperty = new Property<double>();
    
    /// <summary>
    /// Starts on the daily deal tab; OnItemShopClicked changes it only when a tab name is passed.
    /// </summary>
    private readonly Property<string> activePremiumTabProperty = new Property<string>("DailyDeal");

    private readonly Property<int> blueprintCountProperty = new Property<int>(0);
    private readonly Property<int> maxBlueprintsProperty = new Property<int>(0);
    private readonly Property<bool> tooManyBlueprintsProperty = new Property<bool>(false);

    private readonly Property <bool> enableFriendsProperty = new Property<bool>(false);
    private readonly Property<bool> newBoosterPopupProperty = new Property<bool>(true);

    /// <summary>
    /// Set by ShowTransactionMessage and read by OnCloseFail, so closing the message can lead to
    /// the store page.
    /// </summary>
    private bool openStoreOnClose;

    //update checks
    private int metaVersion;
    /// <summary>
    /// Last PremiumManager.InventoryVersion seen by Update; metaVersion plays the same role for
    /// MetaManager.MetaVersion, and a difference triggers a recompute.
    /// </summary>
    private int premiumVersion;
    /// <summary>
    /// Starts at -1 so the first Update always differs from the real set score and computes
    /// BlueprintScore once.
    /// </summary>
    private double totalBlueprintSetScore = -1;


    /// <summary>
    /// IAPPopupContext is created first because the item shop, conversion promo and blueprints
    /// contexts receive it, so they share one IAP context.
    /// </summary>
    public MetaContext(Options options)
    {
        EnableFriends = true;
        Version = Constants.Instance.GetString(Constants.Type.APP_VERSION);
        IAPPopupContext = new IAPPopupContext();
        ItemShopContext = new ItemShopContext(IAPPopupContext);
        ConversionPromoContext = new ConversionPromoContext(IAPPopupContext);
        RatingContext = new RatingContext();
        OptionsContext = new OptionsContext();
        HardResetContext = new HardResetContext();
        MetaResetPopupContext = new MetaResetPopupContext(this);
        BlueprintsContext = new BlueprintsContext(IAPPopupContext);
        FriendsContext = new FriendsContext();
        SpendConfirmationContext = new SpendConfirmationContext();
        
        // Both managers report desyncs to OutOfSyncCallback, which shows the out-of-sync message
        // and records an exception.
        MetaManager.Instance.SetOnOutOfSyncCallback(OutOfSyncCallback);
        PremiumManager.Instance.SetOnOutOfSyncCallback(OutOfSyncCallback);
        
        // Needs MetaManager and PremiumManager instances already available, because it reads the
        // blueprint count and the capacity bonus from them.
        UpdateTooManyBlueprints();
        ActivePremiumTab = "DailyDeal";
        buildPrivacyString();
    }

    public string Version { get; private set; }

    public bool ShowQuitWithBack
    {
        get { return showQuitWithBackProperty.Value; }
        set { showQuitWithBackProperty.Value = value; }
    }

    public OptionsContext OptionsContext
    {
        get { return optionsContextProperty.Value; }
        set { optionsContextProperty.Value = value; }
    }

    public HardResetContext HardResetContext
    {
        get { return hardResetContextProperty.Value; }
        set { hardResetContextProperty.Value = value; }
    }

    public IAPPopupContext IAPPopupContext
    {
        get { return iapPopupContextProperty.Value; }
        set { iapPopupContextProperty.Value = value; }
    }

    public ConversionPromoContext ConversionPromoContext
    {
        get { return conversionPromoContextProperty.Value; }
        set { conversionPromoContextProperty.Value = value; }
    }

    public RatingContext RatingContext
    {
        get { return ratingContextProperty.Value; }
        set { ratingContextProperty.Value = value; }
    }
    
    public ItemShopContext ItemShopContext
    {
        get { return itemShopContextProperty.Value; }
        set { itemShopContextProperty.Value = value; }
    }
    
    public MetaResetPopupContext MetaResetPopupContext
    {
        get { return metaResetPopupContextProperty.Value; }
        set { metaResetPopupContextProperty.Value = value; }
    }
    
    public BlueprintsContext BlueprintsContext
    {
        get { return blueprintsContextProperty.Value; }
        set { blueprintsContextProperty.Value = value; }
    }

    public FriendsContext FriendsContext
    {
        get { return friendsContextProperty.Value; }
        set { friendsContextProperty.Value = value; }
    }

    public SpendConfirmationContext SpendConfirmationContext
    {
        get { return spendConfirmationContextProperty.Value; }
        set { spendConfirmationContextProperty.Value = value; }
    }

    public bool BlockGameInput
    {
        get { return blockGameInputProperty.Value; }
        set { blockGameInputProperty.Value = value; }
    }

    public bool ItemShopPopup
    {
        get { return itemShopPopupProperty.Value; }
        set
        {
            // Opening sets BlockGameInput and closing clears it; the same pattern repeats in the
            // other popup setters below.
            BlockGameInput = value;
            itemShopPopupProperty.Value = value;
        }
    }

    public bool OptionsPopup
    {
        get { return optionsPopupProperty.Value; }
        set
        {
            BlockGameInput = value;
            optionsPopupProperty.Value = value;
        }
    }

    public bool HardResetPopup
    {
        get { return hardResetPopupProperty.Value; }
        set
        {
            BlockGameInput = value;
            hardResetPopupProperty.Value = value;
        }
    }

    public bool SavePopup
    {
        get { return savePopupProperty.Value; }
        set
        {
            BlockGameInput = value;
            savePopupProperty.Value = value;
        }
    }

    public bool PromotionPopup
    {
        get { return promotionPopupProperty.Value; }

        set
        {
            BlockGameInput = value;
            promotionPopupProperty.Value = value;
        }
    }

    public bool MetaResetPopup
    {
        get { return metaResetPopupProperty.Value; }

        set
        {
            BlockGameInput = value;
            metaResetPopupProperty.Value = value;
        }
    }

    public bool CrossPromoPopup
    {
        get { return crossPromoPopupProperty.Value; }
        set
        {
            BlockGameInput = value;
            crossPromoPopupProperty.Value = value;
        }
    }

    public bool MergeBlueprintPopup
    {
        get { return mergeBlueprintPopupProperty.Value; }
        set
        {
            BlockGameInput = value;
            // Runs the close logic only on a true-to-false transition. OnMergeBlueprintClosed
            // writes the backing field directly, so it does not re-enter this setter.
            if (mergeBlueprintPopupProperty.Value && !value)
            {
                OnMergeBlueprintClosed();
            }

            mergeBlueprintPopupProperty.Value = value;
        }
    }

    public bool PrivacyPopup
    {
        get { return privacyPopupProperty.Value; }
        set
        {
            // The privacy popup does not touch BlockGameInput; OnCloseAllPopups closes it on its
            // own before any other popup.
            privacyPopupProperty.Value = value;
        }
    }

    public string PrivacyText
    {
        get { return privacyTextProperty.Value; }
        set
        {
            privacyTextProperty.Value = value;
        }
    }

    public BoosterPackContext SelectedBoosterPack
    {
        get { return selectedBoosterPackProperty.Value; }
        set
        {
            selectedBoosterPackProperty.Value = value;
            // Selecting a pack blocks game input and clearing it with null releases the block.
            BlockGameInput = value != null;
        }
    }

    public bool TransactionInProgress
    {
        get { return transactionInProgressProperty.Value; }
        set { transactionInProgressProperty.Value = value; }
    }

    public bool ConversionPromoPopup
    {
        get { return conversionPromoPopupProperty.Value; }
        set
        {
            BlockGameInput = value;
            conversionPromoPopupProperty.Value = value;
        }
    }
    public bool RatingPopup
    {
        get { return ratingPopupProperty.Value; }
        set
        {
            BlockGameInput = value;
            ratingPopupProperty.Value = value;
        }
    }

    public bool ChangeDynastyPopup
    {
        get { return changeDynastyPopupProperty.Value; }
        set
        {
            BlockGameInput = value;
            changeDynastyPopupProperty.Value = value;
        }
    }
    public bool DeleteFriendPopup
    {
        get { return deleteFriendPopupProperty.Value; }
        set
        {
            BlockGameInput = value;
            deleteFriendPopupProperty.Value = value;
        }
    }

    public bool TransactionPopup
    {
        get { return transactionPopupProperty.Value; }
        set { transactionPopupProperty.Value = value; }
    }

    public string TransactionMessage
    {
        get { return transactionMessageProperty.Value; }
        set { transactionMessageProperty.Value = value; }
    }

    public Collection<BoosterPackContext> BoosterPacks
    {
        get { return boosterPacksProperty.Value; }
        set { boosterPacksProperty.Value = value; }
    }

    public string CurrentPointsToLoreConversion
    {
        get { return currentPointsToLoreConversionProperty.Value; }
        set { currentPointsToLoreConversionProperty.Value = value; }
    }

    public string NewPointsToLoreConversion
    {
        get { return newPointsToLoreConversionProperty.Value; }
        set { newPointsToLoreConversionProperty.Value = value; }
    }

    public double AlltimeLore
    {
        get { return alltimeLoreProperty.Value; }
        set { alltimeLoreProperty.Value = value; }
    }

    public double AvailableLore
    {
        get { return availableLoreProperty.Value; }
        set { availableLoreProperty.Value = value; }
    }

    public double LoreScore
    {
        get { return loreScoreProperty.Value; }
        set { loreScoreProperty.Value = value; }
    }

    public double BlueprintScore
    {
        get { return blueprintScoreProperty.Value; }
        set { blueprintScoreProperty.Value = value; }
    }

    public double AchievementScore
    {
        get { return achievementScoreProperty.Value; }
        set { achievementScoreProperty.Value = value; }
    }

    public double DynastyScore
    {
        get { return dynastyScoreProperty.Value; }
        set { dynastyScoreProperty.Value = value; }
    }

    public double NeededLoreForNextHigherConversion
    {
        get { return neededLoreForNextHigherConversionProperty.Value; }
        set { neededLoreForNextHigherConversionProperty.Value = value; }
    }

    public string ActivePremiumTab
    {
        get { return activePremiumTabProperty.Value; }
        set { activePremiumTabProperty.Value = value; }
    }

    public int BlueprintCount
    {
        get { return blueprintCountProperty.Value; }
        set { blueprintCountProperty.Value = value; }
    }

    public int MaxBlueprints
    {
        get { return maxBlueprintsProperty.Value; }
        set { maxBlueprintsProperty.Value = value; }
    }

    public bool TooManyBlueprints
    {
        get { return tooManyBlueprintsProperty.Value; }
        set { tooManyBlueprintsProperty.Value = value; }
    }
    
    public bool EnableFriends
    {
        get { return enableFriendsProperty.Value; }
        set { enableFriendsProperty.Value = value; }
    }

    public bool NewBoosterPopup
    {
        get { return newBoosterPopupProperty.Value; }
        set { newBoosterPopupProperty.Value = value; }
    }

    /// <summary>
    /// Finalizer that detaches the out-of-sync callbacks registered in the constructor, so the
    /// managers stop holding this method.
    /// </summary>
    ~MetaContext()
    {
        MetaManager.Instance.SetOnOutOfSyncCallback(null);
        PremiumManager.Instance.SetOnOutOfSyncCallback(null);
    }

    #region Main

    /// <summary>
    /// Base blueprint capacity; UpdateTooManyBlueprints adds the purchased capacity bonus to it.
    /// </summary>
    private int getMaxBlueprintsForPlatform()
    {
        return 200;
    }

    public void RecreateAfterLanguageChange()
    {
        // Suppresses reward animations while contexts are rebuilt and turns them back on
        // afterwards.
        Ingame.Instance.NoRewardAnim = true;
        
        //reset items that need to be fetched on open again
        IAPPopupContext.CurrentDailyDeal = null;
        IAPPopupContext.CurrentSpecialDeal = null;

        // A fresh item shop context rebuilds its content in the new language, still sharing the
        // existing IAP context.
        ItemShopContext = new ItemShopContext(IAPPopupContext);

        Ingame.Instance.NoRewardAnim = false;
        
        // The privacy text is cached in PrivacyText, so it must be rebuilt after a language
        // change.
        buildPrivacyString();
    }
    
    /// <summary>
    /// Localization keys in display order. For each key, buildPrivacyString also looks up the key
    /// plus "Description" and the key plus "Link".
    /// </summary>
    private static string[] PRIVACY_PARTS = new string[]
    {
        "PrivacyPreamble", 
        "PrivacyGeneral",
        "PrivacySensitivity",
        "PrivacySecurity",
        "PrivacyRisk",
        "PrivacyChanges",
        "PrivacyDataTypes",
        "PrivacyGameDatabase",
        "PrivacyIAP",
        "PrivacyGameServerLogs",
        "PrivacyAdId",
        "PrivacyTailoredAds",
        "PrivacyAuthTokens",
        "PrivacyIP",
        "PrivacyAndroidId",
        "PrivacyInstanceId",
        "PrivacyUsageData",
        "PrivacySupport",
        "PrivacyServices",
        "AmazonAWS",
        "Firebase",
        "FabricCrashlytics",
        "GoogleAnalytics",
        "UnityAnalytics",
        "Tenjin",
        "IronSource",
        "GoogleAdMob",
        "GoogleAdMobProviders",
        "FacebookAudienceNetwork",
        "AppLovin",
        "Zendesk",
        "PrivacyRights",
        "PrivacyAccessRight",
        "PrivacyErasureRight",
        "PrivacyComplaintRight",
        "PrivacyControllerHeader",
        "PrivacyControllerText",
        "PrivacyLastUpdate"
    };
    /// <summary>
    /// Concatenates one rich-text block per key: a header, then optionally an indented description
    /// and link text, each followed by line breaks.
    /// </summary>
    private void buildPrivacyString()
    {
        bool isEditor = Application.isEditor;
        // Chooses the link label: the editor shows a clickable anchor with the processor-policy
        // label, while other builds append the redirect label as plain text.
        string openWebVersion = isEditor ? LeanLocalization.GetTranslationText("PrivacyOpenProcessorPolicy") : LeanLocalization.GetTranslationText("PrivacyRedirectToWebVersion");
        string allParts = string.Empty;
        for (int i = 0; i < PRIVACY_PARTS.Length; i++)
        {
            string key = PRIVACY_PARTS[i];

            // Falls back to the raw key when no translation exists, so a missing entry still shows
            // a header.
            string headerText = LeanLocalization.GetTranslationText(key) ?? key;
            string descriptionText = LeanLocalization.GetTranslationText(key + "Description");
            string partString = headerText;
            if (!string.IsNullOrEmpty(descriptionText))
            {
                string link = LeanLocalization.GetTranslationText(key + "Link");

                // A link is considered only when a description exists; header-only entries get
                // just a line break.
                partString +=": <indent=22%>" + descriptionText;
                if (!string.IsNullOrEmpty(link))
                {
                    if (isEditor)
                    {
                        partString += " <a href=\"http://" + link + "\" target=\"_blank\">" + openWebVersion + "</a>";
                    }
                    else
                    {
                        partString += openWebVersion;
                    }
                }

                partString += "</indent><br>";
            }
            else
            {
                partString += "<br>";
            }

            // The extra break leaves a blank line between sections.
            allParts += partString + "<br>";
        }

        // Outside the editor a closing web-link header is appended after all sections.
        if (!isEditor)
        {
            allParts += LeanLocalization.GetTranslationText("PrivacyWebLinkHeader") + "<br>";
        }

        PrivacyText = allParts;
    }

    /// <summary>
    /// Refreshes BlueprintCount, MaxBlueprints and TooManyBlueprints together from the managers.
    /// </summary>
    public void UpdateTooManyBlueprints()
    {
        BlueprintCount = MetaManager.Instance.GetBlueprintsCount();

        // Clamps a negative bonus level to 0, so capacity never drops below the base of 200.
        int bonusCapacity = Math.Max(PremiumManager.GetBonusLevel("BlueprintCapacity"), 0);
        MaxBlueprints = getMaxBlueprintsForPlatform() + bonusCapacity;

        // Inclusive check. With 200 blueprints and bonus 0, MaxBlueprints is 200 and the flag is
        // true; with bonus 10 it becomes false until 210.
        TooManyBlueprints = BlueprintCount >= MaxBlueprints;
    }

    /// <summary>
    /// Completion handler for meta requests. Success clears the in-progress flag; failure goes
    /// through OutOfSyncCallback, whose message path also clears it. The game resumes in both
    /// cases.
    /// </summary>
    public void DefaultMetaRequestCallback(bool success)
    {
        if (success)
        {
            SetTransactionInProgress(false);
        }
        else
        {
            OutOfSyncCallback();
        }

        Ingame.Instance.Running = true;
    }

    public void ResetRequestCallback(bool success)
    {
        DefaultMetaRequestCallback(success);
        // Unlike DefaultMetaRequestCallback, this stops the game again and restarts it after the
        // reset request completes.
        Ingame.Instance.Running = false;
        Ingame.Instance.OnRestart(false);
    }

    /// <summary>
    /// Shows the out-of-sync message unless the remote storage reports a savegame integrity error.
    /// It records the exception in both cases unless trackException is false.
    /// </summary>
    public void OutOfSyncCallback(bool trackException = true)
    {
        if (Updater.Instance.BaseStorage != null && Updater.Instance.BaseStorage.RemoteStorage != null &&
            Updater.Instance.BaseStorage.RemoteStorage.SavegameIntegrityError)
        {
            // If the integrity error is true
            // This sometime fires the 'out of sync' error because of delay caused by the client server writing metafile
        }
        else
        {
            ShowTransactionMessage("OutOfSyncMessage");
        }

        if (trackException)
        {
            Manager.TrackException("MetaOutOfSync");
        }
    }

    private void populateBoosterPacks(Dictionary<string, BoosterPackTemplate> boosterPacks)
    {
        // Remembers the selected pack's type id, because the contexts are rebuilt and the old
        // instance is discarded.
        string lastSelectedType = SelectedBoosterPack != null ? SelectedBoosterPack.BoosterPackTypeId : null;
        BoosterPacks.Clear();
        // A null template map leaves the list empty. Keys starting with "Event" get the sort key
        // "0", which places them before keys sorted by their own names; OrderBy is stable, so
        // event packs keep their enumeration order.
        if (boosterPacks != null)
        {
            // Ensure event item packs are the first ones in the list
            foreach (KeyValuePair<string, BoosterPackTemplate> boosterPack in boosterPacks.OrderBy(e => e.Key.StartsWith("Event") ? "0" : e.Key))
            {
                BoosterPackContext boosterPackContext = new BoosterPackContext(boosterPack.Key, boosterPack.Value, IAPPopupContext);
                BoosterPacks.Add(boosterPackContext);
            }
        }

        // Closes the pack view when blueprint storage is full.
        if (TooManyBlueprints)
        {
            //this close any remaining user interfaces cause we don't have
            //enough space in our blueprint inventory.
            SelectedBoosterPack = null;
        }
        else if (BoosterPacks.Count > 0)
        {
            // Reselects the previous type in the new list; a null id selects nothing, and a type
            // no longer offered gives null.
            OpenBoosterPack(lastSelectedType);
        }
        else
        {
            // No packs: opening would fill the empty list again, so nothing is selected.
            SelectedBoosterPack = null;
        }
    }

    private void updateLoreConversion()
    {
        int bonusLore = MetaManager.Instance.GetBonusLore();
        // A bonus of 5 appends " (+5)" in green to both strings; a bonus of 0 or less appends
        // nothing.
        string bonusLoreString = bonusLore > 0 ? " <color=green>(+" + bonusLore + ")</color>" : string.Empty;
        
        CurrentPointsToLoreConversion = MetaManager.Instance.GetPointsToLore() + bonusLoreString;
        NewPointsToLoreConversion = MetaManager.Instance.GetPotentialPointsToLore() + bonusLoreString;
    }
    
    /// <summary>
    /// Child contexts tick every frame. The rest runs only on the meta or dynasty tab and pauses
    /// while a friend reward animation is running.
    /// </summary>
    public void Update(float elapsed)
    {
        IAPPopupContext.Update(elapsed);
        ItemShopContext.Update(elapsed);
        OptionsContext.Update(elapsed);
        HardResetContext.Update(elapsed);
        ConversionPromoContext.Update(elapsed);
        RatingContext.Update(elapsed);
        FriendsContext.Update(elapsed);
        SpendConfirmationContext.Update(elapsed);

        if (!Ingame.Instance.ActiveGameTab.Equals("MetaGame") && !Ingame.Instance.ActiveGameTab.Equals("Dynasty"))
        {
            return;
        }
        
        if (FriendsContext.CurrentRewardAnim != null)
        {
            return;
        }
        
        if (Ingame.Instance.CoreGameViewContext != null)
        {
            Ingame.Instance.CoreGameViewContext.AchievementsContext.Update(elapsed);
        }
        MetaResetPopupContext.Update(elapsed);
        BlueprintsContext.Update(elapsed);
        bool updateReputation = false;
        if (MetaManager.Instance != null)
        {
            // metaVersion starts at 0, so the first Update refreshes whenever the manager's
            // version is not 0. Premium is synced here too, so the premium block below does not
            // redo this work.
            bool updateMetaValues = metaVersion != MetaManager.Instance.MetaVersion;
            if (updateMetaValues)
            {
                metaVersion = MetaManager.Instance.MetaVersion;
                premiumVersion = PremiumManager.InventoryVersion;

                AlltimeLore = MetaManager.Instance.GetAlltimeLore();
                AvailableLore = MetaManager.Instance.GetCurrentLore();
                updateLoreConversion();

                NeededLoreForNextHigherConversion = MetaManager.Instance.GetNeededLoreForNextHigherConversion();

                // Log scale with a floor of 100. Alltime lore of 10,000 gives floor(log10(100) *
                // 50) = 100; 1,000,000 gives 200; anything at or below 100 gives 0.
                LoreScore = Math.Floor(Math.Log10(Math.Max(AlltimeLore, 100) / 100.0) * 50.0);
                updateReputation = true;

                UpdateTooManyBlueprints();
            }

            Dictionary<string, BoosterPackTemplate> templates = MetaManager.Instance.GetCurrentBoosterPacks();
            // Also rebuilds every frame while the manager returns an empty map; a null map
            // compares as false here, so it rebuilds only on a version change.
            if (updateMetaValues || templates?.Count == 0)
            {
                populateBoosterPacks(templates);
            }

            // Re-read each frame so spent lore shows even when the meta version has not changed.
            long availableLore = MetaManager.Instance.GetCurrentLore();
            if (AvailableLore != availableLore)
            {
                AvailableLore = availableLore;
            }
            
            foreach (BoosterPackContext boosterPack in BoosterPacks)
            {
                boosterPack.Update(elapsed);
            }
        }

        if (PremiumManager.Instance != null)
        {
            // A premium inventory change can alter the bonus lore and the blueprint capacity
            // bonus, so both are recomputed.
            bool updatePremiumValues = premiumVersion != PremiumManager.InventoryVersion;
            if (updatePremiumValues)
            {
                premiumVersion = PremiumManager.InventoryVersion;
                
                updateLoreConversion();
                UpdateTooManyBlueprints();
            }
        }

        Score score = Ingame.Instance.CoreModel.Score;
        string totalBlueprintTag = score.ScoreToTag(Score.ScoreType.TotalBlueprintScore);

        double newTotalBlueprintSetScore = score.GetSetScore(totalBlueprintTag);
        // Uses the same log formula as LoreScore, applied to the total blueprint set score.
        if (totalBlueprintSetScore != newTotalBlueprintSetScore)
        {
            totalBlueprintSetScore = newTotalBlueprintSetScore;
            BlueprintScore = Math.Floor(Math.Log10(Math.Max(totalBlueprintSetScore, 100) / 100.0) * 50.0);
            updateReputation = true;
        }

        // Counts as 0 when the core game view is not available yet.
        int unlockedAchievements = Ingame.Instance != null && Ingame.Instance.CoreGameViewContext != null
                                       ? Ingame.Instance.CoreGameViewContext.AchievementsContext
                                           .UnlockedAchievements
                                       : 0;
        if (AchievementScore != unlockedAchievements)
        {
            AchievementScore = unlockedAchievements;
            updateReputation = true;
        }

        if (updateReputation)
        {
            // The dynasty score is the plain sum of the three sub-scores and is recomputed only
            // when one of them changed this frame.
            DynastyScore = LoreScore + BlueprintScore + AchievementScore;
        }
    }

    #endregion

    #region ButtonHandlers

    public void OnIAPClicked()
    {
        OnPromotionClicked();
    }

    public void OnIAPClosed()
    {
        OnPromotionClosed();
    }

    /// <summary>
    /// When a tab name is given, a placement name takes precedence and picks a booster tab; an
    /// unknown placement leaves the tab unchanged. With no tab name the previous tab stays.
    /// </summary>
    public void OnItemShopClicked(string tabName = null, string placementName = null)
    {
        if (tabName != null)
        {
            if (placementName != null)
            {
                if (placementName.Equals("Item_Shop_TimeWarp"))
                {
                    ActivePremiumTab = "TimeWarp";
                }
                else if (placementName.Equals("Production_Panel"))
                {
                    ActivePremiumTab = "ClickBooster";
                }
                else if (placementName.Equals("Market_Panel"))
                {
                    ActivePremiumTab = "VendorBooster";
                }
                else if (placementName.Equals("Research_Panel"))
                {
                    ActivePremiumTab = "ResearchBooster";
                }
                else if (placementName.Equals("Offline_Panel"))
                {
                    ActivePremiumTab = "OfflineBooster";
                }
            }
            else if (tabName.Equals("FreeGems"))
            {
                ActivePremiumTab = tabName;
            }
            else if (tabName.Equals("DynastyItems"))
            {
                ActivePremiumTab = "LorePack";
            }
            else if (tabName.Equals("WorkshopItems"))
            {
                ActivePremiumTab = "TimeWarp";
            }
            else
            {
                ActivePremiumTab = "DailyDeal";
            }
        }

        // Opens the shop after the tab is chosen, so the bound view opens on the right tab.
        ItemShopPopup = true;

        // Scroll positions apply only to the workshop tab with a placement. For example,
        // "Market_Panel" scrolls to 0.55, and an unknown placement leaves -1.
        if ("WorkshopItems".Equals(tabName) && placementName != null)
        {
            ItemShopContext.WorkshopTabScrollPos = -1;
            if (placementName.Equals("Item_Shop_TimeWarp"))
            {
                ItemShopContext.WorkshopTabScrollPos = 1f;
            }
            else if (placementName.Equals("Production_Panel"))
            {
                ItemShopContext.WorkshopTabScrollPos = 0.8f;
            }
            else if (placementName.Equals("Market_Panel"))
            {
                ItemShopContext.WorkshopTabScrollPos = 0.55f;
            }
            else if (placementName.Equals("Research_Panel"))
            {
                ItemShopContext.WorkshopTabScrollPos = 0.25f;
            }
            else if (placementName.Equals("Offline_Panel"))
            {
                ItemShopContext.WorkshopTabScrollPos = 0;
            }
        }
    }

    public void OnOtherBoostersClicked()
    {
        // Passes no placement, so the tab becomes "TimeWarp" and the scroll position is left as it
        // was.
        OnItemShopClicked("WorkshopItems");
    }

    public void OnPlusGemsClicked()
    {
        // Opens the shop on the gem tab underneath, then the promotion popup on top; if the
        // promotion is refused, the shop stays open.
        ActivePremiumTab = "FreeGems";
        ItemShopPopup = true;
        
        OnPromotionClicked();
    }

    public void OnItemShopClosed()
    {
        ItemShopPopup = false;
    }

    public void OnOptionsClicked()
    {
        OptionsPopup = true;
    }

    public void OnOptionsClosed()
    {
        OptionsPopup = false;
        // Options are saved on close; OnCloseAllPopups saves them as well when options are open.
        MetaManager.Instance.SaveOptions();
    }

    public void OnPromotionClicked()
    {
        // The connection check applies only when Updater.IsSOLVETRA is set; otherwise the
        // promotion opens regardless of connectivity.
        if (Updater.IsSOLVETRA && HasNoInternetConnection())
        {
            return;
        }
        
        PromotionPopup = true;
        IAPPopupContext.OnOpen();
    }

    public void OnPromotionClosed()
    {
        // Because PromotionPopup is checked in OnCloseAllPopups before the general close-all, a
        // single call closes only the promotion when nothing of higher priority is open.
        OnCloseAllPopups();
        IAPPopupContext.OnClose();
    }

    public void OnSaveClicked()
    {
        SavePopup = true;
        // The game is paused while the save popup is open and resumed in OnSaveClosed.
        Ingame.Instance.Running = false;
    }

    public void OnSaveClosed()
    {
        SavePopup = false;
        Ingame.Instance.Running = true;
    }

    public void OnHardResetClicked()
    {
        // Closing options first clears BlockGameInput, then HardResetPopup sets it again, so input
        // stays blocked.
        if (OptionsPopup)
        {
            OptionsPopup = false;
        }

        HardResetPopup = true;

        HardResetContext.OnOpened();
    }

    public void OnHardResetClosed()
    {
        HardResetPopup = false;
    }

    public void OnRestorePurchasesClicked()
    {
        Updater.Instance.PlatformManager.RestorePurchases();
    }

    public void OnMetaResetClicked()
    {
        if (HasNoInternetConnection())
        {
            return;
        }

        MetaResetPopup = true;
    }

    public void OnMetaResetClosed()
    {
        MetaResetPopup = false;
    }

    public void OnMergeBlueprintClicked()
    {
        if (HasNoInternetConnection())
        {
            return;
        }
        
        MergeBlueprintPopup = true;
    }

    public void OnMergeBlueprintClosed()
    {
        // Writes the backing field directly to close without going back through the
        // MergeBlueprintPopup setter, then lets BlueprintsContext clean up the merge state.
        BlockGameInput = mergeBlueprintPopupProperty.Value = false;
        BlueprintsContext.OnCloseMergePopup();
    }
    
    /// <summary>
    /// A null type id does nothing. Otherwise the connection is checked and the list is filled if
    /// empty; a type not offered sets the selection to null.
    /// </summary>
    public void OpenBoosterPack(string typeId)
    {
        if (typeId != null)
        {
            if (HasNoInternetConnection())
            {
                return; //cannot open booster pack without prices
            }
            // populateBoosterPacks calls back into this method only when the list is non-empty, so
            // this refill cannot loop.
            if (BoosterPacks.Count == 0)
            {
                Dictionary<string, BoosterPackTemplate> templates = MetaManager.Instance.GetCurrentBoosterPacks();
                populateBoosterPacks(templates);
            }
            SelectedBoosterPack = BoosterPacks.FirstOrDefault(b => b.BoosterPackTypeId.Equals(typeId));
        }
    }

    /// <summary>
    /// Closes one layer per call in priority order: transaction message, conversion promo, privacy,
    /// then promotion. Only if none of those is open does it close everything else. Nothing happens
    /// while MetaManager blocks calls.
    /// </summary>
    public void OnCloseAllPopups()
    {
        if (MetaManager.Instance.BlockCalls)
        {
            return;
        }

        if (TransactionPopup)
        {
            TransactionPopup = false;
            return;
        }

        if (ConversionPromoPopup)
        {
            ConversionPromoPopup = false;
            return;
        }
        
        if (PrivacyPopup)
        {
            PrivacyPopup = false;
            return;
        }
        
        // Reached only after the top overlays are gone, so the game resumes before the promotion
        // or the remaining popups close.
        Ingame.Instance.Running = true;
        if (PromotionPopup)
        {
            PromotionPopup = false;
            // The promotion can sit over the item shop or a booster pack view, so input stays
            // blocked while either is still shown.
            BlockGameInput = ItemShopPopup || SelectedBoosterPack != null;
            return;
        }

        if (OptionsPopup)
        {
            MetaManager.Instance.SaveOptions();
        }

        // The assignments run right to left, all setting false. Closing the merge popup this way
        // still runs its close logic through the setter.
        CrossPromoPopup = DeleteFriendPopup = ChangeDynastyPopup = RatingPopup = MergeBlueprintPopup = 
        MetaResetPopup = ItemShopPopup = HardResetPopup = OptionsPopup = PromotionPopup = SavePopup = false;
        SelectedBoosterPack = null;
    }

    public void SetTransactionInProgress(bool inProgress)
    {
        TransactionInProgress = inProgress;
    }

    /// <summary>
    /// Returns true when a server action must be refused: no proper connection, a guest on a
    /// non-mobile platform, or a client below the server's minimum version. Each case can show its
    /// own message.
    /// </summary>
    public bool HasNoInternetConnection(bool showError = true)
    {
        if (!Updater.Instance.BaseStorage.IsConnectedProperly)
        {
            if (showError)
            {
                ShowTransactionMessage("NoInternetError");
            }

            // While offline, restarts the unbiased time source if its earlier initialization
            // failed, so it can retry.
            if (UnbiasedTimeManager.UnbiasedTime.Instance.failed)
            {
                UnbiasedTimeManager.UnbiasedTime.Instance.Initialize();
            }

            return true;
        }
        else if (!Application.isMobilePlatform && Updater.Instance.PlatformManager.IsGuest)
        {
            if (showError)
            {
                ShowTransactionMessage("KongLoginRequired");
            }

            return true;
        }

        else if (NeedsUpdateForServer(showError))
        {
            // NeedsUpdateForServer shows its own message, so nothing is shown here.
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns 1 when v1 is lower, -1 when higher and 0 when equal, comparing numeric parts left to
    /// right. "1.2" against "1.10" gives 1, and "1.2" against "1.2.1" gives 1 through the length
    /// check.
    /// </summary>
    private int compareVersions(string v1, string v2)
    {
        string[] v1Split = v1.Split('.');
        string[] v2Split = v2.Split('.');

        for (int i = 0; i < v1Split.Length; i++)
        {
            int value1 = int.Parse(v1Split[i]);
            int value2 = int.Parse(v2Split[i]);
            if (value1 < value2)
            {
                return 1;
            }
            if (value1 > value2)
            {
                return -1;
            }
        }

        if (v1Split.Length < v2Split.Length)
        {
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// True when minVersion is set and higher than the running full version; an empty or null
    /// minimum never requires an update.
    /// </summary>
    private bool compareVersions(string minVersion, bool showError = true)
    {
        string currentVersion = Constants.Instance.GetFullVersion();

        if (!string.IsNullOrEmpty(minVersion) && compareVersions(minVersion, currentVersion) < 0)
        {
            if (showError)
            {
                ShowTransactionMessage("ClientUpdateRequired", null, true);
            }

            return true;
        }

        return false;
    }

    public bool NeedsUpdateForEvent(bool showError = true)
    {
        EventData currentEvent = MetaManager.Instance.GetActiveEvent();
        TextAsset nameAsset = AssetBundleLoader.LoadTextAsset("Assets/Items/EventProducts/Name.txt");
        string eventVersion = MetaManager.Instance.GetEventVersion();

        // First checks the event's version requirement, then checks that the bundled event name
        // asset matches the active event's name.
        if (compareVersions(eventVersion, showError))
        {
            return true;
        }
        
        else if (nameAsset == null || !nameAsset.text.Equals(currentEvent.Name))
        {
            // A missing asset or a different name means the client lacks this event's content, so
            // it reports that an update is required.
            if (showError)
            {
                ShowTransactionMessage("ClientUpdateRequired", null, true);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Applies the server's minimum client version through the same check as events.
    /// </summary>
    public bool NeedsUpdateForServer(bool showError = true)
    {
        string minVersion = MetaManager.Instance.GetMinVersion();

        return compareVersions(minVersion, showError);
    }

    public void ShowTransactionMessage(string messagePhrase, object formatParam = null, bool openStore = false)
    {
        SetTransactionInProgress(false);
        // The store page is remembered only on mobile, so OnCloseFail opens it only there.
        openStoreOnClose = openStore && Application.isMobilePlatform;

        TransactionPopup = true;
        string message = LeanLocalization.GetTranslationText(messagePhrase);
        // A format parameter fills the placeholders in the translated phrase; without one, the
        // phrase is shown as is.
        if (formatParam != null)
        {
            TransactionMessage = string.Format(message, formatParam);
        }
        else
        {
            TransactionMessage = message;
        }
    }

    /// <summary>
    /// Ignored while MetaManager blocks calls. Otherwise it closes the message and opens the store
    /// when the message asked for it.
    /// </summary>
    public void OnCloseFail()
    {
        if (MetaManager.Instance.BlockCalls)
        {
            return;
        }

        TransactionPopup = false;
        TransactionMessage = null;

        if (openStoreOnClose)
        {
            OpenStorePage();
        }
    }

    public void OnClosePrivacy()
    {
        PrivacyPopup = false;
    }

    public void OpenStorePage()
    {
        // Builds a market URI from the app identifier; other platforms open nothing.
        if (Application.isMobilePlatform)
        {
            string openMarketURL = string.Empty;
            openMarketURL = "market://details?id=" + Application.identifier;
            Debug.Log("Open URL " + openMarketURL);
            Application.OpenURL(openMarketURL);
        }
    }

    #endregion

    #region BackButtons

    /// <summary>
    /// Returns true when the back press was used to close the top popup layer; false lets the
    /// caller handle back itself.
    /// </summary>
    public bool HandleBackButton()
    {
        if (BlockGameInput || TransactionPopup)
        {
            OnCloseAllPopups();
            return true;
        }

        return false;
    }

    #endregion
    
    #region DrawerButtons

    public void OnOpenAchievements()
    {
        // Does nothing until the core game view context exists.
        if (Ingame.Instance != null && Ingame.Instance.CoreGameViewContext != null)
        {
            Ingame.Instance.CoreGameViewContext.PopupContext.OnOpenAchievements();
        }
    }

    
    public void OnPrivacy()
    {
        PrivacyPopup = true;
    }

    public void OnPrivacyWeb()
    {
        Application.OpenURL("http://www.game-studio.example/privacy.html");
    }
    
    #endregion
}
