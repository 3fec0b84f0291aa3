/*
 * Runs the game's startup and save lifecycle as a state machine over LoadingState. A host calls
 * Initialized, then ConnectionEstablished with a storage, which starts LoadGame; storage answers
 * through loadDone, InitializeIngame builds the Ingame, and Update applies offline time, moves to
 * Running, and then saves on a timer or on request through save and the saveDone callback. Server
 * saves arriving later reach onReloadGameFromServer, registered with MetaManager in the
 * constructor, which weighs playtime, sessions and time-cheat checks and may replace the local
 * core or event game. Popups for these replacements are only flagged there and shown later by
 * Update once a MetaContext exists.
 */
using System;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

public class GameLoader
{
	/// <summary>
	/// The declared order matters: IsSaveLoaded tests CurrentState &gt;= IngameInit and
	/// onReloadGameFromServer tests CurrentState &lt; IngameInit, so inserting or reordering values
	/// changes both checks.
	/// </summary>
	public enum LoadingState : int
	{
		Error,
		Initialization,
		Connecting,
		LoadingFromServer,
		IngameInit,
		ProcessingOfflineProgress,
		WaitingForOverrideGameConfirmation,
		Running,
	};

	/// <summary>
	/// Recomputed at the end of every Update: NotPossible outside Running or for guest storage,
	/// InProgress while a save is pending, TooEarly within FORCE_SAVE_TIME of a player save,
	/// otherwise Ready.
	/// </summary>
	public enum SaveState : int
	{
		NotPossible,
		Ready,
		InProgress,
		TooEarly,
	}

	/// <summary>
	/// Reset by the CurrentState setter; notConnectedOrTimedOut treats a value above 20 seconds as
	/// a timeout.
	/// </summary>
	public float TimeSinceLastStateChange;

	private LoadingState currentState;
	public LoadingState CurrentState
	{
		get { return currentState; }
		// Any assignment resets the timer, even to the same state, so repeated Error assignments
		// in Update while MetaManager.HasError keep it at zero.
		private set
		{
			currentState = value;
			TimeSinceLastStateChange = 0;
		}
	}
	public SaveState CurrentSaveState { get; private set; }
	private readonly Stopwatch loadingTimer = Stopwatch.StartNew();

	public int NumSaves { get; private set; }
	public bool IsGuest { get; private set; }
	public bool SaveStarted { get; private set; }
	public bool HandlesGuestLogsIn { get; private set; }

	/// <summary>
	/// Counts down in Update while Running; save resets it to SAVE_TIME, or to UNFOCUSED_SAVE_TIME
	/// when a model is in offline mode.
	/// </summary>
	private float timeToSave = SAVE_TIME;
	/// <summary>
	/// Starts at FORCE_SAVE_TIME so the save state is Ready rather than TooEarly before any player
	/// save.
	/// </summary>
	private float timeSinceLastPlayerSave = FORCE_SAVE_TIME;
	private const float SAVE_TIME = 180;
	private const float UNFOCUSED_SAVE_TIME = 60 * 60;
	private const float FORCE_SAVE_TIME = 10;

	/// <summary>
	/// A local save counts as a time cheat only if its playtime exceeds the remote one by more than
	/// this many seconds and also by more than this factor times the remote elapsed time.
	/// </summary>
	private const float ADDITIONAL_ANTI_CHEAT_ELAPSED = 30 * 60;
	private const float ADDITIONAL_ANTI_CHEAT_FACTOR = 0.25f;
	private bool notConnectedOrTimedOut { get { return !storage.IsConnectedProperly || TimeSinceLastStateChange > 20f; } }

	public bool IsSaveLoaded
	{
		// All three must hold: state at IngameInit or later (or a forced server reload whose save
		// has arrived), meta not outdated unless guest or disconnected/timed out, and all asset
		// bundles loaded.
		get { return (CurrentState >= LoadingState.IngameInit || (forceLoadFromServer && MetaManager.ReceivedServerSave)) && ((!storage.OutdatedMeta || IsGuest || notConnectedOrTimedOut)) && MIDEVIA.AssetBundleLoader.AreAllBundlesLoaded; }
	}

	public string LastError { get; private set; }

	private const string LOADING_TIMEOUT = "Loading timed out!\nPlease check your internet connection, quit and restart the app.";

	private BaseStorage storage;
	private PremiumManager premiumManager;
	private MetaManager metaManager;
	private float firstUpdateAfterLoad;
	private float firstUpdateAfterLoadEvent;
	private float timeSinceLastStart;
	private DateTime timeOfLastSave;
	private int retryAttempts;
	private bool skipOfflineProgress;
	private bool loadStarted;
	private bool triedToLoad;
	private bool triedToSave;
	private bool playerSaveInProgress;
	private bool showSavegameRestored;
	private bool showIntegrityError;
	private bool showTimeCheatError;
	private double timeCheatTimeDiff;
	public float TimeToRetry;

	private bool forceLoadFromServer;

	/// <summary>
	/// Starts as a guest in Initialization; storage stays null until ConnectionEstablished, and
	/// save and RetryLoadSave check for that.
	/// </summary>
	public GameLoader()
	{
		IsGuest = true;
		CurrentState = LoadingState.Initialization;
		premiumManager = new PremiumManager();
		metaManager = new MetaManager();
		metaManager.SetOnGameUpdatedFromServerCallback(onReloadGameFromServer);
		metaManager.SetOnPremiumUpdatedFromServerCallback(premiumManager.OnInventoryRefreshed);
	}

	public void Initialized()
	{
		// Logs the time spent in the first-update phase and restarts the stopwatch for the next
		// phase.
		trackAndRestart("Startup", "FirstUpdate", "KongregateInit");
		CurrentState = LoadingState.Connecting;
	}

	public void NoKongregateConnection()
	{
		// Ignored on mobile platforms and when already in Error, so the first error message is
		// kept.
		if (CurrentState != LoadingState.Error && !Application.isMobilePlatform)
		{
			CurrentState = LoadingState.Error;
			LastError = Lean.LeanLocalization.GetTranslationText("NoKongregateConnection");
			Tracking.Manager.TrackException(LastError, false);
		}
	}

	public void ConnectionEstablished(BaseStorage storage)
	{
		// The same storage goes to both managers before LoadGame, because loading and the
		// server-reload callback both read it.
		this.storage = storage;
		trackAndRestart("Startup", "KongregateInit", "ReceiveSavegame");
		premiumManager.SetStorage(this.storage);
		metaManager.SetStorage(this.storage);
		IsGuest = this.storage.IsGuest;
		LoadGame();
	}

	public void LoadGame()
	{
		// Guards against a second load while one is pending; loadDone clears the flag and OnReinit
		// can set it to swallow one call.
		if (loadStarted)
		{
			return;
		}

		UnityEngine.Debug.Log("Trying to load game...");
		CurrentState = LoadingState.LoadingFromServer;
		// Clearing the running game makes server updates during loading take the branch of
		// onReloadGameFromServer that compares against storage's objects.
		Ingame.Instance = null;
		storage.Load(loadDone, false);
		loadStarted = true;
	}

	/// <summary>
	/// playerSaveInProgress makes saveDone show a message on failure; a player save also goes
	/// remote and keeps the save state TooEarly for FORCE_SAVE_TIME seconds.
	/// </summary>
	public void ForceSave(bool asPlayer = false)
	{
		playerSaveInProgress = true;
		save(saveRemote: asPlayer);
		if (asPlayer) timeSinceLastPlayerSave = 0;
	}

	/// <summary>
	/// Missing models count as zero playtime and sessions. Remote wins when it exists and is
	/// forced, local is missing, local playtime is not greater, or local has fewer sessions; e.g.
	/// both at 100 s gives a remote win because of &lt;=. showPopup needs remote ahead by at least
	/// 30 s: 100 vs 130 shows it, 100 vs 129 does not.
	/// </summary>
	private bool isNewerGame(GameModel localGame, GameModel remoteGame, bool force, out bool showPopup)
	{
		var localPlayTimeSecs = localGame != null ? localGame.Score.SecondsAfterFirstStart : 0;
		var remotePlayTimeSecs = remoteGame != null ? remoteGame.Score.SecondsAfterFirstStart : 0;
		var localSessions = localGame != null ? localGame.Score.NumSessions : 0;
		var remoteSessions = remoteGame != null ? remoteGame.Score.NumSessions : 0;
		if (Application.isEditor)
		{
			UnityEngine.Debug.Log("Local playtime " + MIDEVIA.LocaHelper.AsTimeString((float)localPlayTimeSecs, true, true) + "/" + localSessions
				+ " vs remote playtime " + MIDEVIA.LocaHelper.AsTimeString((float)remotePlayTimeSecs, true, true) + "/" + remoteSessions);
		}

		var badPlaytime = localPlayTimeSecs <= remotePlayTimeSecs;
		var badSessions = localSessions < remoteSessions;

		if (badPlaytime) Tracking.Manager.SetCustomData(Tracking.Events.LocalGameReplaced.ToString(), "Playtime", remotePlayTimeSecs - localPlayTimeSecs);
		else if (badSessions) Tracking.Manager.SetCustomData(Tracking.Events.LocalGameReplaced.ToString(), "Session", remoteSessions - localSessions);

		if (localPlayTimeSecs + 30 <= remotePlayTimeSecs) showPopup = true;
		else showPopup = false;

		// A null remote game never wins, even when forced.
		return remoteGame != null && (force || localGame == null || badPlaytime || badSessions);
	}

	/// <summary>
	/// Each side's playtime is its stored seconds plus the time elapsed since that save. Example:
	/// local 20000 s with no elapsed, remote 5000 s plus 4000 s elapsed gives 9000; 20000 exceeds
	/// 9000 + 1800 and 9000 + 1000, so it is a cheat. With local 10000 the difference is 1000,
	/// below 1800, so it is not.
	/// </summary>
	private bool isTimeCheat(GameModel localGame, GameModel remoteGame, float localElapsed, float remoteElapsed)
	{
		if (localGame == null || remoteGame == null)
			return false;

		var localPlaytimeSecs = localGame.Score.SecondsAfterFirstStart + localElapsed;
		var remotePlaytimeSecs = remoteGame.Score.SecondsAfterFirstStart + remoteElapsed;
		if (Application.isEditor)
		{
			UnityEngine.Debug.Log("Local playtime w/ elapsed " + MIDEVIA.LocaHelper.AsTimeString((float)localPlaytimeSecs, true, true)
				+ " vs remote playtime w/ elapsed " + MIDEVIA.LocaHelper.AsTimeString((float)remotePlaytimeSecs, true, true));
		}

		var timeDiff = localPlaytimeSecs - remotePlaytimeSecs;
		var res = localPlaytimeSecs > remotePlaytimeSecs + ADDITIONAL_ANTI_CHEAT_ELAPSED
			&& localPlaytimeSecs > remotePlaytimeSecs + remoteElapsed * ADDITIONAL_ANTI_CHEAT_FACTOR;

		if (res)
		{
			Tracking.Manager.SetCustomData(Tracking.Events.LocalGameReplaced.ToString(), "TimeCheat", timeDiff);
			// Keeps the first positive difference until Update puts it in the message and resets
			// it to zero.
			if (timeCheatTimeDiff <= 0) timeCheatTimeDiff = timeDiff;
			if (Application.isEditor)
				UnityEngine.Debug.Log("Time cheat detected! " + timeDiff);
		}

		return res;
	}

	/// <summary>
	/// Two paths: with a running Ingame the live models are overwritten in place; without one,
	/// storage's current objects are swapped before InitializeIngame uses them. Only the running
	/// path can return true.
	/// </summary>
	private bool onReloadGameFromServer(GameModel coreGame, GameModel eventGame, float elapsedTime, float elapsedTimeEvent, bool force)
	{
		var isOverridden = false;

		bool showPop;
		if (Ingame.Instance != null)
		{
			Tracking.Manager.SetCustomData(Tracking.Events.LocalGameReplaced.ToString(), "Running", true);
			var newerCoreGame = isNewerGame(Ingame.Instance.CoreModel, coreGame, force, out showPop);
			var newerEventGame = isNewerGame(Ingame.Instance.EventModel, eventGame, force, out showPop);

			var timeCheatCore = isTimeCheat(Ingame.Instance.CoreModel, coreGame, firstUpdateAfterLoad, elapsedTime);
			var timeCheatEvent = isTimeCheat(Ingame.Instance.EventModel, eventGame, firstUpdateAfterLoadEvent, elapsedTimeEvent);
			if (newerEventGame)
			{
				Tracking.Manager.SetCustomData(Tracking.Events.LocalGameReplaced.ToString(), "Reason", "NewerEventGame");
			}
			else if (newerCoreGame)
			{
				Tracking.Manager.SetCustomData(Tracking.Events.LocalGameReplaced.ToString(), "Reason", "NewerCoreGame");
			}

			// If no remote save is newer and none is forced, an integrity error or a time cheat
			// still forces replacement by rerunning isNewerGame with force, which still refuses a
			// null remote game.
			if (!force && !newerCoreGame && !newerEventGame)
			{
				if (storage.RemoteStorage.SavegameIntegrityError || timeCheatCore || timeCheatEvent)
				{
					UnityEngine.Debug.Log("Integrity Error without time/session missmatch or time cheat! " + timeCheatCore + timeCheatEvent);
					newerCoreGame = isNewerGame(Ingame.Instance.CoreModel, coreGame, true, out showPop);
					newerEventGame = isNewerGame(Ingame.Instance.EventModel, eventGame, true, out showPop);
					if (!timeCheatCore && !timeCheatEvent)
						showIntegrityError = true;
					else
						showTimeCheatError = true;
					// Cleared so that the same integrity error does not trigger another
					// replacement on the next reload.
					storage.RemoteStorage.SavegameIntegrityError = false;

					if (timeCheatEvent)
					{
						Tracking.Manager.SetCustomData(Tracking.Events.LocalGameReplaced.ToString(), "Reason", "EventTimeCheat");
					}
					else if (timeCheatCore)
					{
						Tracking.Manager.SetCustomData(Tracking.Events.LocalGameReplaced.ToString(), "Reason", "CoreTimeCheat");
					}
					else if (force)
					{
						Tracking.Manager.SetCustomData(Tracking.Events.LocalGameReplaced.ToString(), "Reason", "ForceUndo");
					}
					else
					{
						Tracking.Manager.SetCustomData(Tracking.Events.LocalGameReplaced.ToString(), "Reason", "SavegameIntegrityError");
					}
				}
			}

			// Done on every reload while a game is running, whether or not anything is replaced.
			Ingame.Instance.CoreGameViewContext.Disable();

			if (showIntegrityError || showTimeCheatError)
			{
				// a little backup when we won't be able to restore ts, so we need at least to track that it happended here...
				Tracking.Manager.TrackEvent(Tracking.Events.LocalGameReplaced.ToString(), Tracking.EventCategories.UserSessions.ToString(), null, -1L);
			}

			// The remote model overwrites the live one; scores, achievements, visible money and
			// factory positions are then refreshed, and ShouldSave makes the next Running Update
			// save.
			if (newerCoreGame)
			{
				UnityEngine.Debug.Log("Replace running local main workshop with server backup");
				isOverridden |= coreGame.OverrideOtherGameModel(Ingame.Instance.CoreModel);
				if (Ingame.Instance.CoreGameViewContext != null)
				{
					Ingame.Instance.CoreModel.Score.InitScores();
					Ingame.Instance.CoreGameViewContext.AchievementsContext.DismissAchievements();
					Ingame.Instance.CoreGameViewContext.VisibleMoney.ReloadMoney();
					foreach (FactoryBaseContext factoryContext in Ingame.Instance.CoreGameViewContext.FactoryContexts)
					{
						factoryContext.PosDirty();
					}
				}
				Ingame.Instance.ShouldSave = true;
			}

			if (newerEventGame)
			{
				// Without a running event game the remote event is only put into storage, where
				// InitializeIngame may later pick it up.
				if (Ingame.Instance.EventModel != null)
				{
					UnityEngine.Debug.Log("Replace running local event workshop with server backup");
					isOverridden |= eventGame.OverrideOtherGameModel(Ingame.Instance.EventModel);
					if (Ingame.Instance.EventGameViewContext != null)
					{
						Ingame.Instance.EventModel.Score.InitScores();
						Ingame.Instance.EventGameViewContext.AchievementsContext.DismissAchievements();
						Ingame.Instance.EventGameViewContext.VisibleMoney.ReloadMoney();
					}
					Ingame.Instance.ShouldSave = true;
				}
				else
				{
					UnityEngine.Debug.Log("Just save the event. We can't guarantee that it's still the same etc.");
					storage.CurrentEventObject = eventGame;
				}
			}

			// Only replaced models advance by the remote elapsed time; the other gets 0.
			if (!force && (newerCoreGame || newerEventGame))
				Ingame.Instance.Update(newerCoreGame ? elapsedTime : 0, newerEventGame ? elapsedTimeEvent : 0);
		}
		else
		{
			// Nothing runs yet, so comparison is against storage's objects, and a cheat or
			// integrity error sets force so every non-null remote save wins, subject to the
			// reward-index check below.
			Tracking.Manager.SetCustomData(Tracking.Events.LocalGameReplaced.ToString(), "Running", false);

			var timeCheatCore = isTimeCheat(storage.CurrentStoreObject as GameModel, coreGame, firstUpdateAfterLoad, elapsedTime);
			var timeCheatEvent = isTimeCheat(storage.CurrentEventObject as GameModel, eventGame, firstUpdateAfterLoadEvent, elapsedTimeEvent);

			// local game load startup right now!
			if (timeCheatCore || timeCheatEvent || storage.RemoteStorage.SavegameIntegrityError)
			{
				UnityEngine.Debug.Log("Integrity Error without time/session missmatch!");
				force = true;
				if (!timeCheatCore && !timeCheatEvent)
					showIntegrityError = true;
				else
					showTimeCheatError = true;
				storage.RemoteStorage.SavegameIntegrityError = false;

				if (timeCheatEvent)
				{
					Tracking.Manager.SetCustomData(Tracking.Events.LocalGameReplaced.ToString(), "Reason", "EventTimeCheat");
				}
				else if (timeCheatCore)
				{
					Tracking.Manager.SetCustomData(Tracking.Events.LocalGameReplaced.ToString(), "Reason", "CoreTimeCheat");
				}
			}

			// Replacement also requires MetaManager to report a negative core reward index.
			var coreGameWon = isNewerGame(storage.CurrentStoreObject as GameModel, coreGame, force, out showPop)
				&& MetaManager.Instance.GetCoreRewardIndex() < 0;

			if (coreGameWon)
			{
				UnityEngine.Debug.Log("Replace local main workshop with server backup");
				if (!force && storage.LocalStorage.CoreGame != null && showPop)
				{
					showSavegameRestored = true;
				}
				storage.CurrentStoreObject = coreGame;
				// The remote save's elapsed seconds become the offline time that Update applies in
				// ProcessingOfflineProgress.
				timeSinceLastStart = firstUpdateAfterLoad = elapsedTime;
				if (!timeCheatCore)
				{
					Tracking.Manager.SetCustomData(Tracking.Events.LocalGameReplaced.ToString(), "Reason", "NewerCoreGame");
				}
			}

			var eventGameWon = isNewerGame(storage.CurrentEventObject as GameModel, eventGame, force, out showPop)
				&& MetaManager.Instance.GetEventRewardIndex() < 0;
			if (eventGameWon)
			{
				UnityEngine.Debug.Log("Replace local event workshop with server backup");
				if (!force && storage.LocalStorage.EventGame != null && showPop)
				{
					showSavegameRestored = true;
				}
				storage.CurrentEventObject = eventGame;
				firstUpdateAfterLoadEvent = elapsedTimeEvent;
				if (!timeCheatEvent)
				{
					Tracking.Manager.SetCustomData(Tracking.Events.LocalGameReplaced.ToString(), "Reason", "NewerEventGame");
				}
			}

			if (coreGameWon || eventGameWon)
			{
				Tracking.Manager.TrackEvent(Tracking.Events.LocalGameReplaced.ToString(), Tracking.EventCategories.UserSessions.ToString(), null, -1L);
			}
		}

		// Before the game is initialised, replacements raise no popup; any flag set above is
		// dropped here.
		if (CurrentState < LoadingState.IngameInit)
		{
			showIntegrityError = false;
			showTimeCheatError = false;
			showSavegameRestored = false;
		}

		return isOverridden;
	}

	/// <summary>
	/// True only for a non-null save whose EventName equals the active event's name, with no active
	/// event never matching, and when the MetaContext reports no update needed for the event.
	/// </summary>
	private bool EventSaveFitsActiveEvent(GameModel save)
	{
		var activeEvent = MetaManager.Instance.GetActiveEvent();
		return save != null
			&& save.EventName.Equals(activeEvent != null ? activeEvent.Name : null)
			&& !Ingame.Instance.MetaContext.NeedsUpdateForEvent(false);
	}

	/// <summary>
	/// Builds a fresh Ingame that keeps the previous active tab and restart flag; the event game is
	/// started only when the stored event save fits the active event.
	/// </summary>
	public void InitializeIngame()
	{
		if (CurrentState == LoadingState.Error)
		{
			return;
		}

		if (MetaManager.HasError)
		{
			CurrentState = LoadingState.Error;
			LastError = MetaManager.CurrentError;
			return;
		}

		var oldIngame = Ingame.Instance;
		var lastTab = oldIngame != null ? oldIngame.ActiveGameTab : null;
		var triggerRestart = oldIngame != null ? oldIngame.TriggerRestart : false;

		var newIngame = new Ingame(storage, lastTab);
		newIngame.InitCoreGame(triggerRestart);
		if (EventSaveFitsActiveEvent(storage.CurrentEventObject as GameModel))
		{
			newIngame.InitEventGame(false);
		}
		// Published only after both inits, so the previous instance stays current while the new
		// one is set up.
		Ingame.Instance = newIngame;

		trackAndRestart("Startup", "IngameInit", "OfflineProcessing");
		// Without the skip, Update applies the offline time on its next call and then moves to
		// Running.
		if (skipOfflineProgress)
		{
			skipOfflineProgress = false;
		}
		else
		{
			CurrentState = LoadingState.ProcessingOfflineProgress;
		}
	}

	public void HandleGuestLogsIn()
	{
		IsGuest = false;
		metaManager.Refresh(null);
	}

	/// <summary>
	/// Skips saving if the last successful save was under a second ago; timeOfLastSave starts at
	/// DateTime's default, so the first suspend always tries.
	/// </summary>
	public void Suspend()
	{
		if (DateTime.Now - timeOfLastSave > TimeSpan.FromSeconds(1))
		{
			save(false);
		}
	}

	/// <summary>
	/// Puts the loader back to IngameInit, marks the running instance for recreation and refreshes
	/// meta; HandlesGuestLogsIn is cleared.
	/// </summary>
	public void OverrideLocalWithServer()
	{
		IsGuest = false;
		CurrentState = LoadingState.IngameInit;
		Ingame.Instance.RecreateInstance = true;
		metaManager.Refresh(null);
		HandlesGuestLogsIn = false;
		UnityEngine.Debug.Log("OverrideLocalWithServer");
	}

	/// <summary>
	/// Pending offline time is dropped and the state jumps to Running so that save passes its state
	/// check; a backup of the current store object is taken unless forced.
	/// </summary>
	public void OverrideServerWithLocal(bool force = false)
	{
		firstUpdateAfterLoad = 0;
		firstUpdateAfterLoadEvent = 0;
		IsGuest = false;
		if (!force)
			storage.BackupCurrentStoreObject();
		CurrentState = LoadingState.Running;
		save(false);
		metaManager.Refresh(null);
		HandlesGuestLogsIn = false;
		UnityEngine.Debug.Log("OverrideServerWithLocal");
	}

	/// <summary>
	/// Redoes a failed save in preference to a failed load, then backs off exponentially:
	/// TimeToRetry becomes 2^attempts, i.e. 1, 2, 4, 8 seconds. Returns true whenever a retry
	/// window was open, even if neither flag was set.
	/// </summary>
	public bool RetryLoadSave()
	{
		if (storage != null)
		{
			if (TimeToRetry <= 0)
			{
				UnityEngine.Debug.Log("Retry...");
				if (!PremiumManager.IsInitialized || !MetaManager.IsInitialized)
				{
					MetaManager.Instance.Refresh(null);
				}
				if (triedToSave)
				{
					save(false);
				}
				else if (triedToLoad)
				{
					LoadGame();
				}
				TimeToRetry = (float)Math.Pow(2, retryAttempts++);
				triedToSave = triedToLoad = false;
				return true;
			}
			UnityEngine.Debug.Log("Too early to retry!");
		}
		return false;
	}

	/// <summary>
	/// Losing focus puts models in offline mode, which makes save pick UNFOCUSED_SAVE_TIME;
	/// regaining focus caps the countdown, e.g. 3500 s remaining becomes 180 s.
	/// </summary>
	public void SetFocus(bool focus)
	{
		if (Ingame.Instance != null && Ingame.Instance.CoreModel != null)
		{
			Ingame.Instance.CoreModel.SetOfflineMode(!focus);
		}
		if (Ingame.Instance != null && Ingame.Instance.EventModel != null)
		{
			// better safe that sorry since the user may not have a current event
			Ingame.Instance.EventModel.SetOfflineMode(!focus);
		}
		if (focus)
		{
			timeToSave = Math.Min(timeToSave, SAVE_TIME);
		}
		if (!focus)
		{
			GC.Collect();
		}
	}

	/// <summary>
	/// The tracked name includes the state before the timeout and, if bundles were missing, a
	/// NoBundles suffix.
	/// </summary>
	public void Timeout()
	{
		var lastState = CurrentState;

		CurrentState = LoadingState.Error;
		LastError = LOADING_TIMEOUT;

		Tracking.Manager.TrackException($"LOADING_TIMEOUT_{lastState}{(MIDEVIA.AssetBundleLoader.AreAllBundlesLoaded ? string.Empty : "NoBundles")}", true);
	}

	/// <summary>
	/// Meta errors are checked first and stop the frame in Error before any game update runs.
	/// </summary>
	public void Update(float elapsed)
	{
		if (MetaManager.HasError)
		{
			CurrentState = LoadingState.Error;
			LastError = MetaManager.CurrentError;
			return;
		}

		var ingame = Ingame.Instance;
		if (CurrentState == LoadingState.ProcessingOfflineProgress)
		{
			// Stored offline seconds are applied once to core and event and then zeroed; with
			// none, a normal frame is run with -1 for the event.
			if (firstUpdateAfterLoad > 0)
			{
				ingame.Update(firstUpdateAfterLoad, firstUpdateAfterLoadEvent);
				firstUpdateAfterLoad = firstUpdateAfterLoadEvent = 0;
				trackAndRestart("Startup", "OfflineProcessing", "CoreGame");
			}
			else
			{
				ingame.Update(elapsed, -1f);
			}
			// Entering Running and saving immediately persists the offline result.
			CurrentState = LoadingState.Running;
			save(false);
		}
		else if (CurrentState == LoadingState.Running && ingame.Running)
		{
			premiumManager.Update(elapsed);
			metaManager.Update(elapsed);
			ingame.Update(elapsed, -1f);

			// Have cleanup after Update
			if (elapsed > 5f)
			{
				Ingame.Instance.CoreGameViewContext.Disable();
				ingame.GameViewContext.VisibleMoney.ReloadMoney();
				GC.Collect();
			}
			timeToSave -= elapsed;
			// Saves when the countdown runs out or a replacement requested it; save resets
			// timeToSave, and saveDone clears ShouldSave.
			if (timeToSave < 0 || ingame.ShouldSave)
			{
				save(false);
			}
			timeSinceLastPlayerSave += elapsed;

			Tracking.Manager.UpdateFirstDayTracking();
		}
		else if (CurrentState == LoadingState.Running && !ingame.Running)
		{
			ingame.GameViewContext.Update(elapsed);
			ingame.MetaContext.Update(elapsed);
		}

		if (CurrentState != LoadingState.Running || storage.IsGuest)
		{
			CurrentSaveState = SaveState.NotPossible;
		}
		else if (SaveStarted)
		{
			CurrentSaveState = SaveState.InProgress;
		}
		else if (timeSinceLastPlayerSave < FORCE_SAVE_TIME)
		{
			CurrentSaveState = SaveState.TooEarly;
		}
		else
		{
			CurrentSaveState = SaveState.Ready;
		}

		// Waits until a MetaContext exists. Integrity errors take priority over time cheats, which
		// take priority over a restore notice; all three flags are cleared together, so
		// lower-priority notices are dropped, and the remote ShowSyncErrors flag only controls
		// whether the message is shown.
		if (showSavegameRestored || showIntegrityError || showTimeCheatError)
		{
			if (Ingame.Instance?.MetaContext != null)
			{
				string translationText;
				object data = null;
				if (showIntegrityError)
				{
					translationText = "SavegameIntegrityError";
				}
				else if (showTimeCheatError)
				{
					translationText = "SavegameTimeCheatError";
					data = MIDEVIA.LocaHelper.AsTimeString((float)timeCheatTimeDiff, true, true);
					timeCheatTimeDiff = 0;
				}
				else
				{
					translationText = "SavegameRestored";
				}

				if(MIDEVIA.Constants.Instance.GetRemoteBool("ShowSyncErrors", false, true))
					Ingame.Instance.MetaContext.ShowTransactionMessage(translationText, data, false);
				showSavegameRestored = showIntegrityError = showTimeCheatError = false;
			}
		}
	}

	/// <summary>
	/// timeSinceLastStart is the seconds since the previous session as set by loadDone, or the
	/// remote elapsed time when a server core save replaced the local one.
	/// </summary>
	public void NewSession()
	{
		if (Ingame.Instance != null && Ingame.Instance.CoreModel != null)
			Ingame.Instance.CoreModel.Score.NewSession(timeSinceLastStart);
	}

	// lets just track some milestones
	private void trackAndRestart(string category, string name, string nextName)
	{
		// Logs only; the category and next name appear in the log line, and the stopwatch restarts
		// for the next phase.
		loadingTimer.Stop();
		UnityEngine.Debug.Log($"{category} - {name}: {loadingTimer.ElapsedMilliseconds}, next: {nextName}");
		loadingTimer.Reset();
		loadingTimer.Start();
	}

	private void save(bool saveRemote = false)
	{
		var coreModel = Ingame.Instance != null ? Ingame.Instance.CoreModel : null;

		// Any pending save, meta transaction, pending storage call, missing storage or missing
		// core model cancels the save without a retry.
		if (SaveStarted || MetaManager.TransactionInProgress || storage == null || storage.PendingNonBlockingCalls || coreModel == null)
		{
			return;
		}

		// A local save is also skipped while there is no core view context, or while the offline
		// summary is shown before offline revenue is applied, unless an integrity or time-cheat
		// popup is pending.
		if (!saveRemote && (Ingame.Instance.CoreGameViewContext == null || (Ingame.Instance.CoreGameViewContext.PopupContext.ShowOfflineSummary && !Ingame.Instance.CoreModel.OfflineRevenueApplied)))
		{
			if (!showIntegrityError && !showTimeCheatError)
				return;
		}

		// A failed save can be retried from the error state.
		if (CurrentState == LoadingState.Running || CurrentState == LoadingState.Error)
		{
			var eventModel = Ingame.Instance != null ? Ingame.Instance.EventModel : null;
			// An event that does not fit the active event is left out, and only the core game is
			// saved.
			if (!EventSaveFitsActiveEvent(eventModel)) eventModel = null;

			this.timeToSave = coreModel.OfflineMode || (eventModel != null && eventModel.OfflineMode)
				? UNFOCUSED_SAVE_TIME : SAVE_TIME;
			UnityEngine.Debug.Log("Saving...");

			// An event save with no local event game yet is pushed remotely as a backup.
			var saveBackup = eventModel != null && storage.LocalStorage.EventGame == null;
			SaveStarted = true;
			// Goes remote when no server save has arrived yet, when requested, or for that backup,
			// but never for guests or without a proper connection.
			storage.Save(coreModel, eventModel, saveDone, false, (!MetaManager.ReceivedServerSave || saveRemote || saveBackup) && !IsGuest && storage.IsConnectedProperly);
			MetaManager.Instance.SaveOptions(null);
		}
		else
		{
			UnityEngine.Debug.Log("Won't save, game isn't loaded yet");
		}
	}

	/// <summary>
	/// Always moves to IngameInit first; an error switches to Error and sets triedToLoad for
	/// RetryLoadSave. A guest with a save waits for override confirmation, and with no save all
	/// offline times are zeroed.
	/// </summary>
	private void loadDone(object loadedObject, object loadedEventObject, float secondsSinceLastSession, float secondsSinceLastSessionEvent, string error)
	{
		trackAndRestart("Startup", "ReceiveSavegame", "IngameInit");
		UnityEngine.Debug.Log("loadDone");
		loadStarted = false;

		CurrentState = LoadingState.IngameInit;
		firstUpdateAfterLoad = secondsSinceLastSession;
		firstUpdateAfterLoadEvent = secondsSinceLastSessionEvent;
		timeSinceLastStart = secondsSinceLastSession;
		if (error != null)
		{
			string message = "Error while loading game: " + error;
			UnityEngine.Debug.Log(message);
			LastError = message;
			Tracking.Manager.TrackException(error, true);
			CurrentState = LoadingState.Error;
			triedToLoad = true;
		}
		else
		{
			if (loadedObject != null)
			{
				UnityEngine.Debug.Log("Game loaded!");
				if (IsGuest)
				{
					CurrentState = LoadingState.WaitingForOverrideGameConfirmation;
				}
				LastError = null;
				if (loadedEventObject != null)
				{
					UnityEngine.Debug.Log("Event game loaded!");
				}
			}
			else
			{
				UnityEngine.Debug.Log("No savegame!");
				firstUpdateAfterLoad = 0;
				firstUpdateAfterLoadEvent = 0;
				timeSinceLastStart = 0;
				// The loader still thinks it is a guest while storage is not, and the server has
				// no save, so the local game is pushed up without a backup; this sets the state to
				// Running.
				if (IsGuest && !storage.IsGuest)
				{
					UnityEngine.Debug.Log("OverrideServerWithLocal, because no server save exists");
					OverrideServerWithLocal(true);
				}
				Tracking.Manager.TrackScreen("FirstStart");
				LastError = null;
			}
		}
	}

	/// <summary>
	/// On the first failure LastError is null, so the save is retried at once; that sets LastError,
	/// so a second failure goes to Error with triedToSave set. Errors containing "Code 0" are not
	/// tracked.
	/// </summary>
	private void saveDone(string error)
	{
		SaveStarted = false;
		if (Ingame.Instance != null)
		{
			Ingame.Instance.ShouldSave = false;
		}
		if (error != null)
		{
			string message = "Error while saving game: " + error;
			UnityEngine.Debug.Log(message);
			if (LastError != null)
			{
				if (!error.Contains("Code 0"))
				{
					Tracking.Manager.TrackException(error, true);
				}
				CurrentState = LoadingState.Error;
				triedToSave = true;
			}
			else
			{
				if (!error.Contains("Code 0"))
				{
					Tracking.Manager.TrackException(error, false);
				}
				save(false);
			}
			LastError = message;
			if(playerSaveInProgress)
			{
				Ingame.Instance.MetaContext.ShowTransactionMessage("PlayerSaveError", error, false);
				playerSaveInProgress = false;
			}
		}
		else
		{
			// Success returns the loader to Running, which also ends an Error state left by an
			// earlier save failure.
			NumSaves++;
			playerSaveInProgress = false;
			CurrentState = LoadingState.Running;
			UnityEngine.Debug.Log("Saved " + NumSaves + "!");
			LastError = null;
			// Until a server save has been received, each successful non-guest save refreshes
			// meta.
			if(!MetaManager.ReceivedServerSave && !IsGuest)
            {
				metaManager.Refresh(null);
            }
			timeOfLastSave = DateTime.Now;
		}
	}

	public void OnReinit(bool forceLoadFromServer)
	{
		CurrentState = LoadingState.Connecting;
		// A forced server reload also lets IsSaveLoaded report true as soon as MetaManager has
		// received the server save.
		this.forceLoadFromServer = forceLoadFromServer;
		// this way we will skip the first load -> only the second time
		loadStarted = forceLoadFromServer;
	}
}
