/*
 * Holds one game's economy: money, vendors, factories, expeditions, and the research, bonus,
 * tutorial, auto-build and score managers. LoadFactories must run first. It sets GameType, merges
 * factory templates with save data, links factories to their inputs and consumers, and creates the
 * expeditions. Most other methods depend on that. Update advances everything each frame, while
 * BigUpdate replays offline or time-warp seconds in steps and keeps a summary whose revenue
 * ApplyDoubleOfflineBonus can pay out again. Money changes go through ChangeMoney or ReplaceMoney
 * so Score sees each new total. SetOfflineMode schedules local notifications.
 */
using MIDEVIA;
using Slash.Unity.DataBind.Core.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using Assets.SimpleAndroidNotifications;

[Serializable]
public class GameModel : IResourceSource, IResourceTarget, IResourceTemplate
{
    /// <summary>
    /// Summary of accumulated catch-up results, built by BigUpdate and dropped by ClearOfflineData;
    /// the counters are sums over every catch-up added since the record was created.
    /// </summary>
    public class OfflineData
    {
        public float SecondsSinceLastSession;
        public double ProducedItems;
        public double SoldItemsByVendors;
        public double VendorRevenue;
        public bool WasTimeWarp;
    }

    /// <summary>
    /// Fixed number of expedition slots; LoadFactories and OverrideOtherGameModel both create or
    /// refresh exactly this many, filling slots without save data with null.
    /// </summary>
    public const int MAX_EXPEDITIONS = 3;

    /// <summary>
    /// Price of the first vendor; NextVendorPrice multiplies it by VENDOR_INCREASE_FACTOR per
    /// vendor owned, and scheduleNotification reuses it as the threshold for the investment
    /// message.
    /// </summary>
    public const double VENDOR_BASE_PRICE = 1000;

    public const double VENDOR_INCREASE_FACTOR = 3.0;

    [JsonIgnore]
    public const string MONEY = "Money";

    [JsonPropertyAttribute(Required = Required.Always)]
    private Dictionary<string, FactoryModel.SerializableSaveData> factorySaveData = new Dictionary<string, FactoryModel.SerializableSaveData>();

    [JsonPropertyAttribute]
    private List<ExpeditionModel.ExpeditionData> expeditionSaveData = new List<ExpeditionModel.ExpeditionData>();

    [JsonIgnore]
    public Obfuscator Obfuscator = new Obfuscator();
    [JsonIgnore]
    public ResourceTransporter Transporter;
    [JsonIgnore]
    public List<FactoryModel> Factories;

    [JsonIgnore]
    public bool OfflineMode;
    /// <summary>
    /// Serialized with the model; TrackProgress only reports event levels when it matches the
    /// active event's name, and OverrideOtherGameModel only copies between models whose EventName
    /// values match.
    /// </summary>
    public string EventName;

    [JsonIgnore]
    private double lastOfflineRevenue;

    public GameModel()
    {
        // BonusManager is built before Score because Score takes it as a constructor argument.
        BonusManager = new BonusManager(this);
        ResearchManager = new ResearchManager(this);
        AutoBuildManager = new AutoBuildManager(this);
        FTUEManager = new FTUEManager(this);
        Score = new Score(this, BonusManager);
    }

    [JsonIgnore]
    public string GameType { get; private set; }

    [JsonIgnore]
    public string TransportIdentifier
    {
        get { return MONEY; }
    }

    [JsonIgnore]
    public string Name
    {
        get { return MONEY; }
    }

    [JsonIgnore]
    public string Icon
    {
        get { return MONEY; }
    }

    [JsonIgnore]
    public OfflineData LastOfflineData
    {
        get;
        set;
    }

    [JsonIgnore]
    public int AvailableVendors
    {
        get;
        set;
    }

    [JsonIgnore]
    public double NextVendorPrice
    {
        get
        {
            // Grows by a factor of 3 per owned vendor: 0 vendors gives 1000, 1 gives 3000, 2 gives
            // 9000.
            return VENDOR_BASE_PRICE * Math.Pow(VENDOR_INCREASE_FACTOR, VendorCount);
        }
    }

    [JsonIgnore]
    public List<ExpeditionModel> Expeditions { get; set; }

    public AutoBuildManager AutoBuildManager { get; private set; }

    public float TimeWarp { get; set; }

    [JsonPropertyAttribute(Required = Required.Always)]
    public double Money
    {
        get { return Obfuscator.GetDouble((int)Obfuscator.Doubles.Money); }
        set { Obfuscator.SetDouble((int)Obfuscator.Doubles.Money, value); }
    }

    [JsonPropertyAttribute(Required = Required.Always)]
    public int VendorCount
    {
        get { return Obfuscator.GetInt((int)Obfuscator.Ints.VendorCount); }
        set { Obfuscator.SetInt((int)Obfuscator.Ints.VendorCount, value); }
    }

    [JsonPropertyAttribute(Required = Required.Always)]
    public ResearchManager ResearchManager { get; private set; }

    [JsonPropertyAttribute(Required = Required.Always)]
    public BonusManager BonusManager { get; private set; }

    [JsonPropertyAttribute(Required = Required.Always)]
    public FTUEManager FTUEManager { get; private set; }

    [JsonPropertyAttribute(Required = Required.Always)]
    public Score Score { get; private set; }

    public bool OfflineRevenueApplied
    {
        // True when no offline revenue is waiting for ApplyDoubleOfflineBonus, including before
        // any offline catch-up has happened.
        get { return lastOfflineRevenue == 0; }
    }

    public void LoadFactories(bool reset, bool firstLoad, string gameType, List<FactoryTemplate> templates)
    {
        GameType = gameType;
        BonusManager.InitEffects();
        Score.InitScores();

        Factories = new List<FactoryModel>();
        Expeditions = new List<ExpeditionModel>();
        Transporter = new ResourceTransporter();

        // Kept so a reset can still restore each factory's layout and toggles after the live
        // dictionary is replaced.
        var oldFactorySaveData = factorySaveData;
        if (reset)
        {
            factorySaveData = new Dictionary<string, FactoryModel.SerializableSaveData>();
            ResearchManager.CurrentResearchName = null;
        }

        // Starts from all owned vendors; each factory restored from save data then subtracts the
        // vendors it already has placed.
        AvailableVendors = VendorCount;

        foreach (var template in templates)
        {
            template.Name = template.ProductType;

            if (!reset && factorySaveData.ContainsKey(template.Name))
            {
                var factory = new FactoryModel(this, template, factorySaveData[template.Name], Transporter);
                Factories.Add(factory);
                //Reserve vendors
                AvailableVendors -= factory.PlacedVendors;
            }
            else
            {
                var factory = new FactoryModel(this, template, null, Transporter);
                // On reset, or for a template without a save entry, a factory starts fresh. It
                // still inherits position, minimized state, sell-from-storage, start vendors and
                // auto-build from the previous save.
                if (oldFactorySaveData.ContainsKey(template.Name))
                {
                    var oldFactorySaveDataItem = oldFactorySaveData[template.Name];
                    factory.XPos = oldFactorySaveDataItem.XPos;
                    factory.YPos = oldFactorySaveDataItem.YPos;
                    factory.Minimize(oldFactorySaveDataItem.Minimized);
                    factory.SetSellFromStorage(oldFactorySaveDataItem.SellFromStorage);
                    factory.SetStartVendors(oldFactorySaveDataItem.StartVendors);
                    factory.SetAutoBuild(oldFactorySaveDataItem.AutoBuild);
                    factory.SetProductionDisabled(false); //Reset to free additional downbuild costs
                }
                Factories.Add(factory);
                // Registers the new factory's data so the next save includes it and
                // ReplaceFactorySaveData can find it by name.
                factorySaveData.Add(template.Name, factory.Data);
            }
        }

        foreach (var factory in Factories)
        {
            if (factory.Template.LeftResourceType != null)
            {
                // Inputs are resolved by template name and stay null when no factory has that
                // name; consumers are every factory naming this one as a left or right input.
                factory.LeftResource = Factories.FirstOrDefault(e => factory.Template.LeftResourceType.Equals(e.Template.Name));
            }
            if (factory.Template.RightResourceType != null)
            {
                factory.RightResource = Factories.FirstOrDefault(e => factory.Template.RightResourceType.Equals(e.Template.Name));
            }
            factory.Consumers.AddRange(Factories.Where(e => factory.Template.Name.Equals(e.Template.LeftResourceType) || factory.Template.Name.Equals(e.Template.RightResourceType)));
        }

        // first step is to make (not-level-0) factory visible in game view, all others will be made visible in highlight time window
        Factories[0].Minimize(false);
        // Factories[0] is required here and in Update and DoLocalReset, so an empty template list
        // throws.
        ResearchManager.FactoryResearched(Factories[0]);

        int i = 0;
        FactoryModel newModel;
        // Walks factories in template order while each one is researched, and also shows the first
        // unresearched one. With factories 0 and 1 researched and 2 not, indices 0, 1 and 2 are
        // visited.
        do
        {
            newModel = Factories[i++];
            // just for updating game GameContext.FactoryContexts list
            ResearchManager.ShowSubsequentResearchs(newModel);
        }
        while (newModel.IsResearched && i < Factories.Count);

        // Cleared after the walk so loading leaves no research selected.
        ResearchManager.CurrentResearchName = null;

        for (var index = 0; index < MAX_EXPEDITIONS; ++index)
        {
            var expedition = new ExpeditionModel(index, this);
            Expeditions.Add(expedition);
            expedition.InitFromData(expeditionSaveData.Count > index ? expeditionSaveData[index] : null);
        }
        if (reset)
        {
            // A reset restarts with 20 money; only CoreGame goes into the tutorial, while other
            // game types skip it and guarantee at least one research point.
            Money = 20;
            if (GameType.Equals("CoreGame"))
            {
                FTUEManager.PrepareWorkshopForTutorial();
            }
            else
            {
                FTUEManager.CurrentStep = FTUEManager.Step.Completed;
                ResearchManager.ResearchPoints = Math.Max(1, ResearchManager.ResearchPoints); //Allow at least 1 research in event without tutorial
            }
        }

        if (GameType.Equals("CoreGame"))
        {
            // CoreGame scores depend on blueprints: the callback handles later server updates, and
            // the direct call applies the current ones at once.
            MetaManager.Instance.SetOnBlueprintsUpdatedFromServerCallback(Score.OnBlueprintsUpdatedFromServer);
            Score.OnBlueprintsUpdatedFromServer(MetaManager.Instance.GetBlueprints());
        }
        else
        {
            Score.InitScoresForEvent();
        }

        TrackProgress();
        // Reports the loaded total to Score, since loading set Money directly without going
        // through ChangeMoney.
        Score.UpdateMoney(Money);
    }

    public void TrackProgress()
    {
        if (GameType.Equals("CoreGame"))
        {
            // Before the tutorial reaches BuyClub, the last completed tutorial step is tracked
            // again instead.
            if (FTUEManager.CurrentStep >= FTUEManager.Step.BuyClub)
            {
                var pointsToLore = MetaManager.Instance.GetPointsToLore();
                // Exactly 10 points to lore tracks the score level, unless the level is 12 or more
                // and Updater.IsSOLVETRA is set; that case and every other value track a
                // conversion rate.
                if (pointsToLore == 10 && (Score.Level < 12 || !Updater.IsSOLVETRA))
                {
                    Tracking.Manager.TrackScreen("Level_" + Score.Level);
                }
                else
                {
                    if (pointsToLore != 10)
                    {
                        // With integer division this rounds up to the next multiple of 10: 23
                        // gives (22 / 10 + 1) * 10 = 30, and 30 stays 30.
                        pointsToLore = ((pointsToLore - 1) / 10 + 1) * 10;
                    }
                    Tracking.Manager.TrackScreen("ConversionRate_" + pointsToLore);
                }
            }
            else
            {
                //Fix missing tracking
                FTUEManager.RetrackLastStepComplete();
            }
        }
        else
        {
            var ev = MetaManager.Instance.GetActiveEvent();
            // Event progress is only tracked when this model belongs to the currently active
            // event.
            if (ev != null && ev.Name.Equals(EventName))
            {
                Tracking.Manager.TrackEventLevel(ev.Settings.MedalsName, Score.Level);
            }
        }
    }

    public bool HasEnoughMoney(double amount)
    {
        // An amount equal to the current money counts as affordable.
        return amount <= Money;
    }

    public void ChangeMoney(double amount)
    {
        // Score must see every new total; ChangeMoney does not move the visible coins, so callers
        // that want that also call H4xxMoneyToView.
        Money += amount;
        Score.UpdateMoney(Money);
    }

    public FactoryModel GetFactory(int index)
    {
        // ElementAt throws for an index outside the list.
        return Factories.ElementAt(index);
    }

    public FactoryModel GetFactory(string name)
    {
        if (String.IsNullOrEmpty(name)) return null;
        // A null or empty name returns null without searching; an unknown name also gives null.
        return Factories.FirstOrDefault(e => e.Template.Name.Equals(name));
    }

    public void H4xxMoneyToView(double amount)
    {
        // we want to show that money instantly in money view WITHOUT modifying the id
        GameViewContext context;
        // The view context follows the game type: CoreGame uses the core view, every other type
        // uses the event view.
        if (GameType.Equals("CoreGame"))
        {
            context = Ingame.Instance.CoreGameViewContext;
        }
        else
        {
            context = Ingame.Instance.EventGameViewContext;
        }
        context.VisibleMoney.ViewArrived(MONEY, amount, true);
    }

    public void BigUpdate(float elapsed, bool isTimeWarp = false)
    {
        var secondsLeft = elapsed;
        Debug.Log("Processing " + (isTimeWarp ? "time warp" : "offline") + " progress for " + elapsed + " seconds!");

        double producedItems = 0;
        double soldByVendorsItems = 0;
        double vendorRevenue = 0;
        // big update logic
        do
        {
            // The zero-length Update runs the empty-game guards (first factory visible and researched,
            // money topped up to 20) and refreshes per-frame state, such as the factories' boosted
            // durations, before each step of the catch-up.
            Update(0);

            // Time warp runs the whole span as one step. Otherwise each step goes only up to the
            // next bonus end, so no step has a bonus switch in its middle.
            float stepTime = isTimeWarp ? secondsLeft : BonusManager.TimeToNextBonusEnd(secondsLeft);
            foreach (var factory in Factories)
            {
                factory.ProduceForTime(stepTime, ref producedItems, ref soldByVendorsItems, ref vendorRevenue, isTimeWarp);
            }
            ResearchManager.Update(stepTime);
            if (!isTimeWarp)
            {
                // Bonus timers only run down during offline catch-up; time warp leaves remaining
                // bonus times unchanged.
                BonusManager.Update(stepTime);
            }
            // The loop ends once the steps add up to elapsed.
            secondsLeft -= stepTime; //To terminate the loop
        }
        while (secondsLeft > 0);


        Debug.Log("Big update:  produced: " + producedItems + ", sold: " + soldByVendorsItems + ", revenue: " + vendorRevenue);
        // The transporter is advanced once for the whole span rather than per step.
        Transporter.Update(elapsed);

        if (!isTimeWarp)
        {
            // Only offline revenue is kept for ApplyDoubleOfflineBonus; time-warp revenue is paid
            // once and never doubled.
            lastOfflineRevenue += vendorRevenue;
            Score.Update(elapsed, true);
        }
        // The revenue is added to Money and also pushed to the money view in the same amount.
        ChangeMoney(vendorRevenue);
        H4xxMoneyToView(vendorRevenue);

        if (FTUEManager.FTUECompleted)
        {
            // An existing time-warp summary is left as is. An offline summary is extended by
            // further offline catch-ups, but replaced when a time warp follows, because
            // WasTimeWarp then differs.
            if (!(LastOfflineData?.WasTimeWarp ?? false))
            {
                if (LastOfflineData == null || LastOfflineData.WasTimeWarp != isTimeWarp)
                {
                    LastOfflineData = new OfflineData();
                }
                LastOfflineData.SecondsSinceLastSession += elapsed;
                LastOfflineData.ProducedItems += producedItems;
                LastOfflineData.SoldItemsByVendors += soldByVendorsItems;
                LastOfflineData.VendorRevenue += vendorRevenue;
                LastOfflineData.WasTimeWarp = isTimeWarp;
            }
        }
        else
        {
            // No summary is recorded before the tutorial's first part is complete, so nothing of
            // this catch-up is kept for a later doubling.
            ClearOfflineData();
        }
    }

    public void Update(float elapsed)
    {
        // Level 0 or below on the first factory marks an empty game: it is made visible and
        // researched, and money is topped up to 20.
        if (Factories[0].Level <= 0)
        {
            Factories[0].MakeVisible();
            if (!Factories[0].IsResearched)
            {
                ResearchManager.Research(Factories[0].Template.Name);
            }
            //Normalize money on empty game
            if (Money < 20) ReplaceMoney(20);
        }

        // Factories and expeditions update before the managers, so the managers see this frame's
        // production.
        foreach (var factory in Factories)
        {
            factory.Update(elapsed);
        }

        foreach (var expedition in Expeditions)
        {
            expedition.Update(elapsed);
        }

        Transporter.Update(elapsed);
        ResearchManager.Update(elapsed);
        Score.Update(elapsed, false);
        BonusManager.Update(elapsed);
        FTUEManager.Update(elapsed);
        AutoBuildManager.Update(elapsed);
    }

    public void ClearOfflineData()
    {
        // Also clears each factory's offline stock, so ApplyDoubleOfflineBonus afterwards pays
        // nothing from this model.
        LastOfflineData = null;
        lastOfflineRevenue = 0;
        foreach (var factory in Factories)
        {
            factory.ClearOfflineStored();
        }
    }

    void scheduleNotification(int id, float hours)
    {
        // Income per second from the core view's per-minute time-warp income, scaled by the
        // offline bonus factor if that bonus is active.
        var income = Ingame.Instance.CoreGameViewContext.VisibleMoney.TimeWarpIncomePerMinute / 60;

        // Rows are the speed, vendor and offline bonuses; column 0 holds seconds left and column 1
        // the factor. The static array is overwritten at the start of each call.
        bonuses[0, 0] = BonusManager.GetRemainingBonusTime("SpeedBonus");
        bonuses[1, 0] = BonusManager.GetRemainingBonusTime("VendorBonus");
        bonuses[2, 0] = BonusManager.GetRemainingBonusTime("OfflineBonus");
        // The speed bonus uses a fixed factor of 2, while the other two factors come from the
        // bonus manager.
        bonuses[0, 1] = 2;
        bonuses[1, 1] = BonusManager.GetBonusEffect(BonusEffects.Vendor_Revenue);
        bonuses[2, 1] = BonusManager.GetBonusEffect(BonusEffects.Offline_Production);

        if (bonuses[2, 0] > 0)
        {
            income *= bonuses[2, 1];
        }


        // Hours become whole seconds, for example 12 hours gives 43200.
        int duration = (int)(3600 * hours);

        double remainingSeconds = duration;
        double sum = 0;
        // Projects earnings over the delay in segments. Each segment runs to the earliest
        // still-running bonus end or to the end of the delay, and income at the current rate is
        // added for it. An ending bonus then divides income by its factor, and every timer is
        // reduced by the segment.
        while (remainingSeconds > 0)
        {
            int nextBonusIndex = -1;
            double nextBonusTime = remainingSeconds;
            for (int i = 0; i < bonuses.GetLength(0); ++i)
            {
                double bonus = bonuses[i, 0];
                if (bonus > 0 && bonus < nextBonusTime)
                {
                    nextBonusIndex = i;
                    nextBonusTime = bonus;
                }
            }
            sum += nextBonusTime * income;
            remainingSeconds -= nextBonusTime;
            if (nextBonusIndex >= 0)
            {
                bonuses[nextBonusIndex, 0] = 0;
                income /= bonuses[nextBonusIndex, 1];
            }
            for (int i = 0; i < bonuses.GetLength(0); ++i)
            {
                bonuses[i, 0] -= nextBonusTime;
            }
        }

        var localizedTitle = Lean.LeanLocalization.GetTranslationText("InvestmentNotificationTitle");
        string localizedMessage;
        // Above the base vendor price the message shows the projected sum; otherwise a generic
        // come-back message is used.
        if (sum > VENDOR_BASE_PRICE)
        {
            var localizedFormat = Lean.LeanLocalization.GetTranslationText("InvestmentNotificationFormat");
            var localizedSumString = LocaHelper.AsExponentialString(sum, true, false, 2, 1);
            localizedMessage = string.Format(localizedFormat, localizedSumString);
        }
        else
        {
            localizedMessage = Lean.LeanLocalization.GetTranslationText("ComeBackNotification");
        }

        NotificationManager.SendWithAppIcon(id, new System.TimeSpan(0, 0, duration), localizedTitle, localizedMessage, UnityEngine.Color.black, NotificationIcon.Clock);
        Debug.Log("Schedule notification after " + duration + " seconds: " + localizedMessage);
    }

    int scheduleFriendNotification(int id, float timeRemaining, int timeBeforeEnd, int daysInAdvance, string friendName)
    {
        // The delay is timeBeforeEnd seconds before the remaining time runs out, plus whole days.
        // For example, 5000 remaining with 900 before end and 1 day gives 4100 + 86400 = 90500
        // seconds.
        var duration = (int)(timeRemaining - timeBeforeEnd);
        duration += daysInAdvance * 60 * 60 * 24;
        var localizedTitle = Lean.LeanLocalization.GetTranslationText("DailyFriendRewardNotificationTitle");
        var localizedFormat = Lean.LeanLocalization.GetTranslationText("DailyFriendRewardNotificationMessage");
        string localizedMessage = string.Format(localizedFormat, LocaHelper.AsTimeString(timeBeforeEnd, true, false), friendName);
        NotificationManager.SendWithAppIcon(id++, new System.TimeSpan(0, 0, duration), localizedTitle, localizedMessage, UnityEngine.Color.black, NotificationIcon.Heart);
        Debug.Log("Schedule friend notification after " + duration + " seconds:" + localizedMessage);
        // Returns the next free id, so callers can chain calls without reusing an id.
        return id;
    }

    static double[,] bonuses = new double[/*bonusId*/3, /*timeOrFactor*/2];

    public void SetOfflineMode(bool enabled)
    {
        // Acts only on a real change, only on mobile or in the editor, and only for CoreGame;
        // every change there first cancels all pending notifications.
        var changed = OfflineMode != enabled;
        OfflineMode = enabled;
        if (!changed) return;
        if (!UnityEngine.Application.isMobilePlatform && !UnityEngine.Application.isEditor) return;
        if (!GameType.Equals("CoreGame")) return; //Notifications are only created for CoreGame

        NotificationManager.CancelAll();
        if (!enabled)
        {
            return;
        }

        //General notifications for Investments
        int id = 0;
        // Investment reminders at 12, 36, 96 and 168 hours, each with its own projected income.
        scheduleNotification(id++, 12);
        scheduleNotification(id++, 36);
        scheduleNotification(id++, 96);
        scheduleNotification(id++, 168);

        //Speed-up notifications
        var localizedSpeedTitle = Lean.LeanLocalization.GetTranslationText("SpeedNotificationTitle");
        var localizedSpeedMessage = Lean.LeanLocalization.GetTranslationText("SpeedNotificationText");
        var speedEnd = BonusManager.GetRemainingBonusTime("SpeedBonus");
        // Speed reminders are only sent when more than 15 minutes (900 seconds) of the bonus
        // remain, checked separately for the core model and for an existing event model.
        if (speedEnd > 60 * 15)
        {
            NotificationManager.SendWithAppIcon(id++, new System.TimeSpan(0, 0, (int)speedEnd), localizedSpeedTitle, localizedSpeedMessage, UnityEngine.Color.black, NotificationIcon.Star);
            Debug.Log("Schedule core speed notification after " + speedEnd + " seconds");
        }
        speedEnd = Ingame.Instance.EventModel != null ? Ingame.Instance.EventModel.BonusManager.GetRemainingBonusTime("SpeedBonus") : 0;
        if (speedEnd > 60 * 15)
        {
            NotificationManager.SendWithAppIcon(id++, new System.TimeSpan(0, 0, (int)speedEnd), localizedSpeedTitle, localizedSpeedMessage, UnityEngine.Color.black, NotificationIcon.Star);
            Debug.Log("Schedule event speed notification after " + speedEnd + " seconds");
        }

        //Specific notifications for daily portfolios
        Ingame.Instance.MetaContext.FriendsContext.Update(0);
        for (int i = 0; i < Ingame.Instance.MetaContext.FriendsContext.Friends.Count; i++)
        {
            var friend = Ingame.Instance.MetaContext.FriendsContext.Friends[i];
            // Pending friend for daily portfolio in about 20 to 120 minutes
            if (friend.CanInvest && friend.TimeRemainingNumber > 0)
            {
                // Remaining times above 1200 and below 7200 seconds notify 15 minutes before the
                // end; above 7200 notify one hour before; other values send nothing from this
                // branch.
                if (friend.TimeRemainingNumber > 1200 && friend.TimeRemainingNumber < 7200) // And if first pending is in 20-120 minutes notify before end
                {
                    id = scheduleFriendNotification(id, friend.TimeRemainingNumber, 900, 0, friend.Name);
                }
                else if (friend.TimeRemainingNumber > 7200) // If first pending is later notify before end
                {
                    id = scheduleFriendNotification(id, friend.TimeRemainingNumber, 3600, 0, friend.Name);
                }
            }

            // Every row that is still missing is a streak reward to receive in a few days
            // Notify them shortly before the target time
            if (!friend.CanChangeName) // Got a friend already
            {
                // One notification per offset of 1, 2, 3 and 5 days, each one hour before the same
                // daily end time.
                id = scheduleFriendNotification(id, friend.TimeRemainingNumber, 3600, 1, friend.Name);
                id = scheduleFriendNotification(id, friend.TimeRemainingNumber, 3600, 2, friend.Name);
                id = scheduleFriendNotification(id, friend.TimeRemainingNumber, 3600, 3, friend.Name);
                id = scheduleFriendNotification(id, friend.TimeRemainingNumber, 3600, 5, friend.Name);
            }

            // If daily portfolio has passed and wasn't invested
            if (!friend.CanChangeName || friend.FriendData.RecentDays[friend.FriendData.RecentDays.Length - 1] == 0)
            {
                var localizedFriendTitle = Lean.LeanLocalization.GetTranslationText("DailyFriendRewardNotificationTitle");
                var localizedFriendFormat = Lean.LeanLocalization.GetTranslationText("DailyFriendRewardNotificationAvailable");
                string localizedFriendMessage = string.Format(localizedFriendFormat, friend.Name);
                int duration = (int)friend.TimeRemainingNumber + 60; // Notify shortly after becoming pending for today (delay to prevent IAP ping)
                NotificationManager.SendWithAppIcon(id++, new System.TimeSpan(0, 0, duration), localizedFriendTitle, localizedFriendMessage, UnityEngine.Color.black, NotificationIcon.Heart);
                Debug.Log("Schedule friend notification after " + duration + " seconds:" + localizedFriendMessage);
            }
        }
    }

    public void SendResources(string resourceName, double amount)
    {
        // The resource name is not checked: sending takes the amount from Money and receiving adds
        // it, both reporting the new total to Score.
        Money -= amount;
        Score.UpdateMoney(Money);
    }

    public void ReceiveResources(string resourceName, double amount)
    {
        Money += amount;
        Score.UpdateMoney(Money);
    }

    public void UseVendor(int amount)
    {
        // Only adjusts the free-vendor count; the owned VendorCount is unchanged, and no bounds
        // are checked here.
        AvailableVendors -= amount;
    }

    public void FreeVendor(int amount)
    {
        AvailableVendors += amount;
    }

    /// <summary>
    /// Hire given amount of vendors and charge adequate costs
    /// </summary>
    /// <param name="count"></param>
    public void HireVendor(int count)
    {
        // The price is read again after each purchase, so hiring 2 vendors with none owned costs
        // 1000 + 3000 = 4000. Money is not checked first.
        while (count-- > 0)
        {
            var price = NextVendorPrice;
            ChangeMoney(-price);
            H4xxMoneyToView(-price); //Hack to move coins visible during purchase
            VendorCount++;
            AvailableVendors++;
            // Score receives the new owned count after every single vendor, not once per call.
            Score.BuyVendor(VendorCount);
        }
    }

    public void ReplaceFactorySaveData(string factoryName, FactoryModel.SerializableSaveData factoryData)
    {
        // An unknown factory name is logged and tracked as an exception, and nothing is changed.
        if (!factorySaveData.ContainsKey(factoryName))
        {
            var fail = "factorySaveData not found " + factoryName;
            Debug.Log(fail);
            Tracking.Manager.TrackException(fail, false);
            return;
        }
        // Copies the listed fields onto the stored entry instead of replacing it; fields not
        // listed, such as Minimized, SellFromStorage, SpeedupUsed and ProductionDisabled, keep
        // their stored values.
        var data = factorySaveData[factoryName];
        data.AmountInStorage = factoryData.AmountInStorage;
        data.AutoBuild = factoryData.AutoBuild;
        data.Flags = factoryData.Flags;
        data.Level = factoryData.Level;
        data.PlacedVendors = factoryData.PlacedVendors;
        data.ResearchPointsInvested = factoryData.ResearchPointsInvested;
        data.StartVendors = factoryData.StartVendors;
        data.XPos = factoryData.XPos;
        data.YPos = factoryData.YPos;
    }

    public void ReplaceMoney(double money)
    {
        // Moves money by the difference so Score and the visible coins both follow, for example
        // from 5 to 20 adds 15.
        var diff = money - Money;
        ChangeMoney(diff);
        H4xxMoneyToView(diff); //Hack to move coins visible during purchase
    }

    public void DoLocalReset(bool resetBoost)
    {
        // The level returned by the score reset is passed straight back to Score as the increased
        // level.
        var level = Score.ExecuteReset();
        Score.IncreasedLevel(level);
        foreach (var factory in Factories)
        {
            factory.Data.AmountInStorage = 0;
            // Every factory is wiped to level -2, then the first is set back to level 0 with its
            // discovery price already invested, so only it stays available.
            factory.Data.Level = -2;
            factory.Data.ResearchPointsInvested = 0;
            factory.Data.PlacedVendors = 0;
            factory.Data.SpeedupUsed = false;
            factory.Data.ProductionDisabled = false;
            ReplaceFactorySaveData(factory.Template.Name, factory.Data);
        }
        Factories[0].Data.Level = 0;
        Factories[0].Data.ResearchPointsInvested = Factories[0].Template.DiscoveryPrice;

        ResearchManager.Research(null);

        // Set directly, so Score is not told about this total here.
        Money = 20;

        if (resetBoost)
        {
            // Adds 15 minutes (900 seconds) on top of any time left for the click and research
            // bonuses, creating the entry when missing.
            const float boostDuration = 15 * 60;
            string clickType = "ClickBonus";
            string designType = "ResearchBonus";
            var leftClickTime = BonusManager.RemainingBonusTimes.ContainsKey(clickType) ? BonusManager.RemainingBonusTimes[clickType] : 0;
            BonusManager.RemainingBonusTimes[clickType] = leftClickTime + boostDuration;
            var leftDesignTime = BonusManager.RemainingBonusTimes.ContainsKey(designType) ? BonusManager.RemainingBonusTimes[designType] : 0;
            BonusManager.RemainingBonusTimes[designType] = leftDesignTime + boostDuration;
        }
    }

    public bool OverrideOtherGameModel(GameModel other)
    {
        // Copies only between models whose EventName values are both null or equal. The return
        // value is false on success and true on a mismatch, which is logged with both game types.
        if ((EventName == null && other.EventName == null) || (EventName != null && EventName.Equals(other.EventName)))
        {
            // The other model gets this model's owned vendor count and then subtracts its own
            // placed vendors, factory by factory.
            other.VendorCount = other.AvailableVendors = VendorCount;
            foreach (var factoryOther in other.Factories)
            {
                //Link to external FactorySaveData
                string factoryName = factoryOther.Template.Name;
                if (!factorySaveData.ContainsKey(factoryName))
                {
                    string fail = "OverrideOtherGameModelMissmatch factorySaveData not found " + factoryName;
                    Debug.Log(fail);
                    continue;
                }
                var data = factorySaveData[factoryName];

                var productionDisabled = data.ProductionDisabled;
                // This model's entry takes the other factory's Flags while keeping its own
                // ProductionDisabled; the other entry then receives that entry's level, storage,
                // vendors, research, position and auto-build.
                data.Flags = factoryOther.Data.Flags;
                data.ProductionDisabled = productionDisabled; //This value is not overriden from updater to keep independant across both games

                other.ReplaceFactorySaveData(factoryName, data);

                other.AvailableVendors -= factoryOther.PlacedVendors;
            }
            // Goes through ReplaceMoney so the other model's Score and money view follow the new
            // total.
            other.ReplaceMoney(Money);
            other.Score.Points = Score.Points;
            other.Score.Level = Score.Level;
            other.Score.Achievements = Score.Achievements;
            other.Score.SecondsAfterFirstStart = Score.SecondsAfterFirstStart;
            other.Score.IngameSecondsAfterFirstStart = Score.IngameSecondsAfterFirstStart;
            other.Score.NextUniqueDay = Score.NextUniqueDay;
            other.Score.SecondsSinceLastReset = Score.SecondsSinceLastReset;
            other.Score.NumSessions = Score.NumSessions;
            other.Score.ElapsedSinceStartDay = Score.ElapsedSinceStartDay;
            other.ResearchManager.ResearchPoints = ResearchManager.ResearchPoints;
            other.ResearchManager.CurrentResearchName = ResearchManager.CurrentResearchName;
            other.FTUEManager.CurrentStep = FTUEManager.CurrentStep;
            other.AutoBuildManager.Enabled = AutoBuildManager.Enabled;

            other.TimeWarp = TimeWarp;

            //Directly override Bonus Usage to maintain speed
            foreach (var bonus in other.BonusManager.BonusTemplates.Keys)
            {
                if (BonusManager.RemainingBonusTimes.ContainsKey(bonus))
                {
                    other.BonusManager.RemainingBonusTimes[bonus] = BonusManager.RemainingBonusTimes[bonus];
                }
                else if (other.BonusManager.RemainingBonusTimes.ContainsKey(bonus))
                {
                    other.BonusManager.RemainingBonusTimes.Remove(bonus);
                }
            }

            // Both models now share the same list object, and the other model's expeditions are
            // rebuilt from it slot by slot.
            other.expeditionSaveData = expeditionSaveData;
            for (var i = 0; i < MAX_EXPEDITIONS; ++i)
            {
                other.Expeditions[i].InitFromData(expeditionSaveData.Count > i ? expeditionSaveData[i] : null);
            }

            other.TrackProgress();
            return false;
        }
        else
        {
            var fail = "OverrideOtherGameModelMissmatch " + GameType + ", " + other.GameType;
            Debug.Log(fail);
            Tracking.Manager.TrackException(fail, false);
            return true;
        }
    }

    public void ApplyDoubleOfflineBonus()
    {
        foreach (var factory in Factories)
        {
            factory.ApplyDoubleOfflineBonus();
        }
        // Pays the recorded offline revenue a second time and sets it to zero, so calling again
        // adds nothing from this model and OfflineRevenueApplied becomes true.
        ChangeMoney(lastOfflineRevenue);
        H4xxMoneyToView(lastOfflineRevenue);
        lastOfflineRevenue = 0;
    }
}
