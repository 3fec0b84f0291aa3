using Amazon;
using Amazon.CognitoIdentity;

/// <summary>
/// Game Center sign-in. Its Cognito credentials are the ones MobileAuthProvider uses on every platform.
/// </summary>
public class GameCenterAuthProvider
{
    public class DeveloperAuthenticatedCredentials : CognitoAWSCredentials
    {
        public DeveloperAuthenticatedCredentials(string identityPoolId, RegionEndpoint region) : base(identityPoolId, region)
        {
        }
    }
}
