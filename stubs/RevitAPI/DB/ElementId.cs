// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// ElementId, ForgeTypeId and the unit helpers (internal units: feet, radians).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long id) { Value = id; }
        public ElementId(int id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }

        public long Value { get; }

        public static ElementId InvalidElementId { get; } = new ElementId(-1L);

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() { TypeId = string.Empty; }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }

        public string TypeId { get; }

        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;

        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Centimeters { get; } = new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.1");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId SquareFeet { get; } = new ForgeTypeId("autodesk.unit.unit:squareFeet-1.0.1");
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId CubicFeet { get; } = new ForgeTypeId("autodesk.unit.unit:cubicFeet-1.0.1");
        public static ForgeTypeId CubicMeters { get; } = new ForgeTypeId("autodesk.unit.unit:cubicMeters-1.0.1");
        public static ForgeTypeId Radians { get; } = new ForgeTypeId("autodesk.unit.unit:radians-1.0.1");
        public static ForgeTypeId Degrees { get; } = new ForgeTypeId("autodesk.unit.unit:degrees-1.0.1");
        public static ForgeTypeId General { get; } = new ForgeTypeId("autodesk.unit.unit:general-1.0.1");
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec:number-2.0.0");
        public static ForgeTypeId Int { get; } = new ForgeTypeId("autodesk.spec:int-2.0.0");

        public static class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:text-2.0.0");
        }

        public static class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:yesNo-2.0.0");
        }

        public static class Reference
        {
            public static ForgeTypeId Material { get; } = new ForgeTypeId("autodesk.spec.aec:material-2.0.0");
        }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
        public static ForgeTypeId Constraints { get; } = new ForgeTypeId("autodesk.parameter.group:constraints-1.0.0");
    }

    public static class UnitUtils
    {
        // Size of one unit expressed in internal units (feet, square feet, cubic feet, radians).
        private static readonly Dictionary<ForgeTypeId, double> UnitSize = new Dictionary<ForgeTypeId, double>
        {
            { UnitTypeId.Feet, 1.0 },
            { UnitTypeId.Millimeters, 1.0 / 304.8 },
            { UnitTypeId.Centimeters, 1.0 / 30.48 },
            { UnitTypeId.Meters, 1.0 / 0.3048 },
            { UnitTypeId.SquareFeet, 1.0 },
            { UnitTypeId.SquareMeters, 1.0 / (0.3048 * 0.3048) },
            { UnitTypeId.CubicFeet, 1.0 },
            { UnitTypeId.CubicMeters, 1.0 / (0.3048 * 0.3048 * 0.3048) },
            { UnitTypeId.Radians, 1.0 },
            { UnitTypeId.Degrees, Math.PI / 180.0 },
            { UnitTypeId.General, 1.0 },
        };

        /// <summary>
        /// Only the eleven units listed convert; any other throws an ArgumentException, while Revit
        /// converts every measurable unit.
        /// </summary>
        private static double Size(ForgeTypeId unitTypeId)
        {
            if (unitTypeId is null || !UnitSize.TryGetValue(unitTypeId, out double size))
                throw new ArgumentException("Unknown unit: " + unitTypeId, nameof(unitTypeId));
            return size;
        }

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * Size(unitTypeId);

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / Size(unitTypeId);

        /// <summary>
        /// False for every unit not listed, unlike Revit, where it is true for any unit.
        /// </summary>
        public static bool IsUnit(ForgeTypeId typeId) => typeId is not null && UnitSize.ContainsKey(typeId);
    }

    /// <summary>Display units of a document (metric defaults).</summary>
    public class Units
    {
        private readonly Dictionary<ForgeTypeId, ForgeTypeId> _units = new Dictionary<ForgeTypeId, ForgeTypeId>
        {
            { SpecTypeId.Length, UnitTypeId.Millimeters },
            { SpecTypeId.Area, UnitTypeId.SquareMeters },
            { SpecTypeId.Volume, UnitTypeId.CubicMeters },
            { SpecTypeId.Angle, UnitTypeId.Degrees },
        };

        internal ForgeTypeId UnitFor(ForgeTypeId specTypeId) =>
            specTypeId is not null && _units.TryGetValue(specTypeId, out var unit) ? unit : UnitTypeId.General;
    }

    public static class UnitFormatUtils
    {
        /// <summary>
        /// Precision and symbols are fixed here, with whole millimetres shown without a symbol and
        /// two decimals otherwise; Revit takes them from the FormatOptions held in units.
        /// </summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
        {
            var unit = units.UnitFor(specTypeId);
            double shown = UnitUtils.ConvertFromInternalUnits(value, unit);
            if (unit == UnitTypeId.Millimeters)
                return shown.ToString("0", CultureInfo.CurrentCulture);
            string text = shown.ToString("0.00", CultureInfo.CurrentCulture);
            if (unit == UnitTypeId.Degrees) return text + "°";
            if (unit == UnitTypeId.SquareMeters) return forEditing ? text : text + " m²";
            if (unit == UnitTypeId.CubicMeters) return forEditing ? text : text + " m³";
            return text;
        }

        internal static bool TryParse(Units units, ForgeTypeId specTypeId, string text, out double value)
        {
            value = 0;
            if (text == null) return false;
            string t = text.Trim().TrimEnd('°', '²', '³').Replace("mm", "").Replace("m", "").Trim();
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out double shown)
                && !double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out shown))
                return false;
            value = UnitUtils.ConvertToInternalUnits(shown, units.UnitFor(specTypeId));
            return true;
        }
    }
}
