/*
 * Loads a per-project choice of compatibility modules from XML, checks load variants against
 * active packages and file hashes, and defines the JSON evidence records that describe runtime
 * results. CompatibilityEvidenceJson serializes those records and builds length-prefixed SHA-256
 * fingerprints, which SettingsContributions uses to fold per-module settings fingerprints into one
 * value. SettingsOverlayTransaction writes setting values over live ones through caller-supplied
 * read and write delegates, remembers what was there first, and can put it back either permanently
 * or for the lifetime of a scope. SimulationLoopBudget counts repeated stand-still reports per
 * pawn and target within one tick and map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace Telsatec.RimWorld.Compatibility
{
    /// <summary>
    /// Public settable properties let XmlSerializer fill this type, and the initializers leave
    /// empty strings and an empty list when an element is missing from the file.
    /// </summary>
    [XmlRoot("TelsatecCompatibilityRelease")]
    public sealed class CompatibilityReleaseSelection
    {
        /// <summary>
        /// Read does not use this constant; callers pass the path themselves.
        /// </summary>
        public const string RelativePath = "Config/TelsatecMPCompatibility.xml";

        public int SchemaVersion { get; set; }
        public string PackageVersion { get; set; } = "";
        public string PackageHash { get; set; } = "";
        public List<CompatibilityModuleSelection> Modules { get; set; } = new List<CompatibilityModuleSelection>();

        /// <summary>Fail-closed parser: unknown/missing schema and ambiguous selections are rejected.</summary>
        public static CompatibilityReleaseSelection Read(string path)
        {
            // Prohibiting DTDs and clearing the resolver stop the reader from expanding entity
            // declarations or fetching external resources. The character cap makes a document over
            // about one million characters fail during reading instead of being loaded whole.
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            settings.MaxCharactersInDocument = 1024 * 1024;
            using (XmlReader reader = XmlReader.Create(path, settings))
            {
                // Deserialize throws InvalidOperationException on malformed XML or a wrong root
                // element, so those cases fail before the checks below.
                CompatibilityReleaseSelection value = (CompatibilityReleaseSelection)new XmlSerializer(typeof(CompatibilityReleaseSelection)).Deserialize(reader);
                // Schema must be exactly 1, and the hash must be 64 lowercase hex characters, so
                // uppercase is rejected. The Distinct count catches duplicate correction ids
                // compared ordinally: ids "A", "a", "A" give 2 distinct against 3 entries and the
                // file is rejected. An empty module list passes.
                if (value.SchemaVersion != 1
                    || string.IsNullOrWhiteSpace(value.PackageVersion)
                    || !Regex.IsMatch(value.PackageHash ?? "", "^[a-f0-9]{64}$")
                    || value.Modules == null
                    || value.Modules.Select(item => item.CorrectionId).Distinct(StringComparer.Ordinal).Count() != value.Modules.Count)
                    throw new InvalidDataException("Ungültige projektgebundene MP-Modulauswahl.");
                return value;
            }
        }
    }

    /// <summary>
    /// One entry of the release file choosing a variant for a correction; Read guarantees that
    /// CorrectionId is unique within the file.
    /// </summary>
    public sealed class CompatibilityModuleSelection
    {
        public string CorrectionId { get; set; } = "";
        public string VariantId { get; set; } = "";
        public bool Enabled { get; set; }
    }

    public sealed class CompatibilityVariant
    {
        public string Id { get; set; } = "";
        public List<string> RequiredPackages { get; set; } = new List<string>();
        public List<string> ExcludedPackages { get; set; } = new List<string>();
        public List<CompatibilityFile> Files { get; set; } = new List<CompatibilityFile>();

        /// <summary>
        /// Returns an empty string when every condition holds, otherwise the message for the first
        /// failed condition. Checks run in the order required, excluded, file hash, so a missing
        /// package is reported even if hashes also differ. resolveHash is only called once both
        /// package checks pass, and it stops at the first mismatching file.
        /// </summary>
        public string Check(ISet<string> activePackages, Func<CompatibilityFile, string> resolveHash)
        {
            foreach (string required in RequiredPackages)
                if (!activePackages.Contains(required))
                    return "Voraussetzung fehlt: " + required;
            foreach (string denied in ExcludedPackages)
                if (activePackages.Contains(denied))
                    return "Andere Ladevariante: " + denied;
            // The comparison ignores case, so a resolver returning uppercase hex still matches a
            // lowercase Sha256.
            foreach (CompatibilityFile file in Files)
                if (!string.Equals(resolveHash(file), file.Sha256, StringComparison.OrdinalIgnoreCase))
                    return "Dateistand ungeprüft: " + file.PackageId + "/" + file.Path;
            return "";
        }
    }

    public sealed class CompatibilityFile
    {
        public string PackageId { get; set; } = "";
        public string Path { get; set; } = "";
        public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// Only DataMember fields take part in the JSON form. When read back,
    /// DataContractJsonSerializer runs no constructors or field initializers, so members missing
    /// from the JSON come back as null or zero, not these defaults.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public sealed class CompatibilityRuntimeReport
    {
        [System.Runtime.Serialization.DataMember] public int SchemaVersion = 1;
        [System.Runtime.Serialization.DataMember] public string PackageVersion = "";
        [System.Runtime.Serialization.DataMember] public string RuntimeState = "STARTING";
        [System.Runtime.Serialization.DataMember] public string SettingsCoverage = "PARTIAL";
        [System.Runtime.Serialization.DataMember] public string SessionMarker = "";
        /// <summary>
        /// The three fingerprint fields have no initializer and stay null until set.
        /// </summary>
        [System.Runtime.Serialization.DataMember] public string ReleaseFingerprint;
        [System.Runtime.Serialization.DataMember] public string RuntimeCodeFingerprint;
        [System.Runtime.Serialization.DataMember] public string SessionSettingsFingerprint;
        [System.Runtime.Serialization.DataMember] public bool ProfileMatches;
        [System.Runtime.Serialization.DataMember] public List<CorrectionOutcome> Corrections = new List<CorrectionOutcome>();
        [System.Runtime.Serialization.DataMember] public List<AssemblyIdentityEvidence> Assemblies = new List<AssemblyIdentityEvidence>();
        [System.Runtime.Serialization.DataMember] public List<SettingEvidence> Settings = new List<SettingEvidence>();
        [System.Runtime.Serialization.DataMember] public List<string> Omissions = new List<string>();
        [System.Runtime.Serialization.DataMember] public List<string> ObservedCode = new List<string>();
        [System.Runtime.Serialization.DataMember] public List<string> ObservedPatchGraph = new List<string>();
        [System.Runtime.Serialization.DataMember] public string CodeContractState = "INITIALIZING";
        [System.Runtime.Serialization.DataMember] public string CodeContractReason = "";
        [System.Runtime.Serialization.DataMember] public string CodeContractPhase = "";
        [System.Runtime.Serialization.DataMember] public List<PatchGraphChangeEvidence> PatchGraphChanges = new List<PatchGraphChangeEvidence>();
    }

    /// <summary>
    /// Expected and installed counts for hooks and sync registrations sit side by side in the
    /// serialized outcome.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public sealed class CorrectionOutcome
    {
        [System.Runtime.Serialization.DataMember] public string Id = "";
        [System.Runtime.Serialization.DataMember] public string DevelopmentStatus = "";
        [System.Runtime.Serialization.DataMember] public string RuntimeStatus = "DISCOVERED";
        [System.Runtime.Serialization.DataMember] public string ReasonCode = "";
        [System.Runtime.Serialization.DataMember] public string Detail = "";
        [System.Runtime.Serialization.DataMember] public string VariantId = "";
        [System.Runtime.Serialization.DataMember] public int ExpectedHooks;
        [System.Runtime.Serialization.DataMember] public int InstalledHooks;
        [System.Runtime.Serialization.DataMember] public int ExpectedSyncRegistrations;
        [System.Runtime.Serialization.DataMember] public int InstalledSyncRegistrations;
        [System.Runtime.Serialization.DataMember] public bool RestartRequired;
        [System.Runtime.Serialization.DataMember] public List<string> SyncRegistrationContract = new List<string>();
        [System.Runtime.Serialization.DataMember] public List<string> PatchGraph = new List<string>();
        [System.Runtime.Serialization.DataMember] public List<string> BaselinePatchGraph = new List<string>();
        [System.Runtime.Serialization.DataMember] public List<DefinitionChangeEvidence> DefinitionChanges = new List<DefinitionChangeEvidence>();
    }

    [System.Runtime.Serialization.DataContract]
    public sealed class PatchGraphChangeEvidence
    {
        [System.Runtime.Serialization.DataMember] public string Module = "";
        [System.Runtime.Serialization.DataMember] public string Variant = "";
        [System.Runtime.Serialization.DataMember] public string Phase = "";
        [System.Runtime.Serialization.DataMember] public string Utc = "";
        [System.Runtime.Serialization.DataMember] public string BeforeHash = "";
        [System.Runtime.Serialization.DataMember] public string AfterHash = "";
        [System.Runtime.Serialization.DataMember] public bool Truncated;
        [System.Runtime.Serialization.DataMember] public List<string> Removed = new List<string>();
        [System.Runtime.Serialization.DataMember] public List<string> Added = new List<string>();
    }

    [System.Runtime.Serialization.DataContract]
    public sealed class DefinitionChangeEvidence
    {
        [System.Runtime.Serialization.DataMember] public string Target = "";
        [System.Runtime.Serialization.DataMember] public string BeforeHash = "";
        [System.Runtime.Serialization.DataMember] public string AfterHash = "";
        [System.Runtime.Serialization.DataMember] public bool Verified;
    }

    /// <summary>
    /// DiskSha256 and ModuleVersionId have no initializer and stay null until set.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public sealed class AssemblyIdentityEvidence
    {
        [System.Runtime.Serialization.DataMember] public string Name = "";
        [System.Runtime.Serialization.DataMember] public string Owner = "";
        [System.Runtime.Serialization.DataMember] public string LocationKind = "UNKNOWN";
        [System.Runtime.Serialization.DataMember] public string Transformation = "UNVERIFIED";
        [System.Runtime.Serialization.DataMember] public string DiskSha256;
        [System.Runtime.Serialization.DataMember] public string ModuleVersionId;
    }

    /// <summary>
    /// LocalValue and EffectiveValue stay null until set, unlike the other string members.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public sealed class SettingEvidence
    {
        [System.Runtime.Serialization.DataMember] public string PackageId = "";
        [System.Runtime.Serialization.DataMember] public string Handle = "";
        [System.Runtime.Serialization.DataMember] public string SourceKind = "Unknown";
        [System.Runtime.Serialization.DataMember] public string RelativeSourcePath = "";
        [System.Runtime.Serialization.DataMember] public string RawFileHash;
        [System.Runtime.Serialization.DataMember] public string SemanticHash;
        [System.Runtime.Serialization.DataMember] public string SettingsClass = "Unknown";
        [System.Runtime.Serialization.DataMember] public string AdapterVersion = "";
        [System.Runtime.Serialization.DataMember] public bool RequiresRestart;
        [System.Runtime.Serialization.DataMember] public string LocalValue;
        [System.Runtime.Serialization.DataMember] public string EffectiveValue;
        [System.Runtime.Serialization.DataMember] public string ComparisonResult = "UNKNOWN";
    }

    public static class CompatibilityEvidenceJson
    {
        /// <summary>
        /// Serializes a data contract type to JSON bytes in memory; ToArray copies only the written
        /// length.
        /// </summary>
        public static byte[] Bytes<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        public static T Read<T>(string path)
        {
            // The size is checked before the file is opened, so a file over 8 MiB (8,388,608
            // bytes) is rejected without parsing. FileInfo.Length throws if the file does not
            // exist.
            if (new FileInfo(path).Length > 8 * 1024 * 1024)
                throw new InvalidDataException("Runtimebericht überschreitet 8 MiB.");
            using (FileStream stream = File.OpenRead(path))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        /// <summary>
        /// Hashes a sequence of strings so that record boundaries count: each record is written as
        /// its UTF-8 byte length, a colon, then its bytes. For example, "ab","c" becomes "2:ab1:c"
        /// while "a","bc" becomes "1:a2:bc", so the two hash differently although their plain
        /// concatenation is equal. An empty sequence hashes an empty stream.
        /// </summary>
        public static string Fingerprint(IEnumerable<string> records)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                foreach (string record in records)
                {
                    byte[] data = Encoding.UTF8.GetBytes(record);
                    // The length counts UTF-8 bytes, not characters, so "é" gets the prefix "2:".
                    byte[] prefix = Encoding.ASCII.GetBytes(data.Length.ToString(CultureInfo.InvariantCulture) + ":");
                    stream.Write(prefix, 0, prefix.Length);
                    stream.Write(data, 0, data.Length);
                }
                // Rewinding is needed because ComputeHash reads from the current position, which
                // sits at the end after writing.
                stream.Position = 0;
                using (SHA256 hash = SHA256.Create())
                    return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    public sealed class SettingsContributions
    {
        /// <summary>
        /// Ordinal sorted keys make the combined fingerprint independent of the order in which
        /// modules called SetContribution.
        /// </summary>
        private readonly SortedDictionary<string, string> contributions = new SortedDictionary<string, string>(StringComparer.Ordinal);
        public void SetContribution(string moduleId, string fingerprint)
        {
            if (string.IsNullOrWhiteSpace(moduleId) || string.IsNullOrWhiteSpace(fingerprint)) throw new ArgumentException("Missing settings identity.");
            // Setting the same module again replaces its fingerprint instead of adding a second
            // entry.
            contributions[moduleId] = fingerprint;
        }
        /// <summary>
        /// Removing an unknown module does nothing.
        /// </summary>
        public void RemoveContribution(string moduleId) { contributions.Remove(moduleId); }
        /// <summary>
        /// Null when no module contributed. Otherwise it hashes a fixed tag followed by
        /// "module=fingerprint" records in key order: contributions b=x then a=y hash the records
        /// "settings-contributions-v1", "a=y", "b=x".
        /// </summary>
        public string Fingerprint => contributions.Count == 0 ? null : CompatibilityEvidenceJson.Fingerprint(new[] { "settings-contributions-v1" }.Concat(contributions.Select(item => item.Key + "=" + item.Value)));
    }

    /// <summary>
    /// The read and write delegates are supplied on every call; only the captured pre-overlay
    /// values are kept here.
    /// </summary>
    public sealed class SettingsOverlayTransaction
    {
        /// <summary>
        /// Null means no overlay is active; otherwise it holds, per key, the value read before the
        /// first Apply that touched that key.
        /// </summary>
        private Dictionary<string, object> original;
        public bool Active => original != null;
        /// <summary>
        /// Covered keys report the captured pre-overlay value instead of the overlaid live value;
        /// other keys are read live.
        /// </summary>
        public object LocalValue(string key, Func<string, object> read) { return original != null && original.TryGetValue(key, out object value) ? value : read(key); }
        public void Apply(IReadOnlyDictionary<string, object> values, Func<string, object> read, Action<string, object> write)
        {
            // Current values for exactly the keys being written are read before any write, so they
            // serve both as rollback data and as the captured originals.
            Dictionary<string, object> before = values.Keys.ToDictionary(key => key, read, StringComparer.Ordinal);
            // An AggregateException means the rollback itself partly failed and live values are
            // mixed, so the pre-write values are still captured to let a later Restore try again.
            // Any other exception means the rollback completed, and nothing is captured.
            try { WriteAtomically(values, before, write); }
            catch (AggregateException) { Capture(before); throw; }
            // Each key keeps the value from before the first Apply that covered it; later Applys
            // stack on top and Restore still returns every key to the state before the overlay.
            Capture(before);
        }
        private void Capture(Dictionary<string, object> before)
        {
            // A key captured earlier keeps its first value: Apply {k=2} over a live 1, then Apply
            // {k=3}, leaves original holding k=1.
            if (original == null) original = before;
            else foreach (KeyValuePair<string, object> pair in before) if (!original.ContainsKey(pair.Key)) original[pair.Key] = pair.Value;
        }
        public void Restore(Func<string, object> read, Action<string, object> write)
        {
            // With no overlay active, Restore does nothing.
            if (original == null) return;
            // Current overlay values are read first so they can be written back if writing the
            // originals fails.
            Dictionary<string, object> overlay = original.Keys.ToDictionary(key => key, read, StringComparer.Ordinal);
            WriteAtomically(original, overlay, write);
            // Only reached when the write succeeded; after a failure, original is kept, Active
            // stays true and Restore can be called again.
            original = null;
        }
        /// <summary>Like <see cref="Restore"/>, but scoped: persistence is only restored while the scope lives.</summary>
        public IDisposable LocalPersistence(Func<string, object> read, Action<string, object> write)
        {
            // With no overlay, the returned scope does nothing, so callers can use it
            // unconditionally.
            if (original == null) return new Scope(() => { });
            Dictionary<string, object> overlay = original.Keys.ToDictionary(key => key, read, StringComparer.Ordinal);
            // Originals are written live, but original is not cleared, so the overlay stays
            // recorded and Active stays true.
            WriteAtomically(original, overlay, write);
            // Disposing writes back the overlay values read at this call, not at disposal, and
            // uses the originals as rollback.
            return new Scope(() => WriteAtomically(overlay, original, write));
        }
        /// <summary>
        /// Runs its action at most once, however often Dispose is called.
        /// </summary>
        private sealed class Scope : IDisposable
        {
            private Action restore;
            private bool disposed;
            public Scope(Action restore) { this.restore = restore; }
            public void Dispose() { if (!disposed) { disposed = true; restore(); } }
        }
        /// <summary>
        /// Writes the values in ordinal key order; if any write throws, it writes every entry of
        /// before back, including keys not yet reached. With a clean rollback the first exception
        /// is rethrown unchanged. If any rollback write also fails, an AggregateException carrying
        /// the first failure and every rollback failure is thrown instead.
        /// </summary>
        private static void WriteAtomically(IReadOnlyDictionary<string, object> values, IReadOnlyDictionary<string, object> before, Action<string, object> write)
        {
            try { foreach (KeyValuePair<string, object> pair in values.OrderBy(pair => pair.Key, StringComparer.Ordinal)) write(pair.Key, pair.Value); }
            catch (Exception ex)
            {
                List<Exception> failures = new List<Exception> { ex };
                // Each rollback write is attempted even after an earlier one fails, so as many
                // keys as possible return to their prior value.
                foreach (KeyValuePair<string, object> pair in before) { try { write(pair.Key, pair.Value); } catch (Exception restoreFailure) { failures.Add(restoreFailure); } }
                if (failures.Count > 1) throw new AggregateException("FAILED_RESTART_REQUIRED: Einstellungen konnten nicht vollständig zurückgesetzt werden.", failures);
                throw;
            }
        }
    }

    /// <summary>Bounded map/fixation state without retaining pawns, maps, jobs or diagnostics after reset.</summary>
    public sealed class SimulationLoopBudget
    {
        /// <summary>
        /// Budgets are keyed by map number, and each holds counts for one tick only.
        /// </summary>
        private readonly Dictionary<int, MapBudget> maps = new Dictionary<int, MapBudget>();
        /// <summary>
        /// World identity the counts belong to; the != below on object operands compares
        /// references.
        /// </summary>
        private object world;
        public void Reset() { maps.Clear(); world = null; }
        public bool Trips(object worldIdentity, int tick, int map, int pawn, int target, bool standStill)
        {
            // A different world object discards all map budgets, so counts never carry from one
            // world to another.
            if (world != worldIdentity) { maps.Clear(); world = worldIdentity; }
            if (!maps.TryGetValue(map, out MapBudget budget)) { budget = new MapBudget(); maps.Add(map, budget); }
            // A new tick clears the map's counts, so counting is per map per tick. Tick starts at
            // int.MinValue, so a fresh budget adopts the first tick it sees.
            if (budget.Tick != tick) { budget.Counts.Clear(); budget.Tick = tick; }
            // The pawn fills the high 32 bits and the target the low 32; the uint cast keeps a
            // negative target from sign-extending over the pawn bits. For example, pawn 1 with
            // target -1 gives 0x00000001FFFFFFFF.
            long key = ((long)pawn << 32) | (uint)target;
            // Any movement resets that pair's count to zero.
            if (!standStill) { budget.Counts.Remove(key); return false; }
            budget.Counts.TryGetValue(key, out int count);
            // The cap at 5 keeps the stored count from growing without bound.
            budget.Counts[key] = Math.Min(5, count + 1);
            // From the fifth stand-still call for a pair in one tick, the result is true. Counts
            // before each call run 0, 1, 2, 3, which return false, then 4 and the capped 5, which
            // return true.
            return count >= 4;
        }
        private sealed class MapBudget { internal int Tick = int.MinValue; internal readonly Dictionary<long, int> Counts = new Dictionary<long, int>(); }
    }
}
