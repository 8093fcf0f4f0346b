/*
 * Holds physical constants and turns wavelengths and spectra into CIE XYZ and RGB colours, using a
 * private table of CIE 1931 colour-matching values with 81 entries, one every 5 nm from 380 to 780
 * nm. CIEIndex maps a wavelength in metres to a table slot, and CIEWavelength maps a slot back to
 * metres. SpectrumToRGB and WavelengthXYZ read the table through CIEIndex. BlackbodyColorXYZ and
 * CauchyColorXYZ walk the table through CIEWavelength and weight each sampled entry by Planck
 * radiance or a Cauchy refractive index. Every member of Physics is static.
 */
using System;
using System.Collections.Generic;

namespace Ocean.Core
{
    public enum IESType
    {
        A, B, C
    }

    public enum IESSymmetry
    {
        Isotropic, Quarter, Half, Asymmetric
    }

    public class Physics
    {
        /// <summary>
        /// Physical constants in SI units, read by BlackbodyEnergy (Planck, LightSpeed, Boltzmann).
        /// </summary>
        public static readonly double Planck = 6.62606957e-34;
        public static readonly double LightSpeed = 299792458;
        public static readonly double Gaz = 8.3144598; // J K-1 mol-1
        public static readonly double Avogadro = 6.022140857e23;
        public static readonly double Boltzmann = 1.38064852e-23; // J K-1 

        /// <summary>
        /// CIE 1931 data table, 380 to 780 nm
        /// </summary>
        private static Vec3f[] CIEXYZ = new Vec3f[]{
            new Vec3f( 0.001368f, 0.000039f, 0.006450f ),
            new Vec3f( 0.002236f, 0.000064f, 0.010550f ),
            new Vec3f( 0.004243f, 0.000120f, 0.020050f ),
            new Vec3f( 0.007650f, 0.000217f, 0.036210f ),
            new Vec3f( 0.014310f, 0.000396f, 0.067850f ),
            new Vec3f( 0.023190f, 0.000640f, 0.110200f ),
            new Vec3f( 0.043510f, 0.001210f, 0.207400f ),
            new Vec3f( 0.077630f, 0.002180f, 0.371300f ),
            new Vec3f( 0.134380f, 0.004000f, 0.645600f ),
            new Vec3f( 0.214770f, 0.007300f, 1.039050f ),
            new Vec3f( 0.283900f, 0.011600f, 1.385600f ),
            new Vec3f( 0.328500f, 0.016840f, 1.622960f ),
            new Vec3f( 0.348280f, 0.023000f, 1.747060f ),
            new Vec3f( 0.348060f, 0.029800f, 1.782600f ),
            new Vec3f( 0.336200f, 0.038000f, 1.772110f ),
            new Vec3f( 0.318700f, 0.048000f, 1.744100f ),
            new Vec3f( 0.290800f, 0.060000f, 1.669200f ),
            new Vec3f( 0.251100f, 0.073900f, 1.528100f ),
            new Vec3f( 0.195360f, 0.090980f, 1.287640f ),
            new Vec3f( 0.142100f, 0.112600f, 1.041900f ),
            new Vec3f( 0.095640f, 0.139020f, 0.812950f ),
            new Vec3f( 0.057950f, 0.169300f, 0.616200f ),
            new Vec3f( 0.032010f, 0.208020f, 0.465180f ),
            new Vec3f( 0.014700f, 0.258600f, 0.353300f ),
            new Vec3f( 0.004900f, 0.323000f, 0.272000f ),
            new Vec3f( 0.002400f, 0.407300f, 0.212300f ),
            new Vec3f( 0.009300f, 0.503000f, 0.158200f ),
            new Vec3f( 0.029100f, 0.608200f, 0.111700f ),
            new Vec3f( 0.063270f, 0.710000f, 0.078250f ),
            new Vec3f( 0.109600f, 0.793200f, 0.057250f ),
            new Vec3f( 0.165500f, 0.862000f, 0.042160f ),
            new Vec3f( 0.225750f, 0.914850f, 0.029840f ),
            new Vec3f( 0.290400f, 0.954000f, 0.020300f ),
            new Vec3f( 0.359700f, 0.980300f, 0.013400f ),
            new Vec3f( 0.433450f, 0.994950f, 0.008750f ),
            new Vec3f( 0.512050f, 1.000000f, 0.005750f ),
            new Vec3f( 0.594500f, 0.995000f, 0.003900f ),
            new Vec3f( 0.678400f, 0.978600f, 0.002750f ),
            new Vec3f( 0.762100f, 0.952000f, 0.002100f ),
            new Vec3f( 0.842500f, 0.915400f, 0.001800f ),
            new Vec3f( 0.916300f, 0.870000f, 0.001650f ),
            new Vec3f( 0.978600f, 0.816300f, 0.001400f ),
            new Vec3f( 1.026300f, 0.757000f, 0.001100f ),
            new Vec3f( 1.056700f, 0.694900f, 0.001000f ),
            new Vec3f( 1.062200f, 0.631000f, 0.000800f ),
            new Vec3f( 1.045600f, 0.566800f, 0.000600f ),
            new Vec3f( 1.002600f, 0.503000f, 0.000340f ),
            new Vec3f( 0.938400f, 0.441200f, 0.000240f ),
            new Vec3f( 0.854450f, 0.381000f, 0.000190f ),
            new Vec3f( 0.751400f, 0.321000f, 0.000100f ),
            new Vec3f( 0.642400f, 0.265000f, 0.000050f ),
            new Vec3f( 0.541900f, 0.217000f, 0.000030f ),
            new Vec3f( 0.447900f, 0.175000f, 0.000020f ),
            new Vec3f( 0.360800f, 0.138200f, 0.000010f ),
            new Vec3f( 0.283500f, 0.107000f, 0.000000f ),
            new Vec3f( 0.218700f, 0.081600f, 0.000000f ),
            new Vec3f( 0.164900f, 0.061000f, 0.000000f ),
            new Vec3f( 0.121200f, 0.044580f, 0.000000f ),
            new Vec3f( 0.087400f, 0.032000f, 0.000000f ),
            new Vec3f( 0.063600f, 0.023200f, 0.000000f ),
            new Vec3f( 0.046770f, 0.017000f, 0.000000f ),
            new Vec3f( 0.032900f, 0.011920f, 0.000000f ),
            new Vec3f( 0.022700f, 0.008210f, 0.000000f ),
            new Vec3f( 0.015840f, 0.005723f, 0.000000f ),
            new Vec3f( 0.011359f, 0.004102f, 0.000000f ),
            new Vec3f( 0.008111f, 0.002929f, 0.000000f ),
            new Vec3f( 0.005790f, 0.002091f, 0.000000f ),
            new Vec3f( 0.004109f, 0.001484f, 0.000000f ),
            new Vec3f( 0.002899f, 0.001047f, 0.000000f ),
            new Vec3f( 0.002049f, 0.000740f, 0.000000f ),
            new Vec3f( 0.001440f, 0.000520f, 0.000000f ),
            new Vec3f( 0.001000f, 0.000361f, 0.000000f ),
            new Vec3f( 0.000690f, 0.000249f, 0.000000f ),
            new Vec3f( 0.000476f, 0.000172f, 0.000000f ),
            new Vec3f( 0.000332f, 0.000120f, 0.000000f ),
            new Vec3f( 0.000235f, 0.000085f, 0.000000f ),
            new Vec3f( 0.000166f, 0.000060f, 0.000000f ),
            new Vec3f( 0.000117f, 0.000042f, 0.000000f ),
            new Vec3f( 0.000083f, 0.000030f, 0.000000f ),
            new Vec3f( 0.000059f, 0.000021f, 0.000000f ),
            new Vec3f( 0.000042f, 0.000015f, 0.000000f )
        };

        /// <summary>
        /// Takes a wavelength in metres, converts it to nm, and scales the 380–780 nm span onto
        /// slots 0–80, clamping the result to that range. For 550 nm: 80·(550−380)/400 = 34. For
        /// 552 nm the value is 34.4, and the int cast truncates it to 34. Wavelengths below 380 nm
        /// go to slot 0, and wavelengths above 780 nm go to slot 80.
        /// </summary>
        public static int CIEIndex( double wavelength )
        {
            return Utility.Clamp( (int)( 80 * ( ( wavelength * 1e9 ) - 380 ) / 400 ), 0, 80 );
        }

        /// <summary>
        /// Inverse of CIEIndex, returning metres: slot 34 → 34/80·400 + 380 = 550 nm → 5.5e-7 m.
        /// </summary>
        public static double CIEWavelength( int index)
        {
            return (((double)index / 80) * 400 + 380) * 1e-9;
        }

        /// <summary>
        /// Each pair is a wavelength in metres (Key) and an intensity weight (Value). Each pair's
        /// scaled XYZ is converted and clamped to RGB on its own, and the RGB results are summed.
        /// Because of this, the result can differ from converting the summed XYZ once. An empty
        /// list returns black, and a null list throws in the foreach.
        /// </summary>
        public static Vec3f SpectrumToRGB( List< KeyValuePair < double, double > > fringes )
        {
            Vec3f ret = new Vec3f( 0 );

            foreach ( KeyValuePair < double, double > fringe in fringes )
            {
                int CIEKey = CIEIndex( fringe.Key );

                Vec3f xyz = CIEXYZ[ CIEKey ];
                ret += XYZToRGB( xyz * (float)fringe.Value );
            }
            return ret;
        }

        /// <summary>
        /// Nearest-lower table entry for the wavelength, with no interpolation between 5 nm
        /// samples.
        /// </summary>
        public static Vec3f WavelengthXYZ( double wavelength )
        {
            return CIEXYZ[ CIEIndex( wavelength ) ];
        }

        /// <summary>
        /// Applies a fixed 3×3 XYZ-to-RGB matrix and then raises any negative channel to 0, so
        /// out-of-gamut colours lose their negative parts instead of carrying them.
        /// </summary>
        public static Vec3f XYZToRGB( Vec3f xyz )
        {
            return new Vec3f( Math.Max( 3.2406 * xyz.x - 1.5372 * xyz.y - 0.4986 * xyz.z, 0 ), 
                Math.Max( -0.9689 * xyz.x + 1.8758 * xyz.y +  0.0415 * xyz.z, 0 ), 
                Math.Max( 0.0557 * xyz.x - 0.204 * xyz.y +  1.057 * xyz.z, 0 ) );
        }
        

        /// <summary>
        /// Planck's law for spectral radiance, 2hc²/λ⁵ ÷ (e^(hc/λkT) − 1). It takes temperature in
        /// kelvin and wavelength in metres. At a temperature of 0 the exponent becomes infinite,
        /// and the result is 0.
        /// </summary>
        public static double BlackbodyEnergy( double temp, double wavelength )
        {
            double hc = Planck * LightSpeed;
            // h c², the numerator factor before the 2.
            double hcc = hc * LightSpeed;

            double wavelength5 = wavelength * wavelength * wavelength * wavelength * wavelength;

           double num = 2d * hcc / wavelength5;
           // The exponent hc/(λkT) grows as wavelength or temperature falls.
           double denom = Math.Exp( hc / ( wavelength * Boltzmann * temp ) ) - 1;

           return num / denom;
        }

        /// <summary>
        /// Cauchy's dispersion formula n = b + c/λ². Since callers pass metres, c must be given in
        /// m² for the two terms to match.
        /// </summary>
        public static double Cauchy( double b, double c, double wavelength )
        {
            return b + (c / ( wavelength * wavelength ));
        }

        
        /// <summary>
        /// Returns an unnormalised XYZ sum, so its scale follows the raw radiance values. Divide
        /// out the magnitude when only the chromaticity is wanted.
        /// </summary>
        public static Vec3f BlackbodyColorXYZ( double temperature )
        {
            Vec3f bodyColor = new Vec3f( 0 );

            // A step of 4 samples slots 0, 4, …, 80, giving 21 wavelengths 20 nm apart from 380 to
            // 780 nm.
            for ( int i = 0; i < Physics.CIEXYZ.Length; i += 4 )
            {
                double wavelength = CIEWavelength( i );
                double energy = BlackbodyEnergy( temperature, wavelength );

                // Products are computed in double and cast to float per term. Very large radiance
                // values are therefore accumulated at float precision.
                bodyColor.x += (float)( CIEXYZ[ i ].x * energy );
                bodyColor.y += (float)( CIEXYZ[ i ].y * energy );
                bodyColor.z += (float)( CIEXYZ[ i ].z * energy );
            }
            return bodyColor;
        }

        /// <summary>
        /// Same 21-sample walk as BlackbodyColorXYZ, but it weights each CIE entry by the
        /// refractive index at that wavelength. Here too the sum is not normalised.
        /// </summary>
        public static Vec3f CauchyColorXYZ( double b, double c )
        {
            Vec3f bodyColor = new Vec3f( 0 );

            for ( int i = 0; i < Physics.CIEXYZ.Length; i += 4 )
            {
                double wavelength = CIEWavelength( i );
                double index = Cauchy( b, c, wavelength );

                bodyColor.x += (float)( CIEXYZ[ i ].x * index );
                bodyColor.y += (float)( CIEXYZ[ i ].y * index );
                bodyColor.z += (float)( CIEXYZ[ i ].z * index );
            }

            return bodyColor;
        }
    }
}
