/*
 * Holds a fixed list of nine material options, each with a selector index and mark, maps marks to
 * those indices and limits which indices each cross-section code allows. ResolveMaterial finds the
 * document material whose mark equals a given mark, caching results in static fields tied to the
 * document hash, the material element count and EditModeManager.DocumentRevision. The apply
 * methods write the resolved material id to an instance's Material parameter and the index to its
 * integer Material selector parameter, and the status methods read those same parameters back to
 * compare them with an expected material and mark. All cache state is static and shared across
 * calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CalleBex
{
    /// <summary>
    /// SSOT materials, European RS opsyn GMA.01–GMA.09, and family marks.
    /// </summary>
    public static class RunMaterialLibrary
    {
        /// <summary>
        /// Used whenever a caller passes a blank mark, and as the last resort of
        /// FirstAllowedMarkForCrossSection.
        /// </summary>
        public const string DefaultMaterialMark = "GMA.01";
        public const string MaterialParamName = "Material";
        public const string MaterialCoarseParamName = "Material_Coarse";

        /// <summary>
        /// Snapshot of the last document hash, material count and revision seen by ResolveMaterial;
        /// a null key with -1 and long.MinValue means no snapshot yet, the state InvalidateCache
        /// restores.
        /// </summary>
        private static int? _lastMaterialDocKey;
        private static int _lastMaterialCount = -1;
        private static long _lastMaterialRevision = long.MinValue;

        /// <summary>
        /// Indices 1 to 9 are the values written to the selector parameter; 0 belongs to no option
        /// and is what MaterialSelectorIndex returns when nothing matches.
        /// </summary>
        public static readonly IReadOnlyList<RunMaterialOption> Options = new[]
        {
            new RunMaterialOption { Index = 1, Name = "Aluminium uncoated", Mark = "GMA.01", IconPath = "pack://application:,,,/Garvetia;component/Resources/MaterialIcons/GMA01.png" },
            new RunMaterialOption { Index = 2, Name = "Black", Mark = "GMA.02", IconPath = "pack://application:,,,/Garvetia;component/Resources/MaterialIcons/GMA02.png" },
            new RunMaterialOption { Index = 3, Name = "White", Mark = "GMA.03", IconPath = "pack://application:,,,/Garvetia;component/Resources/MaterialIcons/GMA03.png" },
            new RunMaterialOption { Index = 4, Name = "Light grey", Mark = "GMA.04", IconPath = "pack://application:,,,/Garvetia;component/Resources/MaterialIcons/GMA04.png" },
            new RunMaterialOption { Index = 5, Name = "Dark grey", Mark = "GMA.05", IconPath = "pack://application:,,,/Garvetia;component/Resources/MaterialIcons/GMA05.png" },
            new RunMaterialOption { Index = 6, Name = "Brown", Mark = "GMA.06", IconPath = "pack://application:,,,/Garvetia;component/Resources/MaterialIcons/GMA06.png" },
            new RunMaterialOption { Index = 7, Name = "Red", Mark = "GMA.07", IconPath = "pack://application:,,,/Garvetia;component/Resources/MaterialIcons/GMA07.png" },
            new RunMaterialOption { Index = 8, Name = "Silver metallic", Mark = "GMA.08", IconPath = "pack://application:,,,/Garvetia;component/Resources/MaterialIcons/GMA08.png" },
            new RunMaterialOption { Index = 9, Name = "Matte black", Mark = "GMA.09", IconPath = "pack://application:,,,/Garvetia;component/Resources/MaterialIcons/GMA09.png" },
        };

        public static int MaterialSelectorIndex(string mark)
        {
            // Returns 0 for blank or unknown marks; for example " gma.05 " is trimmed and matched
            // ignoring case, giving 5.
            if (string.IsNullOrWhiteSpace(mark))
                return 0;
            var match = Options.FirstOrDefault(o =>
                string.Equals(o.Mark, mark.Trim(), StringComparison.OrdinalIgnoreCase));
            return match != null ? match.Index : 0;
        }

        /// <summary>
        /// Only trims, so a non-blank mark is kept even if no option or material carries it, and a
        /// later lookup can still come back empty.
        /// </summary>
        public static string NormalizeMaterialMarkOrDefault(string mark)
        {
            if (string.IsNullOrWhiteSpace(mark))
                return DefaultMaterialMark;
            return mark.Trim();
        }

        public static IReadOnlyList<int> CrossSectionAllowedSelectorIndices(string crossSection)
        {
            // Null counts as empty and the code is trimmed and uppercased, so " t125 " selects the
            // T125 case; any unlisted code gets the full set, and lists that include 0 make
            // IsSelectorAllowedForCrossSection accept 0.
            switch ((crossSection ?? "").Trim().ToUpperInvariant())
            {
                case "T100":
                    return new[] { 1, 2, 3 };
                case "T120":
                    return new[] { 1, 2, 3, 4, 5, 6, 7, 0 };
                case "T125":
                    return new[] { 1, 2, 3, 5, 8, 0 };
                case "T150":
                    return new[] { 1, 2, 3, 4, 5, 7, 8, 0 };
                case "N70":
                    return new[] { 1, 2, 3, 4, 5, 6, 7, 8, 0 };
                case "N85":
                    return new[] { 1, 2, 3, 4, 5, 7, 8, 0 };
                default:
                    return new[] { 1, 2, 3, 4, 5, 6, 7, 8, 0 };
            }
        }

        public static bool IsSelectorAllowedForCrossSection(int selectorIndex, string crossSection)
        {
            foreach (int allowed in CrossSectionAllowedSelectorIndices(crossSection))
            {
                if (allowed == selectorIndex)
                    return true;
            }
            return false;
        }

        public static string FirstAllowedMarkForCrossSection(string crossSection)
        {
            foreach (int idx in CrossSectionAllowedSelectorIndices(crossSection))
            {
                // 0 has no option and is skipped; every list above starts with 1, so with the
                // current Options this returns GMA.01 and the default below is not reached.
                if (idx == 0)
                    continue;
                var opt = Options.FirstOrDefault(o => o.Index == idx);
                if (opt != null)
                    return opt.Mark;
            }
            return DefaultMaterialMark;
        }

        /// <summary>
        /// Maps a normalised mark to its resolved Material or to null; entries are only valid for
        /// the snapshot held in the fields above.
        /// </summary>
        private static readonly Dictionary<string, Material> _materialCache = new(StringComparer.OrdinalIgnoreCase);

        public static Material ResolveMaterial(Document doc, string mark)
        {
            if (doc == null)
                return null;

            string m = NormalizeMaterialMarkOrDefault(mark);
            // Documents are told apart only by this hash code.
            int docKey = doc.GetHashCode();
            var revision = EditModeManager.DocumentRevision;

            // Fast path needing no collector: same document hash and revision and a cached entry;
            // a cached Material that is no longer valid falls through to the checks below.
            if (_lastMaterialDocKey.HasValue && _lastMaterialDocKey.Value == docKey
                && _lastMaterialRevision == revision
                && _materialCache.TryGetValue(m, out Material revCached))
            {
                if (revCached == null || revCached.IsValidObject)
                    return revCached;
            }

            // Fallback when revision did not change but material collector disagrees (legacy / external edit)
            int count = new FilteredElementCollector(doc).OfClass(typeof(Material)).GetElementCount();
            if (_lastMaterialDocKey.HasValue)
            {
                // A change of document, material count or revision clears the whole cache here.
                // Otherwise earlier entries are kept, including stored nulls.
                if (_lastMaterialDocKey.Value != docKey || _lastMaterialCount != count || _lastMaterialRevision != revision)
                    _materialCache.Clear();
            }
            // The snapshot is updated before the lookup, so the next call compares against this
            // document, count and revision.
            _lastMaterialDocKey = docKey;
            _lastMaterialCount = count;
            _lastMaterialRevision = revision;

            if (_materialCache.TryGetValue(m, out Material cached))
            {
                if (cached == null || cached.IsValidObject)
                    return cached;
                // Drops an entry whose material is no longer valid so the scan below replaces it.
                _materialCache.Remove(m);
            }

            Material found = null;
            // Scans all materials in collector order and takes the first whose mark matches
            // ignoring case, so when marks repeat the earliest one is used.
            foreach (Material mat in new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>())
            {
                if (string.Equals(GetMaterialMark(mat), m, StringComparison.OrdinalIgnoreCase))
                {
                    found = mat;
                    break;
                }
            }

            // A null result is stored as well, so a missing mark is not rescanned until the cache
            // is cleared or the material count or revision changes.
            _materialCache[m] = found;
            return found;
        }

        /// <summary>
        /// Resets every cache field to the no-snapshot state, so the next ResolveMaterial call
        /// scans afresh whatever the document or revision.
        /// </summary>
        public static void InvalidateCache()
        {
            _materialCache.Clear();
            _lastMaterialDocKey = null;
            _lastMaterialCount = -1;
            _lastMaterialRevision = long.MinValue;
        }

        /// <summary>
        /// Returns false without touching the instance when no material resolves; otherwise the
        /// selector is written even if the Material write failed, and the result reflects only the
        /// Material write. A blank mark resolves to the GMA.01 material yet gives selector index 0.
        /// </summary>
        public static bool ApplyMaterialToInstance(Document doc, FamilyInstance inst, string mark)
        {
            if (doc == null || inst == null)
                return false;

            Material mat = ResolveMaterial(doc, mark);
            if (mat == null)
                return false;

            bool ok = ApplyMaterialToInstance(inst, mat.Id);
            ApplySelectorToInstance(inst, MaterialSelectorIndex(mark));
            return ok;
        }

        public static bool ApplyMaterialToInstance(FamilyInstance inst, ElementId materialId)
        {
            if (inst == null || materialId == null || materialId == ElementId.InvalidElementId)
                return false;

            // Default path: set the Material parameter
            Parameter p = inst.LookupParameter(MaterialParamName);
            // Writes only when the parameter exists, holds an element id of the material data type
            // and is writable; Set throws outside an open transaction, and any exception here is
            // swallowed and reported as false.
            if (IsMaterialParameter(p) && !p.IsReadOnly)
            {
                try
                {
                    p.Set(materialId);
                    return true;
                }
                catch
                {
                }
            }

            return false;
        }

        public static void ApplySelectorToInstance(FamilyInstance inst, int selectorIndex)
        {
            if (inst == null)
                return;
            Parameter p = inst.LookupParameter("Material selector");
            // Does nothing if the instance lacks a writable integer Material selector parameter,
            // and exceptions from Set are swallowed, so callers get no signal either way.
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Integer)
                return;
            try
            {
                p.Set(selectorIndex);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Snapshot of what an instance's material and selector parameters hold, compared with an
        /// expected material id and selector index.
        /// </summary>
        public sealed class InstanceMaterialStatus
        {
            public bool HasMaterialParam { get; init; }
            public bool HasMaterialCoarseParam { get; init; }
            public bool MaterialMatches { get; init; }
            public bool MaterialCoarseMatches { get; init; }
            public bool RequireCoarse { get; init; } = true;
            public bool HasSelectorParam { get; init; }
            public int ActualSelectorIndex { get; init; }
            public int ExpectedSelectorIndex { get; init; }
            public bool SelectorMatches { get; init; }

            public bool AnyMismatch
            {
                get
                {
                    // If we're supposed to have a custom selector (> 0), we strictly need the material and selector to match
                    if (ExpectedSelectorIndex != 0)
                    {
                        return !HasMaterialParam || !MaterialMatches || (HasSelectorParam && !SelectorMatches);
                    }
                    // If we're default (0), only check if the selector param exists and is wrong
                    return HasSelectorParam && !SelectorMatches;
                }
            }

            /// <summary>
            /// The exact negation of AnyMismatch in both branches, so for the same fields the two
            /// properties never agree.
            /// </summary>
            public bool IsFullMatch
            {
                get
                {
                    if (ExpectedSelectorIndex != 0)
                    {
                        return HasMaterialParam && MaterialMatches && (!HasSelectorParam || SelectorMatches);
                    }
                    return !HasSelectorParam || SelectorMatches;
                }
            }
        }

        public static InstanceMaterialStatus GetInstanceMaterialStatus(FamilyInstance inst, ElementId expectedMaterialId, bool requireCoarse = true)
        {
            // A null instance or an invalid expected id gives a status with every flag false and
            // both indices 0.
            if (inst == null || expectedMaterialId == null || expectedMaterialId == ElementId.InvalidElementId)
                return new InstanceMaterialStatus { RequireCoarse = requireCoarse };

            Parameter pMat = inst.LookupParameter(MaterialParamName);
            bool hasMat = IsMaterialParameter(pMat);
            bool matMatches = false;
            if (hasMat)
            {
                ElementId actual = pMat.AsElementId();
                // A match needs a real id equal to the expected one.
                matMatches = actual != null && actual != ElementId.InvalidElementId && actual == expectedMaterialId;
            }

            Parameter pMatCoarse = inst.LookupParameter(MaterialCoarseParamName);
            bool hasMatCoarse = IsMaterialParameter(pMatCoarse);
            bool matCoarseMatches = false;
            if (hasMatCoarse)
            {
                ElementId actual = pMatCoarse.AsElementId();
                matCoarseMatches = actual != null && actual != ElementId.InvalidElementId && actual == expectedMaterialId;
            }

            Parameter pSelector = inst.LookupParameter("Material selector");
            // Counts the selector as present from its integer storage alone, without the
            // writability check ApplySelectorToInstance makes; a missing selector reads as index
            // 0.
            bool hasSelector = pSelector != null && pSelector.StorageType == StorageType.Integer;
            int actualIdx = hasSelector ? pSelector.AsInteger() : 0;

            // This overload sets no expected index and leaves SelectorMatches false; the mark
            // overload below fills both.
            return new InstanceMaterialStatus
            {
                HasMaterialParam = hasMat,
                HasMaterialCoarseParam = hasMatCoarse,
                MaterialMatches = matMatches,
                MaterialCoarseMatches = matCoarseMatches,
                RequireCoarse = requireCoarse,
                HasSelectorParam = hasSelector,
                ActualSelectorIndex = actualIdx,
                ExpectedSelectorIndex = 0
            };
        }

        public static InstanceMaterialStatus GetInstanceMaterialStatus(FamilyInstance inst, ElementId expectedMaterialId, string expectedMark, bool requireCoarse = true)
        {
            var baseStatus = GetInstanceMaterialStatus(inst, expectedMaterialId, requireCoarse);
            int expIdx = MaterialSelectorIndex(expectedMark);
            // A missing selector parameter counts as matching; for example mark GMA.07 gives 7,
            // and an instance reading 7, or lacking the parameter, matches.
            bool selMatches = !baseStatus.HasSelectorParam || baseStatus.ActualSelectorIndex == expIdx;

            // Rebuilt rather than modified because the properties are init-only.
            return new InstanceMaterialStatus
            {
                HasMaterialParam = baseStatus.HasMaterialParam,
                HasMaterialCoarseParam = baseStatus.HasMaterialCoarseParam,
                MaterialMatches = baseStatus.MaterialMatches,
                MaterialCoarseMatches = baseStatus.MaterialCoarseMatches,
                RequireCoarse = baseStatus.RequireCoarse,
                HasSelectorParam = baseStatus.HasSelectorParam,
                ActualSelectorIndex = baseStatus.ActualSelectorIndex,
                ExpectedSelectorIndex = expIdx,
                SelectorMatches = selMatches
            };
        }

        public static bool IsInstanceMaterialMismatch(FamilyInstance inst, ElementId expectedMaterialId, bool requireCoarse = true)
        {
            var status = GetInstanceMaterialStatus(inst, expectedMaterialId, requireCoarse);
            // Judges the Material parameter alone: an instance without it is never a mismatch, and
            // the coarse and selector values play no part.
            return status.HasMaterialParam && !status.MaterialMatches;
        }

        public static bool IsInstanceMaterialMismatch(FamilyInstance inst, ElementId expectedMaterialId, string expectedMark, bool requireCoarse = true)
        {
            // Goes through AnyMismatch, so the selector and expected-index rules of the status
            // class apply.
            return GetInstanceMaterialStatus(inst, expectedMaterialId, expectedMark, requireCoarse).AnyMismatch;
        }

        private static string GetMaterialMark(Material material)
        {
            if (material == null)
                return null;
            // Prefers a parameter named Mark and falls back to the built-in model mark; blank text
            // tries the display string before giving up.
            Parameter p = material.LookupParameter("Mark") ?? material.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            if (p == null || !p.HasValue)
                return null;
            string s = p.AsString();
            if (string.IsNullOrWhiteSpace(s))
                s = p.AsValueString();
            return s?.Trim();
        }

        private static bool IsMaterialParameter(Parameter p)
        {
            if (p == null || p.StorageType != StorageType.ElementId || p.Definition == null)
                return false;
            try
            {
                // Only parameters whose data type is the material reference spec qualify; an
                // element-id parameter of another type, or one whose definition throws on
                // GetDataType, is rejected.
                return p.Definition.GetDataType() == SpecTypeId.Reference.Material;
            }
            catch
            {
                return false;
            }
        }

    }
}
