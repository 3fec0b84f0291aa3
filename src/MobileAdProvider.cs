using UnityEngine;
using Ads;

/// <summary>
/// Rewarded videos and the offer wall through the ad network. The network is told the player's id
/// before the next ad; InvalidateUserId makes it tell again after a change of user. Before every ad
/// it is told whether the player allowed tailored ads.
/// </summary>
public class MobileAdProvider : MonoBehaviour, IAdProvider
{
    private const string DEFAULT_PLACEMENT = "DefaultRewardedVideo";

    private bool userIdSent;

    public bool IsOfferWallAvailable { get { return AdNetwork.IsOfferWallReady; } }

    public bool IsAdAvailableForPlacement(string placement)
    {
        return AdNetwork.IsAdReady(placement);
    }

    public void ShowAd(AdShownCallback callback, string placement = null)
    {
        sendUserId();
        AdNetwork.TailoredAds = PersonalizedAdsConsent.PlayerProvidedConsent();
        AdNetwork.ShowAd(placement ?? DEFAULT_PLACEMENT, watched => callback(watched));
    }

    public void OpenOfferWall()
    {
        sendUserId();
        AdNetwork.TailoredAds = PersonalizedAdsConsent.PlayerProvidedConsent();
        // Gems earned on the wall are booked by the server, so the inventory is refreshed once it
        // closes.
        AdNetwork.OpenOfferWall(() => PremiumManager.Instance.RefreshInventory());
    }

    public void InvalidateUserId()
    {
        userIdSent = false;
    }

    private void sendUserId()
    {
        if (!userIdSent)
        {
            AdNetwork.UserId = GetComponent<PlatformManager>().UserId;
            userIdSent = true;
        }
    }
}
