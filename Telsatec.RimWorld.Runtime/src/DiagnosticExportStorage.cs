using System.ComponentModel;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace Telsatec.RimWorld.Runtime;

public static class DiagnosticExportStorage
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetDiskFreeSpaceExW(string directory, out ulong availableToCaller, out ulong total, out ulong free);

    /// <summary>
    /// Checks the space available to the caller in the nearest existing folder of the output. On
    /// Windows GetDiskFreeSpaceEx also answers for UNC shares and quotas; a failure throws
    /// Win32Exception. Other platforms read the file system of that folder through DriveInfo.
    /// </summary>
    public static void RequireSpace(string outputZip, long bytes)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(outputZip))!;
        while (!Directory.Exists(directory) && Path.GetDirectoryName(directory) is { } parent) directory = parent;
        long available;
        if (!OperatingSystem.IsWindows()) available = new DriveInfo(directory).AvailableFreeSpace;
        else if (GetDiskFreeSpaceExW(Path.EndsInDirectorySeparator(directory) ? directory : directory + '\\', out var free, out _, out _)) available = (long)Math.Min(free, long.MaxValue);
        else throw new Win32Exception();
        if (available < bytes) throw new RuntimeException("InsufficientSpace", "Am Diagnoseziel ist nicht genügend freier Speicher.");
    }

    /// <summary>
    /// Writes the entries of a nested archive, names and times kept, as a new compressed zip into
    /// the destination stream and returns how many entries were copied.
    /// </summary>
    public static async Task<int> CopyArchiveEntriesAsync(ZipArchive source, Stream destination, CancellationToken cancellationToken)
    {
        using var target = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true);
        foreach (var entry in source.Entries)
        {
            var copy = target.CreateEntry(entry.FullName, CompressionLevel.Optimal); copy.LastWriteTime = entry.LastWriteTime;
            await using var input = entry.Open(); await using var output = copy.Open();
            await input.CopyToAsync(output, cancellationToken);
        }
        return source.Entries.Count;
    }
}
