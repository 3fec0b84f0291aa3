// Stand-in for Google Analytics v4 for Unity (GoogleAnalyticsV4 and its hit builders): no network; the component counts the hits it is given.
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
    public void LogEvent(EventHitBuilder builder) { Count("event"); }
    public void LogScreen(AppViewHitBuilder builder) { Count("screen"); }
    public void LogTiming(TimingHitBuilder builder) { Count("timing"); }
    public void LogException(string exceptionDescription, bool isFatal) { Count("exception"); }
    public void LogItem(ItemHitBuilder builder) { Count("item"); }
    public void LogTransaction(TransactionHitBuilder builder) { Count("transaction"); }
}

public abstract class HitBuilder<T> where T : HitBuilder<T>
{
    readonly Dictionary<int, string> dimensions = new Dictionary<int, string>();
    readonly Dictionary<int, string> metrics = new Dictionary<int, string>();

    public T SetCustomDimension(int dimensionNumber, string value) { dimensions[dimensionNumber] = value; return (T)this; }
    public T SetCustomMetric(int metricNumber, string value) { metrics[metricNumber] = value; return (T)this; }
}

public class EventHitBuilder : HitBuilder<EventHitBuilder>
{
    string category, action, label;
    long value;

    public EventHitBuilder SetEventCategory(string eventCategory) { category = eventCategory; return this; }
    public EventHitBuilder SetEventAction(string eventAction) { action = eventAction; return this; }
    public EventHitBuilder SetEventLabel(string eventLabel) { label = eventLabel; return this; }
    public EventHitBuilder SetEventValue(long eventValue) { value = eventValue; return this; }
}

public class AppViewHitBuilder : HitBuilder<AppViewHitBuilder>
{
    string screen;

    public AppViewHitBuilder SetScreenName(string screenName) { screen = screenName; return this; }
}

public class TimingHitBuilder : HitBuilder<TimingHitBuilder>
{
    string category, name, label;
    long interval;

    public TimingHitBuilder SetTimingCategory(string timingCategory) { category = timingCategory; return this; }
    public TimingHitBuilder SetTimingInterval(long timingInterval) { interval = timingInterval; return this; }
    public TimingHitBuilder SetTimingName(string timingName) { name = timingName; return this; }
    public TimingHitBuilder SetTimingLabel(string timingLabel) { label = timingLabel; return this; }
}

public class ItemHitBuilder : HitBuilder<ItemHitBuilder>
{
    string transactionId, name, sku, category;
    double price;
    long quantity;

    public ItemHitBuilder SetTransactionID(string transactionID) { transactionId = transactionID; return this; }
    public ItemHitBuilder SetName(string name) { this.name = name; return this; }
    public ItemHitBuilder SetSKU(string sku) { this.sku = sku; return this; }
    public ItemHitBuilder SetPrice(double price) { this.price = price; return this; }
    public ItemHitBuilder SetCategory(string category) { this.category = category; return this; }
    public ItemHitBuilder SetQuantity(long quantity) { this.quantity = quantity; return this; }
}

public class TransactionHitBuilder : HitBuilder<TransactionHitBuilder>
{
    string transactionId, affiliation, currencyCode;
    double revenue, tax, shipping;

    public TransactionHitBuilder SetTransactionID(string transactionID) { transactionId = transactionID; return this; }
    public TransactionHitBuilder SetAffiliation(string affiliation) { this.affiliation = affiliation; return this; }
    public TransactionHitBuilder SetRevenue(double revenue) { this.revenue = revenue; return this; }
    public TransactionHitBuilder SetTax(double tax) { this.tax = tax; return this; }
    public TransactionHitBuilder SetShipping(double shipping) { this.shipping = shipping; return this; }
    public TransactionHitBuilder SetCurrencyCode(string currencyCode) { this.currencyCode = currencyCode; return this; }
}
