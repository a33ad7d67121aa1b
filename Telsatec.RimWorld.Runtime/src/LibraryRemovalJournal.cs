/*
 * Groups a library with string arrays of files and directories, each defaulting to empty rather
 * than null.
 */
using System.Text.Json;
using Telsatec.RimWorld.Shared;

namespace Telsatec.RimWorld.Runtime;

internal sealed class LibraryRemovalJournal
{
    public Library Library { get; set; } = new();
    public string[] Files { get; set; } = [];
    public string[] Directories { get; set; } = [];
}
