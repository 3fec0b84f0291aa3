// Stand-in for the AWS Mobile SDK for Unity (Amazon): region, config and the component that runs SDK callbacks on a later frame.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Amazon
{
    public class RegionEndpoint
    {
        public static readonly RegionEndpoint USWest2 = new RegionEndpoint("us-west-2");

        internal readonly string SystemName;

        RegionEndpoint(string systemName)
        {
            SystemName = systemName;
        }
    }

    public static class AWSConfigs
    {
        public enum HttpClientOption { UnityWebRequest }

        public static HttpClientOption HttpClient { internal get; set; }
    }

    public class UnityInitializer : MonoBehaviour
    {
        static UnityInitializer instance;
        static List<Action> pending = new List<Action>();

        public static void AttachToGameObject(GameObject gameObject)
        {
            if (instance == null) pending.Clear();
            instance = gameObject.GetComponent<UnityInitializer>() ?? gameObject.AddComponent<UnityInitializer>();
        }

        // Runs the action on the next frame.
        internal static void Later(Action action)
        {
            if (instance == null) AttachToGameObject(new GameObject("AWS"));
            pending.Add(action);
        }

        void Update()
        {
            if (pending.Count == 0) return;
            List<Action> now = pending;
            pending = new List<Action>();
            foreach (Action a in now) a();
        }
    }
}
