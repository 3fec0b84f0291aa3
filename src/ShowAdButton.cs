/*
 * Drives a button that plays a rewarded video for the reward provider found in a ContextHolder's
 * context. OnClick resolves the provider and placement, then plays the video, opens a popup or the
 * shop, or shows a no-video message. playVideo pauses the game, asks for ad consent and passes
 * onAdDone to the platform's ShowAd. Before the ad is shown, the provider's full identifier is
 * saved under a PlayerPrefs key; onAdDone deletes it, and if the key is still present, Update
 * applies the reward to the matching provider.
 */
using UnityEngine;
using Slash.Unity.DataBind.Core.Presentation;
using System;

public class ShowAdButton : MonoBehaviour
{

    public string Placement;
    public ContextHolder VideoRewardProviderContextHolder;
    private IVideoRewardProvider videoRewardProvider;
    public string PremiumShopTab;
    private const string ACTIVE_VIDEO = "ActiveVideo";
    /// <summary>
    /// Static, so every button shares it; each ad result overwrites it.
    /// </summary>
    public static bool LastVideoFailed = false;

    private void onAdDone(bool success)
    {
        PlayerPrefs.DeleteKey(ACTIVE_VIDEO);
        if (success)
        {
            Debug.Log("ad watched successfully");
            videoRewardProvider.OnRewardValidated();
            LastVideoFailed = false;
        }
        else
        {
            Debug.Log("ad wasn't watched correctly");
            LastVideoFailed = true;
            Ingame.Instance.MetaContext.ShowTransactionMessage("AdFailedMessage", null, false);
        }
        // Resumes the game on both outcomes, undoing the pause set at the start of playVideo.
        Ingame.Instance.Running = true;
    }

    private void playVideo(string placement)
    {
        Ingame.Instance.Running = false;
        PersonalizedAdsConsent.AskForConsentIfNeeded((consentReceived) => {
            if (consentReceived)
            {
                GC.Collect();
                Debug.Log("Play video from placement " + placement + " for " + videoRewardProvider.RewardIdentifier + " identifier " + videoRewardProvider.FullVideoIdentifier);
				// Only a non-empty full identifier is saved, so a provider without one is rewarded
				// only through onAdDone.
				if (!string.IsNullOrEmpty(videoRewardProvider.FullVideoIdentifier))
					PlayerPrefs.SetString(ACTIVE_VIDEO, videoRewardProvider.FullVideoIdentifier);
                Updater.Instance.PlatformManager.ShowAd(videoRewardProvider.RewardIdentifier, placement, onAdDone);
            }
            else
            {
                Debug.Log("No consent!");
                Ingame.Instance.Running = true;
            }
        }, false);
    }
    public void OnClick()
    {
        if (Updater.IsSOLVETRA && Ingame.Instance.MetaContext.HasNoInternetConnection(true))
            return;
        // A holder assigned in the inspector takes precedence over one on the same GameObject.
        ContextHolder contextHolder = VideoRewardProviderContextHolder ?? GetComponent<ContextHolder>();
        videoRewardProvider = contextHolder.Context as IVideoRewardProvider;
        // The inspector Placement wins over the provider's. For example, if Placement is empty and
        // the provider's is null, the result is "Default".
        string shownPlacement = !string.IsNullOrEmpty(this.Placement) ? this.Placement : videoRewardProvider.Placement;
        shownPlacement = shownPlacement ?? "Default";
        if (PremiumShopTab != null && PremiumShopTab.Contains("Speed"))
        {
            //if more than twelve hours of speed bonus remain open the video popup
            if (Ingame.Instance.GameModel.BonusManager.GetRemainingBonusTime("SpeedBonus") > 12f * 60f * 60f)
            {
                Ingame.Instance.GameViewContext.PopupContext.OnVideoIconClicked();
            }
            //otherwise say that no video is available if there is none
            else if (!Updater.Instance.PlatformManager.IsAdAvailableForPlacement(shownPlacement))
            {
                Ingame.Instance.MetaContext.ShowTransactionMessage("NoVideoText", null, false);
            }
            //otherwise play video
            else
            {
                playVideo(shownPlacement);
            }
        }
        else
        {
            // check if ad is available
            if (Updater.Instance.PlatformManager.IsAdAvailableForPlacement(shownPlacement))
            {
                playVideo(shownPlacement);
            }
            //if state is from workshopPopup go directly to shop
            else if (shownPlacement.Contains("Market") || shownPlacement.Contains("Production") || shownPlacement.Contains("Offline") || shownPlacement.Contains("Research") || shownPlacement.Contains("TimeWarp"))
            {
                Ingame.Instance.MetaContext.OnItemShopClicked("WorkshopItems", shownPlacement);
            }
            //otherwise say that no video is available
            else
            {
                Ingame.Instance.MetaContext.ShowTransactionMessage("NoVideoText", null, false);
            }
        }
    }

    public void Update()
    {
        // Does nothing while the game is not running, which includes the pause during playVideo,
        // or while there is no connection.
        if (Ingame.Instance == null || !Ingame.Instance.Running || Ingame.Instance.MetaContext.HasNoInternetConnection(false))
            return;

        if (PlayerPrefs.HasKey(ACTIVE_VIDEO))
        {
            ContextHolder contextHolder = VideoRewardProviderContextHolder ?? GetComponent<ContextHolder>();
            videoRewardProvider = contextHolder.Context as IVideoRewardProvider;
            // Only the button whose provider matches the saved identifier redeems it. The key is
            // deleted before OnRewardValidated, so no other Update redeems it a second time.
            if (videoRewardProvider != null && PlayerPrefs.GetString(ACTIVE_VIDEO).Equals(videoRewardProvider.FullVideoIdentifier))
            {
                Debug.Log("Apply reward for identifier " + videoRewardProvider.FullVideoIdentifier);
                PlayerPrefs.DeleteKey(ACTIVE_VIDEO);
                videoRewardProvider.OnRewardValidated();
			}
        }
    }
}
