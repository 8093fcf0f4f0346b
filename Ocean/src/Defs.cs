/*
 * Declares light kinds, light measurement units, and the two interfaces that convert between Table
 * and some external object form.
 */
using System;
using System.Drawing;

namespace Ocean
{
    public enum LightType
    {
        Point, Line, Spot, Area, Directional
    }

    public enum LightMetric
    {
        LumFlux, LumEmittance, Luminance, EnerFlux, EnerEmittance, EnerRadiance, Spectral
    }

    public interface TableReader
    {
        Table Parse( Object input );

    }

    public interface TableWriter
    {
        Object Write( Table input );
    }
}
