using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using CalleBex;
using Xunit;
using ChangeKind = CalleBex.ComponentInstanceTracker.ChangeKind;
using TrackedItem = CalleBex.ComponentInstanceTracker.TrackedItem;

namespace Garvetia.Tests
{
    /// <summary>
    /// The component tracker comparing what the layout expects with the instances in the document.
    /// Items are built by hand: building them from runs or downpipes touches GutterRun, whose WPF
    /// brushes cannot be loaded here.
    /// </summary>
    [Collection("Garvetia session state")]
    public class ComponentTrackerTests
    {
        private static FamilyInstance PlacePoint(Document doc, XYZ at, string familyName = "Fitting", string typeName = "T100")
        {
            var symbol = FamilyLibraryTests.LoadType(doc, familyName, typeName);
            using (var t = new Transaction(doc, "Place"))
            {
                t.Start();
                symbol.Activate();
                var fi = doc.Create.NewFamilyInstance(at, symbol, StructuralType.NonStructural);
                t.Commit();
                return fi;
            }
        }

        private static FamilyInstance PlaceLine(Document doc, XYZ a, XYZ b, double startCutback = 0.0)
        {
            var symbol = FamilyLibraryTests.LoadType(doc, FamilyLibrary.FamilyGutterStraight, "T100");
            symbol.StandInInstanceParameters.Add(("Start cutback", StorageType.Double, startCutback, SpecTypeId.Length));
            var level = new Level("Level 0", 0.0);
            doc.AddElement(level);
            using (var t = new Transaction(doc, "Place"))
            {
                t.Start();
                symbol.Activate();
                var fi = doc.Create.NewFamilyInstance(Line.CreateBound(a, b), symbol, level, StructuralType.NonStructural);
                t.Commit();
                return fi;
            }
        }

        private static TrackedItem At(FamilyInstance fi, XYZ expected, GutterComponentType type = GutterComponentType.DrainConnector) =>
            new TrackedItem { ComponentId = "c" + fi.Id.Value, RevitElementId = (int)fi.Id.Value, ExpectedComponentType = type, ExpectedPosition = expected };

        [Fact]
        public void DetectChanges_TellsPlacedMissingAndMovedInstancesApart()
        {
            var doc = new Document();
            var kept = PlacePoint(doc, new XYZ(1, 1, 0));
            var deleted = PlacePoint(doc, new XYZ(2, 2, 0));
            var moved = PlacePoint(doc, new XYZ(3, 3, 0));
            var items = new List<TrackedItem>
            {
                At(kept, new XYZ(1, 1, 0.002)),
                At(deleted, new XYZ(2, 2, 0)),
                At(moved, new XYZ(3, 3, 0)),
                new TrackedItem { ComponentId = "never placed", RevitElementId = -1, ExpectedPosition = XYZ.Zero },
            };
            using (var t = new Transaction(doc, "User edits"))
            {
                t.Start();
                doc.Delete(deleted.Id);
                ElementTransformUtils.MoveElement(doc, moved.Id, new XYZ(0.5, 0, 0));
                t.Commit();
            }

            var changes = ComponentInstanceTracker.DetectChanges(doc, items);

            Assert.Equal(2, changes.Count);
            var missing = changes.Single(c => c.Item.RevitElementId == (int)deleted.Id.Value);
            Assert.Equal(ChangeKind.InstanceMissing, missing.Kind);
            Assert.Null(missing.ActualPosition);
            var drift = changes.Single(c => c.Item.RevitElementId == (int)moved.Id.Value);
            Assert.Equal(ChangeKind.PositionDrift, drift.Kind);
            Assert.Equal(0.5, drift.OffsetFeet, 9);
        }

        [Fact]
        public void DetectChanges_ReportsARotatedConnector()
        {
            var doc = new Document();
            var fi = PlacePoint(doc, new XYZ(1, 0, 0));
            var item = At(fi, new XYZ(1, 0, 0));
            item.ExpectedRotationRad = 0.0;
            Assert.Empty(ComponentInstanceTracker.DetectChanges(doc, new[] { item }));

            ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateBound(new XYZ(1, 0, 0), new XYZ(1, 0, 1)), 0.2);

            var change = Assert.Single(ComponentInstanceTracker.DetectChanges(doc, new[] { item }));
            Assert.Equal(ChangeKind.PositionDrift, change.Kind);
            Assert.Equal(0.2, change.OffsetFeet, 9);
        }

        [Fact]
        public void DetectChanges_ReportsACornerOfTheOtherFamilyAsTypeMismatch()
        {
            var doc = new Document();
            var fixedCorner = PlacePoint(doc, XYZ.Zero, FamilyLibrary.FamilyGutterCorner, "T100_90 External");
            var customCorner = PlacePoint(doc, XYZ.Zero, FamilyLibrary.FamilyGutterCornerCustom, "T100_External");
            var unknownCorner = PlacePoint(doc, XYZ.Zero, "Someone's corner", "Corner");
            // An expected instance angle means the layout wants the custom family.
            TrackedItem ExpectCustom(FamilyInstance fi)
            {
                var item = At(fi, XYZ.Zero, GutterComponentType.GutterAngleConnector);
                item.ExpectedAngleInstanceRad = 2.0;
                return item;
            }

            var changes = ComponentInstanceTracker.DetectChanges(doc, new[]
            {
                ExpectCustom(fixedCorner),
                At(customCorner, XYZ.Zero, GutterComponentType.GutterNegativeAngleConnector),
                ExpectCustom(unknownCorner),
            });

            Assert.Equal(2, changes.Count);
            Assert.All(changes, c => Assert.Equal(ChangeKind.TypeMismatch, c.Kind));
            Assert.DoesNotContain(changes, c => c.Item.RevitElementId == (int)unknownCorner.Id.Value);
        }

        [Fact]
        public void DetectChanges_ComparesSegmentEndsInEitherDirectionAndThenTheCutbacks()
        {
            var doc = new Document();
            var reversed = PlaceLine(doc, new XYZ(10, 0, 0), XYZ.Zero);
            var cut = PlaceLine(doc, new XYZ(0, 5, 0), new XYZ(10, 5, 0), startCutback: 0.1);
            TrackedItem Segment(FamilyInstance fi, XYZ a, XYZ b) => new TrackedItem
            {
                ComponentId = "s" + fi.Id.Value, RevitElementId = (int)fi.Id.Value,
                ExpectedStart = a, ExpectedEnd = b, ExpectedPosition = (a + b) * 0.5,
                ExpectedStartCutbackFeet = 0.0,
            };

            var changes = ComponentInstanceTracker.DetectChanges(doc, new[]
            {
                Segment(reversed, XYZ.Zero, new XYZ(10, 0, 0)),
                Segment(cut, new XYZ(0, 5, 0), new XYZ(10, 5, 0)),
            });

            var change = Assert.Single(changes);
            Assert.Equal((int)cut.Id.Value, change.Item.RevitElementId);
            Assert.Equal(ChangeKind.PositionDrift, change.Kind);
            Assert.Equal(0.1, change.OffsetFeet, 9);
        }
    }
}
