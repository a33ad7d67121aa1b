using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Telsatec.RimWorld.Shared;

/// <summary>
/// The final path and NTFS file identity (volume serial plus file index) of an executable. The
/// identity lets the launcher and the update helper notice when the file at a path was replaced.
/// Hosts without such an identity are refused.
/// </summary>
public sealed class WindowsExecutableIdentity
{
    public string Path { get; }
    public string FileId { get; }

    public WindowsExecutableIdentity(string path, string fileId) { Path = path; FileId = fileId; }

    public static WindowsExecutableIdentity Read(string path)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Die Dateiidentität des Launchers ist nur unter Windows verfügbar.");
        var full = System.IO.Path.GetFullPath(path);
        // A link could point the identity at another file than the one that is later replaced.
        if (File.GetAttributes(full).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Ausführbare Datei darf keine Verknüpfung sein: " + full);
        using var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (!GetFileInformationByHandle(stream.SafeFileHandle, out var information))
            throw new IOException("Dateiidentität konnte nicht gelesen werden: " + full, Marshal.GetHRForLastWin32Error());
        var buffer = new char[32768];
        var length = GetFinalPathNameByHandleW(stream.SafeFileHandle, buffer, (uint)buffer.Length, 0);
        if (length == 0 || length >= buffer.Length)
            throw new IOException("Endgültiger Pfad konnte nicht gelesen werden: " + full, Marshal.GetHRForLastWin32Error());
        var final = new string(buffer, 0, (int)length);
        final = final.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + final[8..] : final.StartsWith(@"\\?\", StringComparison.Ordinal) ? final[4..] : final;
        return new(final, $"{information.VolumeSerialNumber:x8}-{information.FileIndexHigh:x8}{information.FileIndexLow:x8}");
    }

    /// <summary>Throws when the file at Path is missing or is no longer the same file.</summary>
    public void VerifyUnchanged()
    {
        WindowsExecutableIdentity current;
        try { current = Read(Path); }
        catch (FileNotFoundException exception) { throw new IOException("Die Launcherdatei fehlt: " + Path, exception); }
        if (current.FileId != FileId || !string.Equals(current.Path, Path, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Die Launcherdatei wurde zwischenzeitlich ersetzt: " + Path);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes; public long CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, [Out] char[] path, uint length, uint flags);
}
