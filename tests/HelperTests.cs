/*
 * Tests pin down the small helpers the exporter relies on. They cover layer paths, version
 * numbers, slash-separated XML node paths and child edits, and name, number and time formatting.
 * They also cover file-system paths, file dialog filters, deep cloning, icon names, and the
 * settings reset tied to the assembly version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Xunit;
using OceanPath = Ocean.Core.Path;
using Version = Ocean.Core.Version;

namespace Ocean.Tests
{
    public class HelperTests
    {
        [Fact]
        public void PathWalksItsLayerHierarchy()
        {
            // Leading, doubled and trailing slashes yield no empty elements, so this path has
            // exactly the three elements a, b and c.
            OceanPath path = "/a//b/c/";
            Assert.Equal(new[] { "a", "b", "c" }, path.Elements);
            // Parents runs from the nearest ancestor outward, not from the root.
            Assert.Equal(new[] { "a/b", "a" }, path.Parents().Select(p => p.ToString()));
            Assert.True(((OceanPath)"a/b").IsDirectParent(path));
            // "a" is two levels above a/b/c, so it fails the direct-parent test yet passes
            // IsForeignParent. The reverse check, longer path against shorter, fails.
            Assert.False(((OceanPath)"a").IsDirectParent(path));
            Assert.True(((OceanPath)"a").IsForeignParent(path));
            Assert.False(path.IsForeignParent("a"));
            Assert.Equal("a", path.Root.ToString());
            Assert.False(((OceanPath)"a").Parent.IsValid);
            // Equality goes by elements, not by separator, so a|b|c split on | equals the
            // slash-built path.
            Assert.True(new OceanPath("a|b|c", "|") == path);
            // String keeps the separator the path was built with; ToString joins with /.
            Assert.Equal("House::Roof::Tiles", new OceanPath("House::Roof::Tiles", "::").String);
            // Concat splits each argument as a path, so "b/c" adds two elements, four in all.
            Assert.Equal("a/b/c/d", OceanPath.Concat("a", "b/c", "d").ToString());
        }

        [Fact]
        public void VersionsCompareComponentByComponent()
        {
            var version = Version.FromString("10.2.3");
            // A three-part string is padded with a zero fourth component.
            Assert.Equal("10.2.3.0", version.ToString());
            // Comparison is decided at the first differing component: 2 beats 1 in second place,
            // so the trailing 9.9 never matters.
            Assert.True(version > Version.FromString("10.1.9.9"));
            Assert.True(version < Version.FromString("10.2.3.1"));
            Assert.True(version == Version.FromString("10.2.3.0"));
            Assert.False(version == null);
            Assert.True(version != null);
            // An unparsable string gives a version that converts to false, not an exception.
            Assert.False((bool)Version.FromString("x"));
            Assert.Equal("Ocean 2022 (OCXML 10.2.3.0)", version.ToPrettyString());
        }

        [Fact]
        public void XmlPathsAndEdits()
        {
            var document = new XmlDocument();
            document.LoadXml("<a><b><c/></b><d/></a>");
            var b = document.SelectSingleNode("a/b");
            Assert.Equal("a/b/c", Xml.GetPath(b.FirstChild));
            // RelativePath removes the context node's own path a/b and its slash, leaving c/@n.
            // When the node lies below the path's end, the result is empty.
            Assert.Equal("c/@n", Xml.RelativePath("a/b/c/@n", b));
            Assert.Equal("", Xml.RelativePath("a/b", b.FirstChild));
            Assert.True(Xml.IsAttribute("a/@n"));
            Assert.Equal("n", Xml.NodeName("a/@n"));
            Assert.Null(Xml.NodeName("a"));
            Assert.Equal("a/b", Xml.Parent("a/b/c"));

            var root = document.DocumentElement;
            // Children start as b, d. Inserting x at 1 gives b, x, d, and replacing index 0 gives
            // y, x, d.
            root.InsertAt(document.CreateElement("x"), 1);
            root.ReplaceAt(document.CreateElement("y"), 0);
            // Index 9 is beyond the three children, so this insert changes nothing.
            root.InsertAt(document.CreateElement("ignored"), 9);
            // Index 3 equals the child count, so p and q are appended in order.
            root.InsertRange(new XmlNode[] { document.CreateElement("p"), document.CreateElement("q") }, 3);
            Assert.Equal(new[] { "y", "x", "d", "p", "q" }, root.ChildNodes.Cast<XmlNode>().Select(n => n.Name));
            // Carriage returns are stripped so the check holds with either line ending.
            Assert.Equal("<a>\n\t<y />", Utility.Prettify(root).Replace("\r", "").Substring(0, 10));
            // Paths that match nothing add nothing, so only y comes back.
            Assert.Equal("y", Utility.FindAll(document, "a/y", "a/z").Single().Name);
            var siblings = new XmlDocument();
            siblings.LoadXml("<a><b n='1'/><b n='2'/></a>");
            Assert.Equal(4, Utility.FindAllRecurse(siblings.DocumentElement, "//b", "@n").Length);

            var prm = new XmlDocument();
            prm.LoadXml("<i w='1'><prm h='2'/></i>");
            // w is found on i itself and h on its nested prm child; a name in neither gives null.
            Assert.Equal("1", Utility.FindAttribute(prm.DocumentElement, "w").Value);
            Assert.Equal("2", Utility.FindAttribute(prm.DocumentElement, "h").Value);
            Assert.Null(Utility.FindAttribute(prm.DocumentElement, "z"));
        }

        [Fact]
        public void UtilityNamesFormatsAndParses()
        {
            // A numeric suffix is incremented, and a bare name gets (1).
            Assert.Equal("Box(3)", Utility.GenerateNextName("Box(2)"));
            Assert.Equal("Box(1)", Utility.GenerateNextName("Box"));
            // A name that is only a suffix, or whose parentheses hold no number, is treated as
            // plain and gets (1) appended.
            Assert.Equal("(2)(1)", Utility.GenerateNextName("(2)"));
            Assert.Equal("Box(x)(1)", Utility.GenerateNextName("Box(x)"));
            Assert.Equal("Box(2)", Utility.FindLastSuffixedName("Box", new[] { "Box", "Cone", "Box(2)" }));
            // 1500 is divided by 1000 once to give 1.5, printed with four decimals, and power
            // counts that one step.
            Assert.Equal("1.5000", Utility.autoFormat(1500, out var power));
            Assert.Equal(1, power);
            // 3725 seconds is 3600 + 120 + 5: one hour, two minutes and five seconds.
            Assert.Equal("1 hours 2 min 5 sec 000 msec", Utility.autoFormatTime(3725));
            Assert.Equal("250 msec", Utility.autoFormatTime(250, Utility.TimeUnit.Milliseconds));

            // Runs of spaces and tabs separate components, and the fourth value is dropped.
            Assert.Equal(new[] { 1f, 4f, 5f }, Utility.parseVector("1   4\t5 6").FloatBuffer);
            Assert.False(Utility.parseVector("1 x 5", out _, out _, out _));
            // Fewer than three components yield a zero vector, not a partial one.
            Assert.Equal(new[] { 0f, 0f, 0f }, Utility.parseVector("1 2").FloatBuffer);
            Assert.Equal(100.0, Utility.parseNum("1.0e2"));
            // 1e300 is beyond decimal's range, so the result is clamped to decimal.MaxValue.
            Assert.Equal(decimal.MaxValue, Utility.parseDecimal("1e300"));
            var element = new XmlDocument().CreateElement("e");
            element.SetAttribute("bad", "x");
            Assert.Equal(7.0, Utility.parseNum(element, "missing", 7));
            // A missing attribute returns the given default, but a present, unparsable one returns
            // 0.
            Assert.Equal(0.0, Utility.parseNum(element, "bad", 7));
            Assert.Equal(5, Utility.Clamp(9, 0, 5));
        }

        [Fact]
        public void FilePathsAndDialogFilters()
        {
            // Expected strings use the platform separator, so the checks hold on any OS.
            var sep = System.IO.Path.DirectorySeparatorChar.ToString();
            var root = System.IO.Path.GetTempPath();
            var file = System.IO.Path.Combine(root, "a", "x", "f");
            var other = System.IO.Path.Combine(root, "a", "y", "z");
            Assert.True(Utility.IsParent(file, System.IO.Path.Combine(root, "a")));
            Assert.False(Utility.IsParent(file, other));
            Assert.Equal(string.Join(sep, "x", "f"), Utility.RelativePath(file, System.IO.Path.Combine(root, "a")));
            // From a/y/z the path climbs two levels to a, then goes down into x/f. A trailing
            // separator on the base changes neither answer.
            Assert.Equal(string.Join(sep, "..", "..", "x", "f"), Utility.RelativePath(file, other));
            Assert.True(Utility.IsParent(file, System.IO.Path.Combine(root, "a") + sep));
            Assert.Equal(string.Join(sep, "..", "..", "x", "f"), Utility.RelativePath(file, other + sep));
            Assert.Equal(System.IO.Path.Combine(root, "a"), Utility.CommonPath(file, other));

            // jpg is known and gains its jpeg alias; xyz is unknown and is named by its
            // upper-cased extension. The combined first filter is left out when there is only one
            // format.
            var filters = Utility.CreateFileDialogFilters(new[] { "jpg", "xyz" });
            Assert.Equal(new[] { "All formats", "JPEG images", "XYZ" }, filters.Select(f => f.Name));
            Assert.Equal(new[] { "jpg", "jpeg", "xyz" }, filters[0].Extensions);
            Assert.Single(Utility.CreateFileDialogFilters(new[] { "png" }));
            Assert.Equal("JPEG Images", Utility.ExtensionDescription("jpeg"));
            Assert.Null(Utility.ExtensionDescription("xyz"));
        }

        [Fact]
        public void CloneObjectCopiesNestedProperties()
        {
            var shader = new FilterShader { Texture = new Texture { FilePath = "wood.png", UScale = 2 } };
            var clone = (FilterShader)shader.CloneObject();
            // The nested Texture is a separate object with the same values, and a null nested
            // property stays null.
            Assert.NotSame(shader.Texture, clone.Texture);
            Assert.Equal("wood.png", clone.Texture.FilePath);
            Assert.Equal(2, clone.Texture.UScale);
            Assert.Null(((FilterShader)new FilterShader().CloneObject()).Texture);
        }

        [Fact]
        public void GlobalNamesIconsAndResetsTheToolbarOnANewVersion()
        {
            Assert.Equal("Ocean.Resources.Icons.emission", Global.GetIconName("emitter"));
            Assert.Equal("Ocean.Resources.Icons.mesh", Global.GetIconName("mesh"));
            Assert.DoesNotContain("/", Global.WorkDirectory);

            var settings = new Dictionary<string, string>();
            // The getter takes a fallback and the setter stores a value. With nothing stored,
            // ReloadRUI records the running assembly's version.
            Global.ReloadRUI((key, fallback) => settings.TryGetValue(key, out var value) ? value : fallback, (key, value) => settings[key] = value);
            var version = typeof(Global).Assembly.GetName().Version.ToString();
            Assert.Equal(version, settings["version"]);
            settings.Clear();
            // When the stored version already equals the assembly's, nothing is written.
            Global.ReloadRUI((key, fallback) => version, (key, value) => settings[key] = value);
            Assert.Empty(settings);
        }
    }
}
