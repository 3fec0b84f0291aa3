// Stand-in for the store's in-app billing (Google Play) that MobileIAPProvider talks to. The game lists its
// products (SKU, consumable, price); every purchase comes back unpaid (cancelled) unless a test has called
// Billing.PayNextPurchase(). A paid purchase gets an order id and a receipt, and stays owned until it is
// finished; a finished consumable can be bought again, a non-consumable stays owned. The store keeps the orders
// it was paid for, which the game's backend asks about when it validates a receipt.
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace Store
{
    public class Product
    {
        public bool Consumable;
        public long PriceMicros;
        public string Currency;

        public string PriceString { get { return Billing.FormatPrice(PriceMicros, Currency); } }
    }

    public class Receipt
    {
        public string Sku;
        public string OrderId;
        public string Json;
    }

    public static class Billing
    {
        const string CURRENCY = "USD";

        static readonly Dictionary<string, Product> products = new Dictionary<string, Product>();
        static readonly List<Receipt> owned = new List<Receipt>();
        static readonly Dictionary<string, string> paidOrders = new Dictionary<string, string>();
        static int paidPurchases;

        public static List<Receipt> Owned { get { return new List<Receipt>(owned); } }

        public static void AddProduct(string sku, bool consumable, long priceMicros)
        {
            products[sku] = new Product { Consumable = consumable, PriceMicros = priceMicros, Currency = CURRENCY };
        }

        public static Product GetProduct(string sku)
        {
            Product product;
            return sku != null && products.TryGetValue(sku, out product) ? product : null;
        }

        // Tests only: the buyer pays for the next purchase.
        public static void PayNextPurchase()
        {
            paidPurchases++;
        }

        // Calls back with the receipt of a paid purchase, or null: cancelled, unknown product or already owned.
        public static void Buy(string sku, Action<Receipt> done)
        {
            if (GetProduct(sku) == null || paidPurchases == 0 || owned.Exists(r => r.Sku == sku))
            {
                done(null);
                return;
            }
            paidPurchases--;
            string orderId = "GPA." + Guid.NewGuid().ToString("N");
            var receipt = new Receipt { Sku = sku, OrderId = orderId };
            receipt.Json = JsonConvert.SerializeObject(new Dictionary<string, object> {
                { "orderId", orderId }, { "productId", sku },
                { "purchaseTime", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, { "purchaseToken", Guid.NewGuid().ToString("N") } });
            owned.Add(receipt);
            lock (paidOrders) paidOrders[orderId] = sku;
            done(receipt);
        }

        // The backend's check: was this order paid, and for this SKU?
        public static bool IsPaid(string orderId, string sku)
        {
            string paidSku;
            lock (paidOrders) return orderId != null && paidOrders.TryGetValue(orderId, out paidSku) && paidSku == sku;
        }

        public static void Finish(Receipt receipt)
        {
            if (GetProduct(receipt.Sku) == null || GetProduct(receipt.Sku).Consumable)
                owned.Remove(receipt);
        }

        public static string FormatPrice(long micros, string currency)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.00} {1}", micros / 1000000.0, currency);
        }
    }
}
