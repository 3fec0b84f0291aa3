using System;
using System.IO;
using UnityEngine;

/// <summary>
/// The languages the game offers: one per phrase file in Assets/Localization (e.g. "English").
/// </summary>
public static class LocaSetup
{
    public static readonly string[] LANGUAGES = findLanguages();

    private static string[] findLanguages()
    {
        var folder = Path.Combine(Application.dataPath, "Localization");
        var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json") : new string[0];
        var languages = Array.ConvertAll(files, f => Path.GetFileNameWithoutExtension(f));
        Array.Sort(languages, StringComparer.Ordinal);
        return languages;
    }
}
