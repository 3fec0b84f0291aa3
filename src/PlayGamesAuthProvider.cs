/*
 * Signs in to Google Play Games and hands the resulting ID token to a MobileAuthProvider's
 * credentials. The PlayerPrefs key GPS_ID holds the last token or "NONE". Start configures the
 * platform to request an ID token and signs in silently when a real token is stored. Update makes
 * one first-time sign-in when the key is missing. SetIdentityProvider must be called first for
 * SignIn, SignOut and Update to do anything. OnAuthenticationDone stores the new token, then
 * either adds the login or reports failure.
 */
using System;
using GooglePlayGames;
using GooglePlayGames.BasicApi;
using UnityEngine;
using static Tracking;

public class PlayGamesAuthProvider : MonoBehaviour, SocialAuthProvider
{
    const string GPS_ID_TOKEN_NONE_VALUE = "NONE";
    const string GPS_ID_TOKEN_PARAM = "GPS_ID";

    MobileAuthProvider identityProvider;

    public string Username { get { return PlayGamesPlatform.Instance.IsAuthenticated() ? PlayGamesPlatform.Instance.GetUserDisplayName() : null; } }
    /// <summary>
    /// Signed in here means that a stored token exists and is not "NONE".
    /// </summary>
    public bool IsSignedIn { get { return PlayerPrefs.HasKey(GPS_ID_TOKEN_PARAM) && !PlayerPrefs.GetString(GPS_ID_TOKEN_PARAM).Equals(GPS_ID_TOKEN_NONE_VALUE); } }

    public void SetIdentityProvider(MobileAuthProvider identityProvider)
    {
        this.identityProvider = identityProvider;
    }

    public void Start()
    {
        try
        {
            PlayGamesClientConfiguration config = new PlayGamesClientConfiguration.Builder().RequestIdToken().Build();
            PlayGamesPlatform.InitializeInstance(config);

            if (PlayerPrefs.HasKey(GPS_ID_TOKEN_PARAM) && !PlayerPrefs.GetString(GPS_ID_TOKEN_PARAM).Equals(GPS_ID_TOKEN_NONE_VALUE))
            {
                // The second argument asks for a silent sign-in, and it is used only when an
                // earlier session stored a real token.
                PlayGamesPlatform.Instance.Authenticate(OnAuthenticationDone, true);
            }
        }
        catch (Exception e)
        {
            var error = "PlayGamesAuthProvider.Start: " + e.Message;
            Debug.Log(error);
            Manager.TrackException(error);
        }
        Debug.Log("PlayGamesAuthProvider started!");
    }

    public void SignIn()
    {
        Debug.Log("GPG SignIn");
        if (identityProvider != null)
        {
            PlayGamesPlatform.Instance.Authenticate(OnAuthenticationDone);
        }
    }

    public void SignOut()
    {
        Debug.Log("GPG SignOut");
        if (identityProvider != null)
        {
            PlayGamesPlatform.Instance.SignOut();
            // Storing "NONE" keeps Start from signing in silently and keeps Update from
            // auto-signing in again.
            PlayerPrefs.SetString(GPS_ID_TOKEN_PARAM, GPS_ID_TOKEN_NONE_VALUE);
            identityProvider.Credentials.Clear();
        }
    }

    #region PlayGames Identity Setup
    private void OnAuthenticationSuccess(string idToken, bool isOldId)
    {
        PlayGamesPlatform.Activate();
        identityProvider.Credentials.AddLogin("accounts.google.com", idToken);

        if (!isOldId)
        {
            Debug.Log("New user logged in!");
            identityProvider.Dataset.SynchronizeAsync();
        }

        identityProvider.OnSignedInDone("GooglePlay");
    }

    private void OnAuthenticationDone(bool success)
    {
        // The old token is read before it is overwritten, so it can be compared with the new one.
        var oldIdToken = PlayerPrefs.HasKey(GPS_ID_TOKEN_PARAM) ? PlayerPrefs.GetString(GPS_ID_TOKEN_PARAM) : GPS_ID_TOKEN_NONE_VALUE;
        var idToken = success ? PlayGamesPlatform.Instance.GetIdToken() : GPS_ID_TOKEN_NONE_VALUE;
        Debug.Log("OnAuthenticationDone success " + success);
        PlayerPrefs.SetString(GPS_ID_TOKEN_PARAM, idToken);

        if (success)
        {
            // A token that differs from the stored one counts as a new user and triggers a dataset
            // sync; for example, a stored "NONE" followed by any real token causes a sync.
            var isSameId = oldIdToken.Equals(idToken);
            OnAuthenticationSuccess(idToken, isSameId);
        }
        else
        {
            // On failure, the identity provider is told with a null method and the platform is
            // signed out.
            identityProvider.OnSignedInDone(null);
            PlayGamesPlatform.Instance.SignOut();
        }    
    }

    public void OnAchievement()
    {
        PlayGamesPlatform.Instance.ShowAchievementsUI();
    }

    public void OnLeaderboards()
    {
        PlayGamesPlatform.Instance.ShowLeaderboardUI();
    }
    #endregion

    public void Update()
    {
        if (identityProvider != null && !PlayerPrefs.HasKey(GPS_ID_TOKEN_PARAM))
        {
            Debug.Log("Auto-sign in for the first time");
            // "NONE" is written before signing in, so this runs only once even when the sign-in
            // fails; a success overwrites it with the token.
            PlayerPrefs.SetString(GPS_ID_TOKEN_PARAM, GPS_ID_TOKEN_NONE_VALUE);
            SignIn();
        }
    }
}
