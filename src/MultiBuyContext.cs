using Slash.Unity.DataBind.Core.Data;

/// <summary>
/// Parent context for permanent upgrade inputs.
/// </summary>
public abstract class MultiBuyContext : Context
{
    /// <summary>
    /// Starts in Single mode, so prices are for one level until a mode is set.
    /// </summary>
    private readonly Property<MultiBuyHelper.BuyMode> currentBuyModeProperty = new Property<MultiBuyHelper.BuyMode>(MultiBuyHelper.BuyMode.Single);

    protected MultiBuyContext()
    {
    }

    /// <summary>
    /// Gets or sets the current buy mode.
    /// </summary>
    public MultiBuyHelper.BuyMode CurrentBuyMode
    {
        get { return this.currentBuyModeProperty.Value; }
        set
        {
            // The refresh runs only on a real change, so setting the same mode every frame costs
            // nothing.
            if (this.currentBuyModeProperty.Value != value)
            {
                this.currentBuyModeProperty.Value = value;
                this.onBuyModeChanged();
            }
        }
    }

    /// <summary>
    /// Must refresh all multi-buy dependent data.
    /// </summary>
    protected abstract void onBuyModeChanged();

    /// <summary>
    /// What happens when the player clicks on an upgrade button within this context.
    /// </summary>
    public abstract void OnClick();
}
