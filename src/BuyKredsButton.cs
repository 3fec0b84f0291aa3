/*
 * Handles a purchase button: on click it reads the reward provider from a ContextHolder and tracks
 * the click. If a conversion promo applies, it shows the promo popup instead of buying. Otherwise
 * it marks a transaction in progress and asks PlatformManager to buy the reward identifier, with
 * onPurchaseConfirmed as the callback. The callback either notifies the provider and thanks the
 * user, or passes the outcome to handleFail, which picks a message from whether the store purchase
 * itself succeeded.
 */
using UnityEngine;
using static Tracking;
using Slash.Unity.DataBind.Core.Presentation;

public class BuyKredsButton : MonoBehaviour
{
    public PlatformManager PlatformManager;
    public ContextHolder RewardProviderContextHolder;
	public bool CanTriggerConversionPromo;
	
	/// <summary>
	/// Set on every OnClick and read later by onPurchaseConfirmed, so the callback acts on the
	/// provider from the most recent click.
	/// </summary>
	private IPurchaseRewardProvider rewardProvider;
	
	private void handleFail(bool wasServer, string transactionId)
	{
		// wasServer receives purchaseSuccess: true means the store purchase went through but
		// validation failed, false means the purchase failed or was cancelled.
		if (wasServer)
		{
			// Validation by server failed.
			if (Application.isMobilePlatform)
				Ingame.Instance.MetaContext.ShowTransactionMessage("IAPValidationFailedMobile");
			else
				Ingame.Instance.MetaContext.ShowTransactionMessage("KredsValidationFailedMessage", transactionId ?? string.Empty);
			Tracking.Manager.TrackException("KredsValidationFailed", false);
		}
		else
		{
			// For some reason the purchase was not successful or was aborted by the user.
			Ingame.Instance.MetaContext.ShowTransactionMessage("KredsAbortedMessage");
		}
	}
		 
	private void onPurchaseConfirmed(bool purchaseSuccess, bool validationSucess, string transactionId)
	{
		// Both flags must hold to grant the reward; for example (true, false) reaches handleFail
		// with wasServer true and shows a validation message.
		if (purchaseSuccess && validationSucess)
		{
			rewardProvider.OnRewardValidated();
			// Clears the promo popup flag that OnClick sets when it offers the promo instead of
			// buying.
			Ingame.Instance.MetaContext.ConversionPromoPopup = false;
			Ingame.Instance.MetaContext.ShowTransactionMessage("ThanksForPurchaseMessage");
		}
		else
		{
			handleFail(purchaseSuccess, transactionId);
		}
	}

    public void OnClick()
    {
        // An assigned holder takes precedence over one on this GameObject; the cast uses as, so a
        // context that is not an IPurchaseRewardProvider yields null.
        rewardProvider = (RewardProviderContextHolder ?? GetComponent<ContextHolder>()).Context as IPurchaseRewardProvider;
        Tracking.Manager.SetCustomData(Tracking.Events.IAPButtonClicked.ToString(), Tracking.CustomDimensions.Reward.ToString(), rewardProvider.RewardIdentifier);
        Tracking.Manager.TrackEvent(Tracking.Events.IAPButtonClicked.ToString(), Tracking.EventCategories.Monetization.ToString());

		// Check for conversion promo
		bool showConversionPromo = false;
		// The promo is considered only when this button allows it and
		// PremiumManager.ConversionPromo is non-empty; OnPurchase then decides for this reward.
		if (CanTriggerConversionPromo && !string.IsNullOrEmpty(PremiumManager.ConversionPromo))
		{
			showConversionPromo = Ingame.Instance.MetaContext.ConversionPromoContext.OnPurchase(rewardProvider.RewardIdentifier);
		}
		// When the promo is shown no purchase starts, so buying needs another click.
		if (showConversionPromo)
		{
			Ingame.Instance.MetaContext.ConversionPromoPopup = true;
			Tracking.Manager.SetCustomData(Tracking.Events.IAPConversionPromoOffered.ToString(), Tracking.CustomDimensions.Reward.ToString(), rewardProvider.RewardIdentifier);
			Tracking.Manager.TrackEvent(Tracking.Events.IAPConversionPromoOffered.ToString(), Tracking.EventCategories.Monetization.ToString());
		}
		else
		{
			// A reward identifier with this prefix is tracked as an accepted promo before the
			// normal purchase runs.
			if (rewardProvider.RewardIdentifier.StartsWith("ConversionPromoTier"))
			{
				Tracking.Manager.SetCustomData(Tracking.Events.IAPConversionPromoAccepted.ToString(), Tracking.CustomDimensions.Reward.ToString(), rewardProvider.RewardIdentifier);
				Tracking.Manager.TrackEvent(Tracking.Events.IAPConversionPromoAccepted.ToString(), Tracking.EventCategories.Monetization.ToString());
			}
			Ingame.Instance.MetaContext.SetTransactionInProgress(true);
			string productIdentifier = rewardProvider.RewardIdentifier;
			PlatformManager.Purchase(productIdentifier, onPurchaseConfirmed);
		}
	}
}
