using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CalleBex
{
    /// <summary>
    /// Resolves <see cref="FamilyLibrary"/> specs to the family types loaded in a document. A type
    /// whose "Type ID" type parameter equals the spec's TypeId wins; otherwise the type named
    /// FallbackTypeName in the family FallbackFamilyName is taken. Null means the family type is
    /// missing. Results are cached per document until InvalidateCache, or until the number of
    /// family types in the document changes (a family was loaded or removed).
    /// </summary>
    public static class FamilySymbolLibrary
    {
        public enum SpecResolutionStatus
        {
            ByTypeId,
            ByFallback,
            Missing
        }

        public sealed class SpecResolution
        {
            public FamilyTypeSpec Spec { get; set; }
            public SpecResolutionStatus Status { get; set; }
            public FamilySymbol Symbol { get; set; }
        }

        public sealed class ValidationResult
        {
            public List<SpecResolution> Entries { get; } = new List<SpecResolution>();
        }

        /// <summary>
        /// Counts distinct resolved family types: Warmed when their geometry was built, Skipped when
        /// inactive (an inactive type has no geometry until activated inside a transaction), Failed
        /// when reading the geometry threw or gave nothing.
        /// </summary>
        public sealed class PreWarmResult
        {
            public int Warmed { get; set; }
            public int Skipped { get; set; }
            public int Failed { get; set; }
        }

        private static int? _cacheDocKey;
        private static int _cacheSymbolCount = -1;
        private static readonly Dictionary<FamilyTypeSpec, SpecResolution> _cache = new Dictionary<FamilyTypeSpec, SpecResolution>();

        public static FamilySymbol ResolveGutterStraight(Document doc, string crossSection)
            => Resolve(doc, FamilyLibrary.GutterStraight(crossSection));

        public static FamilySymbol ResolveGutterDrainOutlet(Document doc, string gutterCrossSection, string downpipeCrossSection)
            => Resolve(doc, FamilyLibrary.GutterDrainOutlet(gutterCrossSection, downpipeCrossSection));

        public static FamilySymbol ResolveGutterEndcap(Document doc, string crossSection)
            => Resolve(doc, FamilyLibrary.GutterEndcap(crossSection));

        public static FamilySymbol ResolveGutterHighPoint(Document doc, string crossSection)
            => Resolve(doc, FamilyLibrary.GutterHighPoint(crossSection));

        /// <summary>
        /// isExternal is true for a GutterAngleConnector, the outer corner: it turns left along a
        /// run that keeps the roof on its left.
        /// </summary>
        public static FamilySymbol ResolveGutterCornerFixed(Document doc, string crossSection, int angleDegrees, bool isExternal)
            => Resolve(doc, FamilyLibrary.GutterCornerFixed(crossSection, angleDegrees, isExternal));

        /// <summary>
        /// One custom type serves every angle; the angle is written to the instance's "Angle_Input".
        /// </summary>
        public static FamilySymbol ResolveGutterCornerCustom(Document doc, string crossSection, double angleDegrees, bool isExternal)
            => Resolve(doc, FamilyLibrary.GutterCornerCustom(crossSection, isExternal));

        public static FamilySymbol ResolveDownpipe(Document doc, string crossSection)
            => Resolve(doc, FamilyLibrary.Downpipe(crossSection));

        public static FamilySymbol ResolveFlashing(Document doc, string flashingTypeId)
            => Resolve(doc, FamilyLibrary.Flashing(flashingTypeId));

        /// <summary>
        /// One entry per library spec, in library order.
        /// </summary>
        public static ValidationResult ValidateProject(Document doc)
        {
            var result = new ValidationResult();
            foreach (var spec in FamilyLibrary.All)
                result.Entries.Add(ResolveSpec(doc, spec));
            return result;
        }

        public static PreWarmResult PreWarmGeometryCache(Document doc)
        {
            var result = new PreWarmResult();
            if (doc == null) return result;

            var symbols = ValidateProject(doc).Entries
                .Where(e => e.Symbol != null)
                .Select(e => e.Symbol)
                .Distinct()
                .ToList();
            foreach (var symbol in symbols)
            {
                if (!symbol.IsActive) { result.Skipped++; continue; }
                try
                {
                    var geometry = symbol.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
                    // Walking the geometry makes Revit build it now rather than at first placement.
                    if (geometry != null && geometry.Any()) result.Warmed++;
                    else result.Failed++;
                }
                catch
                {
                    result.Failed++;
                }
            }
            return result;
        }

        public static void InvalidateCache()
        {
            _cache.Clear();
            _cacheDocKey = null;
            _cacheSymbolCount = -1;
        }

        private static FamilySymbol Resolve(Document doc, FamilyTypeSpec spec)
        {
            if (doc == null || spec == null) return null;
            return ResolveSpec(doc, spec).Symbol;
        }

        private static SpecResolution ResolveSpec(Document doc, FamilyTypeSpec spec)
        {
            if (doc == null)
                return new SpecResolution { Spec = spec, Status = SpecResolutionStatus.Missing };

            int docKey = doc.GetHashCode();
            int symbolCount = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).GetElementCount();
            if (_cacheDocKey != docKey || _cacheSymbolCount != symbolCount)
            {
                _cache.Clear();
                _cacheDocKey = docKey;
                _cacheSymbolCount = symbolCount;
            }

            // A cached type that has since been deleted is resolved again.
            if (_cache.TryGetValue(spec, out var cached) && (cached.Symbol == null || cached.Symbol.IsValidObject))
                return cached;

            var symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
            var resolution = new SpecResolution { Spec = spec, Status = SpecResolutionStatus.Missing };
            FamilySymbol byTypeId = string.IsNullOrWhiteSpace(spec.TypeId)
                ? null
                : symbols.FirstOrDefault(s => string.Equals(GetTypeId(s), spec.TypeId, StringComparison.Ordinal));
            if (byTypeId != null)
            {
                resolution.Status = SpecResolutionStatus.ByTypeId;
                resolution.Symbol = byTypeId;
            }
            else
            {
                // Names are compared ignoring case, like the type checks of the component list.
                var byName = symbols.FirstOrDefault(s =>
                    string.Equals(s.Family?.Name, spec.FallbackFamilyName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(s.Name, spec.FallbackTypeName, StringComparison.OrdinalIgnoreCase));
                if (byName != null)
                {
                    resolution.Status = SpecResolutionStatus.ByFallback;
                    resolution.Symbol = byName;
                }
            }

            _cache[spec] = resolution;
            return resolution;
        }

        private static string GetTypeId(FamilySymbol symbol)
        {
            var p = symbol.LookupParameter(ParamNames.TypeId);
            if (p == null || !p.HasValue || p.StorageType != StorageType.String) return null;
            return p.AsString();
        }
    }
}
