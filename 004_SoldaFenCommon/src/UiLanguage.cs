/*
 * Normalizes language codes to one of three UI tags and translates English UI strings using a
 * table loaded from an embedded JSON resource. The table is keyed by the English text. Each value
 * holds Chinese at index 0 and Japanese at index 1. English, and any missing or blank translation,
 * returns the key unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;

namespace SoldaFen.Common;

public static class UiLanguage
{
    /// <summary>
    /// With Lazy's default thread-safe mode, Load runs once on first use. If it throws, the
    /// exception is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string[]>> Translations = new(Load);

    public static string Normalize(string language)
    {
        // Matching is case-sensitive, so "EN" or null maps to the default language.
        return language switch
        {
            "zh-CN" or "zh" => "zh-CN",
            "en-US" or "en" => "en-US",
            "ja-JP" or "ja" => "ja-JP",
            _ => SoldaFenControl.DefaultLanguage
        };
    }

    public static string Text(string english, string language)
    {
        var normalized = Normalize(language);
        if (Translations.Value.TryGetValue(english, out var translated))
        {
            // en-US gets -1 and never reads the array, leaving the English key as the result.
            var index = normalized switch
            {
                "zh-CN" => 0,
                "ja-JP" => 1,
                _ => -1
            };
            // Example: an entry ["保存", ""] in ja-JP fails this check and falls through to return
            // the English key.
            if (index >= 0 && index < translated.Length && !string.IsNullOrWhiteSpace(translated[index]))
                return translated[index];
        }
        if (!string.IsNullOrWhiteSpace(english))
            return english;
        return Translations.Value.TryGetValue(english, out translated) && translated.Length > 1
            ? translated[1]
            : english;
    }

    private static IReadOnlyDictionary<string, string[]> Load()
    {
        // The resource name must match exactly; a missing resource surfaces as an exception on the
        // first Text call.
        using var stream = typeof(UiLanguage).Assembly.GetManifestResourceStream("SoldaFen.Common.ui-translations.json")
            ?? throw new InvalidOperationException("UI translations are missing.");
        return JsonSerializer.Deserialize<Dictionary<string, string[]>>(stream)
            ?? throw new InvalidOperationException("UI translations are invalid.");
    }
}
