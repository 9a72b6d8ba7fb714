/*
 * Provides the test host for the settings code and checks how GarvetiaConfig loads, saves and
 * reads its settings. TestFiles moves the user config, trace log and error log into a temp folder
 * before any test runs, and DocumentHost opens documents, makes one active and sets Globals as the
 * commands do. The tests cover per-document storage in a DataStorage element, which document owns
 * the loaded settings, reading the legacy store, and how the typed properties parse, floor, clamp
 * and convert the stored text.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using CalleBex;
using Xunit;

namespace Garvetia.Tests
{
    /// <summary>
    /// The per-user files of the loader are kept out of the user's profile while tests run.
    /// </summary>
    internal static class TestFiles
    {
        /// <summary>
        /// A new Guid per run keeps one run's files apart from the next.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "garvetia-tests-" + System.Guid.NewGuid().ToString("N"));

        /// <summary>
        /// ModuleInitializer runs once before other code in the test assembly, so no test writes to
        /// the real user files.
        /// </summary>
        [ModuleInitializer]
        internal static void RedirectUserFiles()
        {
            DrateNex.GarvetiaUserConfigStore.FilePath = Path.Combine(Folder, "UserConfig.json");
            DrateNex.TraceLog.FilePath = Path.Combine(Folder, "TraceLog.txt");
            DrateNex.ErrorLog.FilePath = Path.Combine(Folder, "ErrorLog.txt");
        }
    }

    /// <summary>
    /// Does Revit's part for the settings code: opens stand-in documents, makes one the active
    /// document and points the add-in's globals at it, as the commands do.
    /// </summary>
    internal static class DocumentHost
    {
        /// <summary>
        /// One application shared by every test, so documents opened by different tests live in the
        /// same application.
        /// </summary>
        public static readonly UIApplication App = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());

        public static Document Open(string title)
        {
            var doc = new Document(title, App.Application);
            Activate(doc);
            return doc;
        }

        public static void Activate(Document doc)
        {
            // SaveParams takes no document argument and works on the document made active here,
            // which OnlyTheOwningDocumentIsWritten relies on.
            App.StandInActivate(new UIDocument(doc));
            Globals.App = App;
            Globals.Docu = doc;
        }

        /// <summary>Opens a document and loads its settings, as the Edit Mode command does.</summary>
        public static Document OpenAndLoad(string title)
        {
            var doc = Open(title);
            GarvetiaConfig.LoadParamsForDocument(doc);
            return doc;
        }

        public static void Save(Document doc)
        {
            // SaveParams changes the document, so it must run inside an open transaction.
            using (var t = new Transaction(doc, "Garvetia - Save settings"))
            {
                t.Start();
                GarvetiaConfig.SaveParams();
                t.Commit();
            }
        }

        /// <summary>
        /// Counts DataStorage elements, which shows whether a save wrote anything to the document.
        /// </summary>
        public static int DataStorageCount(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).ToElements().Count;
    }

    [Collection("Garvetia session state")]
    public class SettingsTests
    {
        [Fact]
        public void SettingSavedInADocumentIsReadBack()
        {
            var doc = DocumentHost.OpenAndLoad("A");
            GarvetiaConfig.Params.DefaultGutterSection.Value = "T150";
            DocumentHost.Save(doc);

            GarvetiaConfig.DetachOwner();
            // DetachOwner dropped the document's values, so the default T100 shows until the
            // document is loaded again.
            Assert.Equal("T100", GarvetiaConfig.DefaultGutterSection);
            GarvetiaConfig.LoadParamsForDocument(doc);

            Assert.Equal("T150", GarvetiaConfig.DefaultGutterSection);
            // The save wrote exactly one DataStorage element.
            Assert.Equal(1, DocumentHost.DataStorageCount(doc));
        }

        [Fact]
        public void SecondDocumentKeepsItsOwnSettings()
        {
            var a = DocumentHost.OpenAndLoad("A");
            GarvetiaConfig.Params.DefaultGutterSection.Value = "T150";
            DocumentHost.Save(a);

            var b = DocumentHost.OpenAndLoad("B");
            // B starts from the defaults, not from A's saved T150.
            Assert.Equal("T100", GarvetiaConfig.DefaultGutterSection);
            GarvetiaConfig.Params.DefaultGutterSection.Value = "T120";
            DocumentHost.Save(b);

            // Each document is activated and reloaded in turn, and each gives back only its own
            // saved value.
            DocumentHost.Activate(a);
            GarvetiaConfig.LoadParamsForDocument(a);
            Assert.Equal("T150", GarvetiaConfig.DefaultGutterSection);

            DocumentHost.Activate(b);
            GarvetiaConfig.LoadParamsForDocument(b);
            Assert.Equal("T120", GarvetiaConfig.DefaultGutterSection);
        }

        [Fact]
        public void NewDocumentRunsOnDefaultsAndStoresNothing()
        {
            var doc = DocumentHost.OpenAndLoad("New");

            Assert.Equal("T100", GarvetiaConfig.DefaultGutterSection);
            Assert.Equal("N70", GarvetiaConfig.DefaultDownpipeSection);
            // The default drain spacing of 10 m reads as 10 / 0.3048 ≈ 32.81 ft.
            Assert.Equal(10.0 / 0.3048, GarvetiaConfig.DefaultDrainSpacingFeet, 9);
            // Loading alone writes no DataStorage element.
            Assert.Equal(0, DocumentHost.DataStorageCount(doc));

            // The loaded settings are copies: changing them leaves the defaults alone.
            GarvetiaConfig.Params.DefaultGutterSection.Value = "T125";
            Assert.Equal("T100", GarvetiaConfig.DefaultParams.DefaultGutterSection.Value);
        }

        [Fact]
        public void OnlyTheOwningDocumentIsWritten()
        {
            var a = DocumentHost.OpenAndLoad("A");
            var b = DocumentHost.Open("B");
            // Only the document whose settings were loaded owns them; opening B does not move
            // ownership, and null owns nothing.
            Assert.True(GarvetiaConfig.IsOwnedBy(a));
            Assert.False(GarvetiaConfig.IsOwnedBy(b));
            Assert.False(GarvetiaConfig.IsOwnedBy(null));

            // B is active but the settings belong to A, so the save is refused.
            GarvetiaConfig.Params.DefaultGutterSection.Value = "T150";
            DocumentHost.Save(b);
            Assert.Equal(0, DocumentHost.DataStorageCount(b));

            // Closing A ends its ownership.
            a.Close(false);
            Assert.False(GarvetiaConfig.IsOwnedBy(a));
        }

        [Fact]
        public void LegacyStoreIsReadWhenTheCurrentOneIsEmpty()
        {
            var doc = DocumentHost.Open("Old project");
            // Reuses the legacy schema if this session already registered it, otherwise creates it
            // with the old GUID, name and field.
            var legacy = Schema.Lookup(GarvetiaConfig.DataStorageGuid_OldDev)
                ?? GarvetiaConfig.CreateNewSchema(GarvetiaConfig.DataStorageGuid_OldDev, GarvetiaConfig.DataStorageName_OldDev,
                    "Legacy", "legacy settings", GarvetiaConfig.DataStorageFieldName_OldDev);
            using (var t = new Transaction(doc, "legacy"))
            {
                t.Start();
                var ds = DataStorage.Create(doc);
                ds.Name = GarvetiaConfig.DataStorageName_OldDev;
                var entity = new Entity(legacy);
                // The legacy field holds JSON keyed by setting name, with only
                // DefaultGutterSection stored.
                entity.Set(GarvetiaConfig.DataStorageFieldName_OldDev,
                    "{\"DefaultGutterSection\":{\"Name\":\"DefaultGutterSection\",\"Value\":\"T125\"}}");
                ds.SetEntity(entity);
                t.Commit();
            }

            // The current store is empty, so loading falls back to the legacy one.
            GarvetiaConfig.LoadParamsForDocument(doc);

            Assert.Equal("T125", GarvetiaConfig.DefaultGutterSection);
            // Settings the old project never stored come from the defaults.
            Assert.Equal("N70", GarvetiaConfig.DefaultDownpipeSection);
        }

        [Theory]
        [InlineData("0.2", 0.5)]
        [InlineData("2", 2.0)]
        [InlineData("abc", 0.5)]
        public void DrainPointClearanceHasAFloorOfHalfAMetre(string stored, double expectedMeters)
        {
            GarvetiaConfig.DetachOwner();
            GarvetiaConfig.Params.DrainPointEndpointClearance.Value = stored;

            // 0.2 m is raised to 0.5 m, text that is not a number also gives 0.5 m, and 2 m passes
            // unchanged.
            Assert.Equal(expectedMeters / 0.3048, GarvetiaConfig.DrainPointEndpointClearanceFeet, 9);
        }

        [Theory]
        [InlineData("5", 10)]
        [InlineData("800", 600)]
        [InlineData("250", 250)]
        [InlineData("x", 100)]
        public void BracketEndDistanceIsClampedTo10To600(string stored, int expected)
        {
            GarvetiaConfig.DetachOwner();
            GarvetiaConfig.Params.DefaultBracketEndDistanceMm.Value = stored;

            // 5 is raised to 10 and 800 lowered to 600; text that is not a number gives 100.
            Assert.Equal(expected, GarvetiaConfig.DefaultBracketEndDistanceMm);
        }

        [Theory]
        [InlineData("", 1.0)]
        [InlineData("150", 100.0)]
        [InlineData("-2", 0.0)]
        public void BlankSettingFallsBackToItsDefaultAndSlopeIsClamped(string stored, double expected)
        {
            GarvetiaConfig.DetachOwner();
            GarvetiaConfig.Params.DefaultMinSlope.Value = stored;

            // Blank falls back to 1.0; 150 is lowered to 100 and -2 raised to 0.
            Assert.Equal(expected, GarvetiaConfig.DefaultMinSlopeMmPerMeter);
        }

        [Theory]
        [InlineData("False", false)]
        [InlineData("yes", true)]
        public void ApplyMaterialByDefaultIsOnForUnreadableText(string stored, bool expected)
        {
            GarvetiaConfig.DetachOwner();
            GarvetiaConfig.Params.ApplyMaterialByDefault.Value = stored;

            // "False" parses to false; "yes" does not parse and gives true.
            Assert.Equal(expected, GarvetiaConfig.ApplyMaterialByDefault);
        }

        [Fact]
        public void OffsetsAreStoredInMillimetresAndReadInFeet()
        {
            GarvetiaConfig.DetachOwner();
            GarvetiaConfig.Params.DefaultHorizontalOffset.Value = "304.8";

            // 304.8 mm is exactly 1 ft, because 1 ft is 0.3048 m.
            Assert.Equal(1.0, GarvetiaConfig.DefaultHorizontalOffsetFeet, 9);
        }
    }
}
