/*
 * Handles the ad consent popup and the stored consent choice. The single scene instance registers
 * itself statically in Start, and the static methods depend on that. AskForConsentIfNeeded shows
 * the popup unless consent already counts. The button handlers record the choice in tracking, in
 * the PlayerPrefs key "Consent" and in the options' ConsentTime, then run the pending callback.
 * Update copies a ConsentTime changed elsewhere back into PlayerPrefs.
 */
using System;
using UnityEngine;
using static Tracking;
using MIDEVIA;

public class PersonalizedAdsConsent : MonoBehaviour
{
    public GameObject ConsentPopup;

    static PersonalizedAdsConsent instance;
    static Action<bool> currentCallback;
    string consentOptions;
    bool askedForPersonalized;

    private void Start()
    {
        instance = this;
        instance.ConsentPopup.SetActive(false);

        // Each start adds one to the session counter. Below 99, askedForPersonalized is set, which
        // lets a Generic choice count as consent. At 99 the counter goes back to 0 and the flag
        // stays false, so the popup can come back. For example, a stored 5 becomes 6 and sets the
        // flag, while a stored 98 becomes 99 and resets to 0.
        if (PlayerPrefs.HasKey("SessionsSinceAskedForPersonalized"))
        {
            var sessions = PlayerPrefs.GetInt("SessionsSinceAskedForPersonalized") + 1;
            if (sessions < 99)
            {
                askedForPersonalized = true;
            }
            else
            {
                sessions = 0;
            }
            PlayerPrefs.SetInt("SessionsSinceAskedForPersonalized", sessions);
        }
    }

    public void OnNoAds()
    {
        onClose("NoAds");
        // NoAds and Generic restart the session counter; Tailored leaves the counter untouched.
        PlayerPrefs.SetInt("SessionsSinceAskedForPersonalized", 0);
    }

    public void OnGenericAds()
    {
        onClose("Generic");
        PlayerPrefs.SetInt("SessionsSinceAskedForPersonalized", 0);
    }

    public void OnTailoredAds()
    {
        onClose("Tailored");
    }

    private void onClose(string consentGiven)
    {
        Manager.TrackEvent("Consent" + consentGiven, "General"); // Send this first!
        Manager.SetUserProperty("Consent", consentGiven);
        bool tailoredAds = consentGiven.Equals("Tailored");
        PlayerPrefs.SetString("Consent", consentGiven);
        
        // Close all popups
        instance.ConsentPopup.SetActive(false);

        // Store into options
        var now = DateTime.UtcNow;
        // ConsentTime holds a UTC date and time only for Tailored and null otherwise, so whether
        // it is empty is the tailored flag. Keeping the same value in consentOptions stops Update
        // from treating this write as an outside change.
        consentOptions = tailoredAds ? now.ToShortDateString() + "-" + now.ToShortTimeString() : null;
        Ingame.Instance.Options.ConsentTime = consentOptions;
        Debug.Log("New constent in options: "+Ingame.Instance.Options.ConsentTime);
        MetaManager.Instance.SaveOptions(); 

        if (currentCallback != null)
        {
            // The callback gets false only for "NoAds"; generic and tailored consent both allow
            // ads. It runs once the choice is in the options, so an ad it starts is told the new
            // choice.
            currentCallback(!consentGiven.Equals("NoAds"));
            currentCallback = null;
        }
    }

    void Update()
    {
        if (Ingame.Instance == null || Ingame.Instance.Options == null)
            return;

        // This runs only when ConsentTime differs from the last value seen, for example after
        // options are loaded.
        if (consentOptions != Ingame.Instance.Options.ConsentTime)
        {
            consentOptions = Ingame.Instance.Options.ConsentTime;
            var consentTailored = !string.IsNullOrEmpty(consentOptions);

            if (!PlayerPrefs.HasKey("Consent") || PlayerPrefs.GetString("Consent").Equals("Tailored") != consentTailored)
            {
                Debug.Log("Override local consent setting from options "+consentOptions);
                // A non-tailored value in the options is stored as "NoAds", never as "Generic".
                PlayerPrefs.SetString("Consent", consentTailored ? "Tailored" : "NoAds");
            }
        }
    }

    public static bool PlayerNeedsToProvideConsent()
    {
        return true; // Apple wants that globally
    }

    public static bool PlayerProvidedConsent(bool orGeneric = false)
    {
        var consentTailored = false;

        // Before the options exist, the stored PlayerPrefs choice is used instead.
        if (Ingame.Instance == null || Ingame.Instance.Options == null)
            consentTailored = PlayerPrefs.HasKey("Consent") && PlayerPrefs.GetString("Consent").Equals("Tailored");
        else
            consentTailored = !(string.IsNullOrEmpty(Ingame.Instance.Options.ConsentTime));

        if (consentTailored)
            return true;

        // Generic counts only when the caller allows it and the player was asked recently enough
        // for askedForPersonalized to be set.
        if (orGeneric && PlayerPrefs.HasKey("Consent") && PlayerPrefs.GetString("Consent").Equals("Generic") && instance.askedForPersonalized)
            return true;

        return false;
    }

    public static bool ConsentShown()
    {
        return PlayerPrefs.HasKey("Consent");
    }

    public static void AskForConsentIfNeeded(Action<bool> callback, bool forceShowPopup = false)
    {
        // forceShowPopup shows the popup even when consent is already present.
        if ((PlayerNeedsToProvideConsent() && !PlayerProvidedConsent(true)) || forceShowPopup)
        {
            // Only one callback is held, so a second request made before the player chooses
            // replaces the first.
            currentCallback = callback;

            Manager.TrackEvent("ConsentPopupShown", "General");
            instance.askedForPersonalized = true;
            instance.ConsentPopup.SetActive(true);
        }
        else
        {
            if (callback != null)
                callback(true);
        }
    }
}
