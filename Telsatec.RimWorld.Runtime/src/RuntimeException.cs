namespace Telsatec.RimWorld.Runtime;
/// <summary>
/// A failure the launcher shows to the user. Code is stable for callers and filters; the message is
/// the German text shown. It is an IOException, so callers that handle file trouble handle it too.
/// </summary>
public sealed class RuntimeException : IOException
{
    public string Code { get; }
    public RuntimeException(string code, string message) : base(message) { Code = code; }
    public RuntimeException(string code, string message, Exception? inner) : base(message, inner) { Code = code; }
}
