/*
 * Drives the game's premium economy through text commands and checks the strings they return. Each
 * test starts a scene as a registered player, mostly through GameRun.LoadedAsRegistered, and sends
 * get, call, press, set, wait and away commands. It then compares the outputs in order. A later
 * game.Loaded on the same GameRun starts the game again, so its values show what the game server
 * kept. One test builds the Scene in this process so it can mark the store's next purchase as
 * paid. Tests that move GameServer.Server.TimeOffset set it back to 0 in a finally block, because
 * later runs read that same clock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The gem shop, real-money gems, the item shop, items, video ads, deals, free gems and the conversion promo.</summary>
public class ShopTests
{
    /// <summary>
    /// Every command path starts from this root, so a command is a verb followed by a dotted path
    /// into the scene's view models.
    /// </summary>
    const string Meta = "Ingame.MetaContext";
    const string Iap = Meta + ".IAPPopupContext";
    const string Shop = Meta + ".ItemShopContext";
    /// <summary>
    /// Gems is a whole get command rather than a path, so it can go straight into a command list.
    /// </summary>
    const string Gems = "get " + Iap + ".PremiumCurrency";
    /// <summary>
    /// F ends with a dot so that a factory index can follow, as in F + "0.StorageContext.Sell".
    /// </summary>
    const string F = "Ingame.CoreGameViewContext.FactoryContexts.";

    /// <summary>
    /// Only get commands add to the output here; calls add nothing. The commands hold twelve gets,
    /// which give twelve values: popup, balance, three fields each for tiers 0 and 2, the badge,
    /// two fields for tier 4, and the popup again.
    /// </summary>
    [Fact]
    public void GemShopShowsThePackagesWithStorePricesBonusAndBadge()
    {
        var output = new GameRun().LoadedAsRegistered("call " + Meta + ".OnIAPClicked", "get " + Meta + ".PromotionPopup", Gems,
            "get " + Iap + ".GemPackages.0.PriceString", "get " + Iap + ".GemPackages.0.FinalRewardAmount", "get " + Iap + ".GemPackages.0.FreePercent",
            "get " + Iap + ".GemPackages.2.PriceString", "get " + Iap + ".GemPackages.2.FinalRewardAmount", "get " + Iap + ".GemPackages.2.FreePercent",
            "get " + Iap + ".GemPackages.2.ExtraBadge", "get " + Iap + ".GemPackages.4.PriceString", "get " + Iap + ".GemPackages.4.FreePercent",
            "call " + Meta + ".OnIAPClosed", "get " + Meta + ".PromotionPopup");
        // FreePercent is a fraction, so 0.19 means 19 percent extra. 500 is the starting balance,
        // and the closing "False" shows that OnIAPClosed hid the popup.
        Assert.Equal(new[] { "True", "500", "0.99 USD", "100", "0", "9.99 USD", "1200", "0.19", "Popular", "49.99 USD", "0.29", "False" }, output);
    }

    /// <summary>The store's payment needs a test's own call, so this one test runs the scene in this process.</summary>
    [Fact]
    public void BuyGemsWithRealMoneyAndTheConversionPromo()
    {
        // A fresh directory for each run keeps stored progress from any earlier run out of this
        // scene. The "N" format gives a GUID without hyphens.
        Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N")));
        // Maps the backend host to the local test server on GameRun.Port, so this in-process scene
        // talks to the same server as the GameRun tests.
        Environment.SetEnvironmentVariable("WEB_HOST_MAP", "api.gamebackend.example=http://127.0.0.1:" + GameRun.Port);
        // Each line of GameRun.Registered is split on spaces into arguments and run through
        // Program.Run, so this scene reaches a registered account the same way GameRun runs do.
        var scene = Scene.Build();
        Assert.True(scene.RunUntilLoaded());
        foreach (var line in GameRun.Registered) Program.Run(scene, line.Split(' '));
        // Registration finishes some time after the commands run, so this waits, up to the limit
        // of 30, until storage no longer marks the player as a guest.
        Assert.True(Engine.RunUntil(() => !scene.BaseStorage.IsGuest, 30));
        // answered turns true once the transaction popup shows, which happens for a cancelled
        // purchase as well as a paid one. close hides every popup and steps the engine once before
        // the next press.
        Func<string, object> get = scene.Get;
        Func<bool> answered = () => (bool)get(Meta + ".TransactionPopup");
        Action close = () => { scene.Call(Meta + ".OnCloseAllPopups"); Engine.Step(); };

        // Unpaid: a path reaches no reflection (nor through it the store's pay call), the store cancels, the message shows and no gems come.
        Assert.Throws<MemberAccessException>(() => scene.Call("Updater.Updater.gameLoader.premiumManager.onOutOfSyncCallback.Method.DeclaringType.BaseType"
            + ".Assembly.DefinedTypes.83.InvokeMember", "PayNextPurchase", "InvokeMethod,Public,Static", "null", "null", "null"));
        // Here no PayNextPurchase comes before the press, so this purchase is not paid.
        scene.Call(Meta + ".OnIAPClicked");
        scene.Press("BuyKredsButton", Iap + ".GemPackages.0");
        Assert.True(Engine.RunUntil(answered, 10));
        Assert.Equal("The purchase was cancelled.", get(Meta + ".TransactionMessage"));
        // The balance is still the starting 500.
        Assert.Equal(500.0, get(Iap + ".PremiumCurrency"));
        close();

        // The server asks the store: a receipt for an order it was not paid, or for another product than it was paid for, is refused.
        Store.Receipt other = null;
        // Paying for the tier 2 product and then validating its order id against the tier 5
        // product tests the product mismatch. "GPA.unpaid" tests an order that was never paid.
        Store.Billing.PayNextPurchase();
        Store.Billing.Buy("gems.tier2", r => other = r);
        foreach (var order in new[] { "GPA.unpaid", other.OrderId }) {
            // valid is nullable so the wait can tell "no answer yet" (null) apart from a refusal
            // (false).
            bool? valid = null;
            // The first argument joins a package name and a variant with a bar, in the same form
            // as the reward identifiers checked elsewhere.
            MetaManager.Instance.ValidateIAP("GemPackageTier5|Default", "gems.tier5", order, "{}", ok => valid = ok);
            Assert.True(Engine.RunUntil(() => valid != null, 10));
            Assert.False(valid);
        }

        // Paid: the server validates the order and its inventory brings the gems.
        Store.Billing.PayNextPurchase();
        // In this test every paid press comes right after its own PayNextPurchase.
        scene.Press("BuyKredsButton", Iap + ".GemPackages.0");
        Assert.True(Engine.RunUntil(answered, 10));
        Assert.Equal("Thank you for your purchase!", get(Meta + ".TransactionMessage"));
        // The new balance is waited for rather than read at once. Tier 0 adds its 100 gems to 500,
        // giving 600.
        Assert.True(Engine.RunUntil(() => (double)get(Iap + ".PremiumCurrency") == 600.0, 5));
        close();

        // A button that may offer the conversion promo offers the promoted tier instead of buying.
        scene.Press("BuyKredsButton", Iap + ".GemPackages.0", promo: true);
        Engine.Step();
        Assert.Equal(true, get(Meta + ".ConversionPromoPopup"));
        Assert.Equal(false, get(Meta + ".TransactionInProgress"));
        Assert.Equal("ConversionPromoTier1", get(Meta + ".ConversionPromoContext.PromotedPackage.ProductName"));
        // The promoted tier gives 200 gems, twice the 100 of tier 0, and buying it brings the
        // balance from 600 to 800.
        Assert.Equal(200.0, get(Meta + ".ConversionPromoContext.PromotedPackage.FinalRewardAmount"));
        Assert.Equal(600.0, get(Iap + ".PremiumCurrency"));
        Store.Billing.PayNextPurchase();
        scene.Press("BuyKredsButton", Meta + ".ConversionPromoContext.PromotedPackage");
        Assert.True(Engine.RunUntil(answered, 10));
        Assert.Equal(false, get(Meta + ".ConversionPromoPopup"));
        Assert.True(Engine.RunUntil(() => (double)get(Iap + ".PremiumCurrency") == 800.0, 5));
        close();

        // The first day's special deal is a package of gems and items for real money.
        Assert.Equal("KredsPackage", get(Iap + ".CurrentSpecialDeal.DealType"));
        Assert.Equal(1000.0, get(Iap + ".CurrentSpecialDeal.FinalRewardAmount"));
        Assert.Equal(3, get(Iap + ".CurrentSpecialDeal.Bundle.Items.Count"));
        Assert.Equal("Gem chest", get(Iap + ".CurrentSpecialDeal.LocalizedName"));
        Assert.StartsWith("1000 gems", (string)get(Iap + ".CurrentSpecialDeal.Description"));
        Store.Billing.PayNextPurchase();
        scene.Press("BuyKredsButton", Iap + ".CurrentSpecialDeal");
        Assert.True(Engine.RunUntil(answered, 10));
        Assert.True(Engine.RunUntil(() => (double)get(Iap + ".PremiumCurrency") == 1800.0, 5));
        Assert.Equal(1, get(Shop + ".TimeWarpTab.PremiumItems.2.CurrentStock"));
        // No errors may have been logged by the engine during the whole run.
        Assert.Empty(Engine.Errors);
    }

    /// <summary>
    /// The thirteen expected values follow the thirteen gets. The time warp costs 10, which takes
    /// 500 to 490, and the upgrade costs 200, which takes 490 to 290. After the upgrade the product
    /// advances from ClickBonusEffect2 to ClickBonusEffect3 and its value reads 3.
    /// </summary>
    [Fact]
    public void ItemShopBuysAnItemWithGemsAndAPersistentUpgrade()
    {
        var game = new GameRun();
        var output = game.LoadedAsRegistered("call " + Meta + ".OnItemShopClicked WorkshopItems", "get " + Meta + ".ItemShopPopup", "get " + Meta + ".ActivePremiumTab",
            "get " + Shop + ".TimeWarpTab.PremiumItems.0.PurchaseItemContext.Price", "call " + Shop + ".TimeWarpTab.PremiumItems.0.PurchaseItemContext.OnPurchaseClicked",
            "wait 1", "get " + Shop + ".TimeWarpTab.PremiumItems.0.CurrentStock", Gems,
            "get " + Shop + ".ClickBoosterUpgrade.ProductName", "get " + Shop + ".ClickBoosterUpgrade.Price", "get " + Shop + ".ClickBoosterUpgrade.PercentChange",
            "call " + Shop + ".ClickBoosterUpgrade.OnPurchaseClicked", "wait 1", "get " + Meta + ".TransactionInProgress",
            "get " + Shop + ".ClickBoosterUpgrade.ProductName", "get " + Shop + ".ClickBoosterUpgrade.CurrentValue", "get " + Shop + ".ClickBoosterTab.DescriptionArgument", Gems);
        Assert.Equal(new[] { "True", "TimeWarp", "10", "1", "490", "ClickBonusEffect2", "200", "0.5", "False", "ClickBonusEffect3", "3", "3", "290" }, output);
        // The server keeps what was bought.
        Assert.Equal(new[] { "1", "3", "290" }, game.Loaded("get " + Shop + ".TimeWarpTab.PremiumItems.0.CurrentStock", "get " + Shop + ".ClickBoosterUpgrade.CurrentValue", Gems));
    }

    /// <summary>
    /// The three purchases come first, so every later use draws on stock. What remains at the end
    /// (465) shows they were paid for in gems.
    /// </summary>
    [Fact]
    public void UseATimeWarpABoosterAndALorePackAlsoThroughTheQuickAccessButton()
    {
        var game = new GameRun();
        game.LoadedAsRegistered("call " + Shop + ".TimeWarpTab.PremiumItems.0.PurchaseItemContext.OnPurchaseClicked",
            "call " + Shop + ".ClickBoosterTab.PremiumItems.0.PurchaseItemContext.OnPurchaseClicked",
            "call " + Shop + ".LorePackTab.PremiumItems.0.PurchaseItemContext.OnPurchaseClicked", "wait 1");
        // quick is the path of the click booster's quick-access button, and its TabContext holds
        // the same items as the shop tab.
        const string quick = Shop + ".ClickBoosterTabTimeRemaining";
        var output = game.Loaded(
            // Held on the quick access button, the item under the finger shows what it gives; released there, it is used.
            "call " + quick + ".TabContext.OnMouseIn", "call " + quick + ".TabContext.PremiumItems.0.OnMouseIn", "wait 0.1", "get " + quick + ".QuickAccessValue",
            "call " + quick + ".TabContext.PremiumItems.0.UseInCurrentTab", "call " + quick + ".TabContext.OnMouseOut", "wait 1.1",
            "get " + quick + ".QuickAccessValue", "get " + quick + ".TabContext.PremiumItems.0.CurrentStock",
            "get Ingame.CoreModel.Factories.0.AmountInStorage", "call " + Shop + ".TimeWarpTab.PremiumItems.0.UseInCurrentTab", "wait 1",
            "get Ingame.CoreModel.Factories.0.AmountInStorage",
            "set Ingame.ActiveGameTab MetaGame", "wait 1", "get " + Meta + ".AvailableLore",
            "call " + Shop + ".LorePackTab.PremiumItems.0.UseInCurrentTab", "wait 1", "get " + Meta + ".AvailableLore",
            // A quick tap opens the item shop on the button's tab.
            "call " + Shop + ".LorePackTabWrapper.TabContext.OpenItemShopTab", "get " + Meta + ".ItemShopPopup", "get " + Meta + ".ActivePremiumTab");
        // output[0] is the preview shown while the item is held: 15 minutes.
        Assert.Equal("<color=green>+15:00</color>", output[0]);
        // After the booster is used and a little over a second passes, the remaining time has
        // dropped just below 15:00, so any second in 14:5x is accepted.
        Assert.Matches(@"^<color=green> 14:5\d</color>$", output[1]);
        Assert.Equal("0", output[2]);
        // output[3] and output[4] are the wood in the first factory's storage before and after the
        // time warp.
        Assert.True(GameRun.Number(output[4]) - GameRun.Number(output[3]) > 1000, "the time warp produced an hour's wood");
        // The rest is lore (0, then 100 after the lore pack), the item shop open, and its tab set
        // to LorePack by the quick tap.
        Assert.Equal(new[] { "0", "100", "True", "LorePack" }, output.Skip(5));
        // The server booked the uses: no stock is left.
        Assert.Equal(new[] { "0", "0", "0", "465" }, game.Loaded("get " + Shop + ".TimeWarpTab.PremiumItems.0.CurrentStock",
            "get " + Shop + ".ClickBoosterTab.PremiumItems.0.CurrentStock", "get " + Shop + ".LorePackTab.PremiumItems.0.CurrentStock", Gems));
    }

    /// <summary>
    /// The first press pauses the game and asks for ad consent. Choosing tailored ads resumes the
    /// game and grants about 900 of click bonus time. The second press adds about another 900
    /// without asking again, so the total grows to about 1790. The regexes allow for time passing
    /// between the two reads.
    /// </summary>
    [Fact]
    public void WatchAVideoAdForABooster()
    {
        const string video = Shop + ".ClickBoosterTab.VideoItem.CurrentTabVideoReward";
        var output = new GameRun().LoadedAsRegistered("get " + Shop + ".ClickBoosterTab.VideoAvailable",
            "press ShowAdButton " + video, "get Ingame.Running", "get Consent.PersonalizedAdsConsent.ConsentPopup.activeSelf",
            "call Consent.PersonalizedAdsConsent.OnTailoredAds", "wait 0.5", "get Ingame.Running", "get Ingame.CoreModel.BonusManager.RemainingBonusTimes",
            // Consent is asked once: the next ad plays at once and adds its time.
            "press ShowAdButton " + video, "wait 0.5", "get Ingame.CoreModel.BonusManager.RemainingBonusTimes");
        Assert.Equal(new[] { "True", "False", "True", "True" }, output.Take(4));
        Assert.Matches(@"^\[\[ClickBonus, 89\d\.\d+\]\]$", output[4]);
        Assert.Matches(@"^\[\[ClickBonus, 179\d\.\d+\]\]$", output[5]);
    }

    /// <summary>
    /// The away and the three Sell calls run the tutorial to its end. After that, the starter
    /// bundle (4 items) costs 30 of the 500 gems, leaving 470. After more than a day away (90000)
    /// plus a wait, the gem sale raises tier 0 from 100 to 150 gems and adds "|GemSale" to its
    /// reward identifier.
    /// </summary>
    [Fact]
    public void SpecialDealsStarterBundleCrossPromoAndGemSale()
    {
        const string deal = Iap + ".CurrentSpecialDeal";
        var output = new GameRun().LoadedAsRegistered("away 7200", "call " + F + "0.StorageContext.Sell", "call " + F + "1.StorageContext.Sell", "call " + F + "2.StorageContext.Sell",
            "wait 2", "get Ingame.CoreModel.FTUEManager.FTUECompleted",
            // After the tutorial the starter bundle is offered for a day, for less than its items cost.
            "get " + deal + ".DealType", "get " + deal + ".ProductName", "get " + deal + ".Bundle.Items.Count", "get " + deal + ".PurchaseItemContext.Price",
            "get " + deal + ".FreePercent", "get " + deal + ".RemainingTimeString",
            "call " + deal + ".PurchaseItemContext.OnPurchaseClicked", "wait 1", Gems, "get " + Shop + ".TimeWarpTab.PremiumItems.0.CurrentStock",
            "get " + Shop + ".LorePackTab.PremiumItems.0.CurrentStock",
            "get " + Iap + ".CrossPromoVisible", "call " + Iap + ".OnOpenCrossPromo", "get " + Meta + ".CrossPromoPopup", "call " + Iap + ".OnCrossPromoLink",
            "get " + Iap + ".CrossPromoVisible", "get " + Meta + ".CrossPromoPopup",
            // A day later the bundle is gone and a gem sale gives half as many gems again.
            "away 90000", "wait 62", "get " + deal + ".DealType", "get " + deal + ".ProductName", "get " + Iap + ".GemPackages.0.FinalRewardAmount",
            "get " + Iap + ".GemPackages.0.RewardIdentifier", "call " + deal + ".OnPopupClicked", "get " + Meta + ".PromotionPopup");
        Assert.Equal(new[] { "True", "PremiumPackage", "StarterBundle", "4", "30", "0.5", "23h 59m", "470", "1", "1",
            "True", "True", "OpenURL: https://promo.example/cicpromo", "False", "False",
            "Sale", "GemSale", "150", "GemPackageTier1|Default|GemSale", "True" }, output);
    }

    [Fact]
    public void EachDayOfTheServerClockOffersTheNextPromotion()
    {
        const string deal = Iap + ".CurrentSpecialDeal";
        var game = new GameRun();
        game.LoadedAsRegistered();
        // Days are whole multiples of 86400 seconds. The finally block restores the clock even if
        // Loaded throws.
        Func<int, string[], List<string>> onDay = (day, commands) => {
            GameServer.Server.TimeOffset = day * 86400;
            try {
                return game.Loaded(commands);
            } finally {
                GameServer.Server.TimeOffset = 0;
            }
        };
        // The next days bring a bundle of boosts for gems, a web link, and time warps at half price in their tab (and 5 free gems a day).
        // Each is shown by its name and description.
        string named = "get " + deal + ".LocalizedName", described = "get " + deal + ".Description";
        // On day 1 the balance reads 505, the starting 500 plus one day's 5 free gems; paying the
        // bundle's price of 60 leaves 445.
        var bundle = onDay(1, new[] { "get " + deal + ".DealType", named, described, "get " + deal + ".Bundle.Items.Count", "get " + deal + ".PurchaseItemContext.Price",
            Gems, "call " + deal + ".PurchaseItemContext.OnPurchaseClicked", "wait 1", Gems, "get " + Shop + ".ClickBoosterTab.PremiumItems.1.CurrentStock" });
        Assert.Equal(new[] { "PremiumPackage", "Boost bundle", "Speed-ups for an hour, research and vendors for four hours, offline earnings for six hours.",
            "4", "60", "505", "445", "1" }, bundle);
        var link = onDay(2, new[] { "get " + deal + ".DealType", named, described, "call " + deal + ".OnAddressClicked" });
        Assert.Equal(new[] { "WebLink", "Community", "Meet other players, share your factories and hear the news first.",
            "OpenURL: https://community.example/factorygame" }, link);
        var sale = onDay(3, new[] { "get " + deal + ".DealType", named, described, "get " + deal + ".FreePercent", "call " + deal + ".OnPopupClicked", "get " + Meta + ".ActivePremiumTab",
            "get " + Shop + ".TimeWarpTab.PremiumItems.0.PurchaseItemContext.FinalPrice", Gems,
            "call " + Shop + ".TimeWarpTab.PremiumItems.0.PurchaseItemContext.OnPurchaseClicked", "wait 1", Gems, "get " + Shop + ".TimeWarpTab.PremiumItems.0.CurrentStock" });
        // On day 3 the time warp's final price is 5, half its usual 10, so 455 becomes 450.
        Assert.Equal(new[] { "Sale", "Time warp sale", "Every time warp costs half as many gems.", "0.5", "TimeWarp", "5", "455", "450", "1" }, sale);
    }

    [Fact]
    public void DailyDealRateTheGameForATimeWarp()
    {
        // Calls that open a link print an "OpenURL" line, so both rate taps appear in the output.
        // The deal then reads null, and only one time warp arrives. The balance stays at 500
        // because the deal's price is 0.
        const string deal = Iap + ".CurrentDailyDeal";
        var game = new GameRun();
        // A second quick tap gets nothing more: the deal is gone once taken.
        var output = game.LoadedAsRegistered("get " + deal + ".ProductName", "get " + deal + ".Price", "get " + Iap + ".RemainingTimeString",
            "call " + deal + ".OnRateClicked", "call " + deal + ".OnRateClicked", "wait 1", "get " + deal, "get " + Shop + ".TimeWarpTab.PremiumItems.0.CurrentStock", Gems);
        Assert.Equal(new[] { "DailyRate", "0" }, output.Take(2));
        Assert.Matches(@"^23h \d\dm$", output[2]);
        Assert.Equal(new[] { "OpenURL: market://details?id=com.example.factorygame", "OpenURL: market://details?id=com.example.factorygame", "null", "1", "500" }, output.Skip(3));
        // The next day of the server's clock brings the day's deal.
        GameServer.Server.TimeOffset = 86400;
        try {
            Assert.Equal(new[] { "DailyRate" }, game.Loaded("get " + deal + ".ProductName"));
        } finally {
            GameServer.Server.TimeOffset = 0;
        }
    }

    [Fact]
    public void FreeGemsComeDailyAndTheOfferWallOpens()
    {
        var game = new GameRun();
        // Only gets and the link-opening calls print here. The daily free gems go from 5 to 6 for
        // a price of 200, which leaves 300 of 500.
        var output = game.LoadedAsRegistered("call " + Meta + ".OnPlusGemsClicked", "get " + Meta + ".ActivePremiumTab", "get " + Meta + ".ItemShopPopup",
            "get " + Meta + ".PromotionPopup", "get " + Shop + ".DailyGemsAmount", "get " + Shop + ".TimeToNextFreeGems",
            "get " + Shop + ".SupportsOfferWall", "call " + Shop + ".OpenOfferWall", "wait 1",
            "get " + Shop + ".PlusOneDailyGems.Price", "call " + Shop + ".PlusOneDailyGems.OnPurchaseClicked", "wait 1", "get " + Shop + ".DailyGemsAmount", Gems);
        Assert.Equal(new[] { "FreeGems", "True", "True", "5" }, output.Take(4));
        Assert.StartsWith("23:59:", output[4]);
        Assert.Equal(new[] { "True", "200", "6", "300" }, output.Skip(5));
        // A day plus a minute moves the clock past the next daily grant, so the 6 daily gems
        // arrive: 300 plus 6 is 306.
        GameServer.Server.TimeOffset = 86400 + 60;
        try {
            Assert.Equal(new[] { "306" }, game.Loaded(Gems));
        } finally {
            GameServer.Server.TimeOffset = 0;
        }
    }

    [Fact]
    public void ShortOfGemsAPurchaseIsRefusedAndTheGemShopSaysHowManyAreMissing()
    {
        // With 500 gems, the 800 upgrade is 300 short and the 1000 lore pack is 500 short. Neither
        // is sent, so the balance stays at 500. Using a time warp with no stock does nothing while
        // the shop is open. With one-click buy on, the same use buys it for 10 and uses it at
        // once, which leaves 490 gems and stock 0.
        var output = new GameRun().LoadedAsRegistered(
            // Blocking (an upgrade for 800) and non-blocking (a lore pack for 1000): neither is sent.
            "call " + Shop + ".PlusFiveDailyGems.OnPurchaseClicked", "get " + Meta + ".PromotionPopup", "get " + Iap + ".LastPremiumPrice",
            "get " + Iap + ".LastPremiumPriceDifference", "get " + Meta + ".TransactionInProgress", "call " + Meta + ".OnIAPClosed",
            "call " + Shop + ".LorePackTab.PremiumItems.3.PurchaseItemContext.OnPurchaseClicked", "wait 1", "get " + Iap + ".LastPremiumPriceDifference",
            "get " + Shop + ".LorePackTab.PremiumItems.3.CurrentStock", Gems,
            // Using an item with no stock: in the open shop nothing happens; else one-click buy buys and uses it.
            "call " + Meta + ".OnCloseAllPopups", "call " + Meta + ".OnItemShopClicked WorkshopItems", "call " + Shop + ".TimeWarpTab.PremiumItems.0.UseInCurrentTab", "wait 1", Gems,
            "call " + Meta + ".OnItemShopClosed", "set Ingame.Options.OneClickBuy True", "call " + Shop + ".TimeWarpTab.PremiumItems.0.UseInCurrentTab", "wait 1", Gems,
            "get " + Shop + ".TimeWarpTab.PremiumItems.0.CurrentStock");
        Assert.Equal(new[] { "True", "800", "300", "False", "500", "0", "500", "500", "490", "0" }, output);
    }
}
