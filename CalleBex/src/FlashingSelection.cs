using System;
using System.Globalization;

namespace CalleBex
{
    // Selección de flashing para un edge.
    //
    // `ProductId` referencia al producto en FlashingCatalog. `MaterialMark`
    // permite override por edge (por defecto se deriva del producto).
    // `CustomHeightMm` SÓLO se guarda cuando el producto es customizable.
    // Para pieza estándar la source of truth es siempre la altura del
    // producto del catálogo.
    public sealed class FlashingSelection
    {
        public string ProductId { get; init; }
        public string MaterialMark { get; init; }
        public double? CustomHeightMm { get; init; }

        // Devuelve la altura custom si existe; si no, la altura del
        // producto seleccionado.
        public double? EffectiveHeightMm(FlashingProduct product)
        {
            // The custom height wins. With no custom value and a null product the result is null.
            return CustomHeightMm ?? product?.HeightMm;
        }

        // Construye un selection desde un producto resuelto. Si el producto es
        // estándar (IsCustomizable = false) se queda sin valor custom.
        public static FlashingSelection From(
            FlashingProduct product,
            string materialMark = null,
            double? customHeightMm = null)
        {
            if (product == null)
            {
                return null;
            }

            return new FlashingSelection
            {
                ProductId = product.ProductId,
                MaterialMark = string.IsNullOrWhiteSpace(materialMark)
                    ? product.ColorMark
                    : materialMark,
                CustomHeightMm = product.IsCustomizable ? customHeightMm : null,
            };
        }

        // Mismo shape de label que FlashingProduct.DisplayLabel pero leyendo
        // la altura custom cuando aplica: formato
        // "TIPO - V:Xmm ALTURA ta: ANGULO° COLOR - CODIGO".
        public string DisplayLabel(FlashingProduct product)
        {
            if (product == null)
            {
                // Without a product the label falls back to the bare id, or to an empty string.
                return ProductId ?? string.Empty;
            }

            string material = FormatMm(product.MaterialThicknessMm);
            double? height = EffectiveHeightMm(product);
            // Cuando la pieza es custom se muestra el valor en mm en lugar
            // del `product.HeightName`.
            string heightText = height.HasValue
                ? " " + (CustomHeightMm.HasValue
                    ? FormatMm(height.Value) + "mm"
                    : product.HeightName)
                : string.Empty;
            double? topAngle = product.TopAngleDeg;
            string angle = topAngle.HasValue
                ? " ta: " + FormatMm(topAngle.Value) + "°"
                : string.Empty;
            string colorTag = (product.ColorName ?? string.Empty).ToUpperInvariant();

            return $"{product.FlashingType} - V:{material}mm{heightText}{angle} {colorTag} - {product.ProductId}";
        }

        private static string FormatMm(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', ',');
        }
    }
}
