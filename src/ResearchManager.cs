/*
 * Sells research points for money and spends them, scaled by elapsed time, on one factory's
 * research at a time. Update invests time in CurrentResearch. When that research completes,
 * FactoryResearched fills its investment, ShowSubsequentResearchs makes later factories visible or
 * previewed, and startNextResearch picks the next candidate from gameModel.Factories. The
 * registered callback is raised after each of these changes.
 */
using System;
using System.Linq;

[System.Serializable]
public class ResearchManager
{
    public delegate void OnResearchDone();

    [Newtonsoft.Json.JsonIgnore]
    private GameModel gameModel;

    [Newtonsoft.Json.JsonIgnore]
    private FactoryModel currentResearch;

    /// <summary>
    /// FactoryResearched alone can raise this three times: through ShowSubsequentResearchs, through
    /// startNextResearch and directly.
    /// </summary>
    private OnResearchDone onResearchDoneCallback;

    private string currentResearchName;

    [Newtonsoft.Json.JsonIgnore]
    public double NextResearchPointPrice { get { return GetResearchPointPrice(ResearchPoints); } }

    [Newtonsoft.Json.JsonIgnore]
    public double ConstructionPrice { get { return 50; } }

    [Newtonsoft.Json.JsonIgnore]
    public double CostIncreaseFactor { get { return 1.15; } }

    [Newtonsoft.Json.JsonIgnore]
    public FactoryModel CurrentResearch { get { return currentResearch; } }

    [Newtonsoft.Json.JsonIgnore]
    public double ResearchPointFactor { get { return ResearchPoints * gameModel.BonusManager.GetMultiplier(BonusEffects.Research_Speed); } }

    public int ResearchPoints
    {
        // The count is stored in gameModel under the ResearchPoints key, so gameModel must be set
        // before either accessor runs.
        get { return gameModel.Obfuscator.GetInt((int)Obfuscator.Ints.ResearchPoints); }
        set { gameModel.Obfuscator.SetInt((int)Obfuscator.Ints.ResearchPoints, value); }
    }

    [Newtonsoft.Json.JsonIgnore]
    public string CurrentResearchName
    {
        get { return currentResearchName; }
        // Set the name only through here so that currentResearch is looked up again; null marks
        // that nothing is in progress.
        set { currentResearchName = value; currentResearch = gameModel.GetFactory(value); }
    }

    public ResearchManager(GameModel gameModel)
    {
        this.gameModel = gameModel;
        // Needs gameModel assigned first, because the setter goes through it.
        ResearchPoints = 0;
    }

    public double GetResearchPointPrice(int point)
    {
        // Before point 1 a flat 20 applies; after that the price is 50 × 1.15^(point − 1), so
        // point 1 costs 50 and point 3 costs 66.125.
        if (point < 1)
        {
            return 20;
        }

        return ConstructionPrice * Math.Pow(CostIncreaseFactor, point - 1);
    }

    public void BuyResearchPoint(int numUpgrades, double price)
    {
        // The price is charged as given, not recomputed, before the points are added and the new
        // total is sent to Score.
        gameModel.ChangeMoney(-price);
        gameModel.H4xxMoneyToView(-price);
        ResearchPoints += numUpgrades;
        gameModel.Score.BuyScientist(ResearchPoints);
    }

    public void Research(string name)
    {
        CurrentResearchName = name;
    }

    public void Update(float elapsed)
    {
        double delta = elapsed;
        double researchSpeed = ResearchPointFactor;
        // Converts leftover research units back into time; speeds below 1 are clamped to 1, so
        // leftover is never scaled up.
        double deltaLimiter = 1.0f / Math.Max(researchSpeed, 1);

        while (delta > 0f)
        {
            var researchModel = CurrentResearch;

            if (researchModel != null)
            {
                // At speed 4 and 1 time unit, 4 units go in; a returned leftover of 1 becomes 0.25
                // time for the next pass.
                delta = researchModel.InvestInResearch(delta * researchSpeed) * deltaLimiter;

                if (researchModel.IsResearched)
                {
                    FactoryResearched(researchModel);

                    // Clearing the name makes the check below start the next candidate with the
                    // remaining time.
                    CurrentResearchName = null;
                }
            }

            if (CurrentResearchName == null)
            {
                startNextResearch();
                if (CurrentResearchName == null)
                { 
                    delta = 0; 
                }
            }
        }
    }

    private void startNextResearch()
    {
        if (ResearchPoints <= 0)
        {
            return;
        }

        // Picks the first factory in list order whose Level runs from MISSING to WAITING and that
        // is neither researched nor minimized.
        FactoryModel nextResearchFactoryModel = gameModel.Factories.FirstOrDefault(e => e.Level >= (int)FactoryResearchLevel.MISSING && e.Level <= (int)FactoryResearchLevel.WAITING && !e.IsResearched && !e.Minimized);

        if (nextResearchFactoryModel != null)
        {
            nextResearchFactoryModel.MakeVisible();

            if (onResearchDoneCallback != null)
            {
                onResearchDoneCallback();
            }

            Research(nextResearchFactoryModel.Template.Name);
        }
    }

    public void SetOnResearchDoneCallback(OnResearchDone onResearchDoneCallback)
    {
        this.onResearchDoneCallback = onResearchDoneCallback;
    }

    private void updateVisibilityState(FactoryModel m)
    {
        // An input counts as done when it is absent, or when it is at WAITING or above and
        // researched; a single unfinished input leaves only a preview.
        if ((m.Level <= (int)FactoryResearchLevel.WAITING) && (m.Level >= (int)FactoryResearchLevel.MISSING))
        {
            bool predecessorsResearched =
                (m.LeftResource == null || (m.LeftResource.Level >= (int)FactoryResearchLevel.WAITING && m.LeftResource.IsResearched))
                &&
                (m.RightResource == null || (m.RightResource.Level >= (int)FactoryResearchLevel.WAITING && m.RightResource.IsResearched));

            if (predecessorsResearched)
            {
                m.MakeVisible();
            }
            else
            {
                m.ShowPreview();
            }
        }
    }

    public void ShowSubsequentResearchs(FactoryModel factoryModel)
    {
        //exit function if ftue is not yet completed
        if (!gameModel.FTUEManager.FTUECompleted)
        {
            return;
        }

        string productName = factoryModel.Template.Name;
        // A null input makes ?. yield null and Equals(null) return false, so that side never
        // matches.
        foreach (FactoryModel m in gameModel.Factories.Where(e => productName.Equals(e.LeftResource?.Template.Name) || productName.Equals(e.RightResource?.Template.Name)))
        {
            updateVisibilityState(m);
        }

        int idx = gameModel.Factories.IndexOf(factoryModel);

        // Runs for the first factory once points exist, or for any Ingot: it skips factories below
        // MISSING, reveals each Blueprint and stops at the next non-optional Ingot.
        if ((idx == 0 && ResearchPoints > 0) || factoryModel.Template.Type == FactoryTemplate.ItemType.Ingot)
        {
            for (int i = idx + 1; i < gameModel.Factories.Count; ++i)
            {
                FactoryModel f = gameModel.Factories[i];

                bool isMissingOrAbove = f.Level >= (int)FactoryResearchLevel.MISSING;
                if (!isMissingOrAbove)
                {
                    continue;
                }

                FactoryTemplate.ItemType templateType = f.Template.Type;
                if (templateType == FactoryTemplate.ItemType.Blueprint)
                {
                    f.MakeVisible();
                }
                else if (!f.Template.Optional && templateType == FactoryTemplate.ItemType.Ingot)
                {
                    break;
                }
            }
        }

        if (onResearchDoneCallback != null)
        {
            onResearchDoneCallback();
        }
    }

    public void OptionalBlueprintAcquired(FactoryModel factoryModel)
    {
        //exit function if ftue is not yet completed
        if (!gameModel.FTUEManager.FTUECompleted)
        {
            return;
        }

        updateVisibilityState(factoryModel);

        if (onResearchDoneCallback != null)
        {
            onResearchDoneCallback();
        }
    }

    public void FactoryResearched(FactoryModel factoryModel)
    {
        // Set to the full DiscoveryPrice whatever was actually invested.
        factoryModel.Data.ResearchPointsInvested = factoryModel.Template.DiscoveryPrice;
        factoryModel.MakeVisible();

        ShowSubsequentResearchs(factoryModel);
        startNextResearch();

        if (onResearchDoneCallback != null)
        {
            onResearchDoneCallback();
        }
    }
}
