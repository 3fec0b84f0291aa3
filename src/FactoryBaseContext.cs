/*
 * Binds a factory model to a board unit, holding sub-contexts for construction, production and
 * storage plus one entry per consumer factory. The constructor copies template names, icons and
 * backgrounds once and builds the consumer entries. Update keeps visibility in step with a
 * positive level and collapses the stats and storage panels on narrow screens. Research state,
 * level and consumer visibility are refreshed only on complete updates or a level change, while
 * storage and production update on every call that is not skipped. Colour dirtiness is delegated
 * to the production context.
 */
using DG.Tweening;
using Slash.Unity.DataBind.Core.Data;
using MIDEVIA;
using System;
using UnityEngine;

public class FactoryBaseContext : BoardUnitBaseContext
{
    public FactoryModel Model;
    private GameModel gameModel;

    #region Properties

    /// <summary>
    /// One consumer of this factory, shown as a selectable product. OnSelect asks the parent
    /// context to select that consumer by its template name.
    /// </summary>
    public class ProductEntry : Context
    {
        public FactoryModel Model;
        private FactoryBaseContext parentContext;

        public ProductEntry(FactoryModel model, FactoryBaseContext parentContext)
        {
            Model = model;
            this.parentContext = parentContext;
        }

        #region Properties

        private readonly Property<string> nameProperty = new Property<string>();
        public string Name
        {
            get { return this.nameProperty.Value; }
            set { this.nameProperty.Value = value; }
        }

        private readonly Property<string> backgroundProperty = new Property<string>();
        public string Background
        {
            get { return this.backgroundProperty.Value; }
            set { this.backgroundProperty.Value = value; }
        }

        private readonly Property<string> iconProperty = new Property<string>();
        public string Icon
        {
            get { return this.iconProperty.Value; }
            set { this.iconProperty.Value = value; }
        }

        private readonly Property<bool> isVisibleProperty = new Property<bool>();
        public bool IsVisible
        {
            get { return this.isVisibleProperty.Value; }
            set { this.isVisibleProperty.Value = value; }
        }
        #endregion

        public void OnSelect()
        {
            parentContext.Select(Model.Template.Name);
        }
    }

    #region public Products Collection Property

    /// <summary>
    /// Has no initial value; the constructor assigns an empty collection before adding entries.
    /// </summary>
    private readonly Property<Collection<ProductEntry>> productsProperty = new Property<Collection<ProductEntry>>();
    public Collection<ProductEntry> Products
    {
        get { return this.productsProperty.Value; }
        set { this.productsProperty.Value = value; }
    }

    #endregion

    #region public ConstructionContext ConstructionContext Property

    private readonly Property<FactoryConstructionContext> constructionContextProperty = new Property<FactoryConstructionContext>();
    public FactoryConstructionContext ConstructionContext
    {
        get { return this.constructionContextProperty.Value; }
        set { this.constructionContextProperty.Value = value; }
    }

    #endregion

    #region public ProductionContext ProductionContext Property

    private readonly Property<FactoryProductionContext> productionContextProperty = new Property<FactoryProductionContext>();
    public FactoryProductionContext ProductionContext
    {
        get { return this.productionContextProperty.Value; }
        set { this.productionContextProperty.Value = value; }
    }

    #endregion

    #region public StorageContext StorageContext Property

    private readonly Property<FactoryStorageContext> storageContextProperty = new Property<FactoryStorageContext>();
    public FactoryStorageContext StorageContext
    {
        get { return this.storageContextProperty.Value; }
        set { this.storageContextProperty.Value = value; }
    }

    #endregion

    #region public Name Property

    private readonly Property<string> nameProperty = new Property<string>();
    public string Name
    {
        get { return this.nameProperty.Value; }
        set { this.nameProperty.Value = value; }
    }

    #endregion

    #region public ProductBackground Property

    private readonly Property<string> productBackgroundProperty = new Property<string>();
    public string ProductBackground
    {
        get { return this.productBackgroundProperty.Value; }
        set { this.productBackgroundProperty.Value = value; }
    }

    #endregion

    #region public ProductIcon Property

    private readonly Property<string> productIconProperty = new Property<string>();
    public string ProductIcon
    {
        get { return this.productIconProperty.Value; }
        set { this.productIconProperty.Value = value; }
    }

    #endregion

    #region public LeftResource Property

    private readonly Property<string> leftResourceProperty = new Property<string>();
    public string LeftResource
    {
        get { return this.leftResourceProperty.Value; }
        set { this.leftResourceProperty.Value = value; }

    }

    #endregion
    #region public RightResource Property

    private readonly Property<string> rightResourceProperty = new Property<string>();
    public string RightResource
    {
        get { return this.rightResourceProperty.Value; }
        set { this.rightResourceProperty.Value = value; }

    }

    #endregion
    #region public LeftBackground Property

    private readonly Property<string> leftBackgroundProperty = new Property<string>();
    public string LeftBackground
    {
        get { return this.leftBackgroundProperty.Value; }
        set { this.leftBackgroundProperty.Value = value; }
    }

    #endregion

    #region public RightBackground Property

    private readonly Property<string> rightBackgroundProperty = new Property<string>();
    public string RightBackground
    {
        get { return this.rightBackgroundProperty.Value; }
        set { this.rightBackgroundProperty.Value = value; }

    }

    #endregion

    #region public LeftIcon Property

    private readonly Property<string> leftIconProperty = new Property<string>();
    public string LeftIcon
    {
        get { return this.leftIconProperty.Value; }
        set { this.leftIconProperty.Value = value; }
    }

    #endregion

    #region public RightIcon Property

    private readonly Property<string> rightIconProperty = new Property<string>();
    public string RightIcon
    {
        get { return this.rightIconProperty.Value; }
        set { this.rightIconProperty.Value = value; }
    }

    #endregion

    #region public IsResearched Property

    private readonly Property<bool> isResearchedProperty = new Property<bool>();
    public bool IsResearched
    {
        get { return this.isResearchedProperty.Value; }
        set { this.isResearchedProperty.Value = value; }
    }

    #endregion

    #region public ShowVendor Property

    private readonly Property<bool> showVendorProperty = new Property<bool>();
    public bool ShowVendor
    {
        get { return this.showVendorProperty.Value; }
        set { this.showVendorProperty.Value = value; }

    }

    #endregion

    #region public HasConsumers Property

    private readonly Property<bool> hasConsumersProperty = new Property<bool>();
    public bool HasConsumers
    {
        get { return this.hasConsumersProperty.Value; }
        set { this.hasConsumersProperty.Value = value; }

    }

    #endregion

    #region public InfoAvailable Property

    private readonly Property<bool> infoAvailableProperty = new Property<bool>();
    public bool InfoAvailable
    {
        get { return this.infoAvailableProperty.Value; }
        set { this.infoAvailableProperty.Value = value; }

    }

    #endregion

    #region public HideStatsOrStorage Property

    /// <summary>
    /// Set true once by Update when the screen is narrow and never reset here; from then on,
    /// OnToggleStatsStorage shows only one of the two panels at a time.
    /// </summary>
    private readonly Property<bool> hideStatsOrStorageProperty = new Property<bool>(false);
    public bool HideStatsOrStorage
    {
        get { return this.hideStatsOrStorageProperty.Value; }
        set { this.hideStatsOrStorageProperty.Value = value; }
    }

    #endregion

    #region public ShowStats Property

    private readonly Property<bool> showStatsProperty = new Property<bool>(true);

    public bool ShowStats
    {
        get { return this.showStatsProperty.Value; }
        set { this.showStatsProperty.Value = value; }
    }

    #endregion

    #region public ShowStorage Property

    private readonly Property<bool> showStorageProperty = new Property<bool>(true);
    public bool ShowStorage
    {
        get { return this.showStorageProperty.Value; }
        set { this.showStorageProperty.Value = value; }
    }

    #endregion
    #endregion
    

    /// <summary>
    /// All three sub-contexts are created over the same model. Left and right resources may be
    /// null, in which case their background and icon stay null through the null-conditional access.
    /// Templates with a duration above 5 get a diameter of 100.
    /// </summary>
    public FactoryBaseContext(GameModel gameModel, FactoryModel model, GameViewContext parentView): base(parentView)
    {
        Model = model;
        this.gameModel = gameModel;

        Products = new Collection<ProductEntry>();

        ConstructionContext = new FactoryConstructionContext(gameModel, model);
        ProductionContext = new FactoryProductionContext(gameModel, model, parentView);
        StorageContext = new FactoryStorageContext(gameModel, model);

        Name = model.Template.Name;

        LeftResource = model.Template.LeftResourceType;
        RightResource = model.Template.RightResourceType;

        ProductIcon= model.Template.Icon;

        if (model.Template.Duration > 5.0f)
        {
            Diameter = 100;
        }

        LeftBackground = model.LeftResource?.Template.Background;
        RightBackground = model.RightResource?.Template.Background;
        LeftIcon = model.LeftResource?.Template.Icon;
        RightIcon = model.RightResource?.Template.Icon;

        ProductBackground = model.Template.Background;

        foreach (var consumer in Model.Consumers)
        {
            var productModel = new ProductEntry(consumer, this);
            productModel.Name = consumer.Template.Name;
            productModel.Background = consumer.Template.Background;
            productModel.Icon = consumer.Template.Icon;
                
            // A consumer is listed once its level is at least 0. The unit itself only shows at a
            // level above 0, so a level-0 consumer appears here while its own unit stays hidden.
            productModel.IsVisible = consumer.Level >= 0;

            Products.Add(productModel);
        }

        Position = new Vector3(model.XPos, model.YPos);
    }

    /// <summary>
    /// True once the factory's level is above 0.
    /// </summary>
    public bool IsOrBecomesVisible
    {
        get { return Model.Level > 0; }
    }

    public override void Update(float elapsed, bool completeUpdate)
    {
        var isOrBecomesVisible = IsOrBecomesVisible;
        if (IsVisible != isOrBecomesVisible)
        {
            IsVisible = isOrBecomesVisible;
        }

        // Falls back to 1 when the scale factor is not positive, so the division below never uses
        // zero or a negative value.
        var scaleFactor = DpCanvasScaler.CurrentScaleFactor > 0.0f ? DpCanvasScaler.CurrentScaleFactor : 1f;

        // Width in scaled units, minus 335, compared with 592; that is, narrower than 927 units.
        // For example, 1800 pixels at scale 2 gives 900 − 335 = 565, which counts as too narrow.
        var cameraTooNarrow = Camera.main != null && Camera.main.pixelWidth / scaleFactor - 335.0f < 592.0f;


        // Collapses only once: stats are hidden and storage stays shown.
        if (!HideStatsOrStorage && cameraTooNarrow)
        {
            HideStatsOrStorage = true;

            ShowStats = false;
        }

        // A hidden factory whose level has not changed returns here, skipping the storage and
        // production updates until its level changes or a complete update arrives.
        if (isOrBecomesVisible == false && !completeUpdate)
        {
            if (this.Level == Model.Level)
                return;
        }

        // Level-dependent state is refreshed only on a complete update or a level change. Consumer
        // visibility is recomputed, and HasConsumers is true if any consumer is shown.
        if (completeUpdate || this.Level != Model.Level)
        {
            IsResearched = Model.IsResearched;

            Level = Model.Level;

            ShowVendor = true;
            ConstructionContext.Update(elapsed);

            var hasConsumer = false;

            foreach (var product in this.Products)
            {
                product.IsVisible = product.Model.Level >= 0;
                hasConsumer |= product.IsVisible;
            }

            HasConsumers = hasConsumer;
        }

        // Mirrors the model's disabled flag on every non-skipped call.
        InfoAvailable = this.Model.ProductionDisabled;

        StorageContext.Update(elapsed);
        ProductionContext.Update(elapsed);
    }

    /// <summary>
    /// Swaps the two panels: stats take storage's previous state and storage takes the opposite.
    /// For example, stats off and storage on becomes stats on and storage off. Nothing happens
    /// unless the panels were collapsed.
    /// </summary>
    public void OnToggleStatsStorage()
    {
        if (HideStatsOrStorage)
        {
            ShowStats = ShowStorage;
            ShowStorage = !ShowStats;
        }
    }

    public void DeselectProductionUnit()
    {
        GameView.Deselect();
    }

    /// <summary>
    /// Selects the left input resource by its template name.
    /// </summary>
    public void OnLeftSelected()
    {
        Select(Model.LeftResource.Template.Name);
    }

    /// <summary>
    /// Selects the right input resource by its template name.
    /// </summary>
    public void OnRightSelected()
    {
        Select(Model.RightResource.Template.Name);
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

    /// <summary>
    /// Reloads the position from the model and bumps Version so bound views pick up the change.
    /// </summary>
    public void PosDirty()
    {
        Position = new Vector3(Model.XPos, Model.YPos);
        Version++;
    }

    public override string TransportIdentifier
    {
        get { return Model.TransportIdentifier; }
    }

    /// <summary>
    /// Only the last arrival for an id notifies the model; earlier arrivals and the amount are
    /// ignored here.
    /// </summary>
    public override void ViewArrived(string id, double amount, bool isLast)
    {
        if (isLast)
        {
            Model.ViewDone(id);
        }
    }

    /// <summary>
    /// Reads and writes the production context's flag, so colour redraws follow production changes.
    /// </summary>
    public override bool ColorDirty
    {
        get { return ProductionContext.ColorDirty; }
        set { ProductionContext.ColorDirty = value; }
    }
}
