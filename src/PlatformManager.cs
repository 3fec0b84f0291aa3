/*
 * Gives one front for authentication, ads and purchases. Start reuses or adds the mobile provider
 * components on the same GameObject, and most other members forward calls to them, adding tracking
 * for ads. The auth getters return defaults when there is no auth provider, while the ad and
 * purchase methods do no such check and need Start to have run. Ads and purchases each keep one
 * pending callback: ShowAd or Purchase sets it and the completion handler clears it, so
 * overlapping requests replace the earlier callback.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using MIDEVIA;

public class PlatformManager : MonoBehaviour
{
    IAuthProvider authProvider;
    IAdProvider adProvider;
    IPurchaseProvider purchaseProvider;
    string adRewardName;
    AdShownCallback currentAdCallback;
    PurchaseCallback currentPurchseCallback;

    public string UserId { get { return authProvider != null ? authProvider.UserId : null; } }
    public string Username { get { return authProvider != null ? authProvider.Username : null; } }
    public string GameAuthToken { get { return authProvider != null ? authProvider.GameAuthToken : null; } }
    public bool LoggedIn { get { return authProvider != null ? authProvider.LoggedIn : false; } }
    /// <summary>
    /// With no auth provider, the player counts as a guest rather than as logged in.
    /// </summary>
    public bool IsGuest { get { return authProvider != null ? authProvider.IsGuest : true; } }
    public bool IsSignedInSocial { get { return authProvider != null ? authProvider.IsSignedInSocial : false; } }
    public bool IsSignedInWithAuthMethod(string method) { return authProvider != null ? authProvider.IsSignedInWithAuthMethod(method) : false; }
    public System.Collections.Generic.List<string> ExistingAuthMethods { get { return authProvider != null ? authProvider.ExistingAuthMethods : null; } }
    public bool HasWorkingAuthMethod { get { return authProvider != null ? authProvider.HasWorkingAuthMethod : false; } }

    public string SocialId { get { return authProvider != null ? authProvider.SocialId : null; } }
    public string DeviceId { get { return authProvider != null ? authProvider.DeviceId : null; } }
    public string InviteLink { get { return authProvider != null ? authProvider.DynamicLink : null; } }
    /// <summary>
    /// Without a username, the name is "Player " plus at most the first 8 characters of UserId; for
    /// example, "abc" gives "Player abc".
    /// </summary>
    public string UsernameForFriends { get { return Username ?? "Player " + UserId.Substring(0, Math.Min(8, UserId.Length)); } }

    public void Start()
    {
        // Auth provider
        authProvider = GetComponent<MobileAuthProvider>() ?? gameObject.AddComponent<MobileAuthProvider>();
        // An existing component on the object is reused, and one is added only when none is found.
        adProvider = GetComponent<MobileAdProvider>() ?? gameObject.AddComponent<MobileAdProvider>();
        purchaseProvider = GetComponent<MobileIAPProvider>() ?? gameObject.AddComponent<MobileIAPProvider>();
    }

    #region Interstitials / rewarded videos
    private void onAfterAd(bool success)
    {
        // The caller's callback runs first; the reward name and the result are then attached to
        // the AdFinished event as custom data before that event is tracked.
        currentAdCallback(success);
        Tracking.Manager.SetCustomData(Tracking.Events.AdFinished.ToString(), Tracking.CustomDimensions.Reward.ToString(), adRewardName);
        Tracking.Manager.SetCustomData(Tracking.Events.AdFinished.ToString(), Tracking.CustomDimensions.Success.ToString(), success);
        Tracking.Manager.TrackEvent(Tracking.Events.AdFinished.ToString(), Tracking.EventCategories.Monetization.ToString());
        Tracking.Manager.VideoTransaction(adRewardName);
        // Both fields are cleared so that the next ShowAd starts clean.
        currentAdCallback = null;
        adRewardName = null;
    }

    public bool ConsumesPremiumAd(string placement)
    {
        // && binds tighter than ||, so a premium ad is used on builds that are neither mobile nor
        // editor, for a null placement, or for any of the listed placements.
        return !Application.isMobilePlatform && !Application.isEditor ||
            placement is null ||
            placement.Equals("Game_Screen") ||
            placement.Equals("Item_Store") ||
            placement.Equals("Item_Shop_TimeWarp") ||
            placement.Equals("Production_Panel") ||
            placement.Equals("Market_Panel") ||
            placement.Equals("Research_Panel") ||
            placement.Equals("Offline_Panel");
    }

    public bool IsAdAvailableForPlacement(string placement)
    {
        var isAvailable = adProvider.IsAdAvailableForPlacement(placement);

        // For premium placements, the remote segment can further limit availability.
        // "PredictionBasedAds" turns into "Default" when WillSpend is true and "NoLimit"
        // otherwise, and only "Default" also needs PremiumManager.AdsAvailable above 0. For
        // example, PredictionBasedAds with WillSpend false keeps the provider's answer.
        if (ConsumesPremiumAd(placement))
        {
            var segment = Constants.Instance.GetRemoteString("IronSourceSegment", false, true);
            if (segment.Equals("PredictionBasedAds"))
                segment = Constants.Instance.GetRemoteBool("WillSpend", true, false) ? "Default" : "NoLimit";

            if (segment.Equals("Default"))
                isAvailable &= PremiumManager.AdsAvailable > 0;
        }

        return isAvailable;
    }

    public bool IsOfferWallAvailable()
    {
        return adProvider.IsOfferWallAvailable;
    }

    public void ShowAd(string rewardName, string placement, AdShownCallback callback)
    {
        currentAdCallback = callback;
        adRewardName = rewardName;
        Tracking.Manager.TrackEvent(Tracking.Events.AdStarted.ToString(), Tracking.EventCategories.Monetization.ToString());
        // A null placement uses the provider overload that takes no placement.
        if (placement is null)
            adProvider.ShowAd(onAfterAd);
        else
            adProvider.ShowAd(onAfterAd, placement);
    }

    public void OpenOfferWall()
    {
        Tracking.Manager.TrackEvent(Tracking.Events.OfferWallOpened.ToString(), Tracking.EventCategories.Monetization.ToString());
        adProvider.OpenOfferWall();
    }
    #endregion

    #region IAP
    private void onAfterPurchase(bool purchaseSuccess, bool validationSucess, string transactionId)
    {
        // Unlike the ad path, a missing callback is allowed here.
        if (currentPurchseCallback != null)
        {
            currentPurchseCallback(purchaseSuccess, validationSucess, transactionId);
        }
        currentPurchseCallback = null;
    }

    public void Purchase(string orderInfo, PurchaseCallback callback)
    {
        currentPurchseCallback = callback;
        purchaseProvider.Purchase(orderInfo, onAfterPurchase);
    }

    public void RestorePurchases()
    {
        purchaseProvider.RestorePurchases();
    }

    public string GetAsRealMoneyString(string productId)
    {
        return purchaseProvider.GetAsRealMoneyString(productId);
    }

    public string GetCurrency(string productId)
    {
        return purchaseProvider.GetCurrency(productId);
    }

    public long GetPrice(string productId)
    {
        return purchaseProvider.GetPrice(productId);
    }

    public string GetAsRealMoneyDiffString(string productId1, string productId2)
    {
        return purchaseProvider.GetAsRealMoneyDiffString(productId1, productId2);
    }
    #endregion

    #region Player
    public void ForceNewUser(string userId, string password)
    {
        // The ad provider's user id is invalidated before the auth provider switches users.
        adProvider.InvalidateUserId();
        authProvider.ForceNewUser(userId, password);
    }

    public void SocialSignIn(string authMethod)
    {
        authProvider.SocialSignIn(authMethod);
    }

    public void SocialSignOut(string authMethod)
    {
        authProvider.SocialSignOut(authMethod);
    }

    public void OnAchievements(string authMethod)
    {
        authProvider.OnAchievements(authMethod);
    }

    public void OnLeaderboards(string authMethod)
    {
        authProvider.OnLeaderboards(authMethod);
    }

    public void InviteFriends(string title, string message, string callToAction)
    {
        bool wasWorkingProvider = false;

        if (authProvider != null)
            wasWorkingProvider = authProvider.InviteFriends(title, message, callToAction);

        // When there is no provider or it reports failure, a mailto link opens with an empty
        // recipient. The body is two newlines, then the call to action, then the invite link, and
        // the message is the subject.
        if (!wasWorkingProvider)
        {
            string body = "\n\n" + callToAction + "\n" + InviteLink;
            Application.OpenURL("mailto:%20?body=" + OptionsContext.EscapeURL(body) + "&subject=" + OptionsContext.EscapeURL(message));
        }
    }

    public void DeleteUser()
    {
        adProvider.InvalidateUserId();
        authProvider.DeleteUser();
    }

    public void InvalidateUserId()
    {
        adProvider.InvalidateUserId();
    }

    public void SetLanguage(string newLanguage)
    {
        // The language goes both to localization and to the auth provider.
        Lean.LeanLocalization.Instance.SetLanguage(newLanguage);
        authProvider.SetLanguage(newLanguage);
    }
    #endregion
}
