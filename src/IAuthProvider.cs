/*
 * Declares only the account contract and no behaviour: properties expose identity and sign-in
 * state, and most actions select an authentication service by a string name.
 */
using System.Collections.Generic;

/// <summary>
/// The player's account as PlatformManager sees it: identity, sign-in state and the social actions.
/// </summary>
public interface IAuthProvider
{
    string UserId { get; }
    string Username { get; }
    string GameAuthToken { get; }
    bool LoggedIn { get; }
    bool IsGuest { get; }
    bool IsSignedInSocial { get; }
    bool IsSignedInWithAuthMethod(string method);
    List<string> ExistingAuthMethods { get; }
    bool HasWorkingAuthMethod { get; }
    string SocialId { get; }
    string DeviceId { get; }
    string DynamicLink { get; }

    /// <summary>
    /// Unlike the social actions, this takes an explicit user id and password rather than a service
    /// name.
    /// </summary>
    void ForceNewUser(string userId, string password);
    void SocialSignIn(string authService);
    void SocialSignOut(string authService);
    void OnAchievements(string authService);
    void OnLeaderboards(string authService);
    bool InviteFriends(string title, string message, string callToAction);
    void DeleteUser();
    void SetLanguage(string newLanguage);
}
