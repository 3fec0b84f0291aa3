/*
 * Keeps the bindable state for a list of research rows in sync with the game model, with one
 * ResearchEntry per factory. The constructor builds an entry for every factory in AllProducts, and
 * Researchs holds the subset currently shown. CheckForNewResearchs fills Researchs from
 * AllProducts, and it runs again whenever research finishes or the current research or auto-build
 * target changes. Each Update call re-reads research points, money and the research manager,
 * refreshes the multi-buy price, and moves every shown row between its active, deployable and
 * inactive states. Rows send their button clicks back here as research, deploy and minimize
 * requests, and ResearchBuyContext routes buy-mode changes to the price calculation.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Slash.Unity.DataBind.Core.Data;
using System;

public class ResearchContext : Context
{
    /// <summary>
    /// Read on every Update; ResearchEntry also reaches it through parentContext to check money
    /// before deploying.
    /// </summary>
    private GameModel model;

    /// <summary>
    /// Supplies the auto-build progress, colour and vendor revenue per minute, and receives
    /// selections from OnSelect.
    /// </summary>
    private GameViewContext viewContext;

    /// <summary>
    /// Slider colour for the row of the research in progress; other rows take their colour from the
    /// auto-build context instead.
    /// </summary>
    private readonly Color ACTIVE_COLOR = new Color(1.0f, 0.91764707f, 0, 1);
    private readonly Color INACTIVE_COLOR = new Color(0.5f, 0, 0, 1);
    private readonly Color DEPLOY_COLOR = new Color(0, 0.5f, 0, 1);

    /// <summary>
    /// Last money value seen by Update. Starting at -1 makes the first Update treat money as
    /// changed, unless money happens to be exactly -1.
    /// </summary>
    private double money = -1;
    /// <summary>
    /// Snapshot of ResearchManager.CurrentResearch taken by CheckForNewResearchs. Update compares
    /// it with the live value to decide when to scan again.
    /// </summary>
    private FactoryModel currentResearch;
    /// <summary>
    /// Snapshot of AutoBuildManager.NextBuild. RemoveAsDeploy sets it to null when that factory's
    /// row is removed, so the next Update sees a difference and scans again.
    /// </summary>
    private FactoryModel currentAutoBuild;

    /// <summary>
    /// Fixed at construction. When true, every entry reports HasBlueprint as true and Update skips
    /// the per-factory blueprint refresh.
    /// </summary>
    private bool isEvent;

    public ResearchContext(GameModel model,  GameViewContext viewContext)
    {
        this.model = model;
        this.viewContext = viewContext;

        // Anything other than the core game, or a core game where IsSOLVETRA is false, is handled as an
        // event.
        this.isEvent = !model.GameType.Equals("CoreGame") || !Ingame.Instance.IsSOLVETRA;

        // Must exist before Update(0) below, because Update reads BuyContext.CurrentBuyMode.
        this.BuyContext = new ResearchBuyContext(this);

        // AllProducts follows the order of model.Factories. Update pairs AllProducts[i] with
        // model.Factories[i], so the two lists must keep the same length and order.
        foreach (FactoryModel factory in model.Factories)
        {
            AllProducts.Add(this.createFactoryEntry(factory));
        }

        // When a research finishes, newly eligible factories are added to Researchs.
        this.model.ResearchManager.SetOnResearchDoneCallback(CheckForNewResearchs);
        CheckForNewResearchs();
        // The first Update sets the research point count, price, badge and row states before
        // anything is shown.
        Update(0);
    }

    // Property
    //-----------------------------------------------------------

    public class ResearchBuyContext : MultiBuyContext
    {
        /// <summary>
        /// Owning context that receives the buy click and the buy-mode change.
        /// </summary>
        ResearchContext parent;

        public ResearchBuyContext(ResearchContext parent)
        {
            this.parent = parent;
        }

        public override void OnClick()
        {
            parent.BuyResearchPoint();
        }

        /// <summary>
        /// Recalculates NumUpgrades and ResearchPointPrice for the new mode, so the shown price
        /// matches what OnClick will pay.
        /// </summary>
        protected override void onBuyModeChanged()
        {
            parent.DoUpdatePriceAndAmounts(CurrentBuyMode);
        }
    }

    /// <summary>
    /// Bindable state for one factory row. The same instance sits in AllProducts and, when shown,
    /// in Researchs, because addFactoryEntry looks up the existing entry by name instead of
    /// creating a new one.
    /// </summary>
    public class ResearchEntry : Context
    {
        private ResearchContext parentContext;

        public ResearchEntry(ResearchContext parentContext, FactoryModel model)
        {
            this.parentContext = parentContext;
            this.model = model;
        }

        private readonly Property<string> nameProperty = new Property<string>();
        public string Name
        {
            get { return nameProperty.Value; }
            set { nameProperty.Value = value; }
        }

        private readonly Property<string> leftIconProperty = new Property<string>();
        public string LeftIcon
        {
            get { return leftIconProperty.Value; }
            set { leftIconProperty.Value = value; }
        }

        private readonly Property<string> rightIconProperty = new Property<string>();
        public string RightIcon
        {
            get { return rightIconProperty.Value; }
            set { rightIconProperty.Value = value; }
        }

        private readonly Property<string> productIconProperty = new Property<string>();
        public string ProductIcon
        {
            get { return productIconProperty.Value; }
            set { productIconProperty.Value = value; }
        }

        private readonly Property<string> leftBackgroundProperty = new Property<string>();
        public string LeftBackground
        {
            get { return leftBackgroundProperty.Value; }
            set { leftBackgroundProperty.Value = value; }
        }

        private readonly Property<string> rightBackgroundProperty = new Property<string>();
        public string RightBackground
        {
            get { return rightBackgroundProperty.Value; }
            set { rightBackgroundProperty.Value = value; }
        }

        private readonly Property<string> productBackgroundProperty = new Property<string>();
        public string ProductBackground
        {
            get { return productBackgroundProperty.Value; }
            set { productBackgroundProperty.Value = value; }
        }

        private readonly Property<string> leftAmountProperty = new Property<string>();
        public string LeftAmount
        {
            get { return leftAmountProperty.Value; }
            set { leftAmountProperty.Value = value; }
        }

        private readonly Property<string> rightAmountProperty = new Property<string>();
        public string RightAmount
        {
            get { return rightAmountProperty.Value; }
            set { rightAmountProperty.Value = value; }
        }

        private readonly Property<string> productAmountProperty = new Property<string>();
        public string ProductAmount
        {
            get { return productAmountProperty.Value; }
            set { productAmountProperty.Value = value; }
        }

        private readonly Property<string> buttonImageProperty = new Property<string>();
        public string ButtonImage
        {
            get { return buttonImageProperty.Value; }
            set { buttonImageProperty.Value = value; }
        }

        private readonly Property<string> researchNeededProperty = new Property<string>();
        public string ResearchNeeded
        {
            get { return researchNeededProperty.Value; }
            set { researchNeededProperty.Value = value; }
        }

        private readonly Property<string> researchRemainingProperty = new Property<string>();
        public string ResearchRemaining
        {
            get { return researchRemainingProperty.Value; }
            set { researchRemainingProperty.Value = value; }
        }

        private readonly Property<string> researchTimeRemainingProperty = new Property<string>();
        public string ResearchTimeRemaining
        {
            get { return researchTimeRemainingProperty.Value; }
            set { researchTimeRemainingProperty.Value = value; }
        }

        private readonly Property<string> autoBuildTimeRemainingProperty = new Property<string>();
        public string AutoBuildTimeRemaining
        {
            get { return autoBuildTimeRemainingProperty.Value; }
            set { autoBuildTimeRemainingProperty.Value = value; }
        }

        private readonly Property<float> researchPercentProperty = new Property<float>();
        public float ResearchPercent
        {
            get { return researchPercentProperty.Value; }
            set { researchPercentProperty.Value = value; }
        }

        private readonly Property<float> sliderValueProperty = new Property<float>();
        public float SliderValue
        {
            get { return sliderValueProperty.Value; }
            set { sliderValueProperty.Value = value; }
        }

        private readonly Property<string> currentStateTextProperty = new Property<string>();
        public string CurrentStateText
        {
            get { return currentStateTextProperty.Value; }
            set { currentStateTextProperty.Value = value; }
        }

        private readonly Property<Color> sliderColorProperty = new Property<Color>();
        public Color SliderColor
        {
            get { return sliderColorProperty.Value; }
            set { sliderColorProperty.Value = value; }
        }

        private readonly Property<bool> minimizedProperty = new Property<bool>(false);
        public bool Minimized
        {
            get { return minimizedProperty.Value; }
            set { minimizedProperty.Value = value; }
        }

        private readonly Property<bool> isAutoBuildProperty = new Property<bool>(false);
        public bool IsAutoBuild
        {
            get { return isAutoBuildProperty.Value; }
            set { isAutoBuildProperty.Value = value; }
        }

        private readonly Property<bool> isVisibleProperty = new Property<bool>(false);
        public bool IsVisible
        {
            get { return isVisibleProperty.Value; }
            set { isVisibleProperty.Value = value; }
        }

        private readonly Property<bool> isActiveResearchProperty = new Property<bool>(false);
        public bool IsActiveResearch
        {
            get { return isActiveResearchProperty.Value; }
            set { isActiveResearchProperty.Value = value; }
        }

        private readonly Property<bool> showSliderProperty = new Property<bool>(false);
        public bool ShowSlider
        {
            get { return showSliderProperty.Value; }
            set { showSliderProperty.Value = value; }
        }

        private readonly Property<bool> isDeployableProperty = new Property<bool>(false);
        public bool IsDeployable
        {
            get { return isDeployableProperty.Value; }
            set { isDeployableProperty.Value = value; }
        }

        /// <summary>
        /// Starts true, so a row does not show as unaffordable before money has been checked.
        /// </summary>
        private readonly Property<bool> hasEnoughMoneyProperty = new Property<bool>(true);
        public bool HasEnoughMoney
        {
            get { return hasEnoughMoneyProperty.Value; }
            set { hasEnoughMoneyProperty.Value = value; }
        }

        private readonly Property<bool> hasBlueprintProperty = new Property<bool>(true);
        public bool HasBlueprint
        {
            get { return hasBlueprintProperty.Value; }
            set { hasBlueprintProperty.Value = value; }
        }

        /// <summary>
        /// Pulsed true and then false when a deploy is refused, so that each refused click counts
        /// as a new change.
        /// </summary>
        private readonly Property<bool> flashNotEnoughMoneyProperty = new Property<bool>(false);
        public bool FlashNotEnoughMoney
        {
            get { return flashNotEnoughMoneyProperty.Value; }
            set { flashNotEnoughMoneyProperty.Value = value; }
        }

        /// <summary>
        /// True for every factory except the first one in model.Factories.
        /// </summary>
        private readonly Property<bool> isNotFirstProductProperty = new Property<bool>(false);
        public bool IsNotFirstProduct
        {
            get { return isNotFirstProductProperty.Value; }
            set { isNotFirstProductProperty.Value = value; }
        }

        private FactoryModel model;
        public FactoryModel Factory
        {
            get { return model; }
        }

        /// <summary>
        /// Cost of one construction level, from GetConstructionCosts(1). It is set in
        /// updateFactoryEntry and refreshed while the row is the auto-build target.
        /// </summary>
        private readonly Property<double> deployPriceProperty = new Property<double>();
        public double DeployPrice
        {
            get { return deployPriceProperty.Value; }
            set { deployPriceProperty.Value = value; }
        }

        // Methods
        //----------------------------------------------------------------

        public void OnShowBlueprint()
        {
            // Switches to the meta game tab and asks the blueprints view to select by this row's
            // factory name.
            Ingame.Instance.ActiveGameTab = "MetaGame";
            Ingame.Instance.MetaContext.BlueprintsContext.SelectBest(Name);
        }

        /// <summary>
        /// A deployable row deploys even if it is also the active research. Clicking the active
        /// research row does nothing.
        /// </summary>
        public void OnButtonClicked()
        {
            if (IsDeployable)
            {
                onDeploy();
            }
            else if (!IsActiveResearch)
            {
                onResearch();
            }
        }

        public void OnEnabledChanged()
        {
            // Toggles the flag and passes it to the factory. The parent receives the name when
            // minimizing, which removes the row, or null when restoring, which triggers a new
            // scan.
            Minimized = !Minimized;
            model.Minimize(Minimized);
            parentContext.OnFactoryMinimized(Minimized ? Name : null);
        }

        private void onResearch()
        {
            parentContext.DoResearch(Factory.Template.Name);
        }

        private void onDeploy()
        {
            // Refuses the deploy when money is below DeployPrice and pulses the flash flag instead
            // of upgrading.
            if (parentContext.model.Money < DeployPrice)
            {
                FlashNotEnoughMoney = true;
                flashNotEnoughMoneyProperty.Value = false;
                return;
            }
            // DoDeploy upgrades one level and removes this row, then the factory is selected in
            // the game view.
            parentContext.DoDeploy(Factory.Template.Name, DeployPrice);
            parentContext.OnSelect(Factory.Template.Name);
        }
    }

    /// <summary>
    /// Rows currently shown, kept in model.Factories order by the insert positions
    /// CheckForNewResearchs computes.
    /// </summary>
    private readonly Property<Collection<ResearchEntry>> researchsProperty = new Property<Collection<ResearchEntry>>(new Collection<ResearchEntry>());

    public Collection<ResearchEntry> Researchs
    {
        get { return researchsProperty.Value; }
        set { researchsProperty.Value = value; }
    }

    private readonly Property<Collection<ResearchEntry>> allProductsProperty = new Property<Collection<ResearchEntry>>(new Collection<ResearchEntry>());

    public Collection<ResearchEntry> AllProducts
    {
        get { return allProductsProperty.Value; }
        set { allProductsProperty.Value = value; }
    }

    private readonly Property<ResearchBuyContext> buyContextProperty = new Property<ResearchBuyContext>();

    public ResearchBuyContext BuyContext
    {
        get { return buyContextProperty.Value; }
        set { buyContextProperty.Value = value; }
    }

    /// <summary>
    /// Number of research points the next buy click purchases, computed by DoUpdatePriceAndAmounts
    /// for the current buy mode.
    /// </summary>
    private readonly Property<int> numUpgradesProperty = new Property<int>(0);

    public int NumUpgrades
    {
        get { return numUpgradesProperty.Value; }
        set { numUpgradesProperty.Value = value; }
    }

    /// <summary>
    /// -1 until DoUpdatePriceAndAmounts first runs.
    /// </summary>
    private readonly Property<double> researchPointPriceProperty = new Property<double>(-1);

    public double ResearchPointPrice
    {
        get { return researchPointPriceProperty.Value; }
        set { researchPointPriceProperty.Value = value; }
    }

    private readonly Property<double> researchPointCountProperty = new Property<double>(-1);

    public double ResearchPointCount
    {
        get { return researchPointCountProperty.Value; }
        set {
            researchPointCountProperty.Value = value;
            // Any count change resets the price to the single next-point price. Update then calls
            // DoUpdatePriceAndAmounts in the same pass, which replaces it with the price for the
            // current buy mode.
            ResearchPointPrice = model.ResearchManager.NextResearchPointPrice;
        }
    }

    /// <summary>
    /// Holds ResearchPointFactor rounded to a whole number, which Update compares to detect
    /// changes.
    /// </summary>
    private readonly Property<double> modifiedResearchPointsProperty = new Property<double>(-1);

    public double ModifiedResearchPoints
    {
        get { return modifiedResearchPointsProperty.Value; }
        set { modifiedResearchPointsProperty.Value = value; }
    }

    private readonly Property<bool> hasEnoughMoneyProperty = new Property<bool>(true);
    public bool HasEnoughMoney
    {
        get { return hasEnoughMoneyProperty.Value; }
        set { hasEnoughMoneyProperty.Value = value; }
    }

    private readonly Property<bool> flashNotEnoughMoneyProperty = new Property<bool>(false);

    public bool FlashNotEnoughMoney
    {
        get { return flashNotEnoughMoneyProperty.Value; }
        set { flashNotEnoughMoneyProperty.Value = value; }
    }

    private readonly Property<bool> showBadgeProperty = new Property<bool>(false);
    public bool ShowBadge
    {
        get { return showBadgeProperty.Value; }
        set { showBadgeProperty.Value = value; }
    }



    // Methods
    //--------------------------------------------------------------
    public void RecreateResearchs()
    {
        // Because Researchs is empty, the scan's "already listed" clause keeps nothing. Only
        // factories that meet the other conditions come back.
        Researchs.Clear();
        CheckForNewResearchs();
    }

    public void BuyResearchPoint()
    {
        if (model.Money < ResearchPointPrice)
        {
            FlashNotEnoughMoney = true;
            // Passes the amount and total price from the last DoUpdatePriceAndAmounts run, so
            // these must be current before a click.
            flashNotEnoughMoneyProperty.Value = false; // set to false immediatelly, so it can trigger again
            return;
        }

        model.ResearchManager.BuyResearchPoint(NumUpgrades, ResearchPointPrice);
    }

    private void DoUpdatePriceAndAmounts(MultiBuyHelper.BuyMode mode)
    {
        // With at least one point owned, MultiBuyHelper computes the count and total price from
        // the construction price, the cost increase factor, the point count minus one and the
        // current money. With no points, exactly one point is priced at NextResearchPointPrice.
        if (model.ResearchManager.ResearchPoints > 0)
        {
            MultiBuyHelper.AmountAndPriceForBuyMode(out int numResearchPoints, out double researchPointPrice, mode, model.ResearchManager.ConstructionPrice, model.ResearchManager.CostIncreaseFactor, model.ResearchManager.ResearchPoints -1, model.Money);
            NumUpgrades = numResearchPoints;
            ResearchPointPrice = researchPointPrice;
        }
        else
        {
            NumUpgrades = 1;
            ResearchPointPrice = model.ResearchManager.NextResearchPointPrice;
        }

        // HasEnoughMoney feeds the badge condition at the end of Update.
        HasEnoughMoney = model.HasEnoughMoney(ResearchPointPrice);
    }

    /// <summary>
    /// The entry is filled once here. Later changes come from addFactoryEntry and Update.
    /// </summary>
    private ResearchEntry createFactoryEntry(FactoryModel factory)
    {
        ResearchEntry entry = new ResearchEntry(this, factory);
        this.updateFactoryEntry(factory, entry);
        return entry;
    }

    private string CalcResearchRemaining(ResearchEntry entry)
    {        
        // Clamped to at least 1, so an over-invested factory, for example price 100 with 130
        // invested, shows 1 and not a negative value.
        double remaining = Math.Max(entry.Factory.Template.DiscoveryPrice - entry.Factory.ResearchPointsInvested, 1);
        return MIDEVIA.LocaHelper.AsExponentialString(remaining, false, false, 4, 1, true, false);
    }

    private string CalcResearchTimeRemaining(ResearchEntry entry)
    {
        double discoveryLeft = entry.Factory.Template.DiscoveryPrice - entry.Factory.ResearchPointsInvested;
        // Time is the points still needed divided by the research point factor. For example, 200
        // points left at factor 4 gives 50, which is passed to AsTimeString.
        double timeLeft = discoveryLeft / model.ResearchManager.ResearchPointFactor;
        return MIDEVIA.LocaHelper.AsTimeString((float)timeLeft, true, false);
    }

    private void updateFactoryEntry(FactoryModel factory, ResearchEntry entry)
    {
        entry.Name = factory.Template.Name;

        // A factory without a left or right input resource gets null icons and backgrounds for
        // that side.
        entry.LeftIcon = factory.LeftResource != null ? factory.LeftResource.Template.Icon : null;
        entry.RightIcon = factory.RightResource != null ? factory.RightResource.Template.Icon : null;
        entry.ProductIcon = factory.Template.Icon;

        entry.LeftBackground = factory.LeftResource != null ? factory.LeftResource.Template.Background : null;
        entry.RightBackground = factory.RightResource != null ? factory.RightResource.Template.Background : null;
        entry.ProductBackground = factory.Template.Background;

        entry.LeftAmount = "x" + factory.Template.LeftResourceAmount;
        entry.RightAmount = "x" + factory.Template.RightResourceAmount;
        if (factory.IsOre)
        {
            // Ore output is scaled by the OreOutput bonus multiplier and rounded to two decimals.
            // For example, 3 × 1.25 shows as "x3.75" and 1 × 1.3333 shows as "x1.33".
            entry.ProductAmount = "x" + System.Math.Round(factory.Template.ProductAmount * model.BonusManager.GetMultiplier(BonusEffects.OreOutput), 2);
        }
        else
        {
            entry.ProductAmount = "x" + factory.Template.ProductAmount;
        }

        entry.DeployPrice = factory.GetConstructionCosts(1);

        entry.ResearchNeeded = MIDEVIA.LocaHelper.AsExponentialString(entry.Factory.Template.DiscoveryPrice, false, false, 2, 1, true, false);

        entry.ResearchRemaining = CalcResearchRemaining(entry);

        entry.ResearchTimeRemaining = CalcResearchTimeRemaining(entry);

        // Fraction of the discovery price already invested. For example, 30 of 120 gives 0.25.
        entry.ResearchPercent = (float) (entry.Factory.ResearchPointsInvested / entry.Factory.Template.DiscoveryPrice);
        // In event games every row reports a blueprint, whatever the factory says.
        entry.HasBlueprint = factory.HasBlueprint || isEvent;
        entry.Minimized = factory.Minimized;
        entry.IsAutoBuild = factory == currentAutoBuild;
        // The factory comes from model.Factories, so First() always has an element here.
        entry.IsNotFirstProduct = (model.Factories.First() != factory);
    }

    /// <summary>
    /// The factory must already have an entry in AllProducts with a matching name. The entry is
    /// refreshed before it is inserted at pos.
    /// </summary>
    private void addFactoryEntry(int pos, FactoryModel factory)
    {
        ResearchEntry entry = AllProducts.FirstOrDefault(e => e.Name.Equals(factory.Template.Name));
        this.updateFactoryEntry(factory, entry);
        Researchs.Insert(pos, entry);
    }

    public void Update(float elapsed)
    {
        bool needsUpdate = false;
        // The next three checks decide whether prices and per-row affordability need recomputing
        // in this pass.
        int researchPointCount = model.ResearchManager.ResearchPoints;
        double currentMoney = model.Money;

        if (researchPointCount != ResearchPointCount)
        {
            ResearchPointCount = researchPointCount;
            needsUpdate = true;
        }

        // Compared after rounding, so a factor moving from 2.3 to 2.4 still rounds to 2 and does
        // not count as a change.
        int researchPointFactor = (int)Math.Round(model.ResearchManager.ResearchPointFactor);
        if (researchPointFactor != ModifiedResearchPoints)
        {
            ModifiedResearchPoints = researchPointFactor;
            needsUpdate = true;
        }

        // A money change or any earlier change refreshes the buy price. needsUpdate then makes
        // deployable rows recheck affordability below.
        if (currentMoney != money || needsUpdate)
        {
            money = currentMoney;
            needsUpdate = true;
            DoUpdatePriceAndAmounts(BuyContext.CurrentBuyMode);
        }

        if (!isEvent)
        {
            for (int i = 0; i < model.Factories.Count; i++)
            {
                // Refreshed on every pass outside events. A guest sees every blueprint as owned.
                AllProducts[i].HasBlueprint = model.Factories[i].HasBlueprint || MetaManager.IsGuest;
            }
        }

        {
            // A changed research target or auto-build target may change which rows belong in the
            // list.
            if (currentResearch != model.ResearchManager.CurrentResearch || currentAutoBuild != model.AutoBuildManager.NextBuild)
            {
                CheckForNewResearchs();
            }

            for (int i = 0; i < Researchs.Count; i++)
            {
                ResearchEntry entry = Researchs[i];
                if (entry.Factory.Level < 0)
                {
                    // Factories with a negative level lose their row. The i-- keeps the loop from
                    // skipping the element that moves into slot i.
                    Researchs.RemoveAt(i--);
                }
                else
                {
                    bool wasActive = entry.IsActiveResearch;
                    bool wasDeployable = entry.IsDeployable;
                    bool wasVisible = entry.IsVisible;

                    // Active needs the current research name and at least one point. Deployable
                    // means researched. Inactive means neither, with at least one point. With zero
                    // points, an unresearched row is none of the three.
                    bool isActive = entry.Factory.Template.Name.Equals(model.ResearchManager.CurrentResearchName) && ResearchPointCount > 0;
                    bool isDeployable = entry.Factory.IsResearched;
                    bool isInactive = !isDeployable && !isActive && ResearchPointCount > 0;

                    // Each flag is written only when its value differs, and IsVisible tracks the
                    // inactive state.
                    if (isActive != wasActive)
                    {
                        entry.IsActiveResearch = isActive;
                    }
                    if (isDeployable != wasDeployable)
                    {
                        entry.IsDeployable = isDeployable;
                    }
                    if (isInactive != wasVisible)
                    {
                        entry.IsVisible = isInactive;
                    }

                    // The active row's progress is refreshed on every pass. Its state text and
                    // button image change only on the pass it becomes active.
                    if (isActive)
                    {
                        entry.ResearchRemaining = CalcResearchRemaining(entry);
                        entry.ResearchTimeRemaining = CalcResearchTimeRemaining(entry);
                        entry.ResearchPercent = (float)(entry.Factory.ResearchPointsInvested / entry.Factory.Template.DiscoveryPrice);
                        if (!wasActive)
                        {
                            entry.CurrentStateText = "Active";
                            entry.ButtonImage = null;
                        }
                    }

                    if (isDeployable)
                    {
                        // Affordability is rechecked when money or points changed, or when the row
                        // has just become deployable.
                        if (needsUpdate || !wasDeployable)
                        {
                            entry.HasEnoughMoney = money >= entry.Factory.GetConstructionCosts(1);
                        }
                        if (!wasDeployable)
                        {
                            entry.CurrentStateText = "Ready";
                            entry.ButtonImage = "DynamicUI/Plus";
                        }
                    }

                    if (isInactive && !wasVisible)
                    {
                        entry.CurrentStateText = "Inactive";
                        entry.ButtonImage = "DynamicUI/Unlock";
                    }

                    // A row leaving the active or deployable state gets its research figures
                    // refreshed once, because no other branch updates them afterwards.
                    if ((wasActive || wasDeployable) && !isActive && !isDeployable)
                    {
                        entry.ResearchRemaining = CalcResearchRemaining(entry);
                        entry.ResearchTimeRemaining = CalcResearchTimeRemaining(entry);
                        entry.ResearchPercent = (float)(entry.Factory.ResearchPointsInvested / entry.Factory.Template.DiscoveryPrice);
                    }

                    // The slider shows for the active research, and for the next auto-build while
                    // auto-build is enabled.
                    bool isNextAutoBuild = model.AutoBuildManager.Enabled && model.AutoBuildManager.NextBuild == entry.Factory;
                    entry.ShowSlider = isActive || isNextAutoBuild;

                    if (isActive)
                    {
                        entry.SliderValue = entry.ResearchPercent;
                        entry.SliderColor = ACTIVE_COLOR;
                        entry.IsAutoBuild = false;
                    }
                    else
                    {
                        // This branch runs for every non-active row, deployable ones included, so
                        // HasEnoughMoney is recomputed here on every pass.
                        entry.SliderValue = viewContext.AutoBuildContext.PurchaseProgress;
                        entry.SliderColor = viewContext.AutoBuildContext.FactoryTextColor;
                        entry.HasEnoughMoney = money >= entry.Factory.GetConstructionCosts(1);
                        // Marked as auto-build only while it is the current target and either
                        // still unaffordable or already above level 0.
                        entry.IsAutoBuild = entry.Factory == currentAutoBuild && (!entry.HasEnoughMoney || entry.Factory.Level > 0);
                        if (entry.IsAutoBuild)
                        {
                            entry.DeployPrice = entry.Factory.GetConstructionCosts(1);
                            string timeText;
                            if (viewContext.VendorRevenuePerMinute > 0)
                            {
                                // Estimated seconds until the price is affordable. For example,
                                // price 1000, money 400 and revenue 120 per minute give 600 / 120
                                // × 60 = 300 seconds. Anything under 10, including negative values
                                // when already affordable, shows "< 10s".
                                double secondsLeft = (entry.DeployPrice - model.Money) / viewContext.VendorRevenuePerMinute * 60;
                                timeText = secondsLeft < 10 ? "< 10s" : MIDEVIA.LocaHelper.AsTimeString((float)secondsLeft, true, false);
                            }
                            else
                            {
                                // Without positive revenue no finish time can be computed, so the
                                // localized "Infinite" text is shown.
                                timeText = Lean.LeanLocalization.GetTranslationText("Infinite");
                            }
                            entry.AutoBuildTimeRemaining = timeText;
                        }
                    }
                }
            }
        }

        // The badge shows only from the ResearchUnlocked tutorial step on, while at most one research
        // point is owned and the next point can be afforded.
        bool badgeVisible = model.FTUEManager.CurrentStep >= FTUEManager.Step.ResearchUnlocked && ResearchPointCount <= 1 && HasEnoughMoney;
        // Written only when the value differs from the current one.
        if (badgeVisible != ShowBadge)
        {
            ShowBadge = badgeVisible;
        }
    }



    public void DoResearch(string researchName)
    {
        // Rows call this with their factory's template name.
        model.ResearchManager.Research(researchName);
    }

    /// <summary>
    /// Scans for factories that should have a row and inserts any that are missing. If the
    /// auto-build target changed, the old target's row is removed first.
    /// </summary>
    public void CheckForNewResearchs()
    {
        currentResearch = model.ResearchManager.CurrentResearch;
        FactoryModel nextAutoBuild = model.AutoBuildManager.NextBuild;
        if (currentAutoBuild != nextAutoBuild)
        {
            if (currentAutoBuild != null)
            {
                RemoveAsDeploy(currentAutoBuild.Template.Name);
            }
            currentAutoBuild = nextAutoBuild;
        }
        int i = 0;
        // Keeps level-0 factories that are not minimized or are the current research, plus the
        // auto-build target and any factory already listed. The filter is lazy and reads Researchs
        // while rows are being inserted.
        var factories = model.Factories.Where(e => (e.Level == 0 && (e.Minimized == false || e == currentResearch)) || e == currentAutoBuild || Researchs.FirstOrDefault(r => r.Name.Equals(e.Template.Name)) != null);
        foreach (FactoryModel fac in factories)
        {
            // i counts every factory the filter keeps, including those already listed, so a new
            // row goes in at its model.Factories position among the shown rows.
            if (Researchs.FirstOrDefault(e => e.Factory.Template.Name.Equals(fac.Template.Name)) == null)
            {
                this.addFactoryEntry(i, fac);
            }
            i++;
        }
    }

    /// <summary>
    /// A name removes that row, and null scans again to bring restored factories back. Either way,
    /// null is then passed to ResearchManager.Research.
    /// </summary>
    public void OnFactoryMinimized(string name)
    {
        if (name != null)
        {
            RemoveAsDeploy(name);
        }
        else
        {
            this.CheckForNewResearchs();
        }
        this.model.ResearchManager.Research(null);
    }

    public void DoDeploy(string name, double price, int amount = 1)
    {
        // This local model is the factory and shadows the GameModel field, which is reached
        // through this.model.
        FactoryModel model = this.model.GetFactory(name);
        model.Upgrade(amount, price);
        // artificall remove deployable (because HasEnoughMoney)
        RemoveAsDeploy(name);
    }

    /// <summary>
    /// Does nothing when no shown row has that name. When the removed row was the auto-build
    /// target, clearing currentAutoBuild makes the next Update scan again, which can re-add it.
    /// </summary>
    public void RemoveAsDeploy(string name)
    {
        ResearchEntry researchEntry = this.Researchs.FirstOrDefault(e => e.Factory.Template.Name.Equals(name));
        if (researchEntry != null)
        {
            this.Researchs.Remove(researchEntry);
            if (currentAutoBuild == researchEntry.Factory)
            {
                currentAutoBuild = null;
            }
        }
        
    }

    public void OnSelect(string name)
    {
        // Forwards the factory name to the game view's selection.
        viewContext.Select(name);
    }

    private string remainingResearchTimeForTimeWarp(GameModel gameModel)
    {
        // Returns null when there is no game model or no current research. Otherwise it uses the
        // same points-left over factor formula as CalcResearchTimeRemaining.
        FactoryModel researchModel = gameModel?.ResearchManager.CurrentResearch;
        if (researchModel == null)
        {
            return null;
        }
        double discoveryLeft = researchModel.Template.DiscoveryPrice - researchModel.ResearchPointsInvested;
        double timeLeft = discoveryLeft / gameModel.ResearchManager.ResearchPointFactor;
        return MIDEVIA.LocaHelper.AsTimeString((float)timeLeft, true, false);
    }
}
