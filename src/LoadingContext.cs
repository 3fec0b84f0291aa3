/*
 * Keeps a set of data-bound flags and texts for the loading, error, guest-warning and
 * existing-game screens in step with a GameLoader. Update is meant to be called each frame with
 * the elapsed time: it reads the loader's state and save state, changes only the values that
 * differ, and returns early while the game is being set up or an error is shown. Two timers are
 * shared across calls, one for the growing progress dots and one for the guest warning. Click
 * handlers change the same flags and call the loader to resolve a save conflict or retry a failed
 * load.
 */
using Slash.Unity.DataBind.Core.Data;
using UnityEngine;

public class LoadingContext : Context {
    /// <summary>
    /// Seconds of guest play, summed from elapsed while the warning is closed, before the warning
    /// shows again.
    /// </summary>
    private const float NO_SAVE_WARNING_TIME = 300;
    /// <summary>
    /// A dot is added once the summed elapsed time passes 2 seconds; the overshoot is dropped when
    /// the sum resets to 0.
    /// </summary>
    private const float TIME_FOR_NEW_POINT = 2f;
    private GameLoader gameLoader;
    /// <summary>
    /// Grows only during IngameInit and goes back to 0 after a successful save retry.
    /// </summary>
    private float loadingTime = 0;
    private float timeToNextLoadingPoints=0;
    /// <summary>
    /// Holds the SaveContext made in the constructor; it is ticked only once the game runs and the
    /// first-time tutorial has progressed.
    /// </summary>
    private readonly Property<SaveContext> saveContextProperty = new Property<SaveContext>();
    /// <summary>
    /// Starts at 15, so the first warning comes after 285 more seconds of guest play; after the
    /// guest closes it, it resets to 0 and a full 300 seconds are needed.
    /// </summary>
    private float timeSinceGuestPopup = 15;
    #region Databound properties
    private readonly Property<bool> showLoadingScreenProperty = new Property<bool>(true);
    private readonly Property<bool> showNoSaveAsGuestScreenProperty = new Property<bool>(false);
    private readonly Property<bool> showExistingGameFoundScreenProperty = new Property<bool>(false);
    private readonly Property<bool> showErrorScreenProperty = new Property<bool>(false);
    private readonly Property<bool> faqEnabledProperty = new Property<bool>(false);
    private readonly Property<string> errorMessageProperty = new Property<string>();
    private readonly Property<bool> showNoSaveAsGuestIconProperty = new Property<bool>(false);
    private readonly Property<string> currentLoadingStepTextProperty = new Property<string>("Initialization");
    private readonly Property<string> userIdProperty = new Property<string>();
    /// <summary>
    /// Starts as three dots and gains one dot per TIME_FOR_NEW_POINT while loading.
    /// </summary>
    private readonly Property<string> progressProperty = new Property<string>("...");
    #endregion

    public LoadingContext(GameLoader gameLoader) {
        this.gameLoader = gameLoader;
        SaveContext = new SaveContext(gameLoader);
    }

    #region Databound properties getter/setter
    public SaveContext SaveContext {
        get { return this.saveContextProperty.Value; }
        set { this.saveContextProperty.Value = value; }
    }
    public bool ShowLoadingScreen {
        get { return this.showLoadingScreenProperty.Value; }
        set { this.showLoadingScreenProperty.Value = value; }
    }
    public bool ShowNoSaveAsGuestScreen {
        get { return this.showNoSaveAsGuestScreenProperty.Value; }
        set { this.showNoSaveAsGuestScreenProperty.Value = value; }
    }
    public bool ShowExistingGameFoundScreen {
        get { return this.showExistingGameFoundScreenProperty.Value; }
        set { this.showExistingGameFoundScreenProperty.Value = value; }
    }
    public bool ShowErrorScreen {
        get { return this.showErrorScreenProperty.Value; }
        set { this.showErrorScreenProperty.Value = value; }
    }
    public bool FaqEnabled {
        get { return this.faqEnabledProperty.Value; }
        set { this.faqEnabledProperty.Value = value; }
    }
    public string ErrorMessage {
        get { return this.errorMessageProperty.Value; }
        set { this.errorMessageProperty.Value = value; }
    }
    public bool ShowNoSaveAsGuestIcon {
        get { return this.showNoSaveAsGuestIconProperty.Value; }
        set { this.showNoSaveAsGuestIconProperty.Value = value; }
    }
    public string CurrentLoadingStepText {
        get { return this.currentLoadingStepTextProperty.Value; }
        set { this.currentLoadingStepTextProperty.Value = value; }
    }
    public string UserId {
        get { return this.userIdProperty.Value; }
        set { this.userIdProperty.Value = value; }
    }
    public string Progress {
        get { return this.progressProperty.Value; }
        set { this.progressProperty.Value = value; }
    }
    #endregion


    /// <summary>
    /// The order of steps matters: IngameInit and a newly shown error return before the loading
    /// screen, guest warning and save context are touched.
    /// </summary>
    public void Update(float elapsed) {
        // Each bound value is written only when it differs from the current one.
        bool faqEnabled = MIDEVIA.Constants.Instance.GetRemoteBool("ShowFAQ", true, false);
        if (FaqEnabled != faqEnabled)
            FaqEnabled = faqEnabled;

        // A null Updater, manager or id leaves the last known UserId in place.
        if (Updater.Instance != null && Updater.Instance.PlatformManager != null && Updater.Instance.PlatformManager.UserId != null && !Updater.Instance.PlatformManager.UserId.Equals(UserId))
            UserId = Updater.Instance.PlatformManager.UserId;

        // Only the states strictly between Error and Running animate the dots; a failed load
        // (Error) or a finished one stops them, and the dots keep growing with no cap.
        if (gameLoader.CurrentState < GameLoader.LoadingState.Running && gameLoader.CurrentState!=GameLoader.LoadingState.Error) {
            timeToNextLoadingPoints += elapsed;
            if (timeToNextLoadingPoints > TIME_FOR_NEW_POINT) {
                timeToNextLoadingPoints = 0;
                Progress= Progress + ".";
            }
        }
        // During game setup, the text reads LoadingFromServer until the save is loaded, then shows
        // the state's name.
        if (gameLoader.CurrentState == GameLoader.LoadingState.IngameInit) {
            CurrentLoadingStepText = gameLoader.IsSaveLoaded ? gameLoader.CurrentState.ToString() : GameLoader.LoadingState.LoadingFromServer.ToString();
            loadingTime += elapsed;
            return;
        } else if (gameLoader.CurrentState == GameLoader.LoadingState.Error && !ShowErrorScreen) {
            ShowErrorScreen = true;
            ErrorMessage = gameLoader.LastError;
            return;
        } else if(ShowErrorScreen) {//NO UPDATES WHILE ERROR IS SHOWING
            // The error screen closes only once the loader runs with a Ready or TooEarly save
            // state, and this frame then goes on; in every other case it stays and the frame ends
            // here.
            if (gameLoader.CurrentState == GameLoader.LoadingState.Running && (gameLoader.CurrentSaveState == GameLoader.SaveState.Ready || gameLoader.CurrentSaveState == GameLoader.SaveState.TooEarly))
                ShowErrorScreen = false;
            else
                return;
        }
        // Running hides the loading screen unless the guest warning is up; leaving Running shows
        // it again, but for a loader that handles guest logins only while it waits for the
        // override choice.
        if (ShowLoadingScreen && gameLoader.CurrentState == GameLoader.LoadingState.Running && !ShowNoSaveAsGuestScreen)
            ShowLoadingScreen = false;
        else if (!ShowLoadingScreen && gameLoader.CurrentState != GameLoader.LoadingState.Running)
            if (!gameLoader.HandlesGuestLogsIn || gameLoader.CurrentState == GameLoader.LoadingState.WaitingForOverrideGameConfirmation)
                ShowLoadingScreen = true;
        // The chooser between the local and the server game shows while the loader waits for it.
        bool waitingForOverride = gameLoader.CurrentState == GameLoader.LoadingState.WaitingForOverrideGameConfirmation;
        if (ShowExistingGameFoundScreen != waitingForOverride)
            ShowExistingGameFoundScreen = waitingForOverride;
        // The guest warning is brought up to date before the save context or step text.
        updateGuestWarning(elapsed);
        // While the save context is not ticking, the step text is empty when running, a dedicated
        // connect key while connecting outside mobile and the editor, or else the state's name.
        if (gameLoader.CurrentState == GameLoader.LoadingState.Running && Ingame.Instance != null && Ingame.Instance.CoreModel != null && Ingame.Instance.CoreModel.FTUEManager.FTUEProgressed)
            SaveContext.Update(elapsed);
        else
            CurrentLoadingStepText = gameLoader.CurrentState == GameLoader.LoadingState.Running ? "" : (gameLoader.CurrentState == GameLoader.LoadingState.IngameInit && !gameLoader.IsSaveLoaded ? GameLoader.LoadingState.LoadingFromServer.ToString() : (gameLoader.CurrentState == GameLoader.LoadingState.Connecting && !Application.isMobilePlatform && !Application.isEditor ? "ConnectToKongregate" : gameLoader.CurrentState.ToString()));
    }

    /// <summary>
    /// A guest's game is not saved on the server: the icon tells so while a guest plays, and the
    /// warning comes up again after NO_SAVE_WARNING_TIME seconds as a guest.
    /// </summary>
    private void updateGuestWarning(float elapsed) {
        // Both the icon and the warning depend only on a guest being in the Running state.
        bool guestPlaying = gameLoader.IsGuest && gameLoader.CurrentState == GameLoader.LoadingState.Running;
        if (ShowNoSaveAsGuestIcon != guestPlaying)
            ShowNoSaveAsGuestIcon = guestPlaying;
        if (!guestPlaying) {
            // Leaving guest play closes an open warning without resetting its timer.
            if (ShowNoSaveAsGuestScreen)
                ShowNoSaveAsGuestScreen = false;
        } else if (!ShowNoSaveAsGuestScreen) {
            // Time with the warning open is not counted.
            timeSinceGuestPopup += elapsed;
            if (timeSinceGuestPopup > NO_SAVE_WARNING_TIME)
                showNoSaveAsGuestScreen();
        }
    }

    private void showNoSaveAsGuestScreen() {
        ShowNoSaveAsGuestScreen = true;
        // Each showing is tracked, whether it came from the timer or a level-up.
        Tracking.Manager.TrackEvent(Tracking.Events.GuestNoSaveWarning.ToString(), Tracking.EventCategories.UserSessions.ToString());
    }

    #region Click events
    /// <summary>
    /// The local game is replaced by the server's.
    /// </summary>
    public void ConfirmOverrideLocal() {
        // The chooser is hidden at once, but Update derives it from the loader's state each frame,
        // so it returns if the loader still waits.
        ShowExistingGameFoundScreen = false;
        Tracking.Manager.TrackEvent(Tracking.Events.GuestOverrideLocal.ToString(), Tracking.EventCategories.UserSessions.ToString());
        // The loader does the replacing; this context only reacts to its new state.
        gameLoader.OverrideLocalWithServer();
    }

    /// <summary>
    /// The server's game is replaced by the local one.
    /// </summary>
    public void ConfirmOverrideRemote() {
        ShowExistingGameFoundScreen = false;
        Tracking.Manager.TrackEvent(Tracking.Events.GuestOverrideRemote.ToString(), Tracking.EventCategories.UserSessions.ToString());
        // The remote save is overwritten with the local game by the loader.
        gameLoader.OverrideServerWithLocal();
    }

    public void OnCloseNoSaveAsGuestScreen() {
        ShowNoSaveAsGuestScreen = false;
        // Restarts the full 300-second countdown before the next warning.
        timeSinceGuestPopup = 0;
        Tracking.Manager.TrackEvent(Tracking.Events.GuestContinueAfterWarning.ToString(), Tracking.EventCategories.UserSessions.ToString());
    }

    /// <summary>
    /// A guest's level-up is not saved on the server either, so the guest is warned first.
    /// </summary>
    public void OnLevelupAsGuest() {
        // Shows the warning at once, ignoring and not resetting the timer.
        showNoSaveAsGuestScreen();
    }

    public void OnSavegameErrorClicked() {
        if (Application.isMobilePlatform) {
            // On mobile the error button exits: the Updater is told focus is lost before the app
            // quits.
            Updater.Instance.OnApplicationFocus(false);
            Application.Quit();
        } else {
            // Because && binds tighter than ||, a retry is allowed during IngameInit or when a
            // non-null message contains "Code 0".
            bool canRetryLoadingSaveState = gameLoader.CurrentState == GameLoader.LoadingState.IngameInit || ErrorMessage!=null && ErrorMessage.Contains("Code 0");
            if (canRetryLoadingSaveState)
                if (gameLoader.RetryLoadSave()) {
                    loadingTime = 0;
                    ShowErrorScreen = false;
                    ErrorMessage = null;
                }
        }
    }

    public void OnContactSupport() {
        // The FAQ gets the error text only while the error screen is shown; otherwise the click
        // does nothing.
        if (ShowErrorScreen)
            OptionsContext.OpenFAQWithAppData(ErrorMessage);
    }
    #endregion
}
