// Stand-in for the Google Play Games plugin (GooglePlayGames, old API): signs in one local player whose id is kept under persistentDataPath;
// the sign-in answers on a later frame, as the real one does.
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using GooglePlayGames.BasicApi;

namespace GooglePlayGames.BasicApi
{
    public struct PlayGamesClientConfiguration
    {
        internal bool requestIdToken;

        public class Builder
        {
            bool requestIdToken;

            public Builder RequestIdToken()
            {
                requestIdToken = true;
                return this;
            }

            public PlayGamesClientConfiguration Build()
            {
                return new PlayGamesClientConfiguration { requestIdToken = requestIdToken };
            }
        }
    }
}

namespace GooglePlayGames
{
    public class PlayGamesPlatform
    {
        static PlayGamesPlatform instance;
        PlayGamesClientConfiguration config;
        string playerId;

        public static PlayGamesPlatform Instance
        {
            get { return instance ?? (instance = new PlayGamesPlatform()); }
        }

        public static void InitializeInstance(PlayGamesClientConfiguration configuration)
        {
            Instance.config = configuration;
        }

        // As the plugin does, the platform becomes Unity's Social back end: its player is Social.localUser.
        public static PlayGamesPlatform Activate()
        {
            Social.localUser = new LocalPlayer();
            return Instance;
        }

        class LocalPlayer : UnityEngine.SocialPlatforms.ILocalUser
        {
            public bool authenticated { get { return Instance.IsAuthenticated(); } }
        }

        public bool IsAuthenticated()
        {
            return playerId != null;
        }

        public string GetUserDisplayName()
        {
            return playerId != null ? "Player " + playerId.Substring(0, 6) : string.Empty;
        }

        public string GetIdToken()
        {
            return playerId != null && config.requestIdToken ? "local-id-token-" + playerId : null;
        }

        public void Authenticate(Action<bool> callback)
        {
            Authenticate(callback, false);
        }

        // Answers on the next frame: the local player is created on the first sign-in and signs in again on every later one.
        public void Authenticate(Action<bool> callback, bool silent)
        {
            if (runner == null) runner = new GameObject("PlayGames").AddComponent<Runner>();
            runner.StartCoroutine(signIn(callback));
        }

        static Runner runner;

        class Runner : MonoBehaviour { }

        IEnumerator signIn(Action<bool> callback)
        {
            yield return null;
            string file = Path.Combine(Application.persistentDataPath, "playgames-player.txt");
            if (!File.Exists(file)) File.WriteAllText(file, Guid.NewGuid().ToString("N"));
            playerId = File.ReadAllText(file).Trim();
            Debug.Log("PlayGames: signed in " + GetUserDisplayName());
            callback(true);
        }

        public void SignOut()
        {
            playerId = null;
        }

        public void ShowAchievementsUI()
        {
            Console.WriteLine("PlayGames: achievements UI" + (IsAuthenticated() ? string.Empty : " (not signed in)"));
        }

        public void ShowLeaderboardUI()
        {
            Console.WriteLine("PlayGames: leaderboard UI" + (IsAuthenticated() ? string.Empty : " (not signed in)"));
        }
    }
}
