/*
 * Immutable value record tying a template's SHA-256 string and filename to its annotations.
 */
namespace Telsatec.RimWorld.Runtime;

internal sealed record StoredTemplate(
  string Sha256,
  string Filename,
  TemplateAnnotations Annotations);
