using System.Linq;

public class AutoBuildContext : Slash.Unity.DataBind.Core.Data.Context {

  #region Static

  #region Attributes

  /// <summary>
  /// Color for the factory text if the player don't have enough money for it.
  /// </summary>
  private static UnityEngine.Color NO_MONEY_COLOR = new UnityEngine.Color(1f,
      0f, 0f, 0.5f);

  /// <summary>
  /// Color for the factory text if the player have enough money for it.
  /// </summary>
  private static UnityEngine.Color ENOUGH_MONEY_COLOR = new UnityEngine.Color(
      0f, 1f, 0f, 0.5f);

  #endregion

  #endregion

  #region Instance

  #region Attributes

  /// <summary>
  /// Reference to the game model.
  /// </summary>
  private GameModel gameModel;

  /// <summary>
  /// The GameViewContext which this AutoBuildContext is a child of.
  /// </summary>
  private GameViewContext parentContext;

  /// <summary>
  /// The AutoBuildManager Model.
  /// </summary>
  private AutoBuildManager Model;

  /// <summary>
  /// Value which indicates if the auto-built is enabled.
  /// </summary>
  private readonly Slash.Unity.DataBind.Core.Data.Property<bool> enabledProperty
      = new Slash.Unity.DataBind.Core.Data.Property<bool> (true);
  public bool Enabled {
    get { return enabledProperty.Value; }
    set {
      enabledProperty.Value = value;
      this.Model.Enabled = value;
    }
  }

  /// <summary>
  /// Color for the factory texts.
  /// </summary>
  private readonly Slash.Unity.DataBind.Core.Data.Property<UnityEngine.Color>
    FactoryTextColorProperty
      = new Slash.Unity.DataBind.Core.Data.Property<UnityEngine.Color> ();
  public UnityEngine.Color FactoryTextColor {
    get { return FactoryTextColorProperty.Value; }
    set { FactoryTextColorProperty.Value = value; }
  }

  /// <summary>
  /// Progress time to do the next purchase.
  /// </summary>
  private readonly Slash.Unity.DataBind.Core.Data.Property<float>
      purchaseProgressProperty =
          new Slash.Unity.DataBind.Core.Data.Property<float> ();
  public float PurchaseProgress {
    get { return purchaseProgressProperty.Value; }
    set { purchaseProgressProperty.Value = value; }
  }

  /// <summary>
  /// Name of the next factory or structure to be built.
  /// </summary>
  private readonly Slash.Unity.DataBind.Core.Data.Property<string>
      nextBuildProperty = new Slash.Unity.DataBind.Core.Data.Property<string> ();
  public string NextBuild {
    get { return nextBuildProperty.Value; }
    set { nextBuildProperty.Value = value; }
  }

  #endregion

  #region Methods

  #region Accessors

  /// <summary>
  /// The bound enabled value starts from the model, not from the property's default of true.
  /// </summary>
  public AutoBuildContext ( GameModel model, GameViewContext parentContext ) {
    gameModel = model;
    this.parentContext = parentContext;
    this.Model = gameModel.AutoBuildManager;

    this.enabledProperty.Value = this.Model.Enabled;
  }

  #endregion

  #region Util

  public void Update ( float elapsed ) {
    // Pausing only applies while auto-build is on. A popup that opens while it is off leaves Pause
    // unchanged, and a Pause still set when it is switched off is only cleared once it is on
    // again.
    if ( this.Model.Enabled && parentContext.PopupContext.MoveAlongPopup &&!this.Model.Pause)
    {
      this.Model.Pause = true;
    }
    else if ( this.Model.Enabled && !parentContext.PopupContext.MoveAlongPopup && this.Model.Pause )
    {
      this.Model.Pause = false;
    }

    // The model is the source of truth, so a change made there shows up here. The setter is only
    // called on a real difference because it also writes the value back to the model.
    bool enabled = this.Model.Enabled;
    if(this.Enabled != enabled) {
      this.Enabled = enabled;
    }

    this.FactoryTextColor = this.Model.NotEnoughMoney?
        NO_MONEY_COLOR : ENOUGH_MONEY_COLOR;
    this.NextBuild = this.Model.NextBuild != null ?
        this.Model.NextBuild.Template.Name : null;
    // Progress falls linearly as the wait shrinks, assuming a 5-second interval. Example:
    // TimeToNextPurchase 2 gives 1 - 2/5 = 0.6. Nothing clamps the result to the 0..1 range.
    if ( this.NextBuild != null ) {
      this.PurchaseProgress =
          1 - (this.Model.TimeToNextPurchase / AutoBuildManager.PURCHASE_INTERVAL);
    } else {
      this.PurchaseProgress = 0;
    }

    // Update AutoBuild Text displaying the auto bought.
    foreach ( System.Collections.Generic.KeyValuePair<FactoryModel, int>
        execution in this.Model.LastExecutedBuilds ) {
      string buildName = execution.Key.Template.Name;

      // Remove BUILD as deploy.
      if( !buildName.Equals ( this.NextBuild ) ) {
        this.parentContext.ResearchContext.RemoveAsDeploy ( buildName );
      }

      FactoryBaseContext factoryContext =
          this.parentContext.FactoryContexts.FirstOrDefault (
              f => f.TransportIdentifier.Equals ( buildName ) );


      FactoryConstructionContext constructionContext =
          factoryContext?.ConstructionContext;

      // FactoryContexts needs an entry whose TransportIdentifier equals the template name, because
      // constructionContext is used here without a null check.
      constructionContext.SetAutoBuiltText (
          string.Format (
          Lean.LeanLocalization.GetTranslationText ( "AutoBuildFormat" ),
          execution.Value,
          Lean.LeanLocalization.GetTranslationText( buildName ) ?? buildName
          )
      );
    }

    // The counts are cleared after every update, so each label shows only what was built since the
    // last one. A build counted while a popup paused the display is never shown.
    this.Model.LastExecutedBuilds.Clear();
  }

  /// <summary>
  /// Flipping this value also sets the model's Enabled through the setter.
  /// </summary>
  public void OnEnabledChanged () => Enabled = !Enabled;

  #endregion

  #endregion

  #endregion
}
