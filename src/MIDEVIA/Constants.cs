using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace MIDEVIA
{
	/// <summary>
	/// The game's constants and its remote config, both read from Assets/Settings/Constants.json.
	/// </summary>
	public class Constants
	{
		public enum Type
		{
			NETWORK,
			ACTIVATE_IAP,
			Version,
			APP_VERSION,
			DatabaseVersion,
			MinimumAssetBundleVersion,
		}

		private const string SETTINGS_FILE = "Settings/Constants.json";
		// A pinned remote value is kept per user under this prefix.
		private const string PINNED_PREFIX = "RemoteConfig_";

		private static Constants instance;

		public static Constants Instance
		{
			get { return instance ?? (instance = new Constants()); }
		}

		private class Settings
		{
			public Dictionary<string, string> Constants;
			public Dictionary<string, object> RemoteConfig;
		}

		private Dictionary<string, string> constants;
		private Dictionary<string, object> remoteConfig;

		private Constants()
		{
			constants = readSettings().Constants;
			RefreshRemoteConfig();
		}

		/// <summary>
		/// True once the remote config has been read.
		/// </summary>
		public bool Ready { get; private set; }

		private static Settings readSettings()
		{
			return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(Path.Combine(Application.dataPath, SETTINGS_FILE)));
		}

		public void RefreshRemoteConfig()
		{
			remoteConfig = readSettings().RemoteConfig;
			Ready = true;
		}

		public string GetString(Type type)
		{
			string value;
			return constants.TryGetValue(type.ToString(), out value) ? value : null;
		}

		public int GetInt(Type type)
		{
			return int.Parse(GetString(type), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The app version with the build number, e.g. "1.0.0.1".
		/// </summary>
		public string GetFullVersion()
		{
			return GetString(Type.APP_VERSION) + "." + constants["BuildNumber"];
		}

		/// <summary>
		/// A pinned read keeps the value the user first got: it stores the current value when
		/// useCurrent is set or nothing is stored yet, and otherwise returns the stored one.
		/// </summary>
		private string getRemote(string key, bool useCurrent, bool pinned)
		{
			object value;
			string current = remoteConfig.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
			if (!pinned)
			{
				return current;
			}
			if ((useCurrent || !PlayerPrefs.HasKey(PINNED_PREFIX + key)) && current != null)
			{
				PlayerPrefs.SetString(PINNED_PREFIX + key, current);
			}
			return PlayerPrefs.HasKey(PINNED_PREFIX + key) ? PlayerPrefs.GetString(PINNED_PREFIX + key) : current;
		}

		/// <summary>
		/// Null for a key the config does not hold.
		/// </summary>
		public string GetRemoteString(string key, bool useCurrent = true, bool pinned = false)
		{
			return getRemote(key, useCurrent, pinned);
		}

		public bool GetRemoteBool(string key, bool useCurrent = true, bool pinned = false)
		{
			string value = getRemote(key, useCurrent, pinned);
			return value != null && bool.Parse(value);
		}

		public double GetRemoteDouble(string key, bool useCurrent = true, bool pinned = false)
		{
			string value = getRemote(key, useCurrent, pinned);
			return value != null ? double.Parse(value, CultureInfo.InvariantCulture) : 0;
		}
	}
}
