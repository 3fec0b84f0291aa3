// Stand-in for Lean Localization (Lean.LeanLocalization): phrases per language from Assets/Localization/<Language>.json.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Lean
{
    public class LeanLocalization : MonoBehaviour
    {
        static LeanLocalization instance;
        Dictionary<string, string> phrases;

        public static LeanLocalization Instance
        {
            get
            {
                if (instance == null) new GameObject("LeanLocalization").AddComponent<LeanLocalization>();
                return instance;
            }
        }

        public string CurrentLanguage { get; private set; }

        void Awake()
        {
            instance = this;
            if (CurrentLanguage == null) SetLanguage("English");
        }

        static string PhraseFile(string language)
        {
            return Path.Combine(Application.dataPath, "Localization", language + ".json");
        }

        // Only languages that have a phrase file can be chosen; any other name keeps the current one.
        public void SetLanguage(string newLanguage)
        {
            string file = PhraseFile(newLanguage);
            if (!File.Exists(file)) return;
            phrases = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file));
            CurrentLanguage = newLanguage;
        }

        public static string GetTranslationText(string phraseName)
        {
            LeanLocalization loc = Instance;
            string text;
            return phraseName != null && loc.phrases != null && loc.phrases.TryGetValue(phraseName, out text) ? text : null;
        }
    }
}
