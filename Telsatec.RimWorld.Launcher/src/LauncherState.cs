/*
 * Keeps the launcher's preferences as indented JSON in preferences.json under a root folder. It
 * also merges server lists from an embedded seed and from a server directory into them. The file
 * is read once, in the constructor. A missing file gives defaults, while a corrupt one gives
 * defaults plus LoadWarning, which also blocks the first application of the server defaults. Each
 * write takes a lock and goes to a temporary file that is then moved over the target.
 * UpdatePreferences applies a change to a serialised copy first, and to the live object only once
 * that copy has been written.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Telsatec.RimWorld.Shared;
using Telsatec.RimWorld.Runtime;

namespace Telsatec.RimWorld.Launcher;

sealed class LauncherPreferences
{
    public string CachePath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telsatec", "RimWorld", "Downloads");
    public string PlayerName { get; set; } = "";
    public GameSettingsValues GameSettings { get; set; } = GameSettingsValues.Defaults();
    public bool MinimizeOnPlay { get; set; } = true;
    public double WindowWidth { get; set; } = 1360;
    public double WindowHeight { get; set; } = 860;
    public int? WindowX { get; set; }
    public int? WindowY { get; set; }
    public bool WindowMaximized { get; set; }
    public bool AutomaticBackups { get; set; } = true;
    public int BackupRetention { get; set; } = 3;
    public int SessionRetention { get; set; } = 5;
    public string CatalogUrl { get; set; } = "";
    public bool ServerDefaultsInitialized { get; set; }
    public List<Server> Servers { get; set; } = [];
    public List<Server> CentralServers { get; set; } = [];
    public List<string> ServerOverrideIds { get; set; } = [];
    public List<string> HiddenServerIds { get; set; } = [];
    public List<ExternalInstallation> ExternalInstallations { get; set; } = [];
    /// <summary>
    /// Properties in the file that this class does not declare are kept here and written back on
    /// save, so they survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalPreferences { get; set; }
}

sealed class ExternalInstallation
{
    public string Name { get; set; } = "";
    public string Target { get; set; } = "";
}

sealed class LauncherState
{
    /// <summary>
    /// Shared by the preferences file and the embedded server seed.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    internal static string DefaultRoot
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telsatec", "RimWorld", "Launcher");

    internal string Root { get; }
    internal LauncherPreferences Preferences { get; private set; }
    internal string? LoadWarning { get; }
    /// <summary>
    /// Serialises Save and UpdatePreferences so two writes or two updates cannot interleave. Reads
    /// of Preferences do not take this lock.
    /// </summary>
    readonly object preferencesLock = new();

    /// <summary>
    /// The file is only read here. A later Save or UpdatePreferences replaces it, including when it
    /// was corrupt. A JSON literal null also yields defaults, but sets no warning.
    /// </summary>
    internal LauncherState(string? root = null)
    {
        Root = root ?? DefaultRoot;
        Directory.CreateDirectory(Root);
        try { Preferences = JsonSerializer.Deserialize<LauncherPreferences>(File.ReadAllText(Path.Combine(Root, "preferences.json")), JsonOptions) ?? new LauncherPreferences(); }
        catch (FileNotFoundException) { Preferences = new LauncherPreferences(); }
        catch (JsonException)
        {
            Preferences = new LauncherPreferences();
            LoadWarning = "Die Einstellungen sind beschädigt. Die Originaldatei bleibt erhalten; prüfe die Speicherorte vor dem Speichern.";
        }
    }

    internal void Save()
    {
        lock (preferencesLock)
            Write(Preferences);
    }

    internal void InitializeServerDefaults()
        => InitializeServerDefaults(ReadEmbeddedServerDefaults());

    internal void InitializeServerDefaults(IReadOnlyList<Server> defaults)
    {
        // Skipping after a failed load means startup never writes defaults over a file that could
        // not be read.
        if (Preferences.ServerDefaultsInitialized || LoadWarning is not null) return;
        var incoming = ServerPreferencesMerge.Combine(defaults, Preferences.CentralServers);
        UpdatePreferences(p => ApplyServerDirectory(p, incoming));
    }

    /// <summary>
    /// Unlike InitializeServerDefaults, this does not check LoadWarning. It throws before anything
    /// is written if the embedded seed is missing or invalid.
    /// </summary>
    internal void MergeServerDirectory(ServerDirectory directory)
    {
        var incoming = ServerPreferencesMerge.Combine(ReadEmbeddedServerDefaults(), directory.Servers);
        UpdatePreferences(p => ApplyServerDirectory(p, incoming));
    }

    /// <summary>
    /// Replaces the server, central and override lists with the merge result and marks the defaults
    /// as applied. The hidden list is passed in but not reassigned.
    /// </summary>
    static void ApplyServerDirectory(LauncherPreferences preferences, IReadOnlyList<Server> incoming)
    {
        var result = ServerPreferencesMerge.Merge(
            preferences.Servers, preferences.CentralServers, incoming,
            preferences.ServerOverrideIds, preferences.HiddenServerIds);
        preferences.Servers = result.Servers;
        preferences.CentralServers = result.CentralServers;
        preferences.ServerOverrideIds = result.OverrideIds;
        preferences.ServerDefaultsInitialized = true;
    }

    /// <summary>
    /// Throws InvalidOperationException when the resource is absent. It throws InvalidDataException
    /// when the JSON is null, its SchemaVersion is not 1, or it has no Servers list.
    /// </summary>
    static IReadOnlyList<Server> ReadEmbeddedServerDefaults()
    {
        using var stream = typeof(LauncherState).Assembly.GetManifestResourceStream("Telsatec.Launcher.ServerSeed.json")
            ?? throw new InvalidOperationException("Dieser Launcher-Build enthält keine Servervorgaben.");
        var directory = JsonSerializer.Deserialize<ServerDirectory>(stream, JsonOptions);
        if (directory is null || directory.SchemaVersion != 1 || directory.Servers is null)
            throw new InvalidDataException("Die eingebetteten Servervorgaben sind ungültig.");
        return ServerPreferencesMerge.Combine([], directory.Servers);
    }

    // Serialises a snapshot before publishing it. A failed write therefore does not leak
    // unsaved values into memory.
    internal void UpdatePreferences(Action<LauncherPreferences> update)
    {
        lock (preferencesLock)
        {
            // Round-tripping through JSON gives a copy that shares no lists with Preferences. The
            // result cannot be null because a non-null object never serialises to null.
            var candidate = JsonSerializer.Deserialize<LauncherPreferences>(JsonSerializer.Serialize(Preferences, JsonOptions), JsonOptions)!;
            update(candidate);
            Write(candidate);
            // Reached only after Write succeeds, so a failed write leaves Preferences unchanged.
            // Because update runs twice, it must change only the object it receives and do the
            // same thing both times.
            update(Preferences);
        }
    }

    void Write(LauncherPreferences preferences)
    {
        var preferencesFile = Path.Combine(Root, "preferences.json");
        // The GUID makes the name unique, and CreateNew fails rather than reuse an existing file.
        var temporaryFile = preferencesFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var source = new FileStream(temporaryFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(source, preferences, JsonOptions);
                // Flushes to disk before the move, so the renamed file already holds the full
                // content. A failed serialisation never touches preferences.json.
                source.Flush(flushToDisk: true);
            }
            File.Move(temporaryFile, preferencesFile, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this removes it only when
            // writing or moving failed.
            if (File.Exists(temporaryFile)) File.Delete(temporaryFile);
        }
    }
}
