// Stand-in for AWS Cognito identity (Amazon.CognitoIdentity): a local identity id generated once and kept under persistentDataPath.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Amazon.CognitoIdentity
{
    public class AmazonCognitoIdentityResult<T>
    {
        internal AmazonCognitoIdentityResult(T response)
        {
            Response = response;
        }

        public T Response { get; private set; }
    }

    public delegate void AmazonCognitoIdentityCallback<T>(AmazonCognitoIdentityResult<T> result);

    public class CognitoAWSCredentials
    {
        public class IdentityChangedArgs : EventArgs
        {
            internal IdentityChangedArgs(string oldId, string newId)
            {
                OldIdentityId = oldId;
                NewIdentityId = newId;
            }

            public string OldIdentityId { get; private set; }
            public string NewIdentityId { get; private set; }
        }

        readonly RegionEndpoint region;
        readonly Dictionary<string, string> logins = new Dictionary<string, string>();
        string lastIdentityId;

        public CognitoAWSCredentials(string identityPoolId, RegionEndpoint region)
        {
            this.region = region;
            lastIdentityId = GetCachedIdentityId();
        }

        public event EventHandler<IdentityChangedArgs> IdentityChangedEvent;

        string IdentityFile
        {
            get { return Path.Combine(Application.persistentDataPath, "cognito-identity.txt"); }
        }

        public string GetCachedIdentityId()
        {
            return File.Exists(IdentityFile) ? File.ReadAllText(IdentityFile).Trim() : null;
        }

        // Hands out the cached identity, or creates and keeps a new one and reports the change.
        public string GetIdentityId()
        {
            string id = GetCachedIdentityId();
            if (string.IsNullOrEmpty(id))
            {
                id = region.SystemName + ":" + Guid.NewGuid().ToString();
                File.WriteAllText(IdentityFile, id);
                string old = lastIdentityId;
                lastIdentityId = id;
                if (IdentityChangedEvent != null) IdentityChangedEvent(this, new IdentityChangedArgs(old, id));
            }
            return id;
        }

        public void GetIdentityIdAsync(AmazonCognitoIdentityCallback<string> callback)
        {
            UnityInitializer.Later(() => callback(new AmazonCognitoIdentityResult<string>(GetIdentityId())));
        }

        public void AddLogin(string providerName, string token)
        {
            logins[providerName] = token;
        }

        public void Clear()
        {
            logins.Clear();
            if (File.Exists(IdentityFile)) File.Delete(IdentityFile);
        }
    }
}
