/*
 * Checks two geometry checks on a picked gutter edge: the inward normal of a roof edge in plan,
 * and the validation of the picked element and its end points. Roof builds a flat slab inside a
 * Document so the calculator can read its solid, and the tests vary only the two points passed in.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using CalleBex;
using Xunit;

namespace Garvetia.Tests
{
    public class RoofEdgeTests
    {
        /// <summary>A flat 20 x 10 ft roof slab, 1 ft thick, with its top at 10 ft.</summary>
        private static FootPrintRoof Roof()
        {
            var doc = new Document("Roof");
            var roof = new FootPrintRoof();
            doc.AddElement(roof);
            // The footprint is at z = 9 and extruded 1 ft up, so the top face and the picked edges
            // are at z = 10.
            var footprint = new List<XYZ> { new XYZ(0, 0, 9), new XYZ(20, 0, 9), new XYZ(20, 10, 9), new XYZ(0, 10, 9) };
            roof.StandInGeometry = new GeometryElement(Solid.CreateExtrusion(footprint, new XYZ(0, 0, 1)));
            return roof;
        }

        [Theory]
        [InlineData(0, 0, 20, 0, 0, 1)]
        [InlineData(20, 0, 0, 0, 0, 1)]
        public void InwardNormalPointsIntoTheRoofWhicheverWayTheEdgeRuns(
            double x0, double y0, double x1, double y1, double expectedX, double expectedY)
        {
            // The edge along y = 0 has the roof on its +y side, so the inward normal is (0, 1)
            // whether the points run left to right or right to left.
            bool found = RoofEdgeNormalCalculator.TryComputeInwardNormal(
                Roof(), new XYZ(x0, y0, 10), new XYZ(x1, y1, 10), out double nx, out double ny);

            Assert.True(found);
            Assert.Equal(expectedX, nx, 9);
            Assert.Equal(expectedY, ny, 9);
        }

        [Fact]
        public void LineAcrossTheRoofHasNoInwardSide()
        {
            // A line along y = 5 runs through the middle with roof on both sides, so no inward
            // side can be chosen; the method returns false and sets both outputs to zero.
            bool found = RoofEdgeNormalCalculator.TryComputeInwardNormal(
                Roof(), new XYZ(0, 5, 10), new XYZ(20, 5, 10), out double nx, out double ny);

            Assert.False(found);
            Assert.Equal((0.0, 0.0), (nx, ny));
        }

        [Fact]
        public void RoofWithoutGeometryGivesNoNormal()
        {
            var doc = new Document("Empty roof");
            var roof = new FootPrintRoof();
            doc.AddElement(roof);

            // A roof added with no geometry makes the calculator return false.
            Assert.False(RoofEdgeNormalCalculator.TryComputeInwardNormal(
                roof, new XYZ(0, 0, 10), new XYZ(20, 0, 10), out _, out _));
        }

        [Theory]
        [InlineData(0, 0, 10, 20, 0, 10, GutterEdgeInvalidReason.None)]
        [InlineData(0, 0, 10, 20, 0, 10.5, GutterEdgeInvalidReason.SlopingEdge)]
        [InlineData(0, 0, 10, 0.1, 0, 13, GutterEdgeInvalidReason.VerticalEdge)]
        public void PickedEdgeMustBeHorizontal(double x0, double y0, double z0, double x1, double y1, double z1,
            GutterEdgeInvalidReason expected)
        {
            // The second row rises 0.5 ft over 20 ft and is rejected as sloping; the third rises 3
            // ft over 0.1 ft and counts as vertical instead.
            Assert.Equal(expected, GutterEdgeValidator.ValidatePick(Roof(), new XYZ(x0, y0, z0), new XYZ(x1, y1, z1)));
        }

        [Fact]
        public void PickedEdgeMustLieOnARoofOrWallOrSlab()
        {
            var doc = new Document("Lines");
            var line = new ModelCurve(Line.CreateBound(new XYZ(0, 0, 0), new XYZ(10, 0, 0)));
            doc.AddElement(line);

            // A model line is not a roof, wall or slab, and a null element gives the same reason
            // rather than an exception.
            Assert.Equal(GutterEdgeInvalidReason.InvalidCategory,
                GutterEdgeValidator.ValidatePick(line, new XYZ(0, 0, 0), new XYZ(10, 0, 0)));
            Assert.Equal(GutterEdgeInvalidReason.InvalidCategory,
                GutterEdgeValidator.ValidatePick(null, new XYZ(0, 0, 0), new XYZ(10, 0, 0)));
        }
    }
}
