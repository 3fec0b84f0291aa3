/// <summary>
/// One social sign-in service (e.g. Google Play) that MobileAuthProvider keeps per auth method.
/// </summary>
public interface SocialAuthProvider
{
    string Username { get; }
    bool IsSignedIn { get; }
    void SetIdentityProvider(MobileAuthProvider identityProvider);
    void SignIn();
    void SignOut();
    void OnAchievement();
    void OnLeaderboards();
}
