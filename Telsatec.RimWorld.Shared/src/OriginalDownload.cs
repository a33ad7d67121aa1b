/*
 * Describes one downloadable package by platform, game line, optional architecture, component,
 * kind and build, with its package ids and artifact reference.
 */
using System.Collections.Generic;

namespace Telsatec.RimWorld.Shared;

public sealed class OriginalDownload
{
    public string Id { get; set; } = "";
    public string Platform { get; set; } = "";
    public string GameLine { get; set; } = "";
    public string? Architecture { get; set; }
    public string Component { get; set; } = "";
    public string Kind { get; set; } = "";
    public long Build { get; set; }
    public List<string> PackageIds { get; set; } = [];
    public ArtifactRef Artifact { get; set; } = new();
}
