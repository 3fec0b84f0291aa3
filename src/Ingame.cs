/*
 * Holds the in-game state for a main game and an optional event game, each a GameModel paired with
 * its own GameViewContext, and exposes bindable flags through Property fields. The constructor
 * sets the singleton, storage and options, but selects no model. InitCoreGame must run before
 * Update does any work, because Update returns early while CoreModel is null. InitEventGame adds
 * the event model unless the meta context first needs an update. Assigning ActiveGameTab swaps
 * which model and view are current, and Update advances both models before refreshing the active
 * view, meta and overlay contexts.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Slash.Unity.DataBind.Core.Data;
using Slash.Unity.DataBind.Core.Presentation;
using static Tracking;
using UnityEngine.EventSystems;
using Newtonsoft.Json;
using MIDEVIA;
using DG.Tweening;
using System.Diagnostics;

public class Ingame: Context {
	/// <summary>
	/// Reentry guard for the ActiveGameTab setter: while it is true, further assignments are
	/// ignored entirely.
	/// </summary>
	private bool tabSwitchInProgress = false;

	/// <summary>
	/// Backing Property objects let data-bound views observe these values through the matching
	/// public properties.
	/// </summary>
	private readonly Property<bool> runningProperty = new Property<bool>(false);
	private readonly Property<bool> isKongregateProperty = new Property<bool>(false);
	private readonly Property<bool> isSOLVETRAProperty = new Property<bool>(false);
	private readonly Property<bool> hasIAPEnabledProperty = new Property<bool>(true);
	private readonly Property<bool> isGuestUserProperty = new Property<bool>(true);
	
	private readonly Property<MetaContext> metaContextProperty = new Property<MetaContext>();
	private readonly Property<GameViewContext> gameViewContextProperty = new Property<GameViewContext>();
	private readonly Property<EventOverlayContext> eventOverlayContextProperty = new Property<EventOverlayContext>();
	private readonly Property<string> activeGameTabProperty = new Property<string>();

	/// <summary>
	/// The tab is written straight to the backing property, bypassing the setter, so GameModel and
	/// GameViewContext stay null until InitCoreGame assigns the tab. A null showTab defaults to
	/// "CoreGame".
	/// </summary>
	public Ingame(BaseStorage storage, string showTab) {
		ShouldSave = false;
		Instance = this;
		Storage = storage;
		IsSOLVETRA = Updater.IsSOLVETRA;
		HasIAPEnabled = Updater.IAPEnabled;
		IsGuestUser = Updater.Instance.PlatformManager.IsGuest;

		// Takes the first non-null source: meta manager options, then locally stored options, then
		// fresh defaults.
		Options = MetaManager.Instance.Options ?? storage.LocalStorage.LocalOptions ?? new Options();
		MetaContext = new MetaContext(Options);
		EventOverlayContext = new EventOverlayContext(MetaContext.IAPPopupContext);
		
		activeGameTabProperty.Value = showTab ?? "CoreGame";
		Running = true;
	}

	public bool Running {
		get { return this.runningProperty.Value; }
		set { this.runningProperty.Value = value; }
	}

	public bool IsKongregate {
		get { return this.isKongregateProperty.Value; }
		set { this.isKongregateProperty.Value = value; }
	}

	public bool IsSOLVETRA {
		get { return this.isSOLVETRAProperty.Value; }
		set { this.isSOLVETRAProperty.Value = value; }
	}

	public bool HasIAPEnabled {
		get { return this.hasIAPEnabledProperty.Value; }
		set { this.hasIAPEnabledProperty.Value = value; }
	}
	
	public bool IsGuestUser {
		get { return this.isGuestUserProperty.Value; }
		set { this.isGuestUserProperty.Value = value; }
	}

	public static Ingame Instance {
		get;
		set;
	}

	public GameModel GameModel {
		get;
		private set;
	}
	public Options Options {
		get;
		private set;
	}
	public BaseStorage Storage {
		get;
		private set;
	}
	public GameModel CoreModel {
	    get;
	    private set;
	}
	public GameModel EventModel {
	    get;
	    private set;
	}
	
	public GameViewContext CoreGameViewContext {
	    get;
	    private set;
	}
	public GameViewContext EventGameViewContext {
	    get;
	    private set;
	}
	
	public bool IsInEventTab {
	    get { return (ActiveGameTab != null && ActiveGameTab.Equals("EventGame")); }
	}
	
	public MetaContext MetaContext {
		get { return this.metaContextProperty.Value; }
		set { this.metaContextProperty.Value = value; }
	}
	
	public GameViewContext GameViewContext {
		get { return this.gameViewContextProperty.Value; }
		set { this.gameViewContextProperty.Value = value; }
	}
	
	public EventOverlayContext EventOverlayContext {
		get { return this.eventOverlayContextProperty.Value; }
		set { this.eventOverlayContextProperty.Value = value; }
	}

	public bool NoRewardAnim { get; set; }
	
	public string ActiveGameTab {
		get {
			return this.activeGameTabProperty.Value;
		}
		// "CoreGame", "Dynasty" and "MetaGame" all select the core model and view; "EventGame"
		// selects the event pair only when EventModel exists. The swap happens only when the
		// current pair differs, and Running is false while it happens. Any other string changes no
		// model but is still stored as the tab value. NoRewardAnim stays true for the duration of
		// the switch.
		set {
			if (tabSwitchInProgress) return;
		    tabSwitchInProgress = NoRewardAnim = true;
		    Stopwatch watch = Stopwatch.StartNew();

		    if (value.Equals("CoreGame") || value.Equals("Dynasty") || value.Equals("MetaGame")) {
		        if (GameModel != CoreModel || GameViewContext != CoreGameViewContext) {
					Running = false;
		            if (GameViewContext != null) {
		                GameViewContext.Disable();
		            }
		            GameModel = CoreModel;
		            GameViewContext = CoreGameViewContext;
		            GameViewContext.VisibleMoney.ReloadMoney();
					
					watch.Stop();
	                UnityEngine.Debug.Log("Switch tab to "+value+" took: "+watch.ElapsedMilliseconds);
					Running = true;
		        }
		    } else if (value.Equals("EventGame")) {
				if (EventModel != null) {
		            if (GameModel != EventModel || GameViewContext != EventGameViewContext) {
						Running = false;
		                if (GameViewContext != null) {
		                    GameViewContext.Disable();
		                }
		                GameModel = EventModel;
		                GameViewContext = EventGameViewContext;
		                GameViewContext.VisibleMoney.ReloadMoney();
						
						watch.Stop();
		                UnityEngine.Debug.Log("Switch tab to "+value+" took: "+watch.ElapsedMilliseconds);
						Running = true;
		            }
				}
				// This runs on every "EventGame" assignment, even when the event tab is already
				// active, so the event can be tracked repeatedly.
				if (!CoreGameViewContext.FTUEContext.ExpeditionsBlocked && EventOverlayContext.ShowReady) {
					Tracking.Manager.TrackEvent("EventReadyScreen", "General"); 
				}
		    }
			// The model swap above has already run when this check is reached, so assigning the
			// current value can still select the matching model; only the property write is
			// skipped.
			if (value.Equals(activeGameTabProperty.Value)) {
	            tabSwitchInProgress = false;
	            NoRewardAnim = false;
	            return;
	        }
		    this.activeGameTabProperty.Value = value;
		    tabSwitchInProgress = NoRewardAnim = false;
		}
	}
	// Flags
	public bool ShouldSave { get; set; }
	public bool RecreateInstance { get; set; }

	public bool TriggerRestart { get; set; }

	/// <summary>
	/// Without a saved core object this counts as a new game: it tracks the event and requests
	/// several remote constants. The first LoadFactories flag is true on reset or a new game, and
	/// the second only on a new game.
	/// </summary>
	public void InitCoreGame(bool reset = false) {
		Updater.Instance.TransportItemsSetter.ResetInstances();
	
	    GameModel loadedData = this.Storage.CurrentStoreObject as GameModel;
		if(loadedData == null) {
			Manager.SetCustomData(Events.NewGame.ToString(), CustomMetrics.SecondsSinceLastTime.ToString(), Time.realtimeSinceStartup);
			Manager.SetCustomData(Events.NewGame.ToString(), CustomDimensions.PayingUser.ToString(), "Free");
			Manager.TrackEvent(Events.NewGame.ToString(), Tracking.EventCategories.UserSessions.ToString());
			
			Constants.Instance.GetRemoteString("IronSourceSegment", true, true);
			Constants.Instance.GetRemoteBool("ShowSyncErrors", true, true);
			Constants.Instance.GetRemoteString("UsedRewardFilter", true, true);
			Constants.Instance.GetRemoteBool("ConfirmationNeeded", true, true);
		}
		CoreModel = loadedData ?? new GameModel();
		// The main game reads its factory definitions from BaseProducts, as its view reads the icons there.
	    TextAsset textAsset = AssetBundleLoader.LoadTextAsset("Assets/Items/BaseProducts/Factories.json");
	    List<FactoryTemplate> factoryTemplates = JsonConvert.DeserializeObject<List<FactoryTemplate>>(textAsset.text);
	    CoreModel.LoadFactories(reset || loadedData == null, loadedData == null, "CoreGame", factoryTemplates);
	    CoreGameViewContext = new GameViewContext(CoreModel);
	    // Zero-length updates prepare the derived model and view state without advancing time.
	    CoreModel.Update(0);
	    CoreGameViewContext.Update(0);
		// Reassigning "CoreGame" re-runs the setter, which selects CoreModel even if the tab value
		// is unchanged; an active event tab is left alone.
		if (!ActiveGameTab.Equals("EventGame")) {
	        ActiveGameTab = "CoreGame";
		}
		if (IsSOLVETRA) {
			MetaContext.BlueprintsContext.Update(0);
		}
	}

	/// <summary>
	/// Returns before touching EventModel when the meta context reports that an update is needed
	/// for the event.
	/// </summary>
	public void InitEventGame(bool reset = false) {
		Updater.Instance.TransportItemsSetter.ResetInstances();
		
		if (MetaContext.NeedsUpdateForEvent(true)) {
			return;
		}
		
	    EventData eventData = MetaManager.Instance.GetActiveEvent();
	    GameModel loadedData = this.Storage.CurrentEventObject as GameModel;
		if(loadedData == null) {
			Manager.TrackEvent(Events.NewEventGame.ToString(), Tracking.EventCategories.UserSessions.ToString(), eventData.Name);
			Manager.StartEvent(eventData.Name);
		}

	    TextAsset textAsset = AssetBundleLoader.LoadTextAsset("Assets/Items/EventProducts/Factories.json");
	    List<FactoryTemplate> factoryTemplates = JsonConvert.DeserializeObject<List<FactoryTemplate>>(textAsset.text);

		EventModel = loadedData ?? new GameModel();
	    EventModel.LoadFactories(reset || loadedData == null, loadedData == null, "EventGame", factoryTemplates);
		// A loaded model keeps the event name it already has; only a missing name takes the active
		// event's name.
		EventModel.EventName = EventModel.EventName ?? eventData.Name;
		EventGameViewContext = new GameViewContext(EventModel);
		
	    EventModel.Update(0);
	    EventGameViewContext.Update(0);
		
		// Self-assignment re-runs the setter so the freshly built EventModel and view replace the
		// previous ones.
		if (ActiveGameTab.Equals("EventGame")) {
            ActiveGameTab = "EventGame";
		}
		// ShouldSave is set to true only here, so saving is enabled once the event game is
		// initialized.
		ShouldSave = true;
	}

	public void OnRestart(bool forceRestart) {
		TriggerRestart = forceRestart;
		RecreateInstance = true;
	}
	
	/// <summary>
	/// A negative elapsedEvent means no separate event time was given, so core elapsed is used. A
	/// negative TimeToEnd cuts off the overshoot: elapsed 10 with TimeToEnd -4 gives 6, and with
	/// -15 gives 0. No active event yields TimeToEnd 0, leaving the value unchanged.
	/// </summary>
	private float getEventElapsed(float elapsed, float elapsedEvent) {
        float eventElapsedTime = elapsedEvent >= 0 ? elapsedEvent : elapsed;
        if(EventModel != null) {
            EventData data = MetaManager.Instance.GetActiveEvent();
            var timeToEnd = data != null ? data.TimeToEnd : 0;
            eventElapsedTime = Math.Max(timeToEnd < 0 ? eventElapsedTime + timeToEnd : eventElapsedTime, 0);
        }
		return eventElapsedTime;
	}
	
	public void Update(float elapsed, float elapsedEvent = -1) {
		if (RecreateInstance || CoreModel == null) {
			return;
		}
		// Editor-only cheats. Each held modifier key multiplies time by 10, so all three give
		// 1000. The default elapsedEvent of -1 stays negative after scaling, so the fallback to
		// core time still applies.
		if (Application.isEditor) {
			if(Input.GetKeyDown(KeyCode.C))
			{
				double money = 1e110;
				GameModel.ChangeMoney(money);
				if(Instance != null) { Instance.GameViewContext.VisibleMoney.ViewArrived("Money", money, true); }
			}
			
			if(Input.GetKeyDown(KeyCode.S)){
				foreach(var factory in GameModel.Factories){
					factory.Data.AmountInStorage += 10000000;
				}
			}

			if(Input.GetKeyDown(KeyCode.L))
			{
				foreach(var factory in GameModel.Factories){
					factory.Data.Level = 1000000;
				}
			}
			
			// Debug time modifier
			float timeModifier = 1f;
			if(Input.GetKey(KeyCode.LeftShift))
			{
				timeModifier *= 10;
			}
			if (Input.GetKey(KeyCode.LeftControl))
			{
				timeModifier *= 10;
			}
			if (Input.GetKey(KeyCode.LeftAlt))
			{
				timeModifier *= 10;
			}
			
			elapsed *= timeModifier;
			elapsedEvent *= timeModifier;
		}
		MultiBuyHelper.Update();
		var eventElapsed = getEventElapsed(elapsed, elapsedEvent);
		
	    // A pending time warp is consumed once in a single BigUpdate and then cleared.
	    if (CoreModel.TimeWarp > 0)
	    {
	        UnityEngine.Debug.Log("Timewarp CoreGame " + CoreModel.TimeWarp);
	        CoreModel.BigUpdate(CoreModel.TimeWarp, true);
	        CoreModel.TimeWarp = 0;
	    }
	
	    if (EventModel != null && EventModel.TimeWarp > 0)
	    {
	        UnityEngine.Debug.Log("Timewarp EventGame " + EventModel.TimeWarp);
	        EventModel.BigUpdate(EventModel.TimeWarp, true);
	        EventModel.TimeWarp = 0;
	    }
	
		// A reward index of 0 or more pauses that model's updates for this frame.
		var pauseCoreUpdate = MetaManager.Instance.GetCoreRewardIndex() >= 0;
		var pauseEventUpdate = MetaManager.Instance.GetEventRewardIndex() >= 0;

	    // Gaps over 30 seconds use one BigUpdate per model. Shorter gaps run in half-second
	    // slices: 1.2 becomes 0.5, 0.5 and 0.2.
	    if (elapsed > 30)
	    {
			if (!pauseCoreUpdate)
				CoreModel.BigUpdate(elapsed, false);
			if (EventModel != null && !pauseEventUpdate)
	            EventModel.BigUpdate(eventElapsed, false);
	    }
	    else
	    {
			var tempElapsed = elapsed;
			var tempEventElapsed = eventElapsed;
			// Core time drives the loop count, so event time is capped by it. With elapsed 1.2 and
			// event 0.7, the event gets 0.5 and 0.2. With event 2.0, it gets three 0.5 slices, and
			// the rest is dropped. Zero or negative elapsed runs no slices.
			while (tempElapsed > 0)
			{
				if (!pauseCoreUpdate)
					CoreModel.Update(tempElapsed < .5f ? tempElapsed : .5f);
				if (EventModel != null && tempEventElapsed > 0 && !pauseEventUpdate)
					EventModel.Update(tempEventElapsed < .5f ? tempEventElapsed : .5f);
				tempElapsed -= .5f;
				tempEventElapsed -= .5f;
			}
	    }
        // Runs only on the currently selected model, after both models have been advanced.
        GameModel.BonusManager.ActivateBonusAfterUpdates();

        subUpdates(elapsed);

		var isGuest = Updater.Instance.PlatformManager.IsGuest;
		// Written only when the platform's guest state differs from the stored one.
		if (isGuest != IsGuestUser) {
			IsGuestUser = isGuest;
		}
	}
	
	/// <summary>
	/// Only the active GameViewContext is updated, so the inactive tab's view does not advance
	/// until it is selected again.
	/// </summary>
	private void subUpdates(float elapsed) {
		GameViewContext.Update(elapsed);
		MetaContext.Update(elapsed);
		EventOverlayContext.Update(elapsed);
	}
}
