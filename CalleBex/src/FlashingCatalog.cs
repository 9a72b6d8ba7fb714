/*
 * Loads a table of flashing products once, on first access, from a CSV text resource embedded in
 * the assembly, and serves lookups and distinct value lists over it. LoadProducts gets the text
 * from ReadEmbeddedCsv, skips the first line as a header and turns each other line into a
 * FlashingProduct through ParseRow, which uses ParseDouble, ParseBool and ColorMarkFor on the
 * cells. Every list property and FindById go through Products, so whichever is touched first
 * triggers the load, and the derived lists are rebuilt on each read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CalleBex
{
    /// <summary>
    /// Immutable catalogue of flashing products from NOBB data.
    /// Reads flashing_types.csv embedded in the assembly.
    /// </summary>
    public static class FlashingCatalog
    {
        private const string ResourceLogicalName = "CalleBex.Resources.FlashingCatalog.flashing_types.csv";
        /// <summary>
        /// Lazy defers parsing to the first read of Products and, in its default thread-safety
        /// mode, runs LoadProducts once even under concurrent first access; an exception thrown
        /// inside LoadProducts is cached and rethrown on later reads.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<FlashingProduct>> _products =
            new Lazy<IReadOnlyList<FlashingProduct>>(LoadProducts);

        /// <summary>
        /// Case-insensitive map from a catalogue colour name to its mark; "custom colour" maps to
        /// null, so ColorMarkFor returns the same null for it as for an unknown name.
        /// </summary>
        private static readonly Dictionary<string, string> ColorNameToMark =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "uncoated aluminium", "GMA.01" },
                { "black", "GMA.02" },
                { "matte black", "GMA.09" },
                { "white", "GMA.03" },
                { "light grey", "GMA.04" },
                { "dark grey", "GMA.05" },
                { "brown", "GMA.06" },
                { "red", "GMA.07" },
                { "silver metallic", "GMA.08" },
                { "custom colour", null },
            };

        public static IReadOnlyList<FlashingProduct> Products => _products.Value;

        public static string ColorMarkFor(string colorName)
        {
            // Trims before lookup, so " Black " yields GMA.02; null, blank or unlisted names yield
            // null.
            if (string.IsNullOrWhiteSpace(colorName)) return null;
            return ColorNameToMark.TryGetValue(colorName.Trim(), out var mark) ? mark : null;
        }

        /// <summary>Distinct thickness values sorted ascending.</summary>
        public static IReadOnlyList<double> MaterialThicknesses =>
            Products.Select(p => p.MaterialThicknessMm).Distinct().OrderBy(v => v).ToList();

        /// <summary>Distinct flashing type names sorted alphabetically.</summary>
        public static IReadOnlyList<string> FlashingTypes =>
            Products.Select(p => p.FlashingType).Distinct().OrderBy(v => v, StringComparer.Ordinal).ToList();

        /// <summary>Distinct non-null top angles sorted ascending.</summary>
        public static IReadOnlyList<double> TopAngles =>
            Products.Where(p => p.TopAngleDeg.HasValue)
                    .Select(p => p.TopAngleDeg!.Value)
                    .Distinct()
                    .OrderBy(v => v)
                    .ToList();

        /// <summary>Distinct non-empty colour names.</summary>
        public static IReadOnlyList<string> ColorNames =>
            Products.Select(p => p.ColorName)
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .Distinct()
                    .ToList();

        /// <summary>The product flagged as IsDefault, or null if none flagged.</summary>
        public static FlashingProduct Default => Products.FirstOrDefault(p => p.IsDefault);

        /// <summary>Find product by ID, case-insensitive.</summary>
        public static FlashingProduct FindById(string productId)
        {
            // Blank IDs return null without scanning; otherwise the first product whose ID matches
            // after trimming, ignoring case, wins, so a duplicate ID later in the file is never
            // returned.
            if (string.IsNullOrWhiteSpace(productId)) return null;
            return Products.FirstOrDefault(p => string.Equals(p.ProductId, productId.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // ── CSV loading ────────────────────────────────────────────────────────

        private static IReadOnlyList<FlashingProduct> LoadProducts()
        {
            // Resource name: CalleBex.Resources.FlashingCatalog.flashing_types.csv
            string csv = ReadEmbeddedCsv();
            if (string.IsNullOrWhiteSpace(csv))
                return new List<FlashingProduct>();

            var list = new List<FlashingProduct>();
            // Turns CRLF and lone CR into LF before splitting, so any line-ending style gives the
            // same rows; a trailing newline leaves an empty last element that the blank check
            // drops.
            string[] lines = csv.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

            for (int i = 1; i < lines.Length; i++)  // skip header
            {
                string line = lines[i];
                if (string.IsNullOrWhiteSpace(line)) continue;
                var p = ParseRow(line);
                if (p != null) list.Add(p);
            }

            return list;
        }

        private static FlashingProduct ParseRow(string line)
        {
            // Columns:
            // product_id,nobb_nr,material_thickness_mm,flashing_type,
            // total_width_mm,length_mm,customizable,height_mm,height_name,
            // top_angle_deg,color_name,is_default
            var cols = line.Split(',');
            // Splits on every comma without quote handling, so a row needs at least 12 cells;
            // shorter rows are dropped silently and extra trailing cells are ignored.
            if (cols.Length < 12) return null;

            // Skip blank or malformed rows
            if (string.IsNullOrWhiteSpace(cols[0])) return null;

            string colorName = cols[10].Trim();

            // Width, length and thickness fall back to 0 when empty or unparseable, while height
            // and top angle stay null so TopAngles can leave them out; the two flags are true only
            // for the text true.
            return new FlashingProduct
            {
                ProductId = cols[0].Trim(),
                Nobb = cols[1].Trim(),
                MaterialThicknessMm = ParseDouble(cols[2]) ?? 0,
                FlashingType = cols[3].Trim(),
                TotalWidthMm = ParseDouble(cols[4]) ?? 0,
                LengthMm = ParseDouble(cols[5]) ?? 0,
                IsCustomizable = ParseBool(cols[6]),
                HeightMm = ParseDouble(cols[7]),
                HeightName = string.IsNullOrWhiteSpace(cols[8]) ? null : cols[8].Trim(),
                TopAngleDeg = ParseDouble(cols[9]),
                ColorName = colorName,
                ColorMark = ColorMarkFor(colorName),
                IsDefault = ParseBool(cols[11])
            };
        }

        private static double? ParseDouble(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Some cells use comma as decimal separator — normalise
            s = s.Trim().Replace(',', '.');
            // Invariant culture keeps parsing independent of the machine locale; for example " 0.7
            // " becomes 0.7, while "abc" gives null.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
                ? d : (double?)null;
        }

        private static bool ParseBool(string s) =>
            !string.IsNullOrWhiteSpace(s) && s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);

        private static string ReadEmbeddedCsv()
        {
            var asm = typeof(FlashingCatalog).Assembly;
            // Try primary logical name first
            using (var s = asm.GetManifestResourceStream(ResourceLogicalName))
            {
                // GetManifestResourceStream returns null when the name is absent, which is the
                // signal to try the suffix search below.
                if (s != null)
                    using (var r = new StreamReader(s)) return r.ReadToEnd();
            }
            // Fall back: search for any resource ending with the filename
            string match = asm.GetManifestResourceNames()
                              .FirstOrDefault(n => n.EndsWith("flashing_types.csv", StringComparison.OrdinalIgnoreCase));
            // When no resource name ends with the file name, null flows back and LoadProducts
            // yields an empty catalogue.
            if (match == null) return null;
            using (var s = asm.GetManifestResourceStream(match))
            using (var r = new StreamReader(s)) return r.ReadToEnd();
        }
    }
}
