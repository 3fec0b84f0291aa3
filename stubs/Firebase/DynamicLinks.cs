// Stand-in for Firebase Dynamic Links (Firebase.DynamicLinks): builds the long link locally; no shortening service, so the short link is the long one.
// An opened link (Open, the host API the start uses) reaches the app as the deep link it carries.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Firebase.DynamicLinks
{
    public sealed class ReceivedDynamicLink
    {
        public Uri Url { get; internal set; }
    }

    public sealed class ReceivedDynamicLinkEventArgs : EventArgs
    {
        public ReceivedDynamicLink ReceivedDynamicLink { get; internal set; }
    }

    public sealed class ShortDynamicLink
    {
        public Uri Url { get; internal set; }
    }

    public sealed class AndroidParameters
    {
        internal readonly string packageName;
        internal int minimumVersion;

        public AndroidParameters(string packageName) { this.packageName = packageName; }
        public int MinimumVersion { set { minimumVersion = value; } }
    }

    public sealed class IOSParameters
    {
        internal readonly string bundleId;
        internal string appStoreId, minimumVersion;

        public IOSParameters(string bundleId) { this.bundleId = bundleId; }
        public string AppStoreId { set { appStoreId = value; } }
        public string MinimumVersion { set { minimumVersion = value; } }
    }

    public sealed class GoogleAnalyticsParameters
    {
        internal string source, medium, campaign;

        public string Source { set { source = value; } }
        public string Medium { set { medium = value; } }
        public string Campaign { set { campaign = value; } }
    }

    public sealed class ITunesConnectAnalyticsParameters
    {
        internal string providerToken, affiliateToken, campaignToken;

        public string ProviderToken { set { providerToken = value; } }
        public string AffiliateToken { set { affiliateToken = value; } }
        public string CampaignToken { set { campaignToken = value; } }
    }

    public sealed class DynamicLinkComponents
    {
        readonly Uri link;
        readonly string domainUriPrefix;

        public DynamicLinkComponents(Uri link, string domainUriPrefix)
        {
            this.link = link;
            this.domainUriPrefix = domainUriPrefix;
        }

        public AndroidParameters AndroidParameters { private get; set; }
        public IOSParameters IOSParameters { private get; set; }
        public GoogleAnalyticsParameters GoogleAnalyticsParameters { get; set; }
        public ITunesConnectAnalyticsParameters ITunesConnectAnalyticsParameters { get; set; }

        public Uri LongDynamicLink
        {
            get
            {
                var q = new List<string> { "link=" + Uri.EscapeDataString(link.ToString()) };
                Action<string, object> add = (k, v) => { if (v != null) q.Add(k + "=" + Uri.EscapeDataString(v.ToString())); };
                if (AndroidParameters != null) { add("apn", AndroidParameters.packageName); add("amv", AndroidParameters.minimumVersion); }
                if (IOSParameters != null) { add("ibi", IOSParameters.bundleId); add("isi", IOSParameters.appStoreId); add("imv", IOSParameters.minimumVersion); }
                if (GoogleAnalyticsParameters != null) { add("utm_source", GoogleAnalyticsParameters.source); add("utm_medium", GoogleAnalyticsParameters.medium); add("utm_campaign", GoogleAnalyticsParameters.campaign); }
                if (ITunesConnectAnalyticsParameters != null) { add("pt", ITunesConnectAnalyticsParameters.providerToken); add("at", ITunesConnectAnalyticsParameters.affiliateToken); add("ct", ITunesConnectAnalyticsParameters.campaignToken); }
                string prefix = domainUriPrefix.Contains("://") ? domainUriPrefix : "https://" + domainUriPrefix;
                return new Uri(prefix.TrimEnd('/') + "/?" + string.Join("&", q));
            }
        }
    }

    public static class DynamicLinks
    {
        public static event EventHandler<ReceivedDynamicLinkEventArgs> DynamicLinkReceived;

        public static Task<ShortDynamicLink> GetShortLinkAsync(Uri longDynamicLink)
        {
            // The task returned is already complete, whereas the Firebase call finishes only after
            // the shortening service answers.
            return Task.FromResult(new ShortDynamicLink { Url = longDynamicLink });
        }

        // What the phone does with an opened link: the dynamic link is resolved to the deep link in its link parameter
        // (a link without one is handed on as it is) and DynamicLinkReceived is raised with it.
        public static void Open(string url)
        {
            string deepLink = url;
            foreach (string pair in new Uri(url).Query.TrimStart('?').Split('&'))
                if (pair.StartsWith("link=")) deepLink = Uri.UnescapeDataString(pair.Substring(5));
            if (DynamicLinkReceived != null)
                DynamicLinkReceived(null, new ReceivedDynamicLinkEventArgs { ReceivedDynamicLink = new ReceivedDynamicLink { Url = new Uri(deepLink) } });
        }
    }
}
