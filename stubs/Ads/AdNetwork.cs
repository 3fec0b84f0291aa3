// Stand-in for the ad network's SDK that MobileAdProvider talks to: rewarded videos per placement and an
// offer wall. Every placement has an ad; a shown ad reports itself watched on a later frame, and the offer
// wall reports itself closed on a later frame. One ad or wall shows at a time. It keeps whether the player
// allowed tailored ads and says with each ad whether it is tailored or generic.
using System;
using System.Collections;
using UnityEngine;

namespace Ads
{
    public class AdNetwork : MonoBehaviour
    {
        static AdNetwork instance;
        bool showing;

        public static string UserId { get; set; }
        public static bool TailoredAds { get; set; }

        public static bool IsAdReady(string placement)
        {
            return !Busy;
        }

        public static bool IsOfferWallReady { get { return !Busy; } }

        public static void ShowAd(string placement, Action<bool> done)
        {
            if (Busy)
            {
                done(false);
                return;
            }
            Runner.StartCoroutine(Runner.show("rewarded video " + placement, () => done(true)));
        }

        public static void OpenOfferWall(Action closed)
        {
            Runner.StartCoroutine(Runner.show("offer wall", closed));
        }

        static bool Busy { get { return instance != null && instance.showing; } }

        static AdNetwork Runner
        {
            get
            {
                if (instance == null)
                    instance = new GameObject("AdNetwork").AddComponent<AdNetwork>();
                return instance;
            }
        }

        IEnumerator show(string what, Action done)
        {
            showing = true;
            Debug.Log("[Ads] showing " + what + " (" + (TailoredAds ? "tailored" : "generic") + ") to user " + UserId);
            yield return null;
            showing = false;
            Debug.Log("[Ads] " + what + " done");
            done();
        }
    }
}
