/*
 * Nested records give the launcher window small value types: an update source that holds a
 * distribution configuration, template rows that merge repeated template entries, and source and
 * target choices whose ToString supplies their displayed text.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Reactive;
using Avalonia.Styling;
using Telsatec.RimWorld.Runtime;
using Telsatec.RimWorld.Shared;
using ZipArchive = System.IO.Compression.ZipArchive;
using ZipArchiveMode = System.IO.Compression.ZipArchiveMode;
using ZipFile = System.IO.Compression.ZipFile;

namespace Telsatec.RimWorld.Launcher;

internal sealed partial class MainWindow : Window
{
    private sealed partial record LauncherUpdateSource
    {
        /// <summary>
        /// The backing field starts from the constructor value, and the init accessor below can
        /// replace it in an object initializer or a with-expression.
        /// </summary>
        private DistributionConfiguration config = Config;
        public DistributionConfiguration Config
        {
            get => config;
            init => config = value;
        }
    }

    private sealed record TemplateRow(TemplateEntry Entry, IReadOnlyList<TemplateEntry> Occurrences)
    {
        /// <summary>
        /// An empty annotation title falls back to the template's own name.
        /// </summary>
        public string Title => Entry.Annotations.Title.Length <= 0 ? Entry.Info.Name : Entry.Annotations.Title;
        /// <summary>
        /// Repeated source names collapse, so occurrences from sources A, A and B read "A · B".
        /// </summary>
        public string Sources => string.Join(" · ", Occurrences.Select(e => e.SourceName).Distinct());
    }
    private sealed record TemplateSourceChoice(string Name, string? ProfileId = null, string? LibraryId = null, bool Collection = false, bool All = false)
    {
        public override string ToString() => Name;
    }

    private sealed record TemplateTargetChoice(Profile Profile)
    {
        public override string ToString() => Profile.Name + " · RimWorld " + Profile.GameLine;
    }
}
