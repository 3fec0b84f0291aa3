using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MIDEVIA
{
	/// <summary>
	/// Keeps the registered asset bundles and loads assets by their asset path
	/// ("Assets/Items/BaseProducts/Factories.json") from the Assets folder. The bundles are local,
	/// so a bundle counts as loaded once it is registered.
	/// </summary>
	public class AssetBundleLoader : MonoBehaviour
	{
		public enum LocationType
		{
			LocalOnly,
			LocalOrServer,
		}

		private const string ASSETS_PREFIX = "Assets/";

		// Bundle name to its path.
		private static readonly Dictionary<string, string> bundles = new Dictionary<string, string>();

		public static bool AreAllBundlesLoaded
		{
			get { return bundles.Count > 0; }
		}

		/// <summary>
		/// Registers a bundle under its name, replacing one of the same name.
		/// </summary>
		public bool AddAssetBundle(string name, LocationType location, string path, string version, uint crc)
		{
			bundles[name] = path;
			return true;
		}

		private static string filePath(string assetPath)
		{
			string relative = assetPath.StartsWith(ASSETS_PREFIX) ? assetPath.Substring(ASSETS_PREFIX.Length) : assetPath;
			return Path.Combine(Application.dataPath, relative);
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
