/*
 * Translates UI text into Polish or Russian from an embedded JSON catalog keyed by the English
 * text, whose arrays hold the Polish entry first and the Russian one second. SetLanguage switches
 * the process-wide cultures and raises Changed. T and F look up and format single strings. Message
 * maps arbitrary runtime messages back to catalog text: first the two engine formats, then an
 * exact key, then a reverse match against any translation, then placeholder templates matched as
 * regexes, and finally a generic fallback.
 */
namespace RENLAVO.Backup.Core;
using System;using System.Collections.Generic;using System.Globalization;using System.Linq;using System.Text.Json;using System.Text.RegularExpressions;

public static partial class L
{
    /// <summary>
    /// Also used as a catalog key, so the prefix itself is translated.
    /// </summary>
    private const string SourceFaultsPrefix = "Some source files could not be read. This backup is incomplete; retention was not run.";
    /// <summary>
    /// Loaded once, when the class is first used.
    /// </summary>
    private static readonly Dictionary<string, string[]> catalog = JsonSerializer.Deserialize<Dictionary<string, string[]>>(typeof(L).Assembly.GetManifestResourceStream("RENLAVO.Backup.Core.Strings.json")!)!;
    public static IReadOnlyDictionary<string, string[]> Catalog => catalog;
    public static string Language { get; private set; } = "en";
    public static event Action? Changed;
    /// <summary>Changes the process-wide culture and toolkit's shared display language.</summary>
    public static void SetLanguage(string language)
    {
        // Any other code falls back to English.
        var requested = language is "pl" or "ru" ? language : "en";
        Language = requested;
        var culture = CultureInfo.GetCultureInfo(Language == "pl" ? "pl-PL" : Language == "ru" ? "ru-RU" : "en-GB");
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Changed?.Invoke();
    }
    /// <summary>The text in the current language; the English key when no translation exists.</summary>
    public static string T(string key) => Language != "en" && catalog.TryGetValue(key, out var translations)
        && translations.ElementAtOrDefault(Language == "pl" ? 0 : 1) is { Length: > 0 } text ? text : key;
	/// <summary>
	/// The format string is translated before arguments are filled in, so translations must keep
	/// the same placeholders.
	/// </summary>
	public static string F(string format, params object?[] args) => string.Format(CultureInfo.CurrentCulture, T(format), args);
	public static string Message(string message)
	{
		var engine = EngineMessage(message); if (engine != null) return engine;
        if (catalog.ContainsKey(message)) return T(message);
        // A message already in Polish or Russian maps back to its key and then into the current
        // language.
        foreach (var item in catalog) if (item.Value.Contains(message, StringComparer.Ordinal)) return T(item.Key);
        // Operation failures are deliberately rendered as the common key plus
        // variable context.  Translate by catalog template instead of requiring
        // every exact combination while preserving placeholder arguments.
        foreach (var item in catalog.Where(p => p.Key.Contains("{0}")).OrderByDescending(p => Regex.Replace(p.Key, @"\{\d+(?::[^}]+)?\}", "", RegexOptions.Singleline).Length))
		{
            // Templates are tried longest literal text first, so more specific ones win. Each is
            // matched in English and in every translation.
            var candidates = item.Value.Length == 0 ? new[] { item.Key } : new[] { item.Key }.Concat(item.Value);
            foreach (var candidate in candidates)
            {
                // Turns each {n} into a lazy named group pnumber: "code {0}." becomes ^code\
                // (?<p0>.*?)\.$ after escaping.
                var pattern = new System.Text.StringBuilder("^"); var cursor = 0;
                foreach (Match placeholder in Regex.Matches(candidate, @"\{(\d+)(?::[^}]+)?\}"))
                {
                    pattern.Append(Regex.Escape(candidate[cursor..placeholder.Index]));
                    pattern.Append("(?<p" + placeholder.Groups[1].Value + ">.*?)");
                    cursor = placeholder.Index + placeholder.Length;
                }
                pattern.Append(Regex.Escape(candidate[cursor..])).Append('$');
                // Each attempt is limited to 50 ms.
                var match = Regex.Match(message, pattern.ToString(), RegexOptions.Singleline, TimeSpan.FromMilliseconds(50));
                // Captured values go into the translated template by placeholder number; any
                // format specifier is dropped.
                if (match.Success)
                    return Regex.Replace(T(item.Key), @"\{(\d+)(?::[^}]+)?\}",
                        m => match.Groups["p" + m.Groups[1].Value].Value);
            }
        }
        // Unmatched English passes through unchanged; in other languages, generic advice replaces
        // it.
        return Language == "en" ? message : T("The operation needs attention. Check the connection, access permissions, and available space.");
	}
	/// <summary>
	/// Returns null unless the message has the source-faults prefix or the engine exit-code form.
	/// </summary>
	private static string? EngineMessage(string message)
	{
		// Keep path/error detail as data, but localize the stable surrounding action.
		if (message.StartsWith(SourceFaultsPrefix, StringComparison.Ordinal))
		{
			var detail = message[SourceFaultsPrefix.Length..].Trim();
            var advice = detail.Contains("unsupported file type", StringComparison.OrdinalIgnoreCase) ? "Some selected files have an unsupported file type. Check the affected source files." : "Check source permissions and files in use.";
			var translated = $"{T(SourceFaultsPrefix)} {T(advice)}";
			var sourcePaths = new List<string>();
			// Each detail line is parsed as its own JSON object, and its "item" string is
			// collected.
			foreach (var line in detail.Split('\n', StringSplitOptions.RemoveEmptyEntries))
			{
				try
				{
                    using var parsed = JsonDocument.Parse(line);
					if (parsed.RootElement.ValueKind == JsonValueKind.Object && parsed.RootElement.TryGetProperty("item", out var item) && item.ValueKind == JsonValueKind.String)
					{
						var relative = item.GetString();
                        // Paths are deduplicated ignoring case.
                        if (relative is { Length: > 0 } && !sourcePaths.Contains(relative, StringComparer.OrdinalIgnoreCase)) sourcePaths.Add(relative);
					}
				}
				catch (JsonException) { /* Omit malformed detail; never expose engine JSON as UI. */ }
			}
			// Only the first path is shown; any others are reduced to a count.
			if (sourcePaths.Count > 0) translated = $"{translated}\n{F("Affected file: {0}", sourcePaths[0])}";
			if (sourcePaths.Count > 1) translated = $"{translated}\n{F("…and {0} more affected paths.", sourcePaths.Count - 1)}";
			return translated;
		}
		// Keep paths/details, localizing only the engine-controlled action text.
		var failure = Regex.Match(message, @"^Backup engine exited with code (?<code>-?\d+)\.\s*(?<detail>.*)$", RegexOptions.Singleline, TimeSpan.FromMilliseconds(50));
		if (!failure.Success) return null;
		var detailText = failure.Groups["detail"].Value.Trim();
		var translatedDetail = detailText.Contains("hash mismatch", StringComparison.OrdinalIgnoreCase) || detailText.Contains("data corruption", StringComparison.OrdinalIgnoreCase) ? "The backup engine detected data corruption. Keep the backup data and check the drives and system memory before retrying." : "Check the backup drive, access permissions, and available space.";
		return F("Backup engine exited with code {0}.", failure.Groups["code"].Value) + " "
			+ (catalog.ContainsKey(detailText) ? T(detailText) : T(translatedDetail));
	}
}
