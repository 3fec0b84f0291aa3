// Stand-in for AWS Cognito Sync (Amazon.CognitoSync, .SyncManager): the service keeps each identity's datasets as JSON files in the
// shared service folder (CognitoIdentity.cs); a sync, on the next frame, pushes the phone's changes to it and pulls its records.
using System;
using System.Collections.Generic;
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

        /// <summary>
        /// The config is ignored here; the Cognito Sync manager uses it to build its client for the
        /// service.
        /// </summary>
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
        Dictionary<string, Record> records;
        readonly Dictionary<string, Record> changed = new Dictionary<string, Record>();

        public event EventHandler<SyncSuccessEventArgs> OnSyncSuccess;
        public event EventHandler<SyncFailureEventArgs> OnSyncFailure;
        public SyncConflictDelegate OnSyncConflict;

        internal Dataset(string name, CognitoAWSCredentials credentials)
        {
            this.credentials = credentials;
            Metadata = new DatasetMetadata { DatasetName = name };
            string id = credentials.GetCachedIdentityId();
            // Opening a dataset reads the service's records for the cached identity at once,
            // whereas Cognito Sync opens the phone's local copy and needs a sync to fetch them.
            records = id != null ? CognitoService.Read<Dictionary<string, Record>>(serviceFile(id)) : new Dictionary<string, Record>();
        }

        // The service's file of this dataset for an identity.
        string serviceFile(string identityId)
        {
            return "dataset-" + identityId.Replace(':', '_') + "-" + Metadata.DatasetName + ".json";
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
        }

        public void Remove(string key)
        {
            records.Remove(key);
            changed[key] = new Record { Key = key, LastModifiedDate = Engine.Now };
        }

        public void Resolve(List<Record> remoteRecords)
        {
            foreach (Record r in remoteRecords)
            {
                if (r.Value == null) records.Remove(r.Key);
                else records[r.Key] = r;
            }
        }

        // On the next frame: fetches the identity (a sync needs one), pushes the changes since the last sync to the service's records
        // of that identity, takes those records, and reports the ones that came from the service.
        public void SynchronizeAsync()
        {
            UnityInitializer.Later(() =>
            {
                var updated = new List<Record>();
                try
                {
                    string file = serviceFile(credentials.GetIdentityId());
                    var remote = CognitoService.Read<Dictionary<string, Record>>(file);
                    // Local changes simply overwrite the service's records, and OnSyncConflict is
                    // never called, unlike Cognito Sync, which raises it when a record changed on
                    // both sides.
                    foreach (Record r in changed.Values)
                    {
                        if (r.Value == null) remote.Remove(r.Key);
                        else remote[r.Key] = r;
                    }
                    CognitoService.Write(file, remote);
                    changed.Clear();
                    foreach (Record r in remote.Values)
                    {
                        if (Get(r.Key) != r.Value) updated.Add(r);
                    }
                    records = remote;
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
