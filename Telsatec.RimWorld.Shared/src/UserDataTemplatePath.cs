/*
 * Decides whether a relative path is accepted as a user-data template path. It rejects rooted or
 * traversing paths, excluded folders, preferences files, and log, temp and backup files.
 */
using System;
using System.Linq;

namespace Telsatec.RimWorld.Shared;

public static class UserDataTemplatePath
{
    public static bool IsAllowed(string path)
    {
        var parts = path.Replace('\\', '/').Split('/');

        // Doubled or trailing slashes yield empty segments. Those, dot segments and any colon all
        // reject the path.
        if (parts.Any(p => string.IsNullOrWhiteSpace(p) || p == "." || p == ".." || p.Contains(':')) || Path.IsPathRooted(path))
        {
            return false;
        }

        // Folder names match case-insensitively at any depth, so "Mods/Saves/a.xml" is rejected
        // too.
        if (parts.Any(p => p.Equals("Saves", StringComparison.OrdinalIgnoreCase)
                        || p.Equals("Logs", StringComparison.OrdinalIgnoreCase)
                        || p.Equals("Temp", StringComparison.OrdinalIgnoreCase)
                        || p.Equals("Cache", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        var name = parts[^1];
        return !name.Equals("Prefs.xml", StringComparison.OrdinalIgnoreCase)
            && !name.EndsWith(".log", StringComparison.OrdinalIgnoreCase)
            && !name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
            && !name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase);
    }
}
