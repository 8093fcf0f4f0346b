/*
 * Exercises the static Storage API, which works on Storage.CurrentStorage. Items are added from
 * XML text or elements under a Guid, found by root element name and rehashed when edited, while
 * irradiance group names are kept as a set.
 */
using System;
using System.Linq;
using Xunit;

namespace Ocean.Tests
{
    public class StorageTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts on an empty Storage.
        /// </summary>
        public StorageTests()
        {
            Storage.CurrentStorage = new Storage();
        }

        [Fact]
        public void ItemsAreStoredByGuidAndFoundByType()
        {
            var view = Storage.Add("<instrument name='v' type='view'/>");
            Storage.Add("<instrument name='cam' type='pinhole'/>");
            // A declaration and a comment before the root are accepted, and the item is still
            // found by its root name.
            Storage.Add("<?xml version='1.0'?><!--stored--><environment name='sky'/>");
            Storage.Add();

            Assert.True(Storage.Contains(view));
            Assert.Equal("v", Storage.Get(view).Document.DocumentElement.GetAttribute("name"));
            Assert.Equal(2, Storage.FindAll("instrument").Count());
            Assert.Equal(new[] { view }, Storage.FindAll("instrument", e => e.GetAttribute("type") == "view"));
            Assert.Equal("sky", Storage.FindAllElements("environment").Single().GetAttribute("name"));
            Storage.Remove(view);
            Assert.False(Storage.Contains(view));
        }

        [Fact]
        public void HashFollowsTheDocument()
        {
            var id = Storage.Add("<material name='a'/>");
            var item = Storage.Get(id);
            var before = item.Hash;
            int raised = 0;
            // Editing the document must change Hash and raise HashChanged at least once.
            item.HashChanged += (s, e) => raised++;

            item.Document.DocumentElement.SetAttribute("name", "b");
            Assert.NotEqual(before, item.Hash);
            Assert.True(raised > 0);

            var document = new System.Xml.XmlDocument();
            document.LoadXml("<material name='a'/>");
            // Adding an element under an existing id updates that same item in place, so identical
            // content brings the original hash back.
            Storage.Add(id, document.DocumentElement);
            Assert.Same(item, Storage.Get(id));
            Assert.Equal(before, item.Hash);
            var declared = Storage.Add("<?xml version='1.0'?><material name='d'/>");
            Storage.Add(declared, document.DocumentElement);
            Assert.Equal("a", Storage.Get(declared).Document.DocumentElement.GetAttribute("name"));
            // Adding text under an existing id replaces the item with a new object instead.
            Storage.Add(id, "<material name='c'/>");
            Assert.NotSame(item, Storage.Get(id));
        }

        [Fact]
        public void IrradianceGroupsAreASet()
        {
            Storage.RegisterMaterialIrradianceGroup("g");
            // Registering a name twice keeps a single entry.
            Storage.RegisterMaterialIrradianceGroup("g");
            Storage.RegisterMaterialIrradianceGroup("h");
            Storage.RemoveMaterialIrradianceGroup("h");
            Assert.Equal(new[] { "g" }, Storage.GetMaterialIrradianceGroups());
        }
    }
}
