/*
 * Keeps a Unity game's login state in step with Firebase messaging and dynamic links and with an
 * AWS Cognito identity and its synced dataset. Start attaches the Firebase handlers. In SOLVETRA
 * builds it also sets up Cognito credentials, the sync manager and the dataset, registers the
 * "GooglePlay" provider, and runs loadAuthData to restore UserId and GameAuthToken from a local
 * file or PlayerPrefs. Update registers guests with MetaManager once onboarding has progressed,
 * and onRegisterDone saves the returned ids locally and into the dataset. Dataset sync results can
 * switch users through ForceNewUser, which reinitialises the game and reloads auth data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Firebase.Messaging;
using Firebase.DynamicLinks;
using Amazon;
using Amazon.CognitoIdentity;
using Amazon.CognitoSync;
using Amazon.CognitoSync.SyncManager;

public class MobileAuthProvider : MonoBehaviour, IAuthProvider
{
    /// <summary>
    /// Invite links are this prefix plus a UserId: deeplinkUrl appends the id, and OnDynamicLink
    /// strips the prefix to recover the inviter's id.
    /// </summary>
    private const string INVITE_BASE = "http://invite.game.example/?UserId=";
    private const string IDENTITY_POOL_ID = @"us-west-2:IDENTITY_POOL_ID_PLACEHOLDER";
    private RegionEndpoint ENDPOINT = RegionEndpoint.USWest2;
    /// <summary>
    /// Used as a key both in PlayerPrefs and in the Cognito dataset, so local and synced copies
    /// share one name; AUTH_TOKEN is used the same way.
    /// </summary>
    public const string USER_ID = @"USER_ID";
    private const string AUTH_TOKEN = @"AUTH_TOKEN";


    /// <summary>
    /// Holds a single "UserId;GameAuthToken" string written by saveAuthData and split on ';' by
    /// loadAuthData.
    /// </summary>
    private string authPath
    {
        get {  return string.Format(@"{0}/authdata.dat", Application.persistentDataPath);}
    }

    public string UserId { get; private set; }
    public string GameAuthToken { get; private set; }
    public bool LoggedIn { get; private set; }
    public bool IsGuest { get; private set; }
    /// <summary>
    /// Stays "None" until Cognito reports an identity, and Update passes it to Register as the
    /// identity.
    /// </summary>
    public string SocialId
    {
        get { return identityId == null ? "None" : identityId; }
    }
    public List<string> ExistingAuthMethods { get; private set; }
    /// <summary>
    /// True only after Start has added a provider, which happens only when Cognito setup gets that
    /// far without throwing.
    /// </summary>
    public bool HasWorkingAuthMethod {
        get { return authProviders.Count > 0; }
    }
    /// <summary>
    /// Keyed by auth method name; Start adds only "GooglePlay", and the sign-in, sign-out,
    /// achievement and leaderboard calls look providers up here.
    /// </summary>
    private Dictionary<string, SocialAuthProvider> authProviders = new Dictionary<string, SocialAuthProvider>();
    public CognitoSyncManager SyncManager { get; private set; }
    public CognitoAWSCredentials Credentials { get; private set; }
    public Dataset Dataset { get; private set; }

    /// <summary>
    /// Seconds left before Update retries registration; onRegisterDone sets it to 5 on failure and
    /// Update counts it down by frame time.
    /// </summary>
    private float timeToRetryRegister = 0;
    /// <summary>
    /// Stops Update from issuing a second Register while one is still waiting for onRegisterDone.
    /// </summary>
    private bool registrationInProgress = false;
    public string ActiveAuthMethod { get; private set; }
    public string Username
    {
        get { return ActiveAuthMethod != null ? authProviders[ActiveAuthMethod].Username : null; }
    }
    public bool IsSignedInSocial
    {
        get { return ActiveAuthMethod != null ? authProviders[ActiveAuthMethod].IsSignedIn : false; }
    }
    public bool IsSignedInWithAuthMethod(string method)
    {
        return authProviders.ContainsKey(method) ? authProviders[method].IsSignedIn : false;
    }
    private string deviceId;
    public string DeviceId
    {
        get { return deviceId == null ? "None" : deviceId; }
    }
    public string DynamicLink { get; private set; }
    private string identityId;

    /// <summary>
    /// Set only by DeleteUser and never cleared here; once true, Update, saveAuthData,
    /// storeAuthData and ForceNewUser return without acting.
    /// </summary>
    private bool userDeleted = false;
    /// <summary>
    /// Set by OnDynamicLink and consumed once by Update after login, so each invite link opening is
    /// tracked a single time.
    /// </summary>
    private bool openedFromLink = false;

    private string platformName
    {
        get
        {
            return @"Android";
        }
    }

    /// <summary>
    /// Every instance starts as a guest with id "0" and token "Guest"; loadAuthData or
    /// onRegisterDone replace these later.
    /// </summary>
    public void Awake()
    {
        UserId = @"0";
        GameAuthToken = @"Guest";
        LoggedIn = false;
        IsGuest = true;
    }

    /// <summary>
    /// Detaches the same three handlers Start attached, so the static Firebase events stop calling
    /// into a destroyed component.
    /// </summary>
    public void OnDestroy()
    {
        try
        {
            Firebase.Messaging.FirebaseMessaging.TokenReceived -= OnTokenReceived;
            Firebase.Messaging.FirebaseMessaging.MessageReceived -= OnMessageReceived;
            Firebase.DynamicLinks.DynamicLinks.DynamicLinkReceived -= OnDynamicLink;
        }
        catch (Exception e)
        {
            Tracking.Manager.TrackException(@"MobileAuthProvider.OnDestroy FirebaseMessaging: " + e.Message);
        }
    }

    public void Start()
    {
        ExistingAuthMethods = new List<string>();

        try
        {
            Firebase.Messaging.FirebaseMessaging.TokenReceived += OnTokenReceived;
            Firebase.Messaging.FirebaseMessaging.MessageReceived += OnMessageReceived;

            SetLanguage(Lean.LeanLocalization.Instance.CurrentLanguage);
            Firebase.DynamicLinks.DynamicLinks.DynamicLinkReceived += OnDynamicLink;
        }
        catch (Exception e)
        {
            Tracking.Manager.TrackException(@"MobileAuthProvider.Start FirebaseMessaging: " + e.Message);
        }

        // Only SOLVETRA builds use Cognito and stored auth; other builds are marked logged in at
        // once and stay guests.
        if (Updater.IsSOLVETRA)
        {
            try
            {
                UnityInitializer.AttachToGameObject(gameObject);
                AWSConfigs.HttpClient = AWSConfigs.HttpClientOption.UnityWebRequest;

                // Credentials must exist before SyncManager, which is built from them;
                // IdentityChangedEvent keeps identityId current and triggers a sync.
                Credentials = new GameCenterAuthProvider.DeveloperAuthenticatedCredentials(IDENTITY_POOL_ID, ENDPOINT);
                Credentials.IdentityChangedEvent += OnIdentityChanged;

                AmazonCognitoSyncConfig config = new AmazonCognitoSyncConfig();
                config.RegionEndpoint = ENDPOINT;
                SyncManager = new CognitoSyncManager(Credentials, config);

                // Must follow the SyncManager assignment, since createGameDataset opens the
                // dataset through it.
                createGameDataset();

                // Takes the cached identity when there is one; otherwise the id arrives
                // asynchronously, so SocialId reads "None" until the callback runs.
                if (string.IsNullOrEmpty(Credentials.GetCachedIdentityId()))
                {
                    Credentials.GetIdentityIdAsync((AmazonCognitoIdentityResult<string> identResult) =>
                    {
                        identityId = identResult.Response;
                    });
                }
                else
                {
                    identityId = Credentials.GetCachedIdentityId();
                }

                // Reuses a PlayGamesAuthProvider already on the object or adds one, and each
                // provider is handed a reference to this instance.
                authProviders.Add("GooglePlay", GetComponent<PlayGamesAuthProvider>() ?? gameObject.AddComponent<PlayGamesAuthProvider>());
                foreach (var auth in authProviders)
                {
                    ExistingAuthMethods.Add(auth.Key);
                    auth.Value.SetIdentityProvider(this);
                }
            }
            catch (Exception e)
            {
                // Logs which of the three objects were created before the exception, showing how
                // far setup got.
                Debug.Log(@"MobileAuthProvider.Start Cognito " + e.Message + ": " + (Credentials != null) + (SyncManager != null) + (Dataset != null));
                Tracking.Manager.TrackException(@"MobileAuthProvider.Start Cognito: " + e.Message);
            }

            Debug.Log(@"AuthProvider started!");

            // Runs even when Cognito setup threw, so local auth data still loads; loadAuthData
            // checks SyncManager before touching the dataset.
            StartCoroutine(loadAuthData());
        }
        else
        {
            // Not SOLVETRA
            LoggedIn = true;
        }
    }

    /// <summary>
    /// An empty or null method is tracked as "None"; a named one is tracked and also unlocks social
    /// achievements once the game view exists.
    /// </summary>
    public void OnSignedInDone(string authMethod)
    {
        ActiveAuthMethod = authMethod;
        if (!string.IsNullOrEmpty(authMethod))
        {
            Tracking.Manager.TrackAuthMethod(authMethod);

            if (Ingame.Instance != null && Ingame.Instance.CoreGameViewContext != null)
            {
                Ingame.Instance.CoreGameViewContext.AchievementsContext.UnlockAllSocialAchievements();
            }
        }
        else
        {
            Tracking.Manager.TrackAuthMethod(@"None");
        }
    }

    /// <summary>
    /// This call and the three below only forward to a provider when Cognito setup produced a
    /// SyncManager and the service name is a known key.
    /// </summary>
    public void SocialSignIn(string authService)
    {
        Debug.Log(@"SocialSignIn");
        if (SyncManager != null && authProviders.ContainsKey(authService))
        {
            authProviders[authService].SignIn();
        }
    }

    public void SocialSignOut(string authService)
    {
        Debug.Log(@"SocialSignOut");
        if (SyncManager != null && authProviders.ContainsKey(authService))
        {
            authProviders[authService].SignOut();
            Tracking.Manager.TrackAuthMethod(@"None");
        }

        // Cleared even when the service is unknown or there is no SyncManager.
        ActiveAuthMethod = null;
    }

    public void OnAchievements(string authService)
    {
        Debug.Log(@"OnAchievements");
        if (SyncManager != null && authProviders.ContainsKey(authService))
        {
            authProviders[authService].OnAchievement();
        }
    }

    public void OnLeaderboards(string authService)
    {
        Debug.Log(@"OnLeaderboards");
        if (SyncManager != null && authProviders.ContainsKey(authService))
        {
            authProviders[authService].OnLeaderboards();
        }
    }

    private void OnTokenReceived(object sender, TokenReceivedEventArgs token)
    {
        Debug.Log("Received Registration Token: " + token.Token);
        // The messaging token doubles as the device id sent to MetaManager.Register.
        deviceId = token.Token;
    }

    private void OnMessageReceived(object sender, MessageReceivedEventArgs e)
    {
        Debug.Log("Received a new message: " + e.Message.RawData);
    }

    /// <summary>
    /// Leaves only the topic equal to newLanguage subscribed; a language missing from
    /// LocaSetup.LANGUAGES ends with every topic unsubscribed, and each call is wrapped so one
    /// failure does not stop the loop.
    /// </summary>
    public void SetLanguage(string newLanguage)
    {
        for (var i = 0; i < LocaSetup.LANGUAGES.Length; i++)
        {
            string lang = LocaSetup.LANGUAGES[i];
            if (lang.Equals(newLanguage))
            {
                subscribe(lang);
            }
            else
            {
                unsubscribe(lang);
            }

        }
    }

    void subscribe(string language)
    {
        try
        {
            FirebaseMessaging.Subscribe(language);
        }
        catch (Exception e)
        {
            Debug.LogWarning("Failed to subscribe! " + e.ToString());
        }
    }

    void unsubscribe(string language)
    {
        try
        {
            Firebase.Messaging.FirebaseMessaging.Unsubscribe(language);
        }
        catch (Exception e)
        {
            Debug.LogWarning("Failed to unsubscribe! " + e.ToString());
        }
    }

    #region Firebase

    /// <summary>
    /// Records the inviter from a received link: INVITE_BASE + "123" yields "123", and with an
    /// existing "45" in OutstandingInvites the stored value becomes "45;123".
    /// </summary>
    private void OnDynamicLink(object sender, EventArgs args)
    {
        ReceivedDynamicLinkEventArgs dynamicLinkEventArgs = args as Firebase.DynamicLinks.ReceivedDynamicLinkEventArgs;
        var received_dynamic_link = dynamicLinkEventArgs.ReceivedDynamicLink.Url.OriginalString != null ? dynamicLinkEventArgs.ReceivedDynamicLink.Url.OriginalString : string.Empty;
        Debug.LogFormat("Received dynamic link {0}", new object[] { received_dynamic_link });

        string outstandingInvites = string.Empty;
        if (PlayerPrefs.HasKey(@"OutstandingInvites"))
        {
            outstandingInvites = PlayerPrefs.GetString(@"OutstandingInvites") + ";";
        }
        // Replace removes the prefix wherever it appears; a link without it stays whole and is
        // stored as is.
        var newUserId = received_dynamic_link.Replace(INVITE_BASE, string.Empty);
        if (!String.IsNullOrEmpty(newUserId))
        {
            Debug.Log("Add userid to new friends " + newUserId);
            PlayerPrefs.SetString(@"OutstandingInvites", outstandingInvites + newUserId);

            // Only a non-empty id marks the session as opened from a link for Update to report.
            openedFromLink = true;
        }
    }

    /// <summary>
    /// With a guest UserId this would produce the prefix plus "0"; the callers run after auth data
    /// is loaded or registration succeeds.
    /// </summary>
    private Uri deeplinkUrl()
    {
        var url = INVITE_BASE + UserId;
        return new Uri(url);
    }

    /// <summary>
    /// DynamicLink is set to the long link right away and replaced by the short link only if
    /// shortening succeeds, so sharing before then, or after a failure, uses the long form.
    /// </summary>
    private void createDynamicLinkForUser()
    {
        try
        {
            var components = new DynamicLinkComponents(deeplinkUrl(), @"links.game.example")
            {
                AndroidParameters = new AndroidParameters(@"com.example.idlegame")
                {
                    MinimumVersion = 193
                },

                IOSParameters = new IOSParameters(@"com.example.idlegame")
                {
                    AppStoreId = @"APP_STORE_ID",
                    MinimumVersion = @"3.9.0"
                },
                GoogleAnalyticsParameters = new GoogleAnalyticsParameters(),
                ITunesConnectAnalyticsParameters = new ITunesConnectAnalyticsParameters()
            };
            // Chained assignments give both analytics blocks the source "Invite" and put "Link" in
            // campaign, medium and affiliate fields.
            components.ITunesConnectAnalyticsParameters.ProviderToken = components.GoogleAnalyticsParameters.Source = @"Invite";
            components.ITunesConnectAnalyticsParameters.CampaignToken = components.GoogleAnalyticsParameters.Campaign =
                components.GoogleAnalyticsParameters.Medium =
                components.ITunesConnectAnalyticsParameters.AffiliateToken = @"Link";

            DynamicLink = components.LongDynamicLink.ToString();

            // Removes these three parameters where they appear with an empty value followed by
            // '&'.
            if (!string.IsNullOrEmpty(DynamicLink))
            {
                if (DynamicLink.Contains(@"ifl=&"))
                    DynamicLink = DynamicLink.Replace(@"ifl=&", string.Empty);
                if (DynamicLink.Contains(@"afl=&"))
                    DynamicLink = DynamicLink.Replace(@"afl=&", string.Empty);
                if (DynamicLink.Contains(@"ipfl=&"))
                    DynamicLink = DynamicLink.Replace(@"ipfl=&", string.Empty);
            }

            Debug.Log("Long dynamic link: " + DynamicLink);

            // The continuation runs when the task ends in any state and writes DynamicLink from
            // there; a faulted task only logs.
            DynamicLinks.GetShortLinkAsync(new Uri(DynamicLink)).ContinueWith(arg =>
            {
                try
                {
                    if (arg.IsCompleted && !arg.IsFaulted && arg.Result != null)
                    {
                        Debug.Log("GetShortLinkAsync complete: " + arg.Result.Url.ToString());
                        DynamicLink = arg.Result.Url.ToString();
                    }
                    else
                    {
                        Debug.LogWarning("GetShortLinkAsync failed " + arg.Exception.ToString());
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("GetShortLinkAsync exception " + e.ToString());
                }
            });
        }
        catch (Exception e)
        {
            Debug.LogWarning("Failed to create Dynamic link! " + e.ToString());
        }
    }


    // ReSharper disable once InconsistentNaming
    public bool InviteFriends(string title, string message, string callToAction)
    {
        // Shares whatever DynamicLink holds, which is null after ForceNewUser or DeleteUser until
        // a link is rebuilt; it reports true without knowing the share outcome.
        NativeShare share = new NativeShare();
        share.SetSubject(message); // This will be the title on email application
        share.SetText(DynamicLink); // This will be the message on email application                                    
        share.SetTitle(title); // This will be the title of the message popup window

        share.Share();
        return true;
    }

    #endregion

    #region AWS

    /// <summary>
    /// Syncing after an identity change leads OnSyncSuccess to recheck which user owns the
    /// identity.
    /// </summary>
    private void OnIdentityChanged(object sender, CognitoAWSCredentials.IdentityChangedArgs e)
    {
        Debug.Log(@"OnIdentityChanged: " + e.OldIdentityId + @" -> " + e.NewIdentityId);
        identityId = e.NewIdentityId;
        Dataset.SynchronizeAsync();
    }

    /// <summary>
    /// Detaches handlers from any previous dataset before replacing it, so the old one stops
    /// delivering callbacks here; the dataset name comes from the DatabaseVersion constant, so a
    /// new value opens a different dataset.
    /// </summary>
    private void createGameDataset()
    {
        Debug.Log(@"createGameDataset");

        if (Dataset != null)
        {
            Dataset.OnSyncSuccess -= OnSyncSuccess;
            Dataset.OnSyncFailure -= OnSyncFailure;
            Dataset = null;
        }

        string datasetName = MIDEVIA.Constants.Instance.GetString(MIDEVIA.Constants.Type.DatabaseVersion);

        Dataset = SyncManager.OpenOrCreateDataset(datasetName);
        Dataset.OnSyncSuccess += OnSyncSuccess;
        Dataset.OnSyncFailure += OnSyncFailure;
        // Assigned rather than added, so this resolver is the only conflict handler.
        Dataset.OnSyncConflict = OnSyncConflict;

        Debug.Log(@"Dataset " + datasetName + " opened/created: " + Dataset.Get(USER_ID));
    }

    /// <summary>
    /// Example: dataset id "42" with local id "0" switches to user 42 with the dataset's token. A
    /// matching id re-registers the identity once the game is loaded and it differs from the
    /// platform data. An empty or "0" dataset id with a non-guest user either registers and stores
    /// this user or, if an identity is already known, starts a fresh game. A guest with no dataset
    /// id changes nothing.
    /// </summary>
    private void OnSyncSuccess(object sender, SyncSuccessEventArgs e)
    {
        Debug.Log(@"OnSyncSuccess: " + e.UpdatedRecords.Count);
        
        // Returns before any ownership checks while MetaManager blocks calls.
        if (MetaManager.Instance.BlockCalls)
            return;
        
        string datasetUserId = Dataset.Get(USER_ID);
        string existingIdentId = (MetaManager.Instance != null && MetaManager.Instance.GetPlatformData() != null) ? MetaManager.Instance.GetPlatformData().IdentId : null;
        string currentIdentId = Credentials.GetIdentityId();

        if (!string.IsNullOrEmpty(datasetUserId) && !datasetUserId.Equals(@"0"))
        {
            // Has other user, swap out
            if (!datasetUserId.Equals(UserId))
            {
                Debug.Log(@"Dataset contains new user! Replacing " + UserId + @" with " + datasetUserId);
                ForceNewUser(datasetUserId, Dataset.Get(AUTH_TOKEN));
            }
            // Platform belongs to another user? (Asked only once the game is loaded: until then
            // the account's platform data is not known.)
            else if (Ingame.Instance != null && !currentIdentId.Equals(existingIdentId))
            {
                if (existingIdentId != null)
                {
                    Debug.Log(@"UserId is used by multiple identities! Replacing " + existingIdentId + @" with " + currentIdentId);
                }
                else
                {
                    Debug.Log(@"Adding identity to current user " + currentIdentId);
                }

                MetaManager.Instance.Register(platformName, deviceId, currentIdentId, Username ?? "unnamed", null, true);
            }
        }
        // Add Platform to local user
        else if(!IsGuest)
        {
            if (string.IsNullOrEmpty(existingIdentId))
            {
                Debug.Log(@"Adding identity to current user " + currentIdentId);
                MetaManager.Instance.Register(platformName, deviceId, currentIdentId, Username ?? "unnamed", null, true);

                storeAuthData();
            }
            else
            {
                Debug.Log(@"Current game is already identified! Starting new game!");
                ForceNewUser(string.Empty, string.Empty);
            }
        }
    }

    private void OnSyncFailure(object sender, SyncFailureEventArgs e)
    {
        Debug.Log(@"OnSyncFailure: " + e.Exception.Message + ", " + e.Exception.HelpLink + ", " + e.Exception.TargetSite + ", " + e.Exception);
    }

    /// <summary>
    /// Picks one side per conflict by comparing the two LastModifiedDate values, equal dates going
    /// to the remote record, resolves all at once, and returns true.
    /// </summary>
    private bool OnSyncConflict(Dataset dataset, List<SyncConflict> conflicts)
    {
        if (dataset.Metadata != null)
        {
            Debug.LogWarning(@"Sync conflict " + dataset.Metadata.DatasetName);
        }
        else
        {
            Debug.LogWarning(@"Sync conflict");
        }

        var resolvedRecords = new List<Record>();

        foreach (var conflict in conflicts)
        {
            if (conflict.LocalRecord.LastModifiedDate < conflict.RemoteRecord.LastModifiedDate)
            {
                resolvedRecords.Add(conflict.ResolveWithLocalRecord());
            }
            else
            {
                resolvedRecords.Add(conflict.ResolveWithRemoteRecord());
            }
        }

        dataset.Resolve(resolvedRecords);

        return true;
    }

    #endregion

    /// <summary>
    /// Clears the in-progress flag first, so either outcome lets Update act again: failure or
    /// missing platform data waits 5 seconds, while success leaves guest mode, saves the ids
    /// locally and to the dataset, and builds the invite link.
    /// </summary>
    private void onRegisterDone(bool success)
    {
        registrationInProgress = false;
        var platformData = MetaManager.Instance.GetPlatformData();

        if (!success  || platformData == null)
        {
            Debug.Log(@"Failed to register");
            timeToRetryRegister = 5;
            return;
        }

        UserId = platformData.UserId;
        GameAuthToken = platformData.AuthToken;
        IsGuest = false;
        
        Tracking.Manager.SetUserId(UserId);
        Debug.Log(@"Registered with " + UserId);
        saveAuthData();

        createDynamicLinkForUser();
    }

    public void Update()
    {
        if (userDeleted)
            return;

        // Registration waits until this is a SOLVETRA build, the user is a guest, onboarding has
        // progressed and the constants are ready.
        if (Updater.IsSOLVETRA && IsGuest && !registrationInProgress 
            && Ingame.Instance != null && Ingame.Instance.CoreModel != null 
            && Ingame.Instance.CoreModel.FTUEManager.FTUEProgressed && MIDEVIA.Constants.Instance.Ready)
        {
            if (timeToRetryRegister <= 0)
            {
                // SocialId may still be "None" here if the Cognito identity has not arrived.
                MetaManager.Instance.Register(platformName, deviceId, SocialId, Username ?? "unnamed", onRegisterDone);
                registrationInProgress = true;
            }
            else
            {
                timeToRetryRegister -= Time.deltaTime;
            }
        }

        // The OpenedFromLink preference stores only the first opening, as "NewUser" for a guest or
        // "OldUser" otherwise, while the event is tracked on every opening.
        if (LoggedIn && openedFromLink)
        {
            if (!PlayerPrefs.HasKey(@"OpenedFromLink"))
            {
                string openedFromLinkValue = IsGuest ? "NewUser" : "OldUser";
                PlayerPrefs.SetString(@"OpenedFromLink", openedFromLinkValue);
                Tracking.Manager.SetUserProperty(@"InviteLinkClicked", openedFromLinkValue);
            }

            Tracking.Manager.TrackEvent(@"InviteLinkClicked", @"General");
            openedFromLink = false;
        }
    }

    #region AuthData

    /// <summary>
    /// The file takes precedence over PlayerPrefs, and the PlayerPrefs fallback is skipped in the
    /// editor; any exception is logged and the steps after the try block still run.
    /// </summary>
    private IEnumerator loadAuthData()
    {
        try
        {
            var path = authPath;
            var foundLocalData = false;

            if (File.Exists(path))
            {
                var text = File.ReadAllText(path);
                var splits = text.Split(';');
                UserId = splits[0];
                GameAuthToken = splits[1];
                foundLocalData = true;
            }
            else if (!Application.isEditor && PlayerPrefs.HasKey(USER_ID) && PlayerPrefs.HasKey(AUTH_TOKEN))
            {
                UserId = PlayerPrefs.GetString(USER_ID);
                GameAuthToken = PlayerPrefs.GetString(AUTH_TOKEN);
                foundLocalData = true;
            }
            
            if (foundLocalData)
            {
                IsGuest = false;
                Tracking.Manager.SetUserId(UserId);

                // Seeds an empty dataset with the locally stored ids so other devices can find
                // this user.
                if (SyncManager != null && string.IsNullOrEmpty(Dataset.Get(USER_ID)))
                {
                    storeAuthData();
                }

                // Mirrors the loaded ids into PlayerPrefs so a later launch can recover them if
                // the file is gone.
                if (!PlayerPrefs.HasKey(USER_ID) || !PlayerPrefs.GetString(USER_ID).Equals(UserId))
                {
                    PlayerPrefs.SetString(USER_ID, UserId);
                }
                if (!PlayerPrefs.HasKey(AUTH_TOKEN) || !PlayerPrefs.GetString(AUTH_TOKEN).Equals(GameAuthToken))
                {
                    PlayerPrefs.SetString(AUTH_TOKEN, GameAuthToken);
                }

                Debug.Log(@"AuthData loaded!");

                createDynamicLinkForUser();
            }
        }
        catch (Exception e)
        {
            var msg = "LoadAuthData: " + e.Message;
            Debug.Log(msg);
            Tracking.Manager.TrackException(msg);
        }

        // Suspends the coroutine once, then enables local storage and sets LoggedIn whether or not
        // loading succeeded.
        yield return new WaitForSeconds(0);

        // Always allow saving after we've loaded local data (even if none exists)
        Updater.Instance.BaseStorage.LocalStorage.EnableLocalData();

        LoggedIn = true;
    }

    /// <summary>
    /// Writes PlayerPrefs only where values changed, then the file, then the dataset; a file error
    /// is logged and the dataset store still runs.
    /// </summary>
    private void saveAuthData()
    {
        if (userDeleted)
            return;

        try
        {
            if (!PlayerPrefs.HasKey(USER_ID) || !PlayerPrefs.GetString(USER_ID).Equals(UserId))
            {
                PlayerPrefs.SetString(USER_ID, UserId);
            }
            if (!PlayerPrefs.HasKey(AUTH_TOKEN) || !PlayerPrefs.GetString(AUTH_TOKEN).Equals(GameAuthToken))
            {
                PlayerPrefs.SetString(AUTH_TOKEN, GameAuthToken);
            }

            File.WriteAllText(authPath, UserId + ";" + GameAuthToken);
        }
        catch (Exception e)
        {
            Debug.Log(@"Failed to Save authdata: " + e.Message);
        }

        storeAuthData();
    }

    /// <summary>
    /// Clears the file, the dataset entries (with a sync) and the PlayerPrefs keys, so the next
    /// loadAuthData finds nothing.
    /// </summary>
    private void deleteAuthData()
    {
        try
        {
            File.Delete(authPath);
        }
        catch (Exception e)
        {
            Debug.Log(@"Failed to Delete authdata: " + e.Message);
        }

        if (SyncManager != null)
        {
            Dataset.Remove(USER_ID);
            Dataset.Remove(AUTH_TOKEN);
            Dataset.SynchronizeAsync();
        }

        PlayerPrefs.DeleteKey(USER_ID);
        PlayerPrefs.DeleteKey(AUTH_TOKEN);
    }

    /// <summary>
    /// Does nothing without a sync manager (Cognito setup failed or the build is not SOLVETRA) or after
    /// the user was deleted.
    /// </summary>
    private void storeAuthData()
    {
        if (SyncManager != null && !userDeleted)
        {
            Debug.Log(@"StoreAuthData!");

            Dataset.Put(USER_ID, UserId);
            Dataset.Put(AUTH_TOKEN, GameAuthToken);
            Dataset.SynchronizeAsync();
        }
    }

    #endregion

    /// <summary>
    /// An empty userId deletes the user, which sets userDeleted for the rest of this instance's
    /// life; a non-empty one adopts the id and token and saves them, and ReinitGame then receives
    /// true. Both paths mark the player logged out and guest, clear the link, and reload auth data.
    /// </summary>
    public void ForceNewUser(string userId, string password)
    {
        if (userDeleted)
            return;

        if (Ingame.Instance != null)
        {
            Ingame.Instance.NoRewardAnim = true;
        }

        Updater.Instance.PlatformManager.InvalidateUserId();
        
        bool registerOnStart = false;

        if (string.IsNullOrEmpty(userId))
        {
            Debug.Log(@"ForceNewUser!");
            DeleteUser();
            registerOnStart = false;
        }
        else
        {
            Debug.Log(@"ForceChangeUser " + userId);
            UserId = userId;
            GameAuthToken = password;
            saveAuthData();
            registerOnStart = true;
        }

        LoggedIn = false;
        IsGuest = true;
        DynamicLink = null;
        Updater.Instance.ReinitGame(registerOnStart);

        StartCoroutine(loadAuthData());
    }

    /// <summary>
    /// userDeleted is set last, so deleteAuthData can still run its dataset and PlayerPrefs
    /// removals.
    /// </summary>
    public void DeleteUser()
    {
        if (Ingame.Instance != null)
        {
            Ingame.Instance.NoRewardAnim = true;
        }

        UserId = @"0";
        GameAuthToken = null;
        deleteAuthData();
        DynamicLink = null;
        userDeleted = true;
    }
}
