// Stand-in for AWS Cognito identity (Amazon.CognitoIdentity): the phone caches its identity id under persistentDataPath; the service's
// part (which identity each login is linked to, each identity's datasets) is kept in a folder every phone shares, COGNITO_SERVICE_PATH.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Amazon.CognitoIdentity
{
    // The service's store: JSON files in COGNITO_SERVICE_PATH, or in the system's temporary folder when it is unset.
    internal static class CognitoService
    {
        static string Folder
        {
            get { return Environment.GetEnvironmentVariable("COGNITO_SERVICE_PATH") ?? Path.Combine(Path.GetTempPath(), "cognito-service"); }
        }

        internal static T Read<T>(string name) where T : new()
        {
            string file = Path.Combine(Folder, name);
            return File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file)) : new T();
        }

        internal static void Write(string name, object value)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, name), JsonConvert.SerializeObject(value));
        }
    }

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
                changeIdentity(id);
            }
            return id;
        }

        void changeIdentity(string id)
        {
            File.WriteAllText(IdentityFile, id);
            string old = lastIdentityId;
            lastIdentityId = id;
            if (IdentityChangedEvent != null) IdentityChangedEvent(this, new IdentityChangedArgs(old, id));
        }

        public void GetIdentityIdAsync(AmazonCognitoIdentityCallback<string> callback)
        {
            UnityInitializer.Later(() => callback(new AmazonCognitoIdentityResult<string>(GetIdentityId())));
        }

        // A login the service has not seen is linked to the phone's identity; one linked to another identity brings that identity here.
        public void AddLogin(string providerName, string token)
        {
            var links = CognitoService.Read<Dictionary<string, string>>("logins.json");
            string key = providerName + " " + token, linked;
            if (!links.TryGetValue(key, out linked))
            {
                links[key] = GetIdentityId();
                CognitoService.Write("logins.json", links);
            }
            else if (linked != GetCachedIdentityId())
            {
                changeIdentity(linked);
            }
        }

        public void Clear()
        {
            if (File.Exists(IdentityFile)) File.Delete(IdentityFile);
        }
    }
}
