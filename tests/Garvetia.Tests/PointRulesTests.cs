/*
 * Checks the drain point clearance and the high point absorption read from GarvetiaConfig, and the
 * text key built for a high point window. Each config test calls DetachOwner before setting a
 * value, so it starts from settings that belong to no document. Distances are in metres in the
 * settings and in feet in the code, converted with FeetPerMeter.
 */
using System.Globalization;
using System.Reflection;
using CalleBex;
using Xunit;

namespace Garvetia.Tests
{
    [Collection("Garvetia session state")]
    public class PointRulesTests
    {
        private const double FeetPerMeter = 1.0 / 0.3048;

        /// <summary>
        /// Reaches the non-public BuildHighPointWindowKey by reflection; if that method is renamed,
        /// GetMethod returns null and the tests fail.
        /// </summary>
        private static string WindowKey(double lo, double hi, bool wraps) =>
            (string)typeof(GutterRunMetrics)
                .GetMethod("BuildHighPointWindowKey", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { lo, hi, wraps });

        [Fact]
        public void DrainPointKeepsTheEndpointClearanceFromBothEnds()
        {
            GarvetiaConfig.DetachOwner();
            // With a 0.5 m clearance on a 10 ft edge, 0.5 × 3.2808 / 10 ≈ 0.164, so 0.05 is raised
            // to 0.164, 0.99 is lowered to 0.836 and 0.4 stays.
            double clearanceT = 0.5 * FeetPerMeter / 10.0;

            Assert.Equal(clearanceT, DrainPoint.ClampParameterToEndpointClearance(0.05, 10.0), 9);
            Assert.Equal(1.0 - clearanceT, DrainPoint.ClampParameterToEndpointClearance(0.99, 10.0), 9);
            Assert.Equal(0.4, DrainPoint.ClampParameterToEndpointClearance(0.4, 10.0), 9);
        }

        [Theory]
        [InlineData(3.0)]
        [InlineData(0.0)]
        public void DrainPointIsCentredOnAnEdgeTooShortForTheClearance(double edgeLengthFeet)
        {
            GarvetiaConfig.DetachOwner();

            // Two clearances of 0.5 m need about 3.28 ft, more than 3 ft or 0 ft, so the parameter
            // goes to the middle whatever was asked.
            Assert.Equal(0.5, DrainPoint.ClampParameterToEndpointClearance(0.1, edgeLengthFeet));
        }

        [Fact]
        public void DrainPointClearanceFollowsTheSetting()
        {
            GarvetiaConfig.DetachOwner();
            GarvetiaConfig.Params.DrainPointEndpointClearance.Value = "1";

            Assert.Equal(FeetPerMeter / 10.0, DrainPoint.ClampParameterToEndpointClearance(0.0, 10.0), 9);
            // 2 x 1 m does not fit on a 6 ft edge.
            Assert.Equal(0.5, DrainPoint.ClampParameterToEndpointClearance(0.0, 6.0));
        }

        [Theory]
        [InlineData("0.3", 0.5)]
        [InlineData("1.5", 1.5)]
        public void HighPointAbsorptionHasAFloorOfHalfAMetre(string stored, double expectedMeters)
        {
            GarvetiaConfig.DetachOwner();
            GarvetiaConfig.Params.HighPointAbsorption.Value = stored;

            // "0.3" is raised to the 0.5 m floor, while 1.5 m passes unchanged.
            Assert.Equal(expectedMeters * FeetPerMeter, GarvetiaConfig.HighPointAbsorptionFeet, 9);
        }

        [Fact]
        public void HighPointWindowKeyIsTheSameOnEveryLocale()
        {
            var previous = CultureInfo.CurrentCulture;
            try
            {
                // nb-NO writes decimals with a comma, so matching these dotted keys shows the key
                // is formatted the same on every culture; the finally block restores the culture
                // for the tests that follow.
                CultureInfo.CurrentCulture = new CultureInfo("nb-NO");

                Assert.Equal("0.250000:0.750000", WindowKey(0.25, 0.75, false));
                Assert.Equal("wrap:0.900000:0.100000", WindowKey(0.9, 0.1, true));
            }
            finally
            {
                CultureInfo.CurrentCulture = previous;
            }
        }
    }
}
