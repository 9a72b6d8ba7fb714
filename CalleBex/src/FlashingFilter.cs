using System;
using System.Collections.Generic;
using System.Linq;

namespace CalleBex
{
    // Cadena de filtros el catalogo de flashing. Cada llamada a un Set()
    // refina `Matches()`, y los Available*() de abajo leen la lista resultante
    // para calcular qué opciones siguen siendo válidas en cada dropdown.
    //
    // Para Height y TopAngle, además del filtro principal hay dos opciones
    // paralelas: el dropdown con dimensiones estandarizadas y un "Personalizado"
    // que deja al usuario elegir cualquier valor dentro del rango de la
    // variante customizable (`IsCustomizable`). `HeightIsCustom` y
    // `TopAngleIsCustom` controlan cuál de las dos opciones está activa.
    public sealed class FlashingFilter
    {
        public double? MaterialThicknessMm { get; set; }
        public string FlashingType { get; set; }
        public double? TopAngleDeg { get; set; }
        public double? HeightMm { get; set; }
        public string ColorName { get; set; }
        public bool HeightIsCustom { get; set; }
        public bool TopAngleIsCustom { get; set; }

        public IReadOnlyList<FlashingProduct> Matches()
        {
            return Matches(ignore: null);
        }

        /// <summary>
        /// Each axis filter is skipped when it is the `ignore` axis. A dropdown therefore lists
        /// what the other selections still allow, not just the current value. Passing null applies
        /// every axis.
        /// </summary>
        private IReadOnlyList<FlashingProduct> Matches(FilterField? ignore)
        {
            IEnumerable<FlashingProduct> query = FlashingCatalog.Products;

            if (ignore != FilterField.MaterialThickness && MaterialThicknessMm.HasValue)
            {
                // The 1e-9 tolerance is in effect an exact match, so catalogue values must equal
                // the selected number.
                query = query.Where(p => NearlyEqual(p.MaterialThicknessMm, MaterialThicknessMm.Value));
            }
            if (ignore != FilterField.FlashingType && !string.IsNullOrWhiteSpace(FlashingType))
            {
                query = query.Where(p => string.Equals(p.FlashingType, FlashingType, StringComparison.OrdinalIgnoreCase));
            }
            // In custom angle mode the angle is not filtered here at all. Products with no top
            // angle pass any selected angle.
            if (ignore != FilterField.TopAngle && !TopAngleIsCustom && TopAngleDeg.HasValue)
            {
                query = query.Where(p => !p.TopAngleDeg.HasValue || NearlyEqual(p.TopAngleDeg.Value, TopAngleDeg.Value));
            }
            if (ignore != FilterField.Height)
            {
                // Custom height ignores `HeightMm` and keeps only customizable products. A
                // selected standard height also drops every product without a height, unlike the
                // top angle rule above.
                if (HeightIsCustom)
                {
                    query = query.Where(p => p.IsCustomizable);
                }
                else if (HeightMm.HasValue)
                {
                    query = query.Where(p => p.HeightMm.HasValue && NearlyEqual(p.HeightMm.Value, HeightMm.Value));
                }
            }
            if (ignore != FilterField.Color && !string.IsNullOrWhiteSpace(ColorName))
            {
                query = query.Where(p => string.Equals(p.ColorName, ColorName, StringComparison.OrdinalIgnoreCase));
            }

            return query.ToList();
        }

        // Opciones disponibles para cada nivel, en el orden en que la UI los
        // muestra. Cada uno aplica el filtro completo menos ese nivel.

        public IReadOnlyList<double> AvailableMaterialThicknesses()
        {
            return Matches(FilterField.MaterialThickness)
                .Select(p => p.MaterialThicknessMm)
                .Distinct()
                .OrderBy(v => v)
                .ToList();
        }

        public IReadOnlyList<string> AvailableFlashingTypes()
        {
            return Matches(FilterField.FlashingType)
                .Select(p => p.FlashingType)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(v => v, StringComparer.Ordinal)
                .ToList();
        }

        public IReadOnlyList<double> AvailableTopAngles()
        {
            return Matches(FilterField.TopAngle)
                .Where(p => p.TopAngleDeg.HasValue)
                .Select(p => p.TopAngleDeg.Value)
                .Distinct()
                .OrderBy(v => v)
                .ToList();
        }

        public IReadOnlyList<double> AvailableHeights()
        {
            return Matches(FilterField.Height)
                .Where(p => p.HeightMm.HasValue)
                .Select(p => p.HeightMm.Value)
                .Distinct()
                .OrderBy(v => v)
                .ToList();
        }

        /// <summary>
        /// Colours are not sorted, so they keep the order in which they first appear in the
        /// catalogue.
        /// </summary>
        public IReadOnlyList<string> AvailableColors()
        {
            return Matches(FilterField.Color)
                .Select(p => p.ColorName)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct()
                .ToList();
        }

        // La opción "Personalizado" de altura / ángulo superior debe
        // aparecer cuando hay al menos un producto entre los candidatos
        // (los que matchean todo excepto el eje del dropdown) que SEA
        // customizable.
        public bool HeightCustomAvailable()
        {
            return Matches(FilterField.Height).Any(p => p.IsCustomizable);
        }

        public bool TopAngleCustomAvailable()
        {
            return Matches(FilterField.TopAngle).Any(p => p.IsCustomizable);
        }

        // El rango de altura custom es siempre 10 mm..(tipo total − 35 mm).
        // El tipo se deriva del primer match customizable del filtro de
        // Height.
        public (double Min, double Max)? CustomHeightRange()
        {
            // Only the first customizable candidate sets the range; other customizable types don't
            // widen it. Example: type digits 120 give (10, 85).
            double? typeLengthMm = Matches(FilterField.Height).FirstOrDefault(p => p.IsCustomizable)?.TypeLengthMm;
            if (!typeLengthMm.HasValue)
            {
                return null;
            }

            double max = typeLengthMm.Value - 35.0;
            // A max at or below the 10 mm floor means the type length is 45 mm or less.
            if (max <= 10.0)
            {
                // Tipo tan chico (<= 45 mm) que el upper margin se lo come
                // entero — no tiene sentido ofrecer un rango custom.
                return null;
            }
            return (10.0, max);
        }

        // El rango de ángulo superior custom va del menor al mayor ángulo
        // del catálogo para el resto del filtro.
        public (double Min, double Max)? CustomTopAngleRange()
        {
            // Null when no candidate has a top angle. Example: catalogue angles 90, 110 and 135
            // give (90, 135).
            return RangeOf(TopAnglesInScope());
        }

        // Valores del catálogo para el resto del filtro (todo excepto el
        // eje propio).
        private IReadOnlyList<double> HeightsInScope()
        {
            return Matches(FilterField.Height)
                .Where(p => p.HeightMm.HasValue)
                .Select(p => p.HeightMm.Value)
                .ToList();
        }

        private IReadOnlyList<double> TopAnglesInScope()
        {
            return Matches(FilterField.TopAngle)
                .Where(p => p.TopAngleDeg.HasValue)
                .Select(p => p.TopAngleDeg.Value)
                .ToList();
        }

        private static (double Min, double Max)? RangeOf(IReadOnlyList<double> values)
        {
            if (values == null || values.Count == 0)
            {
                return null;
            }
            return (values.Min(), values.Max());
        }

        // Al usar los dropdowns, se prioriza la variante con altura /
        // Ángulo superior estándar. Los productos customizables sólo se
        // consideran cuando el filtro de altura o Ángulo superior está en
        // modo "custom".
        public FlashingProduct ResolveProduct()
        {
            IReadOnlyList<FlashingProduct> matches = Matches();
            // In custom mode only a customizable product is accepted. With none this returns null
            // rather than falling back to a standard part.
            if (HeightIsCustom || TopAngleIsCustom)
            {
                return matches.FirstOrDefault(p => p.IsCustomizable);
            }
            // A single match is returned as is, even if it is customizable.
            if (matches.Count == 1)
            {
                return matches[0];
            }

            // The `IsDefault` fallback is reached only when every match is customizable. An empty
            // match list gives null.
            FlashingProduct standard = matches.FirstOrDefault(p => !p.IsCustomizable);
            return standard
                ?? matches.FirstOrDefault(p => p.IsDefault)
                ?? matches.FirstOrDefault();
        }

        public void Reset()
        {
            MaterialThicknessMm = null;
            FlashingType = null;
            TopAngleDeg = null;
            HeightMm = null;
            ColorName = null;
            // Clearing the custom flags matters, because a leftover `HeightIsCustom` would keep
            // restricting matches to customizable products after a reset.
            HeightIsCustom = false;
            TopAngleIsCustom = false;
        }

        private static bool NearlyEqual(double a, double b)
        {
            return Math.Abs(a - b) < 1e-9;
        }

        private enum FilterField
        {
            MaterialThickness,
            FlashingType,
            TopAngle,
            Height,
            Color,
        }
    }
}
