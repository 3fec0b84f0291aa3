// Stand-in for Unbiased Time (UnbiasedTimeManager.UnbiasedTime): seconds since the Unix epoch on the engine clock.
using System;
using UnityEngine;

namespace UnbiasedTimeManager
{
    public class UnbiasedTime : MonoBehaviour
    {
        static UnbiasedTime instance;

        public static UnbiasedTime Instance
        {
            get
            {
                if (instance == null) new GameObject("UnbiasedTime").AddComponent<UnbiasedTime>();
                return instance;
            }
        }

        /// <summary>
        /// Follows the simulated Engine.Now, which Engine.Skip moves ahead, not the device clock.
        /// </summary>
        public double timeInSeconds { get { return (Engine.Now - DateTime.UnixEpoch).TotalSeconds; } }

        public bool failed { get; private set; }

        void Awake()
        {
            instance = this;
        }

        public void Initialize()
        {
            failed = false;
        }
    }
}
