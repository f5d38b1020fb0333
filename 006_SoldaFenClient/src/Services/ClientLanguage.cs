using System;
using System.IO;
using SoldaFen.Common;

namespace SoldaFen.Client.Services;

/// <summary>Owns the authenticated client's immediate UI language.</summary>
internal static class ClientLanguage
{
    private static readonly string PathName = Path.Combine(
        Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData
    ),
        "SoldaFen",
        "language.txt"
    );

    /// <summary>
    /// Read runs once, at type initialization, so the saved choice is loaded before first use; a
    /// missing or unreadable file gives the default language.
    /// </summary>
    public static string Current { get; private set; } = Read();

    /// <summary>The language last saved through Set; a preview changes Current only.</summary>
    private static string saved = Current;

    public static void Set(string language)
    {
        var normal = UiLanguage.Normalize(language);
        // Choosing the current, saved language again returns early, so the UI is not reapplied and
        // the file is not rewritten. A previewed language is still saved when it is confirmed.
        if (normal == Current && normal == saved)
        {
            return;
        }
        Current = saved = normal;
        WpfUiText.Apply(Current);
        // The new language is applied before saving, so if the write fails it still holds for this
        // session.
        try
        {
            Directory.CreateDirectory(
                Path.GetDirectoryName(
                PathName
            )!
            );
            File.WriteAllText(PathName, Current);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Preview applies the language without saving it, so the file keeps the last choice made
    /// through Set.
    /// </summary>
    internal static void SetPreview(string language)
    {
        Current = UiLanguage.Normalize(language);
        WpfUiText.Apply(Current);
    }

    public static string Text(string english)
    {
        return UiLanguage.Text(
            english
            ,
            Current
        );
    }
    public static string Format(string english, params object[] args)
    {
        return string.Format(
            Text(
                english
            ),
            args
        );
    }

    private static string Read()
    {
        try
        {
            return UiLanguage.Normalize(
                File.Exists(PathName) ? File.ReadAllText(PathName).Trim() : null
            );
        }
        catch (IOException) { return SoldaFenControl.DefaultLanguage; }
        catch (UnauthorizedAccessException) { return SoldaFenControl.DefaultLanguage; }
    }
}
