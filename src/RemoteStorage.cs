/*
 * Talks to the game's HTTP backend for one signed-in player. It loads and saves the wrapped
 * savegame and runs server-side actions on meta data, premium inventory, blueprints, booster
 * packs, resets, purchases and friends. Most public coroutines follow one path: wait until the
 * non-blocking queue is empty, build a JSON body by hand, add identity headers, send, classify the
 * response with handleError (which may start one retry as a fresh coroutine), then deserialize
 * through BaseStorage and report through a callback. Upgrades, sales, product purchases and item
 * uses instead change local state at once, are queued and merged, are sent one at a time, and are
 * all rolled back by clearQueue when one fails.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnbiasedTimeManager;
using UnityEngine.UI;
using MIDEVIA;
using Debug = UnityEngine.Debug;

/// <summary>
/// Delivers a load result: the core and event models unwrapped from the server save, the seconds
/// since each was last modified, and an error text that is null on success and also when the server
/// has no savegame.
/// </summary>
public delegate void OnLoadDoneCallback(GameModel CoreGame, GameModel EventGame, float SecondsBehind, float SecondsBehindEvent, string error);
public delegate void OnSaveDoneCallback(string error);
/// <summary>
/// Shared completion signature. Result is usually meta data or premium inventory deserialized from
/// the response, and error is null when the call succeeded.
/// </summary>
public delegate void OnDoneCallback(object result, string error);

/// <summary>
/// Expects a BaseStorage on the same GameObject, looked up in Awake; every request relies on it to
/// wrap snapshots and to deserialize replies.
/// </summary>
public class RemoteStorage : MonoBehaviour {

    /// <summary>
    /// Seconds a queued call waits before sending, so that repeats arriving inside that window can
    /// merge into the still-unsent entry.
    /// </summary>
    const float NONBLOCKING_CALL_WAIT_TIME = 1f; 
    /// <summary>
    /// Poll interval in seconds used by every blocking call while it waits for the non-blocking
    /// queue to drain.
    /// </summary>
    const float CALL_WAIT_TIME = .1f;
    /// <summary>
    /// When set, and always in the editor, Awake swaps every endpoint for its test counterpart.
    /// </summary>
    public bool UseTestEnvironment;

    /// <summary>
    /// Production endpoints. Awake may overwrite all of them, so requests read them only after
    /// Awake has run.
    /// </summary>
    string SAVE_URL = "https://api.gamebackend.example/mobile/save";
    string LOAD_URL = "https://api.gamebackend.example/mobile/load";
    string REGISTER_URL = "https://api.gamebackend.example/mobile/register";
    string VALIDATEIAP_URL = "https://api.gamebackend.example/mobile/validateiap";
    string LOADPREMIUM_URL = "https://api.gamebackend.example/mobile/loadpremium";
    string PURCHASEITEM_URL = "https://api.gamebackend.example/mobile/purchaseitem";
    string LOADMETA_URL = "https://api.gamebackend.example/mobile/loadmeta";
    string SAVEOPTIONS_URL = "https://api.gamebackend.example/mobile/saveoptions";
    string RESETGAME_URL = "https://api.gamebackend.example/mobile/resetgame";
    string RESETMETA_URL = "https://api.gamebackend.example/mobile/resetmeta";
    string UPDATEBLUEPRINT_URL = "https://api.gamebackend.example/mobile/updateblueprint";
    string USEITEM_URL = "https://api.gamebackend.example/mobile/useitem";
    string UPDATEBOOSTERPACK_URL = "https://api.gamebackend.example/mobile/updateboosterpack";
    string HARDRESET_URL = "https://api.gamebackend.example/mobile/hardreset";
    string GAMECENTERAUTH_URL = "https://api.gamebackend.example/mobile/gamecenterauth";
    string MANAGEFRIENDS_URL = "https://api.gamebackend.example/mobile/managefriends";

    /// <summary>
    /// Identity sent by setHeader with every request; IsInvalidUserData rejects an empty id, an
    /// empty token or the id "0".
    /// </summary>
    public string UserId;
    public string UserName;
    public string GameAuthToken;

    /// <summary>
    /// Outcome of the last classified response: handleError sets it on a reported error and clears
    /// it on success. Because shouldRetry is derived from its previous value, a request is retried
    /// at most once in a row: the first failure retries, and a second one in a row is reported.
    /// </summary>
    bool hadError = false;

    /// <summary>
    /// Pending optimistic operations in send order. Only the head is ever sent, and while the list
    /// is non-empty every blocking call waits.
    /// </summary>
    List<NonBlockingQueueEntry> NonBlockingQueue = new List<NonBlockingQueueEntry>();
    /// <summary>
    /// One wrapper instance reused by every call that snapshots a savegame; each caller serializes
    /// it right after filling it, so the next call may refill it.
    /// </summary>
    BaseStorage.SaveWrapper wrapper = new BaseStorage.SaveWrapper();
    BaseStorage baseStorage;
    /// <summary>
    /// One optimistic server call. Parameters holds its arguments plus what clearQueue needs to
    /// undo it locally. Request stays null until the entry reaches the head and is prepared; a
    /// non-null Request marks it as in flight and closed to merging.
    /// </summary>
    private class NonBlockingQueueEntry {
        /// <summary>
        /// SellBlueprint has no merge case, so every sale becomes its own entry.
        /// </summary>
        public enum ActionType { UpgradeBlueprint,
            SellBlueprint, BuyPremiumProduct, UseItem
        }
        public ActionType Action;
        public Dictionary<string, object> Parameters;
        public UnityWebRequest Request;
    }

    #region public functions
    /// <summary>
    /// Reachability is taken from whether the unbiased time source failed, not from a network
    /// probe.
    /// </summary>
    public bool IsInternetReachable {
        get {
            return !UnbiasedTime.Instance.failed;
        }
    }

    /// <summary>
    /// False after any reported error until a later response is classified as successful.
    /// </summary>
    public bool IsConnectedProperly {
        get {
            return !hadError && IsInternetReachable;
        }
    }

    public bool SavegameIntegrityError {
        get; set;
    }

    /// <summary>
    /// Blocking calls poll this so they never send while an optimistic call is queued or in flight.
    /// It turns false only when the queue is emptied by successful sends or by clearQueue.
    /// </summary>
    public bool PendingNonBlockingCalls {
        get {
            return NonBlockingQueue.Count > 0;
        }
    }

    /// <summary>
    /// Must run before any request, because it resolves the BaseStorage used for every response and
    /// picks the endpoint set.
    /// </summary>
    public void Awake() {
        SavegameIntegrityError = false;
        
        baseStorage = GetComponent<BaseStorage>();

        // The editor check means editor sessions use the test endpoints even when the flag is off.
        if (UseTestEnvironment || Application.isEditor) {
            Debug.Log("Using Test Environment!");
            SAVE_URL = "https://api.gamebackend.example/test/save";
            LOAD_URL = "https://api.gamebackend.example/test/load";
            REGISTER_URL = "https://api.gamebackend.example/test/register";
            VALIDATEIAP_URL = "https://api.gamebackend.example/test/validateiap";
            LOADPREMIUM_URL = "https://api.gamebackend.example/test/loadpremium";
            PURCHASEITEM_URL = "https://api.gamebackend.example/test/purchaseitem";
            LOADMETA_URL = "https://api.gamebackend.example/test/loadmeta";
            SAVEOPTIONS_URL = "https://api.gamebackend.example/test/saveoptions";
            RESETGAME_URL = "https://api.gamebackend.example/test/resetgame";
            RESETMETA_URL = "https://api.gamebackend.example/test/resetmeta";
            UPDATEBLUEPRINT_URL = "https://api.gamebackend.example/test/updateblueprint";
            USEITEM_URL = "https://api.gamebackend.example/test/useitem";
            UPDATEBOOSTERPACK_URL = "https://api.gamebackend.example/test/updateboosterpack";
            HARDRESET_URL = "https://api.gamebackend.example/test/hardreset";
            GAMECENTERAUTH_URL = "https://api.gamebackend.example/test/gamecenterauth";
            MANAGEFRIENDS_URL = "https://api.gamebackend.example/test/managefriends";
        }
    }

    /// <summary>
    /// Adds the identity headers and a 20 second timeout. The username comes from the platform
    /// manager, not from the UserName field; it defaults to "unnamed" and is URL-escaped as UTF-8
    /// so non-ASCII names survive in a header. A missing token is sent as "None".
    /// </summary>
    void setHeader(UnityWebRequest request) {
        request.SetRequestHeader("userid", UserId);

        string username = Updater.Instance.PlatformManager.Username ?? "unnamed";
        request.SetRequestHeader("username", WWW.EscapeURL(username, Encoding.UTF8));
        request.SetRequestHeader("gameauthtoken", GameAuthToken ?? "None");
        request.SetRequestHeader("Content-Type", "application/json");
        request.timeout = 20;
    }

    /// <summary>
    /// Classifies a finished request and returns a user-facing error text, or null when it counts
    /// as a success. 200 and 201 pass, and so does any 404, which callers treat as "no savegame".
    /// shouldRetry ends true only for a first failure that is not an integrity, authentication or
    /// local error; whenever it ends false, the meta data is marked outdated.
    /// </summary>
    string handleError(UnityWebRequest request, string functionName, out bool shouldRetry) {
        shouldRetry = false;
        // The body may be absent, so it is read defensively; every substring check below runs on
        // this text.
        string responseText = request.downloadHandler != null ? request.downloadHandler.text : string.Empty;

        // Important: 200 & 201 are permitted response codes.
        // Always handle extra cases if the responsecode can be wrong due to bad servers
        if (request.isNetworkError || request.responseCode >= 400 || (responseText.Equals("null") && !functionName.Equals("Save")) || responseText.Contains("errorMessage")) {
            // The outer test treats a literal "null" body as an error for every function except
            // Save, and any body containing "errorMessage" as an error even under a 2xx code. A
            // 404 is then let through as a success so callers can treat it as a missing savegame.
            if (request.responseCode != 404) //ignore savegame not found - we just deal with it
            {
                // A first failure after a success retries, and a failure right after another
                // reported failure does not. Example: a 500 with hadError false retries; the
                // retry's 500 finds hadError true and goes back to the caller.
                shouldRetry = !hadError;

                string theError = "Code " + request.responseCode + ": ";
                // A conflict code or an "expired client" body marks the local savegame as out of
                // step with the server. Within this class only Awake clears the flag again.
                if (request.responseCode == 409 || responseText.Contains("expired client")) {
                    theError += "Savegame integrity violation!";
                    SavegameIntegrityError = true;
                    shouldRetry = false;
                }
                else if (request.responseCode == 403 || responseText.Contains("auth error")) {
                    // Authentication failures are final; off mobile the message tells the player
                    // to log out and log in again on the hosting web platform.
                    theError += "Authentication failed!";
                    if(!Application.isMobilePlatform) {
                        theError += "\nPlease get a correct auth token by logging out and re-login to Kongregate";
                    }
                    shouldRetry = false;
                }

                else if (request.responseCode == 500) {
                    // A 500 keeps the first-failure retry.
                    theError += "Unhandled server error!";
                }

                else if (request.responseCode == 404 && !Application.isMobilePlatform) {
                    //ignore savegame not found - we just deal with it
                    shouldRetry = false;
                }
                else if (request.responseCode == 0) {
                    // Code 0 means no HTTP response arrived. It never retries, and below it
                    // neither sets hadError nor is reported to tracking.
                    theError += "Local error! Please check your internet connection!";
                    shouldRetry = false;
                }
                else if (responseText.Contains("Task timed out")) {
                    // Timeout and edge-network texts in the body keep the retry, since such
                    // failures pass after a few seconds.
                    theError += "Server timed out. Please try again in a few seconds.";
                }
                else if (responseText.Contains("CloudFront")) {
                    theError += "CloudFront connection problem. Please try again in a few seconds.";
                }
                else {
                    // Anything else carries the raw body so the player sees what the server sent.
                    theError += "Unhandled response!\n" + responseText;
                }
                // Only responses that reached the server set hadError, are logged, go to tracking
                // and get the transport error text appended.
                if (request.responseCode != 0) {
                    Debug.Log("Received error response: " + theError);

                    hadError = true;

                    Tracking.Manager.TrackException(functionName + ": " + theError);

                    theError += "\n" + request.error;
                }

                if (!shouldRetry) {
                    // Any final error leaves the meta data marked outdated so it is fetched again
                    // later.
                    baseStorage.OutdatedMeta = true;
                }

                return theError;
            }
        }
        // Reaching here means success or a 404, which allows one retry again for the next failure.
        hadError = false;
        return null;
    }

    string validateHash(string wrappedSave, out GameModel coreGame, out GameModel eventGame) {
        coreGame = null;
        eventGame = null;
        return null;
    }


    /// <summary>
    /// "0" counts as no user, alongside an empty id or token; most calls then report "invalid user"
    /// without sending anything.
    /// </summary>
    public bool IsInvalidUserData() {
        return String.IsNullOrEmpty(UserId) || String.IsNullOrEmpty(GameAuthToken) || UserId.Equals("0");
    }

    /// <summary>
    /// Fetches the wrapped savegame. The callback is the only completion signal: on a retry this
    /// coroutine ends while a new one on this component carries the same callback, so a caller
    /// yielding on it resumes early. A 404 yields null models, zero seconds and a null error.
    /// </summary>
    public IEnumerator DoLoad(OnLoadDoneCallback callback) {
        if(IsInvalidUserData()) {
            callback(null, null, 0, 0, "invalid user");
            yield break;
        }

        GameModel loadCore = null;
        GameModel loadEvent = null;
        string error = null;
        float secondsSinceLastSession = 0;
        float secondsSinceLastSessionEvent = 0;

        // Waits so the loaded state already includes every queued optimistic change the server
        // accepted.
        while (PendingNonBlockingCalls) {
            yield return new WaitForSeconds(CALL_WAIT_TIME);
        }

        UnityEngine.Debug.Log("RemoteLoad");
        Stopwatch timer = Stopwatch.StartNew();

        UnityWebRequest request = UnityWebRequest.Get(LOAD_URL);

        setHeader(request);
        yield return request.SendWebRequest();

        timer.Stop();
        timer.Reset();
        timer.Start();
        bool shouldRetry;
        error = handleError(request, "Load",  out shouldRetry);
        Debug.Log("Load response: iserror=" + request.isNetworkError + ", code=" + request.responseCode + ", error" + request.error);

        if(shouldRetry) {
            StartCoroutine(DoLoad(callback));
            yield break;
        }

        // A body that fails to parse becomes the error; the models stay null and the callback
        // still runs.
        if(request.responseCode != 404 && error == null) {
            //test for successful response
            BaseStorage.SaveWrapper sw = null;
            try {
                sw = JsonConvert.DeserializeObject<BaseStorage.SaveWrapper>(request.downloadHandler.text);
            }
            catch (Exception ex) {
                Debug.Log("Failed to Load: " + ex.Message);
                error = ex.Message;
            }

            if (sw != null) {
                timer.Stop();

                // Unwrapping may itself report an error, which replaces the null error; the
                // elapsed times below are computed either way.
                error = baseStorage.UnwrapSave(sw, out loadCore, out loadEvent, true);

                // The server sends timestamps as millisecond strings, so the difference is divided
                // by 1000. Example: CurrentTime "125000" and LastModified "5000" differ by 120000
                // ms, giving 120 seconds behind.
                secondsSinceLastSession = ((long.Parse(sw.CurrentTime) - long.Parse(sw.LastModified)) / 1000.0f);
                secondsSinceLastSessionEvent = ((long.Parse(sw.CurrentTime) - long.Parse(sw.LastModifiedEvent)) / 1000.0f);
            }
        }

        // Reached on every path except a retry, with whatever models and error were gathered.
        callback(loadCore, loadEvent, secondsSinceLastSession, secondsSinceLastSessionEvent, error);
    }

    /// <summary>
    /// Uploads an already wrapped savegame with a plain PUT. Unlike the other calls the callback is
    /// optional, and handleError accepts a literal "null" body for it.
    /// </summary>
    public IEnumerator DoSaveFromWrappedSave(string wrappedSave, OnSaveDoneCallback callback) {
        if (IsInvalidUserData()) {
            if (callback != null) {
                callback("invalid user");
            }
            yield break;
        }


        // Defers the upload by one frame before the queue polling starts.
        yield return null;

        while (PendingNonBlockingCalls) {
            yield return new WaitForSeconds(CALL_WAIT_TIME);
        }

        Debug.Log("RemoteSave");

        UnityWebRequest request = UnityWebRequest.Put(SAVE_URL, wrappedSave);

        setHeader(request);
        yield return request.SendWebRequest();
        //test for successful response
        bool shouldRetry;
        string error = handleError(request, "Save", out shouldRetry);

        if(shouldRetry) {
            Debug.Log("Retry RemoteSave");
            // The retry repeats the same wrapped string, so it uploads the state as it was when
            // first requested.
            StartCoroutine(DoSaveFromWrappedSave(wrappedSave, callback));
            yield break;
        }

        if (callback != null) {
            callback(error);
        }


    }

    /// <summary>
    /// Sends the serialized options with the client version and returns the updated meta data from
    /// the reply. The body is assembled by string concatenation with unquoted field names around
    /// the options serialized by Newtonsoft.Json.
    /// </summary>
    public IEnumerator DoSaveOptions(object options, OnDoneCallback callback) {
        if (IsInvalidUserData()) {
            callback(null, "invalid user");
            yield break;
        }

        string error = null;
        MetaManager.MetaData metaData = null;

        while (PendingNonBlockingCalls) {
            yield return new WaitForSeconds(CALL_WAIT_TIME);
        }

        Stopwatch timer = Stopwatch.StartNew();
        string optionsData = JsonConvert.SerializeObject(options);
        UnityWebRequest request = UnityWebRequest.Put(SAVEOPTIONS_URL, "{ Options: " + optionsData + ", Version: \"" + Constants.Instance.GetFullVersion() + "\"}");
        // UnityWebRequest.Put attaches the body as raw upload data; changing the verb afterwards
        // sends that same body with POST.
        request.method = "POST";
        setHeader(request);
        yield return request.SendWebRequest();
        timer.Stop();
        bool shouldRetry;
        error = handleError(request, "SaveOptions", out shouldRetry);

        if(shouldRetry) {
            StartCoroutine(DoSaveOptions(options, callback));
            yield break;
        }

        //test for successful save
        if (error == null && !string.IsNullOrEmpty(request.downloadHandler.text)) {

            // Only a successful, non-empty reply is parsed; an empty success body leaves both
            // result and error null.
            metaData = baseStorage.DeserializeMeta(request.downloadHandler.text);

            // When parsing yields nothing, the raw body becomes the error so the caller can show
            // it.
            if (metaData == null && error == null) {
                error = request.downloadHandler.text;
            }
        }

        callback(metaData, error);
    }

    /// <summary>
    /// Buys a premium product with a blocking round trip, and the reply is the whole premium
    /// inventory. Nothing changes locally before the answer, unlike DoBuyPremiumProductNonBlocking.
    /// </summary>
    public IEnumerator DoBuyPremiumProduct(string productName, OnDoneCallback doneCallback) {
        if (IsInvalidUserData()) {
            doneCallback(null, "invalid user");
            yield break;
        }

        string error = null;
        PremiumManager.PremiumInventory inventory = null;

        while (PendingNonBlockingCalls) {
            yield return new WaitForSeconds(CALL_WAIT_TIME);
        }

        Stopwatch timer = Stopwatch.StartNew();
        UnityWebRequest request = UnityWebRequest.Put(PURCHASEITEM_URL, "{ProductName: \"" + productName + "\", Version: \"" + Constants.Instance.GetFullVersion() + "\"}");
        request.method = "POST";
        setHeader(request);
        yield return request.SendWebRequest();
        timer.Stop();
        bool shouldRetry;
        error = handleError(request, "PurchaseItem", out shouldRetry);

        if(shouldRetry) {
            StartCoroutine(DoBuyPremiumProduct(productName, doneCallback));
            yield break;
        }

        //test for successful save
        if (error == null && !string.IsNullOrEmpty(request.downloadHandler.text)) {

            inventory = baseStorage.DeserializeInventory(request.downloadHandler.text);

            if (inventory == null && error == null) {
                error = request.downloadHandler.text;
            }
        }

        doneCallback(inventory, error);
    }

    /// <summary>
    /// Reloads the premium inventory, with the same reply handling as the purchase above.
    /// </summary>
    public IEnumerator DoRefreshPremium(OnDoneCallback callback) {

        if (IsInvalidUserData()) {
            callback(null, "invalid user");
            yield break;
        }

        string error = null;
        PremiumManager.PremiumInventory inventory = null;

        while (PendingNonBlockingCalls) {
            yield return new WaitForSeconds(CALL_WAIT_TIME);
        }

        Stopwatch timer = Stopwatch.StartNew();
        UnityWebRequest request = UnityWebRequest.Get(LOADPREMIUM_URL);

        setHeader(request);
        yield return request.SendWebRequest();
        timer.Stop();
        bool shouldRetry;
        error = handleError(request, "LoadPremium", out shouldRetry);

        if(shouldRetry) {
            StartCoroutine(DoRefreshPremium(callback));
            yield break;
        }
        //test for successful save
        if (error == null && !string.IsNullOrEmpty(request.downloadHandler.text)) {

            inventory = baseStorage.DeserializeInventory(request.downloadHandler.text);

            if (inventory == null && error == null) {
                error = request.downloadHandler.text;
            }
        }

        callback(inventory, error);
    }


    /// <summary>
    /// Reloads the meta data from the server with the shared retry and parse steps.
    /// </summary>
    public IEnumerator DoRefreshMeta(OnDoneCallback callback) {
        if (IsInvalidUserData()) {
            callback(null, "invalid user");
            yield break;
        }

        string error = null;
        MetaManager.MetaData metaData = null;


        while (PendingNonBlockingCalls) {
            yield return new WaitForSeconds(CALL_WAIT_TIME); 
        }

        Stopwatch timer = Stopwatch.StartNew();
        UnityWebRequest request = UnityWebRequest.Get(LOADMETA_URL);

        setHeader(request);
        yield return request.SendWebRequest();

        timer.Stop();
        bool shouldRetry;
        error = handleError(request, "LoadMeta", out shouldRetry);
		
		 if(shouldRetry) {
            StartCoroutine(DoRefreshMeta(callback));
            yield break;
        }

        //test for successful save
        if (error == null && !string.IsNullOrEmpty(request.downloadHandler.text)) {

             metaData = baseStorage.DeserializeMeta(request.downloadHandler.text);

            if (metaData == null && error == null) {
                error = request.downloadHandler.text;
            }
        }

        callback(metaData, error);
    }

    /// <summary>
    /// Requests a game reset for gameType and returns the resulting meta data.
    /// </summary>
    public IEnumerator DoResetGame(string gameType, bool skipReset, bool bonusVideo, bool bonusGems, OnDoneCallback callback) {
        if (IsInvalidUserData()) {
            callback(null, "invalid user");
            yield break;
        }

        while (PendingNonBlockingCalls) {
            yield return new WaitForSeconds(CALL_WAIT_TIME);
        }

        string error = null;
        MetaManager.MetaData metaData = null;

        string resetBonus;
        // The flags are ranked: skipReset beats bonusVideo, which beats bonusGems. Example:
        // skipReset false, bonusVideo true and bonusGems true send "Video"; all false send "None".
        if (skipReset)
            resetBonus = "Skip";
        else if (bonusVideo)
            resetBonus = "Video";
        else if (bonusGems)
            resetBonus = "Gems";
        else
            resetBonus = "None";

        Stopwatch timer = Stopwatch.StartNew();
        var jsonString = "{ ActionType: \"Reset\", GameType: \"" + gameType + "\", Version: \"" + Constants.Instance.GetFullVersion() + "\", ResetBonus: \"" + resetBonus + "\"}"; 


        // Reset, reroll and roll all use this one endpoint and differ by ActionType.
        UnityWebRequest request = UnityWebRequest.Put(RESETGAME_URL, jsonString);
        request.method = "POST";

        setHeader(request);
        yield return request.SendWebRequest();

        timer.Stop();
        bool shouldRetry;
        error = handleError(request, "ResetGame", out shouldRetry);

        if(shouldRetry) {
            StartCoroutine(DoResetGame(gameType, skipReset, bonusVideo, bonusGems, callback));
            yield break;
        }
		
        //test for successful save
        if (error == null && !string.IsNullOrEmpty(request.downloadHandler.text)) {

            metaData = baseStorage.DeserializeMeta(request.downloadHandler.text);

            if (metaData == null && error == null) {
                error = request.downloadHandler.text;
            }
        }

        callback(metaData, error);
    }

    /// <summary>
    /// Asks the reset endpoint to reroll, with MinRewardIndex as a bare number; no savegame is
    /// sent.
    /// </summary>
    public IEnumerator DoRerollResetGame(string gameType, int minRewardIndex, OnDoneCallback callback) {
        if (IsInvalidUserData()) {
            callback(null, "invalid user");
            yield break;
        }

        while (PendingNonBlockingCalls) {
            yield return new WaitForSeconds(CALL_WAIT_TIME);
        }


        string error = null;
        MetaManager.MetaData metaData = null;

        Stopwatch timer = Stopwatch.StartNew();

        var jsonString = "{ ActionType: \"Reroll\", GameType: \"" + gameType + "\", MinRewardIndex: " + minRewardIndex + ", Version: \"" + Constants.Instance.GetFullVersion() + "\"}"; 
        UnityWebRequest request = UnityWebRequest.Put(RESETGAME_URL, jsonString);
        request.method = "POST";
        setHeader(request);
        yield return request.SendWebRequest();

        timer.Stop();
        bool shouldRetry;
        error = handleError(request, "RerollResetGame", out shouldRetry);
        
         if(shouldRetry) {
            StartCoroutine(DoRerollResetGame(gameType, minRewardIndex, callback));
            yield break;
        }

        //test for successful save
        if (error == null && !string.IsNullOrEmpty(request.downloadHandler.text)) {

            metaData = baseStorage.DeserializeMeta(request.downloadHandler.text);

            if (metaData == null && error== null) {
                 error = request.downloadHandler.text;
            }
        }

        callback(metaData, error);
    }

    /// <summary>
    /// Like the reroll, but also sends a snapshot of whichever model gameType selects.
    /// </summary>
    public IEnumerator DoRollResetGame(string gameType, int minRewardIndex, OnDoneCallback callback) {
        if (IsInvalidUserData()) {
            callback(null, "invalid user");
            yield break;
        }

        while (PendingNonBlockingCalls) {
            yield return new WaitForSeconds(CALL_WAIT_TIME);
        }


        string error = null;
        MetaManager.MetaData metaData = null;

        // Exactly one model is passed: the core model when gameType is "CoreGame", otherwise the
        // event model, both read from BaseStorage's current objects.
        bool isCore = gameType.Equals("CoreGame");
        GameModel coreModel = isCore?  baseStorage.CurrentStoreObject as GameModel : null;
        GameModel eventModel = !isCore? baseStorage.CurrentEventObject as GameModel : null;

        Stopwatch timer = Stopwatch.StartNew();

        // Fills the shared wrapper synchronously and serializes it before any yield, so no other
        // call can refill it in between.
        baseStorage.SyncPopulateWrapperForSave(wrapper, coreModel, eventModel);
        string savedata = JsonConvert.SerializeObject(wrapper);

        var jsonString = "{ ActionType: \"Roll\", GameType: \"" + gameType + "\", MinRewardIndex: " + minRewardIndex + ", Version: \"" + Constants.Instance.GetFullVersion() + "\", WrappedSave: " + savedata + "}";
        UnityWebRequest request = UnityWebRequest.Put(RESETGAME_URL, jsonString);
        request.method = "POST";
        setHeader(request);
        yield return request.SendWebRequest();

        timer.Stop();
        bool shouldRetry;
        error = handleError(request, "RollResetGame", out shouldRetry);

        if (shouldRetry) {
            StartCoroutine(DoRollResetGame(gameType, minRewardIndex, callback));
            yield break;
        }

        //test for successful save
        if (error == null && !string.IsNullOrEmpty(request.downloadHandler.text)) {

            metaData = baseStorage.DeserializeMeta(request.downloadHandler.text);

            if (metaData == null && error == null) {
                error = request.downloadHandler.text;
            }
        }

        callback(metaData, error);
    }

    /// <summary>
    /// Resets the meta progression and sends a snapshot of the core game only.
    /// </summary>
    public IEnumerator DoResetMeta(bool premium, bool noReset, OnDoneCallback callback) {
        if (IsInvalidUserData()) {
            callback(null, "invalid user");
            yield break;
        }

        while (PendingNonBlockingCalls) {
            yield return new WaitForSeconds(CALL_WAIT_TIME);
        }


        string error = null;
        MetaManager.MetaData metaData = null;

        Stopwatch timer = Stopwatch.StartNew();

        baseStorage.SyncPopulateWrapperForSave(wrapper, baseStorage.CurrentStoreObject as GameModel, null);
        string savedata = JsonConvert.SerializeObject(wrapper);

        string premiumType;
                // premium beats noReset; with neither set the type is "Default".
                if (premium){ 
                    premiumType = "Premium";
                }else if (noReset) {
                    premiumType = "NoReset";
                }else{ 
                    premiumType = "Default";
                }

        var jsonString = "{ WrappedSave: " + savedata + ", ResetType: \"" + premiumType + "\", Version: \"" + Constants.Instance.GetFullVersion() + "\"}";

        UnityWebRequest request = UnityWebRequest.Put(RESETMETA_URL, jsonString);
        request.method = "POST";
        setHeader(request);
        yield return request.SendWebRequest();

        timer.Stop();
        bool shouldRetry;
        error = handleError(request, "ResetMeta", out shouldRetry);
        if(shouldRetry) {
            StartCoroutine(DoResetMeta(premium, noReset, callback));
            yield break;
        }
		
		 
        //test for successful save
        if (error == null && !string.IsNullOrEmpty(request.downloadHandler.text)) {

             metaData = baseStorage.DeserializeMeta(request.downloadHandler.text);       

            if (metaData == null && error == null) {
                error = request.downloadHandler.text;
            }
        }

        callback(metaData, error);
    }

    /// <summary>
    /// Folds a new call into an unsent entry of the same action when their keys match, and reports
    /// whether it did. Upgrades merge per blueprint by adding counts and costs; purchases need
    /// equal name and price and add counts; item uses need equal game type, name and price and add
    /// counts. Example: upgrading blueprint "A" by 1 for 10 lore, then by 2 for 25, leaves one
    /// entry with count 3 and cost 35.
    /// </summary>
    bool mergeNonBlockingCalls(NonBlockingQueueEntry entry, Dictionary<string, object> newCallParameters) {
        switch (entry.Action) {
            case NonBlockingQueueEntry.ActionType.UpgradeBlueprint: {
                    if (entry.Parameters["BlueprintId"].Equals(newCallParameters["BlueprintId"])) {
                        int upgradeCount = (int)entry.Parameters["UpgradeCount"];
                        int loreCost = (int)entry.Parameters["LoreCost"];
                        // The values are boxed ints, so they are unboxed, summed and stored back;
                        // the new parameters dictionary is not kept.
                        entry.Parameters["UpgradeCount"] = upgradeCount + (int) newCallParameters["UpgradeCount"];
                        entry.Parameters["LoreCost"] = loreCost + (int)newCallParameters["LoreCost"];
                        return true;
                    }
                    return false;
                }
            case NonBlockingQueueEntry.ActionType.BuyPremiumProduct: {
                    if (entry.Parameters["ProductName"].Equals(newCallParameters["ProductName"]) &&
                        entry.Parameters["ProductPrice"].Equals(newCallParameters["ProductPrice"])) {
                        int productCount = (int)entry.Parameters["ProductCount"];
                        entry.Parameters["ProductCount"] = productCount + (int)newCallParameters["ProductCount"];
                        
                        return true;
                    }
                    return false;
                }
            case NonBlockingQueueEntry.ActionType.UseItem: {
                    if (entry.Parameters["GameType"].Equals(newCallParameters["GameType"])  &&
                        entry.Parameters["ItemName"].Equals(newCallParameters["ItemName"]) &&
                        entry.Parameters["ItemPrice"].Equals(newCallParameters["ItemPrice"])) {
                        int itemCount = (int)entry.Parameters["ItemCount"];
                        entry.Parameters["ItemCount"] = itemCount + (int)newCallParameters["ItemCount"];
                        // A merged entry keeps the first snapshot, taken before all of its uses.

                        return true;
                    }
                    return false;
                }
            default: {
                    return false;
                }
        }
    }

    /// <summary>
    /// Merges into the first matching unsent entry, otherwise appends. Entries that already have a
    /// Request are being sent and must not change.
    /// </summary>
    void addNonBlockingOperationToQueue(NonBlockingQueueEntry.ActionType actionType, Dictionary<string, object> parameters) {

        for (int i = 0; i < NonBlockingQueue.Count; ++i) {
            NonBlockingQueueEntry entry = NonBlockingQueue[i];

            if (entry.Action == actionType && entry.Request == null) {
                //try to merge
                if (mergeNonBlockingCalls(entry, parameters)) {
                    return;
                }
            }
        }

        NonBlockingQueueEntry newEntry = new NonBlockingQueueEntry();
        newEntry.Action = actionType;
        newEntry.Parameters = parameters;

        NonBlockingQueue.Add(newEntry);
    }

    /// <summary>
    /// Builds the request for the queue head, but only if the head has none yet. A head already in
    /// flight returns null, which tells a second draining coroutine to stop. The entry stays queued
    /// until its send succeeds.
    /// </summary>
    NonBlockingQueueEntry pullAndPrepareNonBlockingOperationFromQueue() {
        if (NonBlockingQueue.Count > 0) {
            NonBlockingQueueEntry retVal = NonBlockingQueue[0];
            if (retVal.Request == null) {
                string url;
                string jsonString;

                switch (retVal.Action) {
                    case NonBlockingQueueEntry.ActionType.UpgradeBlueprint: {
                            url = UPDATEBLUEPRINT_URL;
                            jsonString = "{" + "ActionType: \"Upgrade\", BlueprintId: \"" + retVal.Parameters["BlueprintId"] +
                                "\", UpgradeCount: " + retVal.Parameters["UpgradeCount"] + ", LoreCost: " + retVal.Parameters["LoreCost"] +
                                ", Version: \"" + Constants.Instance.GetFullVersion() + "\"}";
                        }
                        break;
                    case NonBlockingQueueEntry.ActionType.SellBlueprint: {
                            url = UPDATEBLUEPRINT_URL;
                            jsonString = "{" + "ActionType: \"Sell\", BlueprintId: \"" + retVal.Parameters["BlueprintId"] +
                                "\", LoreReward: " + retVal.Parameters["LoreReward"] +
                                ", Version: \"" + Constants.Instance.GetFullVersion() + "\"}";
                        }
                        break;
                    case NonBlockingQueueEntry.ActionType.BuyPremiumProduct: {
                            url = PURCHASEITEM_URL;
                            jsonString = "{" + "ProductName: \"" + retVal.Parameters["ProductName"] + "\", ProductCount: " + retVal.Parameters["ProductCount"] +
                                ", ProductPrice: " + retVal.Parameters["ProductPrice"] + ", Version: \"" + Constants.Instance.GetFullVersion() + "\"}";
                        }
                        break;
                    case NonBlockingQueueEntry.ActionType.UseItem: {
                            url = USEITEM_URL;
                            // The item name sent here is the full product name; WrappedSave is
                            // spliced in as a raw JSON object.
                            jsonString = "{" + " GameType: \"" + retVal.Parameters["GameType"] + "\", ItemName: \"" + retVal.Parameters["ProductName"] + "\", ItemCount: " + retVal.Parameters["ItemCount"] +
                                ", ItemPrice: " + retVal.Parameters["ItemPrice"] + ", Version: \"" + Constants.Instance.GetFullVersion() + "\", WrappedSave: " + 
                                  retVal.Parameters["WrappedSave"] + "}";
                        }
                        break;
                    default: {
                            return null;
                        }

                }
                // Same PUT-then-POST pattern as the blocking calls; storing the request on the
                // entry marks it as in flight.
                UnityWebRequest request = UnityWebRequest.Put(url, jsonString);

                request.method = "POST";
                setHeader(request);
                retVal.Request = request;
                return retVal;
            }
        }
        return null;
    }

    /// <summary>
    /// Drops the head; the only caller passes the entry it just pulled from index 0.
    /// </summary>
    void removeEntryFromQueue(NonBlockingQueueEntry entry) {
        NonBlockingQueue.RemoveAt(0);
    }

    /// <summary>
    /// Restores the game from the snapshot taken just before an item use. ReplaceCoreGame reports
    /// failure as true, so the result is inverted; an unwrap error returns false without replacing
    /// anything.
    /// </summary>
    bool undoCoreGameOperation(NonBlockingQueueEntry entry) {
        BaseStorage.SaveWrapper sw = JsonConvert.DeserializeObject<BaseStorage.SaveWrapper>(entry.Parameters["WrappedSave"] as string);
        GameModel coreModel;
        GameModel eventModel;
        string error = baseStorage.UnwrapSave(sw, out coreModel, out eventModel, false);
        if (!String.IsNullOrEmpty(error)) {
            Debug.Log("Error unwrapping save for undo: " + error);
            return false;
        }

        bool failed = MetaManager.Instance.ReplaceCoreGame(coreModel, eventModel, 0, 0, force: true);
        Debug.Log("Core game undo done: " + !failed);
        return !failed;
    }

    /// <summary>
    /// Rolls back every queued local change, including the entry whose request just failed, then
    /// empties the queue. Each branch mirrors the local change made by the matching public method:
    /// upgrades lower the level and refund lore, sales put the template back and take the reward
    /// away, purchases remove the items and refund currency, and item uses restore a snapshot or
    /// subtract lore and then refund their cost.
    /// </summary>
    void clearQueue() {
        //undo local execution - unsuccessful call
        UnityEngine.Debug.Log("Error for async calls: undo local execution...");
        bool coreGameUndone = false;

        PremiumManager.PremiumInventory inventory = PremiumManager.Instance.CurrentPremiumInventory;
        MetaManager.MetaData metaData = MetaManager.Instance.CurrentMetaData;

        foreach (NonBlockingQueueEntry entry in NonBlockingQueue) {
            // Once one core snapshot has been restored, later UseItem entries restore no snapshot,
            // but still get their currency and inventory refunds.
            if(entry.Action == NonBlockingQueueEntry.ActionType.UseItem) {
                string itemName = entry.Parameters["ItemName"] as string;
                // The reward in minutes drives the lore removal the same way DoUseItem granted it,
                // scaled by the merged count.
                int timeInMin = PremiumManager.GetProductReward(itemName);
                int count = (int) entry.Parameters["ItemCount"];
                if(itemName.StartsWith("LorePack")) {
                    MetaManager.Instance.CurrentMetaData.CurrentLore -= ItemShopContext.CalcLoreForReward(timeInMin) * count;
                } else if (!coreGameUndone) {
                    coreGameUndone = undoCoreGameOperation(entry);
                }

                // Refunds follow the charge order in DoUseItem: video items first, then priced
                // items, then items taken from inventory.
                int price = (int)entry.Parameters["ItemPrice"];
                if(itemName.Contains("Video")) {
                    if(costsPremiumVideo(itemName)) {
                        inventory.IsAdAvailable++;
                    }
                } else if(price > 0) {
                    inventory.PremiumCurrency += price * count;
                } else {
                    inventory.ItemInventory[itemName] += count;
                }

            } else if (entry.Action == NonBlockingQueueEntry.ActionType.BuyPremiumProduct) {
                string productName = entry.Parameters["ProductName"] as string;
                int productCount = (int)entry.Parameters["ProductCount"];
                int productPrice = (int)entry.Parameters["ProductPrice"];
                // Only the part before the first '|' is the credited item, as in
                // DoBuyPremiumProductNonBlocking. Example: "A|B" credited item "A", so item "A" is
                // debited here.
                string[] rewards = productName.Split('|');
                string itemName = rewards[0];
                int currentCount = inventory.ItemInventory.ContainsKey(itemName) ? inventory.ItemInventory[itemName] : 0;
                inventory.ItemInventory[itemName] = currentCount - productCount;
                inventory.PremiumCurrency += productPrice * productCount;
            } else if (entry.Action == NonBlockingQueueEntry.ActionType.UpgradeBlueprint) {
                string blueprintId = entry.Parameters["BlueprintId"] as string;
                int upgradeCount = (int)entry.Parameters["UpgradeCount"];
                int lorePrice = (int)entry.Parameters["LoreCost"];
                metaData.Blueprints[blueprintId].UpgradeLevel -= upgradeCount;
                metaData.CurrentLore += lorePrice;
                // Scoring is refreshed after the level change so the running game sees the
                // restored blueprints.
                Ingame.Instance.CoreModel.Score.OnBlueprintsUpdatedFromServer(MetaManager.Instance.GetBlueprints());
            } else if (entry.Action == NonBlockingQueueEntry.ActionType.SellBlueprint) {
                string blueprintId = entry.Parameters["BlueprintId"] as string;
                int loreReward = (int) entry.Parameters["LoreReward"];
                // "RemovedTemplace" is the key DoSellBlueprint stored the removed template under;
                // that same object is reinserted.
                BlueprintTemplate template = entry.Parameters["RemovedTemplace"] as BlueprintTemplate;
                template.InWorkshop = false;
                metaData.Blueprints.Add(blueprintId, template);
                metaData.CurrentLore -= loreReward;
                // Bumping the meta version signals that the blueprint collection changed.
                MetaManager.Instance.MetaVersion++;
            } else {
                //not supported - skip
            }
        }

        // The queue is emptied even of actions that have no undo branch.
        NonBlockingQueue.Clear();
    }

    /// <summary>
    /// Runs one optimistic call whose local changes were already made. It queues the parameters,
    /// waits NONBLOCKING_CALL_WAIT_TIME so repeats can merge, then drains the queue head by head
    /// until it is empty or the head is already being sent elsewhere. The callback runs only for
    /// invalid user data or a failed or non-"ack" reply; accepted calls report nothing.
    /// </summary>
    IEnumerator DoExecuteNonBlockingCall(NonBlockingQueueEntry.ActionType action, Dictionary<string, object> parameters, OnDoneCallback doneCallback) {
        if (IsInvalidUserData()) {
            doneCallback(null, "invalid user");
            yield break;
        }

        addNonBlockingOperationToQueue(action, parameters);

        // Every caller waits here, so several coroutines may wake for one merged entry; the first
        // finds an unsent head and sends it, the others get null and stop.
        yield return new WaitForSeconds(NONBLOCKING_CALL_WAIT_TIME);
        NonBlockingQueueEntry queueEntry;
        do {
            string error = null;
            queueEntry = pullAndPrepareNonBlockingOperationFromQueue();

            // A null entry covers both an empty queue and a head already in flight.
            UnityWebRequest request = queueEntry != null ? queueEntry.Request : null;
            if (request == null) {
                //no more calls
                break;
            }

            yield return request.SendWebRequest();

            //test for successful save
            bool shouldRetry;
            // A retry verdict is not acted on here; any error rolls back the whole queue.
            error = handleError(request, action.ToString(), out shouldRetry);

            string responseText = request.downloadHandler.text != null ? request.downloadHandler.text : string.Empty;
            // Success means exactly the JSON string "ack" with its quotes; any other body, even
            // under a 200, counts as a rejection.
            if (!String.IsNullOrEmpty(error) || !responseText.Equals("\"ack\"")) {

                // Local state is rolled back before the callback sees the server's answer.
                clearQueue();
                object result = null;

                // A rejection without error text carries the server's current inventory or meta
                // data, chosen by action, for the caller to apply.
                if (string.IsNullOrEmpty(error)) {
                    if (action == NonBlockingQueueEntry.ActionType.BuyPremiumProduct) {
                        result = baseStorage.DeserializeInventory(responseText);
                    } else {
                        result = baseStorage.DeserializeMeta(responseText);
                    }

                    if (result == null) {
                        error = request.downloadHandler.text;
                    }
                }

                // Cleared so the next failure may retry again, since the queue that failed no
                // longer exists.
                hadError = false;
                doneCallback(result, error);
                break;
            } else {
                // On "ack" the head is dropped and the loop prepares the next entry, if any.
                removeEntryFromQueue(queueEntry);
            }
        } while (queueEntry != null);
    }

    /// <summary>
    /// Not an iterator, so the level and lore change happen as soon as it is called, before the
    /// returned coroutine starts. Example: count 2 and lorePrice 40 raise the level by 2 and take
    /// 40 lore at once; clearQueue reverses both if the queue fails.
    /// </summary>
    public IEnumerator DoUpgradeBlueprint(string blueprintId, int count, int lorePrice, OnDoneCallback doneCallback) {
        MetaManager.MetaData metaData = MetaManager.Instance.CurrentMetaData;
        metaData.Blueprints[blueprintId].UpgradeLevel += count;
        metaData.CurrentLore -= lorePrice;

        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["BlueprintId"] = blueprintId;
        parameters["UpgradeCount"] = count;
        parameters["LoreCost"] = lorePrice;

        return DoExecuteNonBlockingCall(NonBlockingQueueEntry.ActionType.UpgradeBlueprint, parameters, doneCallback);
    }

    /// <summary>
    /// Also applied at call time: the template leaves the blueprint collection and the lore reward
    /// is granted. The removed object is kept in the parameters so clearQueue can put it back.
    /// </summary>
    public IEnumerator DoSellBlueprint(string blueprintId, int loreReward, OnDoneCallback doneCallback) {
        MetaManager.MetaData metaData = MetaManager.Instance.CurrentMetaData;
        BlueprintTemplate template = metaData.Blueprints[blueprintId];
        template.InWorkshop = false;
        metaData.Blueprints.Remove(blueprintId);
        metaData.CurrentLore += loreReward;

        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["BlueprintId"] = blueprintId;
        parameters["LoreReward"] = loreReward;
        parameters["RemovedTemplace"] = template;

        return DoExecuteNonBlockingCall(NonBlockingQueueEntry.ActionType.SellBlueprint, parameters, doneCallback);
    }


    #region PremiumManager
    /// <summary>
    /// Credits count of the item named before the first '|' and charges price times count at once.
    /// Example: "A|B" with count 3 and price 5 adds 3 of "A" and takes 15 premium currency.
    /// </summary>
    public IEnumerator DoBuyPremiumProductNonBlocking(string productName, int count, int price, OnDoneCallback doneCallback) {
        string[] rewards = productName.Split('|');
        string itemName = rewards[0];
        PremiumManager.PremiumInventory inventory = PremiumManager.Instance.CurrentPremiumInventory;
        int currentCount = inventory.ItemInventory.ContainsKey(itemName) ? inventory.ItemInventory[itemName] : 0;
        inventory.ItemInventory[itemName] = currentCount + count;
        inventory.PremiumCurrency -= price * count;

        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters["ProductName"]   = productName;
        parameters["ProductCount"] = count;
        parameters["ProductPrice"]  = price;

        return DoExecuteNonBlockingCall(NonBlockingQueueEntry.ActionType.BuyPremiumProduct, parameters, doneCallback);
    }

    /// <summary>
    /// Splits a blueprint on the server and returns the new meta data; nothing changes locally
    /// first.
    /// </summary>
    public IEnumerator DoSplitBlueprint(string blueprintId, string productName, OnDoneCallback doneCallback) {
        if (IsInvalidUserData()) {
            doneCallback(null, "invalid user");
            yield break;
        }

        while (PendingNonBlockingCalls) {
            yield return new WaitForSeconds(CALL_WAIT_TIME);
        }


        string error = null;
        MetaManager.MetaData metaData = null;

        Stopwatch timer = Stopwatch.StartNew();
        UnityWebRequest request = UnityWebRequest.Put(UPDATEBLUEPRINT_URL, "{ActionType: \"Split\", BlueprintId: \"" + blueprintId + "\", ProductName: \"" + productName + "\", Version: \"" + Constants.Instance.GetFullVersion() + "\"}");
        request.method = "POST";
        setHeader(request);
        yield return request.SendWebRequest();
        timer.Stop();
        bool shouldRetry;
        error = handleError(request, "SplitBlueprint", out shouldRetry);
        if(shouldRetry) {
            StartCoroutine(DoSplitBlueprint(blueprintId, productName, doneCallback));
            yield break;
        }
		 
        //test for successful save
        if (error == null && !string.IsNullOrEmpty(request.downloadHandler.text)) {
            metaData = baseStorage.DeserializeMeta(request.downloadHandler.text);

            if (metaData == null && error == null) {
                error = request.downloadHandler.text;
            }
        }

        doneCallback(metaData, error);
    }

    /// <summary>
    /// Merges two blueprints on the server, sending the second id as BlueprintIdMerge.
    /// </summary>
    public IEnumerator DoMergeBlueprints(string blueprintId1, string blueprintId2, OnDoneCallback doneCallback) {
        if (IsInvalidUserData()) {
            doneCallback(null, "invalid user");
            yield break;
        }

        while (PendingNonBlockingCalls) {
            yield return new WaitForSeconds(CALL_WAIT_TIME);
        }

        string error = null;
        MetaManager.MetaData metaData = null;

        Stopwatch timer = Stopwatch.StartNew();
        UnityWebRequest request = UnityWebRequest.Put(UPDATEBLUEPRINT_URL, "{ActionType: \"Merge\", BlueprintId: \"" + blueprintId1 + "\", BlueprintIdMerge: \"" + blueprintId2 + "\", Version: \"" + Constants.Instance.GetFullVersion() + "\"}");
        request.method = "POST";
        setHeader(request);

        yield return request.SendWebRequest();
        timer.Stop();
        bool shouldRetry;
        error = handleError(request, "MergeBlueprints", out shouldRetry);
        if(shouldRetry) {
            StartCoroutine(DoMergeBlueprints(blueprintId1, blueprintId2, doneCallback));
            yield break;
        }
		
        //test for successful save
        if (error == null && !string.IsNullOrEmpty(request.downloadHandler.text)) {

            metaData = baseStorage.DeserializeMeta(request.downloadHandler.text);

            if (metaData == null && error == null) {
                error = request.downloadHandler.text;
            }
        }

        doneCallback(metaData, error);
    }

    /// <summary>
    /// Decides whether a video item uses up an ad availability. Off mobile every video item does,
    /// on mobile items starting with "Speed" or "Reset" do not, and none does unless
    /// Updater.IsSOLVETRA holds.
    /// </summary>
    bool costsPremiumVideo(string itemName) {
        return (!Application.isMobilePlatform || (!itemName.StartsWith("Speed") && !itemName.StartsWith("Reset"))) && Updater.IsSOLVETRA;
    }

    /// <summary>
    /// An iterator, so nothing runs until the coroutine starts. It snapshots the chosen model
    /// before changing it, applies the item's effect and cost locally, and only when
    /// Updater.IsSOLVETRA holds queues the server call with that snapshot for undo. Otherwise the
    /// local change stands and no callback runs.
    /// </summary>
    public IEnumerator DoUseItem(string productName, string gameType, int count, int price, OnDoneCallback doneCallback) {
        string itemName = productName.Split('|')[0];

        bool isCore = gameType.Equals("CoreGame");
        GameModel coreModel = isCore ?  baseStorage.CurrentStoreObject as GameModel : null;
        GameModel eventModel = !isCore ?  baseStorage.CurrentEventObject as GameModel : null;

        // The snapshot must come before the effect below; clearQueue restores exactly this state.
        baseStorage.SyncPopulateWrapperForSave(wrapper, coreModel, eventModel);
        string savedata = JsonConvert.SerializeObject(wrapper);

        // Exactly one of the two models is non-null, depending on gameType.
        GameModel modelToChange = coreModel ?? eventModel;

        int reward = PremiumManager.GetProductReward(itemName);
        // Rewards are in minutes and bonus times in seconds. Example: a 30 minute reward gives
        // 1800 seconds.
        float time = reward * 60;
        if (itemName.StartsWith("TimeWarp")) {
            // Time warp replaces the current value rather than adding to it.
            modelToChange.TimeWarp = time;
        } else if(itemName.StartsWith("LorePack")) {
            MetaManager.Instance.CurrentMetaData.CurrentLore += ItemShopContext.CalcLoreForReward(reward) * count;
        } else {
            BonusManager bonusManager = modelToChange.BonusManager;
            string bonusKey;
            // Bonus keys are matched by prefix, and any unmatched item name falls back to
            // SpeedBonus.
            if (itemName.StartsWith("ClickBonus")) {
                bonusKey = "ClickBonus";
            } else if (itemName.StartsWith("OfflineBonus")) {
                bonusKey = "OfflineBonus";
            } else if (itemName.StartsWith("ResearchBonus")) {
                bonusKey = "ResearchBonus";
            } else if (itemName.StartsWith("VendorBonus")) {
                bonusKey = "VendorBonus";
            } else {
                bonusKey = "SpeedBonus";
            }
            // Remaining time stacks: 600 seconds left plus a 1800 second item gives 2400.
            float currentTime = bonusManager.RemainingBonusTimes.ContainsKey(bonusKey) ? bonusManager.RemainingBonusTimes[bonusKey] : 0f;
            bonusManager.RemainingBonusTimes[bonusKey] = currentTime + time;
        }

        PremiumManager.PremiumInventory inventory = PremiumManager.Instance.CurrentPremiumInventory;

        // The cost follows the order clearQueue refunds it in: video items may use up an ad,
        // priced items take currency, free items take inventory.
        if (itemName.Contains("Video")) {
            if(costsPremiumVideo(itemName)) {
                inventory.IsAdAvailable--;
            }
        } else if (price > 0) {
            inventory.PremiumCurrency -= price * count;
        } else {
            // The inventory entry is indexed directly, so the item must already be in the
            // dictionary.
            inventory.ItemInventory[itemName] -= count;
        }
        if (Updater.IsSOLVETRA) {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["GameType"] = gameType;
            parameters["ItemName"] = itemName;
            parameters["ProductName"] = productName;
            parameters["ItemCount"] = count;
            parameters["ItemPrice"] = price;
            parameters["WrappedSave"] = savedata;

            // Invalid user data is only detected inside this call, after the local effect was
            // already applied.
            yield return DoExecuteNonBlockingCall(NonBlockingQueueEntry.ActionType.UseItem, parameters, doneCallback);
        }
    }

    /// <summary>
    /// Opens one reward of a booster pack; Promotion is added as a field only when it is non-empty.
    /// </summary>
    public IEnumerator DoOpenBoosterPackReward(string boosterId, int index, bool payWithGems, string promotion, OnDoneCallback doneCallback) {
        if (IsInvalidUserData()) {
            doneCallback(null, "invalid user");
            yield break;
        }

        while (PendingNonBlockingCalls) {
            yield return new WaitForSeconds(CALL_WAIT_TIME);
        }


        string error = null;
        MetaManager.MetaData metaData = null;

        Stopwatch timer = Stopwatch.StartNew();

        string currentPromoSubstring = string.Empty;
        if(!string.IsNullOrEmpty(promotion)) {
            currentPromoSubstring = ", Promotion: \"" + promotion + "\"";
        } 
        // The bool is concatenated with C# formatting, so it appears as True or False.
        string jsonString = "{ActionType: \"Open\", BoosterUniqueId: \""+boosterId+"\", Index: "+index+", PayWithGems:" + payWithGems + currentPromoSubstring + ", Version: \"" + Constants.Instance.GetFullVersion() + "\"}";

        UnityWebRequest request = UnityWebRequest.Put(UPDATEBOOSTERPACK_URL, jsonString);
        request.method = "POST";
        setHeader(request);
        yield return request.SendWebRequest();
        timer.Stop();
        bool shouldRetry;
        error = handleError(request, "OpenBoosterPack", out shouldRetry);
        if(shouldRetry) {
            StartCoroutine(DoOpenBoosterPackReward(boosterId, index, payWithGems, promotion, doneCallback));
            yield break;
        }

        //test for successful save
        if (error == null && !string.IsNullOrEmpty(request.downloadHandler.text)) {

            metaData = baseStorage.DeserializeMeta(request.downloadHandler.text);

            if (metaData == null && error == null) {
                error = request.downloadHandler.text;
            }
        }

        doneCallback(metaData, error);
    }

    /// <summary>
    /// Discards a booster pack, sending the id under BoosterTypeId.
    /// </summary>
    public IEnumerator DoDiscardBoosterPack(string boosterId, OnDoneCallback doneCallback) {
        if (IsInvalidUserData()) {
            doneCallback(null, "invalid user");
            yield break;
        }

        while (PendingNonBlockingCalls) {
            yield return new WaitForSeconds(CALL_WAIT_TIME);
        }


        string error = null;
        MetaManager.MetaData metaData = null;

        Stopwatch timer = Stopwatch.StartNew();

        string jsonString = "{ActionType: \"Discard\", BoosterTypeId: \"" + boosterId + "\", Version: \"" + Constants.Instance.GetFullVersion() + "\"}";

        UnityWebRequest request = UnityWebRequest.Put(UPDATEBOOSTERPACK_URL, jsonString);
        request.method = "POST";
        setHeader(request);
        yield return request.SendWebRequest();
        timer.Stop();
        bool shouldRetry;
        error = handleError(request, "DiscardBoosterPack", out shouldRetry);

        if(shouldRetry) {
            StartCoroutine(DoDiscardBoosterPack(boosterId, doneCallback));
            yield break;
        }
		
        //test for successful save
        if (error == null && !string.IsNullOrEmpty(request.downloadHandler.text)) {

            metaData = baseStorage.DeserializeMeta(request.downloadHandler.text);

            if (metaData == null && error == null) {
                error = request.downloadHandler.text;
            }
        }

        doneCallback(metaData, error);
    }

    /// <summary>
    /// Requests a full account reset; the body carries only the client version and the reply is the
    /// new meta data.
    /// </summary>
    public IEnumerator DoExecuteHardReset(OnDoneCallback onRequestDone) {
        if (IsInvalidUserData()) {
            onRequestDone(null, "invalid user");
            yield break;
        }

        while (PendingNonBlockingCalls) {
            yield return new WaitForSeconds(CALL_WAIT_TIME);
        }

        string error = null;
        MetaManager.MetaData metaData = null;

        Stopwatch timer = Stopwatch.StartNew();

        string jsonString = "{Version: \"" + Constants.Instance.GetFullVersion() + "\"}";

        UnityWebRequest request = UnityWebRequest.Put(HARDRESET_URL, jsonString);
        request.method = "POST";
        setHeader(request);
        yield return request.SendWebRequest();
        timer.Stop();
        bool shouldRetry;
        error = handleError(request, "ExecuteHardReset", out shouldRetry);

        if(shouldRetry) {
            StartCoroutine(DoExecuteHardReset(onRequestDone));
            yield break;
        }
		
        //test for successful save
        if (error == null && !string.IsNullOrEmpty(request.downloadHandler.text)) {

            metaData = baseStorage.DeserializeMeta(request.downloadHandler.text);

            if (metaData == null && error == null) {
                error = request.downloadHandler.text;
            }
        }

        onRequestDone(metaData, error);



    }
    #endregion PremiumManager
    #region registration / syncing / IAP
    /// <summary>
    /// Registers the player with platform, bucket, identity, push token and a core-game snapshot.
    /// It does not check user data and does not act on shouldRetry, so a failure goes straight to
    /// the callback.
    /// </summary>
    public IEnumerator DoRegister(string platformName, string deviceId, string identityId, string userName, string userBucket, OnDoneCallback doneCallback) {

        while (PendingNonBlockingCalls) {
            yield return new WaitForSeconds(CALL_WAIT_TIME); 
        }

        Stopwatch timer = Stopwatch.StartNew();
        string error = null;
        MetaManager.MetaData metaData = null;

        // Filled by the asynchronous PopulateWrapperForSave, so the shared wrapper is serialized
        // only after that coroutine completes.
        yield return baseStorage.PopulateWrapperForSave(wrapper, baseStorage.CurrentStoreObject as GameModel, null);
        string wrappedSave = JsonConvert.SerializeObject(wrapper);
        // The user name goes through JsonConvert.ToString, which quotes and escapes it; the other
        // values are placed between plain quotes.
        var jsonString = "{PlatformName: \"" + platformName + "\", UserBucket: \"" + userBucket + "\", UserName: " + JsonConvert.ToString(userName) + ", IdentId: \"" + identityId + "\", PushToken: \"" + deviceId + "\", WrappedSave: " + wrappedSave + ", Version: \"" + Constants.Instance.GetFullVersion() + "\"}";
        UnityWebRequest request = UnityWebRequest.Put(REGISTER_URL, jsonString);
        request.method = "POST";
        setHeader(request);
        Debug.Log("Register " + UserId + ", " + identityId + ", " + deviceId);
        yield return request.SendWebRequest();
        timer.Stop();
        bool shouldRetry;
        error = handleError(request, "Register", out shouldRetry);
        if (error == null && !String.IsNullOrEmpty(request.downloadHandler.text)) {
            Debug.Log("Registration complete: " + timer.ElapsedMilliseconds);
            metaData = baseStorage.DeserializeMeta(request.downloadHandler.text);

            if (metaData == null && error == null) {
                error = request.downloadHandler.text;
            }
        }

        doneCallback(metaData, error);
    }


    /// <summary>
    /// Validates a store purchase with a fixed platform string and no user check. purchaseJson is
    /// spliced in raw, so it must already be a JSON value.
    /// </summary>
    public IEnumerator DoValidateIAP(string orderInfo, string androidProductId, string transactionId, string purchaseJson, OnDoneCallback doneCallback) {

        while (PendingNonBlockingCalls) {
            yield return new WaitForSeconds(CALL_WAIT_TIME);
        }

        string error = null;
        MetaManager.MetaData metaData = null;

        Stopwatch timer = Stopwatch.StartNew();

        string platform = "google";
        string jsonString = "{ProductId: \"" + orderInfo + "\", Platform: \"" + platform + "\", AndroidProductId: \"" + androidProductId + "\", TransactionId: \"" + transactionId + "\", PurchaseJson: " + purchaseJson + ", Version: \"" + Constants.Instance.GetFullVersion() + "\"}";

        UnityWebRequest request = UnityWebRequest.Put(VALIDATEIAP_URL, jsonString);
        request.method = "POST";
        setHeader(request);
        yield return request.SendWebRequest();
        timer.Stop();
        bool shouldRetry;
        error = handleError(request, "ValidateIAP", out shouldRetry);
        if(shouldRetry) {
            StartCoroutine(DoValidateIAP(orderInfo, androidProductId, transactionId, purchaseJson, doneCallback));
            yield break;
        }

        //test for successful save
        if (error == null && !string.IsNullOrEmpty(request.downloadHandler.text)) {
            metaData = baseStorage.DeserializeMeta(request.downloadHandler.text);

            if (metaData == null && error == null) {
                error = request.downloadHandler.text;
            }
        }
        doneCallback(metaData, error);
    }

    /// <summary>
    /// Exchanges a platform authentication payload for an answer string; authJson is compressed
    /// through BaseStorage before sending.
    /// </summary>
    public IEnumerator DoGameCenterAuth(string gameCenterId, string identityId, string authJson, OnDoneCallback doneCallback) {

        while (PendingNonBlockingCalls) {
            yield return new WaitForSeconds(CALL_WAIT_TIME);
        }

        // A local wrapper of another type that hides the shared field; SyncZip fills its
        // ZippedString.
        BaseStorage.ZipWrapper wrapper = new BaseStorage.ZipWrapper();

        wrapper.UnzippedString = authJson;
        baseStorage.SyncZip(wrapper);
        string zippedJson = wrapper.ZippedString;
        
        string error = null;

        string jsonString = "{GameCenterId: \"" + gameCenterId + "\", IdentityId: \"" + identityId + "\", AuthToken: \"" + zippedJson + "\"}";

        UnityWebRequest request = UnityWebRequest.Put(GAMECENTERAUTH_URL, jsonString);
        request.method = "POST";
        setHeader(request);
        yield return request.SendWebRequest();
        bool shouldRetry;
        error = handleError(request, "GameCenterAuth", out shouldRetry);
        if(shouldRetry) {
            StartCoroutine(DoGameCenterAuth(gameCenterId, identityId, authJson, doneCallback));
            yield break;
        }
		
        string result = null;
        if (error == null && !string.IsNullOrEmpty(request.downloadHandler.text)) {
            result = request.downloadHandler.text;

            // The reply is a quoted string: the outer two characters are dropped and the rest is
            // unzipped when it is Base64. A body of two characters or fewer, or one whose inner
            // part is not Base64, is passed on unchanged, quotes included.
            if (result.Length > 2) {
                string serverResponse = result.Substring(1, result.Length - 2);
                result = BaseStorage.IsBase64String(serverResponse) ? baseStorage.Unzip(serverResponse) : result;
            }
        }
        doneCallback(result, error);
    }

    /// <summary>
    /// Runs a friend action on the server; userData is escaped with JsonConvert.ToString and the
    /// reply is meta data.
    /// </summary>
    public IEnumerator DoManageFriend(string action, string friendsId, string selectedReward, string userData, OnDoneCallback doneCallback) {

        if (IsInvalidUserData()) {
            doneCallback(null, "invalid user");
            yield break;
        }

        while (PendingNonBlockingCalls) {
            yield return new WaitForSeconds(CALL_WAIT_TIME);
        }


        string error = null;
        MetaManager.MetaData metaData = null;

        Stopwatch timer = Stopwatch.StartNew();

        string jsonString = "{ActionType: \"" + action + "\", FriendsId: \"" + friendsId + "\", Reward: \"" + selectedReward + "\", UserData: " + JsonConvert.ToString(userData) + ", Version: \"" + Constants.Instance.GetFullVersion() + "\"}";

        UnityWebRequest request = UnityWebRequest.Put(MANAGEFRIENDS_URL, jsonString);
        request.method = "POST";
        setHeader(request);
        yield return request.SendWebRequest();
        timer.Stop();
        bool shouldRetry;
        error = handleError(request, "ManageFriend", out shouldRetry);

        if(shouldRetry) {
            StartCoroutine(DoManageFriend(action, friendsId, selectedReward, userData, doneCallback));
            yield break;
        }
		 
        //test for successful save
        if (error == null && !string.IsNullOrEmpty(request.downloadHandler.text)) {

            metaData = baseStorage.DeserializeMeta(request.downloadHandler.text);

            if (metaData == null && error == null) {
                error = request.downloadHandler.text;
            }
        }

        doneCallback(metaData, error);
    }


    #endregion registration / syncing / IAP

    #endregion public functions

}
