/*
 * Keeps four game settings (language, resolution, fullscreen, UI scale) in the game's Prefs.xml in
 * line with a JSON state file under a profile root. Read first finishes or discards any
 * interrupted apply through a journal file, then parses Prefs.xml into normalized observed values
 * and bumps the state revision only when the state changed. Save stores user overrides only if the
 * revision and the Prefs.xml hash still match the caller's snapshot. Apply merges overrides over
 * launch defaults, writes the pinned values into Prefs.xml through a journal, a temporary file and
 * a move, and only then persists the state.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
namespace Telsatec.RimWorld.Runtime;
/// <summary>
/// PrefsHash is the SHA-256 hex of Prefs.xml or "missing"; Save compares it and State.Revision
/// against a fresh Read to detect concurrent changes.
/// </summary>
public sealed record GameSettingsSnapshot(PersonalGameSettingsState State, string PrefsHash, IReadOnlyList<string> Languages);
/// <summary>
/// The monitor size stands in for an "auto" resolution and for an unknown resolution in
/// ValidateDisplay.
/// </summary>
public sealed record GameSettingsLaunch(GameSettingsValues Defaults, int MonitorWidth, int MonitorHeight);
/// <summary>
/// Hashes of Prefs.xml before and after the replacement, plus the state to persist once the
/// replacement has happened; Recover compares the current hash against both.
/// </summary>
internal sealed class PersonalSettingsJournal { public string BeforeHash { get; set; } = ""; public string AfterHash { get; set; } = ""; public PersonalGameSettingsState State { get; set; } = new(); }
public static class PersonalGameSettings
{
    const string StateFile = "personal-game-settings.json"; const string JournalFile = "personal-game-settings.pending.json"; const string PrefsFile = "UserData/Config/Prefs.xml";
    /// <summary>
    /// The order of Keys sets the order in which ReadValues and Apply visit settings.
    /// </summary>
    public static readonly string[] Keys = ["language", "resolution", "fullscreen", "scale"];
    /// <summary>
    /// Scales a user may pin; values read from the game are accepted anywhere in (0, 4].
    /// </summary>
    public static readonly decimal[] Scales = [1, 1.25m, 1.5m, 1.75m, 2, 2.5m, 3, 3.5m, 4];
    /// <summary>
    /// Resolution spans two elements whose texts are joined as "WIDTHxHEIGHT"; every other key maps
    /// to one element.
    /// </summary>
    static readonly Dictionary<string, string[]> Elements = new() { ["language"] = ["langFolderName"], ["resolution"] = ["screenWidth", "screenHeight"], ["fullscreen"] = ["fullscreen"], ["scale"] = ["uiScale"] };
    /// <summary>
    /// An absent or "inherit" override falls back to the default, and an absent default to mode
    /// "game"; e.g. scale missing from both yields "game". The indexer is reached only when the key
    /// exists with another mode.
    /// </summary>
    public static GameSetting Effective(GameSettingsValues defaults, GameSettingsValues overrides, string key) => overrides.Fields.GetValueOrDefault(key, new("inherit")).Mode == "inherit" ? defaults.Fields.GetValueOrDefault(key, new("game")) : overrides.Fields[key];
    /// <summary>
    /// Deep copy through a JSON round trip, so the stored overrides do not share objects with the
    /// caller's.
    /// </summary>
    public static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, AtomicJson.Options), AtomicJson.Options)!;
    /// <summary>
    /// A missing file hashes to "missing", so conflict checks also notice a file appearing or
    /// vanishing.
    /// </summary>
    static string Hash(byte[]? bytes) => bytes == null ? "missing" : Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Files over 4,194,304 bytes are rejected before reading; a missing file gives null.
    /// </summary>
    static byte[]? ReadBytes(string path) { if (!File.Exists(path)) return null; if (new FileInfo(path).Length > 4_194_304) throw new RuntimeException("PrefsInvalid", "Prefs.xml ist ungewöhnlich groß; Datei unverändert lassen."); return File.ReadAllBytes(path); }
    static XDocument ReadDocument(byte[]? bytes)
    {
        // A missing Prefs.xml becomes an empty PrefsData root, so Apply can build a new file.
        if (bytes == null) return new(new XElement("PrefsData"));
        try
        {
            using var stream = new MemoryStream(bytes);
            // DTDs are prohibited and no resolver is set, so no external entities or DTD content
            // are loaded.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var reader = XmlReader.Create(stream, settings);
            var document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
            if (document.Root?.Name != "PrefsData") throw new XmlException("PrefsData-Wurzelelement fehlt.");
            return document;
        }
        catch (XmlException ex) { throw new RuntimeException("PrefsInvalid", "Prefs.xml ist beschädigt oder nicht eindeutig lesbar. Keine Einstellungen wurden ersetzt: " + ex.Message, ex); }
    }
    static Dictionary<string, string?> ReadValues(XDocument document)
    {
        var result = new Dictionary<string, string?>();
        foreach (var key in Keys)
        {
            // Each element may occur at most once and hold only text; duplicates or child elements
            // throw instead of a guess at which one the game uses.
            var pieces = Elements[key].Select(name => { var matches = document.Root!.Elements(name).ToArray(); if (matches.Length > 1 || matches.Any(e => e.HasElements)) throw new RuntimeException("PrefsInvalid", "Mehrdeutiger Spieleinstellungswert: " + name); return matches.SingleOrDefault()?.Value; }).ToArray();
            if (pieces.All(p => p == null)) { result[key] = null; continue; }
            // Only resolution has two pieces, so this catches e.g. screenWidth without
            // screenHeight.
            if (pieces.Any(p => p == null)) throw new RuntimeException("PrefsInvalid", "Unvollständige Auflösung in Prefs.xml.");
            var value = key == "resolution" ? string.Join('x', pieces) : pieces[0]!;
            // Width and height "0" join to "0x0", which is stored as "auto".
            if (key == "resolution" && value == "0x0") value = "auto";
            if (key == "fullscreen" && bool.TryParse(value, out var f)) value = f ? "true" : "false";
            // Normalizes e.g. "1.50" to "1.5" and "True" to "true", so equal settings compare and
            // serialize equally.
            if (key == "scale" && decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var s)) value = s.ToString("0.##", CultureInfo.InvariantCulture);
            // RimWorld's native/unknown language marker is not a persistable override.
            if (key == "language" && value == "unknown") value = null;
            // fromGame lets scales outside the fixed list, such as 1.1, pass when read from the
            // game.
            if (value != null) ValidateValue(key, value, true);
            result[key] = value;
        }
        return result;
    }
    public static void ValidateValue(string key, string value, bool fromGame = false)
    {
        // Unknown keys are invalid; scale is compared as a decimal, so "1.250" matches 1.25.
        var valid = key switch
        {
            "language" => value.Length is > 0 and < 200 && !value.Contains('/') && !value.Contains('\\') && !value.Contains('\0'),
            "resolution" => value == "auto" || TryResolution(value, out _, out _),
            "fullscreen" => value is "true" or "false",
            "scale" => decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) && ((fromGame && scale > 0 && scale <= 4) || Scales.Contains(scale)),
            _ => false,
        };
        if (!valid) throw new RuntimeException("PrefsInvalid", "Ungültiger Wert für " + key + ": " + value);
    }
    public static bool TryResolution(string value, out int width, out int height)
    {
        // Exactly one 'x' with two integers is required; "1920x1080" passes, "0x0" and
        // "1920x1080x2" fail.
        height = width = 0; var parts = value.Split('x'); if (parts.Length != 2 || !int.TryParse(parts[0], out width) || !int.TryParse(parts[1], out height)) return false;
        return width is >= 1 and <= 32_768 && height is >= 1 and <= 32_768;
    }
    public static void ValidateDisplay(GameSettingsValues defaults, GameSettingsValues overrides, IReadOnlyDictionary<string, string?> observed, int monitorWidth, int monitorHeight)
    {
        // Requires UI pixels of at least 1024 × 768 after scaling: 1920x1080 at 1.5 gives 1280 ×
        // 720 and throws, at 1.25 gives 1536 × 864 and passes.
        var resolution = Effective(defaults, overrides, "resolution"); var scaleMode = Effective(defaults, overrides, "scale");
        if (resolution.Mode == "game" && scaleMode.Mode == "game") return; // RimWorld's own validation is authoritative for unchanged game settings.
        // A pinned size wins, otherwise the observed one; "auto" or no size keeps the monitor
        // size.
        var size = resolution.Mode == "value" ? resolution.Value : observed.GetValueOrDefault("resolution"); var width = monitorWidth; var height = monitorHeight;
        if (size != null && size != "auto") { ValidateValue("resolution", size); TryResolution(size, out width, out height); }
        var scaleText = scaleMode.Mode == "value" ? scaleMode.Value : observed.GetValueOrDefault("scale");
        // An unknown scale counts as 1; observed scales were already validated in ReadValues, so
        // Parse succeeds.
        var scale = scaleText == null ? 1 : decimal.Parse(scaleText, CultureInfo.InvariantCulture);
        if (scale <= 0 || width / scale < 1024 || height / scale < 768) throw new RuntimeException("DisplaySettingsInvalid", $"{width} × {height} mit {scale * 100:0.##} % UI-Skalierung ergibt weniger als 1024 × 768 nutzbare UI-Pixel. Bitte Auflösung erhöhen oder Skalierung verringern.");
    }
    public static IReadOnlyList<string> Languages(string gameRoot)
    {
        var directory = SafeFiles.Resolve(gameRoot, "Data/Core/Languages"); if (!Directory.Exists(directory)) return [];
        // Directories and .tar files both count as languages, deduplicated by exact name; each
        // entry goes through SafeFiles.RejectLinks first. A missing folder gives an empty list, so
        // any language pin then fails in Apply.
        var names = new HashSet<string>(StringComparer.Ordinal); foreach (var entry in Directory.EnumerateFileSystemEntries(directory)) { SafeFiles.RejectLinks(entry); if (Directory.Exists(entry)) names.Add(Path.GetFileName(entry)); else if (Path.GetExtension(entry).Equals(".tar", StringComparison.OrdinalIgnoreCase)) names.Add(Path.GetFileNameWithoutExtension(entry)); }
        return names.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    static void Recover(string root)
    {
        var journalPath = SafeFiles.Resolve(root, JournalFile); if (!File.Exists(journalPath)) return; var journal = AtomicJson.Read<PersonalSettingsJournal>(journalPath, 8_388_608);
        var statePath = SafeFiles.Resolve(root, StateFile);
        // A state file equal to the journal state means Apply finished all but deleting the
        // journal.
        if (File.Exists(statePath) && JsonSerializer.Serialize(AtomicJson.Read<PersonalGameSettingsState>(statePath, 8_388_608)) == JsonSerializer.Serialize(journal.State)) { File.Delete(journalPath); return; }
        var current = Hash(ReadBytes(SafeFiles.Resolve(root, PrefsFile)));
        // The current hash equal to AfterHash means Prefs.xml was replaced but the state write was
        // lost, so the journal's state is written now; equal to BeforeHash means nothing was
        // replaced and the journal is dropped.
        if (current == journal.AfterHash) AtomicJson.Write(statePath, journal.State);
        else if (current != journal.BeforeHash) throw new RuntimeException("PrefsRecoveryRequired", "Prefs.xml wurde während einer unterbrochenen Übernahme geändert. Datei und Wiederherstellungsnachweis bleiben erhalten.");
        File.Delete(journalPath);
    }
    static PersonalGameSettingsState Reconcile(string root, Dictionary<string, string?> observed, GameSettingsValues? defaults)
    {
        var path = SafeFiles.Resolve(root, StateFile);
        var state = File.Exists(path) ? AtomicJson.Read<PersonalGameSettingsState>(path, 8_388_608) : new PersonalGameSettingsState();
        // Keeps stored overrides and applied values, replacing only the observed Prefs.xml values.
        state.Initialized = true; state.Observed = observed; return state;
    }
    public static bool HasState(string root) => File.Exists(SafeFiles.Resolve(root, StateFile));
    public static GameSettingsSnapshot Read(string root, GameSettingsValues? defaults = null)
    {
        // Recover runs first so the state read next already reflects any interrupted apply.
        Recover(root); var bytes = ReadBytes(SafeFiles.Resolve(root, PrefsFile)); var state = Reconcile(root, ReadValues(ReadDocument(bytes)), defaults);
        var path = SafeFiles.Resolve(root, StateFile); var old = File.Exists(path) ? AtomicJson.Read<PersonalGameSettingsState>(path, 8_388_608) : null;
        // The revision rises only when the state JSON differs, so repeated reads of an unchanged
        // Prefs.xml keep it stable.
        if (old == null || JsonSerializer.Serialize(old) != JsonSerializer.Serialize(state)) { state.Revision++; AtomicJson.Write(path, state); }
        return new(state, Hash(bytes), Languages(Path.Combine(root, "Game")));
    }
    public static void Save(string root, GameSettingsSnapshot expected, GameSettingsValues overrides)
    {
        // This Read itself bumps the revision when Prefs.xml changed since the caller's snapshot,
        // which then shows as a conflict.
        var current = Read(root);
        if (current.State.Revision != expected.State.Revision || current.PrefsHash != expected.PrefsHash) throw new RuntimeException("PrefsConflict", "Spieleinstellungen wurden inzwischen geändert. Bitte neu laden; dein Entwurf wurde nicht übernommen.");
        // A "value" override with a null Value is validated as "" and rejected.
        foreach (var (key, setting) in overrides.Fields) { if (!Keys.Contains(key) || setting.Mode is not ("inherit" or "game" or "value")) throw new RuntimeException("PrefsInvalid", "Unbekannte Spieleinstellung."); if (setting.Mode == "value") ValidateValue(key, setting.Value ?? ""); }
        // Keys now pinned to a value are no longer listed as game-managed.
        current.State.Overrides = Copy(overrides); current.State.Revision++; current.State.GameManagedFields.RemoveAll(k => overrides.Fields.GetValueOrDefault(k, new("inherit")).Mode == "value");
        AtomicJson.Write(SafeFiles.Resolve(root, StateFile), current.State);
    }
    public static void Apply(string root, string gameLine, GameSettingsLaunch launch, CancellationToken token = default, Action? afterPrefsWritten = null)
    {
        var snapshot = Read(root, launch.Defaults); var state = snapshot.State;
        var effective = Keys.ToDictionary(k => k, k => Effective(launch.Defaults, state.Overrides, k));
        state.GameManagedFields = effective.Where(p => p.Value.Mode == "game").Select(p => p.Key).ToList();
        var hasPinned = effective.Values.Any(v => v.Mode != "game");
        // With nothing pinned and Prefs.xml present, only the state is updated; a missing
        // Prefs.xml goes on, so a file holding only the PrefsData root is written.
        if (!hasPinned && snapshot.PrefsHash != "missing") { state.Applied.Clear(); state.Revision++; AtomicJson.Write(SafeFiles.Resolve(root, StateFile), state); return; }
        // Pinned values are written only on Windows and for game line "1.6".
        if (hasPinned && (!OperatingSystem.IsWindows() || gameLine != "1.6")) throw new RuntimeException("PrefsUnsupported", "Persönliche Launcher-Vorgaben sind für diese Spielversion nicht belegt. Bitte auf ‚Vom Spiel verwalten‘ setzen.");
        var path = SafeFiles.Resolve(root, PrefsFile); var original = ReadBytes(path); if (Hash(original) != snapshot.PrefsHash) throw new RuntimeException("PrefsConflict", "Prefs.xml wurde während der Vorbereitung geändert; erneut versuchen.");
        var document = ReadDocument(original); var applied = new Dictionary<string, string?>();
        foreach (var (key, setting) in effective) if (setting.Mode != "game")
        {
            if (setting.Mode != "value") throw new RuntimeException("PrefsInvalid", "Ungültige globale Vorgabe.");
            var value = setting.Value ?? ""; ValidateValue(key, value);
            if (key == "language" && !snapshot.Languages.Contains(value)) throw new RuntimeException("LanguageUnavailable", "Sprache fehlt in diesem Profil: " + value + ". Andere Sprache oder ‚Vom Spiel verwalten‘ auswählen.");
            // "auto" becomes the monitor size and is validated again, so a monitor size of 0 fails
            // here.
            if (key == "resolution" && value == "auto") { value = launch.MonitorWidth + "x" + launch.MonitorHeight; ValidateValue(key, value); }
            applied[key] = value; var pieces = key == "resolution" ? value.Split('x') : [value];
            // SetElementValue replaces existing elements and adds missing ones.
            for (var i = 0; i < Elements[key].Length; i++) document.Root!.SetElementValue(Elements[key][i], pieces[i]);
        }
        // Re-reading the edited document normalizes and checks the result exactly as a later Read
        // would before the display check.
        var proposed = ReadValues(document); ValidateDisplay(launch.Defaults, state.Overrides, proposed, launch.MonitorWidth, launch.MonitorHeight); state.Observed = proposed; state.Applied = applied; state.Revision++;
        // Cancellation and a changed Prefs.xml are both checked before anything is written.
        using var output = new MemoryStream(); document.Save(output, SaveOptions.DisableFormatting); var replacement = output.ToArray(); token.ThrowIfCancellationRequested(); if (Hash(ReadBytes(path)) != snapshot.PrefsHash) throw new RuntimeException("PrefsConflict", "Prefs.xml wurde vor dem Schreiben geändert; erneut versuchen.");
        // The journal is written before Prefs.xml is touched, so Recover can later tell whether
        // the replacement happened.
        var journal = SafeFiles.Resolve(root, JournalFile); AtomicJson.Write(journal, new PersonalSettingsJournal { BeforeHash = snapshot.PrefsHash, AfterHash = Hash(replacement), State = state });
        // The temporary file sits next to Prefs.xml, so the move stays within one directory.
        var committed = false; var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // CreateNew fails on an existing file; Flush(true) pushes the bytes to disk before the
            // swap.
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { file.Write(replacement); file.Flush(true); }
            token.ThrowIfCancellationRequested();
            if (Hash(ReadBytes(path)) != snapshot.PrefsHash) throw new RuntimeException("PrefsConflict", "Prefs.xml wurde unmittelbar vor dem Austausch geändert.");
            // From here the journal stays if the callback, cancellation or the state write fails,
            // and the next Read's Recover completes the state.
            File.Move(temporary, path, true); committed = true; afterPrefsWritten?.Invoke();
            token.ThrowIfCancellationRequested();
            AtomicJson.Write(SafeFiles.Resolve(root, StateFile), state); File.Delete(journal);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); if (!committed) File.Delete(journal); }
    }
}
