/*
 * Checks RunMaterialLibrary against materials and family instances built in a Document: finding a
 * material by its Mark, writing a material and selector onto an instance, and comparing an
 * instance with what a run expects. RunMaterialLibrary keeps a cache between calls, so each test
 * starts from NewProject, which clears it, and the collection attribute keeps tests that share
 * that state from running at once. PlaceInstance decides which of the two instance parameters
 * exist and what data type the Material one has, which lets the failure cases be built.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using CalleBex;
using Xunit;

namespace Garvetia.Tests
{
    /// <summary>
    /// The run material options as the document holds them: materials found by their Mark, and
    /// family instances given the material and the "Material selector" of a run.
    /// </summary>
    [Collection("Garvetia session state")]
    public class RunMaterialTests
    {
        private static Document NewProject()
        {
            // Clears the cache before the new document is made, so nothing cached for an earlier
            // test affects this one.
            RunMaterialLibrary.InvalidateCache();
            return new Document();
        }

        private static Material AddMaterial(Document doc, string name, string mark)
        {
            var material = new Material(name);
            doc.AddElement(material);
            // The Mark is written as given, spaces and case included, so lookups must cope with
            // both.
            material.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set(mark);
            return material;
        }

        /// <summary>An instance of a type with the given material and selector parameters.</summary>
        private static FamilyInstance PlaceInstance(Document doc, bool materialParam = true, bool selectorParam = true,
            ForgeTypeId materialDataType = null)
        {
            // The parameters are added to the type before placement so the new instance carries
            // them.
            var symbol = FamilyLibraryTests.LoadType(doc, FamilyLibrary.FamilyGutterStraight, "T100");
            // Passing SpecTypeId.Length as materialDataType gives a parameter named Material that
            // holds an element id but is not a material reference.
            if (materialParam)
                symbol.StandInInstanceParameters.Add((RunMaterialLibrary.MaterialParamName, StorageType.ElementId, ElementId.InvalidElementId,
                    materialDataType ?? SpecTypeId.Reference.Material));
            if (selectorParam)
                symbol.StandInInstanceParameters.Add((ParamNames.MaterialSelector, StorageType.Integer, 0, SpecTypeId.Int));
            using (var t = new Transaction(doc, "Place"))
            {
                t.Start();
                // The type is activated inside the transaction before NewFamilyInstance places it
                // at the origin.
                symbol.Activate();
                var fi = doc.Create.NewFamilyInstance(XYZ.Zero, symbol, StructuralType.NonStructural);
                t.Commit();
                return fi;
            }
        }

        [Fact]
        public void ResolveMaterial_FindsTheMaterialCarryingTheMark()
        {
            var doc = NewProject();
            var aluminium = AddMaterial(doc, "Aluminium", "GMA.01");
            var white = AddMaterial(doc, "White", " gma.03 ");

            // " gma.03 " on the material still matches "GMA.03", so marks are trimmed and compared
            // without case.
            Assert.Same(white, RunMaterialLibrary.ResolveMaterial(doc, "GMA.03"));
            // A blank mark means the default material.
            Assert.Same(aluminium, RunMaterialLibrary.ResolveMaterial(doc, "  "));
            Assert.Null(RunMaterialLibrary.ResolveMaterial(doc, "GMA.07"));

            // A mark given to an existing material is found once the document has moved on.
            white.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("GMA.07");
            // HandleDocumentSwitch is called after the mark changes and before the lookup; from
            // that point the new mark is expected to be found.
            EditModeManager.HandleDocumentSwitch(doc);
            Assert.Same(white, RunMaterialLibrary.ResolveMaterial(doc, "GMA.07"));
        }

        [Fact]
        public void ResolveMaterial_DropsADeletedMaterial()
        {
            var doc = NewProject();
            var black = AddMaterial(doc, "Black", "GMA.02");
            Assert.Same(black, RunMaterialLibrary.ResolveMaterial(doc, "GMA.02"));

            using (var t = new Transaction(doc, "Delete material"))
            {
                t.Start();
                doc.Delete(black.Id);
                t.Commit();
            }

            // After the material is deleted, the mark that found it moments before yields null,
            // not a deleted element.
            Assert.Null(RunMaterialLibrary.ResolveMaterial(doc, "GMA.02"));
        }

        [Fact]
        public void ApplyMaterialToInstance_WritesTheMaterialAndTheSelector()
        {
            var doc = NewProject();
            var black = AddMaterial(doc, "Black", "GMA.02");
            var fi = PlaceInstance(doc);

            bool ok;
            using (var t = new Transaction(doc, "Apply"))
            {
                t.Start();
                // The lowercase mark resolves to Black, which is written to Material, and the
                // selector becomes 2.
                ok = RunMaterialLibrary.ApplyMaterialToInstance(doc, fi, "gma.02");
                t.Commit();
            }

            Assert.True(ok);
            Assert.Equal(black.Id, fi.LookupParameter("Material").AsElementId());
            Assert.Equal(2, fi.LookupParameter("Material selector").AsInteger());
            Assert.True(RunMaterialLibrary.GetInstanceMaterialStatus(fi, black.Id, "GMA.02").IsFullMatch);
        }

        [Fact]
        public void ApplyMaterialToInstance_FailsForAnUnknownMarkOrANonMaterialParameter()
        {
            var doc = NewProject();
            AddMaterial(doc, "Black", "GMA.02");
            var plain = PlaceInstance(doc, materialDataType: SpecTypeId.Length);

            // An unknown mark fails before anything is written, so the selector stays 0.
            Assert.False(RunMaterialLibrary.ApplyMaterialToInstance(doc, plain, "GMA.09"));
            Assert.Equal(0, plain.LookupParameter("Material selector").AsInteger());
            // The selector is still written when the parameter named Material is not a material.
            Assert.False(RunMaterialLibrary.ApplyMaterialToInstance(doc, plain, "GMA.02"));
            Assert.Equal(ElementId.InvalidElementId, plain.LookupParameter("Material").AsElementId());
            Assert.Equal(2, plain.LookupParameter("Material selector").AsInteger());
        }

        [Fact]
        public void GetInstanceMaterialStatus_TellsMaterialAndSelectorMismatchesApart()
        {
            var doc = NewProject();
            var black = AddMaterial(doc, "Black", "GMA.02");
            var white = AddMaterial(doc, "White", "GMA.03");
            var fi = PlaceInstance(doc);
            RunMaterialLibrary.ApplyMaterialToInstance(doc, fi, "GMA.02");

            // The instance holds Black and selector 2; asking for White with mark GMA.02 leaves
            // the selector in agreement and only the material differing.
            var otherMaterial = RunMaterialLibrary.GetInstanceMaterialStatus(fi, white.Id, "GMA.02");
            Assert.False(otherMaterial.MaterialMatches);
            Assert.True(otherMaterial.SelectorMatches);
            Assert.True(otherMaterial.AnyMismatch);

            // Setting the selector to 5 makes it disagree while the material still matches; either
            // kind of disagreement counts as a mismatch.
            fi.LookupParameter("Material selector").Set(5);
            var otherSelector = RunMaterialLibrary.GetInstanceMaterialStatus(fi, black.Id, "GMA.02");
            Assert.True(otherSelector.MaterialMatches);
            Assert.False(otherSelector.SelectorMatches);
            Assert.True(RunMaterialLibrary.IsInstanceMaterialMismatch(fi, black.Id, "GMA.02"));
        }

        [Fact]
        public void GetInstanceMaterialStatus_WithTheDefaultMarkChecksOnlyTheSelector()
        {
            var doc = NewProject();
            var black = AddMaterial(doc, "Black", "GMA.02");
            var withoutSelector = PlaceInstance(doc, selectorParam: false);
            // This overload writes the material id directly, and this instance has no selector
            // parameter at all.
            RunMaterialLibrary.ApplyMaterialToInstance(withoutSelector, black.Id);

            // "" selects index 0, so the material the instance carries is not compared.
            var status = RunMaterialLibrary.GetInstanceMaterialStatus(withoutSelector, AddMaterial(doc, "Other", "X").Id, "");
            Assert.Equal(0, status.ExpectedSelectorIndex);
            Assert.True(status.IsFullMatch);
            Assert.False(status.AnyMismatch);
        }
    }
}
