/*
 * Drives game startup and the app lifecycle each frame through one static GameLoader. It selects
 * the logged-in storage, hands it to the loader, waits for the save, creates the in-game instance
 * and afterwards forwards frame time to the loader. Unity pause, focus and quit events become
 * loader suspend calls, and the back key runs through a chain of handlers ending in a two-second
 * quit confirmation. Awake sets the static Instance and flags read from Constants. Start creates
 * the LoadingContext that Update and ReinitGame use, so neither may run before Start.
 */
using System;
using MIDEVIA;
using Slash.Unity.DataBind.Core.Presentation;
using UnityEngine;
using UnbiasedTimeManager;
using static Tracking;

/*! \brief Connects the game with one storage.
 * Provides the missing glue between the game and its Kongregate integration or local storage. */
public class Updater : MonoBehaviour {
    /// <summary>
    /// Set once a guest-to-account switch begins; nothing here resets it, so the switch runs at
    /// most once per Updater.
    /// </summary>
    private bool handlingGuestLogIn = false;

    public PlatformManager PlatformManager;
    public BaseStorage BaseStorage;

    public ContextHolder LoadingContextHolder;

    public AnimatedTransportItemsSetter TransportItemsSetter;

    public static Updater Instance = null;
    
    public bool IsSuspended { get; private set; }
    
    /// <summary>
    /// Stays null until selectStorage succeeds and is cleared again by ReinitGame; while it is
    /// null, Update keeps retrying the login.
    /// </summary>
    private BaseStorage storage = null;

    public static bool IsSOLVETRA = false;
    public static bool IAPEnabled = false;
    private bool hadUpdatedOnce = false;

    /// <summary>
    /// Seconds spent failing to select storage; past MAX_CONNECTION_TIME, non-mobile platforms
    /// report a missing connection.
    /// </summary>
    private float connectionTime = 0;
    private const float MAX_CONNECTION_TIME = 60;
    private bool sessionIncreased = false;

    private bool firstUpdateAfterSuspend = false;
    /// <summary>
    /// Countdown in seconds before the quit-with-back prompt is hidden again.
    /// </summary>
    private float hideQuitWithBack = 0;
    private const float HIDE_QUIT_WITH_BACK_TIME = 2f;

    /// <summary>
    /// Static, so the loader state is shared by every Updater.
    /// </summary>
    private static GameLoader gameLoader = new GameLoader();

    public bool IsGameRunning {
        get {
            return (gameLoader.CurrentState == GameLoader.LoadingState.Running);
        }
    }

    void Awake() {
        IsSuspended = false;
        Instance = this;
        // Exact, case-sensitive string comparisons against remote constants.
        IsSOLVETRA = "solvetra".Equals(Constants.Instance.GetString(Constants.Type.NETWORK));
        IAPEnabled = "true".Equals(Constants.Instance.GetString(Constants.Type.ACTIVATE_IAP));
        DG.Tweening.DOTween.Init(true, false, DG.Tweening.LogBehaviour.ErrorsOnly).SetCapacity(1000, 250);
    }

    // Use this for initialization
    void Start() {
        this.loadingContext = new LoadingContext(gameLoader);
        this.LoadingContextHolder.Context = this.loadingContext;
        this.LoadingContextHolder.gameObject.SetActive(true);
    }

    void OnApplicationQuit() {
        // A loader still in Initialization has nothing to suspend.
        if (gameLoader.CurrentState != GameLoader.LoadingState.Initialization) {
            Debug.Log("Application ending after " + Time.time + " seconds");
            gameLoader.Suspend();
        }
    }

    bool selectStorage() {
        // Copies the platform credentials into storage; a false return leaves storage null so the
        // next frame tries again.
        if (PlatformManager.LoggedIn) {
            storage = BaseStorage;

            BaseStorage.UserId = PlatformManager.UserId;
            BaseStorage.UserName = PlatformManager.Username;
            BaseStorage.GameAuthToken = PlatformManager.GameAuthToken;
            Debug.Log("Logged in " + BaseStorage.UserId + ", " + BaseStorage.UserName);
        } else {
            Debug.Log("Not connected");
            return false;
        }
        return true;
    }

    void handleGuestLogsIn() {
        Debug.Log("handleGuestLogsIn");
        handlingGuestLogIn = true;
        // Only a different user id triggers a reload of the game for the new account.
        if (!BaseStorage.UserId.Equals(PlatformManager.UserId)) {
            BaseStorage.UserId = PlatformManager.UserId;
            BaseStorage.UserName = PlatformManager.Username;
            BaseStorage.GameAuthToken = PlatformManager.GameAuthToken;
            gameLoader.HandleGuestLogsIn();
            loadingContext.Update(Time.deltaTime);
        }
    }

    void OnApplicationPause(bool pause) {
        Debug.Log("OnApplicationPause: " + pause);
        if (pause) {
            // Focus loss and pause can both arrive for one suspension; this guard makes Suspend
            // run once.
            bool wasSuspended = IsSuspended;
            IsSuspended = true;
            if (!wasSuspended) {
                timeOfLastUpdate = System.DateTime.Now;
                gameLoader.Suspend();
            }
        } else if (IsSuspended) {
            IsSuspended = false;
            if (Ingame.Instance?.CoreModel != null) {
                firstUpdateAfterSuspend = true;
            }
            PremiumManager.Instance.ResumeAfterSuspend();
            Constants.Instance.RefreshRemoteConfig();
        }
    }
    
    public void OnApplicationFocus(bool focus) {
        Debug.Log("OnApplicationFocus: " + focus);
        gameLoader.SetFocus(focus);
        // On mobile and in the editor, focus loss is treated as a pause and passes through the
        // same guard.
        if (Application.isMobilePlatform || Application.isEditor) {
            OnApplicationPause(!focus);
        }
    }

    void handleBackButton() {
        // Check if Back was pressed this frame
        if (Input.GetKeyDown(KeyCode.Escape)) {
            // Open meta screens, then popups, get the back press first; with no Ingame the
            // comparison to true fails and the press falls through.
            if (Ingame.Instance?.MetaContext.HandleBackButton() == true) {
                return;
            }
            
            if (Ingame.Instance?.CoreGameViewContext?.PopupContext.HandleBackButton() == true) {
                return;
            }

            if (Application.platform == RuntimePlatform.Android || Application.isEditor) {

                // An error or a missing MetaContext quits at once; otherwise the first press shows
                // the prompt and a second press within two seconds quits, after suspending the
                // loader through the focus path.
                if (MetaManager.HasError || (Ingame.Instance?.MetaContext?.ShowQuitWithBack ?? true)) {
                    OnApplicationFocus(false);
                    if (Application.isEditor) {
                        Debug.Log("QUIT!");
                    } else {
                        Application.Quit();
                    }
                } else {
                    Ingame.Instance.MetaContext.ShowQuitWithBack = true;
                    hideQuitWithBack = HIDE_QUIT_WITH_BACK_TIME;
                }
            }
        }
    }

    /// <summary>
    /// A value of -1 marks no previous frame, so the first frame has zero elapsed time.
    /// </summary>
    private double lastUpdateTime = -1;

    private const float TIMEOUT_THRESHOLD = 40f;
    public const float TIMEOUT_USE_LOCAL_THRESHOLD = 20f;

    private DateTime timeOfLastUpdate;
    TenjinSetup tenjinSetup;
    LoadingContext loadingContext;

    // Update is called once per frame
    void Update() {

        handleBackButton();

        if (tenjinSetup == null && Constants.Instance.Ready) {
            tenjinSetup = GetComponent<TenjinSetup>() ?? gameObject.AddComponent<TenjinSetup>();
        }

        // Elapsed time comes from UnbiasedTime rather than Unity's clock.
        double time = UnbiasedTime.Instance.timeInSeconds;
        float elapsed = 0;
        if (lastUpdateTime > 0) {
            elapsed = (float)(time - lastUpdateTime);

            // Gaps above 86,400,000 seconds are reported and dropped to zero, so an implausible
            // time jump feeds no counters.
            if (elapsed > 24f * 3600f * 1000f) {
                int days = (int)elapsed / (24 * 3600 * 1000);

                Manager.TrackException("Very high elapsed " + days);
                elapsed = 0;
            }
        }
        lastUpdateTime = time;
        
        // When the unbiased clock has failed, stored meta data is flagged as outdated.
        if (UnbiasedTime.Instance.failed && storage != null) {
            storage.OutdatedMeta = true;
        }

        if (Ingame.Instance?.MetaContext?.ShowQuitWithBack == true) {
            hideQuitWithBack -= elapsed;
            if (hideQuitWithBack <= 0) {
                Ingame.Instance.MetaContext.ShowQuitWithBack = false;
            }
        }

        // Each frame adds at most 0.1 s, so a 5 s freeze counts as 0.1 s and a timeout takes at
        // least 400 frames.
        gameLoader.TimeSinceLastStateChange += Math.Min(Time.deltaTime, 0.1f);

        // Only stages between Initialization and Running can time out; a loader that has not started
        // or is already running never does.
        if (gameLoader.TimeSinceLastStateChange > TIMEOUT_THRESHOLD
            && gameLoader.CurrentState < GameLoader.LoadingState.Running
            && gameLoader.CurrentState != GameLoader.LoadingState.Initialization) {
            gameLoader.Timeout();
        }

        

        // The retry countdown uses unbiased time, so it also advances across a suspension.
        gameLoader.TimeToRetry -= elapsed;

        // While still initializing, only the loading screen updates; once storage exists, the
        // frame ends here.
        if (gameLoader.CurrentState == GameLoader.LoadingState.Initialization) {
            loadingContext.Update(elapsed);
            if (storage != null) return;
        }

        Ingame ingame = Ingame.Instance;

        // Runs on the first frame, when storage is still null, and moves the loader out of
        // Initialization exactly once.
        if (!hadUpdatedOnce) {
            Debug.Log("FirstUpdate");
            hadUpdatedOnce = true;
            gameLoader.Initialized();
            this.loadingContext.Update(elapsed);
        }

        // Until an Ingame exists, or whenever it asks to be recreated, each frame advances login,
        // then save loading, then creation.
        if (ingame == null || ingame.RecreateInstance) {
            if (storage == null) {
                if (!selectStorage()) {
                    Debug.Log("SelectStorageFailed");
                    connectionTime += elapsed;

                    // Mobile platforms keep waiting without ever reporting the missing connection.
                    if (connectionTime > MAX_CONNECTION_TIME && !Application.isMobilePlatform) {
                        gameLoader.NoKongregateConnection();
                    }

                    loadingContext.Update(elapsed);
                    return;
                } else {
                    Debug.Log("ConnectionEstablished");
                    gameLoader.ConnectionEstablished(storage);
                }
                loadingContext.Update(elapsed);
            }

            // Keeps waiting for the save unless the meta layer has already failed.
            if (!gameLoader.IsSaveLoaded && !MetaManager.HasError) {
                loadingContext.Update(elapsed);
                return;
            } else
            if (MetaManager.HasError && MetaManager.CurrentError.Contains("Code 403")) {
                // A 403 on mobile or in the editor discards the user and retries; on other
                // platforms it falls through and the game starts anyway.
                if (Application.isMobilePlatform || Application.isEditor) {
                    this.PlatformManager.ForceNewUser(null, null);
                    MetaManager.Instance.Refresh();
                    return;
                }
            }

            Debug.Log("Init after load");
            gameLoader.InitializeIngame();
            
            this.loadingContext.Update(elapsed);
            // Binds the new Ingame to the ContextHolder on this GameObject.
            GetComponent<ContextHolder>().Context = Ingame.Instance;
            
        } else {
            // The guest-to-account switch waits until the game is running and no save is in
            // progress; otherwise it is checked again next frame.
            if (!handlingGuestLogIn && storage.IsGuest && !PlatformManager.IsGuest
                 && gameLoader.CurrentState == GameLoader.LoadingState.Running) {
                 if (!gameLoader.SaveStarted) {
                     handleGuestLogsIn();
                 }
             }

            // Starts a session once, for a non-guest storage, and resubmits the current score.
            if (!sessionIncreased && !storage.IsGuest) {
                sessionIncreased = true;
                gameLoader.NewSession();
                if (Ingame.Instance?.CoreModel != null) {
                    Ingame.Instance.CoreModel.Score.Resubmit();
                }
            }

            gameLoader.Update(elapsed);
            this.loadingContext.Update(elapsed);
        }
        timeOfLastUpdate = System.DateTime.Now;

        
    }

    /// <summary>
    /// Clears the Ingame instance, local data and store objects and resets both managers. Nulling
    /// storage makes the next Update select storage and load again. The loading context is
    /// refreshed with zero elapsed time.
    /// </summary>
    public void ReinitGame(bool forceLoadFromServer) {
        Debug.Log("Clear everything...");
        Ingame.Instance = null;
        
        this.BaseStorage.LocalStorage.ClearLocalData();
        this.BaseStorage.OverridenStoreObject = null;
        this.BaseStorage.CurrentStoreObject = null;
        this.BaseStorage.CurrentEventObject = null;

        MetaManager.Instance.NewUser();
        PremiumManager.Instance.NewUser();

        storage = null;

        gameLoader.OnReinit(forceLoadFromServer);

        this.loadingContext.Update(0);

        Debug.Log("Clear everything complete!");
    }


}
