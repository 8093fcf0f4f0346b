/*
 * Keeps XML documents in a process-wide store keyed by Guid, each wrapped in an Item that
 * recomputes a content hash and raises HashChanged after every node change, insertion or removal.
 * Every static method of Storage acts on the replaceable CurrentStorage instance: Add creates or
 * overwrites entries, FindAll and FindAllElements filter by root element name, and a separate set
 * tracks material irradiance group names. Xml builds and splits slash-separated node paths, with
 * '@' marking attributes. Utility gathers independent helpers for numeric and vector parsing,
 * magnitude and time formatting, XML pretty-printing and child insertion, file-path comparison,
 * spectrum-to-RGB estimation, XPath searching and file-dialog filters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using Ocean.Core;
using Path = System.IO.Path;

namespace Ocean
{
    /// <summary>
    /// An Item owns one XmlDocument and keeps Hash in step with its content; outside code reads
    /// Hash but only ComputeHash sets it.
    /// </summary>
    public class Item
    {
        #region RestorationClasses
        public XmlDocument Document { get; private set; }
        #endregion
        /// <summary>
        /// Folded from the 20 SHA-1 bytes shifted by 0 to 19 bits, so only bits 0 to 26 can be set
        /// and the value is never negative.
        /// </summary>
        private int hash;

        #region Event
        public event EventHandler<EventArgs> HashChanged;
        /// <summary>
        /// Raised after every recomputation with null event args, even when the new hash equals the
        /// old one.
        /// </summary>
        protected void OnHashChanged()
        {
            HashChanged?.Invoke(this, null);
        }
        #endregion

        // constructor and init

        private void Init()
        {
            // Each insertion, removal or value change rehashes the whole serialised document, so
            // bulk edits cost one full hash per event.
            this.Document.NodeChanged += ComputeHash;
            this.Document.NodeInserted += ComputeHash;
            this.Document.NodeRemoved += ComputeHash;
            // The first call gives the new document its hash. No handler can be attached yet, so
            // this HashChanged reaches nobody.
            ComputeHash(this, null);
        }

        public Item()
        {
            this.Document = new XmlDocument();
            Init();
        }

        public Item(string xml)
        {
            this.Document = new XmlDocument();
            // Init runs after LoadXml, so the first hash already covers the loaded content.
            // Malformed xml throws XmlException here and no Item is produced.
            this.Document.LoadXml(xml);
            Init();
        }

        // property

        public int Hash { get { return hash; } }

        // privates

        void ComputeHash(object o, XmlNodeChangedEventArgs e)
        {
            // convert to binary data
            byte[] bytes = Encoding.UTF8.GetBytes(Document.InnerXml);

            // sha1
            byte[] hashbytes;
            // The hash covers the InnerXml text, so any textual change, including comments or
            // attribute order, changes it.
            using (System.Security.Cryptography.SHA1Managed sh = new System.Security.Cryptography.SHA1Managed())
                hashbytes = sh.ComputeHash(bytes);

            const int wordsize = 32; // get hash by int xor
            hash = 0; int cnt = 0;
            foreach (int num in hashbytes)
            {
                // With a byte value and cnt under 20, the right shift always gives 0. At cnt 0 the
                // shift count 32 is masked to 0, so num is ORed with itself. Each step is
                // therefore hash ^= num << cnt: leading bytes 0x03 and 0x05 give 0x03 ^ 0x0A =
                // 0x09.
                hash ^= ((num << cnt) | (num >> (wordsize - cnt)));
                cnt = (cnt + 1) % wordsize;
            }

            OnHashChanged();
        }
    }

    /// <summary>
    /// Instances hold the data, but the static members always go through CurrentStorage, so
    /// assigning a new CurrentStorage swaps both the items and the irradiance groups that they see.
    /// </summary>
    public class Storage
    {
        #region Properties
        public HashSet<string> MaterialIrradianceGroups { get; private set; } = new HashSet<string>();
        #endregion


        #region Fields
        public Dictionary<Guid, Item> Data { get; private set; } = new Dictionary<Guid, Item>();
        #endregion

        #region Static
        public static Storage CurrentStorage { get; set; } = new Storage();
        #endregion

        #region Static_MatIrradGroup
        /// <summary>
        /// Registering a group that is already present, or removing one that is absent, does
        /// nothing. Matching is case-sensitive under the set's default comparer.
        /// </summary>
        public static void RegisterMaterialIrradianceGroup(string group)
        {
            if (!CurrentStorage.MaterialIrradianceGroups.Contains(group))
            {
                CurrentStorage.MaterialIrradianceGroups.Add(group);
            }
        }

        public static void RemoveMaterialIrradianceGroup(string group)
        {
            if (CurrentStorage.MaterialIrradianceGroups.Contains(group))
            {
                CurrentStorage.MaterialIrradianceGroups.Remove(group);
            }
        }

        /// <summary>
        /// Yields lazily from the live set, so registering or removing a group while a caller is
        /// still enumerating throws InvalidOperationException.
        /// </summary>
        public static IEnumerable<string> GetMaterialIrradianceGroups()
        {
            foreach (var key in CurrentStorage.MaterialIrradianceGroups)
            {
                yield return key;
            }
        }
        #endregion

        #region Static_Interface
        public static bool Contains(Guid id) { return CurrentStorage.Data.ContainsKey(id); }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown id; check Contains first when the id may be
        /// absent.
        /// </summary>
        public static Item Get(Guid id) { return CurrentStorage.Data[id]; }

        /// <summary>
        /// Empties only Data; MaterialIrradianceGroups keeps its entries.
        /// </summary>
        public static void Clear() { CurrentStorage.Data.Clear(); }

        /// <summary>
        /// An existing id gets a brand-new Item, so HashChanged handlers on the previous Item stay
        /// with the discarded object. The XmlElement overload instead edits the existing document
        /// in place and keeps its handlers.
        /// </summary>
        public static void Add(Guid id, string xml)
        {
            if (CurrentStorage.Data.ContainsKey(id))
                CurrentStorage.Data[id] = new Item(xml);
            else CurrentStorage.Data.Add(id, new Item(xml));
        }

        public static void Add(Guid id, XmlElement xml)
        {
            if (CurrentStorage.Data.ContainsKey(id))
            {
                // ImportNode with deep set to true copies xml and its subtree into this document;
                // the caller's element stays in its own document.
                var imported_node = CurrentStorage.Data[id].Document.ImportNode(xml, true) as XmlElement;
                // The root element is replaced; a declaration or comment before it stays.
                if (CurrentStorage.Data[id].Document.DocumentElement != null) CurrentStorage.Data[id].Document.ReplaceChild(imported_node, CurrentStorage.Data[id].Document.DocumentElement);
                else CurrentStorage.Data[id].Document.AppendChild(imported_node);
            }
            else
            {
                // The empty Item is stored first, so the hash events fired while the root is
                // appended update that stored Item.
                CurrentStorage.Data.Add(id, new Item());
                var imported_node = CurrentStorage.Data[id].Document.ImportNode(xml, true) as XmlElement;
                CurrentStorage.Data[id].Document.AppendChild(imported_node);
            }
        }

        /// <summary>
        /// The new Item has no root element, so FindAll skips it until a root is added.
        /// </summary>
        public static Guid Add() { Guid guid = Guid.NewGuid(); CurrentStorage.Data.Add(guid, new Item()); return guid; }

        public static Guid Add(string xml) { Guid guid = Guid.NewGuid(); Add(guid, xml); return guid; }

        public static Guid Add(XmlElement xml) { Guid guid = Guid.NewGuid(); Add(guid, xml); return guid; }

        /// <summary>
        /// Removing an unknown id does nothing.
        /// </summary>
        public static void Remove(Guid id) { CurrentStorage.Data.Remove(id); }


        /// <summary>
        /// Matches items whose root element is named type, optionally filtered further by
        /// condition; lazily enumerates the live dictionary, so Add or Remove during iteration
        /// throws.
        /// </summary>
        public static IEnumerable<Guid> FindAll(string type, Func<XmlElement, bool> condition = null)
        {
            foreach (KeyValuePair<Guid, Item> pair in CurrentStorage.Data)
            {
                var element = pair.Value.Document.DocumentElement;
                if (element != null && element.Name == type && (condition == null || condition(element))) yield return pair.Key;
            }
        }

        /// <summary>
        /// Each id from FindAll is looked up again in the same dictionary, so changing Data while
        /// this sequence is being consumed throws as well.
        /// </summary>
        public static IEnumerable<XmlElement> FindAllElements(string type, Func<XmlElement, bool> condition = null)
        {
            foreach (var id in FindAll(type, condition))
            {
                yield return CurrentStorage.Data[id].Document.DocumentElement;
            }
        }
        #endregion

    }

    public static class Xml
    {
        public static string GetPath(XmlNode node)
        {
            if (node == null) return null;
            string attr = node is XmlAttribute ? "@" : "";
            return ((node.ParentNode == node.OwnerDocument || node.ParentNode == null) ?
                "" : GetPath(node.ParentNode) + @"/") + attr + node.Name;
        }

        public static string RelativePath(string path, XmlNode node)
        {
            if (GetPath(node) == null) return path;
            var parentNodes = GetPath(node).Split(new char[] { '/' });
            var mypath = path.Split(new char[] { '/' });

            int sameCount = 0;

            for (int i = 0; i < mypath.Length && i < parentNodes.Length; i++)
            {
                if (parentNodes[i] != mypath[i]) break;
                sameCount++;
            }

            var pathRequest = new string[mypath.Length - sameCount];
            Array.Copy(mypath, sameCount, pathRequest, 0, pathRequest.Length);

            // A path that node's path fully covers gives an empty string.
            return string.Join("/", pathRequest);
        }

        public static bool IsAttribute(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string lastPath = path.Split('/').LastOrDefault();

            if (!string.IsNullOrEmpty(lastPath)) return lastPath.Contains('@');
            else return path.Contains('@');
        }

        public static string NodeName(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            int i = path.LastIndexOf('/');
            if (i < 0 || i >= path.Length - 1) return null;
            return IsAttribute(path) ? path.Substring(i + 2) : path.Substring(i + 1);
        }

        public static string Parent(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            int i = path.LastIndexOf('/');
            return i < 0 ? null : path.Substring(0, i);
        }
    }

    public static class Utility
    {
        #region Statics
        /// <summary>
        /// Matches baseName anywhere in each string, not only as a prefix, and returns the last
        /// match in container's order, or null. "Mat" over {"Mat", "Mat(1)", "OtherMat"} returns
        /// "OtherMat".
        /// </summary>
        public static string FindLastSuffixedName(string baseName, IEnumerable<string> container)
        {
            return container.Where(str => str.Contains(baseName)).LastOrDefault();
        }

        /// <summary>
        /// Increments a trailing numeric "(n)" or appends "(1)": "Mat(3)" gives "Mat(4)", "Mat"
        /// gives "Mat(1)", "Mat(x)" gives "Mat(x)(1)", and "Mat(3) copy" gives "Mat(3) copy(1)"
        /// because the ')' must be the last character.
        /// </summary>
        public static string GenerateNextName(string name)
        {
            int openIndex = name.LastIndexOf('(');

            // openIndex > 0 rather than >= 0, so a name that starts with "(" such as "(2)" is
            // treated as having no counter and becomes "(2)(1)".
            if (openIndex > 0)
            {
                var closeIndex = name.IndexOf(')', openIndex);

                if (closeIndex == name.Length - 1)
                {
                    int num = 0;
                    if (int.TryParse(name.Substring(openIndex + 1, closeIndex - (openIndex + 1)), out num))
                        return name.Substring(0, openIndex) + '(' + (num + 1).ToString() + ")";
                }
            }

            return name + @"(1)";
        }

        /* AutoFormat value by 10^(3*N) magnitude */
        public static string autoFormat(double value, out long power)
        {
            const double pluralBase = 1000;

            // The exponent is rounded, not floored, so the mantissa runs from about 0.0316 to
            // 31.6. 12345 has a base-1000 log near 1.36, so power is 1 and the text is "12.3450";
            // 600000 gives power 2 and "0.6000". The value must be positive, because Math.Log
            // returns NaN for negatives and -Infinity for zero.
            power = (long)Math.Round(Math.Log(value, pluralBase));
            return (value / Math.Pow(pluralBase, power)).ToString("n4");
        }

        /* Auto formatting time display */
        public enum TimeUnit
        {
            Days, Hours, Minutes, Seconds, Milliseconds, Microseconds, Nanoseconds
        }

        /// <summary>
        /// Each branch shows the units from its threshold downward: 3725.5 seconds gives "1 hours 2
        /// min 5 sec 500 msec", 1.25 seconds gives "1 sec 250 msec", and 0.042 seconds gives "042
        /// msec".
        /// </summary>
        public static string autoFormatTime(double value, TimeUnit unit = TimeUnit.Seconds)
        {
            TimeSpan ts = default(TimeSpan);

            switch (unit)
            {
                case TimeUnit.Days: ts = TimeSpan.FromDays(value); break;
                case TimeUnit.Hours: ts = TimeSpan.FromHours(value); break;
                case TimeUnit.Minutes: ts = TimeSpan.FromMinutes(value); break;
                case TimeUnit.Seconds: ts = TimeSpan.FromSeconds(value); break;
                case TimeUnit.Milliseconds: ts = TimeSpan.FromMilliseconds(value); break;
                // Smaller units are first scaled to milliseconds, so 2500 microseconds become
                // FromMilliseconds(2.5).
                case TimeUnit.Microseconds: ts = TimeSpan.FromMilliseconds(value / 1000); break;
                case TimeUnit.Nanoseconds: ts = TimeSpan.FromMilliseconds(value / 1000000); break;
                default: ts = TimeSpan.FromSeconds(value); break;
            }

            // Whole hours are counted from TotalHours, so durations of a day or more keep the days.
            if (ts.TotalSeconds >= 3600) return (int)ts.TotalHours + ts.ToString(@"' hours 'm' min 's' sec 'fff' msec'"); // if more than or equals 1 hour
            else if (ts.TotalSeconds >= 60) return ts.ToString(@"m' min 's' sec 'fff' msec'"); // if more than or equals 1 min
            else if (ts.TotalSeconds >= 1) return ts.ToString(@"s' sec 'fff' msec'"); // if more than or equals 1 sec
            else return ts.ToString(@"fff' msec'"); // else
        }

        /* XML prettification */
        public static string Prettify(XmlNode node)
        {
            string prettyxml = "";

            using (StringWriter writer = new StringWriter())
            {
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Indent = true,
                    IndentChars = "\t",
                    Encoding = Encoding.UTF8,
                    OmitXmlDeclaration = true,
                    ConformanceLevel = ConformanceLevel.Document,
                    NewLineHandling = NewLineHandling.Replace
                };
                // ConformanceLevel.Document requires node to form a well-formed document by
                // itself, such as an element or an XmlDocument; a lone text node makes the writer
                // throw.
                using (XmlWriter xmlwriter = XmlWriter.Create(writer, settings))
                {
                    node.WriteTo(xmlwriter);
                }
                // With NewLineHandling.Replace, tabs inside attribute values are written as
                // "&#x9;". The replacement below turns them into spaces, so text read back from
                // the result has spaces where those tabs were.
                prettyxml = writer.ToString();
            }

            // padding process with tab
            prettyxml = prettyxml.Replace(@"&#x9;", " ");

            return prettyxml;
        }

        // also, very cost heavy... do not use in heavy process already optimized.. (i.e. main rendering event loop)
        // (instead, use library like pugixml or rapidxml...)
        public static void InsertAt(this XmlNode self, XmlNode newnode, int index)
        {
            if (newnode == null) return;

            if (index < 0) index = 0;

            var childnodes = self.ChildNodes;
            int size = childnodes.Count;

            // Indexes past the end are dropped silently, while negative ones clamp to the front.
            // With children [a, b, c], index 1 gives [a, x, b, c], index 3 appends, index 5 does
            // nothing and index -2 inserts first.
            if (index > size) return;

            // newnode must belong to self's document. A node already in the tree is moved, not
            // copied.
            if (index == size) self.AppendChild(newnode);
            else
            {
                var target = childnodes[index];
                self.InsertBefore(newnode, target);
            }
        }

        public static void ReplaceAt(this XmlNode self, XmlNode newnode, int index)
        {
            if (newnode == null) return;

            if (index < 0) index = 0;

            var childnodes = self.ChildNodes;
            int size = childnodes.Count;

            // Unlike InsertAt, an index equal to the child count is ignored too, since there is no
            // child there to replace. A negative index replaces the first child, and the removed
            // child is discarded.
            if (index >= size) return;

            var getnode = childnodes[index];
            self.ReplaceChild(newnode, getnode);
        }

        public static void InsertRange(this XmlNode self, IEnumerable<XmlNode> nodes, int baseindex)
        {
            if (baseindex < 0) baseindex = 0;

            var childnodes = self.ChildNodes;
            int size = childnodes.Count;

            if (baseindex > size) return;

            if (baseindex == size)
            {
                // Each node goes after the one inserted before it, so [x, y] added to [a, b] at
                // index 2 gives [a, b, x, y].
                var target = childnodes[baseindex - 1];

                foreach (var n in nodes)
                {
                    target = self.InsertAfter(n, target);
                }
            }
            else
            {
                // Every node goes before the same fixed target, which also keeps their order: [x,
                // y] at index 1 of [a, b] gives [a, x, y, b].
                var target = childnodes[baseindex];

                foreach (var n in nodes)
                {
                    self.InsertBefore(n, target);
                }
            }
        }

        // number value parse for string of vector("1   4 5    6") or decimal("1.0e2")
        #region ParseMethods
        public static bool parseVector(string input, out double x, out double y, out double z)
        {
            x = y = z = 0;

            // Only the first three tokens are read, and extra tokens are ignored. Parsing uses the
            // invariant culture, as ToString of Vec3f writes it.
            var input_strs = input.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

            if (input_strs.Length < 3) return false;
            // All three TryParse calls run even after an earlier one fails, so x, y and z keep
            // whatever parsed when the result is false; a failed component is 0.
            bool flag = true;
            var xp = double.TryParse(input_strs[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x); flag &= xp;
            var yp = double.TryParse(input_strs[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y); flag &= yp;
            var zp = double.TryParse(input_strs[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z); flag &= zp;

            return flag;
        }
        public static Vec3f parseVector(string input)
        {
            double x = 0, y = 0, z = 0;
            Vec3f ret = new Vec3f();

            // Any failure yields a default-constructed Vec3f instead of the partly parsed values.
            if (parseVector(input, out x, out y, out z)) ret = new Vec3f(x, y, z);

            return ret;
        }

        public static T Max<T>(T right, T left)
        {
            // On a tie Max returns its second argument, and Min does the same.
            return Comparer<T>.Default.Compare(right, left) <= 0 ? left : right;
        }
        public static T Min<T>(T right, T left)
        {
            return Comparer<T>.Default.Compare(right, left) >= 0 ? left : right;
        }
        /// <summary>
        /// The lower bound is applied first, so when min exceeds max the result is max: Clamp(5,
        /// 10, 3) takes Max(5, 10) = 10, then Min(10, 3) = 3. A float NaN ends at min, because
        /// Comparer ranks NaN below every number.
        /// </summary>
        public static T Clamp<T>(T value, T min, T max)
        {
            return Min(Max(value, min), max);
        }
        /// <summary>
        /// A zero vector throws DivideByZeroException here. The magnitude comes from a double
        /// square root, so it carries only double precision.
        /// </summary>
        public static void Normalize(ref decimal x, ref decimal y, ref decimal z)
        {
            double mag = Math.Sqrt((double)(x * x + y * y + z * z)); x /= (decimal)mag; y /= (decimal)mag; z /= (decimal)mag;
        }
        public static void Normalize(ref double x, ref double y, ref double z)
        {
            // A zero vector turns all three components into NaN.
            double mag = Math.Sqrt(x * x + y * y + z * z); x /= mag; y /= mag; z /= mag;
        }

        public static decimal parseDecimal(string input)
        {
            if (input == null || input.Length == 0) return decimal.Zero;

            // Parsing uses the current culture, unlike the invariant-culture vector and spectrum
            // parsing, so "1.5" and "1,5" read differently by locale. Unreadable text gives 0, and
            // values past the decimal range clamp: "1e30" gives decimal.MaxValue.
            double view = 0; double.TryParse(input, out view);

            if (view > (double)decimal.MaxValue) return decimal.MaxValue;
            if (view < (double)decimal.MinValue) return decimal.MinValue;

            return (decimal)view;
        }

        /// <summary>
        /// def applies only when the attribute is absent; a present but empty or unreadable
        /// attribute gives 0.
        /// </summary>
        public static decimal parseDecimal(XmlElement input, string name, decimal def)
        {
            return input.HasAttribute(name) ? parseDecimal(input.GetAttribute(name)) : def;
        }

        public static double parseNum(string input)
        {
            if (input == null || input.Length == 0) return 0.0;

            // Uses the current culture as parseDecimal does, with no range clamping.
            double view = 0; double.TryParse(input, out view);

            return view;
        }

        /// <summary>
        /// def is used only for a missing attribute; an empty or unreadable value gives 0.
        /// </summary>
        public static double parseNum(XmlElement input, string name, double def)
        {
            if (!input.HasAttribute(name)) return def;

            double view = 0; double.TryParse(input.GetAttribute(name), out view);

            return view;
        }
        #endregion

        // file utility ( although dumb wrappers of path manipulation, use these instead of directly use System.Path :Pothole: )
        #region FilePathUtility
        public static bool IsParent(string path, string parent)
        {
            // With '\' as separator, C:\a\b\c.txt under C:\a\ splits into [C:, a, b, c.txt] and
            // [C:, a] and gives true. C:\ab is not under C:\a, because whole segments are
            // compared, not prefixes. A path equal to parent also gives true.
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(parent)) return false;

            // Compares full paths segment by segment with a case-sensitive ordinal match, so
            // differing case gives false; a trailing separator on parent is ignored.
            var pathTokens = Path.GetFullPath(path).Split(Path.DirectorySeparatorChar);
            var parentTokens = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);

            if (pathTokens.Length < parentTokens.Length) return false; // if path is shorter than parent...

            for (int i = 0; i < parentTokens.Length; i++)
            {
                if (parentTokens[i] != pathTokens[i])
                {
                    return false;
                }
            }
            return true;
        }

        public static string CommonPath(string left, string right)
        {
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right)) return null;

            var leftTokens = Path.GetFullPath(left).Split(Path.DirectorySeparatorChar);
            var rightTokens = Path.GetFullPath(right).Split(Path.DirectorySeparatorChar);

            List<string> commonPath = new List<string>();

            // Keeps the leading segments that match exactly: C:\a\b\x and C:\a\c give C:\a, and
            // paths on different drives give an empty string.
            for (int i = 0; i < leftTokens.Length && i < rightTokens.Length; i++)
            {
                if (rightTokens[i] != leftTokens[i]) break;
                commonPath.Add(rightTokens[i]);
            }

            return string.Join(Path.DirectorySeparatorChar.ToString(), commonPath);
        }

        public static string RelativePath(string path, string parent)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(parent)) return null;

            string[] relative = null;

            var pathTokens = Path.GetFullPath(path).Split(Path.DirectorySeparatorChar);
            var parentTokens = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);

            // A path equal to parent gives an empty string.
            if (IsParent(path, parent))
            {
                relative = new string[pathTokens.Length - parentTokens.Length];
                for (int i = 0; i < relative.Length; i++)
                {
                    relative[i] = pathTokens[parentTokens.Length + i];
                }
            }
            else
            {
                // Emits one ".." for each parent segment past the common prefix, then path's own
                // remaining segments. C:\a\x\f.txt from parent C:\a\b\c shares C:\a, so uppersize
                // 2 and lowersize 2 give ..\..\x\f.txt.
                var common = CommonPath(path, parent).Split(Path.DirectorySeparatorChar);
                var uppersize = parentTokens.Length - common.Length;
                var lowersize = pathTokens.Length - common.Length;

                relative = new string[uppersize + lowersize];

                for (int i = 0; i < uppersize; i++)
                {
                    relative[i] = "..";
                }

                for (int i = 0; i < lowersize; i++)
                {
                    relative[i + uppersize] = pathTokens[i + common.Length];
                }
            }

            return string.Join(Path.DirectorySeparatorChar.ToString(), relative);
        }
        #endregion

        // a function to simulate Spectrum which returns RGB values from a spectrum description
        #region  Common_Estimation
        public static Vec3f SimulateSpectrumXML(XmlElement spectrum)
        {
            // Dispatches on the type attribute; a missing or unknown type returns the 0.18 grey at
            // the end.
            var type = spectrum.GetAttribute("type");

            #region uniform
            if (type == "uniform")
            {
                // get value and cast (uniform value will be cut between 0 and 1).
                float value = 0; float.TryParse(spectrum.GetAttribute("value"), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                // An unreadable value reads as 0, and "2.5" is cut to 1 before the Vec3f is built.
                return new Vec3f(Clamp(value, 0, 1));
            }
            #endregion

            #region blackbody
            else if (type == "blackbody")
            {
                // get parameter temp from xml expression
                double temp = 0, gain = 0; double.TryParse(spectrum.GetAttribute("temp"), NumberStyles.Float, CultureInfo.InvariantCulture, out temp);

                // get parameter gain from xml expression
                double.TryParse(spectrum.GetAttribute("gain"), NumberStyles.Float, CultureInfo.InvariantCulture, out gain);

                // estimate rgb value using blackbody
                Vec3f rgb = Physics.XYZToRGB(Physics.BlackbodyColorXYZ(temp)).Normalized;

                // gain reads as 0 when it is missing or unreadable, so a blackbody without a
                // readable gain is multiplied by 0. The preset branch keeps 1 in that case.
                rgb = (float)gain * rgb;

                return rgb;
            }
            #endregion

            #region cauchy
            else if (type == "cauchy")
            {
                // get parameters b and c from xml expression
                double B = 0, C = 0; double.TryParse(spectrum.GetAttribute("b"), NumberStyles.Float, CultureInfo.InvariantCulture, out B); double.TryParse(spectrum.GetAttribute("c"), NumberStyles.Float, CultureInfo.InvariantCulture, out C);

                // estimate XYZ from Cauchy dispersion
                Vec3f rgb = Physics.XYZToRGB(Physics.CauchyColorXYZ(B, C)).Normalized;

                // No gain applies here; the Normalized colour of b and c is returned as is.
                return rgb;
            }
            #endregion

            #region preset
            else if (type == "preset")
            {
                // A missing or unreadable gain keeps 1. An unknown preset value falls through to
                // the grey default.
                float gain; if (!float.TryParse(spectrum.GetAttribute("gain"), NumberStyles.Float, CultureInfo.InvariantCulture, out gain)) gain = 1;

                switch (spectrum.GetAttribute("value"))
                {
                    case "primaryR": return new Vec3f(gain, 0.0f, 0.0f);
                    case "primaryG": return new Vec3f(0.0f, gain, 0.0f);
                    case "primaryB": return new Vec3f(0.0f, 0.0f, gain);
                    case "D65": return new Vec3f(gain);
                }
            }
            #endregion

            #region cie-xyz
            else if (type == "cie-xyz")
            {
                // An unreadable xyz attribute gives parseVector's default Vec3f, which still goes
                // through XYZToRGB.
                Vec3f xyz = Utility.parseVector(spectrum.GetAttribute("xyz"));

                return Physics.XYZToRGB(xyz);
            }
            #endregion

            #region Color::rgb
            else if (type == "rgb")
            {
                Vec3f srgb = Utility.parseVector(spectrum.GetAttribute("rgb"));

                float gamma; if (!float.TryParse(spectrum.GetAttribute("gamma"), NumberStyles.Float, CultureInfo.InvariantCulture, out gamma)) gamma = 1.0f;

                // The ^ operator is applied with exponent 1/gamma. A missing or unreadable gamma
                // keeps 1, so the values pass unchanged.
                return srgb ^ (1.0f / gamma);
            }
            #endregion

            #region Squared
            else if (type == "square")
            {
                double lambdaMin = 0, lambdaMax = 0, valueBase = 0, valueTop = 0;
                double.TryParse(spectrum.GetAttribute("min"), NumberStyles.Float, CultureInfo.InvariantCulture, out lambdaMin); double.TryParse(spectrum.GetAttribute("max"), NumberStyles.Float, CultureInfo.InvariantCulture, out lambdaMax);
                double.TryParse(spectrum.GetAttribute("base"), NumberStyles.Float, CultureInfo.InvariantCulture, out valueBase); double.TryParse(spectrum.GetAttribute("top"), NumberStyles.Float, CultureInfo.InvariantCulture, out valueTop);

                List<KeyValuePair<double, double>> spectrumdata = new List<KeyValuePair<double, double>>();

                for (int i = 0; i < 40; ++i)
                {
                    // Forty samples are keyed by CIEWavelength(0), (2), up to (78). A key gets top
                    // when it lies in (min, max] and base otherwise: with min 500 and max 600, a
                    // key of 500 gets base, 550 and 600 get top, and 650 gets base.
                    var key = Physics.CIEWavelength(i * 2);
                    var val = key <= lambdaMin ? valueBase : key <= lambdaMax ? valueTop : valueBase;

                    spectrumdata.Add(new KeyValuePair<double, double>(key, val));
                }

                return Physics.SpectrumToRGB(spectrumdata);
            }
            #endregion

            #region Tabulated
            else if (type == "tabulated")
            {
                // Only tabs separate tokens, read as key, value, key, value. Space-separated
                // numbers form one token, which fails to parse.
                string[] data = spectrum.InnerText.Split('\t');
                List<KeyValuePair<double, double>> spectrumdata = new List<KeyValuePair<double, double>>();

                for (int i = 0; i < data.Length; ++i)
                {
                    double key = 0, val = 0;

                    if (double.TryParse(data[i], NumberStyles.Float, CultureInfo.InvariantCulture, out key))
                    {
                        // If a key parses but its value does not, the pair is dropped and scanning
                        // resumes after the value, so "400\tx\t500\t0.5" yields only (500, 0.5).
                        // An unreadable key is skipped alone, so the next token becomes the key,
                        // and a trailing key without a value ends the loop.
                        if ((i += 1) >= data.Length) break;
                        if (double.TryParse(data[i], NumberStyles.Float, CultureInfo.InvariantCulture, out val)) spectrumdata.Add(new KeyValuePair<double, double>(key, val));
                    }
                }

                return Physics.SpectrumToRGB(spectrumdata);
            }
            #endregion

            return new Vec3f(0.18f);
        }
        #endregion

        // xml recursive utility ( although dumb wrapper for XmlNode.SelectNodes(), reduced token size and wrapped library specific methods... )
        #region XmlUtility
        public static XmlNode[] FindAll(XmlNode root, params string[] parameters)
        {
            var list = new List<XmlNode>();

            if (parameters != null)
            {
                // Results are concatenated in path order, so a node matched by two paths appears
                // twice. A null parameters array gives an empty array.
                foreach (var path in parameters)
                {
                    list.AddRange(root.SelectNodes(path).Cast<XmlNode>());
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Searches root, then re-applies each XPath from every direct child, dropping nodes that
        /// were already found, so each node is listed once, same-named siblings included.
        /// </summary>
        public static XmlNode[] FindAllRecurse(XmlNode root, params string[] parameters)
        {
            var list = new List<XmlNode>();
            var seen = new HashSet<XmlNode>();

            if (parameters != null)
            {
                foreach (var path in parameters)
                {
                    var found = root.SelectNodes(path).Cast<XmlNode>().Where(n => !seen.Contains(n)).ToList();
                    list.AddRange(found);
                    seen.UnionWith(found);
                }

                // Relative paths reach one level deeper from here: "b" run from child c finds c's
                // own b children, which the search from root does not reach.
                foreach (XmlNode child in root.ChildNodes)
                {
                    var found = FindAll(child, parameters)
                        .Where(n => !seen.Contains(n)).ToList();
                    list.AddRange(found);
                    seen.UnionWith(found);
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// The element's own attribute wins. Otherwise the first prm child carrying it supplies the
        /// node, as in &lt;mat&gt;&lt;prm color="1 0 0"/&gt;&lt;/mat&gt; for "color", and null
        /// results when neither has it. name is placed inside the XPath, so it must be a valid
        /// attribute name or SelectSingleNode throws XPathException.
        /// </summary>
        public static XmlAttribute FindAttribute(XmlElement xml, string name)
        {
            if (xml.HasAttribute(name)) return xml.GetAttributeNode(name);
            else
            {
                // name not found on node -- find "parameter" child
                var prm = xml.SelectSingleNode("prm[@" + name + "]");
                return prm == null ? null : prm as XmlElement != null ? (prm as XmlElement).GetAttributeNode(name) : null;
            }
        }
        #endregion

        #region UserInterface_Utility
        /**
         * 
         * UI related utility functions moved from Workspace project
         * 
         * **/
        public class FileFilter
        {
            public string Name { get; set; }
            public string[] Extensions { get; set; }
        }

        /// <summary>
        /// Keys are lower-case extensions without the dot, looked up case-sensitively; any other
        /// key falls back to its upper-cased text.
        /// </summary>
        static readonly Dictionary<string, string> ExtensionDescriptions = new Dictionary<string, string> {
            { "jpg", "JPEG images" },
            { "png", "Portable Network Graphics" },
            { "tga", "TARGA images" },
            { "exr", "OpenEXR images" },
            { "hdr", "Radiance HDR images" },
            { "bmp", "Bitmap images" },
            { "ocxml", "Ocean XML" },
            { "ocbin", "Ocean Binary" },
            { "ocxmlz", "Ocean XML Packed" },
            { "ocbinz", "Ocean Binary Packed" },
            { "skp", "SketchUp models" },
            { "oclib", "Ocean Library" },
            { "txt", "Text files" },
            { "ies", "IES Light profiles" },
            { "sparse", "Sparse BSDF Table" },
            { "ocsp", "Ocean Spectrum" },
        };

        /// <summary>
        /// Extensions listed alongside a base one; an alias can sit under several bases, as csv
        /// does under sparse and ocsp.
        /// </summary>
        static readonly Dictionary<string, string[]> ExtensionAliases = new Dictionary<string, string[]> {
            { "jpg", new [] { "jpeg" } },
            { "sparse", new [] { "csv" } },
            { "ocsp", new [] { "csv", "txt" } },
        };

        /// <summary>
        /// {"jpg", "png"} gives "All formats" {jpg, jpeg, png}, then "JPEG images" {jpg, jpeg} and
        /// "Portable Network Graphics" {png}. The combined filter is added only for two or more
        /// entries, and it can repeat an extension: sparse plus ocsp lists csv twice.
        /// </summary>
        public static FileFilter[] CreateFileDialogFilters(string[] extensions)
        {
            var list = new List<FileFilter>();
            var filter_for_all_supported = new FileFilter { Name = "All formats" };
            var combined = new List<string>();

            foreach (var str in extensions)
            {
                var extends = new List<string>(); extends.Add(str);
                if (ExtensionAliases.ContainsKey(str))
                {
                    foreach (var alias in ExtensionAliases[str])
                    {
                        extends.Add(alias);
                    }
                }

                combined.AddRange(extends);

                var desc = ExtensionDescriptions.ContainsKey(str) ? ExtensionDescriptions[str] : str.ToUpper();
                list.Add(new FileFilter { Name = desc, Extensions = extends.ToArray() });
            }
            filter_for_all_supported.Extensions = combined.ToArray();

            if (list.Count > 1)
                list.Insert(0, filter_for_all_supported);

            return list.ToArray();
        }

        /// <summary>
        /// Works apart from ExtensionDescriptions: it also accepts "jpeg", capitalises differently
        /// ("JPEG Images"), and returns null outside jpg, jpeg, png, hdr and exr.
        /// </summary>
        public static string ExtensionDescription(string ext)
        {
            switch (ext)
            {
                case "jpg":
                case "jpeg":
                    return "JPEG Images";
                case "png":
                    return "Portable Network Graphics";
                case "hdr":
                    return "Radiance HDR Images";
                case "exr":
                    return "Open EXR Images";
                default:
                    return null;
            }
        }

        #endregion
        #endregion
    }
}
