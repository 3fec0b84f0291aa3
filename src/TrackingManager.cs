/*
 * Collects game analytics and sends them to Google Analytics, Firebase Analytics, Crashlytics and
 * Answers. Callers can attach key/value data to an event name with SetCustomData; TrackEvent later
 * turns that stored data into Google Analytics custom dimensions or metrics and Firebase
 * parameters. The Google Analytics hit builders are shared, reused instances, and the private
 * properties reset them before each hit. Revenue is handled in hundredths of a US cent, and a "ten
 * cents" counter in PlayerPrefs grows with videos, purchases and offerwall rewards.
 * UpdateFirstDayTracking adds up frame time to send time-step events during the first day.
 */
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;
using System.Collections.Generic;
using MIDEVIA;
using System;
using UnbiasedTimeManager;
using Firebase.Analytics;
using Fabric.Crashlytics;
using Fabric.Answers;

public class TrackingManager
{
	public const string TEN_CENTS_REVENUE_KEY = "tencents";
	/// <summary>
	/// Revenue for one rewarded video in hundredths of a cent: 70 becomes 70 * 0.0001 = 0.007 USD
	/// in TrackTransaction.
	/// </summary>
	private const int VIDEO_REWARD_REVENUE = 70;
	public const string VIDEOS_WATCHED_KEY = "videoswatched";
	private const int LOGIN_REVENUE = 0;
	private const int IAP_REVENUE = 583;
	private string currentReferrer;
	/// <summary>
	/// Index of the next entry in FIRST_DAY_TRACKING_STEPS to report. It lives only on this
	/// instance and starts at 0.
	/// </summary>
	private int firstDayTimeIndex;
	/// <summary>
	/// Supplies a transaction id when TrackTransaction is given none.
	/// </summary>
	public delegate string NextTransactionId();
	private NextTransactionId transactionIdDelegate;
	/// <summary>
	/// Guards every Google Analytics call. When false, the googleAnalytics field is never assigned.
	/// </summary>
	bool USE_GOOGLE_ANALYTICS = true;
	GoogleAnalyticsV4 googleAnalytics;
	/// <summary>
	/// Custom data per event name, filled by SetCustomData and read by TrackEvent. Entries are
	/// never removed here, so stored values go out again with every later event of the same name.
	/// </summary>
	private Dictionary<string, Dictionary<string, object>> currentEventData = new Dictionary<string, Dictionary<string, object>> ();
	EventHitBuilder eventHitBuilder = new EventHitBuilder ();
	AppViewHitBuilder appViewHitBuilder = new AppViewHitBuilder ();
	TimingHitBuilder timingHitBuilder = new TimingHitBuilder ();
	ItemHitBuilder itemHitBuilder = new ItemHitBuilder ();
	TransactionHitBuilder transactionHitBuilder = new TransactionHitBuilder ();
	private string userId;
	/// <summary>
	/// Clears dimensions, metrics, action, category, label and value before handing out the shared
	/// builder, so nothing from an earlier hit is carried into the next one.
	/// </summary>
	EventHitBuilder EventHitBuilder { get { eventHitBuilder.GetCustomDimensions ().Clear (); eventHitBuilder.GetCustomMetrics ().Clear (); eventHitBuilder.SetEventAction (string.Empty).SetEventCategory (string.Empty).SetEventLabel (string.Empty).SetEventValue (0); return eventHitBuilder; } }
	/// <summary>
	/// Resets the screen name on the shared screen-view builder before reuse.
	/// </summary>
	AppViewHitBuilder AppViewHitBuilder { get { appViewHitBuilder.SetScreenName (null); return appViewHitBuilder; } }
	/// <summary>
	/// Resets category, interval, label and name on the shared timing builder.
	/// </summary>
	TimingHitBuilder TimingHitBuilder { get { timingHitBuilder.SetTimingCategory (string.Empty).SetTimingInterval (0).SetTimingLabel (string.Empty).SetTimingName (string.Empty); return timingHitBuilder; } }
	/// <summary>
	/// Clears custom data and all item fields on the shared item builder so each item hit starts
	/// empty.
	/// </summary>
	ItemHitBuilder ItemHitBuilder { get { itemHitBuilder.GetCustomDimensions ().Clear (); itemHitBuilder.GetCustomMetrics ().Clear (); itemHitBuilder.SetCategory (string.Empty).SetTransactionID (string.Empty).SetName (string.Empty).SetSKU(string.Empty).SetPrice (0).SetQuantity (0); return itemHitBuilder; } }
	/// <summary>
	/// Resets id, revenue, shipping and tax and sets the currency to USD. Affiliation is not reset
	/// here.
	/// </summary>
	TransactionHitBuilder TransactionHitBuilder { get { transactionHitBuilder.SetTransactionID (string.Empty).SetRevenue (0).SetCurrencyCode ("USD").SetShipping (0).SetTax (0); return transactionHitBuilder; } }

	/// <summary>
	/// Starts the Google Analytics session right away when that service is enabled; StopSession
	/// ends it.
	/// </summary>
	public TrackingManager (GoogleAnalyticsV4 googleAnalytics, NextTransactionId transactionIdDelegate)
	{
		this.transactionIdDelegate = transactionIdDelegate;
		if (USE_GOOGLE_ANALYTICS) {
			this.googleAnalytics = googleAnalytics;
			googleAnalytics.StartSession ();
		}
	}

	/// <summary>
	/// Keeps the id for the user checks in IAPTransaction and PurchaseValidated, and also sends it
	/// to Firebase with the system language as a user property. Any failure is logged, not thrown.
	/// </summary>
	public void SetUserId(string id) {
		try {
			userId = id;
			FirebaseAnalytics.SetUserId (id);
			FirebaseAnalytics.SetUserProperty ("SystemLanguage", LocaHelper.Get2LetterISOCodeFromSystemLanguage ());
		} catch (Exception e) {
			Debug.LogError ("SetUserId Error: " + e.Message);
		}
	}

	public void StopSession ()
	{
		if (USE_GOOGLE_ANALYTICS) {
			googleAnalytics.StopSession ();
		}
	}

	/// <summary>
	/// Once an event's dictionary holds 11 entries, later writes to it are dropped, including
	/// writes to keys it already has, because the check accepts counts up to 10. The dictionary is
	/// stored again even when nothing was written.
	/// </summary>
	public void SetCustomData (string eventName, string key, object value) {
		Dictionary<string, object> eventDimensions = currentEventData.ContainsKey (eventName) ? currentEventData [eventName] : new Dictionary<string, object> ();
		if (eventDimensions.Count <= 10) {
			eventDimensions [key] = value;
		}
		currentEventData [eventName] = eventDimensions;
	}

	/// <summary>
	/// Stores the same key/value pair under each listed event name.
	/// </summary>
	public void SetCustomData (string[] events, string key, object value) {
		foreach (string e in events) {
			SetCustomData (e, key, value);
		}
	}

	/// <summary>
	/// Category, action, label and value go on the Google Analytics hit. The label is set only when
	/// it is not null, and the value only when it is positive, so the default of -1 leaves the
	/// value at 0.
	/// </summary>
	public void TrackEvent (string eventName, string category="General", string label = null, long value = -1) {
		try {
			Dictionary<string, object> eventData = currentEventData.ContainsKey(eventName) ? currentEventData[eventName] : null;
			EventHitBuilder eb = EventHitBuilder.SetEventCategory(category).SetEventAction(eventName);

			if(label != null)
				eb.SetEventLabel(label);
			if(value > 0)
				eb.SetEventValue(value);
			if(eventData != null) {
				Parameter[] p = new Parameter[eventData.Count];
				int i = 0;
				foreach(KeyValuePair<string, object> kvp in eventData) {
					// Each key is looked up as a dimension name first and as a metric name only
					// when that fails. Keys matching neither are still sent to Firebase.
					int idx = Tracking.dimensionIdxForString(kvp.Key);
					if(idx >= 0) {
						eb.SetCustomDimension(idx, kvp.Value.ToString());
					} else {
						idx = Tracking.metricIdxForString(kvp.Key);
						if(idx >= 0) {
							eb.SetCustomMetric(idx, kvp.Value.ToString());
						} else if (Application.isEditor) {
							Debug.Log("Can't find event data " + kvp.Key);
						}
					}
					// Firebase takes only these types. A bool is sent as 1 or 0, and any other
					// type is logged and left out.
					if(kvp.Value is int) {
						p[i++] = new Parameter(kvp.Key, (int)kvp.Value);
					} else if (kvp.Value is long) {
						p[i++] = new Parameter(kvp.Key, (long)kvp.Value);
					} else if (kvp.Value is float) {
						p[i++] = new Parameter(kvp.Key, (float)kvp.Value);
					} else if (kvp.Value is double) {
						p[i++] = new Parameter(kvp.Key, (double)kvp.Value);
					} else if (kvp.Value is string) {
						p[i++] = new Parameter(kvp.Key, (string)kvp.Value);
					} else if (kvp.Value is bool) {
						p[i++] = new Parameter(kvp.Key, ((bool)kvp.Value) ? 1 : 0);
					} else {
						Debug.LogError("Invalid object type for Firebase tracking! " + kvp.Key + ": " + kvp.Value.GetType());
					}
				}
				// The Firebase event is sent only when every value had a supported type. One
				// unsupported value drops the whole Firebase event, while Google Analytics still
				// receives its hit.
				if(i == eventData.Count) {
					FirebaseAnalytics.LogEvent(eventName, p);
				}
			} else {
				FirebaseAnalytics.LogEvent(eventName);
			}

			if (USE_GOOGLE_ANALYTICS) {
				googleAnalytics.LogEvent (eb);
			}

			if(Application.isEditor) {
				Debug.Log("Tracking event '" + eventName + "' with " + (label != null ? "label " + label : string.Empty) + (value > 0 ? "value " + value : string.Empty) + " custom data:");
				if(eventData != null) {
					foreach(KeyValuePair<string, object> kvp in eventData) {
						Debug.Log("\t" + kvp.Key + ": " + kvp.Value);
					}
				}
			}
		} catch (Exception e) {
			Debug.LogError ("TrackEvent Error: " + e.Message);
		}
	}

	/// <summary>
	/// Amounts are in hundredths of a US cent. IAP_REVENUE 583 becomes 0.0583 USD. Zero or negative
	/// amounts return without tracking anything.
	/// </summary>
	void TrackTransaction(string category, string productName, int amountInHundredthUSDCent, string transactionId = null, int premiumReward = 0, string lastViewedProduct = null, string currency=null) {
		try {
			if (amountInHundredthUSDCent <= 0) {
				return;
			}
			currency = currency ?? "USD";
			double money = amountInHundredthUSDCent * 0.0001;
			if (Application.isEditor) {
				Debug.Log ("Tracking transaction '" + productName + "' for $" + money);
			}
			// When the caller passes no id, one is taken from the delegate, and the item and the
			// transaction hit share it.
			transactionId = transactionId ?? transactionIdDelegate.Invoke();
			ItemHitBuilder ib = ItemHitBuilder.SetTransactionID(transactionId)
				.SetCategory(category).SetName (productName).SetSKU(productName).SetPrice(money).SetQuantity (1);
			// Premium-reward metric and dimensions are added only when a reward is given, with
			// "None" as the default last viewed product.
			if (premiumReward > 0) {
				ib.SetCustomMetric(18, premiumReward.ToString ())
					.SetCustomDimension(14, "Paid")
					.SetCustomDimension(15, "Payment")
					.SetCustomDimension(16, lastViewedProduct ?? "None");
			}

			if (USE_GOOGLE_ANALYTICS) {
				googleAnalytics.LogItem(ib);
				googleAnalytics.LogTransaction(TransactionHitBuilder.SetTransactionID(transactionId)
					.SetRevenue(money).SetAffiliation("BonusSelection"));
			}

			Debug.Log("TrackTransaction " + productName + ": " + money + currency);
			// Only the "IAP" category is reported to Answers as a purchase. The last viewed
			// product is added as a custom attribute when one is known.
			if (category.Equals ("IAP")) {
				Dictionary<string, object> extraCustomAttributes = null;
				if (lastViewedProduct != null) {
					extraCustomAttributes = new Dictionary<string, object>();
					extraCustomAttributes.Add("LastViewedProduct", lastViewedProduct);
				}
                Answers.LogPurchase((decimal)money, currency, true, productName, category, productName, extraCustomAttributes);
            }
        } catch (Exception e) {
            Debug.LogError("TrackTransaction Error: " + e.Message);
        }
    }

	/// <summary>
	/// Sends a checkout start to Answers and an "iap_clicked" Firebase event. The price comes from
	/// priceForProduct with a fallback of 0, scaled by 0.0001 as in TrackTransaction.
	/// </summary>
	public void ClickIAPButton (string productId) {
		try {
			string currency = Updater.Instance.PlatformManager.GetCurrency (productId);
			double money = priceForProduct (productId, 0) * 0.0001;
			Debug.Log ("StartCheckout " + money + currency);
			Answers.LogStartCheckout ((decimal)money, currency, 1);
			FirebaseAnalytics.LogEvent ("iap_clicked", "product", productId);
		} catch (Exception e) {
			Debug.LogError ("ClickIAPButton Error: " + e.Message);
		}
	}

	/// <summary>
	/// Records the screen as a Google Analytics view and as the GameProgress user property. The
	/// "Intro_" Firebase event is sent only when Updater.IsSOLVETRA is false.
	/// </summary>
	public void TrackScreen (string screenName) {
		try {
			if (USE_GOOGLE_ANALYTICS) {
				googleAnalytics.LogScreen (AppViewHitBuilder.SetScreenName (screenName));
			}

			FirebaseAnalytics.SetUserProperty ("GameProgress", screenName);
			if (!Updater.IsSOLVETRA) {
				FirebaseAnalytics.LogEvent ("Intro_" + screenName);
			}
		
			if (Application.isEditor) {
				Debug.Log ("Screen " + screenName);
			}
		} catch (Exception e) {
			Debug.LogError ("TrackScreen Error: " + e.Message);
		}
	}

	/// <summary>
	/// Sets a user property named after the event to "Level&lt;n&gt;" and logs
	/// "Event_&lt;name&gt;_Progress&lt;n&gt;". For example, "Halloween" with 3 gives
	/// "Event_Halloween_Progress3".
	/// </summary>
	public void TrackEventLevel (string eventName, int level) {
		try {
			FirebaseAnalytics.SetUserProperty (eventName, "Level" + level);
			string progressEvent = "Event_" + eventName + "_Progress" + level;
			FirebaseAnalytics.LogEvent (progressEvent);
			Debug.Log("Log " + progressEvent);
		} catch (Exception e) {
			Debug.LogError ("TrackEventLevel Error: " + e.Message);
		}
	}

	public void TrackAuthMethod(string authMedod) {
		try {
			FirebaseAnalytics.SetUserProperty ("AuthMethod", authMedod);
		} catch (Exception e) {
			Debug.LogError ("TrackAuthMethod Error: " + e.Message);
		}
	}

	public void TrackUnbiasedTime (string time) {
		try {
			FirebaseAnalytics.SetUserProperty ("UnbiasedTime", time);
		} catch (Exception e) {
			Debug.LogError ("TrackUnbiasedTime Error: " + e.Message);
		}
	}

	/// <summary>
	/// Timing goes only to Google Analytics and is not wrapped in a try/catch, unlike the other
	/// tracking methods.
	/// </summary>
	public void TrackTiming (string category, string name, long interval) {
		if (USE_GOOGLE_ANALYTICS) {
			googleAnalytics.LogTiming (TimingHitBuilder.SetTimingCategory (category).SetTimingName (name).SetTimingInterval (interval));
		}
	}

	/// <summary>
	/// Google Analytics gets the full message. Firebase and Crashlytics get at most the first 99
	/// characters, because the cut happens after the Google Analytics call.
	/// </summary>
	public void TrackException (string exception, bool isFatal = false, Exception e = null) {
		try {
			if (USE_GOOGLE_ANALYTICS) {
				googleAnalytics.LogException (exception, isFatal);
			}

			if (exception.Length > 99) {
				exception = exception.Substring (0, 99);
			}
			Parameter[] firebaseExc = new Parameter[]{new Parameter("content", exception), new Parameter("fatal", isFatal ? 1 : 0)};
			FirebaseAnalytics.LogEvent ("exception", firebaseExc);
			// Crashlytics is used only when an exception object is given, since its stack trace is
			// needed.
			if (e != null) {
				Crashlytics.RecordCustomException (exception, string.Empty, e.StackTrace);
			}
		} catch (Exception eFab) {
			Debug.LogError ("TrackException Error: " + eFab.Message);
		}
	}

	public void SessionTransaction () {
	}

	/// <summary>
	/// Records the video as revenue, then counts videos in PlayerPrefs. When the count reaches the
	/// number from GetAdsNeededForTenCentRevenue, the ten-cents counter goes up by one and the
	/// video count goes back to 0.
	/// </summary>
	public void VideoTransaction (string productName) {
		try {
			TrackTransaction ("IncentivizedVideo", productName, VIDEO_REWARD_REVENUE);
            FirebaseAnalytics.SetUserProperty("WatchedVideos", "1");
            FirebaseAnalytics.LogEvent ("watched_video", "item_name", productName);
			int videos = PlayerPrefs.HasKey (VIDEOS_WATCHED_KEY) ? PlayerPrefs.GetInt (VIDEOS_WATCHED_KEY) : 0;
			videos++;
			if (videos >= GetAdsNeededForTenCentRevenue ()) {
				Debug.Log ("tracking 10c video");
				int hitsTenCents = PlayerPrefs.HasKey (TEN_CENTS_REVENUE_KEY) ? PlayerPrefs.GetInt (TEN_CENTS_REVENUE_KEY) : 0;
				PlayerPrefs.SetInt (TEN_CENTS_REVENUE_KEY, hitsTenCents + 1);
				videos = 0;
			}
			PlayerPrefs.SetInt (VIDEOS_WATCHED_KEY, videos);
		} catch (Exception e) {
			Debug.LogError ("VideoTransaction Error: " + e.Message);
		}
	}

	/// <summary>
	/// Test interstitials get their own event and do not set the Intersititials user property.
	/// </summary>
	public void IntersititialVideoTransaction (bool isTest = false) {
		try {
			if (isTest) {
				FirebaseAnalytics.LogEvent ("watched_intersititial_test");
			} else {
				FirebaseAnalytics.SetUserProperty ("Intersititials", "1");
				FirebaseAnalytics.LogEvent ("watched_intersititial");
			}
		} catch (Exception e) {
			Debug.LogError ("IntersititialVideoTransaction Error: " + e.Message);
		}
	}

	/// <summary>
	/// The platform price is divided by 100 and cut to an int. When that gives 0, such as for an
	/// unknown product, kredsAmount is returned instead.
	/// </summary>
	public int priceForProduct (string productId, int kredsAmount) {
		int money = (int)(Updater.Instance.PlatformManager.GetPrice (productId) / 100);
		if (money == 0) {
			money = kredsAmount;
		}
		return money;
	}

	/// <summary>
	/// Outside the editor, purchases are not tracked when the user id is empty or matches one of
	/// the listed ids.
	/// </summary>
	public void IAPTransaction (string productName, int kredsAmount, string transactionId, int premiumReward, string lastPremiumName) {
		try {
			if (!Application.isEditor) {
				//Only track real IAPs
				if (string.IsNullOrEmpty (userId) || userId.Equals ("QaBaseUser") || userId.Equals ("RBIAPT") || userId.Equals ("fad775fe-3955-4aa3-ac20-31ada19e328d")) {
					return;
				}
			}

			// Only the part before the first '|' is used to look up price and currency. The full
			// name still goes to TrackTransaction as product name and SKU.
			string shortName = productName.Split ('|') [0];
			string currency = Updater.Instance.PlatformManager.GetCurrency (shortName);
			int money = priceForProduct (shortName, kredsAmount);
			TrackTransaction ("IAP", productName, money, transactionId, premiumReward, lastPremiumName, currency);
			FirebaseAnalytics.SetUserProperty ("Payer", "1");

			// Half of kredsAmount, rounded down by integer division, is added to the ten-cents
			// counter. For example, 25 adds 12.
			int kreds = kredsAmount / 2;
			int revenueHits = PlayerPrefs.HasKey (TEN_CENTS_REVENUE_KEY) ? PlayerPrefs.GetInt (TEN_CENTS_REVENUE_KEY) : 0;
			PlayerPrefs.SetInt (TEN_CENTS_REVENUE_KEY, revenueHits + kreds);
        } catch (Exception e) {
			Debug.LogError ("IAPTransaction Error: " + e.Message);
		}
	}

	/// <summary>
	/// Turns an offerwall premium reward into ten-cent units using the remote "OfferwallValue", or
	/// 6 when that value is 0. For example, 40 / 6 = 6.67, which is cut to 6 and added to the
	/// counter.
	/// </summary>
	public void OfferwallTransaction (int premiumReward) {
		try {
			double gemsPer10cents = Constants.Instance.GetRemoteDouble ("OfferwallValue", true);
			if (gemsPer10cents == 0) {
				gemsPer10cents = 6;
			}

			int kreds = (int)(premiumReward / gemsPer10cents);
			int revenueHits = PlayerPrefs.HasKey (TEN_CENTS_REVENUE_KEY) ? PlayerPrefs.GetInt (TEN_CENTS_REVENUE_KEY) : 0;
			PlayerPrefs.SetInt (TEN_CENTS_REVENUE_KEY, revenueHits + kreds);
			FirebaseAnalytics.SetUserProperty ("Offerwall", "1");
			FirebaseAnalytics.LogEvent ("used_offerwall", "premium", premiumReward);
		} catch (Exception e) {
			Debug.LogError ("OfferwallTransaction Error: " + e.Message);
		}
	}

	/// <summary>
	/// Sends a premium spend as a Google Analytics monetization event and as a Firebase
	/// spend_virtual_currency event with the virtual currency "Gems".
	/// </summary>
	public void GemsTransaction (string productName, int premiumPrice) {
		try {
			if (USE_GOOGLE_ANALYTICS) {
				googleAnalytics.LogEvent (EventHitBuilder.SetEventCategory (Tracking.EventCategories.Monetization.ToString ())
					.SetEventAction (Tracking.Events.PremiumSpent.ToString ())
					.SetCustomMetric (17, premiumPrice.ToString ())
					.SetCustomDimension (17, productName)
					.SetEventLabel (productName).SetEventValue (premiumPrice));
			}

			Parameter[] p = new Parameter[] {
				new Parameter (FirebaseAnalytics.ParameterItemName, productName ?? "-"),
	            new Parameter (FirebaseAnalytics.ParameterValue, premiumPrice),
	            new Parameter (FirebaseAnalytics.ParameterVirtualCurrencyName, "Gems")
	        };
	        FirebaseAnalytics.LogEvent (FirebaseAnalytics.EventSpendVirtualCurrency, p); 

			Debug.Log ("Tracking gem transaction '" + productName + "' for " + premiumPrice);
		} catch (Exception e) {
			Debug.LogError ("GemsTransaction Error: " + e.Message);
		}
	}
		

	/// <summary>
	/// Goes through TrackEvent, so any custom data stored for LoreSpent is sent too, and a price of
	/// 0 or less sends no value.
	/// </summary>
	public void LoreTransaction (string blueprintName, int lorePrice) {
		TrackEvent (Tracking.Events.LoreSpent.ToString (), Tracking.EventCategories.GameProgress.ToString (), blueprintName, lorePrice);
	}

	public void CurrencyRewarded (string currencyName, int amount) {
		try {
			Parameter[] p = new Parameter[] {
				new Parameter (FirebaseAnalytics.ParameterValue, amount),
				new Parameter (FirebaseAnalytics.ParameterVirtualCurrencyName, currencyName ?? "-")
			};
			FirebaseAnalytics.LogEvent (FirebaseAnalytics.EventEarnVirtualCurrency, p);
		} catch (Exception e) {
			Debug.LogError ("CurrencyRewarded Error: " + e.Message);
		}
	}

	/// <summary>
	/// Always tracks the reset reward as an event. Only the "Gems" reward type is also reported as
	/// earned virtual currency.
	/// </summary>
	public void LevelResetReward (string rewardType, int amount) {
		try {
			TrackEvent (Tracking.Events.LevelResetReward.ToString (), Tracking.EventCategories.GameProgress.ToString (), rewardType, amount);
			if (rewardType.Equals ("Gems")) {
				CurrencyRewarded (rewardType, amount);
			}
		} catch (Exception e) {
			Debug.LogError ("LevelResetReward Error: " + e.Message);
		}
	}

	public void AppOpened () {
        try {
            FirebaseAnalytics.LogEvent(FirebaseAnalytics.EventAppOpen);
        } catch (Exception e) {
            Debug.LogError("AppOpened Error: " + e.Message);
        }        
    }

	public void PresentPromotion(string promoName) {
        try {
            Parameter[] parameters = new Parameter[] {
                new Parameter (FirebaseAnalytics.ParameterQuantity, 1),
                new Parameter (FirebaseAnalytics.ParameterItemId, promoName ?? "-"),
                new Parameter (FirebaseAnalytics.ParameterItemName, promoName ?? "-"),
                new Parameter (FirebaseAnalytics.ParameterItemCategory, "Promotion")
            };
            FirebaseAnalytics.LogEvent (FirebaseAnalytics.EventPresentOffer, parameters);
        } catch (Exception e) {
            Debug.LogError("PresentPromotion Error: " + e.Message);
        }
    }

    /// <summary>
    /// The check for the listed user id is outside the try block and returns before anything is
    /// logged.
    /// </summary>
    public void PurchaseValidated(string productName, string transactionId, string currency, double priceValue) {
        if (userId != null && userId.Equals ("fad775fe-3955-4aa3-ac20-31ada19e328d")) {
            return;
        }
        try {
			Parameter[] p = new Parameter[] {
				new Parameter (FirebaseAnalytics.ParameterTransactionId, transactionId ?? "-"),
				new Parameter (FirebaseAnalytics.ParameterValue, priceValue),
				new Parameter (FirebaseAnalytics.ParameterCurrency, currency ?? "-"),
			};
			FirebaseAnalytics.LogEvent ("purchase_validated", p);
        } catch (Exception e) {
            Debug.LogError("PurchaseValidated Error: " + e.Message);
        }
    }

	/// <summary>
	/// Logs a first checkout step and an item-list view whose category depends on whether the
	/// promotion button was used. The same conversion product, with "None" as default, goes to
	/// Answers as an add-to-cart.
	/// </summary>
	public void ClickPromotion (bool promoButtonClicked, string conversionProduct) {
		try {
			string eventCategory = promoButtonClicked ? "Promotion" : "GemPackage";
			Parameter[] p = new Parameter[] {
				new Parameter (FirebaseAnalytics.ParameterCheckoutStep, 1),
				new Parameter (FirebaseAnalytics.ParameterCheckoutOption, conversionProduct ?? "None"),
			};
			FirebaseAnalytics.LogEvent (FirebaseAnalytics.EventCheckoutProgress, p);
			FirebaseAnalytics.LogEvent (FirebaseAnalytics.EventViewItemList, FirebaseAnalytics.ParameterItemCategory, eventCategory);
			conversionProduct = conversionProduct ?? "None";
			Debug.Log("AddToCart " + eventCategory + ": " + conversionProduct);
			Answers.LogAddToCart(null, null, conversionProduct, eventCategory);
		} catch (Exception e) {
			Debug.LogError ("ClickPromotion Error: " + e.Message);
		}
	}

	public void TutorialStart () {
		try {
			FirebaseAnalytics.LogEvent (FirebaseAnalytics.EventTutorialBegin);
		} catch (Exception e) {
			Debug.LogError ("TutorialStart Error: " + e.Message);
		}
	}

	public void TutorialEnd () {
		try {
			FirebaseAnalytics.LogEvent (FirebaseAnalytics.EventTutorialComplete);
		} catch (Exception e) {
			Debug.LogError ("TutorialEnd Error: " + e.Message);
		}
	}

	public void StartEvent (string eventName) {
		try {
			FirebaseAnalytics.SetUserProperty ("LastEvent", eventName);
		} catch (Exception e) {
			Debug.LogError ("StartEvent Error: " + e.Message);
		}
	}

	/// <summary>
	/// Sets the bucket as a Firebase user property, stores it as UserBucket custom data for
	/// UserBucketSet on Tracking.Manager, and then tracks that event, so the stored data can go
	/// with it.
	/// </summary>
	public void SetPremiumBucket(string bucket) {
		try {
			Debug.Log ("Set new bucket " + bucket);
			FirebaseAnalytics.SetUserProperty("UserBucket", bucket);
			Tracking.Manager.SetCustomData (Tracking.Events.UserBucketSet.ToString (), Tracking.CustomDimensions.UserBucket.ToString (), bucket);
			TrackEvent (Tracking.Events.UserBucketSet.ToString (), Tracking.EventCategories.Monetization.ToString (), bucket);
		} catch (Exception e) {
			Debug.LogError ("SetPremiumBucket Error: " + e.Message);
		}
	}

	public void SetUserProperty (string prop, string v) {
		try {
			FirebaseAnalytics.SetUserProperty (prop, v);
		} catch (Exception e) {
			Debug.LogError ("SetUserProperty Error: " + e.Message);
		}
	}

	/// <summary>
	/// Stores the state as an int, which TrackEvent sends to Firebase as an int parameter, while
	/// the user property gets its string form.
	/// </summary>
	public void SetPromoState(int s) {
		try {
			FirebaseAnalytics.SetUserProperty("PromoState", s.ToString());
			Tracking.Manager.SetCustomData (Tracking.Events.PromoStateSet.ToString (), Tracking.CustomDimensions.PromoState.ToString(), s);
			TrackEvent (Tracking.Events.PromoStateSet.ToString (), Tracking.EventCategories.Monetization.ToString ());
		} catch (Exception e) {
			Debug.LogError ("SetPromoState Error: " + e.Message);
		}
	}

	public void TrackTenCentRevenue () {
		try {
			FirebaseAnalytics.LogEvent (Tracking.Events.TenCentRevenue.ToString ());
			Answers.LogCustom (Tracking.Events.TenCentRevenue.ToString ());
		} catch (Exception e) {
			Debug.LogError ("TrackTenCentRevenue Error: " + e.Message);
		}
	}

	/// <summary>
	/// Number of rewarded videos worth ten cents at the remote "CPM". For a CPM of 5, one ad earns
	/// 0.005, so 0.1 / 0.005 = 20 videos. A CPM of 2.4 gives 41.67, which rounds up to 42. A CPM of
	/// 0 gives 100.
	/// </summary>
	private static int GetAdsNeededForTenCentRevenue () {
		double cpm = Constants.Instance.GetRemoteDouble ("CPM", true);
		if (cpm == 0) {
			return 100;
		}

		double revenueOfOneAd = cpm / 1000;
		double idealVideoAdPlays = 0.1 / revenueOfOneAd;
		return (int)Math.Ceiling (idealVideoAdPlays);
	}
		
	/// <summary>
	/// Seconds of play, counted from the start of the first day, at which a first-session step
	/// event is sent, in rising order.
	/// </summary>
	static int[] FIRST_DAY_TRACKING_STEPS = new int[] {0, 10, 20, 30, 40, 50, 60, 90, 120, 150, 180, 210, 240, 270, 300, 360, 420, 
		480, 540, 600, 660, 720, 780, 840, 900, 960, 1020, 1080, 1140, 1200, 1260, 1320, 1380, 1440, 1500, 1560, 1620, 1680, 1740, 1800};

	/// <summary>
	/// True while UnbiasedTime's timeInSeconds is below 86400, which is 24 hours in seconds.
	/// </summary>
	bool isFirstDay() {
		return UnbiasedTime.Instance.timeInSeconds < 24*60*60;
	}

	/// <summary>
	/// Adds Time.deltaTime to the elapsed time stored in PlayerPrefs, so it has to be called once
	/// per frame to measure seconds of play. At most one step is reported per call, and nothing
	/// happens once every step is done or the first day is over.
	/// </summary>
	public void UpdateFirstDayTracking () {
		if (firstDayTimeIndex < FIRST_DAY_TRACKING_STEPS.Length && isFirstDay ()) {
			int step = FIRST_DAY_TRACKING_STEPS [firstDayTimeIndex];
			float elapsed = PlayerPrefs.GetFloat ("FirstDayElapsedTime");
			elapsed += Time.deltaTime;
			if (elapsed > step) {
				// "D4" pads the step to four digits. Step 90 becomes "FirstSessionStep0090".
				string trackID = "FirstSessionStep" + step.ToString ("D4");
				TrackEvent (trackID);
				Debug.Log ("FirstDayTracking " + trackID);
				firstDayTimeIndex ++;
			}
			PlayerPrefs.SetFloat ("FirstDayElapsedTime", elapsed);
		}
	}
}
