using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

/// <summary>
/// Builds factory levels by itself. While enabled, the next build is the cheapest next level of a
/// researched, visible factory that is below its auto-build target (FactoryModel.AutoBuild). A
/// level is bought at most once per PURCHASE_INTERVAL, as soon as the money suffices, at its
/// normal construction cost. Only Enabled is saved.
/// </summary>
[Serializable]
public class AutoBuildManager
{
    public const float PURCHASE_INTERVAL = 5f;

    [JsonIgnore]
    private GameModel gameModel;

    public AutoBuildManager(GameModel gameModel)
    {
        this.gameModel = gameModel;
        Enabled = true;
        TimeToNextPurchase = PURCHASE_INTERVAL;
        LastExecutedBuilds = new Dictionary<FactoryModel, int>();
    }

    public bool Enabled { get; set; }

    /// <summary>
    /// Stops the countdown and the purchases without switching auto-build off.
    /// </summary>
    [JsonIgnore]
    public bool Pause { get; set; }

    [JsonIgnore]
    public bool NotEnoughMoney { get; private set; }

    [JsonIgnore]
    public FactoryModel NextBuild { get; private set; }

    [JsonIgnore]
    public float TimeToNextPurchase { get; private set; }

    /// <summary>
    /// Levels built per factory; the view clears it once it has shown them.
    /// </summary>
    [JsonIgnore]
    public Dictionary<FactoryModel, int> LastExecutedBuilds { get; private set; }

    public void Update(float elapsed)
    {
        NextBuild = Enabled ? gameModel.Factories
            .Where(e => e.Level >= (int)FactoryResearchLevel.WAITING && e.Level < e.AutoBuild && e.IsResearched)
            .OrderBy(e => e.GetConstructionCosts(1))
            .FirstOrDefault() : null;
        if (NextBuild == null)
        {
            NotEnoughMoney = false;
            return;
        }

        double price = NextBuild.GetConstructionCosts(1);
        NotEnoughMoney = !gameModel.HasEnoughMoney(price);
        if (Pause)
        {
            return;
        }

        TimeToNextPurchase = Math.Max(0, TimeToNextPurchase - elapsed);
        if (TimeToNextPurchase > 0 || NotEnoughMoney)
        {
            return;
        }

        NextBuild.Upgrade(1, price);
        int built;
        LastExecutedBuilds.TryGetValue(NextBuild, out built);
        LastExecutedBuilds[NextBuild] = built + 1;
        TimeToNextPurchase = PURCHASE_INTERVAL;
    }
}
