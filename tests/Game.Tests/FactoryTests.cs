/*
 * Plays the game as a new player would, from scripts of text commands, and checks the values the
 * scripts read back. Each test joins command lists with Play, which passes them in order to a
 * fresh GameRun. The commands are "call", "set", "get", "wait", "away", "pan", "pinch", "drag" and
 * "key", with "call", "set" and "get" naming members by dotted paths from the game's view
 * contexts. The returned list holds one entry per "get" (Money is one too), in script order. Each
 * assertion's indexes therefore have to be recounted whenever a reading is added to a script or
 * removed from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

/// <summary>Building, producing, vendors, research, multi-buy, auto-build and the board, as a new player.</summary>
public class FactoryTests
{
    /// <summary>
    /// G is the root of every path; F(i) prefixes it to reach a factory context. For example, F(1)
    /// gives "Ingame.CoreGameViewContext.FactoryContexts.1". As the readings below show, factory 0
    /// is the wood, 1 the club and 2 the arrows.
    /// </summary>
    public const string G = "Ingame.CoreGameViewContext";
    public const string Money = "get Ingame.CoreModel.Money";
    public static string F(int i) => G + ".FactoryContexts." + i;

    /// <summary>The tutorial's first steps as a player does them: tap, sell, level up. They research the club, arrows and stone.</summary>
    public static readonly string[] FirstSteps = {
        "call " + F(0) + ".ProductionContext.OnSpeedup", "wait 3", "call " + F(0) + ".StorageContext.Sell",
        "call " + F(0) + ".ConstructionContext.BuyContext.OnClick" };

    /// <summary>Leaves the game for a while, then sells the wood made meanwhile.</summary>
    public static string[] Earn(int seconds) => new[] { "away " + seconds, "call " + F(0) + ".StorageContext.Sell", "wait 0.2" };

    /// <summary>
    /// SelectMany keeps the parts and their commands in the order given, so an opening such as
    /// FirstSteps always runs before the commands after it.
    /// </summary>
    public static List<string> Play(params string[][] parts) => new GameRun().Loaded(parts.SelectMany(p => p).ToArray());

    /// <summary>
    /// Only packs literal commands into an array, so they can sit among FirstSteps and Earn as one
    /// of Play's parts.
    /// </summary>
    public static string[] Cmd(params string[] commands) => commands;

    [Fact]
    public void BuildAFactoryLevelItUpAndDown()
    {
        var c = F(1) + ".ConstructionContext";
        var o = Play(FirstSteps, Earn(100), Cmd("get " + F(1) + ".IsVisible", "call " + F(1) + ".OnSelect", Money, "get " + c + ".Price",
            "call " + c + ".BuyContext.OnClick", "get " + F(1) + ".Level", "get " + F(1) + ".IsVisible", Money, "get " + c + ".Price",
            "call " + c + ".BuyContext.OnClick", "get " + F(1) + ".Level", Money,
            "call " + c + ".SellContext.OnClick", "get " + c + ".ShowDowngradeConfirm", "call " + c + ".OnDowngrade",
            "get " + F(1) + ".Level", "get " + c + ".ShowDowngradeConfirm", Money, "wait 5", "get " + F(1) + ".StorageContext.Amount"));
        // m is the money before the first purchase; the expected prices and amounts are traced
        // from it.
        double m = GameRun.Number(o[1]);
        // The club is hidden and costs 60. Once bought it shows at level 1 with m - 60 left. The
        // next level costs 65, leaving m - 125. Selling asks for confirmation, and confirming the
        // downgrade returns the club to level 1 with the money still at m - 125, so the downgrade
        // refunds nothing.
        Assert.Equal(new[] { "False", "60", "1", "True", (m - 60).ToString(), "65", "2", (m - 125).ToString(), "True", "1", "False", (m - 125).ToString() },
            o.Take(13).Where((v, i) => i != 1));
        // After five seconds at level 1, the club has made at least some goods.
        Assert.True(GameRun.Number(o[13]) > 0);
    }

    [Fact]
    public void SpeedUpSellStorageAndPauseProduction()
    {
        var p = F(0) + ".ProductionContext";
        var o = Play(Cmd("get " + F(0) + ".Model.TimeInvested", "call " + p + ".OnSpeedup", "get " + F(0) + ".Model.TimeInvested",
            "get " + F(0) + ".Model.SpeedupUsed", "get Ingame.Options.SpeedUps", "wait 3", Money, "get " + F(0) + ".StorageContext.Amount",
            "call " + F(0) + ".StorageContext.Sell", Money, "get Ingame.Options.Sells",
            "call " + F(0) + ".StorageContext.IncContext.OnClick", "get " + F(0) + ".StorageContext.PlacedVendors",
            "call " + p + ".OnProductionDisabledToggled", "get " + p + ".ProductionDisabled", "get " + F(0) + ".InfoAvailable",
            "get " + F(0) + ".StorageContext.PlacedVendors", "get Ingame.CoreModel.AvailableVendors", "get " + F(0) + ".StorageContext.Amount",
            "wait 3", "get " + F(0) + ".StorageContext.Amount", "call " + p + ".OnProductionDisabledToggled", "wait 3", "get " + F(0) + ".StorageContext.Amount"));
        // A tap halves the time left of the cycle (one frame runs after it).
        Assert.Equal(GameRun.Number(o[0]) + (1 - GameRun.Number(o[0])) / 2 + 0.1, GameRun.Number(o[1]), 3);
        // The tap counts as a used speedup and is recorded once in the options.
        Assert.Equal(new[] { "True", "1" }, o.Skip(2).Take(2));
        // Money after the sale equals money before plus the amount sold, which is a price of 1 per
        // wood.
        Assert.Equal(GameRun.Number(o[4]) + GameRun.Number(o[5]), GameRun.Number(o[6]));
        // The sale is counted once and one vendor is placed. Pausing production makes
        // InfoAvailable true and takes the vendor back, leaving 0 placed and all 3 vendors
        // available.
        Assert.Equal(new[] { "1", "1", "True", "True", "0", "3" }, o.Skip(7).Take(6));
        // While paused, three seconds add no wood.
        Assert.Equal(o[13], o[14]);
        // Once production is resumed, three seconds add at least two wood.
        Assert.True(GameRun.Number(o[15]) >= GameRun.Number(o[14]) + 2);
    }

    [Fact]
    public void HireVendorsPlaceAndTakeThemBackAndStartVendors()
    {
        var v = G + ".VendorContext";
        var o = Play(FirstSteps, Earn(100), Cmd("set " + F(0) + ".ConstructionContext.BuyContext.CurrentBuyMode Max",
            "call " + F(0) + ".ConstructionContext.BuyContext.OnClick"), Earn(2000), Cmd(
            "get " + v + ".VendorCount", "get " + v + ".VendorPrice", Money, "call " + v + ".BuyContext.OnClick", Money,
            "get " + v + ".VendorCount", "get " + v + ".VendorsAvailable", "get " + v + ".VendorPrice", "get " + v + ".HasEnoughMoney",
            "set " + F(0) + ".StorageContext.IncContext.CurrentBuyMode Max", "call " + F(0) + ".StorageContext.IncContext.OnClick",
            "get " + F(0) + ".StorageContext.PlacedVendors", "get " + v + ".VendorsInUse", "get " + v + ".VendorsAvailable",
            Money, "wait 1", Money, "call " + F(0) + ".StorageContext.DecContext.OnClick", "get " + F(0) + ".StorageContext.PlacedVendors",
            "get " + v + ".VendorsAvailable",
            "call " + F(1) + ".OnSelect", "call " + F(1) + ".ConstructionContext.IncVendorsContext.OnClick", "wait 0.2",
            "get " + F(1) + ".ConstructionContext.StartVendors", "call " + F(1) + ".ConstructionContext.BuyContext.OnClick",
            "get " + F(1) + ".StorageContext.PlacedVendors", "get " + v + ".VendorsAvailable"));
        // A new game starts with 3 vendors; the 4th costs 1000 * 3^3.
        Assert.Equal(new[] { "3", "27000" }, o.Take(2));
        Assert.Equal(GameRun.Number(o[2]) - 27000, GameRun.Number(o[3]));
        // After the purchase there are 4 vendors, all free. The next one costs 81000 = 1000 * 3^4,
        // which the money no longer covers. Max then places all 4 on the wood, leaving none
        // available.
        Assert.Equal(new[] { "4", "4", "81000", "False", "4", "4", "0" }, o.Skip(4).Take(7));
        // Four vendors sell four wood a second.
        Assert.Equal(GameRun.Number(o[11]) + 4, GameRun.Number(o[12]));
        // One DecContext click takes a vendor back (3 placed, 1 free). A start vendor of 1 on the
        // club shows as 1, and building the club places it, so no vendor is left available.
        Assert.Equal(new[] { "3", "1", "1", "1", "0" }, o.Skip(13));
    }

    [Fact]
    public void ResearchBuysPointsChoosesHidesAnEntryAndUnlocksFactories()
    {
        var r = G + ".ResearchContext";
        var o = Play(Cmd("call " + G + ".FTUEContext.OnSkipTutorial"), Earn(100), Cmd(Money, "get " + r + ".ResearchPointPrice",
            "call " + r + ".BuyContext.OnClick", Money, "get " + r + ".ResearchPointCount", "get " + r + ".Researchs.0.Name",
            "get " + r + ".Researchs.0.CurrentStateText", "get " + F(1) + ".Model.IsResearched", "wait 11", "get " + F(1) + ".Model.Level",
            "get " + F(1) + ".Model.IsResearched", "get " + r + ".Researchs.0.CurrentStateText", "get " + r + ".Researchs.1.Name",
            "get " + r + ".Researchs.1.CurrentStateText", "call " + r + ".Researchs.1.OnEnabledChanged",
            "get Ingame.CoreModel.ResearchManager.CurrentResearchName", "get " + r + ".Researchs.1.Name",
            "call " + r + ".Researchs.0.OnButtonClicked", "get " + F(1) + ".Level", "get " + G + ".SelectedFactoryContext.Name", Money));
        // Indexes 0, 2 and 16 are money readings. A research point costs 20. Club research is
        // Active and the club is unresearched, then after 11 seconds it is researched at level 0
        // and its entry reads Ready. Toggling entry 1 (Arrows) makes Stone the current research
        // and puts Stone in that entry's place. Clicking the Ready entry builds the club at level
        // 1 and selects it.
        Assert.Equal(new[] { "20", "1", "Club", "Active", "False", "0", "True", "Ready", "Arrows", "Active", "Stone", "Stone", "1", "Club" },
            o.Where((v, i) => i != 0 && i != 2 && i != 16));
        // The research point takes its price of 20 from the money.
        Assert.Equal(GameRun.Number(o[0]) - 20, GameRun.Number(o[2]));
        // Building the researched club through its research entry costs 60.
        Assert.Equal(GameRun.Number(o[2]) - 60, GameRun.Number(o[16]));
    }

    [Fact]
    public void MultiBuyModesSetAmountsAndPrices()
    {
        var c = F(0) + ".ConstructionContext";
        // The cost of count levels starting at level is the sum of round(5 * 1.07^l) over each
        // level bought. For example, price(2, 1) = round(5 * 1.1449) = round(5.7245) = 6.
        Func<int, int, double> price = (level, count) => Enumerable.Range(level, count).Sum(l => Math.Round(5 * Math.Pow(1.07, l)));
        var modes = new[] { "Single", "Ten", "Fifty", "Max" };
        var o = Play(FirstSteps, Earn(100), Cmd(Money),
            modes.SelectMany(m => new[] { "set " + c + ".BuyContext.CurrentBuyMode " + m, "get " + c + ".NumLevelUps", "get " + c + ".Price" }).ToArray(),
            Cmd("call " + c + ".BuyContext.OnClick", "get " + F(0) + ".Level", Money));
        double money = GameRun.Number(o[0]);
        // max is the largest n up to 100 whose cost fits the money. Last throws when not even one
        // level fits, so the earned money must cover at least one.
        int max = Enumerable.Range(1, 100).Last(n => price(2, n) <= money);
        // Factory 0 is at level 2 after FirstSteps, so each mode prices from level 2. The Max
        // purchase then leaves it at 2 + max and takes exactly price(2, max).
        Assert.Equal(new[] { "1", price(2, 1).ToString(), "10", price(2, 10).ToString(), "50", price(2, 50).ToString(),
            max.ToString(), price(2, max).ToString(), (2 + max).ToString(), (money - price(2, max)).ToString() }, o.Skip(1));
    }

    [Fact]
    public void AutoBuildLevelsTheCheapestFactoryTowardsItsTarget()
    {
        var a = G + ".AutoBuildContext";
        var o = Play(FirstSteps, Earn(100), Cmd("call " + F(1) + ".OnSelect", "call " + F(1) + ".ConstructionContext.IncAutoContext.OnClick",
            "call " + F(0) + ".OnSelect", "call " + F(0) + ".ConstructionContext.IncAutoContext.OnClick",
            "call " + F(0) + ".ConstructionContext.IncAutoContext.OnClick", "call " + F(0) + ".ConstructionContext.IncAutoContext.OnClick",
            "get " + F(0) + ".ConstructionContext.AutoBuild", "get " + a + ".NextBuild", Money, "wait 4", "get " + F(0) + ".Level",
            "wait 1", "get " + F(0) + ".Level", Money, "get " + a + ".NextBuild",
            "call " + a + ".OnEnabledChanged", "wait 6", "get " + F(1) + ".Level", "get " + a + ".NextBuild",
            "call " + a + ".OnEnabledChanged", "wait 6", "get " + F(1) + ".Level", "get " + a + ".NextBuild"));
        // Indexes 2 and 5 are money readings. Three clicks set the wood's target to 3 and the wood
        // is built next. It is still at level 2 after four seconds and reaches 3 after one more.
        // The club, with a target of 1, is then next. With auto-build toggled off, six seconds
        // leave the club at 0 with nothing queued. Toggled on again, the club is built to 1 and
        // the queue empties.
        Assert.Equal(new[] { "3", "Wood", "2", "3", "Club", "0", "null", "1", "null" }, o.Where((v, i) => i != 2 && i != 5));
        // The level costs its construction price, 5 * 1.07^2.
        Assert.Equal(GameRun.Number(o[2]) - 5 * Math.Pow(1.07, 2), GameRun.Number(o[5]), 6);
    }

    [Fact]
    public void BoardSelectsUnitsThroughTilesLinesAndProducts()
    {
        var sel = "get " + G + ".SelectedFactoryContext.Name";
        var o = Play(FirstSteps, Cmd("call " + G + ".FTUEContext.OnSkipTutorial", "wait 0.2", "call " + F(2) + ".OnSelect", sel,
            "call " + F(2) + ".OnRightSelected", sel, "call " + F(1) + ".OnLeftSelected", sel, "call " + F(0) + ".Products.1.OnSelect", sel,
            // Copper ore is neither researched nor built: its tile can not be selected.
            "call " + F(4) + ".OnSelect", sel, "call " + F(2) + ".DeselectProductionUnit", "wait 0.2", "get " + G + ".SelectedFactoryContext",
            "call " + F(5) + ".Select Club", sel, "call " + F(5) + ".Select Nothing", "get " + G + ".SelectedFactoryContext"));
        // The arrows are selected first, its right neighbour is the club, and the left of the club
        // is the wood. The wood's product 1 is the arrows. The copper ore tap keeps the arrows
        // selected, deselecting clears the selection, and Select takes a unit's name or Nothing.
        Assert.Equal(new[] { "Arrows", "Club", "Wood", "Arrows", "Arrows", "null", "Club", "null" }, o);
    }

    [Fact]
    public void BoardPansZoomsAndDragsTilesToTheGrid()
    {
        var club = F(1) + ".Model.";
        var step = "get Ingame.CoreModel.FTUEManager.CurrentStep";
        var cam = "get Board.DraggableBoard.Cam.";
        var view = "get Ingame.Options.WorkshopViewPos";
        // WorkshopViewPos reads null before any pan. Afterwards it reads x;y;orthographic size
        // with two decimals, so it records the zoom too.
        var o = Play(Cmd(cam + "transform.position", view, "pan -100 -200", cam + "transform.position", view, "pinch 400",
            cam + "orthographicSize", view), FirstSteps, Earn(100), Cmd("get " + club + "XPos", "call " + F(1) + ".OnSelect",
            "call " + F(1) + ".ConstructionContext.BuyContext.OnClick", "wait 0.2", step, "get " + club + "XPos", "get " + club + "YPos",
            "drag " + F(1) + " 47 -13", "get " + club + "XPos", "get " + club + "YPos", step,
            // Passing the step registers the guest, which reloads the game (and deselects) meanwhile.
            "wait 1", "call " + F(1) + ".OnSelect", "get " + G + ".SelectedFactoryContext.Name",
            "drag " + F(1) + " 5000 -5000", "get " + G + ".SelectedFactoryContext", "get " + club + "XPos", "get " + club + "YPos"));
        // A finger's first move starts the pan; the other four of (-20,-40) pixels move the camera 900/960 units a pixel
        // the other way. Fingers moving from 480 to 800 pixels apart zoom 900 to 540.
        Assert.Equal(new[] { "(0.0, 0.0, 0.0)", "null", "(75.0, 150.0, 0.0)", "75.00;150.00;900.00", "540", "75.00;150.00;540.00" },
            o.Take(6));
        // A tile is placed when its unit shows: the club, built, goes where the camera looks (at its spot in the holder).
        Assert.Equal(new[] { "9999", "DragUnits", "75", "10" }, o.Skip(6).Take(4));
        // (75,10) moved by (47,-13) snaps to (120,0); a drag deselects; the board is 2000 wide, a tile 100: a tile stays
        // within 950 of the centre.
        Assert.Equal(new[] { "120", "0", "BuyArrows", "Club", "null", "950", "-950" }, o.Skip(10));
    }
}

/// <summary>The rules the factory jobs rest on.</summary>
public class FactoryRuleTests
{
    /// <summary>
    /// Borrows FactoryTests' paths, so both classes address the same members.
    /// </summary>
    const string G = FactoryTests.G, Money = FactoryTests.Money;
    static string F(int i) => FactoryTests.F(i);
    static string[] Cmd(params string[] c) => c;

    [Fact]
    public void MultiBuyCapsAndFallbacks()
    {
        var c = F(1) + ".ConstructionContext";
        var r = G + ".ResearchContext";
        var v = G + ".VendorContext";
        var o = FactoryTests.Play(FactoryTests.FirstSteps, Cmd("call " + F(1) + ".OnSelect", Money,
            // Too poor for even one level: Max offers one level at its price and buys nothing.
            "set " + c + ".BuyContext.CurrentBuyMode Max", "get " + c + ".NumLevelUps", "get " + c + ".Price", "get " + c + ".HasEnoughMoney",
            "call " + c + ".BuyContext.OnClick", "get " + F(1) + ".Level", Money,
            // Level-downs are capped at the level.
            "set " + F(0) + ".ConstructionContext.SellContext.CurrentBuyMode Ten", "get " + F(0) + ".ConstructionContext.NumLevelDowns",
            // With no research point yet only one is sold, at 20, whatever the mode.
            "set " + r + ".BuyContext.CurrentBuyMode Fifty", "get " + r + ".NumUpgrades", "get " + r + ".ResearchPointPrice",
            "set " + v + ".BuyContext.CurrentBuyMode Ten", "get " + v + ".NumLevelUps", "get " + v + ".VendorPrice",
            // Start vendors and auto-build targets go up by the mode and down to zero at most.
            "set " + c + ".IncVendorsContext.CurrentBuyMode Ten", "call " + c + ".IncVendorsContext.OnClick", "wait 0.2", "get " + c + ".StartVendors",
            "set " + c + ".DecVendorsContext.CurrentBuyMode Fifty", "call " + c + ".DecVendorsContext.OnClick", "wait 0.2", "get " + c + ".StartVendors",
            "set " + c + ".IncAutoContext.CurrentBuyMode Fifty", "call " + c + ".IncAutoContext.OnClick", "call " + c + ".IncAutoContext.OnClick",
            "set " + c + ".DecAutoContext.CurrentBuyMode Ten", "call " + c + ".DecAutoContext.OnClick", "wait 0.2", "get " + c + ".AutoBuild",
            "set " + c + ".DecAutoContext.CurrentBuyMode Max", "call " + c + ".DecAutoContext.OnClick", "wait 0.2", "get " + c + ".AutoBuild",
            // Shift places ten vendors at once (all three free ones), no key one.
            "key LeftShift", "call " + F(0) + ".StorageContext.QuicklyIncreaseVendors", "get " + F(0) + ".StorageContext.PlacedVendors",
            "call " + F(0) + ".StorageContext.QuicklyDecreaseVendors", "get " + F(0) + ".StorageContext.PlacedVendors"));
        // These are the prices of the 4th to the 13th vendor, each round(1000 * 3^n) for n from 3
        // to 12. The first term is 27000.
        double vendors = Enumerable.Range(3, 10).Sum(n => Math.Round(1000 * Math.Pow(3, n)));
        // Max offers 1 level at 60, which is unaffordable, so the level stays 0 and o[0] is
        // unchanged. Ten level-downs on a level-2 factory give 2. Start vendors go to 10, then 0.
        // Auto-build goes 100 - 10 = 90, then 0. Quickly increasing places 3; quickly decreasing
        // leaves 2.
        Assert.Equal(new[] { "1", "60", "False", "0", o[0], "2", "1", "20", "10", vendors.ToString(), "10", "0", "90", "0", "3", "2" }, o.Skip(1));
    }

    [Fact]
    public void AutoBuildWaitsForMoneyAndSkipsWhatIsNotResearched()
    {
        var ab = "get Ingame.CoreModel.AutoBuildManager.";
        var o = FactoryTests.Play(FactoryTests.FirstSteps, Cmd("call " + F(4) + ".ConstructionContext.IncAutoContext.OnClick",
            "call " + F(1) + ".ConstructionContext.IncAutoContext.OnClick", "wait 6", Money, ab + "NextBuild.Template.Name",
            ab + "NotEnoughMoney", "get " + F(1) + ".Model.Level", "get " + F(4) + ".Model.Level"), FactoryTests.Earn(100),
            Cmd("wait 0.2", ab + "NotEnoughMoney", "wait 5", "get " + F(1) + ".Model.Level", ab + "NextBuild", "get " + F(4) + ".Model.Level"));
        // Six seconds after the tutorial steps, the money is still short of the club's 60.
        Assert.True(GameRun.Number(o[0]) < 60);
        // The club is queued but waits for money at level 0, while the copper ore stays at -2 with
        // its target skipped. Once enough money is earned the club reaches 1, nothing is left
        // queued, and the ore is still -2.
        Assert.Equal(new[] { "Club", "True", "0", "-2", "False", "1", "null", "-2" }, o.Skip(1));
    }

    [Fact]
    public void GoodsTravelAsFullBatchesAndSalesPayTheirPrice()
    {
        var p0 = F(0) + ".ProductionContext";
        var o = FactoryTests.Play(FactoryTests.FirstSteps, FactoryTests.Earn(100), Cmd("call " + F(1) + ".OnSelect",
            "call " + F(1) + ".ConstructionContext.BuyContext.OnClick", "wait 10", "get " + F(1) + ".StorageContext.Amount", Money,
            "call " + F(1) + ".StorageContext.Sell", Money, "get " + F(1) + ".StorageContext.Amount",
            // Without wood in stock the club finishes the batch it holds, then waits for a full batch of two.
            "call " + p0 + ".OnProductionDisabledToggled", "call " + F(0) + ".StorageContext.Sell", "wait 5",
            "get " + F(1) + ".StorageContext.Amount", "get " + F(1) + ".Model.LeftResourceState",
            "call " + p0 + ".OnProductionDisabledToggled", "wait 5", "get " + F(1) + ".StorageContext.Amount",
            // A vendor on the wood sells what the club does not need, one a cycle at the wood price.
            "call " + F(0) + ".StorageContext.IncContext.OnClick", "wait 1", "get " + F(0) + ".StorageContext.VendorRevenuePerCycle",
            "get " + G + ".VendorRevenuePerMinute"));
        // Ten seconds at level 1 fill the club's storage with at least four clubs.
        Assert.True(GameRun.Number(o[0]) >= 4);
        // A club sells at 4.
        Assert.Equal(GameRun.Number(o[1]) + 4 * GameRun.Number(o[0]), GameRun.Number(o[2]));
        // After the sale the storage holds 0. With the wood paused and sold off, the club finishes
        // its batch to hold 1 and reports its left resource NotAvailable.
        Assert.Equal(new[] { "0", "1", "NotAvailable" }, o.Skip(3).Take(3));
        // After the wood resumes, five seconds bring the club to at least two.
        Assert.True(GameRun.Number(o[6]) >= 2);
        // One vendor on the wood sells 1 wood a cycle, which gives 60 a minute.
        Assert.Equal(new[] { "1", "60" }, o.Skip(7));
    }

    [Fact]
    public void LevelingDownToZeroRefundsNothingAndFreesTheVendors()
    {
        var c = F(1) + ".ConstructionContext";
        var r = G + ".ResearchContext";
        var o = FactoryTests.Play(FactoryTests.FirstSteps, FactoryTests.Earn(100), Cmd("call " + F(1) + ".OnSelect",
            "call " + c + ".IncVendorsContext.OnClick", "call " + c + ".BuyContext.OnClick", "call " + c + ".BuyContext.OnClick",
            "call " + F(1) + ".StorageContext.IncContext.OnClick", "get " + F(1) + ".StorageContext.PlacedVendors",
            "get Ingame.CoreModel.AvailableVendors", Money, "set " + c + ".SellContext.CurrentBuyMode Max", "get " + c + ".NumLevelDowns",
            "call " + c + ".SellContext.OnClick", "call " + c + ".OnDowngrade", "get " + F(1) + ".Level", "get " + F(1) + ".IsVisible",
            "get " + F(1) + ".StorageContext.PlacedVendors", "get Ingame.CoreModel.AvailableVendors", Money,
            "get " + r + ".Researchs.0.Name", "get " + r + ".Researchs.0.CurrentStateText", "get " + c + ".Price",
            "call " + r + ".Researchs.0.OnButtonClicked", "get " + F(1) + ".Level", "get " + F(1) + ".StorageContext.PlacedVendors", Money));
        // One start vendor plus one more click leaves 2 placed and 1 free. Max offers 2
        // level-downs, which leave the club at 0 and hidden. Its vendors are freed (3 available)
        // and the money is still o[2]. The Club research entry reads Ready again, priced at 60.
        // Clicking it rebuilds the club at level 1, and its start vendor is placed again.
        Assert.Equal(new[] { "2", "1", o[2], "2", "0", "False", "0", "3", o[2], "Club", "Ready", "60", "1", "1" }, o.Take(14));
        // The rebuild charges the full 60 again.
        Assert.Equal(GameRun.Number(o[2]) - 60, GameRun.Number(o[14]));
    }
}
