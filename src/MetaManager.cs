/*
 * Keeps the player's meta-server state, forwards player actions to the server through a
 * BaseStorage, and merges each reply back into that state. Most action methods go through
 * handleGuest, store their answer callback in the single answerCallback slot, and call a storage
 * method. The storage reply comes back through onRequestDone or onNonBlockingRequestDone, and both
 * end in onRefreshDone. onRefreshDone fills sections the server left out from the current data,
 * hands games, blueprints and premium data to the registered callbacks, then stores the result and
 * bumps MetaVersion. Update drives timed refreshes and counts down the event timers. The
 * constructor sets the static Instance, and SetStorage must run before any action that
 * dereferences storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIDEVIA;
using Newtonsoft.Json;
using UnityEngine;

// ReSharper disable once CheckNamespace
public class MetaManager
{
    /// <summary>
    /// Reply object from storage callbacks, also held as storage.MetaData; a newer instance
    /// inherits any null section from the current one in onRefreshDone.
    /// </summary>
    public class MetaData
    {
        public class PlatformData
        {
            public string Platform;
            public string UserId;
            public string AuthToken;
            public string DevicePushToken;
            public string IdentId;
        };

        /// <summary>
        /// Progress for one game, core or event; an instance created without these values keeps
        /// Level 1 and RewardIndex -1.
        /// </summary>
        public class GameMeta
        {
            public int Level = 1;
            public int Points; // current points in level
            public int RewardIndex = -1;
            public Dictionary<int, string> Rewards; // current rewards
        }

        public class FriendData
        {
            /// <summary>
            /// NPC_MENTOR gets 100 added to its Level, so a mentor at level 3 yields 103 while
            /// another friend at level 3 yields 3; Name must be non-null, since Equals is called on
            /// it.
            /// </summary>
            public int Order { get { return (Name.Equals("NPC_MENTOR") ? 100 : 0) + Level; } }
            public int Portrait = 1;
            public string FriendsId;
            public string Name;
            public string OriginalName;
            public long TimeToNextDay;
            public int CurrentDay;
            public int[] RecentDays = { -2 };
            public int Level;
            public bool CanInvest;
        }

        public Dictionary<string, BoosterPackTemplate> BoosterPacks;
        public Dictionary<string, BlueprintTemplate> Blueprints;
        public Dictionary<string, FriendData> Friends;
        public Options Options;
        public PlatformData Platform;
        public PremiumManager.PremiumInventory PremiumInventory;

        public GameModel CoreGame;
        public GameModel EventGame;
        public EventData ActiveEventData;
        public GameMeta CoreGameMeta;
        public GameMeta EventGameMeta;
        public BaseStorage.SaveWrapper SavegameData;

        public string MinVersion;
        public string EventVersion;
        public string EventBundleInfo;

        /// <summary>
        /// With Required.DisallowNull, Newtonsoft rejects an explicit null for this value during
        /// deserialization, but a missing property is still accepted.
        /// </summary>
        [JsonProperty(Required = Required.DisallowNull)]
        public int PointsToLore;

        [JsonProperty(Required = Required.DisallowNull)]
        public long AlltimeLore;

        [JsonProperty(Required = Required.DisallowNull)]
        public long CurrentLore;
    }

    /// <summary>
    /// The return value means failure: ReplaceCoreGame treats true as a failed update and discards
    /// the whole server reply.
    /// </summary>
    public delegate bool OnGameUpdatedFromServerCallback(GameModel coreGame, GameModel eventGame, float elapsedTime, float elapsedTimeEvent, bool force);

    public delegate void OnPremiumUpdatedFromServerCallback(PremiumManager.PremiumInventory premiumInventory);

    public delegate void OnBlueprintsUpdatedFromServerCallback(Dictionary<string, BlueprintTemplate> newBlueprints);

    public delegate void OnOutOfSyncCallback(bool trackException);

    public delegate void OnServerAnswerCallback(bool success);

    public delegate void OnGameCenterAuthCallback(string result, bool success);

    /// <summary>
    /// Base and scale of the lore conversion curve used by GetPotentialPointsToLore and
    /// GetNeededLoreForNextHigherConversion.
    /// </summary>
    public const double CONVERSION_BASE_FACTOR = 1.15;
    public const double CONVERSION_BASE_VALUE = 1000.0;
    /// <summary>
    /// Seconds of accumulated frame time after which Update forces a refresh even when nothing else
    /// asks for one.
    /// </summary>
    private const float META_REFRESH_TIME = 1800.0f;

    /// <summary> Instance the MetaManager </summary>
    public static MetaManager Instance { get; private set; }

    /// <summary>  Returns true if current MetaData is not null </summary>
    public static bool IsInitialized { get { return Instance.CurrentMetaData != null || IsGuest; } }

    /// <summary>
    /// Counts as busy while an answer callback is still pending or calls are blocked; the separate
    /// IAP callback is not included.
    /// </summary>
    public static bool TransactionInProgress { get { return Instance.answerCallback != null || Instance.BlockCalls; } }

    /// <summary>  True if player is signed in without deviceId (guest mode) </summary>
    public static bool IsGuest { get { return Instance.storage != null && Instance.storage.IsGuest; } }

    /// <summary>
    /// Set only after a successful meta load, to whether the reply carried savegame data; NewUser
    /// clears it.
    /// </summary>
    public static bool ReceivedServerSave { get; private set; }

    /// <summary>
    /// metaError is set by failed refreshes and by ReplaceCoreGame, and cleared by Refresh or
    /// RemoveError.
    /// </summary>
    public static bool HasError { get { return !string.IsNullOrEmpty(Instance.metaError); } }

    public static string CurrentError
    {
        get { return Instance.metaError; }
        set { Instance.metaError = value; }
    }

    /// <summary>
    /// Owns the actual MetaData; every read of CurrentMetaData goes through it.
    /// </summary>
    private BaseStorage storage;
    private OnGameUpdatedFromServerCallback onGameUpdatedFromServerCallback;
    private OnPremiumUpdatedFromServerCallback onPremiumUpdatedFromServerCallback;
    private OnBlueprintsUpdatedFromServerCallback onBlueprintsUpdatedFromServerCallback;
    private OnOutOfSyncCallback onOutOfSyncCallback;
    /// <summary>
    /// Stops overlapping RefreshMeta calls; Refresh sets it and onLoadMetaDataDone clears it.
    /// </summary>
    private bool refreshInProgress;
    /// <summary>
    /// One slot shared by all blocking requests, so a second request before the first reply
    /// replaces the earlier callback, and that callback is never called.
    /// </summary>
    private OnServerAnswerCallback answerCallback;
    /// <summary>
    /// Kept apart from answerCallback so an IAP validation reply is not confused with an ordinary
    /// request.
    /// </summary>
    private OnServerAnswerCallback iapAnswerCallback;
    private OnGameCenterAuthCallback gameCenterAuthCallback;
    private string metaError;
    /// <summary>
    /// Set by NewUser and passed once to ReplaceCoreGame, which clears it before calling out.
    /// </summary>
    private bool forceOverride;

    // absolute time since last refresh
    private float elapsedSinceRefresh;

    /// <summary> Increasing the version causes an update of the metamanager in menus </summary>
    public int MetaVersion { get; set; }

    /// <summary>
    /// Null until meta data exists, so callers such as ManageFriend depend on a completed refresh.
    /// </summary>
    public Options Options { get { return CurrentMetaData != null ? CurrentMetaData.Options : null; } }

    /// <summary>
    /// The setter writes straight into storage and needs storage to be set.
    /// </summary>
    public MetaData CurrentMetaData
    {
        get { return storage != null ? storage.MetaData : null; }

        private set { storage.MetaData = value; }
    }

    /// <summary> After refreshing (coming back from hybernation for a long time, block all calls to the meta server </summary>
    public bool BlockCalls { get; private set; }

    /// <summary>
    /// The most recently constructed instance becomes Instance; the static properties dereference
    /// it, so none of them work before construction.
    /// </summary>
    public MetaManager()
    {
        MetaVersion = 0;
        BlockCalls = false;

        Instance = this;
    }
    
    /// <summary> Calls internet service and tries to refresh </summary>
    public void Update(float elapsed)
    {
        // The refresh timer uses Unity's frame delta, independent of the elapsed argument, which
        // only drives the event countdowns below.
        elapsedSinceRefresh += Time.deltaTime;

        if (!refreshInProgress)
        {
            // Refreshes when no meta exists yet, when storage marks it outdated and the network is
            // reachable, or after more than 1800 s; before SetStorage this reaches Refresh, where
            // handleGuest returns early because storage is null.
            if (CurrentMetaData == null || ((storage.OutdatedMeta && storage.IsInternetReachable) || elapsedSinceRefresh > META_REFRESH_TIME))
            {
                Refresh();
            }
        }

        if (CurrentMetaData != null && CurrentMetaData.ActiveEventData != null)
        {
            // Countdowns keep falling below zero; nothing here clears the event when they expire.
            CurrentMetaData.ActiveEventData.TimeToStartPreview -= elapsed;
            CurrentMetaData.ActiveEventData.TimeToStart -= elapsed;
            CurrentMetaData.ActiveEventData.TimeToEnd -= elapsed;
            CurrentMetaData.ActiveEventData.TimeToEndReview -= elapsed;
        }
    }

    public void SetStorage(BaseStorage storage)
    {
        this.storage = storage;
        // Loads meta data for the new storage at once instead of waiting for the timer.
        Refresh();
    }

    public void SetOnGameUpdatedFromServerCallback(OnGameUpdatedFromServerCallback callback)
    {
        onGameUpdatedFromServerCallback = callback;
    }

    public void SetOnPremiumUpdatedFromServerCallback(OnPremiumUpdatedFromServerCallback callback)
    {
        onPremiumUpdatedFromServerCallback = callback;
    }

    public void SetOnBlueprintsUpdatedFromServerCallback(OnBlueprintsUpdatedFromServerCallback callback)
    {
        onBlueprintsUpdatedFromServerCallback = callback;
    }

    public void SetOnOutOfSyncCallback(OnOutOfSyncCallback callback)
    {
        onOutOfSyncCallback = callback;
    }

    public Dictionary<string, BoosterPackTemplate> GetCurrentBoosterPacks()
    {
        return CurrentMetaData != null ? CurrentMetaData.BoosterPacks : null;
    }

    public Dictionary<string, MetaData.FriendData> GetFriends()
    {
        return CurrentMetaData != null ? CurrentMetaData.Friends : null;
    }

    public Dictionary<string, BlueprintTemplate> GetBlueprints()
    {
        return CurrentMetaData != null ? CurrentMetaData.Blueprints : null;
    }
    
    public int GetBlueprintsCount()
    {
        // Counts only upgraded blueprints: levels {0, 2, 1} give 2.
        return (CurrentMetaData != null) && (CurrentMetaData.Blueprints != null) ? CurrentMetaData.Blueprints.Count(e => e.Value.UpgradeLevel > 0) : 0;
    }

    public BlueprintTemplate GetAutoUnlockBlueprint(string name)
    {
        Dictionary<string, BlueprintTemplate> bps = GetBlueprints();
        // Picks the first un-upgraded blueprint with that exact name, in dictionary value order;
        // null when none or no blueprints.
        return bps != null ? bps.Values.FirstOrDefault(b => b.UpgradeLevel == 0 && b.Name.Equals(name)) : null;
    }

    public MetaData.PlatformData GetPlatformData()
    {
        return CurrentMetaData != null ? CurrentMetaData.Platform : null;
    }

    public string GetEventVersion()
    {
        return CurrentMetaData != null ? CurrentMetaData.EventVersion : null;
    }

    public string GetEventBundleInfo()
    {
        return CurrentMetaData != null ? CurrentMetaData.EventBundleInfo : null;
    }

    public string GetMinVersion()
    {
        return CurrentMetaData != null ? CurrentMetaData.MinVersion : null;
    }

    public int GetCoreLevel()
    {
        // These getters return -1 (or null for the reward maps) as a sign that meta data or the
        // game section is missing.
        return CurrentMetaData != null && CurrentMetaData.CoreGameMeta != null ? CurrentMetaData.CoreGameMeta.Level : -1;
    }

    public int GetCorePoints()
    {
        return CurrentMetaData != null && CurrentMetaData.CoreGameMeta != null ? CurrentMetaData.CoreGameMeta.Points : -1;
    }

    public int GetCoreRewardIndex()
    {
        return CurrentMetaData != null && CurrentMetaData.CoreGameMeta != null ? CurrentMetaData.CoreGameMeta.RewardIndex : -1;
    }

    public Dictionary<int, string> GetCoreRewards()
    {
        return CurrentMetaData != null && CurrentMetaData.CoreGameMeta != null ? CurrentMetaData.CoreGameMeta.Rewards : null;
    }

    public int GetEventLevel()
    {
        return CurrentMetaData != null && CurrentMetaData.EventGameMeta != null ? CurrentMetaData.EventGameMeta.Level : -1;
    }

    public int GetEventPoints()
    {
        return CurrentMetaData != null && CurrentMetaData.EventGameMeta != null ? CurrentMetaData.EventGameMeta.Points : -1;
    }

    public int GetEventRewardIndex()
    {
        return CurrentMetaData != null && CurrentMetaData.EventGameMeta != null ? CurrentMetaData.EventGameMeta.RewardIndex : -1;
    }

    public Dictionary<int, string> GetEventRewards()
    {
        return CurrentMetaData != null && CurrentMetaData.EventGameMeta != null ? CurrentMetaData.EventGameMeta.Rewards : null;
    }

    public long GetAlltimeLore()
    {
        return CurrentMetaData != null ? CurrentMetaData.AlltimeLore : 0;
    }

    public long GetCurrentLore()
    {
        return CurrentMetaData != null ? CurrentMetaData.CurrentLore : 0;
    }

    public int GetPointsToLore()
    {
        // Falls back to 10 when no meta data has been loaded.
        return CurrentMetaData != null ? CurrentMetaData.PointsToLore : 10;
    }

    public int GetBonusLore()
    {
        if (CurrentMetaData == null)
        {
            return 0;
        }

        // Only the first promoted product is checked, and only when its name contains BonusLore.
        string specialProductName = PremiumManager.CurrentPromotedProducts != null && PremiumManager.CurrentPromotedProducts.Count > 0 ? PremiumManager.CurrentPromotedProducts[0] : null;
        bool hasSpecialProduct = specialProductName != null && specialProductName.Contains("BonusLore");

        int multi = PremiumManager.GetBonusLevel("PersistentBonusLore");
        if (hasSpecialProduct)
        {
            int specialProductMulti = PremiumManager.GetProductMulti(specialProductName);
            // With a persistent bonus level of 2 and a promoted BonusLore product multi of 3, the
            // result is 3.
            multi = Math.Max(multi, specialProductMulti); // Use the higher one - they can't have both active at the same time anyway
        }
        return multi;
    }

    public int GetPointsToLoreWithPremium()
    {
        // For example PointsToLore 12 plus a bonus of 3 gives 15; without meta data the result is
        // 10, and no bonus is added.
        return CurrentMetaData != null ? CurrentMetaData.PointsToLore + GetBonusLore() : 10;
    }

    /// <summary> Returns the active event if it's reviewload or gameload. TimeToEnd is updated whenever this object is changed via Update </summary>
    public EventData GetActiveEvent()
    {
        // An event with an empty or null name counts as no event.
        return CurrentMetaData != null && CurrentMetaData.ActiveEventData != null && !string.IsNullOrEmpty(CurrentMetaData.ActiveEventData.Name) ? CurrentMetaData.ActiveEventData : null;
    }

    public long GetPotentialPointsToLore()
    {
        long alltimeLore = GetAlltimeLore();
        // Computes floor(log base 1.15 of (1 + 0.15 * lore / 1000)): for 3000 lore that is
        // log1.15(1.45), about 2.66, so the factor is 2 and the result is 12.
        long factor = (long)Math.Floor(Math.Log((1 - (alltimeLore * (1 - CONVERSION_BASE_FACTOR) / CONVERSION_BASE_VALUE)), CONVERSION_BASE_FACTOR));
        return factor + 10;
    }

    // reverse calculation for: high level =  Floor(Log((1-(alltimeLore*(-0.15)/1000)), (1.15))) + 10
    public long GetNeededLoreForNextHigherConversion()
    {
        // Returns the total all-time lore that reaches the next factor, not the difference: at
        // 3000 lore the factor is 2, and 1000 * (1.15^3 - 1) / 0.15 = 3472.5 rounds up to 3473.
        long factor = GetPotentialPointsToLore() - 10;
        return (long)Math.Ceiling(CONVERSION_BASE_VALUE * (1.0 - Math.Pow(CONVERSION_BASE_FACTOR, factor + 1)) / (1 - CONVERSION_BASE_FACTOR));
    }

    public void SetBlockCalls(bool block)
    {
        // While blocked, handleGuest answers every action as successful without a server call, and
        // onRefreshDone drops incoming replies.
        BlockCalls = block;
    }

    private void onRefreshDone(object metaObject, string error)
    {
        // Resets the timer even on failure, so a failing server is not asked again by the timer
        // for another 1800 s.
        elapsedSinceRefresh = 0.0f;

        if (!string.IsNullOrEmpty(error) || metaObject == null)
        {
            string errorMsg = error ?? "Empty response";
            // Logs only when storage reports a proper connection, and never tracks messages
            // containing Code 0.
            if (storage.IsConnectedProperly)
            {
                Debug.Log("Failed to refresh meta data " + errorMsg);

                // Only track exceptions when we are really connected to internet
                if (!errorMsg.Contains("Code 0"))
                {
                    Tracking.Manager.TrackException(errorMsg);
                }
            }

            // Becomes true only when the server sent an object together with an error; that object
            // is then merged below as usual.
            bool checkAgain = false;

            // Don't enter sync popup when guest
            if (!IsGuest || CurrentMetaData != null)
            {
                // Common errors
                // Code 0: No network
                if (!errorMsg.Contains("Code 0") && !errorMsg.Contains("Code 409"))
                {
                    // With the remote NoRedErrorScreen flag on, the error is only recorded, so
                    // HasError stays true until the next Refresh or RemoveError.
                    bool noRedErrorScreen = Constants.Instance.GetRemoteBool("NoRedErrorScreen", true, false);
                    if (noRedErrorScreen)
                    {
                        metaError = errorMsg;
                        return;
                    }

                    if (!Updater.Instance.IsGameRunning)
                    {
                        metaError = errorMsg;
                        return;
                    }

                    // No red screen...
                    if (onOutOfSyncCallback != null) // call exception
                    {
                        onOutOfSyncCallback(true);
                    }

                    // We got nothing back, which means game must be out of sync so reload
                    if (metaObject == null)
                    {
                        // The pending caller learns of the failure before a fresh Refresh starts;
                        // that Refresh(null) also empties the slot, so the later onRequestDone
                        // does not answer again.
                        if (answerCallback != null)
                        {
                            answerCallback(false);
                            answerCallback = null;
                        }
                        Refresh(null);
                    }
                    else // If we got something back from metaserver use that and hope out of sync is not a problem
                    {
                        checkAgain = true;
                    }
                }
            }

            // check again if we need to refresh without remote screen
            if (!checkAgain)
            {
                return;
            }
        }

        // Reaching here means metaObject is non-null, because a null reply without checkAgain has
        // already returned.
        if (BlockCalls)
        {
            return;
        }

        MetaData meta = metaObject as MetaData;

        // Sections the server omitted keep their current values; lore, versions and SavegameData
        // are taken from the new reply only.
        if (CurrentMetaData != null)
        {
            meta.BoosterPacks = meta.BoosterPacks ?? CurrentMetaData.BoosterPacks;
            meta.Options = meta.Options ?? CurrentMetaData.Options;
            meta.Platform = meta.Platform ?? CurrentMetaData.Platform;
            meta.ActiveEventData = meta.ActiveEventData ?? CurrentMetaData.ActiveEventData;
            meta.EventGameMeta = meta.EventGameMeta ?? CurrentMetaData.EventGameMeta;
            meta.CoreGameMeta = meta.CoreGameMeta ?? CurrentMetaData.CoreGameMeta;
            meta.Friends = meta.Friends ?? CurrentMetaData.Friends;
            // Options arriving from the server are, by definition, saved, so both dirty flags are
            // cleared.
            meta.Options.ChangedSinceSave = meta.Options.ChangedSinceSaveRemote = false;
        }

        // When a blueprint callback exists and new blueprints arrived, they go to the callback;
        // otherwise missing blueprints are filled from current data.
        if (onBlueprintsUpdatedFromServerCallback != null && meta.Blueprints != null)
        {
            onBlueprintsUpdatedFromServerCallback(meta.Blueprints);
        }
        else if (CurrentMetaData != null)
        {
            meta.Blueprints = meta.Blueprints ?? CurrentMetaData.Blueprints;
        }

        if (meta.CoreGame != null || meta.EventGame != null)
        {
            var elapsedTimeSeconds = 0.0f;
            var elapsedTimeEventSeconds = 0.0f;

            if (meta.SavegameData != null)
            {
                // Server times are millisecond strings: CurrentTime 1000000 and LastModified
                // 940000 give 60000 ms, so 60 s offline; a non-numeric value makes long.Parse
                // throw.
                elapsedTimeSeconds = (long.Parse(meta.SavegameData.CurrentTime) - long.Parse(meta.SavegameData.LastModified)) * 0.001f; // milliseconds
                if (!string.IsNullOrEmpty(meta.SavegameData.LastModifiedEvent))
                {
                    elapsedTimeEventSeconds = (long.Parse(meta.SavegameData.CurrentTime) - long.Parse(meta.SavegameData.LastModifiedEvent)) * 0.001f; // milliseconds
                }
            }

            // A failed game update leaves CurrentMetaData untouched, and the reply is dropped
            // entirely.
            if (ReplaceCoreGame(meta.CoreGame, meta.EventGame, elapsedTimeSeconds, elapsedTimeEventSeconds, forceOverride))
            {
                return; // triggers reload of savegame, don't use data, so skip
            }

            // We used core&event game so remove it from refresh callback so old game isn't set again
            meta.CoreGame = null;
            meta.EventGame = null;
        }

        // Premium inventory is handed off and cleared, so it is not kept inside CurrentMetaData.
        if (onPremiumUpdatedFromServerCallback != null && meta.PremiumInventory != null)
        {
            onPremiumUpdatedFromServerCallback(meta.PremiumInventory);
            meta.PremiumInventory = null;
        }

        // Writes through to storage; the version bump is what menus watch to redraw.
        CurrentMetaData = meta;
        MetaVersion++;

        // A full garbage collection runs each time a reply is applied.
        GC.Collect();
    }

    public bool ReplaceCoreGame(GameModel coreGame, GameModel eventGame, float elapsedTime, float elapsedTimeEvent, bool force = false)
    {
        // Cleared before the callback, so a forced override applies to exactly one update.
        forceOverride = false;
        if (onGameUpdatedFromServerCallback != null)
        {
            bool exception = onGameUpdatedFromServerCallback(coreGame, eventGame, elapsedTime, elapsedTimeEvent, force);
            if (exception)
            {
                Debug.Log("Failed to update gamemodel!");
                metaError = "Failed to update game from server!";
                return true;
            }
        }

        return false;
    }

    private void onRequestDone(object metaObject, string error)
    {
        // Ordinary replies answer answerCallback, never the IAP slot.
        onRequestDone(metaObject, error, false);
    }

    private void onRequestDone(object metaObject, string error, bool useIAPCallback)
    {
        // Merging runs first, so callbacks see the updated meta data; success is judged from the
        // error string alone.
        onRefreshDone(metaObject, error);

        // If the IAP slot is empty, the reply falls through to the ordinary answer callback.
        if (useIAPCallback && iapAnswerCallback != null)
        {
            iapAnswerCallback(string.IsNullOrEmpty(error));
            iapAnswerCallback = null;
        }
        else if (answerCallback != null)
        {
            answerCallback(string.IsNullOrEmpty(error));
            answerCallback = null;
        }
    }

    private void onNonBlockingRequestDone(object metaObject, string error)
    {
        // Used for fire-and-forget actions with no answer callback; the out-of-sync callback is
        // raised on each reply.
        if (onOutOfSyncCallback != null) // call exception
        {
            onOutOfSyncCallback(true);
        }

        // A non-null object is applied as if error-free, and the error text is discarded.
        if (metaObject != null)
        {
            onRefreshDone(metaObject, null);
        }
    }

    private bool handleGuest(OnServerAnswerCallback answerCallback)
    {
        // Don't call meta server when answers are not possible.
        if (storage == null || IsGuest || BlockCalls)
        {
            if (answerCallback != null)
            {
                answerCallback(true);
            }
            return true;
        }
        return false;
    }

    private void onLoadMetaDataDone(object data, string error)
    {
        // Cleared before processing so that the Refresh started inside onRefreshDone for a null
        // reply is not stopped by the guard.
        refreshInProgress = false;
        onRequestDone(data, error);

        MetaData meta = data as MetaData;
        if (string.IsNullOrEmpty(error) && meta != null)
        {
            ReceivedServerSave = meta.SavegameData != null;
        }
    }

    public void RemoveError()
    {
        Debug.Log("Remove Error " + metaError);
        metaError = null;
    }

    public void Refresh(OnServerAnswerCallback answerCallback = null)
    {
        // Each refresh attempt first drops the previous error, so HasError only reflects the
        // latest attempt.
        if (HasError)
        {
            Debug.Log("Try to recover from error " + metaError);
            metaError = null;
        }

        if (handleGuest(answerCallback))
            return;

        // Stored even while a refresh is running, so the in-flight reply will answer this newer
        // callback instead of starting a second request.
        this.answerCallback = answerCallback;

        if (refreshInProgress)
            return;

        refreshInProgress = true;
        storage.RefreshMeta(onLoadMetaDataDone);
    }

    public GameModel GetGameModelForExpedition(string expeditionName)
    {
        // Any name containing Core maps to the core model; everything else, including unknown
        // names, maps to the event model.
        return expeditionName.Contains("Core") ? Ingame.Instance.CoreModel : Ingame.Instance.EventModel;
    }

    public void SaveOptions(OnServerAnswerCallback answerCallback = null)
    {
        // With no changes, the caller gets success at once and no request is sent; this path does
        // not go through handleGuest.
        if (Ingame.Instance.Options.ChangedSinceSave)
        {
            Debug.LogFormat("SaveOptions remote: {0}", Ingame.Instance.Options.ChangedSinceSaveRemote);

            this.answerCallback = answerCallback;

            storage.SaveOptions(Ingame.Instance.Options, Ingame.Instance.Options.ChangedSinceSaveRemote, onRequestDone);
            // Dirty flags are cleared as soon as the request is sent, not when the reply arrives.
            Ingame.Instance.Options.ChangedSinceSave = Ingame.Instance.Options.ChangedSinceSaveRemote = false;
        }
        else if (answerCallback != null)
        {
            answerCallback(true);
        }
    }

    public void RerollResetGame(string gameType, int minRewardIndex, OnServerAnswerCallback answerCallback)
    {
        if (handleGuest(answerCallback))
            return;

        this.answerCallback = answerCallback;
        // Unlike ResetGame and RollResetGame, no local save is made before this request.
        storage.RerollResetGame(gameType, minRewardIndex, onRequestDone);
    }

    public void ResetGame(string gameType, bool skipReset, bool bonusVideo, bool bonusGems, OnServerAnswerCallback answerCallback)
    {
        if (handleGuest(answerCallback))
            return;

        this.answerCallback = answerCallback;
        // Both models are saved first so the server resets from current progress; only the exact
        // string CoreGame selects the core model.
        storage.Save(Ingame.Instance.CoreModel, Ingame.Instance.EventModel);
        storage.ResetGame(gameType.Equals("CoreGame") ? Ingame.Instance.CoreModel : Ingame.Instance.EventModel, gameType, skipReset, bonusVideo, bonusGems, onRequestDone);
    }

    public void RollResetGame(string gameType, int minRewardIndex, OnServerAnswerCallback answerCallback)
    {
        if (handleGuest(answerCallback))
            return;

        this.answerCallback = answerCallback;
        storage.Save(Ingame.Instance.CoreModel, Ingame.Instance.EventModel);
        storage.RollResetGame(gameType.Equals("CoreGame") ? Ingame.Instance.CoreModel : Ingame.Instance.EventModel, gameType, minRewardIndex, onRequestDone);
    }

    public void ResetMeta(OnServerAnswerCallback answerCallback, bool premium, bool noReset)
    {
        if (handleGuest(answerCallback))
            return;

        this.answerCallback = answerCallback;
        storage.ResetMeta(Ingame.Instance.CoreModel, premium, noReset, onRequestDone);
    }

    public void UpgradeBlueprint(BlueprintTemplate template, int count, int lorePrice)
    {
        // Finds the id by reference equality; a template not in the dictionary gives a null key,
        // and blueprints must already be loaded.
        string id = GetBlueprints().FirstOrDefault(p => p.Value == template).Key;
        UpgradeBlueprint(id, count, lorePrice);
    }

    public void UpgradeBlueprint(string blueprintId, int count, int lorePrice)
    {
        if (handleGuest(null))
            return;

        // Non-blocking: no answer callback, and the reply goes through onNonBlockingRequestDone.
        storage.UpgradeBlueprint(blueprintId, count, lorePrice, onNonBlockingRequestDone);
    }

    public void SellBlueprint(string blueprintId, int loreReward)
    {
        if (handleGuest(null))
            return;

        storage.SellBlueprint(blueprintId, loreReward, onNonBlockingRequestDone);
    }

    public void SplitBlueprint(string blueprintId, string productName, OnServerAnswerCallback answerCallback)
    {
        if (handleGuest(answerCallback))
            return;

        this.answerCallback = answerCallback;
        storage.SplitBlueprint(blueprintId, productName, onRequestDone);
    }

    public void MergeBlueprints(string blueprintId1, string blueprintId2, OnServerAnswerCallback answerCallback)
    {
        if (handleGuest(answerCallback))
            return;

        this.answerCallback = answerCallback;
        storage.MergeBlueprints(blueprintId1, blueprintId2, onRequestDone);
    }

    public void UseItem(string gameType, string itemName, int count, int price)
    {
        // The local save happens before the guest check, so it also runs for guests.
        storage.Save(Ingame.Instance.CoreModel, Ingame.Instance.EventModel);

        // Outside IsSOLVETRA, guests still send item use to storage.
        if (Updater.IsSOLVETRA && handleGuest(null))
            return;

        GameModel model = gameType.Equals("CoreGame") ? Ingame.Instance.CoreModel : Ingame.Instance.EventModel;
        if (model != null)
        {
            storage.UseItem(itemName, gameType, model, count, price, onNonBlockingRequestDone);
        }
        else
        {
            // With no model for that game type, only an exception is tracked and no request is
            // sent.
            Tracking.Manager.TrackException("UseItem error no model set " + gameType);
        }
    }

    public void OpenBoosterPackReward(string boosterId, int index, bool payWithGems, string promotion, OnServerAnswerCallback answerCallback)
    {
        if (handleGuest(answerCallback))
            return;

        this.answerCallback = answerCallback;
        storage.OpenBoosterPackReward(boosterId, index, payWithGems, promotion, onRequestDone);
    }

    public void DiscardBoosterPack(string boosterId, OnServerAnswerCallback answerCallback)
    {
        if (handleGuest(answerCallback))
            return;

        this.answerCallback = answerCallback;
        storage.DiscardBoosterPack(boosterId, onRequestDone);
    }

    public void ExecuteHardReset(OnServerAnswerCallback answerCallback)
    {
        // A guest's game is only local: wipe it here, as no server call follows.
        if (IsGuest)
            storage.LocalStorage.ClearLocalData();
        if (handleGuest(answerCallback))
            return;

        this.answerCallback = answerCallback;
        // For non-guests the wipe happens on the server side; the reply replaces meta data through
        // onRequestDone.
        storage.ExecuteHardReset(onRequestDone);
    }

    public void Register(string platformName, string deviceId, string identityId, string userName, OnServerAnswerCallback answerCallback, bool updateOnly = false)
    {
        // No guest check here, so registration always reaches storage, using the bucket Default
        // until remote constants are ready.
        this.answerCallback = answerCallback;

        var userBucket = Constants.Instance.Ready ? Constants.Instance.GetRemoteString("UserBucket", true, true) : "Default";
        storage.Save(Ingame.Instance.CoreModel, Ingame.Instance.EventModel);
        storage.Register(platformName, deviceId, identityId, userName, userBucket, Ingame.Instance.CoreModel, onRequestDone);
    }

    private void onIAPRequestDone(object metaObject, string error)
    {
        Debug.LogFormat("IAPRequestDone: {0}", storage.RemoteStorage.SavegameIntegrityError);
        // A flagged integrity error marks the order as fraud, resets the flag, answers false and
        // skips merging.
        if (storage.RemoteStorage.SavegameIntegrityError == true)
        {
            storage.RemoteStorage.SavegameIntegrityError = false;
            PremiumManager.IsLastOrderFraud = true;
            if (iapAnswerCallback != null)
            {
                iapAnswerCallback(false);
                iapAnswerCallback = null;
            }
            return;
        }

        PremiumManager.IsLastOrderFraud = false;
        MetaData meta = metaObject as MetaData;
        // A reply for another user answers false and switches to that user instead of merging the
        // data.
        if (meta != null && meta.Platform != null && !storage.UserId.Equals(meta.Platform.UserId))
        {
            Debug.LogFormat("IAPRequestDone Switch user: {0}", meta.Platform.UserId);
            iapAnswerCallback(false);
            iapAnswerCallback = null;
            Updater.Instance.PlatformManager.ForceNewUser(meta.Platform.UserId, meta.Platform.AuthToken);
            return;
        }

        Debug.LogFormat("IAPRequestDone No error: {0}", error);
        // Passing true makes the result go to the IAP callback.
        onRequestDone(metaObject, error, true);
    }

    public void ValidateIAP(string orderInfo, string androidProductId, string transactionId, string purchaseJson, OnServerAnswerCallback answerCallback)
    {
        Debug.LogFormat("ValidateIAP {0}, {1}, {2}, {3}", orderInfo, androidProductId, transactionId, purchaseJson);
        // Uses its own slot, so a pending ordinary request keeps its callback; no guest check is
        // made.
        this.iapAnswerCallback = answerCallback;
        storage.ValidateIAP(orderInfo, androidProductId, transactionId, purchaseJson, onIAPRequestDone);
    }

    public void GameCenterAuth(string gameCenterId, string identityId, string authToken, OnGameCenterAuthCallback answerCallback)
    {
        gameCenterAuthCallback = answerCallback;
        storage.GameCenterAuth(gameCenterId, identityId, authToken, (res, err) =>
        {
            // The result is the reply as a string, or the error text when it is not one; success
            // depends only on an empty error.
            gameCenterAuthCallback(res as string ?? err, string.IsNullOrEmpty(err));
            gameCenterAuthCallback = null;
        });
    }

    public void ManageFriend(string action, string friendsId, string selectedReward, OnServerAnswerCallback answerCallback)
    {
        if (handleGuest(answerCallback))
            return;

        var deviceId = Updater.Instance.PlatformManager.DeviceId;
        var username = Updater.Instance.PlatformManager.UsernameForFriends;
        // Payload is deviceId;username;portrait, with the portrait padded to two digits (7 becomes
        // 07); Options must exist.
        var payload = deviceId + ";" + username + ";" + this.Options.Portrait.ToString("D2");

        this.answerCallback = answerCallback;
        storage.ManageFriend(action, friendsId, selectedReward, payload, onRequestDone);
    }

    public static string FriendToFriendsId(string friend)
    {
        // Ordinal ordering makes both players build the same id: user b with friend a and user a
        // with friend b both give a#b.
        int diff = string.CompareOrdinal(Instance.storage.UserId, friend);
        if (diff > 0)
            return friend + "#" + Instance.storage.UserId;
        if (diff < 0)
            return Instance.storage.UserId + "#" + friend;

        // Identical ids return null.
        return null; // it's yourself!
    }

    public void NewUser()
    {
        CurrentMetaData = null;
        storage.MetaData = null;
        ReceivedServerSave = false;
        // The next server game update is applied with force, through ReplaceCoreGame.
        forceOverride = true;
    }
}
