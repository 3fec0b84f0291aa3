// Stand-in for Fabric Crashlytics and Answers (Fabric.Crashlytics, Fabric.Answers): no network; exceptions are logged, events counted in memory.
using System.Collections.Generic;
using UnityEngine;

namespace Fabric.Crashlytics
{
    public class Crashlytics
    {
        public static void RecordCustomException(string name, string reason, string stackTraceString)
        {
            Debug.Log("Crashlytics: " + name + " " + reason + "\n" + stackTraceString);
        }
    }
}

namespace Fabric.Answers
{
    public class Answers
    {
        static readonly Dictionary<string, int> eventCounts = new Dictionary<string, int>();

        /// <summary>
        /// Only the event name is counted; prices, currencies and custom attributes are dropped
        /// instead of being sent, as Answers would.
        /// </summary>
        static void Count(string name)
        {
            int n;
            eventCounts.TryGetValue(name, out n);
            eventCounts[name] = n + 1;
        }

        public static void LogPurchase(decimal? price, string currency, bool? success, string itemName, string itemType, string itemId, Dictionary<string, object> customAttributes = null)
        {
            Count("Purchase");
        }

        public static void LogStartCheckout(decimal? totalPrice, string currency, int? itemCount, Dictionary<string, object> customAttributes = null)
        {
            Count("StartCheckout");
        }

        public static void LogAddToCart(decimal? itemPrice, string currency, string itemName, string itemType, string itemId = null, Dictionary<string, object> customAttributes = null)
        {
            Count("AddToCart");
        }

        public static void LogCustom(string eventName, Dictionary<string, object> customAttributes = null)
        {
            Count(eventName);
        }
    }
}
