/*
 * Metre values of one foot, one inch and one mile; multiplying a length in those units by them
 * gives metres.
 */
namespace Ocean.Core
{
    public static class Units
    {
        public static double Feet { get { return 0.3048; } }
        public static double Inches { get { return Feet / 12; } }
        public static double Miles { get { return 1609.34; } }
    }
}
