/*
 * Tracks a player's progress records and turns them into levels, reset points, leaderboard reports
 * and bonus notifications. Simple records such as level, money exponent, purchases, days played
 * and speed records live in the nested AchievementsValues, which reads and writes them through the
 * game model's integer store. Blueprint set scores are rebuilt into three dictionaries each time
 * OnBlueprintsUpdatedFromServer runs. A record change goes setScore then submitScore, which
 * reports to the platform leaderboard only when Connected and this is the core model, and informs
 * the BonusManager for every type but Level. Update advances timers, mission points, event medals
 * and day counts, UpdateMoney must be fed the current money, and ExecuteReset leaves applying the
 * new level to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SocialPlatforms;

[Serializable]
public class Score
{
    /// <summary>
    /// The order matters: getScore, submitScore and the set loops treat every value from
    /// TotalBlueprintScore onward as a set, and Max serves both as the loop bound and as the "no
    /// record" marker in UnlockProduct.
    /// </summary>
    public enum ScoreType
    {
        Level,
        MaxMoneyBase10,
        NumVendorsBought,
        NumScientistsBought,
        Persistency,
        SecondsToFirstMillion,
        SecondsToFirstTrillion,
        SecondsToFirstQuintillion,
        SecondsToCopperAge,
        SecondsToBronzeAge,
        SecondsToIronAge,
        EventMedals,
		
		// sets
		TotalBlueprintScore,
		/// <summary>
		/// Each set name minus "Set" is the workshop tag it stands for, so WoodSet matches
		/// factories tagged "Wood".
		/// </summary>
		WoodSet,
		LeatherSet,
		CopperSet,
		BronzeSet,
		IronSet,
		LuxurySet,
		RenaissanceSet,
		IndustrialSet,
		MiningSet,
		ResearchSet,
		ExplorationSet,
		GemsSet,
		EmeraldSet,
		RubySet,
		SapphireSet,
		OnyxSet,
		HammerSet,
		KnifeSet,
		ModernWeaponsSet,
		Max,
    }

    [JsonIgnore]
    public bool Connected;

    // serialized
    public AchievementsValues Achievements; 
    /// <summary>
    /// Accumulated play time in seconds that checkNextUniqueDay divides into days; offline progress
    /// passed to Update is counted too.
    /// </summary>
    public double ElapsedSinceStartDay;
    /// <summary>
    /// Set back to zero only by ExecuteReset, so speed records and ingot unlock times measure the
    /// current run.
    /// </summary>
    public double SecondsSinceLastReset;
    public double SecondsAfterFirstStart;
    public double IngameSecondsAfterFirstStart;
    public int NumSessions;

    /// <summary>
    /// Level passed to IncreasedLevel, which Update applies again if the stored Level reads lower.
    /// </summary>
    [JsonIgnore] private int newLevel;
    [JsonIgnore] private GameModel gameModel;
    [JsonIgnore] private BonusManager bonusManager;

    [JsonIgnore]
    public readonly Dictionary<string, BlueprintTemplate> CurrentMaxScores = new Dictionary<string, BlueprintTemplate>();

    [JsonIgnore]
    public readonly Dictionary<string, double> CurrentSetScores = new Dictionary<string, double>();

    [JsonIgnore]
    public readonly Dictionary<string, BlueprintTemplate> SetMinScoreBlueprints = new Dictionary<string, BlueprintTemplate>();

    /// <summary>
    /// Goal factories for a product-crafting event, set by InitScoresForEvent and checked on each
    /// Update.
    /// </summary>
    private FactoryModel goldMedalFactory;
    private FactoryModel silverMedalFactory;
    private FactoryModel bronzeMedalFactory;

    /// <summary>
    /// Day count that checkNextUniqueDay must exceed before a new day is counted.
    /// </summary>
    public int NextUniqueDay = 1;

    /// <summary>
    /// The setters of Points and of AchievementsValues write into the game model's store, so
    /// constructing a Score writes zero points and the record defaults there.
    /// </summary>
    public Score(GameModel gameModel, BonusManager manager)
    {
        PointsFromMoney = 0;
        PointsFromMissions = 0;
        HasMissions = false;
        MoneyBase10 = 0;

        this.gameModel = gameModel;
        bonusManager = manager;

        Points = 0;
        Achievements = new AchievementsValues(gameModel);
    }

    //========================================================
    // gameData specific relevant methods
    //========================================================
    [JsonIgnore]
    public string LastUnlockedProduct { get; private set; }

    /// <summary>
    /// level directly from userinterface
    /// </summary>
    [JsonIgnore]
    public int Level
    {
        // Reads the stored level, capped at SCORE_CONSTS.MAX_LEVEL; setting it goes through
        // setScore, which submits nothing for Level, so SubmitLevelScore must be called to report
        // it.
        get { return getScore(ScoreType.Level); }
        set { setScore(ScoreType.Level, value); }
    }

    /// <summary>
    /// Returns null when no scoring blueprint is recorded for the workshop.
    /// </summary>
    public BlueprintTemplate GetBlueprintForWorkshop(string name) {
        return CurrentMaxScores.ContainsKey(name) ? CurrentMaxScores[name] : null;
    }

    public double GetSetScore(string name) {
        return CurrentSetScores.ContainsKey(name) ? CurrentSetScores[name] : 0;
    }

	public BlueprintTemplate GetSetMinScoreBlueprint(string setName) {
        return SetMinScoreBlueprints.ContainsKey(setName) ? SetMinScoreBlueprints[setName] : null;
    }

    public int Points
    {
        get
        {
            // Experience toward the next level, kept in the game model's integer store rather than
            // in a field.
            return gameModel.Obfuscator.GetInt((int)Obfuscator.Ints.LevelPoints);
        }

        set { gameModel.Obfuscator.SetInt((int)Obfuscator.Ints.LevelPoints, value); }
    }

    [JsonIgnore]
    public int RequiredExperience { get { return xpForLevel(Level); } }

    [JsonIgnore]
    public int PointsFromMoney { get; private set; }

    [JsonIgnore]
    public int PointsFromMissions { get; private set; }

    [JsonIgnore]
    public bool HasMissions { get; private set; }

    [JsonIgnore]
    public int PointsOnReset
    {
        get {
            // Points from money and missions together, capped at 110 per reset.
            return Math.Min(PointsFromMoney + PointsFromMissions, 110);
        }
    }

    [JsonIgnore]
    public int FameLevel
    {
        get
        {
			// The core game uses the plain level; elsewhere the level is capped at the active
			// event's LevelSoftCap, or left uncapped when no event is active.
			return gameModel.GameType.Equals("CoreGame") ? Level : Math.Min(Level, MetaManager.Instance.GetActiveEvent() != null ? MetaManager.Instance.GetActiveEvent().Settings.LevelSoftCap : Level);
        }
    }

    [JsonIgnore]
    public int MoneyBase10 { get; private set; }
    //========================================================

    public void InitScores()
    {
        // Sends every type's current value to the bonus manager, including -1 for records not yet
        // reached.
        for (int i = 0; i < (int)ScoreType.Max; ++i)
        {
            var t = (ScoreType)i;
            bonusManager.OnAchievementUnlocked(t, getScore(t));
        }
    }

    public void InitScoresForEvent()
    {
        // Requires an active event; medal factories are only looked up when the event goal is
        // crafting a product.
        var eventData = MetaManager.Instance.GetActiveEvent();
	    if (eventData.Settings.GoalType.Equals(EventData.EventSettings.GoalTypes.CraftProduct.ToString())) {
		    goldMedalFactory = gameModel.GetFactory(eventData.Settings.GoldGoal);
		    silverMedalFactory = gameModel.GetFactory(eventData.Settings.SilverGoal);
		    bronzeMedalFactory = gameModel.GetFactory(eventData.Settings.BronzeGoal);
	    }
    }

    public void UpdateMoney(double money)
    {
        // calc from absolute money, not from delta since delta cannot be used when reloading
        MoneyBase10 = money > 99 ? (int)Math.Log10(money) : 0;
        setMaxScore(ScoreType.MaxMoneyBase10, MoneyBase10);
        updateSecondsToMoneyScore(MoneyBase10);
        // One point for each power of ten from 10^(FameLevel) upward; with FameLevel 5 and
        // MoneyBase10 7 this gives 7 - 4 = 3 points.
        PointsFromMoney = Math.Max(0, MoneyBase10 - (FameLevel - 1));
    }

    public double GetMoneyForNextMoneyFamePoint()
    {
        double powBase;
        // Without money points the next one comes at 10^FameLevel (FameLevel 5 needs 100,000,
        // giving MoneyBase10 5 and 1 point); otherwise each further power of ten adds one, so
        // MoneyBase10 7 needs 10^8.
        if (PointsFromMoney > 0)
            powBase = (MoneyBase10 + 1);
        else
            powBase = FameLevel;

        return Math.Pow(10, powBase);
    }

    private void updateSecondsToMoneyScore(int newMoneyBase10)
    {
        // Speed records start at 10^6. Every bracket reached is recorded, also one passed in a
        // single jump, and setMinScore keeps the fastest time.
        if (newMoneyBase10 < 6)
            return;

        // The same rounded run time is offered to each bracket reached, and setMinScore keeps it
        // only where it beats the stored time.
        var roundedSecs = (int)Math.Round(SecondsSinceLastReset);
        setMinScore(ScoreType.SecondsToFirstMillion, roundedSecs);
        if (newMoneyBase10 >= 12) {
            setMinScore(ScoreType.SecondsToFirstTrillion, roundedSecs);
        }
        if (newMoneyBase10 >= 18) {
            setMinScore(ScoreType.SecondsToFirstQuintillion, roundedSecs);
        }
    }

    public void Update(float elapsed, bool isOfflineProgress = false)
    {
        // Reapplies a level from IncreasedLevel when the stored level reads lower, then recomputes
        // money points because FameLevel changed.
        if (newLevel > 1 && newLevel > Level)
        {
            Level = newLevel;
            UpdateMoney(gameModel.Money);
        }

        ElapsedSinceStartDay += elapsed;
        SecondsSinceLastReset += elapsed;
        SecondsAfterFirstStart += elapsed;
        // Offline catch-up counts toward day and run timers but not toward in-game time.
        if (!isOfflineProgress)
            IngameSecondsAfterFirstStart += elapsed;

        bool hasMissions = false;
        int missionsPoints = 0;
        // Recomputed from scratch each tick: every existing expedition adds its current rank.
        foreach (var expeditionModel in gameModel.Expeditions)
        {
            if (expeditionModel.DoesExist)
            {
                hasMissions = true;
                missionsPoints += expeditionModel.CurrentRank;
            }
        }
        PointsFromMissions = missionsPoints;
        HasMissions = hasMissions;

	    var eventData = MetaManager.Instance.GetActiveEvent();
	    if (eventData != null) {
		    // Runs each tick; AchievementsValues.SetEventMedals only raises a stored count, so
		    // repeats change nothing and, once several goals are reached, the largest of their
		    // medal counts is kept.
		    if (goldMedalFactory != null || silverMedalFactory != null || bronzeMedalFactory != null) {
			    var medalsName = eventData.Settings.MedalsName ?? eventData.Name;
			    // A goal counts as reached once its factory is at level 1 or more and still holds
			    // the goal's template.
			    if (goldMedalFactory != null && goldMedalFactory.Level >= 1 && goldMedalFactory.Template.Name.Equals(eventData.Settings.GoldGoal)) {
				    Ingame.Instance.CoreModel.Score.SetEventMedals(medalsName, eventData.Settings.GoldMedals);
			    }
				
			    if (silverMedalFactory != null && silverMedalFactory.Level >= 1 && silverMedalFactory.Template.Name.Equals(eventData.Settings.SilverGoal)) {
				    Ingame.Instance.CoreModel.Score.SetEventMedals(medalsName, eventData.Settings.SilverMedals);
			    }
				
			    if (bronzeMedalFactory != null && bronzeMedalFactory.Level >= 1 && bronzeMedalFactory.Template.Name.Equals(eventData.Settings.BronzeGoal)) {
				    Ingame.Instance.CoreModel.Score.SetEventMedals(medalsName, eventData.Settings.BronzeMedals);
			    }
		    }
	    }

        // Unique days are only counted on mobile or in the editor, and only for the core game.
        if (Application.isMobilePlatform || Application.isEditor)
        {
	        if (gameModel.GameType.Equals("CoreGame")) {
		        checkNextUniqueDay(0);
	        }
        }

    }

    public void SetEventMedals(string eventName, int medalCount) {
        var oldCount = Achievements.GetEventMedalsCount();
        Achievements.SetEventMedals(eventName, medalCount);
        var newCount = Achievements.GetEventMedalsCount();

        // Submits only when the total over all events rose, since the per-event count never drops.
        if (oldCount < newCount) {
            submitScore(ScoreType.EventMedals);
        }
    }

    public void NewSession(float elapsedTimeSinceLastSave)
    {
        NumSessions++;
        Tracking.Manager.SessionTransaction();
        // The time since the last save counts toward the day check but is not added to
        // ElapsedSinceStartDay.
        checkNextUniqueDay(elapsedTimeSinceLastSave);
    }

    void checkNextUniqueDay(float elapsed)
    {
        // Example: with NextUniqueDay 1 and 1.2 days elapsed, currentDay 1.2 > 1 adds one to
        // Persistency and sets NextUniqueDay to 2; a gap of several days still adds only one.
        var currentDay = (ElapsedSinceStartDay + elapsed) / DAY_IN_SECONDS;

        // trigger a new day
        if (currentDay > NextUniqueDay)
        {
            var daysPlayed = getScore(ScoreType.Persistency) + 1;

            setScore(ScoreType.Persistency, daysPlayed);

            // send tracking for new day when at least know.. one full day has been played
            var completeDays = (int)Math.Floor(currentDay);
            NextUniqueDay = completeDays + 1;
            if (completeDays > 0)
            {
                Tracking.Manager.TrackEvent("NextUniqueDay", "General");

                // Add tracking for DaysPlayed
                Tracking.Manager.TrackEvent("DaysPlayed" + daysPlayed, "General");
            }
        }
    }

    private int getScore(ScoreType score)
    {
        // Types before the sets come from AchievementsValues, where -1 means not reached; sets
        // come from CurrentSetScores keyed by tag, clamped to int range, and -1 when absent.
        if (score < ScoreType.TotalBlueprintScore)
            return Achievements.ContainsKey(score) ? Achievements.GetValueForType(score) : -1;

        string setName;
        if (score == ScoreType.TotalBlueprintScore) {
            setName = "Total";
        } else {
            setName = score.ToString().Replace("Set", string.Empty);
        }
        return CurrentSetScores.ContainsKey(setName) ? (int)Math.Min(CurrentSetScores[setName], int.MaxValue) : -1;
    }

    private void setScore(ScoreType score, int value)
    {
        // Only the eleven types from Level to SecondsToIronAge are stored; the switch in
        // SetValueForType ignores event medals and sets, so for them this only submits.
        Achievements.SetValueForType(score, value);
        submitScore(score);
    }

    private void setMaxScore(ScoreType score, int value)
    {
        // Keeps the highest value; an absent record reads -1, so any value from 0 upward is
        // stored.
        if (getScore(score) < value)
            setScore(score, value);
    }

    private void setMinScore(ScoreType score, int value)
    {
        // Keeps the lowest value; a record still at -1 counts as absent, so the first time is
        // always stored. Example: 300 is stored, then 250 replaces it and 400 is ignored.
        if (!Achievements.ContainsKey(score) || getScore(score) > value)
            setScore(score, value);
    }

    private void reportScore(ScoreType score, int value)
    {
        var leaderboardId = AchievementsContext.LeaderboardIdForScore(score);
        // Nothing is sent without a leaderboard for this type, a signed-in local user, and the
        // core game.
        if (string.IsNullOrEmpty(leaderboardId) || Social.localUser == null || !Social.localUser.authenticated || !gameModel.GameType.Equals("CoreGame"))
            return;

                // The report runs asynchronously; a failure is only logged.
                Social.ReportScore(value, leaderboardId, (success) => {
            if (!success)
                Debug.Log("Reporting score failed " + leaderboardId);
                        } );

    }

    private void submitScore(ScoreType score)
    {
        // Level is skipped here, so changing Level has no side effect until SubmitLevelScore is
        // called.
        if (score == ScoreType.Level)
            return;

        var value = getScore(score);
        // Sets are never sent to leaderboards, and only the core model reports.
        if (Connected && score < ScoreType.TotalBlueprintScore && gameModel == Ingame.Instance.CoreModel)
            reportScore(score, value);

        bonusManager.OnAchievementUnlocked(score, value);
    }

    // for some reason the level score seemed to switch between awards and no awards for some users, submit it explicitly to make sure it does not fail
    public void SubmitLevelScore() {
        var scoreType = ScoreType.Level;
        var value = getScore(scoreType);

        if (gameModel.GameType.Equals("CoreGame"))
            reportScore(scoreType, value);

        bonusManager.OnAchievementUnlocked(scoreType, value);
    }

    /// <summary>
    /// Used by GameServicesManager when connection to GameCenter/Google Play was established. Resubmits all
    /// stored scores.
    /// </summary>
    public void Resubmit()
    {
        // Set first so that the submitScore calls below also report to leaderboards.
        Connected = true;

        Debug.Log("Resubmit highscores");
        for (int i = 0; i < (int)ScoreType.Max; ++i)
        {
            var t = (ScoreType)i;
            var score = getScore(t);
            // Records still at -1 are skipped; Level is skipped inside submitScore.
            if (score >= 0)
            {
                submitScore(t);
            }
        }
    }

    public int ExecuteReset()
    {
        // With true, this also updates Points to what remains after the reset.
        int result = GetLevelAfterReset(true);

        // Level itself is not changed here, so the caller must apply the result.
        Tracking.Manager.SetCustomData(Tracking.Events.LevelReset.ToString(), Tracking.CustomMetrics.AdditionalLevels.ToString(), result - Level);
        Tracking.Manager.SetCustomData(Tracking.Events.LevelReset.ToString(), Tracking.CustomMetrics.ReceivedPoints.ToString(), PointsOnReset);
        Tracking.Manager.SetCustomData(Tracking.Events.LevelReset.ToString(), Tracking.CustomMetrics.SecondsSinceLastTime.ToString(), SecondsSinceLastReset);
        Tracking.Manager.TrackEvent(Tracking.Events.LevelReset.ToString(), Tracking.EventCategories.GameProgress.ToString());

        // Cleared after tracking, so SecondsSinceLastTime reports the length of the run just
        // finished.
        SecondsSinceLastReset = 0;
        return result;
    }

    public void IncreasedLevel(int newLevel)
    {
        // Remembered so that Update can apply the level again if the stored value reads lower.
        this.newLevel = newLevel;
        Level = newLevel;
    }

    private int xpForLevel(int level)
    {
        // The requirement depends on FameLevel, at least 1, and the index is clamped so levels
        // past the table's end use its last entry.
        int workingLevel = FameLevel > 0 ? FameLevel : 1;
        return SCORE_CONSTS.NEEDED_XP[Math.Min(SCORE_CONSTS.NEEDED_XP.Length, workingLevel) - 1];
    }

    public int GetLevelAfterReset(bool reducePoints = false)
    {
        int resultingLevel = Level;
        // Example: Points 30 plus PointsOnReset 50 is 80; against a requirement of 60 the level
        // rises by one, leaving 20.
        int wantedExperience = Points + PointsOnReset;
        int requiredExperience = RequiredExperience;

        // At most one level is gained per reset, however much experience is left over.
        if (wantedExperience >= requiredExperience)
        {
            resultingLevel++;
            wantedExperience -= requiredExperience;
            requiredExperience = xpForLevel(resultingLevel);
        }

        if (reducePoints)
        {
            // On a level-up Points drop to 0 and any leftover is discarded; otherwise the reset
            // points are added to Points.
            if (resultingLevel > Level)
            {
                Points = 0;
            }
            else
            {
                Points = wantedExperience;
            }
        }

        return resultingLevel;
    }

    public void BuyVendor(int vendor)
    {
        // Keeps the highest vendor number ever passed in.
        setMaxScore(ScoreType.NumVendorsBought, vendor);
    }

    public void BuyScientist(int scientist)
    {
        setMaxScore(ScoreType.NumScientistsBought, scientist);
    }

    public void UnlockProduct(string productName) {
        LastUnlockedProduct = productName;

        // Ingot unlocks record how fast the run reached each age, and an auto-unlock blueprint
        // still at upgrade level 0 is raised to 1, after which all blueprint scores are rebuilt.
        if (gameModel.GameType.Equals("CoreGame")) {
            var migrationScore = ScoreType.Max;
            if (productName.Equals("Copper Ingots")) {
                migrationScore = ScoreType.SecondsToCopperAge;
            } else if (productName.Equals("Bronze Ingots")) {
                migrationScore = ScoreType.SecondsToBronzeAge;
            } else if (productName.Equals("Iron Ingots")) {
                migrationScore = ScoreType.SecondsToIronAge;
            }
            if (migrationScore != ScoreType.Max)
                setMinScore(migrationScore, (int)Math.Round(SecondsSinceLastReset));

            var blueprint = MetaManager.Instance != null ? MetaManager.Instance.GetAutoUnlockBlueprint(productName) : null;
            if (blueprint != null && blueprint.UpgradeLevel == 0) {
                Debug.Log("Unlock blueprint " +  productName);    
                if (MetaManager.Instance != null) {
                    MetaManager.Instance.UpgradeBlueprint(blueprint, 1, 0);
                }
                OnBlueprintsUpdatedFromServer(MetaManager.Instance.GetBlueprints());
            }
        }
    }

    public static bool ContentMissingForSet(ScoreType t) {
        // These two are always treated as incomplete, so they never get a minimum-score blueprint.
        return t == ScoreType.TotalBlueprintScore || t == ScoreType.ModernWeaponsSet;
    }

    public bool IsIncompleteSet(ScoreType t) {
        if (ContentMissingForSet(t)) {
            return true;
        }

        var tag = ScoreToTag(t);
        // A set is incomplete if any workshop tagged with it has no scoring blueprint or one at
        // upgrade level 0 or lower; a set with no tagged workshops counts as complete. The answer
        // depends on CurrentMaxScores, so it must be built first.
        foreach (var factory in gameModel.Factories) {
            if (factory.Template.Tags.Contains(tag)) {
                var templ = GetBlueprintForWorkshop(factory.Template.Name);
                if (templ == null || templ.UpgradeLevel <= 0) {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Same mapping getScore uses: "Total", or the type name without "Set".
    /// </summary>
    public string ScoreToTag(ScoreType t) {
        if (t == ScoreType.TotalBlueprintScore) {
            return "Total";
        }
        return t.ToString().Replace("Set", string.Empty);
    }

    private void applyBlueprintScoreValue(BlueprintTemplate blueprint)
    {
        // The workshop named by the blueprint must exist, since its template supplies revenue,
        // price and icon for the score.
        var workshop = gameModel.GetFactory(blueprint.Name);
        blueprint.OriginalRevenue = workshop.Template.ProductPrice;
        blueprint.ConstructionPrice = workshop.Template.ConstructionPrice;
        blueprint.Icon = workshop.Template.Icon;
        blueprint.ScoreValue = BlueprintTemplate.CalcScore(blueprint.CurrentRevenue, blueprint.OriginalRevenue);

        var oldBlueprint = CurrentMaxScores.ContainsKey(blueprint.Name) ? CurrentMaxScores[blueprint.Name] : null;

        // A blueprint replaces the workshop's current best only with a strictly higher positive
        // score, and each set containing the workshop, plus "Total", gains the difference.
        // Example: old 40, new 70 adds 30.
        if (blueprint.ScoreValue > 0 && (oldBlueprint == null || oldBlueprint.ScoreValue < blueprint.ScoreValue )) {
            if (oldBlueprint != null) {
                oldBlueprint.InWorkshop = false;
            }
            blueprint.InWorkshop = true;
            for (var t = ScoreType.TotalBlueprintScore; t < ScoreType.Max; t++) {
                var setName = ScoreToTag(t);
                if (workshop.Template.Tags.Contains(setName) || t == ScoreType.TotalBlueprintScore) {
                    if (CurrentSetScores.ContainsKey(setName)) {
                        if (oldBlueprint != null) {
                            CurrentSetScores[setName] += blueprint.ScoreValue - oldBlueprint.ScoreValue;
                        } else {
                            CurrentSetScores[setName] += blueprint.ScoreValue;
                        }
                    } else {
                        CurrentSetScores[setName] = blueprint.ScoreValue;
                    }
                }
            }
            CurrentMaxScores[blueprint.Name] = blueprint;
        } else {
            // Blueprints that score nothing or do not beat the current best are marked as not in
            // the workshop.
            blueprint.InWorkshop = false;
        }
    }

	public void OnBlueprintsUpdatedFromServer(Dictionary<string, BlueprintTemplate> newBlueprints) {

        // A null dictionary leaves the current scores in place; anything else rebuilds all three
        // dictionaries from scratch.
        if (newBlueprints == null)
			return;

		CurrentMaxScores.Clear();
        CurrentSetScores.Clear();
        SetMinScoreBlueprints.Clear();
        foreach (var blueprint in newBlueprints) {
            applyBlueprintScoreValue(blueprint.Value);
        }
        // For every complete set, keeps the member blueprint with the lowest score, skipping
        // "Total" since the loop starts at WoodSet.
        foreach (var currentMax in CurrentMaxScores) {
            var blueprint = currentMax.Value;
            var workshop = gameModel.GetFactory(blueprint.Name);
            var tags = workshop.Template.Tags;
            for (var t = ScoreType.WoodSet; t < ScoreType.Max; t++) {
                var tag = ScoreToTag(t);
                if (tags.Contains(tag)) { // workshop is member of set
                    var currentMinScoreBlueprint = SetMinScoreBlueprints.ContainsKey(tag) ? SetMinScoreBlueprints[tag] : null;
                    var isIncomplete = this.IsIncompleteSet(t);
                    if (!isIncomplete) { // set is not incomplete
                        if (currentMinScoreBlueprint == null || currentMinScoreBlueprint.ScoreValue > blueprint.ScoreValue) {
                            SetMinScoreBlueprints[tag] = blueprint;
                        }
                    }
                }
            }
        }
		
        // The total is reported as the plain sum, without a multiplier.
        if (CurrentSetScores.ContainsKey(ScoreToTag(ScoreType.TotalBlueprintScore)))
            bonusManager.OnAchievementUnlocked(ScoreType.TotalBlueprintScore, (int)Math.Min(CurrentSetScores[ScoreToTag(ScoreType.TotalBlueprintScore)], int.MaxValue));

        for (var t = ScoreType.WoodSet; t < ScoreType.Max; t++) {
            var setName = ScoreToTag(t);
            if (CurrentSetScores.ContainsKey(setName)) {
                var factor = CurrentSetScores[setName];
                var minScoreBlueprint = factor > 0 && SetMinScoreBlueprints.ContainsKey(setName) ? SetMinScoreBlueprints[setName] : null;
                if (minScoreBlueprint != null) {
                    // Complete sets are scaled by the log of their weakest member, at least 1.
                    // Example: sum 300 with weakest 1000 gives 300 × 3 = 900; incomplete sets keep
                    // the plain sum.
                    var score = Math.Round(factor * Math.Log10(Math.Max(10, minScoreBlueprint.ScoreValue)));
                    CurrentSetScores[setName] = factor = score;
                }
                bonusManager.OnAchievementUnlocked(t, (int)Math.Min(factor, int.MaxValue));
            }
        }
    }

    /// <summary>
    /// Holds the simple records; each property reads and writes the game model's integer store, so
    /// values persist there rather than in this object.
    /// </summary>
    public class AchievementsValues
    {
        [JsonIgnore]
	    private GameModel gameModel;

        /// <summary>
        /// Medal count per event name, serialized with the object.
        /// </summary>
        public Dictionary<string, int> EventMedals = new Dictionary<string, int>();

        public AchievementsValues(GameModel gameModel) {
            this.gameModel = gameModel;

            Level = 1;
            MaxMoneyBase10 = 1;
            NumVendorsBought = 0;
            NumScientistsBought = 0;
            Persistency = 1;

            // -1 marks a speed record as not reached yet; GetValueForType returns it and
            // ContainsKey then treats the record as absent.
            SecondsToFirstMillion = -1;
            SecondsToFirstTrillion = -1;
            SecondsToFirstQuintillion = -1;

            SecondsToCopperAge = -1;
            SecondsToBronzeAge = -1;
            SecondsToIronAge = -1;
        }
		
        public int Level { 
			// Capped at SCORE_CONSTS.MAX_LEVEL on read, so a higher stored value reads as the cap.
			get { return Math.Min(gameModel.Obfuscator.GetInt((int)Obfuscator.Ints.Level), SCORE_CONSTS.MAX_LEVEL); }
			set { gameModel.Obfuscator.SetInt((int)Obfuscator.Ints.Level, value); }
		}
		
        public int MaxMoneyBase10 { 
			get { return gameModel.Obfuscator.GetInt((int)Obfuscator.Ints.MaxMoneyBase10); }
			set { gameModel.Obfuscator.SetInt((int)Obfuscator.Ints.MaxMoneyBase10, value); }
		}
		
        public int NumVendorsBought { 
			get { return gameModel.Obfuscator.GetInt((int)Obfuscator.Ints.NumVendorsBought); }
			set { gameModel.Obfuscator.SetInt((int)Obfuscator.Ints.NumVendorsBought, value); }
		}
		
        public int NumScientistsBought { 
			get { return gameModel.Obfuscator.GetInt((int)Obfuscator.Ints.NumScientistsBought); }
			set { gameModel.Obfuscator.SetInt((int)Obfuscator.Ints.NumScientistsBought, value); }
		}
		
        public int Persistency { 
			get { return gameModel.Obfuscator.GetInt((int)Obfuscator.Ints.Persistency); }
			set { gameModel.Obfuscator.SetInt((int)Obfuscator.Ints.Persistency, value); }
		}
		
        public int SecondsToFirstMillion { 
			get { return gameModel.Obfuscator.GetInt((int)Obfuscator.Ints.SecondsToFirstMillion); }
			set { gameModel.Obfuscator.SetInt((int)Obfuscator.Ints.SecondsToFirstMillion, value); }
		}
		
        public int SecondsToFirstTrillion { 
			get { return gameModel.Obfuscator.GetInt((int)Obfuscator.Ints.SecondsToFirstTrillion); }
			set { gameModel.Obfuscator.SetInt((int)Obfuscator.Ints.SecondsToFirstTrillion, value); }
		}
		
        public int SecondsToFirstQuintillion { 
			get { return gameModel.Obfuscator.GetInt((int)Obfuscator.Ints.SecondsToFirstQuintillion); }
			set { gameModel.Obfuscator.SetInt((int)Obfuscator.Ints.SecondsToFirstQuintillion, value); }
		}
		
        public int SecondsToCopperAge { 
			get { return gameModel.Obfuscator.GetInt((int)Obfuscator.Ints.SecondsToCopperAge); }
			set { gameModel.Obfuscator.SetInt((int)Obfuscator.Ints.SecondsToCopperAge, value); }
		}
		
        public int SecondsToBronzeAge { 
			get { return gameModel.Obfuscator.GetInt((int)Obfuscator.Ints.SecondsToBronzeAge); }
			set { gameModel.Obfuscator.SetInt((int)Obfuscator.Ints.SecondsToBronzeAge, value); }
		}
		
        public int SecondsToIronAge { 
			get { return gameModel.Obfuscator.GetInt((int)Obfuscator.Ints.SecondsToIronAge); }
			set { gameModel.Obfuscator.SetInt((int)Obfuscator.Ints.SecondsToIronAge, value); }
		}
		
        public void SetEventMedals(string eventName, int value) {
            // Only raises a stored count; an equal or lower value is ignored.
            if (EventMedals.ContainsKey(eventName)) {
                var oldValue = EventMedals[eventName];

                if (value <= oldValue) {
                    return;
                }

                EventMedals.Remove(eventName);
            }

            EventMedals.Add(eventName, value);
        }

        public int GetEventMedalsCount(string eventName) {
            return EventMedals.ContainsKey(eventName) ? EventMedals[eventName] : 0;
        }

        public int GetEventMedalsCount() {
            // Total medals over all events, 0 when there are none.
            return EventMedals.Sum(e => e.Value);
        }

        public void SetValueForType(ScoreType t, int value)
        {
            switch (t)
            {
                case ScoreType.Level:
                    Level = value;
                    break;
                case ScoreType.MaxMoneyBase10:
                    MaxMoneyBase10 = value;
                    break;
                case ScoreType.NumVendorsBought:
                    NumVendorsBought = value;
                    break;
                case ScoreType.NumScientistsBought:
                    NumScientistsBought = value;
                    break;
                case ScoreType.Persistency:
                    Persistency = value;
                    break;
                case ScoreType.SecondsToFirstMillion:
                    SecondsToFirstMillion = value;
                    break;
                case ScoreType.SecondsToFirstTrillion:
                    SecondsToFirstTrillion = value;
                    break;
                case ScoreType.SecondsToFirstQuintillion:
                    SecondsToFirstQuintillion = value;
                    break;
                case ScoreType.SecondsToCopperAge:
                    SecondsToCopperAge = value;
                    break;
                case ScoreType.SecondsToBronzeAge:
                    SecondsToBronzeAge = value;
                    break;
                case ScoreType.SecondsToIronAge:
                    SecondsToIronAge = value;
                    break;
            }
        }

        public int GetValueForType(ScoreType t)
        {
            switch (t)
            {
                case ScoreType.Level:
                    // Level and money exponent are capped again; every type without a case, which
                    // includes all sets, reads -1.
                    return Math.Min(Level, SCORE_CONSTS.MAX_LEVEL);
                case ScoreType.MaxMoneyBase10:
                    return Math.Min(MaxMoneyBase10, SCORE_CONSTS.MAX_MONEYBASE10);
                case ScoreType.NumVendorsBought:
                    return NumVendorsBought;
                case ScoreType.NumScientistsBought:
                    return NumScientistsBought;
                case ScoreType.Persistency:
                    return Persistency;
                case ScoreType.SecondsToFirstMillion:
                    return SecondsToFirstMillion;
                case ScoreType.SecondsToFirstTrillion:
                    return SecondsToFirstTrillion;
                case ScoreType.SecondsToFirstQuintillion:
                    return SecondsToFirstQuintillion;
                case ScoreType.SecondsToCopperAge:
                    return SecondsToCopperAge;
                case ScoreType.SecondsToBronzeAge:
                    return SecondsToBronzeAge;
                case ScoreType.SecondsToIronAge:
                    return SecondsToIronAge;
                case ScoreType.EventMedals:
                    return GetEventMedalsCount();                    
                default:
                    return -1;
            }
        }

        public bool ContainsKey(ScoreType t)
        {
            // Event medals always count as present, since a total of 0 is still a value.
            if (t == ScoreType.EventMedals) {
                return true;
            }
            return GetValueForType(t) != -1;
        }
    }
        
    /// <summary>
    /// Seconds in one day, used to turn ElapsedSinceStartDay into a day count.
    /// </summary>
    private const float DAY_IN_SECONDS = 60*60*24;
}
