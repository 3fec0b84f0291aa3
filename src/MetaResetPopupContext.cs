/*
 * Backs a meta-reset popup with bindable properties and sends all three reset choices (plain,
 * premium reset, premium no-reset) through one method. That method tracks the event, deselects in
 * the game view, marks a transaction in progress and asks MetaManager to reset, passing the
 * parent's callback. Two nested reward contexts wrap the premium choices, and their
 * ConsumePremiumCurrency overrides call back into this popup. Update is meant to run repeatedly.
 * It recomputes lore values only when MetaManager's version changes, recomputes the premium level
 * only when the score level changes, and refreshes both products on every call.
 */
using System;
using Slash.Unity.DataBind.Core.Data;

public class MetaResetPopupContext : Context
{
    /// <summary>
    /// Premium reset option. The ProductName set in the constructor tells the base reward context
    /// which product this is.
    /// </summary>
    public class PremiumMetaResetReward : GemPurchaseRewardContext
    {
        private MetaResetPopupContext parent;

        public PremiumMetaResetReward(MetaResetPopupContext parent, IAPPopupContext iapContext)
            : base(iapContext)
        {
            this.parent = parent;
            ProductName = "PremiumMetaReset";
        }

        /// <summary>
        /// Validation does nothing here, so the reset starts only when ConsumePremiumCurrency is
        /// called.
        /// </summary>
        public override void OnRewardValidated()
        {
        }

        protected override void ConsumePremiumCurrency()
        {
            parent.ExecutePremiumMetaReset();
        }
    }

    /// <summary>
    /// Same pattern as PremiumMetaResetReward, but for the premium option that does not reset.
    /// </summary>
    public class PremiumMetaNoResetReward : GemPurchaseRewardContext
    {
        private MetaResetPopupContext parent;

        public PremiumMetaNoResetReward(MetaResetPopupContext parent, IAPPopupContext iapContext)
            : base(iapContext)
        {
            this.parent = parent;
            ProductName = "PremiumMetaNoReset";
        }

        public override void OnRewardValidated()
        {
        }

        protected override void ConsumePremiumCurrency()
        {
            parent.ExecutePremiumNoReset();
        }
    }

    /// <summary>
    /// Compared against the core level in Update: a core level of 10 or below shows the
    /// level-too-low hint.
    /// </summary>
    private const int NEEDED_LEVEL = 11;
    /// <summary>
    /// Levels given up by the premium reset, for example level 45 gives 15 after restart. Level 20
    /// gives max(-10, 1), which is 1.
    /// </summary>
    public const int PREMIUM_LEVEL = 30;

    private MetaContext parentContext;
    private readonly Property<double> newPointsToLoreConversionProperty = new Property<double>();
    private readonly Property<bool> showLevelTooLowProperty = new Property<bool>();
    private readonly Property<bool> showNoPositiveEffectProperty = new Property<bool>();
    private readonly Property<int> premiumLevelAfterRestartProperty = new Property<int>();
    private readonly Property<int> currentLevelProperty = new Property<int>();
    private readonly Property<PremiumMetaResetReward> premiumMetaResetProperty = new Property<PremiumMetaResetReward>();
    private readonly Property<PremiumMetaNoResetReward> premiumMetaNoResetProperty = new Property<PremiumMetaNoResetReward>();

    /// <summary>
    /// Starts at -1 so the first Update fills the conversion values, unless MetaManager itself
    /// reports -1.
    /// </summary>
    private int metaVersion = -1;

    /// <summary>
    /// Both rewards are built here from the parent's IAPPopupContext, so parentContext and that
    /// context must already exist.
    /// </summary>
    public MetaResetPopupContext(MetaContext parentContext)
    {
        this.parentContext = parentContext;
        PremiumMetaReset = new PremiumMetaResetReward(this, parentContext.IAPPopupContext);
        PremiumMetaNoReset = new PremiumMetaNoResetReward(this, parentContext.IAPPopupContext);
    }

    public double NewPointsToLoreConversion
    {
        get { return this.newPointsToLoreConversionProperty.Value; }
        set { this.newPointsToLoreConversionProperty.Value = value; }
    }

    public bool ShowLevelTooLow
    {
        get { return this.showLevelTooLowProperty.Value; }
        set { this.showLevelTooLowProperty.Value = value; }
    }

    public bool ShowNoPositiveEffect
    {
        get { return this.showNoPositiveEffectProperty.Value; }
        set { this.showNoPositiveEffectProperty.Value = value; }
    }

    public int PremiumLevelAfterRestart
    {
        get { return this.premiumLevelAfterRestartProperty.Value; }
        set { this.premiumLevelAfterRestartProperty.Value = value; }
    }

    public int CurrentLevel
    {
        get { return this.currentLevelProperty.Value; }
        set { this.currentLevelProperty.Value = value; }
    }

    public PremiumMetaResetReward PremiumMetaReset
    {
        get { return this.premiumMetaResetProperty.Value; }
        set { this.premiumMetaResetProperty.Value = value; }
    }

    public PremiumMetaNoResetReward PremiumMetaNoReset
    {
        get { return this.premiumMetaNoResetProperty.Value; }
        set { this.premiumMetaNoResetProperty.Value = value; }
    }

    /// <summary>
    /// The Execute methods pass at most one true flag, so the else-if tracks at most one premium
    /// event. The lore conversion is truncated to long for tracking. The transaction flag is set
    /// before ResetMeta, and the parent's ResetRequestCallback receives the outcome.
    /// </summary>
    private void onMetaReset(bool premium, bool noReset)
    {
        Tracking.Manager.TrackEvent(Tracking.Events.MetaReset.ToString(), Tracking.EventCategories.GameProgress.ToString(), "LoreConversion", (long)NewPointsToLoreConversion);
        if (premium)
        {
            Tracking.Manager.TrackEvent("PremiumMetaReset", "General", null, -1);
        }
        else if (noReset) 
        {
            Tracking.Manager.TrackEvent("PremiumMetaNoReset", "General", null, -1);
        }
        Ingame.Instance.GameViewContext.Deselect();
        Ingame.Instance.MetaContext.SetTransactionInProgress(true);
        MetaManager.Instance.ResetMeta(parentContext.ResetRequestCallback, premium, noReset);
    }

    public void OnMetaResetClosed()
    {
        parentContext.OnMetaResetClosed();
    }

    public void ExecuteMetaReset()
    {
        onMetaReset(false, false);
    }

    public void ExecutePremiumMetaReset()
    {
        onMetaReset(true, false);
    }

    public void ExecutePremiumNoReset()
    {
        onMetaReset(false, true);
    }

    public void Update(float elapsed)
    {
        // update the conversion rates
        int newMetaVersion = MetaManager.Instance.MetaVersion;
        // Skips the MetaManager queries while the meta version stays the same.
        if (this.metaVersion != newMetaVersion)
        {
            this.metaVersion = newMetaVersion;
            this.NewPointsToLoreConversion = MetaManager.Instance.GetPotentialPointsToLore();
            this.ShowLevelTooLow = MetaManager.Instance.GetCoreLevel() < NEEDED_LEVEL;
            // Hints that no gain is possible when the potential lore is not greater than the lore
            // already held, for example 5 against 5.
            this.ShowNoPositiveEffect = NewPointsToLoreConversion <= MetaManager.Instance.GetPointsToLore();
        }

        // Guards against a missing Ingame or core model. CurrentLevel then keeps its last value.
        if (Ingame.Instance != null && Ingame.Instance.CoreModel != null)
        {
            // update the player level
            int newLevel = Ingame.Instance.CoreModel.Score.Level;
            if (newLevel != this.CurrentLevel)
            {
                this.CurrentLevel = newLevel;
                PremiumLevelAfterRestart = Math.Max(newLevel - PREMIUM_LEVEL, 1);
            }
        }

        // Runs every call, whether or not the version or level changed.
        this.PremiumMetaReset.UpdateProduct();
        this.PremiumMetaNoReset.UpdateProduct();
    }
}
