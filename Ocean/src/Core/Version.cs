/*
 * Holds a four-part version number with value equality, lexicographic ordering, a truth test for
 * "any part set", and parsing and printing as dotted text. FromString and ToString round-trip the
 * four numbers. NodeType is a bit-flag set of scene node kinds, and ExportFormat names the two
 * output forms.
 */
using System;
using System.Linq;
using System.Xml;

namespace Ocean.Core
{
    public enum ExportFormat
    {
        Binary, Xml
    }

    public class Version
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Patch { get; set; }
        public int Bugfix { get; set; }

        /// <summary>
        /// Delegates to operator ==, after ruling out null, the same reference and a different
        /// runtime type.
        /// </summary>
        public override bool Equals( object obj )
        {
            if ( obj == null )
                return false;

            if ( ReferenceEquals( this, obj ) )
                return true;

            if ( obj.GetType() != GetType() )
                return false;

            return ( Version )obj == this;
        }

        public override int GetHashCode()
        {
            // Built from the same components that Equals compares, so equal Versions hash alike.
            return ( Major, Minor, Patch, Bugfix ).GetHashCode();
        }

        public static explicit operator bool( Version version )
        {
            return version.Major != 0 || version.Minor != 0 || version.Patch != 0 || version.Bugfix != 0;
        }

        public static bool operator >( Version left, Version right )
        {
            return left.Major > right.Major || ( left.Major == right.Major && left.Minor > right.Minor )
                || ( left.Major == right.Major && left.Minor == right.Minor && left.Patch > right.Patch )
                || ( left.Major == right.Major && left.Minor == right.Minor && left.Patch == right.Patch && left.Bugfix > right.Bugfix );
        }

        public static bool operator <( Version left, Version right )
        {
            // Strict less-than, derived as "not equal and not greater". The ordering operators
            // dereference both sides, so a null operand throws; == and != accept null.
            return left != right && !( left > right );
        }

        public static bool operator ==( Version left, Version right )
        {
            if ( ReferenceEquals( left, right ) )
                return true;
            if ( left is null || right is null )
                return false;
            return left.Major == right.Major && left.Minor == right.Minor && left.Patch == right.Patch && left.Bugfix == right.Bugfix;
        }

        public static bool operator !=( Version left, Version right )
        {
            return !( left == right );
        }

        /// <summary>
        /// Splits on '.' and parses up to four parts. Missing parts and parts that fail
        /// int.TryParse stay 0, so "1.2.x" becomes 1.2.0.0. Parts after the fourth are ignored. A
        /// null string throws on Split.
        /// </summary>
        public static Version FromString( String str )
        {
            Version ret = new Version();
            string[] vn = str.Split( new char[] { '.' } );

            int major = 0, minor = 0, patch = 0, bugfix = 0;

            if ( vn.Length > 0 ) int.TryParse( vn[ 0 ], out major );
            if ( vn.Length > 1 ) int.TryParse( vn[ 1 ], out minor );
            if ( vn.Length > 2 ) int.TryParse( vn[ 2 ], out patch );
            if ( vn.Length > 3 ) int.TryParse( vn[ 3 ], out bugfix );

            ret.Major = major;
            ret.Minor = minor;
            ret.Patch = patch;
            ret.Bugfix = bugfix;
            return ret;
        }

        public override string ToString()
        {
            return String.Concat( Major, '.', Minor, '.', Patch, '.', Bugfix );
        }

        public string ToPrettyString()
        {
            // The first number shown is Major plus 2012, and the full dotted version follows in
            // parentheses.
            return String.Format( "Ocean {0} (OCXML {1})", 2012 + Major, ToString() );
        }
    }

    /// <summary>
    /// Each kind has its own bit, so kinds can be combined with | and tested with &amp;.
    /// </summary>
    [Flags]
    public enum NodeType
    {
        None = 0,
        Geometry = ( 1 << 0 ),
        Light = ( 1 << 1 ),
        Instance = ( 1 << 2 ),
        Material = ( 1 << 3 ),
        Instrument = ( 1 << 4 ),
        Environment = ( 1 << 5 ),
        Layerset = ( 1 << 6 ),
        Setup = ( 1 << 7 ),
        /// <summary>
        /// (1 &lt;&lt; 8) − 1 = 255 sets all eight bits from Geometry through Setup.
        /// </summary>
        All = ( ( 1 << 8 ) - 1 ),
    };

}
