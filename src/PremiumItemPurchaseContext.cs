/// <summary>
/// Premium item purchase whose OnRewardValidated calls the delegate set through
/// SetOnRewardValidatedDelegate. With no delegate set, validation does nothing, and each new set
/// replaces the earlier delegate.
/// </summary>
public class PremiumItemPurchaseContext : GemPurchaseRewardContext
{
    public delegate void OnRewardValidatedDelegate ();

    private OnRewardValidatedDelegate onRewardValidatedDelegate;

    public PremiumItemPurchaseContext(IAPPopupContext iapContext) : base(iapContext)
    {
    }

    public void SetOnRewardValidatedDelegate(OnRewardValidatedDelegate onRewardValidatedDelegate)
    {
        this.onRewardValidatedDelegate = onRewardValidatedDelegate;
    }
    public override void OnRewardValidated()
    {
        if (onRewardValidatedDelegate != null)
        {
            onRewardValidatedDelegate();
        }       
    }
}
