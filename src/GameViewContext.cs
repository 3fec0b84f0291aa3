/*
 * Root binding context for the game board around one shared GameModel. The constructor picks a
 * colour set and product bundle, then builds one child context per factory and per expedition plus
 * one of each panel context. Update skips everything while the meta tab is active. Otherwise it
 * updates factories first to total their vendor and time-warp revenue per minute, then
 * expeditions, the transporter and each panel, and finally hands the totals to VisibleMoney. The
 * FTUEContext flags feed back into selection: when only factory selection is shown and nothing is
 * selected, the first factory is picked. Every selection path goes through one Select overload
 * that filters out units that may not be chosen.
 */
using System;
using System.Linq;
using MIDEVIA;
using Slash.Unity.DataBind.Core.Data;
using UnityEngine;
using Slash.Unity.DataBind.Core.Presentation;

public class GameViewContext : Context {
	/// <summary>
	/// Channels are written as 0–255 values divided by 255 to get Unity's 0–1 range. The secondary
	/// colours below reuse the primary RGB with alpha 227/255, about 0.89.
	/// </summary>
	public static Color CORE_PRIMARY_COLOR = new Color(141.0f / 255.0f, 75.0f / 255.0f, 78.0f / 255.0f, 1);
    public static Color EVENT_PRIMARY_COLOR = new Color(62.0f / 255.0f, 39.0f / 255.0f, 35.0f / 255.0f, 1);

    public static Color CORE_SECONDARY_COLOR = new Color(141.0f / 255.0f, 75.0f / 255.0f, 78.0f / 255.0f, 227.0f / 255.0f);
    public static Color EVENT_SECONDARY_COLOR = new Color(62.0f / 255.0f, 39.0f / 255.0f, 35.0f / 255.0f, 227.0f / 255.0f);

    public static Color CORE_BOARD_COLOR = new Color(129.0f / 255.0f, 212.0f / 255.0f, 250.0f / 255.0f, 1);
    public static Color EVENT_BOARD_COLOR = new Color(204.0f / 255.0f, 1.0f, 144.0f / 255.0f, 1);


    /// <summary>
    /// Each Property below backs the public property of the same name, so values should be read and
    /// written through those properties.
    /// </summary>
    private readonly Property<Color> hudPrimaryColorProperty = new Property<Color>();
	private readonly Property<Color> hudSecondaryColorProperty = new Property<Color>();
	private readonly Property<Color> boardColorProperty = new Property<Color>();
	private readonly Property<Collection<ExpeditionUnitContext>> expeditionContextsProperty = new Property<Collection<ExpeditionUnitContext>>();
	private readonly Property<Collection<FactoryBaseContext>> factoryContextsProperty = new Property<Collection<FactoryBaseContext>>();
    private readonly Property<BoardUnitBaseContext> selectedFactoryContextProperty = new Property<BoardUnitBaseContext>();
	private readonly Property<ResourceTransporterContext> transporterContextProperty = new Property<ResourceTransporterContext>();
	private readonly Property<MoneyContext> visibleMoneyProperty = new Property<MoneyContext>();
	private readonly Property<AutoBuildContext> autoBuildContextProperty = new Property<AutoBuildContext>();
	private readonly Property<VendorContext> vendorContextProperty = new Property<VendorContext>();
	private readonly Property<ResearchContext> researchContextProperty = new Property<ResearchContext>();
	private readonly Property<BonusSelectionContext> bonusSelectionContextProperty = new Property<BonusSelectionContext>();
	private readonly Property<AchievementsContext> achievementsContextProperty = new Property<AchievementsContext>();
	private readonly Property<MultiplierContext> multiplierContextProperty = new Property<MultiplierContext>();
	private readonly Property<OfflinePopupContext> offlinePopupContextProperty = new Property<OfflinePopupContext>();
	private readonly Property<MoveAlongContext> moveAlongContextProperty = new Property<MoveAlongContext>();
	private readonly Property<PopupContext> popupContextProperty = new Property<PopupContext>();
    private readonly Property<FTUEContext> ftueContextProperty = new Property<FTUEContext>();
    private readonly Property<string> bundleNameProperty = new Property<string>();
    private readonly Property<double> vendorRevenuePerMinuteProperty = new Property<double>(0);
    private readonly Property<int> buildModeProperty = new Property<int>(-1);
    private readonly Property<string> sidePanelTabProperty = new Property<string>();

    public GameViewContext(GameModel gameModel) {
        this.Version = MIDEVIA.Constants.Instance.GetString(MIDEVIA.Constants.Type.Version);
        this.Model = gameModel;

        // Only the core game running under IsSOLVETRA gets the core palette and bundle; every other
        // case uses the event set.
        bool isCore = Model.GameType.Equals("CoreGame") && Updater.IsSOLVETRA;

        this.HudPrimaryColor = isCore ? CORE_PRIMARY_COLOR : EVENT_PRIMARY_COLOR;
        this.HudSecondaryColor = isCore ? CORE_SECONDARY_COLOR : EVENT_SECONDARY_COLOR;
        this.BoardColor = isCore ? CORE_BOARD_COLOR : EVENT_BOARD_COLOR;
        this.BundleName = isCore ? "BaseProducts" : "EventProducts";

        // Child contexts are created in the order of Model.Factories, so index 0 in Select(int) is
        // the model's first factory.
        this.FactoryContexts = new Collection<FactoryBaseContext>();
		foreach (FactoryModel factoryModel in Model.Factories) {
			this.FactoryContexts.Add(new FactoryBaseContext(gameModel, factoryModel, this));
		}
		this.ExpeditionContexts = new Collection<ExpeditionUnitContext>();
		foreach (ExpeditionModel expeditionModel in Model.Expeditions) {
			this.ExpeditionContexts.Add(new ExpeditionUnitContext(gameModel, expeditionModel, this));
		}
		// Several children receive this context while it is still being built. Properties assigned
		// before them, such as FactoryContexts, are already set, while those assigned later are
		// still null.
		this.TransporterContext = new ResourceTransporterContext(Model.Transporter, this);

		this.VisibleMoney = new MoneyContext(Model);

		this.AutoBuildContext = new AutoBuildContext(Model, this);

		this.VendorContext = new VendorContext(Model);

        this.BonusSelectionContext = new BonusSelectionContext(Model);

        this.ResearchContext = new ResearchContext(Model, this);

		this.AchievementsContext = new AchievementsContext(Model);

		this.MultiplierContext = new MultiplierContext(Model.BonusManager, this);

		this.OfflinePopupContext = new OfflinePopupContext(Model);
		
		// Requires Ingame.Instance.MetaContext to exist before this constructor runs.
		this.MoveAlongContext = new MoveAlongContext(Model, Ingame.Instance.MetaContext.IAPPopupContext);

		this.PopupContext = new PopupContext(Model);

		// Created last, so FTUEContext is null until the constructor returns. Its own constructor
		// may already unlock everything if the saved step is past part one.
		this.FTUEContext = new FTUEContext(Model.FTUEManager);
	}

    public GameModel Model { get; private set; }

    public string Version { get; private set; }

    public Color HudPrimaryColor
    {
        get { return this.hudPrimaryColorProperty.Value; }
        set { this.hudPrimaryColorProperty.Value = value; }
    }

    public Color HudSecondaryColor
    {
        get { return this.hudSecondaryColorProperty.Value; }
        set { this.hudSecondaryColorProperty.Value = value; }
    }

    public Color BoardColor
    {
        get { return this.boardColorProperty.Value; }
        set { this.boardColorProperty.Value = value; }
    }

    public Collection<ExpeditionUnitContext> ExpeditionContexts
    {
        get { return this.expeditionContextsProperty.Value; }
        set { this.expeditionContextsProperty.Value = value; }
    }

	public Collection<FactoryBaseContext> FactoryContexts
	{
		get { return this.factoryContextsProperty.Value; }
		set { this.factoryContextsProperty.Value = value; }
	}

    public BoardUnitBaseContext SelectedFactoryContext {
        get { return this.selectedFactoryContextProperty.Value; }
        set { this.selectedFactoryContextProperty.Value = value; }
    }

    public ResourceTransporterContext TransporterContext {
        get { return this.transporterContextProperty.Value; }
        set { this.transporterContextProperty.Value = value; }
    }

    public MoneyContext VisibleMoney
    {
        get { return this.visibleMoneyProperty.Value; }
        set { this.visibleMoneyProperty.Value = value; }
    }

    public AutoBuildContext AutoBuildContext
    {
        get { return this.autoBuildContextProperty.Value; }
        set { autoBuildContextProperty.Value = value; }
    }

    public VendorContext VendorContext
    {
        get { return this.vendorContextProperty.Value; }
        set { this.vendorContextProperty.Value = value; }
    }

    public ResearchContext ResearchContext
    {
        get { return this.researchContextProperty.Value; }
        set { this.researchContextProperty.Value = value; }
    }

    public BonusSelectionContext BonusSelectionContext
    {
        get { return this.bonusSelectionContextProperty.Value; }
        set { this.bonusSelectionContextProperty.Value = value; }
    }

    public AchievementsContext AchievementsContext
    {
        get { return this.achievementsContextProperty.Value; }
        set { this.achievementsContextProperty.Value = value; }
    }

    public MultiplierContext MultiplierContext
    {
        get { return this.multiplierContextProperty.Value; }
        set { this.multiplierContextProperty.Value = value; }
    }

    public OfflinePopupContext OfflinePopupContext
    {
        get { return this.offlinePopupContextProperty.Value; }
        set { this.offlinePopupContextProperty.Value = value; }
    }

    public MoveAlongContext MoveAlongContext
    {
        get { return this.moveAlongContextProperty.Value; }
        set { this.moveAlongContextProperty.Value = value; }
    }

    public PopupContext PopupContext
    {
        get { return this.popupContextProperty.Value; }
        set { this.popupContextProperty.Value = value; }
    }

    public FTUEContext FTUEContext
    {
        get { return this.ftueContextProperty.Value; }
        set { this.ftueContextProperty.Value = value; }
    }

    public string BundleName {
        get { return this.bundleNameProperty.Value; }
        set { this.bundleNameProperty.Value = value; }
    }

    public double VendorRevenuePerMinute
    {
        get { return this.vendorRevenuePerMinuteProperty.Value; }
        set { this.vendorRevenuePerMinuteProperty.Value = value; }
    }

    public int BuildMode
    {
        get { return this.buildModeProperty.Value; }
        // Setting BuildMode also calls updateBuildMode, which only logs the new value.
        set { this.buildModeProperty.Value = value; updateBuildMode(); }
    }

    public string SidePanelTab
    {
        get { return this.sidePanelTabProperty.Value; }
        // Changing the side panel tab also deselects any selected multiplier through
        // updateSidePanel.
        set { this.sidePanelTabProperty.Value = value; updateSidePanel(); }
    }

    ~GameViewContext() {
        this.FactoryContexts.Clear();
    }

    /// <summary>
    /// Replaces the achievements child with a fresh one built from the current model; the next
    /// Update drives the new instance.
    /// </summary>
    public void RecreateAchievementsContext() {
        this.AchievementsContext = new AchievementsContext(Model);
    }

    public void Update(float elapsed) {
        // While the meta tab is active nothing here advances, including FTUE, the revenue totals
        // and auto-selection.
        if (Ingame.Instance.ActiveGameTab.Equals("MetaGame")) {
            return;
        }

        // sum is vendor revenue per minute and tw_sum is time-warp revenue per minute, over all
        // factories. Per-cycle revenue is scaled by 60 / Duration, so 10 per cycle with Duration 5
        // gives 10 * 60 / 5 = 120.
        double sum = 0;
        double tw_sum = 0;
        foreach (FactoryBaseContext context in this.FactoryContexts) {
            // Each factory is told whether it is the currently selected context.
            context.Update(elapsed, this.SelectedFactoryContext == context);
            sum += (context.StorageContext.VendorRevenuePerCycle * 60f / context.Model.Duration);
            tw_sum += (context.StorageContext.TimeWarpRevenuePerCycle*60 / context.Model.Duration);
        }

        // Writes only when the total differs, so the bound value is not reassigned on every tick.
        if(sum != this.VendorRevenuePerMinute) {
            this.VendorRevenuePerMinute = sum;
        }
        
        foreach (ExpeditionUnitContext context in this.ExpeditionContexts) {
            context.Update(elapsed, this.SelectedFactoryContext == context);
        }
        this.TransporterContext.Update(elapsed);

        this.AutoBuildContext.Update(elapsed);
        this.VendorContext.Update(elapsed);
        this.ResearchContext.Update(elapsed);
        this.BonusSelectionContext.Update(elapsed);
        this.MultiplierContext.Update(elapsed);
        this.OfflinePopupContext.Update(elapsed);
        this.MoveAlongContext.Update(elapsed);
        this.AchievementsContext.Update(elapsed);
        this.PopupContext.Update(elapsed);
        // FTUE runs after the panels and before the auto-select check below, so that check sees
        // this tick's HideEverythingButFactorySelection.
        this.FTUEContext.Update(elapsed);

        // Money runs last so that it receives the revenue totals collected above.
        this.VisibleMoney.Update(elapsed, sum, tw_sum);

        // While FTUE shows only factory selection, an empty selection is replaced by the first
        // factory on each tick. Select(0) throws from ElementAt when there are no factories.
        // Select may also refuse a factory that is neither visible nor researched, in which case
        // the check repeats on the next tick.
        if (this.SelectedFactoryContext == null && FTUEContext.HideEverythingButFactorySelection) {
            Select(0);
        }
    }

    /// <summary>
    /// Accepts null (deselect), any visible unit, or a factory that is becoming visible or already
    /// researched. Anything else is ignored and the previous selection stays. A new selection is
    /// updated once with zero elapsed time and the selected flag so its state is current
    /// immediately.
    /// </summary>
    public void Select(BoardUnitBaseContext boardUnitContext) {
        FactoryBaseContext factory = boardUnitContext as FactoryBaseContext;
        if (boardUnitContext == null || boardUnitContext.IsVisible || (factory != null && (factory.IsOrBecomesVisible || factory.Model.IsResearched))) {
            this.SelectedFactoryContext = boardUnitContext;
            if (this.SelectedFactoryContext != null) {
                this.SelectedFactoryContext.Update(0, true);
            }
        }
    }

    public void Select(string factoryName) {
        // An unknown name makes FirstOrDefault return null, which deselects.
        this.Select(this.FactoryContexts.FirstOrDefault(e => e.Model.Template.Name.Equals(factoryName)));
    }

    public void Select(int index) {
        // Index order follows Model.Factories; an out-of-range index throws from ElementAt.
        this.Select(this.FactoryContexts.ElementAt(index));
    }

    public void Deselect() {
        // The cast picks the BoardUnitBaseContext overload, because a bare null would be ambiguous
        // with Select(string).
        this.Select((FactoryBaseContext)null);
    }

    /// <summary>
    /// Clears the selection first, then resets the transport item instances and empties the
    /// transporter context.
    /// </summary>
    public void Disable() {
        Deselect();
        Updater.Instance.TransportItemsSetter.ResetInstances();
        TransporterContext.Clear();
    }

    private void updateBuildMode() {
        Debug.Log("New build mode " + this.BuildMode);
    }

    private void updateSidePanel() {
        Debug.Log("New build mode " + this.BuildMode);
        this.MultiplierContext.DeselectMultiplier();
    }
}
