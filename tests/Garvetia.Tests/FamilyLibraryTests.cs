/*
 * Checks how FamilySymbolLibrary matches catalogue specs against family types added to a fresh
 * Document: first by an exact "Type ID" parameter, otherwise by family and type name compared
 * ignoring case. Each test starts from NewProject, adds families and types through LoadType, then
 * asserts which symbol, or null, a resolver returns. The xUnit collection attribute keeps these
 * tests from running in parallel with others in the same collection, which share the library's
 * cached state.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using CalleBex;
using Xunit;

namespace Garvetia.Tests
{
    /// <summary>
    /// The family library resolving the catalogue against the family types loaded in a stand-in
    /// project. Activating the resolved types is not covered: both generators that do it
    /// (FamilyInstanceGenerator, DownpipeGenerator) touch GutterRun, whose WPF brushes cannot be
    /// loaded here.
    /// </summary>
    [Collection("Garvetia session state")]
    public class FamilyLibraryTests
    {
        /// <summary>Loads a family type; typeId null leaves it without a "Type ID" parameter.</summary>
        internal static FamilySymbol LoadType(Document doc, string familyName, string typeName, string typeId = null)
        {
            // An existing family with the same name is reused, so several types can share one
            // family, as the corner test needs.
            var family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .FirstOrDefault(f => f.Name == familyName);
            if (family == null)
            {
                family = new Family(familyName, BuiltInCategory.OST_GenericModel);
                doc.AddElement(family);
            }
            // A new symbol is added on every call, even if one with this name already exists.
            var symbol = new FamilySymbol(family, typeName);
            doc.AddElement(symbol);
            // Leaving typeId null forces resolution to rely on the name match.
            if (typeId != null)
                symbol.AddParameter(ParamNames.TypeId, StorageType.String, typeId);
            return symbol;
        }

        private static Document NewProject()
        {
            // The cache is cleared first so symbols resolved in an earlier test's document cannot
            // carry over.
            FamilySymbolLibrary.InvalidateCache();
            return new Document();
        }

        [Fact]
        public void ValidateProject_ReportsHowEachSpecResolved()
        {
            var doc = NewProject();
            var straight = LoadType(doc, "Any gutter family", "Whatever", "G.1.S2");
            var endcap = LoadType(doc, FamilyLibrary.FamilyGutterEndcap, "T120");

            var entries = FamilySymbolLibrary.ValidateProject(doc).Entries;

            // One entry is expected per catalogue spec, whether it resolved or not.
            Assert.Equal(FamilyLibrary.All.Count, entries.Count);
            // "Any gutter family"/"Whatever" matches no catalogue name, so only the Type ID can
            // resolve this spec.
            var byTypeId = entries.Single(e => e.Spec.TypeId == "G.1.S2");
            Assert.Equal(FamilySymbolLibrary.SpecResolutionStatus.ByTypeId, byTypeId.Status);
            Assert.Same(straight, byTypeId.Symbol);
            // The endcap has no Type ID, so G.2.E2 can only be found by its family name and type
            // name "T120".
            var byFallback = entries.Single(e => e.Spec.TypeId == "G.2.E2");
            Assert.Equal(FamilySymbolLibrary.SpecResolutionStatus.ByFallback, byFallback.Status);
            Assert.Same(endcap, byFallback.Symbol);
            var missing = entries.Single(e => e.Spec.TypeId == "G.1.S4");
            Assert.Equal(FamilySymbolLibrary.SpecResolutionStatus.Missing, missing.Status);
            Assert.Null(missing.Symbol);
            // Exactly the two loaded specs resolve; every other spec must be reported Missing.
            Assert.Equal(entries.Count - 2, entries.Count(e => e.Status == FamilySymbolLibrary.SpecResolutionStatus.Missing));
        }

        [Fact]
        public void Resolve_PrefersTheTypeIdOverTheFallbackName()
        {
            var doc = NewProject();
            LoadType(doc, FamilyLibrary.FamilyGutterStraight, "T100");
            // Both candidates match spec G.1.S1, and the tagged one must win even though its names
            // differ.
            var tagged = LoadType(doc, "Renamed gutter", "Straight 100", "G.1.S1");

            Assert.Same(tagged, FamilySymbolLibrary.ResolveGutterStraight(doc, "T100"));
        }

        [Fact]
        public void Resolve_ComparesTheTypeIdExactlyAndNamesIgnoringCase()
        {
            var doc = NewProject();
            // Lowercase "g.1.s1" must fail the exact Type ID comparison, so the resolver falls
            // back to the name match, which ignores case.
            LoadType(doc, "Other", "A", "g.1.s1");
            var byName = LoadType(doc, "garvetia_gutter_straight", "t100");

            Assert.Same(byName, FamilySymbolLibrary.ResolveGutterStraight(doc, "T100"));
        }

        [Fact]
        public void CornerResolvers_TakeTheFlagAsExternal()
        {
            var doc = NewProject();
            var external = LoadType(doc, FamilyLibrary.FamilyGutterCorner, "T100_90 External");
            var internalCorner = LoadType(doc, FamilyLibrary.FamilyGutterCorner, "T100_90 Internal");
            var customExternal = LoadType(doc, FamilyLibrary.FamilyGutterCornerCustom, "T100_External");

            // The type name joins size, angle and an External or Internal suffix; with no 100°
            // type loaded, the result is null.
            Assert.Same(external, FamilySymbolLibrary.ResolveGutterCornerFixed(doc, "T100", 90, true));
            Assert.Same(internalCorner, FamilySymbolLibrary.ResolveGutterCornerFixed(doc, "T100", 90, false));
            Assert.Null(FamilySymbolLibrary.ResolveGutterCornerFixed(doc, "T100", 100, true));
            // One custom type serves every angle.
            Assert.Same(customExternal, FamilySymbolLibrary.ResolveGutterCornerCustom(doc, "T100", 117.5, true));
            // No internal custom type is loaded, so the false flag finds nothing.
            Assert.Null(FamilySymbolLibrary.ResolveGutterCornerCustom(doc, "T100", 117.5, false));
        }

        [Fact]
        public void Resolve_OutletsExistOnlyForAllowedSizePairs()
        {
            var doc = NewProject();
            var outlet = LoadType(doc, FamilyLibrary.FamilyGutterOutlet, "T120_85");
            LoadType(doc, FamilyLibrary.FamilyGutterOutlet, "T100_85");

            // Lowercase "n85" still resolves. T100_85 is loaded, yet the T100/N85 request is
            // expected to return null.
            Assert.Same(outlet, FamilySymbolLibrary.ResolveGutterDrainOutlet(doc, "T120", "n85"));
            Assert.Null(FamilySymbolLibrary.ResolveGutterDrainOutlet(doc, "T100", "N85"));
        }

        [Fact]
        public void Resolve_ForgetsADeletedTypeAndFindsANewlyLoadedOne()
        {
            var doc = NewProject();
            var first = LoadType(doc, FamilyLibrary.FamilyDownpipeSwivel, "N70");
            Assert.Same(first, FamilySymbolLibrary.ResolveDownpipe(doc, "N70"));
            Assert.Null(FamilySymbolLibrary.ResolveDownpipe(doc, "N85"));

            // The deleted symbol must not be returned afterwards, even though it was resolved
            // before deletion.
            using (var t = new Transaction(doc, "Purge"))
            {
                t.Start();
                doc.Delete(first.Id);
                t.Commit();
            }
            Assert.Null(FamilySymbolLibrary.ResolveDownpipe(doc, "N70"));

            // A type loaded after the first lookups is found through its D.1.S2 Type ID without
            // clearing the cache by hand.
            var loaded = LoadType(doc, "Downpipes", "85", "D.1.S2");
            Assert.Same(loaded, FamilySymbolLibrary.ResolveDownpipe(doc, "N85"));
        }

        [Fact]
        public void PreWarmGeometryCache_CountsWarmedSkippedAndFailedTypes()
        {
            var doc = NewProject();
            var warm = LoadType(doc, FamilyLibrary.FamilyGutterStraight, "T100");
            // Activated with geometry counts as warmed. The endcap is never activated and counts
            // as skipped. The activated high point has no geometry and counts as failed.
            warm.Activate();
            warm.StandInGeometry = new GeometryElement(Solid.CreateExtrusion(
                new List<XYZ> { XYZ.Zero, new XYZ(1, 0, 0), new XYZ(1, 1, 0), new XYZ(0, 1, 0) }, new XYZ(0, 0, 1)));
            LoadType(doc, FamilyLibrary.FamilyGutterEndcap, "T100");
            var empty = LoadType(doc, FamilyLibrary.FamilyGutterHighPoint, "T100");
            empty.Activate();

            var result = FamilySymbolLibrary.PreWarmGeometryCache(doc);

            Assert.Equal(1, result.Warmed);
            Assert.Equal(1, result.Skipped);
            Assert.Equal(1, result.Failed);
        }
    }
}
