using Telsatec.RimWorld.Shared;
namespace Telsatec.RimWorld.Runtime;
/// <summary>
/// Checks a launcher update document before anything of it is used. The package hash must be
/// lower-case hex, because the update helper compares it as text.
/// </summary>
public static class ContractValidation
{
    public static void Validate(LauncherUpdate update)
    {
        if (update.SchemaVersion != 1 || string.IsNullOrWhiteSpace(update.Version) || string.IsNullOrWhiteSpace(update.Rid) || update.UpdateBuild <= 0 || update.ProtocolMin > update.ProtocolMax)
            throw new InvalidDataException("Ungültiges Launcherupdate.");
        try { SafeFiles.ValidateRelative(update.EntryRelativePath); DownloadCache.ValidateArtifact(update.Package); }
        catch (RuntimeException exception) { throw new InvalidDataException("Ungültiges Launcherupdate: " + exception.Message, exception); }
        if (update.Package.Sha256 != update.Package.Sha256.ToLowerInvariant()) throw new InvalidDataException("Launcherupdate-Prüfsumme muss in Kleinbuchstaben angegeben sein.");
    }
}
