// Stand-in for Firebase Analytics (Firebase.Analytics): no network; counts the events and keeps the user properties in memory.
using System.Collections.Generic;

namespace Firebase.Analytics
{
    public class Parameter
    {
        /// <summary>
        /// The name and value are dropped here, while Firebase's Parameter keeps them for the
        /// logged event.
        /// </summary>
        public Parameter(string parameterName, string parameterValue) { }
        public Parameter(string parameterName, long parameterValue) { }
        public Parameter(string parameterName, double parameterValue) { }
    }

    public static class FirebaseAnalytics
    {
        public const string EventAppOpen = "app_open";
        public const string EventCheckoutProgress = "checkout_progress";
        public const string EventEarnVirtualCurrency = "earn_virtual_currency";
        public const string EventPresentOffer = "present_offer";
        public const string EventSpendVirtualCurrency = "spend_virtual_currency";
        public const string EventTutorialBegin = "tutorial_begin";
        public const string EventTutorialComplete = "tutorial_complete";
        public const string EventViewItemList = "view_item_list";
        public const string ParameterCheckoutOption = "checkout_option";
        public const string ParameterCheckoutStep = "checkout_step";
        public const string ParameterCurrency = "currency";
        public const string ParameterItemCategory = "item_category";
        public const string ParameterItemId = "item_id";
        public const string ParameterItemName = "item_name";
        public const string ParameterQuantity = "quantity";
        public const string ParameterTransactionId = "transaction_id";
        public const string ParameterValue = "value";
        public const string ParameterVirtualCurrencyName = "virtual_currency_name";

        static readonly Dictionary<string, int> eventCounts = new Dictionary<string, int>();
        static readonly Dictionary<string, string> userProperties = new Dictionary<string, string>();

        public static void LogEvent(string name)
        {
            int n;
            eventCounts.TryGetValue(name, out n);
            eventCounts[name] = n + 1;
        }

        public static void LogEvent(string name, params Parameter[] parameters)
        {
            // Only the event's count rises; Firebase records each parameter with the event.
            LogEvent(name);
        }

        public static void LogEvent(string name, string parameterName, string parameterValue)
        {
            LogEvent(name, new Parameter(parameterName, parameterValue));
        }

        public static void LogEvent(string name, string parameterName, long parameterValue)
        {
            LogEvent(name, new Parameter(parameterName, parameterValue));
        }

        /// <summary>
        /// The ID is ignored here, unlike Firebase, which ties later events to it.
        /// </summary>
        public static void SetUserId(string id)
        {
        }

        public static void SetUserProperty(string name, string property)
        {
            userProperties[name] = property;
        }
    }
}
