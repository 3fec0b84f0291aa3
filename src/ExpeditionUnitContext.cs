/*
 * Binds an expedition model to a board unit and keeps a list of needed products in step with the
 * model's remaining needs. The constructor and Update both call initNeedTypes to add any missing
 * need entries. Update then recomputes each entry's delivered and required amounts, readiness and
 * time to finish from its factory's storage rate, and drops entries whose product has left
 * RemainingNeeds. When any entry changed, it recolours the lines to each need factory by how close
 * that need is to the slowest one. It also pushes the slowest time into the time-warp shop context
 * as a quick-access default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using Slash.Unity.DataBind.Core.Data;
using MIDEVIA;
using Lean;
using UnityEngine;

public class ExpeditionUnitContext : BoardUnitBaseContext
{
    /// <summary>
    /// Translucent white for lines whose need is met or no longer listed, chosen when the need's
    /// time fraction in Update is zero.
    /// </summary>
    private static readonly Color FINISHED_COLOR = new Color(1.0f, 1.0f, 1.0f, 0.3f);
    /// <summary>
    /// Darkest grey, for needs whose time fraction is above 0.95 or that cannot be produced at all;
    /// new entries also start with this colour.
    /// </summary>
    private static readonly Color BOTTLENECK1_COLOR = new Color(0.09803922f, 0.09803922f, 0.09803922f);
    /// <summary>
    /// Lighter grey, for needs that are still open but finish noticeably sooner than the slowest
    /// one.
    /// </summary>
    private static readonly Color BOTTLENECK2_COLOR = new Color(0.25882354f, 0.25882354f, 0.25882354f);

    public ExpeditionModel Model;
    /// <summary>
    /// Slowest finish time last pushed to TimeWarpContext, so the string is only rebuilt when the
    /// value changes. It starts at 0, so a first maxTime of 0 pushes nothing.
    /// </summary>
    private double lastMaxTime;
    private GameModel gameModel;

    #region Properties

    /// <summary>
    /// One row per needed product. factory may be null, which Update treats as a zero production
    /// rate. secondsToFinish caches the last computed time so the text and the update flag change
    /// only on a new value.
    /// </summary>
    public class NeedEntry: Context
    {
        internal FactoryModel factory;
        internal GameViewContext parentView;
        internal double secondsToFinish;

        private readonly Property<string> productNameProperty = new Property<string>();
        public string ProductName
        {
            get { return this.productNameProperty.Value; }
            set { this.productNameProperty.Value = value; }
        }

        private readonly Property<string> productIconProperty = new Property<string>();
        public string ProductIcon
        {
            get { return this.productIconProperty.Value; }
            set { this.productIconProperty.Value = value; }
        }

        private readonly Property<double> currentAmountProperty = new Property<double>();
        public double CurrentAmount
        {
            get { return this.currentAmountProperty.Value; }
            set { this.currentAmountProperty.Value = value; }
        }

        private readonly Property<double> neededAmountProperty = new Property<double>();
        public double NeededAmount
        {
            get { return this.neededAmountProperty.Value; }
            set { this.neededAmountProperty.Value = value; }
        }
        
        private readonly Property<bool> isProductResearchedProperty = new Property<bool>();
        public bool IsProductResearched
        {
            get { return this.isProductResearchedProperty.Value; }
            set { this.isProductResearchedProperty.Value = value; }
        }
        
        private readonly Property<bool> isProductReadyProperty = new Property<bool>();
        public bool IsProductReady
        {
            get { return this.isProductReadyProperty.Value; }
            set { this.isProductReadyProperty.Value = value; }
        }
        
        private readonly Property<bool> isNotProducedProperty = new Property<bool>();
        public bool IsNotProduced
        {
            get { return this.isNotProducedProperty.Value; }
            set { this.isNotProducedProperty.Value = value; }
        }
        
        private readonly Property<string> timeRemainingProperty = new Property<string>();
        public string TimeRemaining
        {
            get { return this.timeRemainingProperty.Value; }
            set { this.timeRemainingProperty.Value = value; }
        }

        /// <summary>
        /// IsProductResearched is only set true in Update when factory is non-null, so
        /// factory.Template is available whenever this branch runs.
        /// </summary>
        public void OnNeededProductClicked()
        {
            if (this.IsProductResearched)
            {
                this.parentView.Select(factory.Template.Name);
            }
        }
    }

    #region public Needs Collection Property

    /// <summary>
    /// Starts with an empty collection so initNeedTypes can Add without a prior assignment.
    /// </summary>
    private readonly Property<Collection<NeedEntry>> needsProperty = new Property<Collection<NeedEntry>>(new Collection<NeedEntry>());
    public Collection<NeedEntry> Needs
    {
        get { return this.needsProperty.Value; }
        set { this.needsProperty.Value = value; }
    }

    #endregion

    #region ExpeditionName Property

    private readonly Property<string> expeditionNameProperty = new Property<string>();
    public string ExpeditionName
    {
        get { return this.expeditionNameProperty.Value; }
        set { this.expeditionNameProperty.Value = value; }

    }

    #endregion


    #region Progress Property

    private readonly Property<float> progressProperty = new Property<float>();

    public float Progress
    {
        get { return this.progressProperty.Value; }
        set { this.progressProperty.Value = value; }
    }

    #endregion

    #region ProductionDisabled Property

    private readonly Property<bool> productionDisabledProperty = new Property<bool>();

    public bool ProductionDisabled
    {
        get { return this.productionDisabledProperty.Value; }
        set { this.productionDisabledProperty.Value = value; }
    }

    #endregion

    #region public TimeWarpContext Property

    private readonly Property<ItemShopContext.PremiumTabContextWrapper> timeWarpContextProperty = new Property<ItemShopContext.PremiumTabContextWrapper>();
    public ItemShopContext.PremiumTabContextWrapper TimeWarpContext
    {
        get { return this.timeWarpContextProperty.Value; }
        set { this.timeWarpContextProperty.Value = value; }
    }

    #endregion
    #endregion

    /// <summary>
    /// Line colour per product name, written by initNeedTypes and Update; setting ColorDirty
    /// afterwards tells the board to redraw.
    /// </summary>
    public Dictionary<string, Color> LineColors = new Dictionary<string, Color>();

    /// <summary>
    /// ExpeditionName is a fixed string key. Position, level and need entries are only set up when
    /// the model exists; otherwise Update builds them once DoesExist turns true.
    /// </summary>
    public ExpeditionUnitContext(GameModel gameModel, ExpeditionModel model, GameViewContext parentView): base(parentView)
    {
        Model = model;
        this.gameModel = gameModel;

        this.TimeWarpContext = new ItemShopContext.PremiumTabContextWrapper(Ingame.Instance.MetaContext.ItemShopContext.TimeWarpTabForTime);

        ExpeditionName = "FameMission";

        IsVisible = Model.DoesExist;

        if (IsVisible)
        {
            Position = new Vector3(model.XPos, model.YPos);
            Level = Model.CurrentRank + 1;
            initNeedTypes();
        }
    }

    /// <summary>
    /// Coordinates are truncated to whole numbers when stored in the model.
    /// </summary>
    public override void OnPositionChanged(Vector3 newPosition)
    {
        Position = newPosition;
        Model.XPos = (int)newPosition.x;
        Model.YPos = (int)newPosition.y;
    }

    public override void Update(float elapsed, bool completeUpdate)
    {
        // On becoming visible, the entries are cleared and rebuilt from the model. On becoming
        // hidden, they are kept until the next time the unit shows.
        if (Model.DoesExist != IsVisible)
        {
            IsVisible = Model.DoesExist;

            if (IsVisible)
            {
                Needs.Clear();
                Position = new Vector3(Model.XPos, Model.YPos);
                initNeedTypes();
            }
        }

        // The pause flag is mirrored before the visibility early return, so it stays current while
        // hidden.
        if (Model.Paused != ProductionDisabled)
        {
            ProductionDisabled = Model.Paused;
        }

        if (!IsVisible)
            return;

        // Fraction of the duration already spent; for example 30 invested of 120 gives 0.25.
        Progress = (float)(Model.TimeInvested / Model.Duration);

        // initNeedTypes only adds entries that are missing; entries for needs that have left the
        // model are removed in the loop below.
        if (Level != Model.CurrentRank + 1 || Needs.Count != Model.RemainingNeeds.Count)
        {
            initNeedTypes();
        }

        // update marks any change in readiness or time, which triggers the line recolouring;
        // maxTime collects the slowest finish time over all open needs.
        var update = false;
        double maxTime = 0;
        for (int i = 0; i < Needs.Count; i++)
        {
            var need = Needs[i];
            if (Model.RemainingNeeds.ContainsKey(need.ProductName))
            {
                var factory = need.factory;
                // Required amount scales with rank; for example 40 original at a factor of 1.5
                // needs 60, and with 45 remaining the delivered amount is 15. Delivered amounts
                // below 1 are shown as 0.
                var requiredAmount = Model.OriginalNeeds[need.ProductName] * Model.RankDifficultyFactor;
                var currentAmount = requiredAmount - Model.RemainingNeeds[need.ProductName];
                if (currentAmount < 1)
                {
                    currentAmount = 0;
                }

                if (currentAmount != need.CurrentAmount)
                {
                    need.CurrentAmount = currentAmount;
                }


                if (need.NeededAmount != requiredAmount)
                {
                    need.NeededAmount = requiredAmount;
                }

                var remainProductsToAdd = need.NeededAmount - need.CurrentAmount;

                var productResearched = factory != null && factory.IsResearched;
                if (productResearched != need.IsProductResearched)
                {
                    need.IsProductResearched = productResearched;
                }
                if (remainProductsToAdd > 0)
                {
                    // Storage rate per second; for example 2 products per 4-second cycle gives
                    // 0.5. A missing factory or a non-positive rate sets maxTime to infinity, and
                    // Math.Max keeps it infinite for the rest of the loop.
                    var productsToStoragePerSecond = factory == null ? 0 : factory.ProductsAddedToStorage / factory.Duration;
                    if (productsToStoragePerSecond <= 0)
                    {
                        maxTime = double.PositiveInfinity;
                        if (need.IsProductReady || !need.IsNotProduced)
                        {
                            need.IsProductReady = false;
                            need.IsNotProduced = true;
                            update = true;
                        }
                    }
                    else
                    {
                        if (need.IsProductReady || need.IsNotProduced)
                        {
                            need.IsProductReady = false;
                            need.IsNotProduced = false;
                            update = true;
                        }

                        // For example, 45 still to add at 0.5 per second takes 90 seconds.
                        var secondsToFinish = remainProductsToAdd / productsToStoragePerSecond;

                        if (need.secondsToFinish != secondsToFinish)
                        {
                            need.secondsToFinish = secondsToFinish;
                            need.TimeRemaining = ((float)secondsToFinish).AsTimeString(true, false);
                            update = true;
                        }
                        maxTime = Math.Max(maxTime, secondsToFinish);
                    }
                }
                else
                {
                    // Need fully delivered: the entry is marked ready and contributes nothing to
                    // maxTime.
                    if (!need.IsProductReady || need.IsNotProduced)
                    {
                        need.IsProductReady = true;
                        need.IsNotProduced = false;
                        update = true;
                    }
                }
            }
            else
            {
                // The product is no longer in RemainingNeeds, so the entry is removed. The index
                // is decremented so the entry that shifts into slot i is not skipped.
                need.IsProductReady = true;
                need.IsNotProduced = false;
                update = true;
                Needs.RemoveAt(i--);
            }
        }

        // Each need factory gets a time fraction. Ready or removed needs get 0 and the finished
        // colour. Unproducible needs get 1. A finite need next to an infinite one gets 0.1.
        // Otherwise the fraction is its seconds over maxTime; for example 90 of 100 gives 0.9 and
        // the lighter colour, while the slowest need gets exactly 1 and the darkest colour.
        if (update)
        {
            foreach (var need in Model.NeedFactories)
            {
                var needEntry = Needs.FirstOrDefault(e => e.ProductName.Equals(need.Key));
                var currentTime = 0.0;
                if (needEntry != null)
                {
                    if (!needEntry.IsProductReady)
                    {
                        if (needEntry.IsNotProduced)
                        {
                            currentTime = 1;
                        }
                        else
                        {

                            if (double.IsInfinity(maxTime) && !double.IsInfinity(needEntry.secondsToFinish))
                            {
                                currentTime = 0.1;
                            }
                            else
                            {
                                currentTime = needEntry.secondsToFinish / maxTime;
                            }
                        }
                    }
                }

                if (currentTime <= 0)
                {
                    LineColors[need.Key] = FINISHED_COLOR;
                }
                else if (currentTime > 0.95)
                {
                    LineColors[need.Key] = BOTTLENECK1_COLOR;
                }
                else
                {
                    LineColors[need.Key] = BOTTLENECK2_COLOR;
                }
            }
            ColorDirty = true;
        }

        // Reformats only when the slowest time changed. An infinite time shows a localized text
        // instead of a duration.
        if (this.TimeWarpContext != null && lastMaxTime != maxTime)
        {
            lastMaxTime = maxTime;

            string value;
            if (double.IsInfinity(lastMaxTime))
                value = LeanLocalization.GetTranslationText("TimeWarpInfinite");
            else
                value = ((float) lastMaxTime).AsTimeString(true, false);

            // The game type picks whether the core-game or the event default value of the
            // time-warp tab is set.
            if (this.gameModel.GameType.Equals("CoreGame"))
                this.TimeWarpContext.QuickAccessCoreDefaultValue = value;
            else
                this.TimeWarpContext.QuickAccessEventDefaultValue = value;
        }

        // Runs on every visible Update, independent of whether the value changed.
        if (this.TimeWarpContext != null)
            this.TimeWarpContext.Update(elapsed);
    }

    /// <summary>
    /// Adds an entry for each remaining need that has none yet. NeededAmount starts as the raw
    /// remaining value and is replaced by the rank-scaled amount on the next Update. The method
    /// then records the level, bumps Version and writes the current position back into the model.
    /// </summary>
    private void initNeedTypes()
    {
        foreach (var need in Model.RemainingNeeds)
        {
            if (Needs.FirstOrDefault(e => e.ProductName.Equals(need.Key)) == null)
            {
                var entry = new NeedEntry
                {
                    parentView = GameView,
                    factory = Model.NeedFactories[need.Key],
                    
                    ProductIcon = Model.NeedFactories[need.Key]?.Template.Icon,
                    NeededAmount = need.Value,
                    ProductName = need.Key,

                };


                Needs.Add(entry);
                LineColors[need.Key] = BOTTLENECK1_COLOR;
            }
        }

        Level = Model.CurrentRank + 1;
        Version++;
        Model.XPos = (int)Position.x;
        Model.YPos = (int)Position.y;
    }

    public override string TransportIdentifier
    {
        get { return Model.TransportIdentifier; }
    }

    /// <summary>
    /// Flips pause based on the bound value, then reads the model back so the view shows what the
    /// model holds.
    /// </summary>
    public void OnProductionDisabledToggled()
    {
        Model.Paused = !ProductionDisabled;
        ProductionDisabled = Model.Paused;
    }
}
