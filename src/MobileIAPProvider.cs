using System.Collections.Generic;
using UnityEngine;
using Store;

/// <summary>
/// Real-money purchases through the store's billing. A paid purchase reaches the caller only after
/// the server has validated it (MetaManager.ValidateIAP); gems come from the inventory the server
/// returns. Prices and currency are the store's.
/// </summary>
public class MobileIAPProvider : MonoBehaviour, IPurchaseProvider
{
    /// <summary>
    /// orderInfo is a reward identifier such as "GemPackageTier1|Default|Sale5"; the store sells the
    /// SKU of its product. An unpaid purchase calls back (false, false, null).
    /// </summary>
    public void Purchase(string orderInfo, PurchaseCallback callback)
    {
        string sku = PremiumManager.GetProductSKU(orderInfo.Split('|')[0]);
        if (storeProduct(sku) == null)
        {
            callback(false, false, null);
            return;
        }

        Billing.Buy(sku, receipt =>
        {
            if (receipt == null)
                callback(false, false, null);
            else
                validate(orderInfo, receipt, success => callback(true, success, receipt.OrderId));
        });
    }

    /// <summary>
    /// Every order the store still holds for the player is validated again, one after the other, as
    /// MetaManager keeps one IAP callback at a time.
    /// </summary>
    public void RestorePurchases()
    {
        restoreNext(new Queue<Receipt>(Billing.Owned));
    }

    public string GetAsRealMoneyString(string productId)
    {
        var product = storeProduct(PremiumManager.GetProductSKU(productId));
        return product != null ? product.PriceString : null;
    }

    public string GetCurrency(string productId)
    {
        var product = storeProduct(PremiumManager.GetProductSKU(productId));
        return product != null ? product.Currency : null;
    }

    public long GetPrice(string productId)
    {
        var product = storeProduct(PremiumManager.GetProductSKU(productId));
        return product != null ? product.PriceMicros : 0;
    }

    /// <summary>
    /// What the second product costs more than the first, in the store's format.
    /// </summary>
    public string GetAsRealMoneyDiffString(string productId1, string productId2)
    {
        var product1 = storeProduct(PremiumManager.GetProductSKU(productId1));
        var product2 = storeProduct(PremiumManager.GetProductSKU(productId2));
        if (product1 == null || product2 == null)
            return string.Empty;
        return Billing.FormatPrice(product2.PriceMicros - product1.PriceMicros, product2.Currency);
    }

    /// <summary>
    /// The catalogue's SKUs are listed with the store when one is asked for that the store does not
    /// know yet; the catalogue price is in cents.
    /// </summary>
    private Store.Product storeProduct(string sku)
    {
        if (string.IsNullOrEmpty(sku))
            return null;

        if (Billing.GetProduct(sku) == null)
        {
            foreach (var s in PremiumManager.FindAllSKUs())
            {
                Billing.AddProduct(s, PremiumManager.IsConsumable(s), PremiumManager.GetProductPrice(PremiumManager.ProductIdForSKU(s)) * 10000L);
            }
        }
        return Billing.GetProduct(sku);
    }

    /// <summary>
    /// A validated order, and one the server found fraudulent, is finished at the store. Any other
    /// failure leaves it open, so restoring purchases validates it again.
    /// </summary>
    private void validate(string orderInfo, Receipt receipt, System.Action<bool> done)
    {
        MetaManager.Instance.ValidateIAP(orderInfo, receipt.Sku, receipt.OrderId, receipt.Json, success =>
        {
            if (success || PremiumManager.IsLastOrderFraud)
                Billing.Finish(receipt);
            done(success);
        });
    }

    private void restoreNext(Queue<Receipt> receipts)
    {
        if (receipts.Count == 0)
            return;

        var receipt = receipts.Dequeue();
        string productId = PremiumManager.ProductIdForSKU(receipt.Sku);
        if (productId == null)
        {
            restoreNext(receipts);
            return;
        }
        Debug.Log("Restore purchase " + receipt.OrderId + " of " + productId);
        validate(productId + "|" + PremiumManager.GetProductUserBucket(productId), receipt, success => restoreNext(receipts));
    }
}
