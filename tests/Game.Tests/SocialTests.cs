using System;
using System.Linq;
using Xunit;

/// <summary>Booster packs, events, the event bundle update, friends and blueprints, as a registered player.</summary>
public class SocialTests
{
    const double DAY = 86400;
    const string Gems = "get Ingame.MetaContext.IAPPopupContext.PremiumCurrency";
    const string Wood = "Ingame.MetaContext.BoosterPacks.1";
    const string Ev = "Ingame.EventOverlayContext";
    const string Fr = "Ingame.MetaContext.FriendsContext";
    const string Bp = "Ingame.MetaContext.BlueprintsContext";

    /// <summary>A new player past the tutorial's first part, which registers the account.</summary>
    static GameRun registered(params string[] more)
    {
        var game = new GameRun();
        game.LoadedAsRegistered(more);
        return game;
    }

    /// <summary>Runs with the server's clock moved by the given seconds.</summary>
    static T serverTime<T>(double offset, Func<T> run)
    {
        GameServer.Server.TimeOffset = offset;
        try {
            return run();
        } finally {
            GameServer.Server.TimeOffset = 0;
        }
    }

    [Fact]
    public void BoosterPackOpensCardsWithTokensAndGemsOpensAllAndDiscards()
    {
        var output = registered().Loaded("set Ingame.ActiveGameTab MetaGame", "wait 1",
            "call " + Wood + ".OpenBoosterPack", "get Ingame.MetaContext.SelectedBoosterPack.BoosterPackTypeId",
            "call " + Wood + ".Rewards.0.OpenReward", "wait 1", "get " + Wood + ".Rewards.0.RewardName", "get " + Wood + ".Tokens",
            "call " + Wood + ".Rewards.1.OpenRewardWithGems", "call Ingame.MetaContext.SpendConfirmationContext.OnConfirm", "wait 1",
            "get " + Wood + ".Rewards.1.RewardName", Gems,
            "call " + Wood + ".SmallBundle.OnPurchaseClicked", "wait 1", "get " + Wood + ".Tokens", Gems,
            "call " + Wood + ".OpenAllBoosterPacks", "wait 1", "get " + Wood + ".RewardsLeft", "get " + Wood + ".Tokens",
            "call " + Wood + ".ResetBoosterPack", "wait 1", "get " + Wood + ".RewardsLeft", "get " + Wood + ".Rewards.0.IsStillHidden");
        Assert.Equal(new[] { "WoodPack", "Club", "0", "Arrows", "480", "3", "430", "False", "1", "True", "True" }, output);
    }

    [Fact]
    public void BoosterPackCostsAndRefusals()
    {
        var output = registered().Loaded("set Ingame.ActiveGameTab MetaGame", "wait 1",
            // A card costs the pack's product price in gems; a small bundle is 3 tokens for 50 instead of 60.
            "get " + Wood + ".Rewards.0.Price", "get " + Wood + ".SmallBundle.Amount", "get " + Wood + ".SmallBundle.Price", "get " + Wood + ".SmallBundle.Discount",
            // Opening all needs a token per hidden card: with 1 token for 4 cards nothing opens.
            "call " + Wood + ".OpenAllBoosterPacks", "wait 1", "get " + Wood + ".TokensToOpenAll", "get " + Wood + ".Tokens",
            // With no token left a token tap opens nothing and costs nothing.
            "call " + Wood + ".Rewards.0.OpenReward", "wait 1", "call " + Wood + ".Rewards.1.OpenReward", "wait 1",
            "get " + Wood + ".Rewards.1.IsStillHidden", "get " + Wood + ".Tokens", Gems,
            // The event pack comes first, takes the event token and costs its own product price.
            "get Ingame.MetaContext.BoosterPacks.0.BoosterPackTypeId", "get Ingame.MetaContext.BoosterPacks.0.TokenIcon", "get Ingame.MetaContext.BoosterPacks.0.Rewards.0.Price",
            // Four large bundles leave 20 gems; the gem shop then names the fifth as the bundle it is.
            "call " + Wood + ".LargeBundle.OnPurchaseClicked", "wait 1", "call " + Wood + ".LargeBundle.OnPurchaseClicked", "wait 1",
            "call " + Wood + ".LargeBundle.OnPurchaseClicked", "wait 1", "call " + Wood + ".LargeBundle.OnPurchaseClicked", "wait 1", Gems,
            "call " + Wood + ".LargeBundle.OnPurchaseClicked", "get Ingame.MetaContext.IAPPopupContext.LastPremiumName");
        Assert.Equal(new[] { "20", "3", "50", "20", "4", "1", "True", "0", "500", "EventToken", "Items/EventProducts/EventToken", "20",
            "20", "Large Wood token bundle" }, output);
    }

    [Fact]
    public void EventJoinedWithAStartBundleOpensTheEventTabWithItsGoals()
    {
        var output = registered().Loaded("get " + Ev + ".EventName", "get " + Ev + ".ShowReady", "get " + Ev + ".SmallStartBundle.Price",
            "get " + Ev + ".SmallStartBundle.EventTokens.Amount",
            "call " + Ev + ".SmallStartBundle.OnPurchaseClicked", "wait 2", Gems, "get " + Ev + ".ShowEvent", "get Ingame.MetaContext.TransactionPopup",
            "set Ingame.ActiveGameTab EventGame", "wait 1", "get Ingame.GameModel.EventName", "get " + Ev + ".EventGoals.GoldGoal",
            "get " + Ev + ".EventGoals.BronzeGoal", "get " + Ev + ".MedalsWon",
            // The bundle's tokens open the event pack.
            "set Ingame.ActiveGameTab MetaGame", "wait 1", "call " + Ev + ".SmallStartBundle.EventTokens.OnOpenBoosterPack",
            "get Ingame.MetaContext.SelectedBoosterPack.Tokens");
        Assert.Equal(new[] { "Harvest Festival", "True", "100", "2", "400", "True", "False", "Harvest Festival", "Arrows", "Wood", "0", "2" }, output);
    }

    /// <summary>Half a day or less, less the time the server has run.</summary>
    const string countdown = @"^(1[01]|0?\d):\d\d:\d\d$";

    [Fact]
    public void EventStateFollowsTheServerClock()
    {
        var game = new GameRun();
        // A day and a half earlier the event is in preview: it cannot be joined and its pack is hidden.
        var preview = serverTime(-1.5 * DAY, () => game.Loaded(GameRun.Registered.Concat(new[] {
            "get " + Ev + ".ShowPreview", "get " + Ev + ".RemainingTime", "call " + Ev + ".JoinEvent", "wait 2", "get " + Ev + ".ShowReady",
            "get Ingame.EventModel", "set Ingame.ActiveGameTab MetaGame", "wait 1", "get Ingame.MetaContext.BoosterPacks.0.IsVisible" }).ToArray()));
        Assert.Equal(new[] { "True", "False", "null", "False" }, preview.Where((l, i) => i != 1));
        Assert.Matches(countdown, preview[1]);
        // After its end the review shows, and the pack counts down the review.
        var review = serverTime(7.5 * DAY, () => game.Loaded("wait 1", "get " + Ev + ".ShowReview", "get " + Ev + ".ShowEvent",
            "set Ingame.ActiveGameTab MetaGame", "wait 1", "get Ingame.MetaContext.BoosterPacks.0.IsEnabled", "get Ingame.MetaContext.BoosterPacks.0.RemainingTime"));
        Assert.Equal(new[] { "True", "False", "True" }, review.Take(3));
        Assert.Matches(countdown, review[3]);
        // After the review the next event is previewed.
        var next = serverTime(8.5 * DAY, () => game.Loaded("wait 1", "get " + Ev + ".EventName", "get " + Ev + ".ShowPreview"));
        Assert.Equal(new[] { "Winter Market", "True" }, next);
    }

    [Fact]
    public void EventFromANewerAssetBundleIsJoined()
    {
        serverTime(9.5 * DAY, () => {
            var game = registered();
            var output = game.Loaded("get " + Ev + ".EventName", "call " + Ev + ".JoinEvent", "wait 2", "get " + Ev + ".ShowEvent",
                "get Ingame.MetaContext.TransactionPopup", "get Ingame.EventModel.EventName", "get Ingame.EventModel.Factories.0.Template.ConstructionPrice");
            Assert.Equal(new[] { "Winter Market", "True", "False", "Winter Market", "8" }, output);
            // The next start registers the stored bundle again.
            Assert.Equal(new[] { "True", "8" }, game.Loaded("get " + Ev + ".ShowEvent", "get Ingame.EventModel.Factories.0.Template.ConstructionPrice"));
            return 0;
        });
    }

    [Fact]
    public void FriendsInviteAcceptRenameInvestPortraitAndDelete()
    {
        var a = registered();
        var linkA = a.Loaded("get Platform.PlatformManager.InviteLink")[0];
        var b = registered();
        var output = b.Loaded("link " + linkA, "wait 2", "set Ingame.ActiveGameTab Dynasty", "wait 2", "get Ingame.MetaContext.TransactionMessage",
            "call Ingame.MetaContext.OnCloseFail", "get " + Fr + ".Friends.Count", "call " + Fr + ".Friends.1.OpenInvestDetails",
            "call " + Fr + ".OnEditName", "set " + Fr + ".EditedName Bob", "call " + Fr + ".OnConfirmName", "wait 1", "get " + Fr + ".Friends.1.Name",
            "call " + Fr + ".Friends.1.OnCollectReward", "wait 1", "get " + Fr + ".CurrentRewardAnim.RolledReward",
            "call " + Fr + ".CurrentRewardAnim.OnRemove", "wait 1", "get " + Fr + ".Friends.1.CanInvest", "get " + Fr + ".Friends.1.Level",
            "call " + Fr + ".OnEditDynasty", "call " + Fr + ".Portraits.4.OnSelect", "call " + Fr + ".OnSelectPortrait", "wait 1",
            "get " + Fr + ".Portrait", "get Ingame.MetaContext.ChangeDynastyPopup");
        Assert.StartsWith("You are now friends with ", output[0]);
        Assert.Equal(new[] { "2", "Bob", "False", "1", "Character/05", "False" }, output.Skip(1).Where((l, i) => i != 2));
        Assert.InRange(int.Parse(output[3]), 0, 8);
        // A sees B, with the portrait B picked; after B deletes the friendship both lists hold only the mentor.
        Assert.Equal(new[] { "2", "Character/05" }, a.Loaded("set Ingame.ActiveGameTab Dynasty", "wait 1", "get " + Fr + ".Friends.Count", "get " + Fr + ".Friends.1.Portrait"));
        var deleted = b.Loaded("set Ingame.ActiveGameTab Dynasty", "wait 1", "call " + Fr + ".Friends.1.OpenInvestDetails",
            "call " + Fr + ".OnDeleteFriend", "get Ingame.MetaContext.DeleteFriendPopup", "call " + Fr + ".OnDeleteFriendConfirm", "wait 1",
            "get " + Fr + ".Friends.Count");
        Assert.Equal(new[] { "True", "1" }, deleted);
        Assert.Equal("1", a.Loaded("set Ingame.ActiveGameTab Dynasty", "wait 1", "get " + Fr + ".Friends.Count")[0]);
    }

    [Fact]
    public void FriendInvestWaitsForTheNextDayAndCanBePaidWithGems()
    {
        var game = registered();
        var first = game.Loaded("set Ingame.ActiveGameTab Dynasty", "wait 1", "get " + Fr + ".Friends.0.Name", "get " + Fr + ".Friends.0.CanInvest",
            "call Ingame.CoreModel.BonusManager.GetMultiplier Income",
            "call " + Fr + ".Friends.0.OpenInvestDetails", "call " + Fr + ".Friends.0.OnCollectReward", "wait 1",
            "call " + Fr + ".CurrentRewardAnim.OnRemove", "wait 1", "get " + Fr + ".Friends.0.CanInvest", "get " + Fr + ".Friends.0.TimeRemaining",
            "get " + Fr + ".RewardTimer", "call Ingame.CoreModel.BonusManager.GetMultiplier Income");
        Assert.Equal(new[] { "Your mentor", "True", "False" }, first.Where((l, i) => i != 2).Take(3));
        Assert.StartsWith("23:59:", first[4]);
        // In the tutorial the reward is an income multiplier of 2 (the remote FTUEReward filter).
        Assert.Equal(2 * GameRun.Number(first[2]), GameRun.Number(first[6]));
        // The next day the mentor can be invested in again; with gems it costs FriendInvestWithGems.
        var next = serverTime(DAY + 60, () => game.Loaded("set Ingame.ActiveGameTab Dynasty", "wait 2", "get " + Fr + ".Friends.0.CanInvest",
            "get " + Fr + ".InvestWithGemsPrice", Gems, "call " + Fr + ".Friends.0.OpenInvestDetails", "call " + Fr + ".Friends.0.InvestWithGems",
            "call Ingame.MetaContext.SpendConfirmationContext.OnConfirm", "wait 1", "call " + Fr + ".CurrentRewardAnim.OnRemove", "wait 1",
            Gems, "get " + Fr + ".Friends.0.CanInvest", "get " + Fr + ".Friends.0.Level"));
        Assert.Equal("True", next[0]);
        Assert.Equal("10", next[1]);
        // The reward is drawn at random from the grid, and one kind of it is 5 gems.
        Assert.Contains(int.Parse(next[3]), new[] { int.Parse(next[2]) - 10, int.Parse(next[2]) - 5 });
        Assert.Equal(new[] { "False", "2" }, next.Skip(4));
    }

    [Fact]
    public void BlueprintsMergeSplitSellUpgradeAndFilter()
    {
        var output = registered().Loaded("set Ingame.ActiveGameTab MetaGame", "wait 1",
            "call " + Wood + ".LargeBundle.OnPurchaseClicked", "wait 1", "call " + Wood + ".OpenAllBoosterPacks", "wait 1",
            "call " + Wood + ".ResetBoosterPack", "wait 1", "call " + Wood + ".OpenAllBoosterPacks", "wait 1",
            // Two upgraded Wood blueprints of stage I merge into one of stage II.
            "call " + Bp + ".Blueprints.0.Select", "get " + Bp + ".Blueprints.0.MergeAvailable", "call " + Bp + ".Blueprints.0.Merge",
            "get Ingame.MetaContext.MergeBlueprintPopup", "call " + Bp + ".MergeableBlueprints.0.Select", "get " + Bp + ".CurrentMergePreview.Stage",
            "call " + Bp + ".ExecuteMerge", "wait 1", "get " + Bp + ".Blueprints.0.Stage", "get " + Bp + ".Blueprints.1.UpgradeLevel",
            // Splitting it back costs 50 gems (two taps) and gives two of stage I.
            Gems, "call " + Bp + ".Blueprints.0.Select", "call " + Bp + ".Blueprints.0.Split", "call " + Bp + ".Blueprints.0.Split", "wait 1", Gems,
            "get " + Bp + ".Blueprints.0.Stage", "get " + Bp + ".Blueprints.1.Stage", "get " + Bp + ".Blueprints.1.UpgradeLevel",
            // Selling one (two taps) gives lore, which upgrades the other.
            "get " + Bp + ".Blueprints.1.SellReward", "call " + Bp + ".Blueprints.1.Select", "call " + Bp + ".Blueprints.1.Sell",
            "call " + Bp + ".Blueprints.1.Sell", "wait 1", "get Ingame.MetaContext.AvailableLore",
            "get " + Bp + ".Blueprints.0.UpgradePrice", "call " + Bp + ".Blueprints.0.Upgrade", "wait 1", "get " + Bp + ".Blueprints.0.UpgradeLevel",
            "get Ingame.MetaContext.AvailableLore",
            // The Wood set filter lists only the factories tagged Wood.
            "get " + Bp + ".Blueprints.Count", "set " + Bp + ".ActiveSetIndex 1", "get " + Bp + ".SetName", "get " + Bp + ".Blueprints.Count");
        Assert.Equal(new[] { "True", "True", "II", "II", "0", "380", "330", "I", "I", "1", "98", "98", "10", "2", "88", "11", "Wood", "8" }, output);
    }

    [Fact]
    public void BlueprintRulesForMergeSellSplitAndUpgrade()
    {
        var output = registered().Loaded("set Ingame.ActiveGameTab MetaGame", "wait 1",
            // The last blueprint of a kind cannot be sold.
            "get " + Bp + ".Blueprints.0.Name", "get " + Bp + ".Blueprints.0.CanSell",
            "call " + Wood + ".SmallBundle.OnPurchaseClicked", "wait 1", "call " + Wood + ".OpenAllBoosterPacks", "wait 1",
            // A new Wood of level 1 beside one of level 0: one of two can be sold, but only upgraded twins merge.
            "get " + Bp + ".Blueprints.0.UpgradeLevel", "get " + Bp + ".Blueprints.0.CanSell", "get " + Bp + ".Blueprints.0.MergeAvailable",
            // A stage I blueprint cannot be split.
            "call " + Bp + ".Blueprints.0.Split", "get " + Bp + ".Blueprints.0.ShowConfirmSplit",
            // Without lore an upgrade is refused and nothing changes.
            "get Ingame.MetaContext.AvailableLore", "get " + Bp + ".Blueprints.0.UpgradeAvailable", "call " + Bp + ".Blueprints.0.Upgrade", "wait 1",
            "get " + Bp + ".Blueprints.0.UpgradeLevel");
        Assert.Equal(new[] { "Wood", "False", "1", "True", "False", "False", "0", "False", "1" }, output);
    }
}
