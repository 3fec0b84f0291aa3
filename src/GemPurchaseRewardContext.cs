/*
 * Spends premium currency on a product and grants it. DoPurchase checks the balance against the
 * effective price and opens the shop through the IAP popup when it is too low. Otherwise it
 * consumes currency in one of two ways. Blocking mode passes OnBonusBought as the callback and
 * marks a transaction in progress meanwhile; non-blocking mode grants the reward at once. On
 * success OnRewardValidated runs and the purchase is tracked; on an error the out-of-sync handling
 * runs.
 */
using static Tracking;

public abstract class GemPurchaseRewardContext : BasePurchaseRewardContext
{
    public bool NonBlockingPurchases;
    protected IAPPopupContext iapContext;

    public GemPurchaseRewardContext(IAPPopupContext iapContext)
    {
        this.iapContext = iapContext;
    }

    public void TrackPurchase()
    {
        Manager.GemsTransaction(this.RewardIdentifier, this.PriceSaleActive ? this.SalePrice : this.Price);
    }

    protected void OnBonusBought(string error)
    {
        Ingame.Instance.MetaContext.SetTransactionInProgress(false);
        if (error == null)
        {
            this.OnRewardValidated();

            // track it in gamemetrics
            this.TrackPurchase();
        }
        else
        {
            Ingame.Instance.MetaContext.OutOfSyncCallback(false);
            Manager.TrackException("PremiumOutOfSync", false);
        }
    }

    protected virtual void ConsumePremiumCurrency()
    {
        if (this.NonBlockingPurchases)
        {
            // Non-blocking mode does not wait for a result: it passes quantity 1 and the effective
            // price, then reports success immediately.
            PremiumManager.Instance.ConsumePremiumCurrencyNonBlocking(this.RewardIdentifier, 1, this.PriceSaleActive ? this.SalePrice : this.Price);
            this.OnBonusBought(null);
        }
        else
        {
            PremiumManager.Instance.ConsumePremiumCurrency(this.RewardIdentifier, this.OnBonusBought);
        }
    }

    public bool ShowShopWhenNotEnoughPremium()
    {
        // The balance counts as too low only if it is below Price and also, during a sale, below
        // SalePrice. Example: Price 100, SalePrice 80 and a balance of 90 with the sale active is
        // enough.
        if (PremiumManager.CurrentPremiumCurrency < this.Price && (!this.PriceSaleActive || PremiumManager.CurrentPremiumCurrency < this.SalePrice))
        {
            var reward = this.PriceSaleActive ? this.SalePrice : this.Price;
            // Persistent shop entries report their BaseName instead of ProductName.
            if (this is ItemShopContext.PersistentEntry)
            {
                this.iapContext.NotEnoughPremium((this as ItemShopContext.PersistentEntry).BaseName, reward);
            }
            else
            {
                this.iapContext.NotEnoughPremium(this.ProductName, reward);
            }
            return false;
        }

        return true;
    }

    public bool DoPurchase()
    {
        // for debugging purposes
        UnityEngine.Debug.Log("Purchase " + this.ProductName + " clicked!");

        var enoughMoney = this.ShowShopWhenNotEnoughPremium();
        if (enoughMoney)
        {
            // Only the blocking path marks a transaction in progress, but OnBonusBought clears the
            // flag in both modes.
            if (!this.NonBlockingPurchases)
            {
                Ingame.Instance.MetaContext.SetTransactionInProgress(true);
            }
            ConsumePremiumCurrency();
        }
        return enoughMoney;
    }

    // standard implementation for purchase button
    public void OnPurchaseClicked()
    {
        if(Ingame.Instance.MetaContext.HasNoInternetConnection())
            return;

        this.DoPurchase();
    }
}
