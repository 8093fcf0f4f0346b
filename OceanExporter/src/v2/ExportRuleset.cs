using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace OceanExporter.v2
{
    /// <summary>
    /// Export rule.
    /// </summary>
    public class ExportRule
    {
        #region Fields

        /// <summary>
        /// Gets or sets whether this rule is active.
        /// </summary>
        public bool Active = true;

        /// <summary>
        /// Gets or sets the file format used for export.
        /// </summary>
        public ExportFormat Format = ExportFormat.Xml;

        #endregion

        /// <summary>
        /// The suffix added to the exported content. May be empty or null.
        /// </summary>
        public string FileSuffix;

        /// <summary>
        /// The selected types to export.
        /// </summary>
        public ExportType Types;

        /// <summary>
        /// Two rules share a target when both their active flag and their format match and their
        /// suffixes are equal, where null, empty and whitespace suffixes all count as the same
        /// empty suffix. Types are not compared.
        /// </summary>
        public bool SameTarget(ExportRule other)
        {
            if (Active == other.Active && Format == other.Format)
            {
                // both rules must have the same suffix or empty suffix
                if (!string.IsNullOrWhiteSpace(FileSuffix))
                    return string.Equals(FileSuffix, other.FileSuffix);
                else
                    return string.IsNullOrWhiteSpace(other.FileSuffix);
            }
            return false;
        }

        /// <summary>
        /// Merges two rules if they can be merged.
        /// </summary>
        public static ExportRule Merge(ExportRule left, ExportRule right)
        {
            // Returns null when the targets differ. The merged rule keeps the left suffix, so a
            // whitespace suffix on the left wins over a null one on the right.
            if (!left.SameTarget(right))
                return null;

            return new ExportRule()
            {
                Active = left.Active,
                Format = left.Format,
                FileSuffix = left.FileSuffix,
                Types = left.Types | right.Types
            };
        }

        /// <summary>
        /// Clones this export rule.
        /// </summary>
        public ExportRule Clone()
        {
            // A null or whitespace suffix becomes null in the clone, so clones always hold either
            // a real suffix or null.
            return new ExportRule()
            {
                Active = Active,
                Format = Format,
                FileSuffix = string.IsNullOrWhiteSpace(FileSuffix)  ? null : string.Copy(FileSuffix),
                Types = Types
            };
        }

        /// <summary>
        /// Stores this export rule into XML.
        /// </summary>
        /// <returns>The XML element.</returns>
        public XmlElement ToXml(XmlDocument doc)
        {
            var element = doc.CreateElement("rule");
            element.SetAttribute("active", Active.ToString());
            element.SetAttribute("types", Types.ToString());
            element.SetAttribute("format", Format.ToString());
            // A null suffix gives an empty attribute. On parsing it comes back as an empty string,
            // not null, which still counts as the same target as null.
            element.SetAttribute("suffix", FileSuffix);
            return element;
        }

        /// <summary>
        /// Parses an export rule.
        /// </summary>
        /// <param name="ruleElement">The XML element.</param>
        /// <returns>null on failure.</returns>
        public static ExportRule ParseXml(XmlElement ruleElement)
        {
            if (ruleElement is null || ruleElement.Name != "rule")
                return null;
            ExportRule rule = new ExportRule();
            rule.FileSuffix = ruleElement.GetAttribute("suffix");
            // Failed parses are ignored. Types then stays at its default, Format falls back to the
            // enum's default value, and Active becomes false, because TryParse overwrites the out
            // field even when it fails.
            Enum.TryParse(ruleElement.GetAttribute("types"), out rule.Types);
            Enum.TryParse(ruleElement.GetAttribute("format"), out rule.Format);
            bool.TryParse(ruleElement.GetAttribute("active"), out rule.Active);
            return rule;
        }

        public override string ToString()
        {
            XmlDocument doc = new XmlDocument();
            return ToXml(doc).OuterXml;
        }

    }

    /// <summary>
    /// Ruleset as list of export rules.
    /// </summary>
    public class ExportRuleset : List<ExportRule>
    {

        public ExportRuleset() : base() { }

        public ExportRuleset(IEnumerable<ExportRule> collection) : base(collection) { }

        /// <summary>
        /// Merges the rules that can be merged.
        /// </summary>
        public void MergeTargets()
        {
            List<ExportRule> result = new List<ExportRule>();
            for (int i = 0; i < Count; i++)
            {
                ExportRule rule = this[i];
                // Rules whose Types is None are dropped here. This is how ApplyRule gets rid of
                // rules that lost all their types.
                if (rule.Types != ExportType.None)
                {
                    // The merged rule replaces the earlier entry in place, so the result keeps the
                    // order in which each target first appears. The original rule objects are not
                    // copied, but a merge replaces them with a new instance.
                    ExportRule merge = result.FirstOrDefault((r) => r.SameTarget(rule));
                    if (merge != null)
                        result[result.IndexOf(merge)] = ExportRule.Merge(merge, rule);
                    else
                        result.Add(rule);
                }
            }
            Clear();
            AddRange(result);
        }

        /// <summary>
        /// Applies and integrates an export rule.
        /// </summary>
        /// <param name="rule">The rule to be applied.</param>
        public void ApplyRule(ExportRule rule)
        {
            // The rule's types are first removed from every entry, so that each type ends up in at
            // most one rule. For example, moving Instrument from an Xml rule to a Binary rule
            // leaves the Xml rule without Instrument.
            foreach (var entry in this)
                entry.Types = entry.Types & ~rule.Types;
            bool merged = false;
            foreach (var entry in this)
            {
                // The types are folded into every existing entry with the same target, not just
                // the first one. MergeTargets then collapses those entries into one.
                if (entry.SameTarget(rule))
                {
                    entry.Types = entry.Types | rule.Types;
                    merged = true;
                }
            }
            // The rule object itself is added, not a copy, so any later change the caller makes to
            // it also changes the ruleset.
            if (!merged)
                Add(rule);
            MergeTargets();
        }

        /// <summary>
        /// Returns a clone of the first rule containing all the bits of the given type, so editing
        /// the result does not change the ruleset. ApplyRule has to be called to store a change.
        /// Passing None matches every rule, because HasFlag(0) is always true.
        /// </summary>
        public ExportRule FindRule(ExportType type)
        {
            foreach (var entry in this)
            {
                if (entry.Types.HasFlag(type))
                    return entry.Clone();
            }
            return null;
        }

        /// <summary>
        /// Clones this ruleset.
        /// </summary>
        public ExportRuleset Clone()
        {
            ExportRuleset ruleset = new ExportRuleset();
            foreach (var entry in this)
                ruleset.Add(entry.Clone());
            return ruleset;
        }

        public bool AllActive => this.All((entry) => entry.Active);

        public bool AllInactive => this.All((entry) => !entry.Active);

        public void SetAllActive(bool value)
        {
            ForEach((entry) => entry.Active = value);
        }

        public XmlElement ToXml(XmlDocument doc)
        {
            var element = doc.CreateElement("ruleset");

            // Serializing also merges the rules, so ToXml and ToString change the ruleset itself.
            MergeTargets();
            foreach (var entry in this) 
                element.AppendChild(entry.ToXml(doc));

            return element;
        }

        public static ExportRuleset ParseXml(XmlElement configElement)
        {
            if (configElement is null)
                return null;
            // The argument is the parent of the ruleset element, not the ruleset element itself.
            // The method returns null when there is no ruleset child.
            var rulesetElement = configElement.SelectSingleNode("ruleset") as XmlElement;
            if (rulesetElement is null)
                return null;

            ExportRuleset result = new ExportRuleset();
            foreach (XmlElement rule in rulesetElement.SelectNodes("rule"))
            {
                ExportRule r = ExportRule.ParseXml(rule);
                if (r != null)
                    result.Add(r);
            }
            result.MergeTargets();
            return result;
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            XmlDocument doc = new XmlDocument();
            return ToXml(doc).OuterXml;
        }

    }
}
