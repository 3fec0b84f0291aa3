public delegate void AdShownCallback(bool success);

/// <summary>
/// Rewarded videos per placement and the offer wall.
/// </summary>
public interface IAdProvider
{
    bool IsAdAvailableForPlacement(string placement);
    bool IsOfferWallAvailable { get; }
    void ShowAd(AdShownCallback callback, string placement = null);
    void OpenOfferWall();
    void InvalidateUserId();
}
