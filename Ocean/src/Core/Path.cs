/*
 * Represents a delimited path as a list of segments, which the String setter splits from text and
 * ToString joins back. Equality compares segments only, while hashing uses the joined string.
 * Parent, Root and Concat build new paths through the implicit list conversion, so their results
 * carry the default "/" delimiter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ocean.Core
{
    public class Path
    {
        public string String
        {
            get => ToString();
            // Empty segments are dropped: "/a//b/" becomes a and b, and joins back as "a/b".
            set => Elements = value.Split(new string[] { Delimiter }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public static bool operator ==(Path left, Path right) => ReferenceEquals(left, right) || left.Equals(right);
        public static bool operator !=(Path left, Path right) => !(left == right);

        public override bool Equals(object obj) => obj is Path && ((Path)obj).Elements.SequenceEqual(Elements);
        public override int GetHashCode() => ToString().GetHashCode();

        public List<string> Elements { get; private set; } = new List<string>();

        public string Delimiter { get; set; } = "/";

        // CTors

        public Path() { }

        public Path(string delimiter)
        {
            Delimiter = delimiter;
        }

        public Path(List<string> elements, string delimiter)
        {
            Delimiter = delimiter;
            Elements = elements;
        }

        public Path(string path, string delimiter)
        {
            Delimiter = delimiter;
            String = path;
        }

        public static implicit operator Path(List<string> elements) => new Path() { Elements = elements };
        public static implicit operator Path(string path) => new Path() { String = path };

        // Traversal functions
        public IEnumerable<Path> Parents()
        {
            Path parent = Parent;
            while (parent != null && parent.IsValid)
            {
                yield return parent;
                if (parent.IsRoot) yield break;
                parent = parent.Parent;
            }
        }

        public bool IsValid => Elements.Count > 0;
        public bool IsRoot => Elements.Count == 1;

        public bool IsDirectParent(Path other) => other.Parent != null && other.Parent.Elements.SequenceEqual(Elements);
        /// <summary>
        /// True when this path's segments are a prefix of other's, including when the two are
        /// equal: "a/b" is a foreign parent of "a/b/c" and of "a/b", but not of "a/c".
        /// </summary>
        public bool IsForeignParent(Path other) => Elements.TakeWhile((elem, index) => (index < other.Elements.Count) && elem == other.Elements[index]).Count() == Elements.Count;

        public Path Root => IsValid ? (Path)Elements[0] : null;

        public Path Parent
        {
            // The parent of a root path is an empty, invalid path rather than null, which is what
            // ends the loop in Parents.
            get => IsValid ? (Path)Elements.GetRange(0, Elements.Count - 1) : null;
        }

        public static Path Concat(Path left, Path right) => Enumerable.Concat(left.Elements, right.Elements).ToList();
        public static Path Concat(params Path[] paths) => paths.Aggregate((current, next) => Concat(current, next));

        // Conversion function

        public override string ToString() => Elements.Aggregate((current, next) => current + Delimiter + next);
    }
}
