/*
 * Builds and edits node XML from schema documents embedded in the assembly. A Schema wraps one
 * document rooted at oceanroot, whose class elements hold type elements with parameter,
 * fixedchildren and listchildren definitions. CreateNode walks a type definition together with a
 * NodeCreationInfo to emit a new element, taking attributes from AssignParam and importing or
 * recursively building its children. ChangeNodeType rebuilds a node under another type and carries
 * matching values over with CopyParams. SchemaManager loads every embedded schema on first use and
 * picks either the highest version or the best match for a version with wildcard parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Ocean
{
    public class ParameterCreationInfo
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Either Xml is set, and that element is imported as it stands, or Class, Type and Name
    /// describe a node to build. In the second case, Parameters overrides schema defaults by name,
    /// FixedChildren is keyed by child name and ListChildren is appended in order. The implicit
    /// conversion lets an XmlElement go straight into those collections.
    /// </summary>
    public class NodeCreationInfo
    {
        public Dictionary<string, string> Parameters { get; private set; } = new Dictionary<string, string>();
        public Dictionary<string, NodeCreationInfo> FixedChildren { get; private set; } = new Dictionary<string, NodeCreationInfo>();
        public List<NodeCreationInfo> ListChildren { get; private set; } = new List<NodeCreationInfo>();
        public XmlElement Xml { get; set; }
        public string Class { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public static implicit operator NodeCreationInfo(XmlElement xml) => new NodeCreationInfo { Xml = xml };
    }

    public class NodeTypeEnumeration
    {
        /// <summary>
        /// Parallel arrays: PrettyTypes[i] belongs to Types[i].
        /// </summary>
        public string[] Types { get; set; }
        public string[] PrettyTypes { get; set; }
    }

    public class Schema
    {
        public XmlDocument Document { get; private set; }
        public Core.Version Version { get; private set; }

        public Schema(XmlDocument doc)
        {
            var rootNode = doc.SelectSingleNode("oceanroot") as XmlElement;
            // A document whose root is not oceanroot still yields a Schema, with Document, Version
            // and SupportedImageExtensions left null.
            if (rootNode != null)
            {
                Document = doc;
                Version = Core.Version.FromString(rootNode.GetAttribute("version"));
                LoadSupportedImageExtensions();
            }
        }
        public static Schema Load(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return new Schema(doc);
        }
        public XmlElement FindClass(string name)
        {
            // Linear scan over the top-level class elements. With duplicate names the first wins,
            // and an unknown name gives null.
            foreach (XmlElement node in Document.SelectNodes("oceanroot/class"))
            {
                if (node.GetAttribute("name") == name)
                {
                    return node;
                }
            }
            return null;
        }
        public XmlElement FindType(string className, string typeName)
        {
            var class_node = FindClass(className);
            if (class_node == null)
            {
                return null;
            }
            foreach (XmlElement type_node in class_node.SelectNodes("type"))
            {
                if (type_node.GetAttribute("name") == typeName)
                {
                    return type_node;
                }
            }
            return null;
        }
        public string PrettyName(string className, string typeName)
        {
            var type_node = FindType(className, typeName);
            if (type_node == null)
            {
                return null;
            }
            else
            {
                // An absent prettyname falls back to the type name, unlike ListAvailableTypes,
                // which returns an empty string for it. A prettyname that is present but empty is
                // returned as empty.
                if (!type_node.HasAttribute("prettyname"))
                {
                    return typeName;
                }
                else
                {
                    return type_node.GetAttribute("prettyname");
                }
            }
        }
        public bool IsValid(NodeCreationInfo info)
        {
            if (FindType(info.Class, info.Type) == null)
            {
                return false;
            }
            return true;
        }
        public NodeTypeEnumeration ListAvailableTypes(string className)
        {
            var types = new List<string>();
            var prettyTypes = new List<string>();
            var class_node = FindClass(className);
            if (class_node == null)
            {
                return null;
            }
            foreach (XmlElement type_node in class_node.SelectNodes("type"))
            {
                types.Add(type_node.GetAttribute("name"));
                prettyTypes.Add(type_node.GetAttribute("prettyname"));
            }
            return new NodeTypeEnumeration()
            {
                Types = types.ToArray(),
                PrettyTypes = prettyTypes.ToArray()
            };
        }
        public XmlElement CreateNode(XmlDocument document, string classname, string name)
        {
            var class_node = FindClass(classname);
            // classname must exist in this schema. If the class has no defaulttype, Type is the
            // empty string, and a node is built only if a type with that name exists.
            var type = class_node.GetAttribute("defaulttype");
            return CreateNode(document, new NodeCreationInfo { Class = classname, Type = type, Name = name });
        }
        public XmlElement CreateNode(XmlDocument document, string classname, string type, string name)
        {
            return CreateNode(document, new NodeCreationInfo { Class = classname, Type = type, Name = name });
        }

        public XmlElement CreateNode(XmlDocument document, NodeCreationInfo info)
        {
            // An unknown class or type gives null rather than an element; the recursive calls
            // below rely on this to skip invalid children.
            if (!IsValid(info))
                return null;
            var type_node = FindType(info.Class, info.Type);
            var newNode = document.CreateElement(info.Class);
            newNode.SetAttribute("name", info.Name);
            newNode.SetAttribute("type", info.Type);

            // Attributes and any table parameter elements come first, then fixed children in
            // schema order, then list children.
            foreach (XmlElement param in type_node.SelectNodes("parameter"))
                AssignParam(newNode, param, info);

            var fixedchildren = type_node.SelectSingleNode("fixedchildren");
            if (fixedchildren != null)
            {
                foreach (XmlElement child in fixedchildren.ChildNodes)
                {
                    XmlElement newChild = null;
                    var childname = child.GetAttribute("name");
                    // A supplied fixed child replaces the schema template of the same name.
                    // Without one, the template is copied as it is, unless its type attribute is
                    // "void", in which case the child is left out. A supplied child whose build
                    // fails is left out too.
                    if (info.FixedChildren.ContainsKey(childname))
                    {
                        if (info.FixedChildren[childname].Xml != null)
                        {
                            newChild = document.ImportNode(info.FixedChildren[childname].Xml, true)
                                as XmlElement;
                        }
                        else
                        {
                            newChild = CreateNode(document, info.FixedChildren[childname]);
                        }
                    }
                    else if (!child.HasAttribute("type") || child.GetAttribute("type") != "void")
                    {
                        newChild = document.ImportNode(child, true) as XmlElement;
                    }
                    if (newChild != null)
                        newNode.AppendChild(newChild);
                }
            }
            var listchildren = type_node.SelectSingleNode("listchildren") as XmlElement;
            // List children are added only when the type declares a listchildren class. Each
            // supplied child must match that class, by element name when Xml is set and by Class
            // otherwise, and any that do not match are dropped without notice.
            if (listchildren != null && info.ListChildren.Count > 0)
            {
                var childclass = listchildren.GetAttribute("class");
                foreach (var child in info.ListChildren)
                {
                    if (child.Xml != null && child.Xml.Name == childclass)
                    {
                        newNode.AppendChild(document.ImportNode(child.Xml, true));
                    }
                    else if (child.Class == childclass)
                    {
                        var newChild = CreateNode(document, child);
                        if (newChild != null)
                        {
                            newNode.AppendChild(newChild);
                        }
                    }
                }
            }
            return newNode;
        }
        /// <summary>
        /// Only attributes already present on the target are overwritten, and name and type are
        /// never copied. So parameters the new type lacks are dropped, and its extra ones keep
        /// their defaults. Child elements are paired by element name plus name attribute, first
        /// match wins, and are copied recursively; unmatched children are ignored.
        /// </summary>
        public void CopyParams(XmlElement from, XmlElement to)
        {
            foreach (XmlAttribute attr in from.Attributes)
            {
                if (attr.Name == "name" || attr.Name == "type")
                    continue;
                if (to.HasAttribute(attr.Name))
                    to.SetAttribute(attr.Name, attr.Value);
            }
            foreach (var child in from.ChildNodes)
            {
                var child_element = child as XmlElement;
                if (child_element != null)
                {
                    XmlElement correspond = null;
                    var child_name = child_element.GetAttribute("name");
                    foreach (var candidate in to.ChildNodes)
                    {
                        var candidate_element = candidate as XmlElement;
                        if (candidate_element != null && candidate_element.Name == child_element.Name
                            && candidate_element.HasAttribute("name") && candidate_element.GetAttribute("name") == child_name)
                        {
                            correspond = candidate_element;
                            break;
                        }
                    }
                    if (correspond != null)
                        CopyParams(child_element, correspond);
                }
            }
        }
        public XmlElement ChangeNodeType(XmlElement node, string type)
        {
            // The type must exist in this schema. The new node is created in the same document but
            // not inserted; the caller must swap it in for the old one.
            var newNode = CreateNode(node.OwnerDocument, node.Name, type, node.GetAttribute("name"));
            CopyParams(node, newNode);
            return newNode;
        }

        public void AssignParam(XmlElement element, XmlElement paramdef, NodeCreationInfo info)
        {
            var type = paramdef.GetAttribute("type");
            var name = paramdef.GetAttribute("name");
            // A table parameter becomes an empty param child element of type list, with no rows,
            // instead of an attribute.
            if (type == "table")
            {
                var newParam = element.OwnerDocument.CreateElement("param");
                newParam.SetAttribute("name", name);
                newParam.SetAttribute("type", "list");
                element.AppendChild(newParam);
                return;
            }
            var default_value = paramdef.GetAttribute("default");
            // A parameter with neither a default attribute nor an override is written as an empty
            // string.
            if (info != null && info.Parameters.ContainsKey(name))
                element.SetAttribute(name, info.Parameters[name]);
            else
                element.SetAttribute(name, default_value);
            // Parameters nested under a list choice are added for the chosen value: the one info
            // gives, else the schema's default.
            if (type == "list")
            {
                foreach (XmlElement choice in paramdef.SelectNodes("choice"))
                {
                    // Example: take a list parameter mode with default a and choices a (with
                    // parameter x) and b (with parameter y). If info gives no mode, this writes
                    // mode="a" plus x; if info gives b, it writes mode="b" plus y. Chosen
                    // parameters go onto the same element, so nesting in the schema ends up flat
                    // in the node.
                    if (choice.GetAttribute("name") == element.GetAttribute(name))
                    {
                        foreach (XmlElement choicedparam in choice.SelectNodes("parameter"))
                        {
                            AssignParam(element, choicedparam, info);
                        }
                    }
                }
            }
        }
        
        public void LoadSupportedImageExtensions()
        {
            // Any missing step in this chain leaves null here. Otherwise the extensions are split
            // on spaces and lower-cased.
            this.SupportedImageExtensions = this.Document?
                .SelectSingleNode("oceanroot")?
                .SelectSingleNode("class[@name='image']")?
                .SelectSingleNode("type[@name='file']")?
                .SelectSingleNode("parameter[@name='path']")?
                .Attributes?
                .GetNamedItem("extensions")?
                .Value?
                .Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries)?
                .Select(item => item.ToLower())
                .ToArray();

            // The HashSet drops duplicates and adds an alternate spelling for two formats: "JPG
            // png TIFF" yields jpg, jpeg, png, tiff and tif, in no set order. Only jpg adds jpeg,
            // not the reverse. After this method the property is never null, only possibly empty.
            var imageFormats = new HashSet<string>();
            var extensions = this.SupportedImageExtensions ?? Array.Empty<string>();
            foreach (var item in extensions)
            {
                imageFormats.Add(item);
                switch (item)
                {
                    case "jpg":
                        imageFormats.Add("jpeg");
                        break;
                    case "tiff":
                        imageFormats.Add("tif");
                        break;
                    default:
                        break;
                }
            }
            this.SupportedImageExtensions = imageFormats.ToArray();
        }
        
        public string[] SupportedImageExtensions { get; private set; } = null;
    }

    public class SchemaManager
    {
        static List<Schema> _schemas;
        public static List<Schema> Schemas
        {
            get
            {
                // The list is assigned before LoadSchemas runs because ReadXMLStream adds to
                // _schemas directly. If a resource fails to load, the partly filled list stays and
                // is not loaded again.
                if (_schemas == null)
                {
                    _schemas = new List<Schema>();
                    LoadSchemas();
                }
                return _schemas;
            }
        }

        /// <summary>
        /// Reads synchronously, so every schema is in the list once LoadSchemas returns, and a
        /// malformed resource throws to the caller.
        /// </summary>
        public static void ReadXMLStream(System.Reflection.Assembly assembly, string path)
        {
            var stream = assembly.GetManifestResourceStream(path);
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            stream.Close();
            // Decoded as UTF-8, without the byte-order mark that LoadXml would refuse.
            var schema = Schema.Load(System.Text.Encoding.UTF8.GetString(buffer).TrimStart('\uFEFF'));
            if (schema != null)
            {
                _schemas.Add(schema);
            }
        }

        public static void LoadSchemas()
        {
            var assembly = System.Reflection.Assembly.GetAssembly(typeof(Schema));
            var folder = "Ocean.Resources.NodeSchemes";
            // Every resource whose name starts with the folder prefix is read, in the order
            // GetManifestResourceNames returns them.
            var files = assembly.GetManifestResourceNames().Where(r => r.StartsWith(folder)).ToArray();
            foreach (var file in files)
            {
                ReadXMLStream(assembly, file);
            }
        }

        public static Schema BestSchema
        {
            get
            {
                // Scanned again on every access. A schema is chosen only if its version is greater
                // than new Core.Version(). Equal versions keep the earlier one, and with no
                // qualifying schema the result is null.
                Schema bestSchema = null;
                var bestVersion = new Core.Version();
                foreach (var schema in Schemas)
                {
                    if (schema.Version > bestVersion)
                    {
                        bestVersion = schema.Version;
                        bestSchema = schema;
                    }
                }
                return bestSchema;
            }
        }
        public static Schema FindSchema(Core.Version version)
        {
            return Schemas
                .Where(s => s.Version.Major == version.Major)
                .Where (s => version.Minor == -1 || s.Version.Minor == version.Minor)
                .Where(s => version.Patch == -1 || s.Version.Patch == version.Patch)
                .Where(s => version.Bugfix == -1 || s.Version.Bugfix == version.Bugfix)
                .OrderBy(s => s.Version)
                .LastOrDefault();
        }
    }
}
