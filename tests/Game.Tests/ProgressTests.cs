/*
 * Plays the game's progression through GameRun and reads numbers back: move along resets with
 * rolled rewards, the meta reset, the offline summary and its video, boosts, expeditions, the
 * tutorial and achievement multipliers. Each script has a fixed sequence of printing commands, so
 * the asserts address results by index, and a get added mid-script shifts every later index.
 * Registered reaches registration through the board and the research panel; it is internal so
 * ProgressRuleTests, which checks the reward chances and boost timing as arithmetic on printed
 * values, can start from the same point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

/// <summary>Jobs 18-24: move along, meta reset, offline popup, boosts, expeditions, tutorial, score and multipliers.</summary>
public class ProgressTests
{
    const string MOVE = "Ingame.GameViewContext.MoveAlongContext";
    /// <summary>
    /// Current meta data read through the updater's game loader; RewardIndex, CurrentLore and the
    /// meta Level are read below it.
    /// </summary>
    const string META = "Updater.Updater.gameLoader.metaManager.CurrentMetaData";

    /// <summary>Plays the tutorial's first part through the board and the research panel; the guest registers after it.</summary>
    internal static readonly string[] Registered = {
        "call Ingame.GameViewContext.FactoryContexts.0.ProductionContext.OnSpeedup", "wait 3",
        "call Ingame.GameViewContext.FactoryContexts.0.StorageContext.Sell", "wait 1",
        "call Ingame.GameViewContext.FactoryContexts.0.ConstructionContext.BuyContext.OnClick",
        "call Ingame.CoreModel.ChangeMoney 1000000000", "wait 1",
        "call Ingame.GameViewContext.ResearchContext.Researchs.0.OnButtonClicked", "wait 1",
        "call Ingame.GameViewContext.ResearchContext.Researchs.0.OnButtonClicked", "wait 3",
    };

    [Fact]
    public void MoveAlongAsGuestResetsTheWorkshopAndTheVideoBoostAddsClickAndResearchTime()
    {
        var run = new GameRun();
        // Slots 0-2: enough XP, level 2 after the reset, level 2 after the boosted reset. Money
        // falls below 1000 and factory 1 to level 0 or lower, and the click and research bonus
        // times fall within 800..900, which leaves room for the time spent in between.
        var output = run.Loaded("call Ingame.CoreModel.ChangeMoney 1000000000", "wait 1",
            "get " + MOVE + ".EnoughXP", "get " + MOVE + ".LevelAfterReset",
            "call Consent.PersonalizedAdsConsent.OnGenericAds", "press ShowAdButton " + MOVE + ".StartBoost", "wait 1",
            "get Ingame.CoreModel.Score.Level", "get Ingame.CoreModel.Money", "get Ingame.CoreModel.Factories.1.Level",
            "call Ingame.CoreModel.BonusManager.GetRemainingBonusTime ClickBonus",
            "call Ingame.CoreModel.BonusManager.GetRemainingBonusTime ResearchBonus", "wait 3");
        Assert.Equal(new[] { "True", "2", "2" }, output.Take(3));
        Assert.True(GameRun.Number(output[3]) < 1000, output[3]);
        Assert.True(GameRun.Number(output[4]) <= 0);
        Assert.InRange(GameRun.Number(output[5]), 800, 900);
        Assert.InRange(GameRun.Number(output[6]), 800, 900);
        // The level-up registered the guest with its game: the next start keeps the level.
        Assert.Equal(new[] { "False", "2" }, run.Loaded("get Storage.BaseStorage.IsGuest", "get Ingame.CoreModel.Score.Level"));
    }

    [Fact]
    public void MoveAlongAsRegisteredPlayerRollsRerollsResetsAndSkips()
    {
        // Slots: guest flag, rolled index, storage before and after five seconds, gems after a
        // confirmed reroll; then, once the rating popup is answered with Never, the reset's level,
        // money, factory 3's level and summary flag. With only 1000 added a second reset runs on
        // too few points; then 1e12 and a paid skip give level 3; last, 1e40 and a maximized
        // chance on reward 4 set MinReward after a meta refresh.
        var output = new GameRun().Loaded(Registered.Concat(new[] {
            "get Storage.BaseStorage.IsGuest", "call Ingame.CoreModel.Factories.3.Upgrade 1 0",
            "call " + MOVE + ".ExecuteRollReward", "wait 1",
            "get " + META + ".CoreGameMeta.RewardIndex", "get Ingame.CoreModel.Factories.0.AmountInStorage", "wait 5",
            "get Ingame.CoreModel.Factories.0.AmountInStorage",
            "call " + MOVE + ".RerollReset.OnPurchaseClicked", "call Ingame.MetaContext.SpendConfirmationContext.OnConfirm", "wait 1",
            "get Updater.Updater.gameLoader.premiumManager.CurrentPremiumCurrency",
            "call " + MOVE + ".ExecuteLevelupWithoutBonus", "call Ingame.MetaContext.RatingContext.OnNever",
            "call " + MOVE + ".ExecuteLevelupWithoutBonus", "wait 2",
            "get Ingame.CoreModel.Score.Level", "get Ingame.CoreModel.Money", "get Ingame.CoreModel.Factories.3.Level",
            "get " + MOVE + ".ShowResetSummary",
            "call Ingame.CoreModel.ChangeMoney 1000", "wait 1", "get " + MOVE + ".PointsOnReset", "get " + MOVE + ".EnoughXP",
            "call " + MOVE + ".ExecuteRollReward", "wait 1", "call " + MOVE + ".ExecuteLevelupWithoutBonus", "wait 2",
            "get Ingame.CoreModel.Score.Level", "get " + MOVE + ".Points", "get Ingame.CoreModel.Money",
            "call Ingame.CoreModel.ChangeMoney 1000000000000", "wait 1", "call " + MOVE + ".ExecuteRollReward", "wait 1",
            "call " + MOVE + ".SkipReset.OnPurchaseClicked", "call Ingame.MetaContext.SpendConfirmationContext.OnConfirm", "wait 2",
            "get Ingame.CoreModel.Score.Level", "get Ingame.CoreModel.Money", "get Updater.Updater.gameLoader.premiumManager.CurrentPremiumCurrency",
            "call Ingame.CoreModel.ChangeMoney 1e40", "wait 1", "call " + MOVE + ".Rewards.4.MaximizeChance",
            "call Updater.Updater.gameLoader.metaManager.Refresh", "wait 2", "get " + MOVE + ".MinReward",
        }).ToArray());
        Assert.Equal("False", output[0]);
        Assert.InRange(GameRun.Number(output[1]), 0, 60);
        // Equal storage five seconds apart shows production is paused while the rolled reward is
        // up.
        Assert.Equal(output[2], output[3]);
        // The 500 gems that ProgressRuleTests reads after the same Registered, less the 10 a
        // reroll costs.
        Assert.Equal("490", output[4]);
        Assert.Equal(new[] { "2", "20", "-2", "True" }, output.Skip(5).Take(4));
        // Too few points for the next level: the workshop is reset, the level kept and the points banked.
        Assert.Equal(new[] { "2", "False", "2", "2", "20" }, output.Skip(9).Take(5));
        Assert.Equal("3", output[14]);
        // Money stays above the 1e12 just added, so a paid skip raises the level and keeps the
        // money.
        Assert.True(GameRun.Number(output[15]) > 1e12);
        // The skip is paid in gems; a rolled gem reward may give a few back.
        Assert.True(GameRun.Number(output[16]) < 490);
        // A target on the last reward (45..60) keeps its window from 45 when new meta rebuilds the rewards.
        Assert.Equal("45", output[17]);
    }

    [Fact]
    public void MetaResetConvertsLoreAndSendsThePlayerBackToLevelOne()
    {
        // Slots: lore shown after maximizing reward 0's chance, the rolled index, lore held after
        // the reset, level 2; then the meta reset popup opened from the Dynasty tab, its too-low
        // flag and level, and after ExecuteMetaReset the meta level, score level, transaction
        // flag, money and factory 0's level.
        var output = new GameRun().Loaded(Registered.Concat(new[] {
            "call " + MOVE + ".Rewards.0.MaximizeChance", "get " + MOVE + ".LoreOnReset",
            "call " + MOVE + ".ExecuteRollReward", "wait 1", "get " + META + ".CoreGameMeta.RewardIndex",
            "call " + MOVE + ".ExecuteLevelupWithoutBonus", "call Ingame.MetaContext.RatingContext.OnNotNow",
            "call " + MOVE + ".ExecuteLevelupWithoutBonus", "wait 2", "get " + META + ".CurrentLore", "get Ingame.CoreModel.Score.Level",
            "call Ingame.CoreModel.ChangeMoney 5000", "call Ingame.GameViewContext.FactoryContexts.0.ConstructionContext.BuyContext.OnClick",
            "set Ingame.ActiveGameTab Dynasty", "call Ingame.MetaContext.OnMetaResetClicked", "wait 1",
            "get Ingame.MetaContext.MetaResetPopup", "get Ingame.MetaContext.MetaResetPopupContext.ShowLevelTooLow",
            "get Ingame.MetaContext.MetaResetPopupContext.CurrentLevel",
            "call Ingame.MetaContext.MetaResetPopupContext.ExecuteMetaReset", "wait 2",
            "get " + META + ".CoreGameMeta.Level", "get Ingame.CoreModel.Score.Level", "get Ingame.MetaContext.TransactionInProgress",
            "get Ingame.CoreModel.Money", "get Ingame.CoreModel.Factories.0.Level",
        }).ToArray());
        // Lore was targeted (the floor at 0): a roll up to 15 is the lore the popup showed, above it gems.
        int shown = int.Parse(output[0]);
        Assert.True(shown > 0);
        // Worked case: with 4 lore shown, a roll of 12 needs CurrentLore 4, while a roll of 20
        // needs 0.
        Assert.Equal(int.Parse(output[1]) <= 15 ? shown : 0, int.Parse(output[2]));
        // ShowLevelTooLow is True and ExecuteMetaReset still runs: meta and score levels go to 1,
        // money to 20 and factory 0 back to 0.
        Assert.Equal(new[] { "2", "True", "True", "2", "1", "1", "False", "20", "0" }, output.Skip(3));
    }

    [Fact]
    public void OfflinePopupShowsTheSummaryAndTheVideoDoublesIt()
    {
        // The tutorial's first part is played with time away, which records no summary; then the player is away again.
        const string POPUP = "Ingame.GameViewContext.OfflinePopupContext", STORED = "get Ingame.CoreModel.Factories.{0}.AmountInStorage";
        // The same three gets are spliced in twice, before and after the video, so slots 6..8 and
        // 9..11 pair up factory by factory.
        var stored = Enumerable.Range(0, 3).Select(i => string.Format(STORED, i)).ToArray();
        // Slots: summary shown, header key, time away, offer flag, produced and sold counts,
        // storages; then storages after the video, offer gone, time shown as 20m 0s, and after
        // closing all popups the summary flag and LastOfflineData, now null.
        var output = new GameRun().Loaded(new[] { "call Consent.PersonalizedAdsConsent.OnGenericAds" }.Concat(GameRun.Registered).Concat(new[] {
            "call Ingame.CoreModel.ChangeMoney 20000", "wait 1", "away 600",
            "get Ingame.GameViewContext.PopupContext.ShowOfflineSummary", "get " + POPUP + ".HeaderLocaKey",
            "get " + POPUP + ".TimeSinceLastSession", "get " + POPUP + ".ShowDoubleBonusOffer",
            "get Ingame.CoreModel.LastOfflineData.ProducedItems", "get Ingame.CoreModel.LastOfflineData.SoldItemsByVendors" }).Concat(stored)
            .Concat(new[] { "press ShowAdButton " + POPUP + ".StartBoost", "wait 0.1" }).Concat(stored).Concat(new[] {
            "get " + POPUP + ".ShowDoubleBonusOffer", "get " + POPUP + ".TimeSinceLastSession",
            "call Ingame.GameViewContext.PopupContext.OnCloseAllPopups",
            "get Ingame.GameViewContext.PopupContext.ShowOfflineSummary", "get Ingame.CoreModel.LastOfflineData" }).ToArray());
        Assert.Equal(new[] { "True", "WelcomeBack", "10m 0s", "True" }, output.Take(4));
        // The video adds to the storages what the summary shows as stored (produced less sold), give or take the
        // frames it plays in.
        double summaryStored = GameRun.Number(output[4]) - GameRun.Number(output[5]);
        // Sums each factory's gain across the video: storages 100, 50, 0 before and 400, 250, 100
        // after give 600.
        double added = Enumerable.Range(0, 3).Sum(i => GameRun.Number(output[9 + i]) - GameRun.Number(output[6 + i]));
        Assert.True(summaryStored > 500, output[4]);
        Assert.InRange(added, summaryStored - 10, summaryStored + 10);
        Assert.Equal(new[] { "False", "20m 0s", "False", "null" }, output.Skip(12));
    }

    [Fact]
    public void SpeedBoostFromTheBonusSelectionRunsFourHoursAndProlongs()
    {
        const string SPEED = "Ingame.GameViewContext.BonusSelectionContext.SpeedEntry";
        var output = new GameRun().Loaded("get " + SPEED + ".RemainingTime", "call Consent.PersonalizedAdsConsent.OnGenericAds",
            "press ShowAdButton " + SPEED, "wait 1",
            "call Ingame.CoreModel.BonusManager.GetRemainingBonusTime SpeedBonus", "call Ingame.CoreModel.BonusManager.GetMultiplier ProductionSpeed",
            "get " + SPEED + ".RemainingTime", "press ShowAdButton " + SPEED, "wait 1",
            "get Ingame.GameViewContext.BonusSelectionContext.Prolonged", "call Ingame.CoreModel.BonusManager.GetRemainingBonusTime SpeedBonus");
        Assert.Equal("Inactive", output[0]);
        // 14400 seconds is four hours; the 10-second range allows for the second waited.
        Assert.InRange(GameRun.Number(output[1]), 14390, 14400);
        Assert.Equal("2", output[2]);
        // Shows whole hours and minutes, so just under 14400 seconds left prints 3h 59m.
        Assert.Equal("<color=green>3h 59m</color>", output[3]);
        Assert.Equal("1", output[4]);
        // A second video adds another 14400 seconds to what is left, about 28800 in all, with
        // Prolonged at 1, instead of restarting the time.
        Assert.InRange(GameRun.Number(output[5]), 28780, 28800);
    }

    [Fact]
    public void ExpeditionsFromTheResetToLevelSevenCollectProductsRankUpCountAndPause()
    {
        const string EXP = "Ingame.GameViewContext.ExpeditionContexts.";
        var reset = new[] { "call " + MOVE + ".ExecuteRollReward", "wait 1", "call " + MOVE + ".ExecuteLevelupWithoutBonus", "wait 2" };
        // After the first level-up brings level 2, each of the five money-then-reset rounds adds
        // one level, so 2 + 5 = 7.
        var toLevelSeven = Enumerable.Range(0, 5).SelectMany(i => new[] { "call Ingame.CoreModel.ChangeMoney 1e15", "wait 1" }.Concat(reset));
        // Slots: level, the three expedition flags, expedition 0's stored XPos, level and needs;
        // after building factory 0 and a minute, its level, remaining wood and mission points;
        // then the production toggle and two needs reads 20 seconds apart.
        var output = new GameRun().Loaded(Registered.Concat(new[] {
            "call " + MOVE + ".ExecuteRollReward", "wait 1", "call " + MOVE + ".ExecuteLevelupWithoutBonus", "call Ingame.MetaContext.RatingContext.OnNever",
        }).Concat(reset.Skip(2)).Concat(toLevelSeven).Concat(new[] {
            "get Ingame.CoreModel.Score.Level", "get " + EXP + "0.IsVisible", "get " + EXP + "1.IsVisible", "get " + EXP + "2.IsVisible",
            "get Ingame.CoreModel.Expeditions.0.XPos",
            "get " + EXP + "0.Level", "get Ingame.CoreModel.Expeditions.0.RemainingNeeds",
            "call Ingame.GameViewContext.FactoryContexts.0.ConstructionContext.BuyContext.OnClick", "wait 60",
            "get " + EXP + "0.Level", "get Ingame.CoreModel.Expeditions.0.RemainingNeeds", "get " + MOVE + ".PointsFromMissions",
            "call " + EXP + "0.OnProductionDisabledToggled", "get " + EXP + "0.ProductionDisabled", "get Ingame.CoreModel.Expeditions.0.RemainingNeeds",
            "wait 20", "get Ingame.CoreModel.Expeditions.0.RemainingNeeds",
        }).ToArray());
        // The expeditions appear after the view was built and keep their stored place (9999: not placed yet).
        Assert.Equal(new[] { "7", "True", "True", "True", "9999", "1", "[[Wood, 20]]", "2" }, output.Take(8));
        Assert.StartsWith("[[Wood, ", output[8]);
        // Substring(8) drops the eight characters of "[[Wood, " and TrimEnd strips the closing
        // brackets, so "[[Wood, 40]]" gives 40.
        Assert.True(GameRun.Number(output[8].Substring(8).TrimEnd(']')) < 57, output[8]);
        Assert.Equal("1", output[9]);
        Assert.Equal("True", output[10]);
        // Equal needs across 20 seconds show the expedition takes no wood while its production is
        // disabled.
        Assert.Equal(output[11], output[12]);
    }

    [Fact]
    public void TutorialAdvancesWithThePlayersActionsAndCanBeSkipped()
    {
        const string FTUE = "Ingame.GameViewContext.FTUEContext";
        // Each instruction follows the action just done; after skipping, the tutorial is complete,
        // buying is unlocked, research is shown and the step stays at BuyClub rather than moving
        // on.
        var output = new GameRun().Loaded("get " + FTUE + ".InstructionText", "get " + FTUE + ".BuyUnlocked",
            "call Ingame.GameViewContext.FactoryContexts.0.ProductionContext.OnSpeedup", "wait 3", "get " + FTUE + ".InstructionText",
            "call Ingame.GameViewContext.FactoryContexts.0.StorageContext.Sell", "wait 1", "get " + FTUE + ".InstructionText",
            "call Ingame.GameViewContext.FactoryContexts.0.ConstructionContext.BuyContext.OnClick", "wait 1", "get " + FTUE + ".InstructionText",
            "call " + FTUE + ".OnSkipTutorial", "wait 1",
            "get " + FTUE + ".TutorialIncomplete", "get " + FTUE + ".BuyUnlocked", "get " + FTUE + ".HideResearch",
            "get Ingame.CoreModel.FTUEManager.CurrentStep");
        Assert.Equal(new[] { "FTUE_Speedup", "False", "FTUE_SellStorage", "FTUE_Upgrade", "FTUE_BuyClub", "False", "True", "False", "BuyClub" }, output);
    }

    [Fact]
    public void MoneyRecordsUnlockAchievementsThatRaiseTheIncomeMultiplier()
    {
        const string MULT = "Ingame.GameViewContext.MultiplierContext";
        // Slots 0 and 3 are unlocked achievement counts before and after money reaches 1e9, which
        // records 9 as MaxMoneyBase10; the income multiplier goes from 1 to above 1. Entry 1's
        // details list Base first and MaxMoneyBase10 third, and deselecting clears CurrentDetails
        // and ShowDetails.
        var output = new GameRun().Loaded("get Ingame.GameViewContext.AchievementsContext.UnlockedAchievements",
            "call Ingame.CoreModel.BonusManager.GetMultiplier Income",
            "call Ingame.CoreModel.ChangeMoney 1000000000", "wait 1",
            "get Ingame.CoreModel.Score.Achievements.MaxMoneyBase10", "get Ingame.GameViewContext.AchievementsContext.UnlockedAchievements",
            "call Ingame.CoreModel.BonusManager.GetMultiplier Income",
            "get " + MULT + ".MultiplierEntries.1.MultiplierName", "get " + MULT + ".MultiplierEntries.1.MultiplierValue",
            "call " + MULT + ".MultiplierEntries.1.ToggleDetails", "get " + MULT + ".CurrentDetails.MultiplierName",
            "get " + MULT + ".MultiplierEntries.1.TooltipEntries.0.Name", "get " + MULT + ".MultiplierEntries.1.TooltipEntries.2.Name",
            "call " + MULT + ".DeselectMultiplier", "get " + MULT + ".CurrentDetails", "get " + MULT + ".MultiplierEntries.1.ShowDetails");
        Assert.Equal("1", output[1]);
        Assert.Equal("9", output[2]);
        Assert.True(int.Parse(output[3]) > int.Parse(output[0]));
        Assert.True(GameRun.Number(output[4]) > 1);
        Assert.Equal(new[] { "Income", "Income", "Base", "MaxMoneyBase10", "null", "False" }, new[] { output[5], output[7], output[8], output[9], output[10], output[11] });
        Assert.EndsWith("%", output[6]);
    }
}

/// <summary>The rules the progress jobs rest on: reward chances and rolls, boost timing and offline catch-up.</summary>
public class ProgressRuleTests
{
    const string MOVE = "Ingame.GameViewContext.MoveAlongContext";

    [Fact]
    public void RewardChancesFollowTheResetPointsAndRollsStayInTheWindowWhileTheGameIsFrozen()
    {
        // Slots: reset points, MinReward, five chances; after a roll the current reward, new
        // MinReward, summary flag and storage five seconds apart; after an aborted reroll the
        // reward and the gems.
        var commands = ProgressTests.Registered.Concat(new[] { "get " + MOVE + ".PointsOnReset", "get " + MOVE + ".MinReward" })
            .Concat(Enumerable.Range(0, 5).Select(i => "get " + MOVE + ".Rewards." + i + ".Chance"))
            .Concat(new[] { "call " + MOVE + ".ExecuteRollReward", "wait 1", "get " + MOVE + ".CurrentReward", "get " + MOVE + ".MinReward",
                "get " + MOVE + ".ShowResetSummary", "get Ingame.CoreModel.Factories.0.AmountInStorage", "wait 5", "get Ingame.CoreModel.Factories.0.AmountInStorage",
                "call " + MOVE + ".RerollReset.OnPurchaseClicked", "call Ingame.MetaContext.SpendConfirmationContext.OnAbort", "wait 1",
                "get " + MOVE + ".CurrentReward", "get Updater.Updater.gameLoader.premiumManager.CurrentPremiumCurrency" }).ToArray();
        var output = new GameRun().Loaded(commands);
        int points = int.Parse(output[0]);
        double min = GameRun.Number(output[1]);
        Assert.True(points > 0);
        // MinReward is twice the reset points, capped at 60: 5 points give 10, 40 points give 60.
        Assert.Equal(Math.Min(2 * points, 60), min);
        // Lore up to 15, gems to 25, a token to 35, a blueprint to 45, double lore to 60 (the stand-in's table).
        int[] edges = { 0, 15, 25, 35, 45, 60 };
        for (int i = 0; i < 5; i++) {
            // Each chance is the share of the 25-wide window from min to min+25 inside that
            // reward's range. With min 10: lore gets 10..15, 5/25 = 0.2; gems 15..25, 0.4; the
            // token 25..35, 0.4; the rest 0. The last range ends at 86, not 60, so with min 60 the
            // window 60..85 gives it 25/25 = 1.
            double end = Math.Min(i == 4 ? 60 + 26 : edges[i + 1], min + 25), start = Math.Max(edges[i], min);
            // The last argument compares to three decimal places.
            Assert.Equal(Math.Max(end - start, 0) / 25, GameRun.Number(output[2 + i]), 3);
        }
        double rolled = GameRun.Number(output[7]);
        // A roll lands above MinReward but not past 60, and the next MinReward is one above it: a
        // roll of 30 makes 31.
        Assert.InRange(rolled, min + 1, Math.Min(min + 25, 60));
        Assert.Equal(rolled + 1, GameRun.Number(output[8]));
        Assert.Equal("False", output[9]);
        // Storage does not move in five seconds while the reward is up, and an aborted reroll
        // keeps the rolled reward and all 500 gems.
        Assert.Equal(output[10], output[11]);
        Assert.Equal(output[7], output[12]);
        Assert.Equal("500", output[13]);
    }

    [Fact]
    public void OfflineCatchUpCountsASpeedBoostOnlyUntilItEnds()
    {
        const string BONUS = "Ingame.CoreModel.BonusManager";
        // Slots: storage before and after 600 seconds away, time to the boost's end with limits
        // 100000 and 10, storage before and after 18000 seconds away, the multiplier then, and the
        // time to the next end with no boost left.
        var output = new GameRun().Loaded("call Consent.PersonalizedAdsConsent.OnGenericAds",
            "get Ingame.CoreModel.Factories.0.AmountInStorage", "away 600", "get Ingame.CoreModel.Factories.0.AmountInStorage",
            "press ShowAdButton Ingame.GameViewContext.BonusSelectionContext.SpeedEntry", "wait 0.1",
            "call " + BONUS + ".TimeToNextBonusEnd 100000", "call " + BONUS + ".TimeToNextBonusEnd 10",
            "get Ingame.CoreModel.Factories.0.AmountInStorage", "away 18000", "get Ingame.CoreModel.Factories.0.AmountInStorage",
            "call " + BONUS + ".GetMultiplier ProductionSpeed", "call " + BONUS + ".TimeToNextBonusEnd 100000");
        // Unboosted items per second: 30 more items in 600 seconds give 0.05.
        double rate = (GameRun.Number(output[1]) - GameRun.Number(output[0])) / 600;
        Assert.True(rate > 0);
        Assert.InRange(GameRun.Number(output[2]), 14390, 14400);
        // TimeToNextBonusEnd gives back its limit when that comes first: 10 against about 14400
        // left.
        Assert.Equal("10", output[3]);
        // Four boosted hours at twice the speed, then one hour at the normal speed.
        double produced = GameRun.Number(output[5]) - GameRun.Number(output[4]);
        // 18000 seconds split as 14400 boosted and 3600 normal count as 2 × 14400 + 3600 = 32400
        // unboosted seconds; at 0.05 per second that is 1620 items, with 1% either way allowed.
        Assert.InRange(produced, rate * (2 * 14400 + 3600) * 0.99, rate * (2 * 14400 + 3600) * 1.01);
        // With the boost over the multiplier is back to 1, and with no boost left to end the limit
        // 100000 comes back.
        Assert.Equal(new[] { "1", "100000" }, output.Skip(6));
    }
}
