/*
 * Checks TemplateFormats.Inspect on XML that is handed over as UTF-8 bytes together with a file
 * name. A colonist, a group and an ideology are read into kind, name, versions, sections of named
 * fields and the set of definition names. Input whose root does not fit the extension, input with
 * a DTD and deeply nested input are rejected.
 */
using System.Text;
using Telsatec.RimWorld.Runtime;

namespace Telsatec.RimWorld.Tests;

public sealed class TemplateFormatsTests
{
    /// <summary>
    /// The file name goes along because its extension decides which root element is expected, and
    /// it is the source of OriginalFilename.
    /// </summary>
    static TemplateInfo Inspect(string xml, string file) => TemplateFormats.Inspect(Encoding.UTF8.GetBytes(xml), file);
    /// <summary>
    /// Single fails the test when the section or the field is missing or appears twice, so each
    /// lookup also asserts that it is unique.
    /// </summary>
    static string Field(TemplateInfo info, string section, string name) => info.Sections.Single(s => s.Title == section).Fields.Single(f => f.Name == name).Value;

    [Fact]
    public void Colonist_ReadsPawnSkillsAndDefinitions()
    {
        var info = Inspect("<character><version>5</version><meta><gameVersion>1.5.4104</gameVersion></meta><pawn><firstName>Ann</firstName><lastName>Lee</lastName><gender>Female</gender>"
            + "<biologicalAgeInTicks>91800000</biologicalAgeInTicks><childhood>Urchin</childhood><skills><li><name>Shooting</name><value>5</value><passion>Major</passion></li></skills></pawn></character>", "folder/Ann.pcc");
        // OriginalFilename keeps only the last path segment, so folder/Ann.pcc gives Ann.pcc, and
        // Name joins the first and last name.
        Assert.Equal((TemplateKind.Colonist, "5", "Ann Lee", "Ann.pcc", "1.5.4104"), (info.Kind, info.FormatVersion, info.Name, info.OriginalFilename, info.GameVersion));
        // 91800000 ticks come out as 25,5 Jahre, which works out to 3,600,000 ticks per year,
        // printed with a German decimal comma.
        Assert.Equal(("Weiblich", "25,5 Jahre"), (Field(info, "Überblick", "Geschlecht"), Field(info, "Überblick", "Biologisches Alter")));
        Assert.Equal("Bezeichnung: Shooting · Wert: 5 · Leidenschaft: Große Leidenschaft", Field(info, "Fähigkeiten", "Shooting"));
        // The definitions are the skill name and the childhood backstory; Order makes the check
        // independent of the order in which they are collected.
        Assert.Equal(["Shooting", "Urchin"], info.Definitions.Order(StringComparer.Ordinal));
    }

    [Fact]
    public void Group_ShowsRelationsByNameEvenForLaterPawns()
    {
        var info = Inspect("<preset><version>4</version><pawns><li><id>p1</id><firstName>Ann</firstName></li><li><id>p2</id><firstName>Bo</firstName></li></pawns>"
            + "<relationships><li><def>Lover</def><source>p1</source><target>p2</target></li></relationships></preset>", "Pair.pcp");
        // The preset has no name element, so the group takes the file name without its extension.
        Assert.Equal((TemplateKind.Group, "Pair"), (info.Kind, info.Name));
        // The relation stores pawn ids, and both p1 and p2 are shown by first name, including the
        // target that is listed after the source.
        Assert.Equal("Bezeichnung: Lover · Von: Ann · Zu: Bo", Field(info, "Beziehungen", "Lover"));
    }

    [Fact]
    public void Ideology_ReadsMemesAndRolesFromPrecepts()
    {
        var info = Inspect("<savedideo><ideo><name>Sonne</name><memes><li>Meme_Sun</li></memes><precepts><li Class=\"Precept_RoleSingle\"><def>Leader</def></li></precepts></ideo></savedideo>", "x.rid");
        // The ideology file has no version element, yet FormatVersion reads 1.6.
        Assert.Equal((TemplateKind.Ideology, "1.6", "Sonne"), (info.Kind, info.FormatVersion, info.Name));
        // A precept whose Class is Precept_RoleSingle goes into the Rollen section, with its def
        // as the field's Definition.
        Assert.Equal(["Leader"], info.Sections.Single(s => s.Title == "Rollen").Fields.Select(f => f.Definition));
        Assert.Equal(["Leader", "Meme_Sun"], info.Definitions.Order(StringComparer.Ordinal));
    }

    /// <summary>
    /// Every case, including empty input, must end in InvalidDataException rather than in a partly
    /// filled TemplateInfo.
    /// </summary>
    [Theory]
    [InlineData("<preset><version>5</version></preset>", "a.pcc")]                        // root does not fit the extension
    [InlineData("<character><version>2</version><pawn/></character>", "a.pcc")]          // unsupported version
    [InlineData("<character><version>5</version></character>", "a.pcc")]                 // no pawn
    [InlineData("<preset><version>5</version><pawns/></preset>", "a.pcp")]               // no colonists
    [InlineData("<savedideo/>", "a.rid")]                                                 // no ideology
    [InlineData("<character><version>5</version><pawn/></character>", "a.xml")]         // unknown extension
    [InlineData("", "a.pcc")]
    public void Inspect_RejectsMalformedTemplates(string xml, string file) => Assert.Throws<InvalidDataException>(() => Inspect(xml, file));

    [Fact]
    public void Inspect_RejectsDtdAndDeepNesting()
    {
        // The inline DTD makes the XML reader throw before the entity is expanded, so this case
        // surfaces as XmlException and not as InvalidDataException.
        Assert.Throws<System.Xml.XmlException>(() => Inspect("<!DOCTYPE c [<!ENTITY v \"5\">]><character><version>&v;</version><pawn/></character>", "a.pcc"));
        // 130 nested elements below the root exceed the depth that Inspect accepts.
        Assert.Throws<InvalidDataException>(() => Inspect("<character>" + string.Concat(Enumerable.Repeat("<a>", 130)) + string.Concat(Enumerable.Repeat("</a>", 130)) + "</character>", "a.pcc"));
    }
}
