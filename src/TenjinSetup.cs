/*
 * Connects to the Tenjin attribution service at start and again when the app resumes after a long
 * absence. Start reads remote settings to opt in or out, opens a session and requests deferred
 * deeplink data; deferredDeeplinkCallback logs that data and stores the ad network as the
 * Attribution user property. Focus changes are routed into OnApplicationPause, where isPaused
 * drops repeated notifications so each pause and resume pair is handled once. lastUpdate holds the
 * unbiased time of the last session, and a resume more than minPauseTime seconds later opens a new
 * session.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class TenjinSetup : MonoBehaviour
{
    public static string API_KEY = "YOUR_TENJIN_API_KEY";
    private bool trackingEnabled;
    private bool isPaused = false;
    private double lastUpdate = 0;
    /// <summary>
    /// Defaults to one hour (3600 s); Start replaces it with a remote value.
    /// </summary>
    private double minPauseTime = 60 * 60;

    public void Start()
    {
        trackingEnabled = MIDEVIA.Constants.Instance.GetRemoteBool("AttrbutionTracking", true);
        minPauseTime = MIDEVIA.Constants.Instance.GetRemoteDouble("AttrbutionSessionDuration", true);
        BaseTenjin tenjin = Tenjin.getInstance(API_KEY);

        if (trackingEnabled)
        {
            Debug.Log("Enable attribution tracking");
            tenjin.OptIn();
        } else
        {
            Debug.Log("Disable attribution tracking");
            tenjin.OptOut();
        }

        trackSession();
        tenjin.GetDeeplink((dict) => deferredDeeplinkCallback(dict));
    }

    public void OnApplicationFocus(bool focus)
    {
        // Losing focus counts as a pause and regaining it counts as a resume.
        OnApplicationPause(!focus);
    }

    public void Update()
    {
        // Sets lastUpdate only while it is still zero or less; after that, only trackSession moves
        // it.
        if (lastUpdate <= 0.0)
        {
            lastUpdate = UnbiasedTimeManager.UnbiasedTime.Instance.timeInSeconds;
        }
    }

    void trackSession()
    {
        // Explicitly starting a session prior to sending events
        BaseTenjin tenjin = Tenjin.getInstance(API_KEY);
        tenjin.Connect();
        lastUpdate = UnbiasedTimeManager.UnbiasedTime.Instance.timeInSeconds;

        Tracking.Manager.TrackEvent("TenjinEvent", "General");
    }

    public void OnApplicationPause(bool pauseStatus)
    {
        if (isPaused == pauseStatus)
        {
            return;
        }
        isPaused = pauseStatus;

        if (pauseStatus)
        {
        } else
        {
            // Example with minPauseTime 3600 and the last session at 1000 s: resuming at 5000
            // gives 4000 and opens a session, while resuming at 4000 gives 3000 and does not.
            // lastUpdate is not changed here, so the time counts from the last session, not from
            // the pause.
            double time = UnbiasedTimeManager.UnbiasedTime.Instance.timeInSeconds - lastUpdate;
            if (time > minPauseTime)
            {
                trackSession();
            }
        }
    }

    void setAttribution(string network)
    {
        string currentAttribution = PlayerPrefs.HasKey("Attribution") ? PlayerPrefs.GetString("Attribution") : null;
        // A real network always overwrites the stored value. "None" is stored only when nothing is
        // saved yet, so it never replaces a known network.
        if (!network.Equals("None") || currentAttribution == null)
        {
            PlayerPrefs.SetString("Attribution", network);
            Tracking.Manager.SetUserProperty("Attribution", network);
        }
    }
    

    void deferredDeeplinkCallback(Dictionary<string, string> data)
    {
        // Both flags stay false when their keys are missing and become true only for the exact
        // string "true".
        bool clickedTenjinLink = false;
        bool isFirstSession = false;

        if (data.ContainsKey("clicked_tenjin_link"))
        {
            clickedTenjinLink = data["clicked_tenjin_link"] == "true";
            Debug.Log("===> DeferredDeeplinkCallback ---> clicked_tenjin_link: " + data["clicked_tenjin_link"]);
        }

        if (data.ContainsKey("is_first_session"))
        {
            isFirstSession = data["is_first_session"] == "true";
            Debug.Log("===> DeferredDeeplinkCallback ---> is_first_session: " + data["is_first_session"]);
        }

        if (data.ContainsKey("ad_network"))
        {
            Debug.Log("===> DeferredDeeplinkCallback ---> adNetwork: " + data["ad_network"]);
            setAttribution(data["ad_network"]);
        } else
        {
            setAttribution("None");
        }

        if (data.ContainsKey("campaign_id"))
        {
            Debug.Log("===> DeferredDeeplinkCallback ---> campaignId: " + data["campaign_id"]);
        }

        if (data.ContainsKey("advertising_id"))
        {
            Debug.Log("===> DeferredDeeplinkCallback ---> advertisingId: " + data["advertising_id"]);
        }

        if (data.ContainsKey("deferred_deeplink_url"))
        {
            Debug.Log("===> DeferredDeeplinkCallback ---> deferredDeeplink: " + data["deferred_deeplink_url"]);
        }

        if (clickedTenjinLink && isFirstSession && data.ContainsKey("deferred_deeplink_url"))
        {
            Debug.Log("First session with deeplink!");
        }
    }
}
