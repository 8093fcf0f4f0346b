/*
 * Creates nodes from schemas and reads their attributes and children back. It uses the shipped
 * best schema from SchemaManager and a small inline schema parsed by Schema.Load. Input is given
 * either as class, type and name, or as a NodeCreationInfo tree. SchemaManager state is static, so
 * an extra loaded schema is removed again.
 */
using System.Linq;
using System.Xml;
using Ocean;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ocean.Tests
{
    public class SchemaTests
    {
        /// <summary>
        /// Covers each rule once: list choices with their own nested parameters, a table parameter,
        /// fixed children including a void one, list children limited to class part, a default
        /// type, and a type lacking prettyname.
        /// </summary>
        const string TestSchema = @"<oceanroot version='9.1.0.0'>
  <class name='shape' defaulttype='box'>
    <type name='box' prettyname='Box'>
      <parameter name='mode' type='list' default='solid'>
        <choice name='solid'><parameter name='fill' default='1'/></choice>
        <choice name='wire'><parameter name='thickness' default='2'/></choice>
      </parameter>
      <parameter name='size' default='1'/>
      <parameter name='profile' type='table'/>
      <fixedchildren>
        <part name='lid' type='void'/>
        <part name='base' type='plain'/>
      </fixedchildren>
      <listchildren class='part'/>
    </type>
    <type name='ball'>
      <parameter name='size' default='1'/>
    </type>
  </class>
  <class name='part'><type name='plain'/></class>
</oceanroot>";

        [Fact]
        public void ShippedSchemaCreatesNodesWithTheGivenParametersAndChildren()
        {
            var schema = SchemaManager.BestSchema;
            Assert.True(schema.Version.Major >= 10);
            var document = new XmlDocument();
            var spectrum = schema.CreateNode(document, "spectrum", "rgb", "base");
            // Fixed children take either a built element or, as on the next line, a nested
            // NodeCreationInfo that CreateNode builds itself.
            var info = new NodeCreationInfo { Class = "emitter", Type = "softcone", Name = "e", Parameters = { { "value", "7" } }, FixedChildren = { { "base", spectrum } } };
            info.FixedChildren.Add("tanfull", new NodeCreationInfo { Class = "scalarshader", Type = "uniform", Name = "tanfull", Parameters = { { "value", "0.5" } } });
            var emitter = schema.CreateNode(document, info);

            Assert.Equal("7", emitter.GetAttribute("value"));
            // metric is never set here, so its value comes from the shipped schema's default for
            // softcone.
            Assert.Equal("basespectrum", emitter.GetAttribute("metric"));
            Assert.Equal(new[] { "base", "tanfull" }, emitter.ChildNodes.Cast<XmlElement>().Select(e => e.GetAttribute("name")));
            Assert.Equal("0.5", ((XmlElement)emitter.SelectSingleNode("scalarshader")).GetAttribute("value"));
            // Each shipped class must be creatable from class and name alone, through its default
            // type.
            Assert.All(schema.Document.SelectNodes("oceanroot/class").Cast<XmlElement>(), c => Assert.NotNull(schema.CreateNode(document, c.GetAttribute("name"), "n")));
            Assert.Contains("jpeg", schema.SupportedImageExtensions);
            Assert.Contains("tif", schema.SupportedImageExtensions);
            // Minus one in the lower version fields must match the best schema, while an explicit
            // minor with no such schema gives null.
            Assert.Same(schema, SchemaManager.FindSchema(new Core.Version { Major = schema.Version.Major, Minor = -1, Patch = -1, Bugfix = -1 }));
            Assert.Null(SchemaManager.FindSchema(new Core.Version { Major = schema.Version.Major, Minor = 99 }));

            var loaded = SchemaManager.Schemas.Count;
            // New schemas are appended, so this one sits at the old count. Removing it keeps later
            // lookups on the shipped schemas only.
            SchemaManager.ReadXMLStream(typeof(SchemaTests).Assembly, "utf8-schema.xml");
            var utf8 = SchemaManager.Schemas[loaded];
            SchemaManager.Schemas.Remove(utf8);
            Assert.Equal("Bo\u00eete", utf8.PrettyName("shape", "box"));
        }

        [Fact]
        public void ListChoicesFixedAndListChildrenFollowTheSchema()
        {
            var schema = Schema.Load(TestSchema);
            var document = new XmlDocument();
            // Picking wire adds only that choice's nested thickness default of 2, and fill, which
            // belongs to solid, stays absent.
            var info = new NodeCreationInfo { Class = "shape", Type = "box", Name = "b", Parameters = { { "mode", "wire" } } };
            info.ListChildren.Add(new NodeCreationInfo { Class = "part", Type = "plain", Name = "p1" });
            info.ListChildren.Add(new NodeCreationInfo { Class = "shape", Type = "ball", Name = "dropped" });
            var node = schema.CreateNode(document, info);

            // Nested parameters follow the chosen value.
            Assert.Equal("wire", node.GetAttribute("mode"));
            Assert.Equal("2", node.GetAttribute("thickness"));
            Assert.False(node.HasAttribute("fill"));
            Assert.Equal("list", ((XmlElement)node.SelectSingleNode("param[@name='profile']")).GetAttribute("type"));
            // lid, of type void, yields no element. The ball is dropped because list children
            // accept class part only.
            Assert.Equal(new[] { "base", "p1" }, node.SelectNodes("part").Cast<XmlElement>().Select(e => e.GetAttribute("name")));

            Assert.Null(schema.CreateNode(document, "shape", "cone", "c"));
            // Without a type, defaulttype box is used, whereas the unknown type cone above gives
            // null.
            Assert.Equal("box", schema.CreateNode(document, "shape", "s").GetAttribute("type"));
        }

        [Fact]
        public void ChangeNodeTypeKeepsSharedParametersAndTypesAreListed()
        {
            var schema = Schema.Load(TestSchema);
            var box = schema.CreateNode(new XmlDocument(), new NodeCreationInfo { Class = "shape", Type = "box", Name = "b", Parameters = { { "size", "5" } } });
            // ChangeNodeType keeps the name and shared parameters such as size 5, and drops
            // box-only ones such as mode.
            var ball = schema.ChangeNodeType(box, "ball");

            Assert.Equal("ball", ball.GetAttribute("type"));
            Assert.Equal("b", ball.GetAttribute("name"));
            Assert.Equal("5", ball.GetAttribute("size"));
            Assert.False(ball.HasAttribute("mode"));

            var types = schema.ListAvailableTypes("shape");
            Assert.Equal(new[] { "box", "ball" }, types.Types);
            // A missing prettyname lists as an empty string, yet PrettyName falls back to the type
            // name.
            Assert.Equal(new[] { "Box", "" }, types.PrettyTypes);
            Assert.Equal("Box", schema.PrettyName("shape", "box"));
            Assert.Equal("ball", schema.PrettyName("shape", "ball"));
            Assert.Null(schema.ListAvailableTypes("none"));
            Assert.Empty(schema.SupportedImageExtensions);
        }
    }
}
