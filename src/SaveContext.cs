/*
 * Backs the save and sign-in popup. Update is polled each frame and rebuilds the sign-in provider
 * list whenever PlatformManager's HasWorkingAuthMethod flips. It also turns the GameLoader's save
 * state into SaveMessage and the SaveReady and SaveInProgress flags, mirrors the social sign-in
 * state and username, and updates each provider entry. OnConfirmSave forces a save and sets
 * pressedSave, so later Update calls report success once the loader leaves InProgress;
 * OnOpenedPopup clears pressedSave again.
 */
using Lean;
using Slash.Unity.DataBind.Core.Data;
using UnityEngine;

public class SaveContext : Slash.Unity.DataBind.Core.Data.Context
{
	private readonly Property<string> saveMessageProperty = new Property<string>();
	private readonly Property<string> usernameProperty = new Property<string>();
	private readonly Property<bool> saveInProgressProperty = new Property<bool>();
	private readonly Property<bool> saveReadyProperty = new Property<bool>();

	private readonly Property<bool> showAuthPanelProperty = new Property<bool>(false);
	private readonly Property<bool> isSignedInProperty = new Property<bool>(false);

	private readonly Property<Slash.Unity.DataBind.Core.Data.Collection<AuthProviderContext>> authMethodsProperty = new Property<Slash.Unity.DataBind.Core.Data.Collection<AuthProviderContext>>( new Slash.Unity.DataBind.Core.Data.Collection<AuthProviderContext>() );

	/// <summary>
	/// One entry per sign-in method, holding its icons, display name and sign-in state; its actions
	/// go to PlatformManager with this entry's method name.
	/// </summary>
	public class AuthProviderContext : Slash.Unity.DataBind.Core.Data.Context
	{
		readonly SaveContext parent;
		readonly string authMethod;
		
	    private readonly Property<string> imageProperty = new Property<string>();
	    private readonly Property<string> achievementImageProperty = new Property<string>();
	    private readonly Property<string> leaderboardImageProperty = new Property<string>();
	    private readonly Property<string> authNameProperty = new Property<string>();
	    private readonly Property<bool> isSignedInProperty = new Property<bool>(false);

		public AuthProviderContext( SaveContext parent, string authMethod )
		{
			this.authMethod = authMethod;
			this.parent = parent;

			// Only "GooglePlay" and "GameCenter" get images and a name; any other method leaves
			// these properties null, and GameCenter has no main Image.
			if (authMethod.Equals("GooglePlay"))
			{
				this.Image = "Sprites/games_controller";
			    this.AchievementImage = "Sprites/games_achievements";
			    this.LeaderboardImage = "Sprites/games_leaderboards";
			    this.AuthName = LeanLocalization.GetTranslationText("GooglePlay");
			}
			else if (authMethod.Equals("GameCenter"))
			{
				this.Image = null;
			    this.AchievementImage = "Sprites/neutral_achievements";
			    this.LeaderboardImage = "Sprites/neutral_leaderboards";
			    this.AuthName = LeanLocalization.GetTranslationText("GameCenter");
			}
		}

		public string Image
		{
			get { return this.imageProperty.Value; }
			set { this.imageProperty.Value = value; }
		}

	    public string AchievementImage
		{
			get { return this.achievementImageProperty.Value; }
			set { this.achievementImageProperty.Value = value; }
		}

	    public string LeaderboardImage
		{
			get { return this.leaderboardImageProperty.Value; }
			set { this.leaderboardImageProperty.Value = value; }
		}

	    public string AuthName
		{
			get { return this.authNameProperty.Value; }
			set { this.authNameProperty.Value = value; }
		}


		public bool IsSignedIn
		{
			get { return this.isSignedInProperty.Value; }
			set { this.isSignedInProperty.Value = value; }
		}

	    public void Update()
	    {
		    // In the editor every provider counts as signed in.
		    var isSignedIn = Updater.Instance.PlatformManager.IsSignedInWithAuthMethod(this.authMethod) || Application.isEditor;
			if (this.IsSignedIn != isSignedIn)
			{
				this.IsSignedIn = isSignedIn;
			}
	    }

		public void OnSocialSignIn()
		{
			Updater.Instance.PlatformManager.SocialSignIn(this.authMethod);
		}

		public void OnSocialSignOut()
		{
			// A save is forced before signing out. OnConfirmSave returns without saving when there
			// is no internet connection, but the sign-out still goes ahead.
			this.parent.OnConfirmSave();
			Updater.Instance.PlatformManager.SocialSignOut(this.authMethod);
		}

		public void OnAchievements()
		{
			Updater.Instance.PlatformManager.OnAchievements(this.authMethod);
		}
		public void OnLeaderboards()
		{
			Updater.Instance.PlatformManager.OnLeaderboards(this.authMethod);
		}
	}

    private GameLoader gameLoader;
    /// <summary>
    /// Starts at InProgress, so Update sets no state-based message until the loader reports a
    /// different state.
    /// </summary>
    private GameLoader.SaveState lastSaveState = GameLoader.SaveState.InProgress;
    /// <summary>
    /// Set by OnConfirmSave. While it is set and the loader is not InProgress, Update shows the
    /// success message instead of a state-based one.
    /// </summary>
    private bool pressedSave;

    private float elapsedTime;


    public SaveContext(GameLoader gameLoader)
    {
        this.gameLoader = gameLoader;
    }

    public string SaveMessage
    {
        get { return this.saveMessageProperty.Value; }
        set { this.saveMessageProperty.Value = value; }
    }

    public string Username
    {
        get { return this.usernameProperty.Value; }
        set { this.usernameProperty.Value = value; }
    }

    public bool SaveInProgress
    {
        get { return this.saveInProgressProperty.Value; }
        set { this.saveInProgressProperty.Value = value; }
    }

    public bool SaveReady
    {
        get { return this.saveReadyProperty.Value; }
        set { this.saveReadyProperty.Value = value; }
    }

	public bool ShowAuthPanel
	{
		get { return this.showAuthPanelProperty.Value; }
		set { this.showAuthPanelProperty.Value = value; }
	}

	public bool IsSignedIn
	{
		get { return this.isSignedInProperty.Value; }
		set { this.isSignedInProperty.Value = value; }
	}

	public Slash.Unity.DataBind.Core.Data.Collection<AuthProviderContext> AuthMethods
	{
		get { return this.authMethodsProperty.Value; }
		set { this.authMethodsProperty.Value = value; }
	}

	public void Update(float elapsed)
	{
		var showAuthPanel = Updater.Instance.PlatformManager.HasWorkingAuthMethod;
		// The provider list is rebuilt only when the flag changes, in either direction, and every
		// existing method gets a fresh entry.
		if(this.ShowAuthPanel != showAuthPanel)
		{
			this.ShowAuthPanel = showAuthPanel;
			this.AuthMethods.Clear();
			foreach (var existingAuthMethod in Updater.Instance.PlatformManager.ExistingAuthMethods)
			{
				this.AuthMethods.Add( new AuthProviderContext( this, existingAuthMethod ) );
			}
		}

        this.elapsedTime += elapsed;
        // While pressedSave is set and the loader is not InProgress, this branch wins and
        // lastSaveState is not refreshed; during InProgress the else branch shows the progress
        // message.
        if (this.pressedSave && this.gameLoader.CurrentSaveState != GameLoader.SaveState.InProgress)
        {
            this.SaveMessage = "SavedSuccessfully";
            this.SaveReady = false;
            this.SaveInProgress = false;
            if (Ingame.Instance.Running)
            {
                // Outside a running game pressedSave stays set, so the success message keeps being
                // written on later frames.
                this.pressedSave = false;
            }
        }
        else if (this.lastSaveState != this.gameLoader.CurrentSaveState)
        {
            this.lastSaveState = this.gameLoader.CurrentSaveState;
            switch (this.lastSaveState)
            {
                case GameLoader.SaveState.NotPossible:
                    this.SaveMessage = "NoGuestSaveMobile";
                    this.SaveReady = this.SaveInProgress = false;
                    break;

                case GameLoader.SaveState.TooEarly:
                    this.SaveMessage = "PleaseWaitForSave";
                    this.SaveReady = this.SaveInProgress = false;
                    break;

                case GameLoader.SaveState.Ready:
                    this.SaveMessage = "ReadyForSave";
                    this.SaveInProgress = false;
                    this.SaveReady = true;
                    break;

                case GameLoader.SaveState.InProgress:
					this.SaveMessage = "SaveInProgress";
                    this.SaveInProgress = true;
                    this.SaveReady = false;
                    break;
            }
        }

	    var isSignedIn = Updater.Instance.PlatformManager.IsSignedInSocial;
		if (this.IsSignedIn != isSignedIn)
		{
			this.IsSignedIn = isSignedIn;
		}

		// Username is refreshed only while signed in, and it keeps its last value after sign-out.
		if( isSignedIn )
		{
			var username = Updater.Instance.PlatformManager.Username;
			if( this.Username != username )
			{
				this.Username = username;

				// change name in friends lists
				if(Ingame.Instance != null && Ingame.Instance.MetaContext != null)
					Ingame.Instance.MetaContext.FriendsContext.UpdateUsername();
			}
		}

		foreach( AuthProviderContext authProvider in this.AuthMethods )
		{
			authProvider.Update();
		}
	}

	/// <summary>
	/// Also called by AuthProviderContext before a social sign-out.
	/// </summary>
	public void OnConfirmSave()
    {
        if(Ingame.Instance.MetaContext.HasNoInternetConnection())
            return;

        this.gameLoader.ForceSave(true);
        this.pressedSave = true;
    }

    public void OnOpenedPopup()
    {
        // Clearing the flag lets Update fall back to the save-state messages.
        this.pressedSave = false;
    }
}
