// Stand-in for AWS Cognito Sync (Amazon.CognitoSync, .SyncManager): each dataset is a JSON file under persistentDataPath; a sync saves it and reports success on the next frame.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using Amazon.CognitoIdentity;

namespace Amazon.CognitoSync
{
    public class AmazonCognitoSyncConfig
    {
        public RegionEndpoint RegionEndpoint { internal get; set; }
    }
}

namespace Amazon.CognitoSync.SyncManager
{
    public class CognitoSyncManager
    {
        readonly CognitoAWSCredentials credentials;

        public CognitoSyncManager(CognitoAWSCredentials cognitoCredentials, AmazonCognitoSyncConfig config)
        {
            credentials = cognitoCredentials;
        }

        public Dataset OpenOrCreateDataset(string datasetName)
        {
            return new Dataset(datasetName, credentials);
        }
    }

    public class DatasetMetadata
    {
        public string DatasetName { get; internal set; }
    }

    public class Record
    {
        [JsonProperty] internal string Key;
        [JsonProperty] internal string Value;
        [JsonProperty] public DateTime? LastModifiedDate { get; internal set; }
    }

    public class SyncConflict
    {
        public Record LocalRecord { get; private set; }
        public Record RemoteRecord { get; private set; }
        public Record ResolveWithLocalRecord() { return LocalRecord; }
        public Record ResolveWithRemoteRecord() { return RemoteRecord; }
    }

    public class SyncSuccessEventArgs : EventArgs
    {
        public List<Record> UpdatedRecords { get; internal set; }
    }

    public class SyncFailureEventArgs : EventArgs
    {
        public Exception Exception { get; internal set; }
    }

    public class Dataset
    {
        public delegate bool SyncConflictDelegate(Dataset dataset, List<SyncConflict> conflicts);

        readonly CognitoAWSCredentials credentials;
        readonly string file;
        readonly Dictionary<string, Record> records;
        readonly Dictionary<string, Record> changed = new Dictionary<string, Record>();

        public event EventHandler<SyncSuccessEventArgs> OnSyncSuccess;
        public event EventHandler<SyncFailureEventArgs> OnSyncFailure;
        public SyncConflictDelegate OnSyncConflict;

        internal Dataset(string name, CognitoAWSCredentials credentials)
        {
            this.credentials = credentials;
            Metadata = new DatasetMetadata { DatasetName = name };
            file = Path.Combine(Application.persistentDataPath, "cognito-dataset-" + name + ".json");
            records = File.Exists(file) ? JsonConvert.DeserializeObject<Dictionary<string, Record>>(File.ReadAllText(file)) : new Dictionary<string, Record>();
        }

        public DatasetMetadata Metadata { get; private set; }

        public string Get(string key)
        {
            Record r;
            return records.TryGetValue(key, out r) ? r.Value : null;
        }

        public void Put(string key, string value)
        {
            Record r = new Record { Key = key, Value = value, LastModifiedDate = Engine.Now };
            records[key] = r;
            changed[key] = r;
            Save();
        }

        void Save()
        {
            File.WriteAllText(file, JsonConvert.SerializeObject(records));
        }

        public void Remove(string key)
        {
            records.Remove(key);
            changed[key] = new Record { Key = key, LastModifiedDate = Engine.Now };
            Save();
        }

        public void Resolve(List<Record> remoteRecords)
        {
            foreach (Record r in remoteRecords)
            {
                if (r.Value == null) records.Remove(r.Key);
                else records[r.Key] = r;
            }
            Save();
        }

        // On the next frame: fetches the identity (a sync needs one), saves, and reports the records pushed since the last sync.
        public void SynchronizeAsync()
        {
            UnityInitializer.Later(() =>
            {
                var updated = new List<Record>(changed.Values);
                try
                {
                    credentials.GetIdentityId();
                    Save();
                    changed.Clear();
                }
                catch (Exception e)
                {
                    if (OnSyncFailure != null) OnSyncFailure(this, new SyncFailureEventArgs { Exception = e });
                    return;
                }
                if (OnSyncSuccess != null) OnSyncSuccess(this, new SyncSuccessEventArgs { UpdatedRecords = updated });
            });
        }
    }
}
