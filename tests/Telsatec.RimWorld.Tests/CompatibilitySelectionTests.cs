/*
 * Tests of CompatibilityReleaseSelection.Read and SettingsOverlayTransaction. Each test writes an
 * XML release-selection file into its own temporary folder and checks whether Read returns the
 * modules or throws. xUnit builds a new class instance for each test, so every test gets a fresh
 * folder, and Dispose deletes it with its contents. The overlay test keeps its settings in a
 * dictionary and passes in getter and setter lambdas.
 */
using Telsatec.RimWorld.Compatibility;

namespace Telsatec.RimWorld.Tests;

public sealed class CompatibilitySelectionTests : IDisposable
{
    readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Builds the XML by string interpolation, so the schema fragment, version, hash and ids go in
    /// unescaped. Every listed correction gets variant v1 and is enabled. The file name is fixed,
    /// so a second call in one test overwrites the first file.
    /// </summary>
    string Selection(string schema, string version, string hash, params string[] corrections)
    {
        var path = Path.Combine(root, "TelsatecMPCompatibility.xml");
        File.WriteAllText(path, $"<TelsatecCompatibilityRelease>{schema}<PackageVersion>{version}</PackageVersion><PackageHash>{hash}</PackageHash><Modules>"
            + string.Concat(corrections.Select(c => $"<CompatibilityModuleSelection><CorrectionId>{c}</CorrectionId><VariantId>v1</VariantId><Enabled>true</Enabled></CompatibilityModuleSelection>"))
            + "</Modules></TelsatecCompatibilityRelease>");
        return path;
    }

    /// <summary>
    /// Correction ids "a" and "A" are accepted side by side, so the duplicate check is
    /// case-sensitive. The modules come back in file order.
    /// </summary>
    [Fact]
    public void Read_AcceptsCompleteSelection()
        => Assert.Equal(["a/v1/True", "A/v1/True"], CompatibilityReleaseSelection.Read(Selection("<SchemaVersion>1</SchemaVersion>", "2.1", new('a', 64), "a", "A")).Modules.Select(m => $"{m.CorrectionId}/{m.VariantId}/{m.Enabled}"));

    /// <summary>
    /// Each row changes one thing from the accepted case. The hash is the given char repeated 64
    /// times, so 'A' yields 64 upper-case letters. The last row adds "a" twice.
    /// </summary>
    [Theory]
    [InlineData("<SchemaVersion>2</SchemaVersion>", "2.1", 'a', "b")] // unknown schema
    [InlineData("", "2.1", 'a', "b")]                                 // missing schema
    [InlineData("<SchemaVersion>1</SchemaVersion>", " ", 'a', "b")]   // no package version
    [InlineData("<SchemaVersion>1</SchemaVersion>", "2.1", 'A', "b")] // hash not lower-case hex
    [InlineData("<SchemaVersion>1</SchemaVersion>", "2.1", 'a', "a")] // ambiguous correction
    public void Read_RejectsUnknownOrAmbiguousSelection(string schema, string version, char hash, string second)
        => Assert.Throws<InvalidDataException>(() => CompatibilityReleaseSelection.Read(Selection(schema, version, new(hash, 64), "a", second)));

    [Fact]
    public void Read_RejectsDtd()
    {
        // "&v;" can only be resolved through the DOCTYPE prepended on the next line. The test
        // expects InvalidOperationException, not the InvalidDataException that the content errors
        // above raise.
        var path = Selection("<SchemaVersion>1</SchemaVersion>", "&v;", new('a', 64));
        File.WriteAllText(path, "<!DOCTYPE x [<!ENTITY v \"2.1\">]>" + File.ReadAllText(path));
        Assert.Throws<InvalidOperationException>(() => CompatibilityReleaseSelection.Read(path));
    }

    [Fact]
    public void SettingsOverlay_RestoresKeysThatALaterApplyCovers()
    {
        // The second Apply covers "a" again and adds "b". LocalValue("b") still reports 2, the
        // value from before any overlay. Restore puts back a=1, not the 10 written by the first
        // Apply.
        var settings = new Dictionary<string, object> { ["a"] = 1, ["b"] = 2 };
        var overlay = new SettingsOverlayTransaction();
        overlay.Apply(new Dictionary<string, object> { ["a"] = 10 }, key => settings[key], (key, value) => settings[key] = value);
        overlay.Apply(new Dictionary<string, object> { ["a"] = 11, ["b"] = 20 }, key => settings[key], (key, value) => settings[key] = value);
        Assert.Equal(2, overlay.LocalValue("b", key => settings[key]));
        overlay.Restore(key => settings[key], (key, value) => settings[key] = value);
        Assert.Equal((1, 2), (settings["a"], settings["b"]));
    }
}
