using System;
using MIDEVIA;
using Slash.Unity.DataBind.Core.Data;
using UnityEngine;

/// <summary>
/// The options popup: toggles over the player's Options, the language choice, asking for ad
/// consent again, account deletion, and the support mail and FAQ links.
/// </summary>
public class OptionsContext : Context
{
    public class LanguageEntry : Context
    {
        private OptionsContext parentContext;
        private readonly Property<string> languageProperty = new Property<string>();
        private readonly Property<bool> selectedProperty = new Property<bool>(false);

        public LanguageEntry(OptionsContext parentContext, string language)
        {
            this.parentContext = parentContext;
            Language = language;
        }

        public string Language
        {
            get { return languageProperty.Value; }
            set { languageProperty.Value = value; }
        }

        public bool Selected
        {
            get { return selectedProperty.Value; }
            set { selectedProperty.Value = value; }
        }

        public void OnSelect()
        {
            parentContext.Language = Language;
        }
    }

    private const string SUPPORT_ADDRESS = "support@gamestudio.example";
    private const string FEEDBACK_ADDRESS = "feedback@gamestudio.example";
    private const string FAQ_URL = "http://www.game-studio.example/faq.html";

    private Options model;

    private readonly Property<bool> musicProperty = new Property<bool>();
    private readonly Property<bool> soundProperty = new Property<bool>();
    private readonly Property<bool> tooltipsProperty = new Property<bool>();
    private readonly Property<bool> showDependenciesProperty = new Property<bool>();
    private readonly Property<bool> showAnimationsProperty = new Property<bool>();
    private readonly Property<bool> saveEnergyProperty = new Property<bool>();
    private readonly Property<bool> oneClickBuyProperty = new Property<bool>();
    private readonly Property<string> languageProperty = new Property<string>();
    private readonly Property<Collection<LanguageEntry>> languagesProperty = new Property<Collection<LanguageEntry>>(new Collection<LanguageEntry>());
    private readonly Property<bool> deleteAccountPopupProperty = new Property<bool>(false);

    public OptionsContext()
    {
        foreach (string language in LocaSetup.LANGUAGES)
        {
            Languages.Add(new LanguageEntry(this, language));
        }
    }

    public bool Music
    {
        get { return musicProperty.Value; }
        set { musicProperty.Value = value; if (model != null && model.Music != value) model.Music = value; }
    }

    public bool Sound
    {
        get { return soundProperty.Value; }
        set { soundProperty.Value = value; if (model != null && model.Sound != value) model.Sound = value; }
    }

    public bool Tooltips
    {
        get { return tooltipsProperty.Value; }
        set { tooltipsProperty.Value = value; if (model != null && model.Tooltips != value) model.Tooltips = value; }
    }

    public bool ShowDependencies
    {
        get { return showDependenciesProperty.Value; }
        set { showDependenciesProperty.Value = value; if (model != null && model.ShowDependencies != value) model.ShowDependencies = value; }
    }

    public bool ShowAnimations
    {
        get { return showAnimationsProperty.Value; }
        set { showAnimationsProperty.Value = value; if (model != null && model.ShowAnimations != value) model.ShowAnimations = value; }
    }

    public bool SaveEnergy
    {
        get { return saveEnergyProperty.Value; }
        set { saveEnergyProperty.Value = value; if (model != null && model.SaveEnergy != value) model.SaveEnergy = value; }
    }

    public bool OneClickBuy
    {
        get { return oneClickBuyProperty.Value; }
        set { oneClickBuyProperty.Value = value; if (model != null && model.OneClickBuy != value) model.OneClickBuy = value; }
    }

    /// <summary>
    /// Choosing another language switches the phrases and rebuilds the texts that were built in
    /// the old one.
    /// </summary>
    public string Language
    {
        get { return languageProperty.Value; }
        set
        {
            if (value == null || value.Equals(languageProperty.Value))
            {
                return;
            }

            languageProperty.Value = value;
            foreach (LanguageEntry entry in Languages)
            {
                entry.Selected = entry.Language.Equals(value);
            }

            if (!value.Equals(Lean.LeanLocalization.Instance.CurrentLanguage))
            {
                Updater.Instance.PlatformManager.SetLanguage(value);
                Ingame.Instance.MetaContext.RecreateAfterLanguageChange();
            }
        }
    }

    public Collection<LanguageEntry> Languages
    {
        get { return languagesProperty.Value; }
        set { languagesProperty.Value = value; }
    }

    public bool DeleteAccountPopup
    {
        get { return deleteAccountPopupProperty.Value; }
        set { deleteAccountPopupProperty.Value = value; }
    }

    /// <summary>
    /// The toggles follow the Options in use, which the game may change too (the tutorial sets Music).
    /// </summary>
    public void Update(float elapsed)
    {
        model = Ingame.Instance.Options;
        Music = model.Music;
        Sound = model.Sound;
        Tooltips = model.Tooltips;
        ShowDependencies = model.ShowDependencies;
        ShowAnimations = model.ShowAnimations;
        SaveEnergy = model.SaveEnergy;
        OneClickBuy = model.OneClickBuy;

        // A language set from elsewhere only updates the choice shown here.
        string currentLanguage = Lean.LeanLocalization.Instance.CurrentLanguage;
        if (currentLanguage != null && !currentLanguage.Equals(Language))
        {
            Language = currentLanguage;
        }
    }

    public void OnConsentClicked()
    {
        PersonalizedAdsConsent.AskForConsentIfNeeded(null, true);
    }

    public void OnFeedbackClicked()
    {
        SendEmailToSupport("Feedback", string.Empty, FEEDBACK_ADDRESS);
    }

    public void OnSupportClicked()
    {
        SendEmailToSupport("Support", string.Empty, SUPPORT_ADDRESS);
    }

    public void OnFAQClicked()
    {
        OpenFAQWithAppData(null);
    }

    public void OnDeleteAccount()
    {
        DeleteAccountPopup = true;
    }

    public void OnCancelDeleteAccount()
    {
        DeleteAccountPopup = false;
    }

    /// <summary>
    /// Forgets the account's credentials and the local game, then starts over as a new guest.
    /// </summary>
    public void OnConfirmDeleteAccount()
    {
        DeleteAccountPopup = false;
        Ingame.Instance.MetaContext.OptionsPopup = false;
        Updater.Instance.PlatformManager.ForceNewUser(null, null);
    }

    /// <summary>
    /// Escapes for a URL query, with spaces as %20 so mail clients do not show plus signs.
    /// </summary>
    public static string EscapeURL(string url)
    {
        return Uri.EscapeDataString(url);
    }

    private static string appData()
    {
        return "Version: " + Constants.Instance.GetFullVersion() + "\nUser: " + Updater.Instance.PlatformManager.UserId + "\nPlatform: " + Application.platform;
    }

    /// <summary>
    /// Opens the FAQ page with the app data and the message (e.g. a loading error) as parameters.
    /// </summary>
    public static void OpenFAQWithAppData(string message)
    {
        Application.OpenURL(FAQ_URL + "?data=" + EscapeURL(appData()) + "&message=" + EscapeURL(message ?? string.Empty));
    }

    /// <summary>
    /// Opens a mail draft to the address; the app data is appended to the body.
    /// </summary>
    public static void SendEmailToSupport(string subject, string body, string address)
    {
        Application.OpenURL("mailto:" + address + "?subject=" + EscapeURL(subject) + "&body=" + EscapeURL(body + "\n\n" + appData()));
    }
}
