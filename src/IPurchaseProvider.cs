public delegate void PurchaseCallback(bool purchaseSuccess, bool validationSuccess, string transactionId);

/// <summary>
/// Real-money purchases. Prices are in millionths of the currency unit.
/// </summary>
public interface IPurchaseProvider
{
    void Purchase(string orderInfo, PurchaseCallback callback);
    void RestorePurchases();
    string GetAsRealMoneyString(string productId);
    string GetCurrency(string productId);
    long GetPrice(string productId);
    string GetAsRealMoneyDiffString(string productId1, string productId2);
}
