using Newtonsoft.Json;
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

/// <summary>
/// Keeps the player's ids, the current core and event games, the cached meta and premium inventory
/// and the local save. Every server call is handed to the RemoteStorage on the same GameObject.
/// </summary>
public class BaseStorage : MonoBehaviour {

    /// <summary>
    /// A wrapped save as it is written locally and sent to the server. The games are Json.NET
    /// GameModels, gzipped and base64 encoded; a missing game is null. Times are milliseconds since
    /// 1970 (UTC) as strings; LastModifiedEvent is null when no event game is saved.
    /// </summary>
    public class SaveWrapper {
        public string CurrentTime;
        public string LastModified;
        public string LastModifiedEvent;
        public string CoreGame;
        public string EventGame;
    }

    public class ZipWrapper {
        public string UnzippedString;
        public string ZippedString;
    }

    RemoteStorage remoteStorage;
    string userId;

    public RemoteStorage RemoteStorage {
        get {
            if (remoteStorage == null) {
                remoteStorage = GetComponent<RemoteStorage>();
            }
            return remoteStorage;
        }
    }

    public LocalStorage LocalStorage { get; private set; }

    /// <summary>
    /// True until a meta refresh succeeds; RemoteStorage sets it again on errors that are not retried.
    /// </summary>
    public bool OutdatedMeta { get; set; }

    public object CurrentStoreObject { get; set; }
    public object CurrentEventObject { get; set; }
    public object OverridenStoreObject { get; set; }

    public MetaManager.MetaData MetaData { get; set; }
    public PremiumManager.PremiumInventory PremiumData { get; set; }

    public string UserId {
        get { return userId; }
        set { userId = value; RemoteStorage.UserId = value; }
    }

    public string UserName {
        get { return RemoteStorage.UserName; }
        set { RemoteStorage.UserName = value; }
    }

    public string GameAuthToken {
        get { return RemoteStorage.GameAuthToken; }
        set { RemoteStorage.GameAuthToken = value; }
    }

    /// <summary>
    /// A user id of "0" or none is a guest, as in RemoteStorage.IsInvalidUserData.
    /// </summary>
    public bool IsGuest {
        get { return string.IsNullOrEmpty(userId) || userId.Equals("0"); }
    }

    public bool IsConnectedProperly { get { return RemoteStorage.IsConnectedProperly; } }
    public bool IsInternetReachable { get { return RemoteStorage.IsInternetReachable; } }
    public bool PendingNonBlockingCalls { get { return RemoteStorage.PendingNonBlockingCalls; } }

    void Awake() {
        LocalStorage = new LocalStorage();
        OutdatedMeta = true;
    }

    void Start() {
        // Only the SOLVETRA auth path enables local data once the account is read.
        if (!Updater.IsSOLVETRA) {
            LocalStorage.EnableLocalData();
        }
    }

    #region games
    /// <summary>
    /// Reads the local save (or the server save when fromServer is set) and sets the current core
    /// and event objects at once; the callback always comes on a later frame.
    /// </summary>
    public void Load(OnLoadDoneCallback callback, bool fromServer) {
        if (fromServer) {
            StartCoroutine(RemoteStorage.DoLoad((coreGame, eventGame, secondsBehind, secondsBehindEvent, error) => {
                if (error == null) {
                    CurrentStoreObject = coreGame;
                    CurrentEventObject = eventGame;
                }
                callback(coreGame, eventGame, secondsBehind, secondsBehindEvent, error);
            }));
            return;
        }

        float seconds, secondsEvent;
        string loadError = LocalStorage.Load(this, out seconds, out secondsEvent);
        GameModel core = LocalStorage.CoreGame;
        GameModel evt = LocalStorage.EventGame;
        CurrentStoreObject = core;
        CurrentEventObject = evt;
        StartCoroutine(nextFrame(() => callback(core, evt, seconds, secondsEvent, loadError)));
    }

    /// <summary>
    /// The given games become the current ones and are written locally. With saveRemote the same
    /// wrapped save goes to the server and the callback gets its answer; otherwise the callback
    /// comes on the next frame, or before returning when immediate is set.
    /// </summary>
    public void Save(GameModel coreGame, GameModel eventGame, OnSaveDoneCallback callback = null, bool immediate = false, bool saveRemote = false) {
        CurrentStoreObject = coreGame;
        CurrentEventObject = eventGame;

        string wrappedSave = null;
        string error = null;
        try {
            SaveWrapper wrapper = new SaveWrapper();
            SyncPopulateWrapperForSave(wrapper, coreGame, eventGame);
            wrappedSave = JsonConvert.SerializeObject(wrapper);
            error = LocalStorage.Save(wrappedSave, coreGame, eventGame);
        }
        catch (Exception ex) {
            error = ex.Message;
        }

        OnSaveDoneCallback done = e => {
            if (callback != null) {
                callback(e);
            }
        };
        if (saveRemote && wrappedSave != null) {
            StartCoroutine(RemoteStorage.DoSaveFromWrappedSave(wrappedSave, e => done(e ?? error)));
        }
        else if (immediate) {
            done(error);
        }
        else {
            StartCoroutine(nextFrame(() => done(error)));
        }
    }

    /// <summary>
    /// Writes the current games to the local backup file before they override the server's.
    /// </summary>
    public void BackupCurrentStoreObject() {
        SaveWrapper wrapper = new SaveWrapper();
        SyncPopulateWrapperForSave(wrapper, CurrentStoreObject as GameModel, CurrentEventObject as GameModel);
        LocalStorage.Backup(JsonConvert.SerializeObject(wrapper));
    }

    /// <summary>
    /// Options are always kept locally; the server gets all of them whenever the player is
    /// registered, since the next start takes the server's. A local-only save does not call back.
    /// </summary>
    public void SaveOptions(Options options, bool remote, OnDoneCallback callback) {
        LocalStorage.SaveOptions(options);
        if (!IsGuest) {
            StartCoroutine(RemoteStorage.DoSaveOptions(options, callback));
        }
    }
    #endregion games

    #region wrappers
    /// <summary>
    /// Returns an error text or null. A server save may hold a game as plain JSON instead of
    /// zipped base64.
    /// </summary>
    public string UnwrapSave(SaveWrapper wrapper, out GameModel coreGame, out GameModel eventGame, bool fromServer) {
        coreGame = null;
        eventGame = null;
        try {
            coreGame = unwrapGame(wrapper.CoreGame, fromServer);
            eventGame = unwrapGame(wrapper.EventGame, fromServer);
        }
        catch (Exception ex) {
            coreGame = eventGame = null;
            return ex.Message;
        }
        return null;
    }

    GameModel unwrapGame(string data, bool fromServer) {
        if (string.IsNullOrEmpty(data)) {
            return null;
        }
        string json = !fromServer || IsBase64String(data) ? Unzip(data) : data;
        return JsonConvert.DeserializeObject<GameModel>(json);
    }

    public void SyncPopulateWrapperForSave(SaveWrapper wrapper, GameModel coreGame, GameModel eventGame) {
        string now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        wrapper.CurrentTime = wrapper.LastModified = now;
        wrapper.LastModifiedEvent = eventGame != null ? now : null;
        wrapper.CoreGame = coreGame != null ? zip(JsonConvert.SerializeObject(coreGame)) : null;
        wrapper.EventGame = eventGame != null ? zip(JsonConvert.SerializeObject(eventGame)) : null;
    }

    /// <summary>
    /// Fills the wrapper, then yields one frame before the caller sends it.
    /// </summary>
    public IEnumerator PopulateWrapperForSave(SaveWrapper wrapper, GameModel coreGame, GameModel eventGame) {
        SyncPopulateWrapperForSave(wrapper, coreGame, eventGame);
        yield return null;
    }

    public void SyncZip(ZipWrapper wrapper) {
        wrapper.ZippedString = zip(wrapper.UnzippedString);
    }

    static string zip(string text) {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        using (MemoryStream output = new MemoryStream()) {
            using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress)) {
                gzip.Write(bytes, 0, bytes.Length);
            }
            return Convert.ToBase64String(output.ToArray());
        }
    }

    public string Unzip(string zipped) {
        using (GZipStream gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(zipped)), CompressionMode.Decompress))
        using (StreamReader reader = new StreamReader(gzip, Encoding.UTF8)) {
            return reader.ReadToEnd();
        }
    }

    public static bool IsBase64String(string s) {
        int written;
        return s.Length % 4 == 0 && Convert.TryFromBase64String(s, new byte[s.Length], out written);
    }

    /// <summary>
    /// Null when the text is no MetaData. A save the meta carries is unwrapped into CoreGame and
    /// EventGame.
    /// </summary>
    public MetaManager.MetaData DeserializeMeta(string json) {
        try {
            MetaManager.MetaData meta = JsonConvert.DeserializeObject<MetaManager.MetaData>(json);
            if (meta != null && meta.SavegameData != null) {
                GameModel coreGame;
                GameModel eventGame;
                string error = UnwrapSave(meta.SavegameData, out coreGame, out eventGame, true);
                if (error != null) {
                    Debug.Log("Failed to unwrap server save: " + error);
                    return null;
                }
                meta.CoreGame = coreGame;
                meta.EventGame = eventGame;
            }
            return meta;
        }
        catch (Exception ex) {
            Debug.Log("Failed to read meta: " + ex.Message);
            return null;
        }
    }

    public PremiumManager.PremiumInventory DeserializeInventory(string json) {
        try {
            return JsonConvert.DeserializeObject<PremiumManager.PremiumInventory>(json);
        }
        catch (Exception ex) {
            Debug.Log("Failed to read inventory: " + ex.Message);
            return null;
        }
    }
    #endregion wrappers

    #region server calls
    public void RefreshMeta(OnDoneCallback callback) {
        StartCoroutine(RemoteStorage.DoRefreshMeta((result, error) => {
            if (string.IsNullOrEmpty(error) && result != null) {
                OutdatedMeta = false;
            }
            callback(result, error);
        }));
    }

    public void RefreshPremium(OnDoneCallback callback) {
        StartCoroutine(RemoteStorage.DoRefreshPremium(callback));
    }

    public void BuyPremiumProduct(string productId, OnDoneCallback callback) {
        StartCoroutine(RemoteStorage.DoBuyPremiumProduct(productId, callback));
    }

    public void BuyPremiumProductNonBlocking(string productId, int count, int price, OnDoneCallback callback) {
        StartCoroutine(RemoteStorage.DoBuyPremiumProductNonBlocking(productId, count, price, callback));
    }

    // The model passed in becomes the current object of its game type, which RemoteStorage reads.
    void setCurrentGame(string gameType, GameModel model) {
        if (gameType.Equals("CoreGame")) {
            CurrentStoreObject = model;
        }
        else {
            CurrentEventObject = model;
        }
    }

    public void ResetGame(GameModel model, string gameType, bool skipReset, bool bonusVideo, bool bonusGems, OnDoneCallback callback) {
        setCurrentGame(gameType, model);
        StartCoroutine(RemoteStorage.DoResetGame(gameType, skipReset, bonusVideo, bonusGems, callback));
    }

    public void RerollResetGame(string gameType, int minRewardIndex, OnDoneCallback callback) {
        StartCoroutine(RemoteStorage.DoRerollResetGame(gameType, minRewardIndex, callback));
    }

    public void RollResetGame(GameModel model, string gameType, int minRewardIndex, OnDoneCallback callback) {
        setCurrentGame(gameType, model);
        StartCoroutine(RemoteStorage.DoRollResetGame(gameType, minRewardIndex, callback));
    }

    public void ResetMeta(GameModel coreModel, bool premium, bool noReset, OnDoneCallback callback) {
        CurrentStoreObject = coreModel;
        StartCoroutine(RemoteStorage.DoResetMeta(premium, noReset, callback));
    }

    public void UpgradeBlueprint(string blueprintId, int count, int lorePrice, OnDoneCallback callback) {
        StartCoroutine(RemoteStorage.DoUpgradeBlueprint(blueprintId, count, lorePrice, callback));
    }

    public void SellBlueprint(string blueprintId, int loreReward, OnDoneCallback callback) {
        StartCoroutine(RemoteStorage.DoSellBlueprint(blueprintId, loreReward, callback));
    }

    public void SplitBlueprint(string blueprintId, string productName, OnDoneCallback callback) {
        StartCoroutine(RemoteStorage.DoSplitBlueprint(blueprintId, productName, callback));
    }

    public void MergeBlueprints(string blueprintId1, string blueprintId2, OnDoneCallback callback) {
        StartCoroutine(RemoteStorage.DoMergeBlueprints(blueprintId1, blueprintId2, callback));
    }

    public void UseItem(string itemName, string gameType, GameModel model, int count, int price, OnDoneCallback callback) {
        setCurrentGame(gameType, model);
        StartCoroutine(RemoteStorage.DoUseItem(itemName, gameType, count, price, callback));
    }

    public void OpenBoosterPackReward(string boosterId, int index, bool payWithGems, string promotion, OnDoneCallback callback) {
        StartCoroutine(RemoteStorage.DoOpenBoosterPackReward(boosterId, index, payWithGems, promotion, callback));
    }

    public void DiscardBoosterPack(string boosterId, OnDoneCallback callback) {
        StartCoroutine(RemoteStorage.DoDiscardBoosterPack(boosterId, callback));
    }

    /// <summary>
    /// The local save is wiped once the server has reset the account.
    /// </summary>
    public void ExecuteHardReset(OnDoneCallback callback) {
        StartCoroutine(RemoteStorage.DoExecuteHardReset((result, error) => {
            if (string.IsNullOrEmpty(error)) {
                LocalStorage.ClearLocalData();
            }
            callback(result, error);
        }));
    }

    public void Register(string platformName, string deviceId, string identityId, string userName, string userBucket, GameModel coreModel, OnDoneCallback callback) {
        CurrentStoreObject = coreModel;
        StartCoroutine(RemoteStorage.DoRegister(platformName, deviceId, identityId, userName, userBucket, (result, error) => {
            // What a guest chose was kept only locally: the next options save sends it to the new
            // account.
            if (string.IsNullOrEmpty(error) && LocalStorage.LocalOptions != null) {
                LocalStorage.LocalOptions.ChangedSinceSave = true;
            }
            callback(result, error);
        }));
    }

    public void ValidateIAP(string orderInfo, string androidProductId, string transactionId, string purchaseJson, OnDoneCallback callback) {
        StartCoroutine(RemoteStorage.DoValidateIAP(orderInfo, androidProductId, transactionId, purchaseJson, callback));
    }

    public void GameCenterAuth(string gameCenterId, string identityId, string authToken, OnDoneCallback callback) {
        StartCoroutine(RemoteStorage.DoGameCenterAuth(gameCenterId, identityId, authToken, callback));
    }

    public void ManageFriend(string action, string friendsId, string selectedReward, string userData, OnDoneCallback callback) {
        StartCoroutine(RemoteStorage.DoManageFriend(action, friendsId, selectedReward, userData, callback));
    }
    #endregion server calls

    IEnumerator nextFrame(Action action) {
        yield return null;
        action();
    }
}

/// <summary>
/// The local save under persistentDataPath: savegame.dat holds the wrapped core and event game
/// (BaseStorage.SaveWrapper as JSON), options.dat the Options as JSON, savegame.bak the backup.
/// Nothing is written before EnableLocalData, so another account's save is never overwritten.
/// </summary>
public class LocalStorage {
    bool enabled;

    string savePath { get { return string.Format(@"{0}/savegame.dat", Application.persistentDataPath); } }
    string optionsPath { get { return string.Format(@"{0}/options.dat", Application.persistentDataPath); } }
    string backupPath { get { return string.Format(@"{0}/savegame.bak", Application.persistentDataPath); } }

    /// <summary>
    /// The games as last read or written here; null when there is no local save.
    /// </summary>
    public GameModel CoreGame { get; private set; }
    public GameModel EventGame { get; private set; }
    public Options LocalOptions { get; private set; }

    public void EnableLocalData() {
        enabled = true;
    }

    public void ClearLocalData() {
        File.Delete(savePath);
        File.Delete(optionsPath);
        File.Delete(backupPath);
        CoreGame = EventGame = null;
        LocalOptions = null;
    }

    /// <summary>
    /// Reads the options and the save; returns an error text or null. The seconds are the time since
    /// each game was last saved.
    /// </summary>
    public string Load(BaseStorage storage, out float secondsSinceLastSave, out float secondsSinceLastSaveEvent) {
        secondsSinceLastSave = secondsSinceLastSaveEvent = 0;
        CoreGame = EventGame = null;
        try {
            LocalOptions = File.Exists(optionsPath) ? JsonConvert.DeserializeObject<Options>(File.ReadAllText(optionsPath)) : null;
            if (!File.Exists(savePath)) {
                return null;
            }
            BaseStorage.SaveWrapper wrapper = JsonConvert.DeserializeObject<BaseStorage.SaveWrapper>(File.ReadAllText(savePath));
            GameModel coreGame;
            GameModel eventGame;
            string error = storage.UnwrapSave(wrapper, out coreGame, out eventGame, false);
            if (error != null) {
                return error;
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            secondsSinceLastSave = (now - long.Parse(wrapper.LastModified)) / 1000.0f;
            if (eventGame != null) {
                secondsSinceLastSaveEvent = (now - long.Parse(wrapper.LastModifiedEvent)) / 1000.0f;
            }
            CoreGame = coreGame;
            EventGame = eventGame;
        }
        catch (Exception ex) {
            return ex.Message;
        }
        return null;
    }

    public string Save(string wrappedSave, GameModel coreGame, GameModel eventGame) {
        if (!enabled) {
            return null;
        }
        try {
            File.WriteAllText(savePath, wrappedSave);
        }
        catch (Exception ex) {
            return ex.Message;
        }
        CoreGame = coreGame;
        EventGame = eventGame;
        return null;
    }

    public void SaveOptions(Options options) {
        LocalOptions = options;
        write(optionsPath, JsonConvert.SerializeObject(options));
    }

    public void Backup(string wrappedSave) {
        write(backupPath, wrappedSave);
    }

    void write(string path, string text) {
        if (!enabled) {
            return;
        }
        try {
            File.WriteAllText(path, text);
        }
        catch (Exception ex) {
            Debug.Log("Failed to write " + path + ": " + ex.Message);
        }
    }
}
