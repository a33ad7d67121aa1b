/*
 * Holds the result of a compatibility check: whether starting may proceed, the package version,
 * and separate error and warning lists.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Telsatec.RimWorld.Runtime;

/// <summary>
/// Record equality compares Errors and Warnings by reference, not by their contents.
/// </summary>
public sealed record CompatibilityPreflight(
    bool CanStart,
    string PackageVersion,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings);
