using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

/// <summary>
/// All multipliers of one game model. An effect's multiplier is the product of its sources: a base
/// of 1, the achievements that act on it (ranks from SCORE_CONSTS), its timed boost while that
/// runs, and the premium and friend levels from the premium inventory. Only the boost times are
/// saved.
/// </summary>
[Serializable]
public class BonusManager
{
    /// <summary>
    /// Seconds one activation of a timed boost adds when no time is given.
    /// </summary>
    public const float BONUS_DURATION = 4 * 60 * 60;

    /// <summary>
    /// Factor of every timed boost while it runs.
    /// </summary>
    public const double BONUS_FACTOR = 2;

    /// <summary>
    /// Score of one blueprint at its original revenue (BlueprintTemplate.CalcScore), the unit of
    /// the set requirements that SCORE_CONSTS does not list.
    /// </summary>
    private const double BLUEPRINT_BASE_SCORE = 10;

    private Dictionary<BonusEffects, List<EffectTemplate>> effectTemplates;
    private List<InventoryTemplate> inventoryTemplates;
    private List<KeyValuePair<string, float>> pendingActivations = new List<KeyValuePair<string, float>>();

    public BonusManager(GameModel gameModel)
    {
        RemainingBonusTimes = new Dictionary<string, float>();
        InitEffects();
    }

    /// <summary>
    /// Seconds left per timed boost, by key ("SpeedBonus", "ClickBonus", ...).
    /// </summary>
    public Dictionary<string, float> RemainingBonusTimes { get; private set; }

    [JsonIgnore]
    public Dictionary<Score.ScoreType, AchievementTemplate> AchievementTemplates { get; private set; }

    [JsonIgnore]
    public Dictionary<string, BonusTemplate> BonusTemplates { get; private set; }

    /// <summary>
    /// The last multiplier worked out per effect.
    /// </summary>
    [JsonIgnore]
    public Dictionary<BonusEffects, double> Multipliers { get; private set; }

    public void InitEffects()
    {
        effectTemplates = new Dictionary<BonusEffects, List<EffectTemplate>>();
        inventoryTemplates = new List<InventoryTemplate>();
        AchievementTemplates = new Dictionary<Score.ScoreType, AchievementTemplate>();
        BonusTemplates = new Dictionary<string, BonusTemplate>();
        Multipliers = new Dictionary<BonusEffects, double>();

        foreach (BonusEffects effect in Enum.GetValues(typeof(BonusEffects)))
        {
            effectTemplates[effect] = new List<EffectTemplate>();
            Multipliers[effect] = 1;
            if (effect < BonusEffects.Max_Gold)
            {
                effectTemplates[effect].Add(new BaseTemplate(effect, 1));
            }
        }

        // Level rank r is level r, up to the last entry of LEVEL_BONUS.
        var levels = Enumerable.Range(1, SCORE_CONSTS.LEVEL_BONUS.Length - 1).Select(e => (double)e).ToArray();
        addAchievement(Score.ScoreType.Level, BonusEffects.Income, levels, SCORE_CONSTS.LEVEL_BONUS);
        addAchievement(Score.ScoreType.MaxMoneyBase10, BonusEffects.Income, SCORE_CONSTS.ORDER_OF_MAGNITUDE_UPGRADE, SCORE_CONSTS.ORDER_OF_MAGNITUDE_BONUS);
        addAchievement(Score.ScoreType.NumVendorsBought, BonusEffects.Vendor_Capacity, SCORE_CONSTS.NUM_VENDORS_UPGRADE, SCORE_CONSTS.NUM_VENDORS_BONUS);
        addAchievement(Score.ScoreType.NumScientistsBought, BonusEffects.Research_Speed, SCORE_CONSTS.NUM_SCIENTISTS_UPGRADE, SCORE_CONSTS.NUM_SCIENTISTS_BONUS);
        addAchievement(Score.ScoreType.Persistency, BonusEffects.Offline_Production, SCORE_CONSTS.PERSISTENCY_UPGRADE, SCORE_CONSTS.PERSISTENCY_BONUS);
        addAchievement(Score.ScoreType.EventMedals, BonusEffects.Income, SCORE_CONSTS.EVENT_MEDALS_UPGRADE, SCORE_CONSTS.EVENT_MEDALS_BONUS);

        addSetAchievement(Score.ScoreType.TotalBlueprintScore, SCORE_CONSTS.BLUEPRINT_TOTAL_BLUEPRINT_COUNT, SCORE_CONSTS.BLUEPRINT_TOTALSCORE_COST_FACTOR, SCORE_CONSTS.BLUEPRINT_TOTALSCORE_ACHIEVEMENT_COUNT);
        addSetAchievement(Score.ScoreType.WoodSet, SCORE_CONSTS.BLUEPRINT_WOOD_SET_BLUEPRINT_COUNT);
        addSetAchievement(Score.ScoreType.LeatherSet, SCORE_CONSTS.BLUEPRINT_LEATHER_SET_BLUEPRINT_COUNT);
        addSetAchievement(Score.ScoreType.CopperSet, SCORE_CONSTS.BLUEPRINT_COPPER_SET_BLUEPRINT_COUNT);
        addSetAchievement(Score.ScoreType.BronzeSet, SCORE_CONSTS.BLUEPRINT_BRONZE_SET_BLUEPRINT_COUNT);
        addSetAchievement(Score.ScoreType.IronSet, SCORE_CONSTS.BLUEPRINT_IRON_SET_BLUEPRINT_COUNT);
        addSetAchievement(Score.ScoreType.LuxurySet, SCORE_CONSTS.BLUEPRINT_LUXURY_SET_BLUEPRINT_COUNT);
        addSetAchievement(Score.ScoreType.MiningSet, SCORE_CONSTS.BLUEPRINT_MINING_SET_BLUEPRINT_COUNT);
        addSetAchievement(Score.ScoreType.ResearchSet, SCORE_CONSTS.BLUEPRINT_RESEARCH_SET_BLUEPRINT_COUNT);
        addAchievement(Score.ScoreType.RenaissanceSet, BonusEffects.Income, SCORE_CONSTS.RENAISSANCE_SET_UPGRADE, SCORE_CONSTS.RENAISSANCE_SET_BONUS);
        addAchievement(Score.ScoreType.IndustrialSet, BonusEffects.Income, SCORE_CONSTS.INDUSTRIAL_SET_UPGRADE, SCORE_CONSTS.INDUSTRIAL_SET_BONUS);
        addAchievement(Score.ScoreType.ExplorationSet, BonusEffects.Income, SCORE_CONSTS.EXPLORATION_SET_UPGRADE, SCORE_CONSTS.EXPLORATION_SET_BONUS);
        addAchievement(Score.ScoreType.ModernWeaponsSet, BonusEffects.Income, SCORE_CONSTS.MODERN_WEAPONS_SET_UPGRADE, SCORE_CONSTS.MODERN_WEAPONS_SET_BONUS);
        // The premium sets (BLUEPRINT_SETS_PREMIUM_ACHIEVEMENT_COUNT ranks) share the gem tables.
        foreach (var type in new[] { Score.ScoreType.GemsSet, Score.ScoreType.EmeraldSet, Score.ScoreType.RubySet, Score.ScoreType.SapphireSet, Score.ScoreType.OnyxSet, Score.ScoreType.HammerSet, Score.ScoreType.KnifeSet })
        {
            addAchievement(type, BonusEffects.Income, SCORE_CONSTS.GEM_SET_UPGRADE, SCORE_CONSTS.GEM_SET_BONUS);
        }

        addBonus("Speed", BonusEffects.ProductionSpeed);
        addBonus("Click", BonusEffects.Click_Output);
        addBonus("Offline", BonusEffects.Offline_Production);
        addBonus("Research", BonusEffects.Research_Speed);
        addBonus("Vendor", BonusEffects.Vendor_Revenue);

        addInventory(new PersistentTemplate("ClickBonusEffect", BonusEffects.Click_Output));
        addInventory(new PersistentTemplate("OfflineBonusEffect", BonusEffects.Offline_Production));
        addInventory(new PersistentTemplate("ResearchBonusEffect", BonusEffects.Research_Speed));
        addInventory(new PersistentTemplate("VendorBonusEffect", BonusEffects.Vendor_Revenue));
        addInventory(new FriendTemplate("Income", BonusEffects.Income));
        addInventory(new FriendTemplate("Vendor", BonusEffects.Vendor_Revenue));
        addInventory(new FriendTemplate("OreOutput", BonusEffects.OreOutput));
        OnNewPremiumInventory();
    }

    private void addAchievement(Score.ScoreType type, BonusEffects effect, double[] requirements, double[] effects)
    {
        var template = new AchievementTemplate(type, effect, requirements, effects);
        AchievementTemplates[type] = template;
        effectTemplates[effect].Add(template);
    }

    private void addAchievement(Score.ScoreType type, BonusEffects effect, int[] requirements, double[] effects)
    {
        addAchievement(type, effect, requirements.Select(e => (double)e).ToArray(), effects);
    }

    /// <summary>
    /// A set the tables do not list: rank r needs the whole set at base score times factor^(r-1),
    /// and each rank adds 0.5 to the income factor, as in the listed set tables.
    /// </summary>
    private void addSetAchievement(Score.ScoreType type, int blueprintCount, double factor = SCORE_CONSTS.BLUEPRINT_SETS_COST_FACTOR, int ranks = SCORE_CONSTS.BLUEPRINT_SETS_ACHIEVEMENT_COUNT)
    {
        var requirements = Enumerable.Range(0, ranks).Select(e => Math.Round(BLUEPRINT_BASE_SCORE * blueprintCount * Math.Pow(factor, e))).ToArray();
        var effects = Enumerable.Range(0, ranks + 1).Select(e => 1 + 0.5 * e).ToArray();
        addAchievement(type, BonusEffects.Income, requirements, effects);
    }

    private void addBonus(string name, BonusEffects effect)
    {
        var template = new BonusTemplate(this, name, effect, BONUS_FACTOR, BONUS_DURATION);
        BonusTemplates[template.Key] = template;
        effectTemplates[effect].Add(template);
    }

    private void addInventory(InventoryTemplate template)
    {
        inventoryTemplates.Add(template);
        effectTemplates[template.Effect].Add(template);
    }

    public void OnNewPremiumInventory()
    {
        foreach (var template in inventoryTemplates)
        {
            template.SetLevel(PremiumManager.GetBonusLevel(template.InventoryName));
        }
    }

    public void OnAchievementUnlocked(Score.ScoreType type, int score)
    {
        AchievementTemplate template;
        if (AchievementTemplates.TryGetValue(type, out template))
        {
            template.SetScore(score);
        }
    }

    public double GetMultiplier(BonusEffects effect)
    {
        double multiplier = 1;
        foreach (var template in effectTemplates[effect])
        {
            var bonus = template as BonusTemplate;
            if (bonus == null || bonus.IsActive)
            {
                multiplier *= template.EffectAmount;
            }
        }
        Multipliers[effect] = multiplier;
        return multiplier;
    }

    /// <summary>
    /// The factor of the timed boost on this effect, running or not; 1 if none acts on it.
    /// </summary>
    public double GetBonusEffect(BonusEffects effect)
    {
        var bonus = effectTemplates[effect].OfType<BonusTemplate>().FirstOrDefault();
        return bonus != null ? bonus.EffectAmount : 1;
    }

    public List<EffectTemplate> GetMultipliersForEffect(BonusEffects effect)
    {
        return effectTemplates[effect];
    }

    public float GetRemainingBonusTime(string bonusName)
    {
        float time;
        return bonusName != null && RemainingBonusTimes.TryGetValue(bonusName, out time) ? time : 0;
    }

    /// <summary>
    /// The shortest time left on a running boost, or maxTime when none ends sooner.
    /// </summary>
    public float TimeToNextBonusEnd(float maxTime)
    {
        float next = maxTime;
        foreach (var time in RemainingBonusTimes.Values)
        {
            if (time > 0 && time < next)
            {
                next = time;
            }
        }
        return next;
    }

    public void Update(float elapsed)
    {
        foreach (var key in RemainingBonusTimes.Keys.ToList())
        {
            RemainingBonusTimes[key] = Math.Max(0, RemainingBonusTimes[key] - elapsed);
        }
    }

    /// <summary>
    /// Queues a boost; it starts with the next ActivateBonusAfterUpdates. A time of 0 or less
    /// stands for the boost's own duration, and time left on a running boost is kept.
    /// </summary>
    public void ActivateBonus(string bonusName, float time)
    {
        pendingActivations.Add(new KeyValuePair<string, float>(bonusName, time));
    }

    /// <summary>
    /// Starts the queued boosts. Names of no timed boost are dropped.
    /// </summary>
    public void ActivateBonusAfterUpdates()
    {
        foreach (var activation in pendingActivations)
        {
            BonusTemplate template;
            if (activation.Key != null && BonusTemplates.TryGetValue(activation.Key, out template))
            {
                RemainingBonusTimes[activation.Key] = GetRemainingBonusTime(activation.Key) + (activation.Value > 0 ? activation.Value : template.Duration);
            }
        }
        pendingActivations.Clear();
    }

    /// <summary>
    /// The boost a level reset can start with (GameModel.DoLocalReset): click and research boosts
    /// both running.
    /// </summary>
    public bool IsResetBonusActive()
    {
        return GetRemainingBonusTime("ClickBonus") > 0 && GetRemainingBonusTime("ResearchBonus") > 0;
    }
}
