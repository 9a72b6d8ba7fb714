using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using CalleBex;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Garvetia.Tests
{
    /// <summary>
    /// Edit Mode actions run as the window raises them: a request is set on the handler and the
    /// handler's Execute runs on a stand-in UIApplication, with no window open. Actions whose path
    /// builds GutterRun or GutterEdge (WPF brushes) cannot run here and are not covered.
    /// </summary>
    [Collection("Garvetia session state")]
    public class EditModeHandlerTests
    {
        private static (UIApplication uiApp, Document doc) OpenProject(string title = "Project1")
        {
            var app = new RevitApplication();
            var doc = new Document(title, app);
            var uiApp = new UIApplication(app);
            uiApp.StandInActivate(new UIDocument(doc));
            Globals.App = uiApp;
            Globals.Docu = doc;
            GarvetiaConfig.LoadParamsForDocument(doc);
            EditModeManager.SelectedRunId = null;
            EditModeManager.SelectedEdgeId = null;
            EditModeManager.SelectedDrainPointId = null;
            EditModeManager.SelectedHighPointWindowKey = null;
            EditModeManager.SelectedComponentId = null;
            return (uiApp, doc);
        }

        private static FamilyInstance PlaceDownpipe(Document doc)
        {
            var family = new Family("Garvetia Downpipe", BuiltInCategory.OST_GenericModel);
            doc.AddElement(family);
            var symbol = new FamilySymbol(family, "N70");
            doc.AddElement(symbol);
            FamilyInstance fi;
            using (var t = new Transaction(doc, "Place downpipe"))
            {
                t.Start();
                symbol.Activate();
                fi = doc.Create.NewFamilyInstance(new XYZ(1, 2, 0), symbol, StructuralType.NonStructural);
                t.Commit();
            }
            fi.AddParameter("Height", StorageType.Double, 3.0, SpecTypeId.Length);
            fi.AddParameter("Gooseneck_Length", StorageType.Double, 0.5, SpecTypeId.Length);
            fi.AddParameter("Comment", StorageType.String, "");
            fi.AddParameter("Locked", StorageType.Double, 1.0, SpecTypeId.Length, isReadOnly: true);
            return fi;
        }

        private static int Run(EditModeEventHandler handler, UIApplication uiApp, EditModeAction action)
        {
            int completed = 0;
            handler.OnActionCompleted = () => completed++;
            handler.RequestedAction = action;
            handler.Execute(uiApp);
            return completed;
        }

        [Fact]
        public void SaveSettings_WritesParamsIntoTheDocument()
        {
            var (uiApp, doc) = OpenProject();
            GarvetiaConfig.Params.AutoRepairOnGeometryChange.Value = "false";
            GarvetiaConfig.Params.LineThickness.Value = "4.5000";
            var handler = new EditModeEventHandler();

            int completed = Run(handler, uiApp, EditModeAction.SaveSettings);

            Assert.Equal(1, completed);
            Assert.Equal(EditModeAction.None, handler.RequestedAction);
            Assert.Equal(EditModeAction.SaveSettings, handler.LastCompletedAction);
            // Reading the document back gives the saved values, not the defaults.
            GarvetiaConfig.Params.AutoRepairOnGeometryChange.Value = "true";
            GarvetiaConfig.LoadParamsForDocument(doc);
            Assert.Equal("false", GarvetiaConfig.Params.AutoRepairOnGeometryChange.Value);
            Assert.Equal("4.5000", GarvetiaConfig.Params.LineThickness.Value);
        }

        [Fact]
        public void Execute_WithoutActiveDocument_DoesNothingAndKeepsTheRequest()
        {
            OpenProject();
            var noDocument = new UIApplication(new RevitApplication());
            var handler = new EditModeEventHandler();

            int completed = Run(handler, noDocument, EditModeAction.SaveSettings);

            Assert.Equal(0, completed);
            Assert.Equal(EditModeAction.SaveSettings, handler.RequestedAction);
            Assert.Equal(EditModeAction.SaveSettings, handler.LastCompletedAction);
        }

        [Fact]
        public void Execute_AfterDocumentSwitch_DropsTheActionAndTakesOverTheNewDocument()
        {
            var (uiApp, docA) = OpenProject("A");
            var docB = new Document("B", uiApp.Application);
            FamilyInstance fiB = PlaceDownpipe(docB);
            uiApp.StandInActivate(new UIDocument(docB));
            Globals.App = uiApp;
            EditModeManager.SelectedRunId = "run-of-A";
            long revision = EditModeManager.DocumentRevision;
            var handler = new EditModeEventHandler
            {
                RequestedDownpipeParamName = "Height",
                RequestedDownpipeParamValue = "2500",
                RequestedDownpipeParamRevitElementId = (int)fiB.Id.Value,
            };

            int completed = Run(handler, uiApp, EditModeAction.SetDownpipeParam);

            // The window is told the action ended, but the request stays and nothing ran.
            Assert.Equal(1, completed);
            Assert.Equal(EditModeAction.SetDownpipeParam, handler.RequestedAction);
            Assert.Equal(3.0, fiB.LookupParameter("Height").AsDouble(), 9);
            // The session now belongs to the active document, with the old selection dropped.
            Assert.True(GarvetiaConfig.IsOwnedBy(docB));
            Assert.False(GarvetiaConfig.IsOwnedBy(docA));
            Assert.Null(EditModeManager.SelectedRunId);
            Assert.Equal(revision + 1, EditModeManager.DocumentRevision);

            // The same request raised again now runs on the new document.
            completed = Run(handler, uiApp, EditModeAction.SetDownpipeParam);
            Assert.Equal(1, completed);
            Assert.Equal(2500.0 / 304.8, fiB.LookupParameter("Height").AsDouble(), 9);
        }

        [Fact]
        public void SetDownpipeParam_WritesLengthsInWholeMillimetresWithTheHeightFloor()
        {
            var (uiApp, doc) = OpenProject();
            FamilyInstance first = PlaceDownpipe(doc);
            FamilyInstance second = PlaceDownpipe(doc);
            var handler = new EditModeEventHandler
            {
                RequestedDownpipeParamName = "Height",
                RequestedDownpipeParamValue = "1200 mm",
                RequestedDownpipeParamRevitElementIds = new List<int> { (int)first.Id.Value, (int)second.Id.Value, (int)first.Id.Value },
            };

            Run(handler, uiApp, EditModeAction.SetDownpipeParam);

            // 1200 mm is below the 1500 mm minimum height of a downpipe.
            Assert.Equal(1500.0 / 304.8, first.LookupParameter("Height").AsDouble(), 9);
            Assert.Equal(1500.0 / 304.8, second.LookupParameter("Height").AsDouble(), 9);
            Assert.Equal(2, handler.LastSetDownpipeParamModifiedCount);
            Assert.Empty(handler.RequestedDownpipeParamRevitElementIds);

            handler.RequestedDownpipeParamName = "Gooseneck_Length";
            handler.RequestedDownpipeParamValue = "152.4";
            handler.RequestedDownpipeParamRevitElementId = (int)first.Id.Value;
            Run(handler, uiApp, EditModeAction.SetDownpipeParam);
            Assert.Equal(152.4 / 304.8, first.LookupParameter("Gooseneck_Length").AsDouble(), 9);
            Assert.Equal(1, handler.LastSetDownpipeParamModifiedCount);

            handler.RequestedDownpipeParamName = "Comment";
            handler.RequestedDownpipeParamValue = "front";
            Run(handler, uiApp, EditModeAction.SetDownpipeParam);
            Assert.Equal("front", first.LookupParameter("Comment").AsString());

            // A read-only parameter is left alone and the element is not counted.
            handler.RequestedDownpipeParamName = "Locked";
            handler.RequestedDownpipeParamValue = "2000";
            Run(handler, uiApp, EditModeAction.SetDownpipeParam);
            Assert.Equal(1.0, first.LookupParameter("Locked").AsDouble(), 9);
            Assert.Equal(0, handler.LastSetDownpipeParamModifiedCount);
        }

        [Fact]
        public void SelectComponentInstance_SelectsTheElementInRevitAndMarksItAsOwnSelection()
        {
            var (uiApp, doc) = OpenProject();
            FamilyInstance fi = PlaceDownpipe(doc);
            int id = (int)fi.Id.Value;
            var handler = new EditModeEventHandler { RequestedComponentRevitElementId = id };

            int completed = Run(handler, uiApp, EditModeAction.SelectComponentInstance);

            Assert.Equal(1, completed);
            Assert.Equal(new[] { fi.Id }, uiApp.ActiveUIDocument.Selection.GetElementIds().ToArray());
            Assert.Equal(id, EditModeManager.SelfInitiatedSelectionRevitId);
            Assert.Equal(-1, handler.RequestedComponentRevitElementId);
        }

        [Fact]
        public void SelectComponentInstance_WithADeletedElement_KeepsTheRevitSelection()
        {
            var (uiApp, doc) = OpenProject();
            FamilyInstance kept = PlaceDownpipe(doc);
            FamilyInstance deleted = PlaceDownpipe(doc);
            uiApp.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { kept.Id });
            using (var t = new Transaction(doc, "Delete"))
            {
                t.Start();
                doc.Delete(deleted.Id);
                t.Commit();
            }
            var handler = new EditModeEventHandler { RequestedComponentRevitElementId = (int)deleted.Id.Value };

            Run(handler, uiApp, EditModeAction.SelectComponentInstance);

            Assert.Equal(new[] { kept.Id }, uiApp.ActiveUIDocument.Selection.GetElementIds().ToArray());
            // The request is consumed even though it could not be used.
            Assert.Equal(-1, handler.RequestedComponentRevitElementId);
        }

        [Fact]
        public void ZoomToComponentInstance_ConsumesTheRequestAndMarksItAsOwnSelection()
        {
            var (uiApp, doc) = OpenProject();
            FamilyInstance fi = PlaceDownpipe(doc);
            int id = (int)fi.Id.Value;
            EditModeManager.SelfInitiatedSelectionRevitId = -1;
            var handler = new EditModeEventHandler { RequestedComponentRevitElementId = id };

            int completed = Run(handler, uiApp, EditModeAction.ZoomToComponentInstance);

            Assert.Equal(1, completed);
            Assert.Equal(id, EditModeManager.SelfInitiatedSelectionRevitId);
            Assert.Equal(-1, handler.RequestedComponentRevitElementId);
            // Zooming does not change the Revit selection.
            Assert.Empty(uiApp.ActiveUIDocument.Selection.GetElementIds());
        }
    }
}
