/*
 * Tests parse small LM-63 photometric files built from one shared header. They check the parsed
 * angles, candela table, photometric type, symmetry and parse errors, and the mesh IESMesh builds
 * from the data.
 */
using System;
using Ocean.Core;
using Xunit;

namespace Ocean.Tests
{
    public class IesTests
    {
        /// <summary>
        /// The header stops within the first numeric line (one lamp, 1000 lumens, multiplier 1).
        /// Each test appends the vertical and horizontal angle counts, the photometric type and the
        /// remaining fields.
        /// </summary>
        const string Header = "IESNA:LM-63-2002\n[TEST] sample\nTILT=NONE\n1 1000 1 ";

        [Fact]
        public void ParsedProfileBuildsANormalisedMesh()
        {
            var ies = IESData.Parse(Header + "3 1 1 2 0 0 0 1 1 100\n0 45 90\n0\n100 50 0\n");
            Assert.Equal(IESType.C, ies.type);
            Assert.Equal(IESSymmetry.Isotropic, ies.symmetry);
            Assert.Equal(new[] { 0f, 45f, 90f }, ies.vertical_angles);
            // candelas is indexed by horizontal angle, then vertical, so [0][1] is the 45° value,
            // 50.
            Assert.Equal(50f, ies.candelas[0][1]);
            Assert.Equal(new[] { 0f, 1f, 0f }, ies.orientation.left.FloatBuffer);

            var mesh = IESMesh.Create(ies);
            // The mesh has 180 rings of three vertices, one vertex per vertical angle.
            Assert.Equal(180 * 3, mesh.vertices.Length);
            Assert.Equal(new[] { 0f, 0f, 1f }, mesh.vertices[0].FloatBuffer);
            // Radii are scaled so the 100 cd peak gives length 1 along +z and 50 cd gives 0.5.
            Assert.Equal(0.5f, mesh.vertices[1].Length, 5);
            // Each quad joins two neighbouring vertices of one ring to the matching pair of the
            // next. With two bands per ring, the third quad begins at ring 1.
            Assert.Equal(new[] { 0, 1, 4, 3 }, new ArraySegment<int>(mesh.faces, 0, 4));
            Assert.Equal(new[] { 3, 4, 7, 6 }, new ArraySegment<int>(mesh.faces, 8, 4));
            // The last ring, 537 to 539, wraps back to ring 0, giving 180 × 2 quads.
            Assert.Equal(new[] { 538, 539, 2, 1 }, new ArraySegment<int>(mesh.faces, mesh.faces.Length - 4, 4));
            Assert.Equal(4 * 180 * 2, mesh.faces.Length);
            Assert.All(mesh.faces, index => Assert.InRange(index, 0, mesh.vertices.Length - 1));
        }

        [Fact]
        public void DecimalsAreReadTheSameInEveryCulture()
        {
            // The values are written with a point and must still parse as 22.5 inside
            // DecimalComma.Run.
            DecimalComma.Run(() => Assert.Equal(new[] { 0f, 22.5f, 90f }, IESData.Parse(Header + "3 1 1 2 0 0 0 1 1 100\n0 22.5 90\n0\n100 50.5 0\n").vertical_angles));
        }

        [Fact]
        public void SymmetryTypeAndErrorsFollowTheHeader()
        {
            // Two horizontal angles ending at 90 give quarter symmetry; ending at 180, half.
            Assert.Equal(IESSymmetry.Quarter, IESData.Parse(Header + "1 2 1 2 0 0 0 1 1 100\n0\n0 90\n10 20\n").symmetry);
            Assert.Equal(IESSymmetry.Half, IESData.Parse(Header + "1 2 1 2 0 0 0 1 1 100\n0\n0 180\n10 20\n").symmetry);
            var typeB = IESData.Parse(Header + "1 2 2 2 0 0 0 1 1 100\n0\n0 90\n10 20\n");
            Assert.Equal(IESType.B, typeB.type);
            Assert.Equal(IESSymmetry.Half, typeB.symmetry);
            Assert.Equal(2 * 2, IESMesh.Create(typeB).vertices.Length);
            Assert.Null(IESData.Parse("no tilt line"));
            // Two horizontal angles need two candela values per row, so one value throws, as does
            // photometric type 4.
            Assert.Throws<Exception>(() => IESData.Parse(Header + "1 2 1 2 0 0 0 1 1 100\n0\n0 90\n10\n"));
            Assert.Throws<Exception>(() => IESData.Parse(Header + "1 1 4 2 0 0 0 1 1 100\n0\n0\n10\n"));
        }
    }
}
