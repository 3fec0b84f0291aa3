/*
 * Registers asset bundles in Awake: ui, baseproducts and additionalproducts from local storage,
 * and eventproducts either from a saved "path|version|crc" string in PlayerPrefs or from the local
 * copy. LoadEventBundle compares the meta manager's event bundle info with the saved string,
 * stores new info, and registers a server bundle when its version is high enough. It records the
 * meta version on both success and fallback. Instance refers to the most recently awakened loader.
 */
using System;
using MIDEVIA;
using UnityEngine;

public class SOLVETRAAssetBundlesLoader: AssetBundleLoader
{
	public static SOLVETRAAssetBundlesLoader Instance = null;
	private const string EVENT_BUNDLE_KEY = "EventBundleKey";

	private int metaVersion = -1;

	public void Awake() {
		// In the editor, any saved event bundle key is deleted at start, so the local
		// eventproducts bundle is registered.
		if (Application.isEditor && PlayerPrefs.HasKey(EVENT_BUNDLE_KEY)) {
			PlayerPrefs.DeleteKey(EVENT_BUNDLE_KEY);
		}
		Instance = this;
		AddAssetBundle("ui", LocationType.LocalOnly, "ui", string.Empty, 0);
		AddAssetBundle("baseproducts", LocationType.LocalOnly, "baseproducts", string.Empty, 0);
		AddAssetBundle("additionalproducts", LocationType.LocalOnly, "additionalproducts", string.Empty, 0);
		string bundlePath = null;
		int bundleVersion = 0;
		uint bundleCRC = 0;
		bool success = false;
		if (PlayerPrefs.HasKey(EVENT_BUNDLE_KEY)) {
			string eventBundleKey = PlayerPrefs.GetString(EVENT_BUNDLE_KEY);
			if (getBundleDataFromString(eventBundleKey, out bundlePath, out bundleVersion, out bundleCRC)) {
				// The version must be strictly greater than the minimum; an equal version falls
				// back to the local bundle.
				if (bundleVersion > Constants.Instance.GetInt(Constants.Type.MinimumAssetBundleVersion)) {
					success = AddAssetBundle("eventproducts", LocationType.LocalOrServer, bundlePath, bundleVersion.ToString(), bundleCRC);
				}
			}
		}
		// Still false when there is no saved info, parsing fails, the version is too old, or
		// AddAssetBundle fails.
		if (!success) {
			AddAssetBundle("eventproducts", LocationType.LocalOnly, "eventproducts", string.Empty, 0);
		}
	}

	private bool getBundleDataFromString(string bundleInfo, out string bundlePath, out int bundleVersion, out uint bundleCRC) {
		bundlePath = null;
		bundleVersion = 0;
		bundleCRC = 0;
		if (!string.IsNullOrEmpty(bundleInfo)) {
			// Expected format is "path|version|crc"; extra fields are ignored, and fewer than
			// three return false with the outputs reset.
			string[] splitBundleKey = bundleInfo.Split(new char[] { '|' });
			if (splitBundleKey.Length >= 3) {
				bundlePath = splitBundleKey[0];
				bundleVersion = int.Parse(splitBundleKey[1]);
				bundleCRC = uint.Parse(splitBundleKey[2]);
				return true;
			}
		}
		return false;
	}

	public void Update() {
		// Atm nothing to do.
	}

	public bool LoadEventBundle() {
		string currentBundleInfo = PlayerPrefs.HasKey(EVENT_BUNDLE_KEY) ? PlayerPrefs.GetString(EVENT_BUNDLE_KEY) : string.Empty;
		string newBundleInfo = MetaManager.Instance.GetEventBundleInfo();
		// Acts only on non-empty info that differs from the saved string.
		if (!string.IsNullOrEmpty(newBundleInfo) && !currentBundleInfo.Equals(newBundleInfo)) {
			string bundlePath = null;
			int bundleVersion = 0;
			uint bundleCRC = 0;
			// New bundle info available.
			if (getBundleDataFromString(newBundleInfo, out bundlePath, out bundleVersion, out bundleCRC)) {
				// Received bundle info is complete!
				Debug.Log("New bundle info: " + newBundleInfo);
				// Stored before the version check, so outdated info is also saved and is not
				// processed again until the server info changes.
				PlayerPrefs.SetString(EVENT_BUNDLE_KEY, newBundleInfo);
				if (bundleVersion > Constants.Instance.GetInt(Constants.Type.MinimumAssetBundleVersion)) {
					// Valid bundle version!
					Debug.Log("Newer asset bundle found! " + newBundleInfo);
					bool success = AddAssetBundle("eventproducts", LocationType.LocalOrServer, bundlePath, bundleVersion.ToString(), bundleCRC);
					if (success) {
						// metaVersion is recorded here and in the fallback, but not when
						// AddAssetBundle fails.
						metaVersion = MetaManager.Instance.MetaVersion;
						Tracking.Manager.TrackEvent(Tracking.Events.AssetBundleFound.ToString(), "General");
						return true;
					}
					else {
						return false;
					}
				}
			}
		}
		// Fallback!
		metaVersion = MetaManager.Instance.MetaVersion;
		return false;
	}
}
