/*
 * Holds the outcome of a path-length check and renders it as a summary text and as a progress
 * notice.
 */
using Telsatec.RimWorld.Shared;
namespace Telsatec.RimWorld.Runtime;

public sealed record RuntimePathIssue(string TargetPath,int Length,bool BlocksActivation);
public sealed record RuntimePathReport(string TargetRoot,long FileCount,string LongestPath,IReadOnlyList<RuntimePathIssue> Issues)
{
    public int LongestLength=>LongestPath.Length;
    /// <summary>
    /// True only if at least one issue is marked as blocking.
    /// </summary>
    public bool Blocked=>Issues.Any(issue=>issue.BlocksActivation);
    /// <summary>
    /// With no issues the text ends in one all-clear line; otherwise there is one line per issue,
    /// labelled by its blocking flag.
    /// </summary>
    public string Describe()=>$"Ziel: {TargetRoot}\n{FileCount:N0} Dateien · längster Zielpfad: {LongestLength} Zeichen\n"+
        "Kompatibilitätshinweis ab 240 Zeichen; keine pauschale 260-Zeichen-Sperre. Spielkompatibilität nicht durch Dateizugriff nachgewiesen.\n"+
        (Issues.Count==0?"Keine Pfadlängenwarnungen.":string.Join("\n",Issues.Select(issue=>$"{(issue.BlocksActivation?"GESPERRT":"WARNUNG")} · {issue.Length} Zeichen · {issue.TargetPath}")));
    public void EnsureCompatible(IProgress<OperationProgress>? progress=null)
    {
        // Issues never stop the caller here. When issues exist, a single progress message is sent,
        // e.g. "Pfadwarnung · 3 Zielpfade ab 240 Zeichen" with the full description.
        if(Issues.Count==0)return;
        progress?.Report(new OperationProgress("Pfadwarnung · "+Issues.Count+" Zielpfade ab 240 Zeichen",Describe()));
    }
}
