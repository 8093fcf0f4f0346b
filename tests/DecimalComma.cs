using System;
using System.Globalization;

namespace Ocean.Tests
{
    /// <summary>Runs an action on a machine whose culture writes decimals with a comma.</summary>
    public static class DecimalComma
    {
        public static void Run(Action action)
        {
            var previous = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                action();
            }
            finally
            {
                CultureInfo.CurrentCulture = previous;
            }
        }
    }
}
