/*
 * Runs the overlay for the meta server's active event: it follows the event through Hidden,
 * Preview, Running and Review from its timers, and fills bound texts, flags, medal goals and
 * remaining time. Update must be called repeatedly; it reloads the event whenever MetaManager's
 * version changes and then advances the state. Joining goes through canJoinEvent, which stores a
 * callback and asks MetaManager to refresh; onRefreshDone re-runs Update and reports whether the
 * state is Running. The two EventStartBundle instances use the same check before they spend
 * premium currency.
 */
using System;
using UnityEngine;
using MIDEVIA;
using Slash.Unity.DataBind.Core.Data;


public class EventOverlayContext : Context {

    /// <summary>
    /// Goal and tooltip texts for the goals panel, filled by SetEventGoals and setRulesText.
    /// </summary>
    public class EventGoalsContext : Context {
        private readonly Property<string> goldGoalProperty = new Property<string>();
        public string GoldGoal { get { return this.goldGoalProperty.Value; } set { this.goldGoalProperty.Value = value; } }

        private readonly Property<string> silverGoalProperty = new Property<string>();
        public string SilverGoal { get { return this.silverGoalProperty.Value; } set { this.silverGoalProperty.Value = value; } }

        private readonly Property<string> bronzeGoalProperty = new Property<string>();
        public string BronzeGoal { get { return this.bronzeGoalProperty.Value; } set { this.bronzeGoalProperty.Value = value; } }

        private readonly Property<string> tooltipTextProperty = new Property<string>();
        public string TooltipText { get { return this.tooltipTextProperty.Value; } set { this.tooltipTextProperty.Value = value; } }

        public void OnOpenDetails() {
            Ingame.Instance.GameViewContext.PopupContext.OnOpenGoalDetails();
        }
    }

    /// <summary>
    /// A purchasable bundle that only spends currency once a refreshed check shows the event can be
    /// joined.
    /// </summary>
    public class EventStartBundle : BundleContext {
        private EventOverlayContext parent;

        public EventStartBundle(EventOverlayContext parent, IAPPopupContext iapContext) : base(iapContext) {
            this.parent = parent;
        }

        /// <summary>
        /// Spends currency through the base class when the refresh reports Running; otherwise it
        /// only clears the transaction flag that canJoinEvent set.
        /// </summary>
        private void onAfterRefresh(bool canJoin) {
            if (canJoin) {
                base.ConsumePremiumCurrency();
            } else {
                Ingame.Instance.MetaContext.SetTransactionInProgress(false);
            }
        }

        /// <summary>
        /// Tracked as "Small" when the product name contains "Small" and as "Large" otherwise, then
        /// joins the event and ends the transaction.
        /// </summary>
        public override void OnRewardValidated() {
            Debug.Log("Reward validated: " + ProductName);
            Tracking.Manager.TrackEvent("EventBundle" + (ProductName.Contains("Small") ? "Small" : "Large"), "General");
            parent.doJoinEvent();
            Ingame.Instance.MetaContext.SetTransactionInProgress(false);
        }

        protected override void ConsumePremiumCurrency() {
            // Defers the base spend until parent.canJoinEvent has refreshed the meta and called
            // onAfterRefresh.
            parent.canJoinEvent(onAfterRefresh);
        }
    }

    /// <summary>
    /// The last event returned by MetaManager; it is compared by reference to detect a new event.
    /// </summary>
    private EventData activeEvent;
    /// <summary>
    /// Update compares states with &lt; and &lt;=, so advancing depends on the declared order of
    /// EventState values.
    /// </summary>
    private EventData.EventState state;
    /// <summary>
    /// Snapshot of Ingame.Instance.EventModel taken in each setNewState; it picks ShowReady or
    /// ShowEvent and lets Update spot a model change.
    /// </summary>
    private GameModel eventModel;

    /// <summary>
    /// Medal count last used for goal highlighting; -1 is set for a new event and also appears when
    /// there is no core model.
    /// </summary>
    private int currentMedalsCount;

    /// <summary>
    /// Pending result handler for a single canJoinEvent request; a second request before the
    /// refresh finishes replaces it.
    /// </summary>
    private Action<bool> refreshCallback;

    private bool constsInitialized;

    private readonly Property<string> eventNameProperty = new Property<string>();
    public string EventName { get { return this.eventNameProperty.Value; } set { this.eventNameProperty.Value = value; } }

    private readonly Property<string> eventDescriptionProperty = new Property<string>();
    public string EventDescription { get { return this.eventDescriptionProperty.Value; } set { this.eventDescriptionProperty.Value = value; } }

    private readonly Property<string> remainingTimeProperty = new Property<string>();
    public string RemainingTime { get { return this.remainingTimeProperty.Value; } set { this.remainingTimeProperty.Value = value; } }

    private readonly Property<EventGoalsContext> eventGoalsProperty = new Property<EventGoalsContext>(new EventGoalsContext());
    public EventGoalsContext EventGoals { get { return this.eventGoalsProperty.Value; } set { this.eventGoalsProperty.Value = value; } }

    private readonly Property<EventStartBundle> smallStartBundleProperty = new Property<EventStartBundle>();
    public EventStartBundle SmallStartBundle { get { return this.smallStartBundleProperty.Value; } set { this.smallStartBundleProperty.Value = value; } }

    private readonly Property<EventStartBundle> largeStartBundleProperty = new Property<EventStartBundle>();
    public EventStartBundle LargeStartBundle { get { return this.largeStartBundleProperty.Value; } set { this.largeStartBundleProperty.Value = value; } }

    private readonly Property<Color> backgroundColorProperty = new Property<Color>();
    public Color BackgroundColor { get { return this.backgroundColorProperty.Value; } set { this.backgroundColorProperty.Value = value; } }

    private readonly Property<bool> showPreviewProperty = new Property<bool>();
    public bool ShowPreview { get { return this.showPreviewProperty.Value; } set { this.showPreviewProperty.Value = value; } }

    private readonly Property<bool> showEventProperty = new Property<bool>();
    public bool ShowEvent { get { return this.showEventProperty.Value; } set { this.showEventProperty.Value = value; } }

    private readonly Property<bool> showReadyProperty = new Property<bool>();
    public bool ShowReady { get { return this.showReadyProperty.Value; } set { this.showReadyProperty.Value = value; } }

    private readonly Property<bool> showNoEventProperty = new Property<bool>();
    public bool ShowNoEvent { get { return this.showNoEventProperty.Value; } set { this.showNoEventProperty.Value = value; } }

    private readonly Property<bool> showReviewProperty = new Property<bool>();
    public bool ShowReview { get { return this.showReviewProperty.Value; } set { this.showReviewProperty.Value = value; } }

    private readonly Property<bool> achievementsEnabledProperty = new Property<bool>();
    public bool AchievementsEnabled { get { return this.achievementsEnabledProperty.Value; } set { this.achievementsEnabledProperty.Value = value; } }

    private readonly Property<bool> resetsEnabledProperty = new Property<bool>();
    public bool ResetsEnabled { get { return this.resetsEnabledProperty.Value; } set { this.resetsEnabledProperty.Value = value; } }

    /// <summary>
    /// Starts at -1 so the first Update reloads the event unless MetaVersion is also -1.
    /// </summary>
    private int metaVersion = -1;

    private readonly Property<bool> useAltVersionProperty = new Property<bool>();
    public bool UseAltVersion { get { return this.useAltVersionProperty.Value; } set { this.useAltVersionProperty.Value = value; } }

    private readonly Property<int> medalsWonProperty = new Property<int>();
    public int MedalsWon { get { return this.medalsWonProperty.Value; } set { this.medalsWonProperty.Value = value; } }

    private readonly Property<int> maxEventLevelProperty = new Property<int>();
    public int MaxEventLevel { get { return this.maxEventLevelProperty.Value; } set { this.maxEventLevelProperty.Value = value; } }

    private readonly Property<string> appNameProperty = new Property<string>();
    public string AppName { get { return this.appNameProperty.Value; } set { this.appNameProperty.Value = value; } }


    public EventOverlayContext(IAPPopupContext iapContext) {
        // setNewState(Hidden) must come first; other states read activeEvent.Name, and activeEvent
        // is still null here.
        BackgroundColor = GameViewContext.EVENT_PRIMARY_COLOR;
        setNewState(EventData.EventState.Hidden);
        SmallStartBundle = new EventStartBundle(this, iapContext);
        LargeStartBundle = new EventStartBundle(this, iapContext);

        // Runs once straight away so that constants and the active event are picked up before the
        // first frame.
        Update(0);
    }

    private void setRulesText() {
        if (activeEvent == null) {
            return; // Nothing to do here
        }
        // Each localized lookup falls back to the raw setting when no translation is found.
        EventDescription = Lean.LeanLocalization.GetTranslationText(activeEvent.Name + " Description") ?? activeEvent.Description;
        string fmt = Lean.LeanLocalization.GetTranslationText("EventGoalsFormat");
        string tokenName = Lean.LeanLocalization.GetTranslationText(activeEvent.Settings.TokenName) ?? activeEvent.Settings.TokenName;
        string bpNames;
        string or = Lean.LeanLocalization.GetTranslationText("or");
        string bp1 = Lean.LeanLocalization.GetTranslationText(activeEvent.Settings.RareBlueprint1) ?? activeEvent.Settings.RareBlueprint1;
        string bp2 = Lean.LeanLocalization.GetTranslationText(activeEvent.Settings.RareBlueprint2) ?? activeEvent.Settings.RareBlueprint2;
        string bp3 = Lean.LeanLocalization.GetTranslationText(activeEvent.Settings.RareBlueprint3) ?? activeEvent.Settings.RareBlueprint3;
        // The null check is on the raw third setting; two blueprints give "A or B", and three give
        // "A, B or C".
        if (activeEvent.Settings.RareBlueprint3 == null) {
            bpNames = string.Format("{0} {2} {1}", bp1, bp2, or);
        } else {
            bpNames = string.Format("{0}, {1} {3} {2}", bp1, bp2, bp3, or);
        }
        // The translated goals format is appended to the header pattern, so it can use {2} for the
        // token name and {3} for the blueprint list, while {0} and {1} are the event name and
        // description.
        string tooltipText = string.Format(
            "<align=center><size=+6>{0}</size></align>\n\n{1}\n\n" + fmt,
            activeEvent.Name,
            EventDescription,
            tokenName,
            bpNames
        );
        EventGoals.TooltipText = tooltipText;
    }

    private void setNewState(EventData.EventState newState) {
        state = newState;
        // Running splits into ShowReady (no event model yet) and ShowEvent (model present).
        ShowPreview = (newState == EventData.EventState.Preview);
        eventModel = Ingame.Instance.EventModel;
        ShowReady = (newState == EventData.EventState.Running) && (eventModel == null);
        ShowEvent = (newState == EventData.EventState.Running) && (eventModel != null);
        ShowReview = (newState == EventData.EventState.Review);
        ShowNoEvent = (newState == EventData.EventState.Hidden);

        if (newState == EventData.EventState.Hidden) {
            EventName = Lean.LeanLocalization.GetTranslationText("NoEventScheduled");
            EventDescription = Lean.LeanLocalization.GetTranslationText("NoEventScheduledDescription");
            EventGoals.TooltipText = null;
        } else {
            EventName = activeEvent.Name;
            setRulesText();
        }
    }

    private string greenify(string s) {
        return "<color=green>" + s + "</color>";
    }

    /// <summary>
    /// Goals are read again on each call, so an earlier highlight never sticks. Because of the
    /// else-if chain only the first tier reached is coloured; with Gold 30, Silver 20 and Bronze
    /// 10, a count of 25 colours only silver.
    /// </summary>
    private void SetEventGoals() {
        if (activeEvent == null) {
            return;
        }
        EventGoals.GoldGoal = Lean.LeanLocalization.GetTranslationText(activeEvent.Settings.GoldGoal);
        EventGoals.SilverGoal = Lean.LeanLocalization.GetTranslationText(activeEvent.Settings.SilverGoal);
        EventGoals.BronzeGoal = Lean.LeanLocalization.GetTranslationText(activeEvent.Settings.BronzeGoal);
        if (currentMedalsCount >= activeEvent.Settings.GoldMedals) {
            EventGoals.GoldGoal = greenify(EventGoals.GoldGoal);
        } else if (currentMedalsCount >= activeEvent.Settings.SilverMedals) {
            EventGoals.SilverGoal = greenify(EventGoals.SilverGoal);
        } else if (currentMedalsCount >= activeEvent.Settings.BronzeMedals) {
            EventGoals.BronzeGoal = greenify(EventGoals.BronzeGoal);
        }
    }

    public void Update(float elapsed) {
        // Runs once, when remote constants first become ready, and reads the product names of both
        // bundles.
        if (!constsInitialized && Constants.Instance.Ready) {
            UseAltVersion = true;
            string smallBundleName = Constants.Instance.GetRemoteString("EventSmallStartBundle");
            string largeBundleName = Constants.Instance.GetRemoteString("EventLargeStartBundle");
            SmallStartBundle.UpdateProductName(smallBundleName);
            LargeStartBundle.UpdateProductName(largeBundleName);
            constsInitialized = true;
        }
        int newVersion = MetaManager.Instance.MetaVersion;
        if (newVersion != metaVersion) {
            metaVersion = newVersion;
            // Update
            EventData newEvent = MetaManager.Instance.GetActiveEvent();
            // A new object, even for the same event, resets the overlay to Hidden; the timer
            // checks further down advance it again in this same call.
            if (object.ReferenceEquals(newEvent, activeEvent) == false) {
                activeEvent = newEvent;
                setNewState( EventData.EventState.Hidden );

                if (activeEvent != null) {
                    AchievementsEnabled = activeEvent.Settings.AchievementsEnabled;
                    ResetsEnabled = activeEvent.Settings.ResetsEnabled;
                    MaxEventLevel = activeEvent.Settings.LevelSoftCap;
                    // -1 makes the medal comparison below see a change and refresh the goals.
                    currentMedalsCount = -1;
                    SetEventGoals();
                }
                // The app name is shown only on mobile platforms and only while an event is
                // active.
                AppName = Application.isMobilePlatform && activeEvent != null ? activeEvent.Settings.AppName : null;
            }
            SetEventGoals();
            setRulesText();
            // The start bundles read their prices again, since the inventory comes with the meta.
            if (constsInitialized) {
                SmallStartBundle.UpdateProductName(SmallStartBundle.ProductName);
                LargeStartBundle.UpdateProductName(LargeStartBundle.ProductName);
            }
        }

        // Event stuff
        if (activeEvent == null || activeEvent.TimeToStartPreview > 0) {
            return;
        }
        // Medal counts are stored under the configured medals name, or under the event name when
        // none is set.
        string medalsName = activeEvent.Settings.MedalsName ?? EventName;
        int medalsCount = Ingame.Instance.CoreModel != null
            ? Ingame.Instance.CoreModel.Score.Achievements.GetEventMedalsCount(medalsName)
            : -1;
        if (currentMedalsCount != medalsCount) {
            currentMedalsCount = medalsCount;
            SetEventGoals();
        }
        // These checks run in sequence, so a single call can move Hidden to Preview and then to
        // Running when both start times have passed.
        if (activeEvent.TimeToStartPreview <= 0 && state < EventData.EventState.Preview) {
            setNewState(EventData.EventState.Preview);
        }
        if (activeEvent.TimeToStart <= 0 && state < EventData.EventState.Running) {
            setNewState(EventData.EventState.Running);
        }
        if (activeEvent.TimeToEnd <= 0) {
            if (state < EventData.EventState.Review) {
                setNewState(EventData.EventState.Review);
            }
        } else {
            // If we haven't rolled over yet, we transition back to running
            // when the model changes (and is non-null)
            if (!object.ReferenceEquals(eventModel, Ingame.Instance.EventModel)) {
                // setNewState stores the current model, so this fires only once for each model
                // change.
                setNewState(EventData.EventState.Running);
            }
        }
        // When the review window ends, the overlay goes back to Hidden; <= also covers states that
        // never reached Review.
        if (activeEvent.TimeToEndReview <= 0 && state <= EventData.EventState.Review) {
            setNewState(EventData.EventState.Hidden);
        }

        float remainingTime = 0;
        // Only Preview (time until start) and Running (time until end) count down; every other
        // state shows "0s".
        switch (state) {
        case EventData.EventState.Preview:
            remainingTime = activeEvent.TimeToStart;
            break;
        case EventData.EventState.Running:
            remainingTime = activeEvent.TimeToEnd;
            break;
        }

        if (remainingTime > 0) {
            RemainingTime = remainingTime.AsTimeString();
        } else {
            RemainingTime = "0s";
        }

        var medals = Ingame.Instance.CoreModel != null ? Ingame.Instance.CoreModel.Score.Achievements.EventMedals : null;
        if (!string.IsNullOrEmpty(medalsName) && medals != null) {
            // An event with no medal entry shows 0; MedalsWon keeps its old value when the name is
            // empty or there is no core model.
            MedalsWon = medals.ContainsKey(medalsName) ? medals[medalsName] : 0;
        }
    }

    public void JoinEvent() {
        // The callback only runs if the request gets as far as the refresh; it tracks
        // "EventBundleNone" and clears the transaction flag whatever the result.
        canJoinEvent(canJoin => {
            if (canJoin) {
                doJoinEvent();
            }
            Tracking.Manager.TrackEvent("EventBundleNone", "General");
            Ingame.Instance.MetaContext.SetTransactionInProgress(false);
        });
    }

    /// <summary>Callback after a refresh for a canJoinEvent() request</summary>
    private void onRefreshDone(bool success) {
        // On a failed refresh the current state answers the request without reloading.
        if (success) {
            Update(0);
        }
        bool hasEventRunning = (state == EventData.EventState.Running);
        if (refreshCallback != null) {
            refreshCallback(hasEventRunning);
            // Cleared so that a later refresh does not fire a finished request again.
            refreshCallback = null;
        }
    }

    private void canJoinEvent(Action<bool> callback) {
        // Without an internet connection the request ends here, and the callback is never called.
        if (Ingame.Instance.MetaContext.HasNoInternetConnection()) {
            return;
        }
        // When an update is needed and the event asset bundle cannot be loaded, the call is
        // repeated with true and the request ends.
        if (Ingame.Instance.MetaContext.NeedsUpdateForEvent(false) && !SOLVETRAAssetBundlesLoader.Instance.LoadEventBundle()) {
            Ingame.Instance.MetaContext.NeedsUpdateForEvent(true);
            return;
        }
        refreshCallback = callback;
        // Callers clear the transaction flag once they receive the result.
        Ingame.Instance.MetaContext.SetTransactionInProgress(true);
        MetaManager.Instance.Refresh(onRefreshDone);
    }

    private void doJoinEvent() {
        // The game is set up first, so the model snapshot in setNewState is taken afterwards.
        Ingame.Instance.InitEventGame(false);
        setNewState(EventData.EventState.Running);
    }

    public void OpenStorePage() {
        // Without an active event or a bundle identifier, no page is opened.
        if (string.IsNullOrEmpty(activeEvent != null ? activeEvent.Settings.AppBundleIdentifier : null)) {
            return;
        }
        string url = string.Empty;
    
        url = "market://details?id=";

        // The store URL is made from the event's bundle identifier.
        url += activeEvent.Settings.AppBundleIdentifier;

        Debug.Log("Open URL " + url);
        Application.OpenURL(url);
    }
}
