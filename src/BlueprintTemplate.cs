/*
 * Holds a blueprint's stored definition and derives its revenue, upgrade price and sell reward
 * from the upgrade level and base values. Setting UpgradeLevel or StageBaseRevenue recomputes the
 * cached CurrentRevenue, so either can be assigned first. Properties marked JsonIgnore are left
 * out of Json.NET serialization and must be filled in by other code after loading.
 */
using Newtonsoft.Json;
using System;

/*! \brief Data class for storing the static definition of a Blueprint.
 */
public class BlueprintTemplate {
    public const int SELL_LEVEL = 30;
    public const double PRICE_FACTOR = 1.08;

    private int upgradeLevel;
    private double stageBaseRevenue;
    private double currentRevenue;

    public BlueprintTemplate () {
    }

    public string Name { get; set; }
    public int Stage { get; set; }

    public int UpgradeLevel {
        get { return this.upgradeLevel; }
        set {
            this.upgradeLevel = value;
            updateCurrentRevenue ();
        }
    }
    public double StageBaseRevenue {
        get { return this.stageBaseRevenue; }
        set {
            this.stageBaseRevenue = value;
            updateCurrentRevenue ();
        }
    }

    [JsonIgnore]
    public string Icon { get; set; }
    [JsonIgnore]
    public bool InWorkshop { get; set; }
    [JsonIgnore]
    public double ScoreValue { get; set; }
    [JsonIgnore]
    public double OriginalRevenue { get; set; }
    [JsonIgnore]
    public double ConstructionPrice { get; set; }

    public double BasePrice {
        get {
            // A logarithmic price base, e.g. ConstructionPrice 1000 gives 3 + 9 = 12.
            return Math.Log10 (this.ConstructionPrice) + 9;
        }
    }

    public double CurrentRevenue {
        get { return this.currentRevenue; }
    }

    public int SellReward {
        get {
            // Prices the blueprint as if upgraded to SELL_LEVEL, scales it by the lore points
            // factor and a tenth, then floors it to a whole reward.
            return (int)Math.Floor (MultiBuyHelper.CalcPriceForLevelUp (this.BasePrice, PRICE_FACTOR, SELL_LEVEL) * MetaManager.Instance.GetPointsToLore () * 0.1);
        }
    }

    private void updateCurrentRevenue () {
        // Level 0 or below earns nothing; each level above 1 adds 10% of the stage base, e.g. base
        // 50 at level 3 gives 50 * 1.2 = 60.
        this.currentRevenue = this.UpgradeLevel <= 0 ? 0 : this.StageBaseRevenue * (1 + 0.1 * (this.UpgradeLevel - 1));
    }

    public double GetUpgradedRevenue (int numUpgraded) {
        // Same formula shifted by numUpgraded levels, e.g. level 2 plus 3 upgrades gives base *
        // 1.4.
        return this.StageBaseRevenue * (1 + 0.1 * (this.UpgradeLevel - 1 + numUpgraded));
    }

    public int GetUpgradePrice (int count) {
        if (this.UpgradeLevel == 0)
            return 0;
        // Grows by PRICE_FACTOR per level and is floored, e.g. BasePrice 12 at level 2 gives
        // floor(12 * 1.1664) = 13.
        return (int)Math.Floor (this.BasePrice * Math.Pow (PRICE_FACTOR, this.UpgradeLevel));
    }

    public static double CalcScore (double revenue, double originalRevenue) {
        // Score is ten times the revenue ratio, e.g. 150 against 100 gives 15; Math.Round rounds
        // halves to the even number.
        return Math.Round (10.0 * revenue / originalRevenue);
    }
}
