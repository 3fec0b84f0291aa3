// Stand-in for the Tenjin SDK (Tenjin, BaseTenjin): no network; a local instance per API key that records opt-in, sessions and events.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public abstract class BaseTenjin : MonoBehaviour
{
    public abstract void Connect();
    public abstract void OptIn();
    public abstract void OptOut();
    public abstract void SendEvent(string eventName);
    public abstract void GetDeeplink(Tenjin.DeferredDeeplinkDelegate deferredDeeplinkDelegate);
}

public static class Tenjin
{
    public delegate void DeferredDeeplinkDelegate(Dictionary<string, string> deferredLinkData);

    static readonly Dictionary<string, BaseTenjin> instances = new Dictionary<string, BaseTenjin>();

    public static BaseTenjin getInstance(string apiKey)
    {
        BaseTenjin instance;
        if (!instances.TryGetValue(apiKey, out instance) || instance == null)
        {
            instance = new GameObject("Tenjin").AddComponent<LocalTenjin>();
            instances[apiKey] = instance;
        }
        return instance;
    }
}

// Without an attribution service no install came from a link; the first session is the first Connect ever on this device.
class LocalTenjin : BaseTenjin
{
    bool optedIn;
    int sessions;
    bool firstSession;
    readonly Dictionary<string, int> eventCounts = new Dictionary<string, int>();

    public override void Connect()
    {
        if (sessions++ == 0)
        {
            string marker = Path.Combine(Application.persistentDataPath, "tenjin-installed");
            firstSession = !File.Exists(marker);
            if (firstSession) File.WriteAllText(marker, string.Empty);
        }
    }

    public override void OptIn() { optedIn = true; }
    public override void OptOut() { optedIn = false; }

    public override void SendEvent(string eventName)
    {
        if (!optedIn) return;
        int n;
        eventCounts.TryGetValue(eventName, out n);
        eventCounts[eventName] = n + 1;
    }

    public override void GetDeeplink(Tenjin.DeferredDeeplinkDelegate deferredDeeplinkDelegate)
    {
        deferredDeeplinkDelegate(new Dictionary<string, string>
        {
            { "clicked_tenjin_link", "false" },
            { "is_first_session", firstSession ? "true" : "false" }
        });
    }
}
