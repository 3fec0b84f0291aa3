using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MIDEVIA
{
	/// <summary>
	/// Keeps the registered asset bundles and loads assets by their asset path
	/// ("Assets/Items/BaseProducts/Factories.json") from the Assets folder. A bundle counts as loaded
	/// once it is registered. A bundle from the server is the folder Assets/AssetBundles/PATH
	/// holding the same asset paths; it serves the assets of its folder (bundle "eventproducts":
	/// Items/EventProducts).
	/// </summary>
	public class AssetBundleLoader : MonoBehaviour
	{
		public enum LocationType
		{
			LocalOnly,
			LocalOrServer,
		}

		private const string ASSETS_PREFIX = "Assets/";

		// Bundle name to its folder below Assets ("" for a local bundle).
		private static readonly Dictionary<string, string> bundles = new Dictionary<string, string>();

		public static bool AreAllBundlesLoaded
		{
			get { return bundles.Count > 0; }
		}

		/// <summary>
		/// Registers a bundle under its name, replacing one of the same name; false when a server
		/// bundle is not there.
		/// </summary>
		public bool AddAssetBundle(string name, LocationType location, string path, string version, uint crc)
		{
			string folder = location == LocationType.LocalOnly ? string.Empty : Path.Combine("AssetBundles", path);
			if (folder.Length > 0 && !Directory.Exists(Path.Combine(Application.dataPath, folder)))
			{
				return false;
			}
			bundles[name] = folder;
			return true;
		}

		private static string filePath(string assetPath)
		{
			string relative = assetPath.StartsWith(ASSETS_PREFIX) ? assetPath.Substring(ASSETS_PREFIX.Length) : assetPath;
			string folder;
			bundles.TryGetValue(Path.GetFileName(Path.GetDirectoryName(relative)).ToLowerInvariant(), out folder);
			return Path.Combine(Application.dataPath, folder ?? string.Empty, relative);
		}

		/// <summary>
		/// Null while the bundles are not loaded or when there is no such asset.
		/// </summary>
		public static TextAsset LoadTextAsset(string assetPath)
		{
			string file = filePath(assetPath);
			if (!AreAllBundlesLoaded || !File.Exists(file))
			{
				return null;
			}
			TextAsset asset = new TextAsset(File.ReadAllText(file));
			asset.name = Path.GetFileNameWithoutExtension(assetPath);
			return asset;
		}

		/// <summary>
		/// There is no art, so every sprite is a blank placeholder; null while the bundles are not
		/// loaded.
		/// </summary>
		public static Sprite LoadSprite(string assetPath)
		{
			if (!AreAllBundlesLoaded)
			{
				return null;
			}
			Sprite sprite = new Sprite();
			sprite.name = Path.GetFileNameWithoutExtension(assetPath);
			return sprite;
		}
	}
}
