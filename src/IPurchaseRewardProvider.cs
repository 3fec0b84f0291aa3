/// <summary>
/// A reward bought with premium or real money, found by BuyKredsButton on its context holder.
/// </summary>
public interface IPurchaseRewardProvider : IRewardProvider {
}
