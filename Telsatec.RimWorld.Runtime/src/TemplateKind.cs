/*
 * Names the three template kinds: colonist, group and ideology.
 */
namespace Telsatec.RimWorld.Runtime;


public enum TemplateKind { Colonist, Group, Ideology }
