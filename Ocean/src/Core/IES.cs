/*
 * Reads photometric light-distribution text into IESData and turns it into a closed quad mesh
 * whose vertex distances follow the candela values. Parse splits everything after the TILT keyword
 * into tokens and takes the vertical and horizontal angle counts and the photometric type from
 * fixed header positions. From token 13 on it fills the angle arrays and the candela grid, then
 * sets the symmetry from the horizontal angles. IESMesh.Create reads only that parsed data: it
 * repeats and mirrors the stored horizontal angles into full columns according to the symmetry,
 * places one vertex per column and vertical angle, and joins neighbouring columns with quads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ocean.Core
{
    public class IESData
    {
        /// <summary>
        /// Set the same way for every supported photometric type; left comes from up and forward
        /// through Vec3f's ^ operator.
        /// </summary>
        public struct Orientation
        {
            public Vec3f up;
            public Vec3f forward;
            public Vec3f left;
        }

        public Orientation orientation;
        public IESType type;
        public IESSymmetry symmetry;
        public float[] horizontal_angles;
        public float[] vertical_angles;
        public float[][] candelas; // [horizontal][vertical]

        /// <summary>
        /// Returns null when the text has no TILT= marker, and throws on an unknown photometric
        /// type or on a token count that does not match the declared angle counts.
        /// </summary>
        public static IESData Parse(string str)
        {
            IESData result = new IESData();

            // Newlines, tabs, spaces and commas all separate values, so comma-separated and
            // whitespace-separated files read alike.
            char[] delim = {'\n','\r','\t',' ',','};

            int TILT = str.IndexOf("TILT=");
            if (TILT < 0)
            {
                return null;
            }

            // Splitting starts after the first separator that follows TILT=, which skips the tilt
            // value itself: for "TILT=NONE\n1 1000 ..." token 0 is "1".
            int break_index = str.IndexOfAny(delim, TILT);

            string[] strings = str.Substring(break_index+1).Split(delim,StringSplitOptions.RemoveEmptyEntries);

            int track = 0;

            for (int i=0; i < strings.Length; i++)
            {
                // track advances together with i, so this is always the token at index i.
                string it = strings[track++];

                // Token 3 is the vertical angle count and token 4 the horizontal count; the grid
                // is sized at token 4 and filled at token 13.
                if (i == 3)
                {
                    result.vertical_angles = new float[int.Parse(it)];
                }

                if (i == 4)
                {
                    result.horizontal_angles = new float[int.Parse(it)];
                    // The candela grid can only be allocated once both counts are known, with one
                    // row per horizontal angle.
                    result.candelas = new float[result.horizontal_angles.Length][];
                    for(int j=0; j<result.candelas.Length; j++)
                    {
                        result.candelas[j] = new float[result.vertical_angles.Length];
                    }
                }

                if (i == 5)
                {
                    // Photometric types 1, 2 and 3 map to C, B and A.
                    switch(int.Parse(it))
                    {
                        case 1:
                            result.type = IESType.C;
                            result.orientation.forward = new Vec3f(0.0f, 0.0f, -1.0f);
                            result.orientation.up = new Vec3f(1.0f, 0.0f, 0.0f);
                            result.orientation.left = result.orientation.up^result.orientation.forward;
                            break;

                        case 2:
                            result.type = IESType.B;
                            result.orientation.forward = new Vec3f(0.0f, 0.0f, -1.0f);
                            result.orientation.up = new Vec3f(1.0f, 0.0f, 0.0f);
                            result.orientation.left = result.orientation.up^result.orientation.forward;
                            break;

                        case 3:
                            result.type = IESType.A;
                            result.orientation.forward = new Vec3f(0.0f, 0.0f, -1.0f);
                            result.orientation.up = new Vec3f(1.0f, 0.0f, 0.0f);
                            result.orientation.left = result.orientation.up^result.orientation.forward;
                            break;

                        default:
                            throw new Exception("unrecognized ies data type");
                    }

                }

                // Tokens 0 to 12 are header fields; the angle and candela data start at token 13.
                if(i == 13)
                {
                    // The text must end exactly after the grid: with 5 vertical angles and 1
                    // horizontal angle it needs 13 + 5 + 1 + 5 = 24 tokens.
                    if( i + result.vertical_angles.Length + result.horizontal_angles.Length + result.vertical_angles.Length*result.horizontal_angles.Length != strings.Length)
                    {
                        throw new Exception("Bad number of items");
                    }

                    int read_index = i;

                    // deserialize arrays
                    for(int j=0; j<result.vertical_angles.Length; j++)
                    {
                        int index = read_index + j;
                        result.vertical_angles[j] = float.Parse(strings[index], CultureInfo.InvariantCulture);
                    }

                    read_index += result.vertical_angles.Length;

                    for (int j = 0; j < result.horizontal_angles.Length; j++)
                    {
                        int index = read_index + j;
                        result.horizontal_angles[j] = float.Parse(strings[index], CultureInfo.InvariantCulture);
                    }

                    read_index += result.horizontal_angles.Length;

                    // Candela values are stored with the vertical index varying fastest, so the
                    // value for horizontal j and vertical k sits at read_index + j * V + k.
                    for (int j = 0; j < result.horizontal_angles.Length; j++)
                    {
                        for (int k = 0; k < result.vertical_angles.Length; k++)
                        {
                            int index = read_index + j * result.vertical_angles.Length + k;
                            result.candelas[j][k] = float.Parse(strings[index], CultureInfo.InvariantCulture);
                        }
                    }
                }
            }

            // Asymmetric is the fallback when none of the tests below match.
            result.symmetry = IESSymmetry.Asymmetric;

            switch(result.type)
            {
                case IESType.A:
                case IESType.B:
                    // For types A and B, horizontal angles that start at 0 mean only one half of
                    // the distribution is stored.
                    if( result.horizontal_angles.First() == 0.0f)
                    {
                        result.symmetry = IESSymmetry.Half;
                    }
                    break;

                case IESType.C:
                    // For type C, a single horizontal angle gives Isotropic, angles ending at 90
                    // give Quarter, and angles ending at 180 or running from 90 to 270 give Half.
                    if (result.horizontal_angles.Length == 1)
                    {
                        result.symmetry = IESSymmetry.Isotropic;
                    }
                    else if (result.horizontal_angles.Last() == 90.0f)
                    {
                        result.symmetry = IESSymmetry.Quarter;
                    }
                    else if (result.horizontal_angles.Last() == 180.0f || (result.horizontal_angles.First()==90.0f && result.horizontal_angles.Last() == 270.0f) )
                    {
                        result.symmetry = IESSymmetry.Half;
                    }

                    break;
            }

            return result;
        }
    }

    public class IESMesh
    {
        /// <summary>
        /// Pi / 180, applied to every angle before Math.Sin and Math.Cos.
        /// </summary>
        private static float degree_to_rad = 0.0174532925f;

        /// <summary>
        /// Static and shared by all callers; Create neither reads nor fills it.
        /// </summary>
        public static Dictionary<Guid, IESMesh> CachedMeshes = new Dictionary<Guid, IESMesh>();

        public Vec3f[] vertices;
        public int[] faces;


        /// <summary>
        /// Vertices are stored column by column, so vertex h * V + v is column h at vertical angle
        /// v, where V is the vertical angle count.
        /// </summary>
        static public IESMesh Create(IESData ies)
        {
            // Find normalization factor - the maximum candela value stored in this profile.
            float min = Single.MaxValue;
            float max = Single.MinValue;
            float avg = 0.0f;

            foreach(var elem in ies.candelas)
            {
                foreach(var e2 in elem)
                {
                    if (e2 < min) min = e2;
                    if (e2 > max) max = e2;
                    avg += e2 / (ies.horizontal_angles.Length * ies.vertical_angles.Length);
                }
            }
            IESMesh mesh = new IESMesh();

            uint n = 0;

            // Column count: Isotropic uses 180 steps of 2 degrees around the full circle; Quarter
            // and Half repeat the stored angles four and two times; Asymmetric uses them once.
            switch(ies.symmetry)
            {
                case IESSymmetry.Isotropic:
                    n = 180;
                    break;
                case IESSymmetry.Quarter:
                    n = 4 * (uint)ies.horizontal_angles.Length;
                    break;
                case IESSymmetry.Half:
                    n = 2 * (uint)ies.horizontal_angles.Length;
                    break;
                case IESSymmetry.Asymmetric:
                    n = (uint)ies.horizontal_angles.Length;
                    break;
            }

            // Add vertices
            mesh.vertices = new Vec3f[n * ies.vertical_angles.Length];
            // One quad of four indices joins each column to the next below each vertex but the
            // top one; the last column joins the first to close the seam.
            mesh.faces = new int[4 * n * Math.Max(ies.vertical_angles.Length - 1, 0)];
            uint track = 0;
            for(int h=0; h<n; h++)
            {
                float hangle;
                int hindex = 0;
                // An isotropic profile has a single candela row, so every column reads row 0.
                if (ies.symmetry == IESSymmetry.Isotropic)
                {
                    hangle = degree_to_rad * (h * 2.0f);
                    hindex = 0;
                }
                else
                {
                    // copy_index is the repetition of the stored angles that this column belongs
                    // to, and hindex is the stored angle within it.
                    int copy_index = h / ies.horizontal_angles.Length;

                    hindex = h % ies.horizontal_angles.Length;

                    hangle = ies.horizontal_angles[hindex];

                    // In odd Half copies the candela row is read in reverse, while the angle,
                    // taken before the reversal, is offset: for type C with angles 0, 90, 180,
                    // columns 3, 4 and 5 get 180, 270 and 360 degrees and read rows 180, 90 and 0.
                    if (ies.symmetry == IESSymmetry.Half &&
                        (copy_index % 2) == 1)
                    {
                        hindex = ies.horizontal_angles.Length - 1 - hindex;

                        if (ies.type == IESType.C)
                        {
                            hangle = 180.0f + hangle;
                        }
                        else
                        {
                            hangle = 180.0f - hangle;
                        }
                    }
                    else if (ies.symmetry == IESSymmetry.Quarter)
                    {
                        // Quarter copies alternate direction so that the angles keep rising:
                        // stored 0, 45, 90 give columns at 0, 45, 90, 90, 135, 180, 180, 225, 270,
                        // 270, 315 and 360 degrees.
                        if ((copy_index % 2) == 1)
                        {
                            // flip the number
                            hindex = ies.horizontal_angles.Length - 1 - hindex;
                        }

                        hangle = ies.horizontal_angles[hindex];

                        if (copy_index == 1)
                        {
                            hangle = 180.0f - hangle;
                        }

                        if (copy_index == 2)
                        {
                            hangle = 180.0f + hangle;
                        }

                        if (copy_index == 3)
                        {
                            hangle = 360.0f - hangle;
                        }
                    }

                    hangle = degree_to_rad * hangle;
                }

                for (int v=0; v<ies.vertical_angles.Length; v++)
                {
                    float vangle = degree_to_rad * ies.vertical_angles[v];
                    // Dividing by the grid maximum puts the brightest direction at distance 1 from
                    // the origin.
                    float fac = ies.candelas[hindex][v] / max;
                    Vec3f final = new Vec3f();
                    // Type B treats the horizontal angle as the angle from the z axis and the
                    // vertical angle as the turn around it; types A and C swap those roles.
                    if (ies.type == IESType.B)
                    {
                        final.x = fac*(float)Math.Sin(hangle) * (float)Math.Cos(vangle);
                        final.y = fac*(float)Math.Sin(hangle) * (float)Math.Sin(vangle);
                        final.z = fac * (float)Math.Cos(hangle);
                    }
                    else
                    {
                        final.x = fac * (float)Math.Sin(vangle) * (float)Math.Cos(hangle);
                        final.y = fac * (float)Math.Sin(vangle) * (float)Math.Sin(hangle);
                        final.z = fac * (float)Math.Cos(vangle);
                    }
                    mesh.vertices[track++] = final;
                }
            }

            int face_track = 0;
            int quad = 0;
            // Every column except the last joins the next one: with 3 vertical angles, vertex 0
            // starts the quad 0, 1, 4, 3.
            for (face_track=0; face_track<mesh.vertices.Length - ies.vertical_angles.Length; face_track++)
            {
                // The top vertex of a column starts no quad.
                if ((face_track + 1) % ies.vertical_angles.Length == 0)
                    continue;
                mesh.faces[quad * 4 + 0] = face_track;
                mesh.faces[quad * 4 + 1] = face_track + 1;
                mesh.faces[quad * 4 + 2] = face_track + ies.vertical_angles.Length + 1;
                mesh.faces[quad * 4 + 3] = face_track + ies.vertical_angles.Length;
                quad++;
            }

            // face_track is now the first vertex of the last column, which joins column 0.
            for (int v=0; v<ies.vertical_angles.Length - 1; v++)
            {
                // With 3 vertical angles and n columns, the first seam quad is 3(n-1), 3(n-1)+1,
                // 1, 0.
                mesh.faces[(quad + v) * 4 + 0] = face_track + v;
                mesh.faces[(quad + v) * 4 + 1] = face_track + v + 1;
                mesh.faces[(quad + v) * 4 + 2] = v + 1;
                mesh.faces[(quad + v) * 4 + 3] = v;
            }

            return mesh;
        }
    }
}
