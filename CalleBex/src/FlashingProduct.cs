/*
 * Holds one immutable flashing catalog entry, whose init-only properties are set once when the
 * product is built. It also derives two values from them. DisplayLabel joins thickness, height
 * name, top angle, color and id into a single label. TypeLengthMm reads the leading number out of
 * FlashingType, which FlashingFilter.CustomHeightRange uses to bound custom heights.
 */
using System;
using System.Globalization;

namespace CalleBex
{
    // Producto del catálogo de flashing. `IsCustomizable` marca la variante
    // cuya altura / ángulo superior puede elegir el usuario; las demás
    // exponen las Alturas del catálogo estándar.
    public sealed class FlashingProduct
    {
        public string ProductId { get; init; }
        public string Nobb { get; init; }
        public double MaterialThicknessMm { get; init; }
        public string FlashingType { get; init; }
        public double TotalWidthMm { get; init; }
        public double LengthMm { get; init; }
        public bool IsCustomizable { get; init; }
        public double? HeightMm { get; init; }
        public string HeightName { get; init; }
        public double? TopAngleDeg { get; init; }
        public string ColorName { get; init; }
        public string ColorMark { get; init; }
        public bool IsDefault { get; init; }

        public string DisplayLabel
        {
            get
            {
                string material = FormatMm(MaterialThicknessMm);
                // An empty or whitespace HeightName drops the height part entirely, leading space
                // included, so no double space appears.
                string height = string.IsNullOrWhiteSpace(HeightName)
                    ? string.Empty
                    : " " + HeightName;
                string angle = TopAngleDeg.HasValue
                    ? " ta: " + FormatMm(TopAngleDeg.Value) + "°"
                    : string.Empty;
                // A null color still leaves the space before " - ", so the label then contains two
                // spaces there.
                string colorTag = (ColorName ?? string.Empty).ToUpperInvariant();

                // Formato: "TIPO - V:Xmm ALTURA ta: ANGULO° COLOR - CODIGO".
                // La altura y el ángulo sólo aparecen cuando el catálogo los
                // trae.
                return $"{FlashingType} - V:{material}mm{height}{angle} {colorTag} - {ProductId}";
            }
        }

        public double? TypeLengthMm
        {
            get
            {
                if (string.IsNullOrWhiteSpace(FlashingType))
                {
                    return null;
                }

                // Skips every non-digit prefix; a type such as "T150X" starts its digits at index
                // 1.
                int digitStart = 0;
                while (digitStart < FlashingType.Length && !char.IsDigit(FlashingType[digitStart]))
                {
                    digitStart++;
                }

                if (digitStart >= FlashingType.Length)
                {
                    return null;
                }

                int digitEnd = digitStart;
                // Stops at the first non-digit, so a decimal separator ends the number: "1,5"
                // yields 1 and "T150X" yields 150.
                while (digitEnd < FlashingType.Length && char.IsDigit(FlashingType[digitEnd]))
                {
                    digitEnd++;
                }

                if (!double.TryParse(
                    FlashingType.Substring(digitStart, digitEnd - digitStart),
                    out double value))
                {
                    return null;
                }

                return value;
            }
        }

        private static string FormatMm(double value)
        {
            // Gives at most three decimals with trailing zeros dropped and always uses a comma
            // separator: 0.55 gives "0,55" and 1.0 gives "1".
            return value.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', ',');
        }
    }
}
