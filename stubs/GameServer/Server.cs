// Stand-in for the game's backend server (the endpoints RemoteStorage calls). A plain HTTP server on 127.0.0.1 that
// answers under /mobile/ and /test/, keeps each user's state in memory (by the userid header) and applies each action
// in its plainest form against the catalogue, blueprints, booster packs, event and promotions in data.json beside it.
// A receipt is validated only for an order the store's billing stand-in (Store.Billing) was paid for.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServer {
    public class Server {
        class GameMeta {
            public int Level = 1;
            public int Points;
            public int RewardIndex = -1;
            public JObject Rewards;
            [JsonIgnore] public int MinReward;
            [JsonIgnore] public string Game;
        }

        class Friend {
            public string FriendsId, Name, OriginalName;
            public int Portrait = 1, CurrentDay, Level;
            public int[] RecentDays = { -2 };
            public bool CanInvest = true;
            public long TimeToNextDay;
            [JsonIgnore] public double NextDay;
        }

        class Pack {
            public JObject Template;
            public JArray Contents;
        }

        class User {
            public string Id, Token, Name = "unnamed", IdentId, PushToken, Bucket = "Default";
            public int Portrait = 1;
            public JObject Options = new JObject(), Save;
            public int Gems, DailyGems, Ads, Earned, SpentAmount, SpentCount, LastOrderId = -1, PointsToLore = 10;
            public long CurrentLore, AlltimeLore;
            public bool OfferGemUpgrades;
            public string ConversionPromo, DailyReward;
            public double NextFreeGems;
            public int DailyDay;
            public Dictionary<string, int> Bonuses, Items;
            public Dictionary<string, double> Cooldowns;
            public Dictionary<string, JObject> Blueprints;
            public Dictionary<string, Pack> Packs;
            public Dictionary<string, Friend> Friends = new Dictionary<string, Friend>();
            public GameMeta Core, Event;
        }

        const double DAY = 86400;
        readonly Dictionary<string, User> users = new Dictionary<string, User>();
        readonly HashSet<string> transactions = new HashSet<string>();
        readonly Random random = new Random();
        JObject data, products;
        double started;
        int counter = 100000;
        HttpListener listener;

        public void Start(int port) {
            data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
            products = (JObject)data["Products"];
            started = Now;
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(loop) { IsBackground = true }.Start();
        }

        public void Stop() {
            listener.Stop();
            listener.Close();
        }

        /// <summary>Seconds added to the real clock: a test moves the server's time with it, as the game's `away` moves the game's.</summary>
        public static double TimeOffset;

        static double Now { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 + TimeOffset; } }

        void loop() {
            while (listener.IsListening) {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch (Exception) { return; }
                try {
                    lock (users) handle(ctx);
                } catch (Exception e) {
                    reply(ctx, 500, error(e.Message));
                }
            }
        }

        static void reply(HttpListenerContext ctx, int code, string text) {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        static string error(string message) { return new JObject { ["errorMessage"] = message }.ToString(Formatting.None); }

        /// <summary>The client writes keys unquoted and bools as C# True/False; Json.NET takes the first, not the second.</summary>
        static JObject parse(string body) {
            return JObject.Parse(Regex.Replace(body, @"(:\s*)(True|False)(?=\s*[,}])", m => m.Groups[1].Value + m.Groups[2].Value.ToLowerInvariant()));
        }

        void handle(HttpListenerContext ctx) {
            string[] path = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
            if (path.Length != 2 || (path[0] != "mobile" && path[0] != "test")) {
                reply(ctx, 404, error("not found"));
                return;
            }
            string op = path[1], body;
            using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            JObject req;
            try {
                req = op == "save" || body.Trim().Length == 0 ? new JObject() : parse(body);
            } catch (JsonException e) {
                reply(ctx, 400, error("bad request: " + e.Message));
                return;
            }
            if (op == "register") {
                reply(ctx, 200, register(req, ctx.Request.Headers["username"], ctx.Request.Headers["userid"], ctx.Request.Headers["gameauthtoken"]));
                return;
            }
            if (op == "gamecenterauth") {
                reply(ctx, 200, JsonConvert.SerializeObject(zip(new JObject { ["IdentityId"] = (string)req["IdentityId"], ["Token"] = Guid.NewGuid().ToString("N") }.ToString(Formatting.None))));
                return;
            }
            string id = ctx.Request.Headers["userid"], token = ctx.Request.Headers["gameauthtoken"];
            if (string.IsNullOrEmpty(id) || id == "0") {
                reply(ctx, 400, error("invalid user"));
                return;
            }
            User u;
            if (!users.TryGetValue(id, out u)) {
                // A user this server has not seen (it keeps state in memory only) is taken as it comes.
                users[id] = u = newUser(id, token);
            } else if (u.Token != token) {
                reply(ctx, 403, error("auth error"));
                return;
            }
            string answer;
            switch (op) {
                case "loadmeta": answer = meta(u, true); break;
                case "loadpremium": answer = inventory(u).ToString(Formatting.None); break;
                case "load":
                    if (u.Save == null) {
                        reply(ctx, 404, error("no savegame"));
                        return;
                    }
                    answer = savegame(u).ToString(Formatting.None);
                    break;
                case "save": storeSave(u, JObject.Parse(body)); answer = "null"; break;
                case "saveoptions":
                    u.Options = req["Options"] as JObject ?? new JObject();
                    u.Portrait = (int?)u.Options["Portrait"] ?? u.Portrait;
                    answer = meta(u, false);
                    break;
                case "purchaseitem": answer = purchase(u, req); break;
                case "useitem": answer = useItem(u, req); break;
                case "updateblueprint": answer = updateBlueprint(u, req); break;
                case "updateboosterpack": answer = updateBoosterPack(u, req); break;
                case "resetgame": answer = resetGame(u, req); break;
                case "resetmeta": answer = resetMeta(u, req); break;
                case "managefriends": answer = manageFriend(u, req); break;
                case "validateiap":
                    // The store is asked whether it was paid for this order and this product; the client takes a 409 as a fraudulent order.
                    string iap = iapProduct(req);
                    if (!Store.Billing.IsPaid((string)req["TransactionId"], (string)product(iap)?["GoogleSKU"])
                        || !transactions.Add((string)req["TransactionId"])) {
                        reply(ctx, 409, error("transaction not paid or already used"));
                        return;
                    }
                    answer = validateIAP(u, req, iap);
                    break;
                case "hardreset": init(u); answer = meta(u, false); break;
                default: reply(ctx, 404, error("unknown endpoint " + op)); return;
            }
            if (answer == null) {
                reply(ctx, 400, error("rejected " + op + ": " + body));
            } else {
                reply(ctx, 200, answer);
            }
        }

        #region users
        User newUser(string id, string token) {
            User u = new User { Id = id, Token = token };
            init(u);
            return u;
        }

        /// <summary>Sets the user's game state (not the account) to the start values in data.json.</summary>
        void init(User u) {
            JObject inv = (JObject)data["Inventory"];
            u.Save = null;
            u.Options = new JObject();
            u.Gems = (int)inv["PremiumCurrency"];
            u.DailyGems = (int)inv["DailyPremiumCurrency"];
            u.Ads = (int)inv["IsAdAvailable"];
            u.OfferGemUpgrades = (bool)inv["OfferGemUpgrades"];
            u.ConversionPromo = (string)inv["ConversionPromo"];
            u.DailyReward = null;
            u.DailyDay = int.MinValue;
            u.NextFreeGems = Now + DAY;
            u.Earned = u.SpentAmount = u.SpentCount = 0;
            u.LastOrderId = -1;
            u.Bonuses = inv["PersistentBonuses"].ToObject<Dictionary<string, int>>();
            u.Items = new Dictionary<string, int>();
            u.Cooldowns = new Dictionary<string, double>();
            u.Blueprints = new Dictionary<string, JObject>();
            foreach (JProperty bp in data["Blueprints"]) {
                u.Blueprints[bp.Name] = (JObject)bp.Value.DeepClone();
            }
            u.Packs = new Dictionary<string, Pack>();
            foreach (JProperty p in data["BoosterPacks"]) {
                newPack(u, p.Name);
            }
            foreach (string pair in u.Friends.Keys) {
                foreach (string id in pair.Split('#')) {
                    if (id != u.Id && users.ContainsKey(id)) users[id].Friends.Remove(pair);
                }
            }
            u.Friends.Clear();
            u.Core = new GameMeta { Rewards = (JObject)data["CoreRewards"] };
            u.Event = new GameMeta { Rewards = (JObject)data["EventRewards"] };
            u.PointsToLore = 10;
            u.CurrentLore = u.AlltimeLore = 0;
        }

        string register(JObject req, string userName, string id, string token) {
            string identId = (string)req["IdentId"];
            // A registered caller (the userid and token headers) links the identity to its own account.
            User u;
            if (id != null && users.TryGetValue(id, out u) && u.Token == token) u.IdentId = identId;
            else u = string.IsNullOrEmpty(identId) ? null : users.Values.FirstOrDefault(x => x.IdentId == identId);
            if (u == null) {
                do { id = (++counter).ToString(); } while (users.ContainsKey(id));
                users[id] = u = newUser(id, Guid.NewGuid().ToString("N"));
                u.IdentId = identId;
            }
            u.Name = (string)req["UserName"] ?? (userName != null ? Uri.UnescapeDataString(userName) : u.Name);
            u.PushToken = (string)req["PushToken"];
            u.Bucket = string.IsNullOrEmpty((string)req["UserBucket"]) ? "Default" : (string)req["UserBucket"];
            if (u.Save == null && req["WrappedSave"] is JObject) {
                storeSave(u, (JObject)req["WrappedSave"]);
                // The guest's level and banked points, as its game's Score holds them.
                JToken score = JObject.Parse(unzip((string)req["WrappedSave"]["CoreGame"]))["Score"];
                u.Core.Level = (int)score["Achievements"]["Level"];
                u.Core.Points = (int)score["Points"];
            }
            return meta(u, false);
        }

        void storeSave(User u, JObject wrapper) {
            string now = ((long)(Now * 1000)).ToString();
            bool hasEvent = wrapper.Properties().Any(p => p.Name.Contains("Event") && p.Name != "LastModifiedEvent" && p.Value.Type != JTokenType.Null && p.Value.ToString() != string.Empty);
            string lastEvent = hasEvent || u.Save == null ? now : (string)u.Save["LastModifiedEvent"] ?? now;
            wrapper["LastModified"] = now;
            wrapper["LastModifiedEvent"] = lastEvent;
            u.Save = wrapper;
        }

        JObject savegame(User u) {
            JObject save = (JObject)u.Save.DeepClone();
            save["CurrentTime"] = ((long)(Now * 1000)).ToString();
            return save;
        }
        #endregion

        #region answers
        string meta(User u, bool withSave, JObject save = null) {
            double now = Now;
            foreach (Friend f in u.Friends.Values) {
                f.TimeToNextDay = (long)(f.NextDay - now);
                // The friend's portrait, and name unless renamed here, are the other user's own.
                User other;
                if (users.TryGetValue(f.FriendsId.Split('#').FirstOrDefault(id => id != u.Id) ?? string.Empty, out other)) {
                    f.Portrait = other.Portrait;
                    if (f.OriginalName == null) f.Name = other.Name;
                    else f.OriginalName = other.Name;
                }
            }
            JObject m = new JObject {
                ["Platform"] = new JObject { ["Platform"] = "Android", ["UserId"] = u.Id, ["AuthToken"] = u.Token, ["DevicePushToken"] = u.PushToken, ["IdentId"] = u.IdentId },
                ["Options"] = u.Options,
                ["PremiumInventory"] = inventory(u),
                ["Blueprints"] = JObject.FromObject(u.Blueprints),
                ["BoosterPacks"] = new JObject(u.Packs.Select(p => new JProperty(p.Key, p.Value.Template))),
                ["Friends"] = JObject.FromObject(u.Friends),
                ["ActiveEventData"] = eventData(),
                ["EventBundleInfo"] = eventData()["BundleInfo"],
                ["CoreGameMeta"] = JObject.FromObject(u.Core),
                ["EventGameMeta"] = JObject.FromObject(u.Event),
                ["PointsToLore"] = u.PointsToLore,
                ["AlltimeLore"] = u.AlltimeLore,
                ["CurrentLore"] = u.CurrentLore
            };
            if (save != null || (withSave && u.Save != null)) {
                m["SavegameData"] = save ?? savegame(u);
            }
            return m.ToString(Formatting.None);
        }

        JObject inventory(User u) {
            double now = Now;
            u.Earned = 0;
            while (now >= u.NextFreeGems) {
                u.Gems += u.DailyGems;
                u.Earned += u.DailyGems;
                u.NextFreeGems += DAY;
            }
            // One promotion and one daily deal a day of the server's clock, in turn; a daily deal once taken is gone for the day.
            int day = today(now);
            double dayLeft = started + (day + 1) * DAY - now;
            if (u.DailyDay != day) {
                u.DailyReward = (string)inTurn("DailyDeals", day);
                u.DailyDay = day;
            }
            JObject promotion = (JObject)inTurn("Promotions", day);
            return new JObject {
                ["PremiumCurrency"] = u.Gems,
                ["Bucket"] = u.Bucket,
                ["PersistentBonuses"] = JObject.FromObject(u.Bonuses),
                ["ItemInventory"] = JObject.FromObject(u.Items),
                ["Products"] = products,
                ["DailyPremiumCurrency"] = u.DailyGems,
                ["DailyRewardsRemaining"] = new JObject(u.Cooldowns.Where(c => c.Value > now).Select(c => new JProperty(c.Key, c.Value - now))),
                ["DailyBonusPremiumCurrency"] = 0,
                ["EarnedCurrencySinceLastRefresh"] = u.Earned,
                ["TimeToNextFreePremiumCurrency"] = u.NextFreeGems - now,
                ["LastOrderId"] = u.LastOrderId,
                ["IsAdAvailable"] = u.Ads,
                ["PromoState"] = 1,
                ["OfferGemUpgrades"] = u.OfferGemUpgrades,
                ["SpentAmount"] = u.SpentAmount,
                ["SpentCount"] = u.SpentCount,
                ["PromotionType"] = promotion["PromotionType"],
                ["PromotedProducts"] = promotion["PromotedProducts"],
                ["RemainingPromotionTime"] = dayLeft,
                ["ConversionPromo"] = u.ConversionPromo,
                ["DailyReward"] = u.DailyReward,
                ["RemainingDailyRewardTime"] = dayLeft
            };
        }

        /// <summary>Days of the server's clock since its start (negative before it).</summary>
        int today(double now) { return (int)Math.Floor((now - started) / DAY); }

        /// <summary>The entry of a list in data.json whose turn it is on the given day.</summary>
        JToken inTurn(string list, int day) {
            JArray entries = (JArray)data[list];
            return entries[(day % entries.Count + entries.Count) % entries.Count];
        }

        /// <summary>The event's times in data.json are seconds relative to the server's start; once its review ends, the
        /// next event follows. BundleInfo ("path|version|crc") names the asset bundle that holds a newer event.</summary>
        JObject eventData() {
            double elapsed = Now - started;
            JObject e = (JObject)data[(double)data["Event"]["TimeToEndReview"] > elapsed ? "Event" : "NextEvent"].DeepClone();
            foreach (string key in new[] { "TimeToStartPreview", "TimeToStart", "TimeToEnd", "TimeToEndReview" }) {
                e[key] = (double)e[key] - elapsed;
            }
            return e;
        }
        #endregion

        #region shop
        JObject product(string name) { return name == null ? null : products[name] as JObject; }

        /// <summary>Gem price of "name|bucket[|sale]": a sale that lists the product takes its Price as a percentage.</summary>
        int unitPrice(string full) {
            string[] parts = full.Split('|');
            JObject p = product(parts[0]);
            if (p == null) return -1;
            int price = (int)p["Price"];
            JObject sale = parts.Length > 2 ? product(parts[2]) : null;
            if (sale != null && sale["Items"] != null && sale["Items"].Values<string>().Contains(parts[0]) && (int)sale["Price"] > 0) {
                price = (int)Math.Ceiling(price * (int)sale["Price"] * 0.01);
            }
            return price;
        }

        bool pay(User u, int gems) {
            if (gems < 0 || u.Gems < gems) return false;
            u.Gems -= gems;
            return true;
        }

        /// <summary>A persistent upgrade sets its bonus to the product's Reward; a bundle grants its Items; anything else is one item of stock.</summary>
        void grant(User u, string name, int count) {
            JObject p = product(name);
            for (int i = 0; i < count; i++) {
                if (p != null && p["Bonus"] != null) {
                    setBonus(u, (string)p["Bonus"], (int)p["Reward"]);
                } else if (p != null && p["Items"] != null && p["Items"].HasValues) {
                    foreach (string item in p["Items"].Values<string>()) grantItem(u, item);
                } else {
                    grantItem(u, name);
                }
            }
        }

        void setBonus(User u, string bonus, int level) {
            if (bonus == "DailyPremiumCurrency") u.DailyGems = level;
            else u.Bonuses[bonus] = level;
        }

        void grantItem(User u, string item) {
            if (item == "ActiveEventToken") item = (string)data["Event"]["Settings"]["TokenName"];
            Pack pack = u.Packs.Values.FirstOrDefault(p => (string)p.Template["Name"] == item || (string)p.Template["TokenIcon"] == item);
            Match gems = Regex.Match(item, @"^Gems(\d+)$"), level = Regex.Match(item, @"^([A-Za-z]+?)(\d+)$");
            if (pack != null || u.Packs.ContainsKey(item)) {
                pack = pack ?? u.Packs[item];
                pack.Template["Tokens"] = (int)pack.Template["Tokens"] + 1;
            } else if (gems.Success) {
                u.Gems += int.Parse(gems.Groups[1].Value);
            } else if (level.Success && level.Groups[1].Value.EndsWith("DailyGems")) {
                u.DailyGems = Math.Max(u.DailyGems, int.Parse(level.Groups[2].Value));
            } else if (level.Success && u.Bonuses.ContainsKey(level.Groups[1].Value)) {
                u.Bonuses[level.Groups[1].Value] = Math.Max(u.Bonuses[level.Groups[1].Value], int.Parse(level.Groups[2].Value));
            } else {
                u.Items[item] = (u.Items.ContainsKey(item) ? u.Items[item] : 0) + 1;
            }
        }

        /// <summary>Blocking: {ProductName}, answers the inventory. Quick: {ProductName, ProductCount, ProductPrice}, answers "ack"
        /// or the inventory as a correction.</summary>
        string purchase(User u, JObject req) {
            string full = (string)req["ProductName"] ?? string.Empty, name = full.Split('|')[0];
            bool quick = req["ProductCount"] != null, daily = name.StartsWith("Daily");
            int count = quick ? (int)req["ProductCount"] : 1, price = unitPrice(full);
            // A daily deal sells only while it is the current one: offered by the inventory today and not yet taken.
            if (price < 0 || (daily && (u.DailyDay != today(Now) || u.DailyReward?.Split('|')[0] != name)) || !pay(u, price * count)) {
                return quick ? inventory(u).ToString(Formatting.None) : null;
            }
            grant(u, name, count);
            if (daily) u.DailyReward = null;
            return quick && (int?)req["ProductPrice"] == price ? "\"ack\"" : inventory(u).ToString(Formatting.None);
        }

        string useItem(User u, JObject req) {
            string full = (string)req["ItemName"] ?? string.Empty, name = full.Split('|')[0];
            int count = (int?)req["ItemCount"] ?? 1, price = (int?)req["ItemPrice"] ?? 0;
            bool ok;
            if (name.Contains("Video")) {
                // An ad charge is used as the client uses it: Speed and Reset videos are free on mobile.
                ok = name.StartsWith("Speed") || name.StartsWith("Reset") || u.Ads >= count;
                if (ok && !name.StartsWith("Speed") && !name.StartsWith("Reset")) u.Ads -= count;
            } else if (price > 0) {
                ok = price == unitPrice(full) && pay(u, price * count);
            } else {
                ok = u.Items.ContainsKey(name) && u.Items[name] >= count;
                if (ok) u.Items[name] -= count;
            }
            if (ok && name.StartsWith("LorePack")) {
                addLore(u, loreForReward(u, product(name) != null ? (int)product(name)["Reward"] : 0) * count);
            }
            return ok ? "\"ack\"" : meta(u, false);
        }

        /// <summary>The product a receipt is for: the one its order info names, else the one with the store's SKU.</summary>
        string iapProduct(JObject req) {
            string name = ((string)req["ProductId"] ?? string.Empty).Split('|')[0];
            return product(name) != null ? name
                : products.Properties().Where(p => (string)p.Value["GoogleSKU"] == (string)req["AndroidProductId"]).Select(p => p.Name).FirstOrDefault();
        }

        string validateIAP(User u, JObject req, string name) {
            string[] parts = ((string)req["ProductId"] ?? string.Empty).Split('|');
            JObject p = product(name), sale = parts.Length > 2 ? product(parts[2]) : null;
            double gems = (int)p["Reward"];
            if (sale != null && sale["Items"] != null && sale["Items"].Values<string>().Contains(name) && (int)sale["Reward"] > 0) {
                gems = Math.Ceiling(gems * (1 + (int)sale["Reward"] * 0.01));
            }
            u.Gems += (int)gems;
            if (p["Items"] != null) {
                foreach (string item in p["Items"].Values<string>()) grantItem(u, item);
            }
            u.SpentAmount += (int)p["Price"];
            u.SpentCount++;
            u.LastOrderId = ++counter;
            return meta(u, false);
        }
        #endregion

        #region lore and blueprints
        void addLore(User u, long lore) {
            u.CurrentLore += lore;
            u.AlltimeLore += lore;
        }

        static int loreForReward(User u, int reward) {
            return (int)Math.Floor(Math.Pow(reward, Math.Max(Math.Log10(u.AlltimeLore + 1) - 3.5, 0) / 8.0 + 1.0) * u.PointsToLore);
        }

        static double revenue(JObject bp) {
            int level = (int)bp["UpgradeLevel"];
            return level <= 0 ? 0 : (double)bp["StageBaseRevenue"] * (1 + 0.1 * (level - 1));
        }

        /// <summary>A new blueprint: stage 1, level 1, with the stage-1 revenue from data.json.</summary>
        void addBlueprint(User u, string name) {
            JToken start = ((JObject)data["Blueprints"]).PropertyValues().FirstOrDefault(b => (string)b["Name"] == name);
            u.Blueprints["bp" + (++counter)] = new JObject { ["Name"] = name, ["Stage"] = 1, ["UpgradeLevel"] = 1, ["StageBaseRevenue"] = start != null ? (double)start["StageBaseRevenue"] : 1.0 };
        }

        string updateBlueprint(User u, JObject req) {
            string id = (string)req["BlueprintId"] ?? string.Empty;
            JObject bp = u.Blueprints.ContainsKey(id) ? u.Blueprints[id] : null;
            switch ((string)req["ActionType"]) {
                case "Upgrade": {
                        int cost = (int)req["LoreCost"];
                        if (bp == null || u.CurrentLore < cost) return meta(u, false);
                        bp["UpgradeLevel"] = (int)bp["UpgradeLevel"] + (int)req["UpgradeCount"];
                        u.CurrentLore -= cost;
                        return "\"ack\"";
                    }
                case "Sell":
                    if (bp == null) return meta(u, false);
                    u.Blueprints.Remove(id);
                    addLore(u, (int)req["LoreReward"]);
                    return "\"ack\"";
                case "Split": {
                        if (bp == null || (int)bp["Stage"] < 2 || !pay(u, unitPrice((string)req["ProductName"] ?? "SplitBlueprint"))) return null;
                        bp["Stage"] = (int)bp["Stage"] - 1;
                        bp["UpgradeLevel"] = 1;
                        bp["StageBaseRevenue"] = (double)bp["StageBaseRevenue"] / 2;
                        u.Blueprints["bp" + (++counter)] = (JObject)bp.DeepClone();
                        return meta(u, false);
                    }
                case "Merge": {
                        string otherId = (string)req["BlueprintIdMerge"] ?? string.Empty;
                        JObject other = u.Blueprints.ContainsKey(otherId) && otherId != id ? u.Blueprints[otherId] : null;
                        if (bp == null || other == null || (string)bp["Name"] != (string)other["Name"] || (int)bp["Stage"] != (int)other["Stage"]) return null;
                        bp["StageBaseRevenue"] = revenue(bp) + revenue(other);
                        bp["Stage"] = (int)bp["Stage"] + 1;
                        bp["UpgradeLevel"] = 1;
                        u.Blueprints.Remove(otherId);
                        return meta(u, false);
                    }
            }
            return null;
        }
        #endregion

        #region booster packs
        /// <summary>A fresh pack: its rewards stay "Hidden" to the client until opened.</summary>
        void newPack(User u, string typeId) {
            JObject source = (JObject)data["BoosterPacks"][typeId];
            JObject template = new JObject {
                ["Name"] = source["Name"], ["UniqueId"] = typeId + "-" + (++counter), ["TokenIcon"] = source["TokenIcon"],
                ["Tokens"] = u.Packs.ContainsKey(typeId) ? u.Packs[typeId].Template["Tokens"] : source["Tokens"], ["Rules"] = source["Rules"],
                ["Rewards"] = new JArray(source["Contents"].Select(c => new JObject { ["Type"] = "Hidden", ["Value"] = null, ["Amount"] = 0, ["Discarded"] = false }))
            };
            u.Packs[typeId] = new Pack { Template = template, Contents = (JArray)source["Contents"] };
        }

        string updateBoosterPack(User u, JObject req) {
            if ((string)req["ActionType"] == "Discard") {
                string typeId = (string)req["BoosterTypeId"];
                if (typeId == null || !u.Packs.ContainsKey(typeId)) return null;
                newPack(u, typeId);
                return meta(u, false);
            }
            KeyValuePair<string, Pack> entry = u.Packs.FirstOrDefault(p => (string)p.Value.Template["UniqueId"] == (string)req["BoosterUniqueId"]);
            if (entry.Value == null) return null;
            JObject template = entry.Value.Template;
            JArray rewards = (JArray)template["Rewards"];
            List<int> hidden = Enumerable.Range(0, rewards.Count).Where(i => (string)rewards[i]["Type"] == "Hidden").ToList();
            int index = (int)req["Index"], tokens = (int)template["Tokens"];
            List<int> open;
            if (index == 999) {
                if (tokens < hidden.Count) return null;
                template["Tokens"] = tokens - hidden.Count;
                open = hidden;
            } else {
                if (!hidden.Contains(index)) return null;
                if (!(bool)req["PayWithGems"] && tokens > 0) {
                    template["Tokens"] = tokens - 1;
                } else if (!pay(u, unitPrice(entry.Key + "|" + u.Bucket + (req["Promotion"] != null ? "|" + (string)req["Promotion"] : string.Empty)))) {
                    return null;
                }
                open = new List<int> { index };
            }
            foreach (int i in open) {
                JObject content = (JObject)entry.Value.Contents[i];
                rewards[i] = new JObject { ["Type"] = content["Type"], ["Value"] = content["Value"], ["Amount"] = content["Amount"], ["Discarded"] = false };
                for (int n = 0; n < (int)content["Amount"]; n++) {
                    if ((string)content["Type"] == "Blueprint") addBlueprint(u, (string)content["Value"]);
                    else grantItem(u, (string)content["Value"]);
                }
            }
            return meta(u, false);
        }
        #endregion

        #region resets
        int roll(int min) { return Math.Min(random.Next(min + 1, min + 26), 60); }

        /// <summary>Resets the level: Roll picks a reward index above the client's floor, up to 25 above it (past 60 counts as 60), Reroll picks again for gems,
        /// Reset hands out the rolled reward and moves to the next level once the points reach it.</summary>
        string resetGame(User u, JObject req) {
            bool isEvent = (string)req["GameType"] == "EventGame";
            GameMeta gm = isEvent ? u.Event : u.Core;
            switch ((string)req["ActionType"]) {
                case "Roll":
                    if (gm.RewardIndex < 0) {
                        gm.MinReward = (int?)req["MinRewardIndex"] ?? 0;
                        gm.RewardIndex = roll(gm.MinReward);
                        gm.Game = (string)req["WrappedSave"]?[isEvent ? "EventGame" : "CoreGame"];
                    }
                    return meta(u, false);
                case "Reroll":
                    if (!pay(u, unitPrice(isEvent ? "RerollResetEvent" : "RerollReset"))) return null;
                    gm.RewardIndex = roll((int?)req["MinRewardIndex"] ?? gm.MinReward);
                    return meta(u, false);
                case "Reset": {
                        string bonus = (string)req["ResetBonus"];
                        if (bonus == "Gems" && !pay(u, unitPrice("ResetBonus"))) return null;
                        if (bonus == "Skip" && !pay(u, unitPrice(isEvent ? "SkipResetEvent" : "SkipReset"))) return null;
                        List<JProperty> table = gm.Rewards.Properties().OrderBy(p => int.Parse(p.Name)).ToList();
                        JProperty won = table.FirstOrDefault(p => int.Parse(p.Name) >= gm.RewardIndex) ?? table.Last();
                        string type = (string)won.Value;
                        // The reset points of the game sent with the roll, turned into lore as the client shows it
                        // (MoveAlongContext.LoreOnReset).
                        JObject game = gm.Game == null ? null : JObject.Parse(unzip(gm.Game));
                        int fameLevel = isEvent ? Math.Min(gm.Level, (int)eventData()["Settings"]["LevelSoftCap"]) : gm.Level;
                        int points = game == null ? 0 : resetPoints(game, fameLevel);
                        long lore = (long)Math.Round(Math.Pow(points, gm.Level * 0.01 + 1) * (u.PointsToLore + (u.Bonuses.ContainsKey("PersistentBonusLore") ? u.Bonuses["PersistentBonusLore"] : 0)));
                        if (type == "Lore") addLore(u, lore);
                        else if (type == "DoubleLore") addLore(u, 2 * lore);
                        else if (type == "Gems") u.Gems += isEvent ? 15 : 2 + gm.Level / 4;
                        else if (type.StartsWith("Token") || type.StartsWith("Event")) grantItem(u, type);
                        else addBlueprint(u, type);
                        // Score.GetLevelAfterReset: one level up once the banked and the reset points reach the
                        // required experience (SCORE_CONSTS.NEEDED_XP: FameLevel + 3), else the points are banked.
                        if (gm.Points + points >= Math.Min(fameLevel, 100) + 3) {
                            gm.Level++;
                            gm.Points = 0;
                        } else {
                            gm.Points += points;
                        }
                        gm.RewardIndex = -1;
                        gm.MinReward = 0;
                        gm.Game = null;
                        if (bonus == "Skip" || game == null) return meta(u, false);
                        // The client froze the game it sent with the roll and takes this reset copy in its place.
                        return meta(u, false, keepReset(u, isEvent ? "EventGame" : "CoreGame", resetLevel(game, bonus != "None", isEvent ? 0 : gm.Level)));
                    }
            }
            return null;
        }

        /// <summary>The client's Score.PointsOnReset: a point for each power of ten of money from 10^FameLevel on, one for
        /// each rank of an expedition that exists, at most 110.</summary>
        static int resetPoints(JObject game, int fameLevel) {
            double money = (double)game["Money"];
            int missions = game["expeditionSaveData"].Where(e => e["OriginalNeeds"].HasValues).Sum(e => (int)e["CurrentRank"]);
            return Math.Min(Math.Max(0, (money > 99 ? (int)Math.Log10(money) : 0) - (fameLevel - 1)) + missions, 110);
        }

        /// <summary>Keeps a reset copy of a game as the user's save and gives the wrapper that answers it.</summary>
        JObject keepReset(User u, string key, string game) {
            string now = ((long)(Now * 1000)).ToString();
            JObject save = new JObject { ["CurrentTime"] = now, ["LastModified"] = now, [key] = game };
            if (u.Save != null) {
                u.Save[key] = game;
                u.Save[key == "EventGame" ? "LastModifiedEvent" : "LastModified"] = now;
            }
            return save;
        }

        /// <summary>What the client's own reset does to a game (GameModel.DoLocalReset): every factory unbuilt, the first one
        /// researched at level 0, money 20, and with a boost 15 minutes more of the click and research bonuses. A core game
        /// past level 6 (FTUEManager.Step.ExpeditionsUnlocked) gets new expeditions up to GameModel.MAX_EXPEDITIONS, each
        /// as ExpeditionData's constructor sets it, with the needs in data.json.</summary>
        string resetLevel(JObject game, bool boost, int coreLevel) {
            bool first = true;
            foreach (JProperty f in ((JObject)game["factorySaveData"]).Properties()) {
                JObject d = (JObject)f.Value;
                d["Level"] = first ? 0 : -2;
                d["AmountInStorage"] = 0.0;
                d["PlacedVendors"] = 0;
                d["Flags"] = (int)d["Flags"] & ~(1 | 256);
                if (!first) d["ResearchPointsInvested"] = 0.0;
                first = false;
            }
            game["Money"] = 20.0;
            game["Score"]["SecondsSinceLastReset"] = 0.0;
            JObject times = (JObject)game["BonusManager"]["RemainingBonusTimes"];
            foreach (string bonus in boost ? new[] { "ClickBonus", "ResearchBonus" } : new string[0]) {
                times[bonus] = ((double?)times[bonus] ?? 0) + 15 * 60;
            }
            JArray expeditions = (JArray)game["expeditionSaveData"];
            for (int i = expeditions.Count; coreLevel > 6 && i < 3; i++) {
                JToken needs = data["ExpeditionNeeds"][i];
                expeditions.Add(new JObject { ["CurrentRank"] = 0, ["OriginalNeeds"] = needs.DeepClone(), ["RemainingNeeds"] = needs.DeepClone(), ["Flags"] = 0, ["XPos"] = 9999, ["YPos"] = 9999 });
            }
            return game.ToString(Formatting.None);
        }

        /// <summary>Converts all-time lore into a better points-to-lore rate; Default goes back to level 1, Premium keeps all but
        /// 30 levels, NoReset keeps the level and the game; the others answer the reset copy of the game it sent.</summary>
        string resetMeta(User u, JObject req) {
            string type = (string)req["ResetType"];
            if (type == "Premium" && !pay(u, unitPrice("PremiumMetaReset"))) return null;
            if (type == "NoReset" && !pay(u, unitPrice("PremiumMetaNoReset"))) return null;
            long potential = (long)Math.Floor(Math.Log(1 + 0.15 * u.AlltimeLore / 1000.0, 1.15)) + 10;
            u.PointsToLore = (int)Math.Max(u.PointsToLore, potential);
            u.Core.Level = type == "Premium" ? Math.Max(1, u.Core.Level - 30) : type == "NoReset" ? u.Core.Level : 1;
            u.Core.Points = 0;
            u.Core.RewardIndex = -1;
            string sent = (string)req["WrappedSave"]?["CoreGame"];
            if (type == "NoReset" || sent == null) return meta(u, false);
            // The client rebuilds its workshop from the reset copy of the game it sent. It kept playing while it waited, so the
            // copy counts one session more to be the newer game (GameLoader.isNewerGame).
            JObject game = JObject.Parse(unzip(sent));
            game["Score"]["NumSessions"] = (int)game["Score"]["NumSessions"] + 1;
            return meta(u, false, keepReset(u, "CoreGame", resetLevel(game, false, u.Core.Level)));
        }
        #endregion

        #region friends
        static string pairId(string a, string b) { return string.CompareOrdinal(a, b) <= 0 ? a + "#" + b : b + "#" + a; }

        Friend newFriend(string pair, User other) {
            return new Friend { FriendsId = pair, Name = other.Name, Portrait = other.Portrait, NextDay = Now + DAY };
        }

        /// <summary>Add, Delete, Edit (rename), Invest ("col;row[;Gems]" of the FriendRewards grid) and Refresh (next day).</summary>
        string manageFriend(User u, JObject req) {
            string[] userData = ((string)req["UserData"] ?? string.Empty).Split(';');
            if (userData.Length > 2) {
                u.Name = userData[1];
                int portrait;
                if (int.TryParse(userData[2], out portrait)) u.Portrait = portrait;
            }
            string friendsId = (string)req["FriendsId"] ?? string.Empty, reward = (string)req["Reward"] ?? string.Empty;
            Friend f = u.Friends.ContainsKey(friendsId) ? u.Friends[friendsId] : null;
            switch ((string)req["ActionType"]) {
                case "Add": {
                        User other = users.ContainsKey(friendsId) ? users[friendsId] : null;
                        if (other == null || other == u) return null;
                        string pair = pairId(u.Id, other.Id);
                        if (!u.Friends.ContainsKey(pair)) {
                            u.Friends[pair] = newFriend(pair, other);
                            other.Friends[pair] = newFriend(pair, u);
                        }
                        break;
                    }
                case "Delete":
                    if (f == null) return null;
                    foreach (string id in friendsId.Split('#')) {
                        if (users.ContainsKey(id)) users[id].Friends.Remove(friendsId);
                    }
                    break;
                case "Edit":
                    if (f == null || reward.Length == 0) return null;
                    f.OriginalName = f.OriginalName ?? f.Name;
                    f.Name = reward;
                    break;
                case "Invest": {
                        if (f == null && friendsId == u.Id + "#" + u.Id) {
                            u.Friends[friendsId] = f = new Friend { FriendsId = friendsId, Name = "NPC_MENTOR", Portrait = 53, NextDay = Now + DAY };
                        }
                        string[] parts = reward.Split(';');
                        if (f == null || !f.CanInvest || (parts.Contains("Gems") && !pay(u, unitPrice("FriendInvestWithGems")))) return null;
                        int col, row;
                        if (parts.Length > 1 && int.TryParse(parts[0], out col) && int.TryParse(parts[1], out row)) {
                            JArray items = (JArray)products["FriendRewards"]["Items"];
                            if (row * 9 + col < items.Count) grantItem(u, (string)items[row * 9 + col]);
                            u.Cooldowns[(string)data["FriendRewardTypes"][col % 3 + (row % 3) * 3]] = Now + DAY;
                        }
                        f.CanInvest = false;
                        f.RecentDays = new[] { 0 };
                        f.Level = Math.Min(f.Level + 1, 6);
                        break;
                    }
                case "Refresh":
                    if (f != null && Now >= f.NextDay) {
                        f.CanInvest = true;
                        f.CurrentDay++;
                        f.RecentDays = new[] { -2 };
                        f.NextDay = Now + DAY;
                    }
                    break;
                default:
                    return null;
            }
            return meta(u, false);
        }
        #endregion

        static string unzip(string text) {
            using (GZipStream gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(text)), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(gzip, Encoding.UTF8)) return reader.ReadToEnd();
        }

        static string zip(string text) {
            using (MemoryStream output = new MemoryStream()) {
                using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress)) {
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    gzip.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }
    }
}
