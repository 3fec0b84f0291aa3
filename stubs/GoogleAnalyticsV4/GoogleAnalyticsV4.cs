// Stand-in for Google Analytics v4 for Unity (GoogleAnalyticsV4 and its hit builders): no network; the component counts the hits it is given, a builder holds its custom dimensions and metrics.
using System.Collections.Generic;
using UnityEngine;

public class GoogleAnalyticsV4 : MonoBehaviour
{
    readonly Dictionary<string, int> hitCounts = new Dictionary<string, int>();

    void Count(string kind)
    {
        int n;
        hitCounts.TryGetValue(kind, out n);
        hitCounts[kind] = n + 1;
    }

    public void StartSession() { Count("session start"); }
    public void StopSession() { Count("session end"); }
    /// <summary>
    /// The builder is never read here, so its fields and custom values are dropped, whereas the
    /// plugin turns them into the hit it sends.
    /// </summary>
    public void LogEvent(EventHitBuilder builder) { Count("event"); }
    public void LogScreen(AppViewHitBuilder builder) { Count("screen"); }
    public void LogTiming(TimingHitBuilder builder) { Count("timing"); }
    public void LogException(string exceptionDescription, bool isFatal) { Count("exception"); }
    public void LogItem(ItemHitBuilder builder) { Count("item"); }
    public void LogTransaction(TransactionHitBuilder builder) { Count("transaction"); }
}

public abstract class HitBuilder<T> where T : HitBuilder<T>
{
    readonly Dictionary<int, string> customDimensions = new Dictionary<int, string>();
    readonly Dictionary<int, string> customMetrics = new Dictionary<int, string>();

    public T SetCustomDimension(int dimensionNumber, string value) { customDimensions[dimensionNumber] = value; return (T)this; }
    public T SetCustomMetric(int metricNumber, string value) { customMetrics[metricNumber] = value; return (T)this; }
    public Dictionary<int, string> GetCustomDimensions() { return customDimensions; }
    public Dictionary<int, string> GetCustomMetrics() { return customMetrics; }
}

public class EventHitBuilder : HitBuilder<EventHitBuilder>
{
    /// <summary>
    /// Each event setter ignores its argument and only returns the builder, unlike the plugin's
    /// builder, which keeps the value for the hit.
    /// </summary>
    public EventHitBuilder SetEventCategory(string eventCategory) { return this; }
    public EventHitBuilder SetEventAction(string eventAction) { return this; }
    public EventHitBuilder SetEventLabel(string eventLabel) { return this; }
    public EventHitBuilder SetEventValue(long eventValue) { return this; }
}

public class AppViewHitBuilder : HitBuilder<AppViewHitBuilder>
{
    public AppViewHitBuilder SetScreenName(string screenName) { return this; }
}

public class TimingHitBuilder : HitBuilder<TimingHitBuilder>
{
    public TimingHitBuilder SetTimingCategory(string timingCategory) { return this; }
    public TimingHitBuilder SetTimingInterval(long timingInterval) { return this; }
    public TimingHitBuilder SetTimingName(string timingName) { return this; }
    public TimingHitBuilder SetTimingLabel(string timingLabel) { return this; }
}

public class ItemHitBuilder : HitBuilder<ItemHitBuilder>
{
    public ItemHitBuilder SetTransactionID(string transactionID) { return this; }
    public ItemHitBuilder SetName(string name) { return this; }
    public ItemHitBuilder SetSKU(string sku) { return this; }
    public ItemHitBuilder SetPrice(double price) { return this; }
    public ItemHitBuilder SetCategory(string category) { return this; }
    public ItemHitBuilder SetQuantity(long quantity) { return this; }
}

public class TransactionHitBuilder : HitBuilder<TransactionHitBuilder>
{
    public TransactionHitBuilder SetTransactionID(string transactionID) { return this; }
    public TransactionHitBuilder SetAffiliation(string affiliation) { return this; }
    public TransactionHitBuilder SetRevenue(double revenue) { return this; }
    public TransactionHitBuilder SetTax(double tax) { return this; }
    public TransactionHitBuilder SetShipping(double shipping) { return this; }
    public TransactionHitBuilder SetCurrencyCode(string currencyCode) { return this; }
}
