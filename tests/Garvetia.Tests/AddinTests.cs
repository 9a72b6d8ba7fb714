using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.ExternalService.ExternalServices;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.UI;
using DrateNex;
using Xunit;

namespace Garvetia.Tests
{
    /// <summary>The add-in Revit loads (DrateNex): ribbon language, logs, overlay server, button availability.</summary>
    [Collection("Garvetia session state")]
    public class AddinTests
    {
        private static string TempFile(string name) =>
            Path.Combine(Path.GetTempPath(), "garvetia-tests-" + Guid.NewGuid().ToString("N"), name);

        [Theory]
        [InlineData("nb-NO", true)]
        [InlineData("no", true)]
        [InlineData("en", false)]
        public void RibbonLanguage_FollowsTheUiLanguageSavedInTheUserConfigFile(string saved, bool norwegian)
        {
            GarvetiaUserConfigStore.FilePath = TempFile("UserConfig.json");
            GarvetiaUserConfigStore.Save(new GarvetiaUserConfig { UiLanguage = saved });

            Assert.Equal(norwegian, App.IsNorwegianCulture(GarvetiaUserConfigStore.LoadOrCreate()?.UiLanguage));
        }

        [Fact]
        public void RibbonLanguage_WithNoUserConfigFile_IsEnglish()
        {
            GarvetiaUserConfigStore.FilePath = TempFile("UserConfig.json");

            Assert.False(App.IsNorwegianCulture(GarvetiaUserConfigStore.LoadOrCreate()?.UiLanguage));
        }

        [Fact]
        public void ErrorLog_WritesTheUnwrappedErrorWithItsContext_AndHandsItToTheReporter()
        {
            Exception reported = null;
            ErrorLog.ErrorReporter = (code, context, ex) => reported = ex;
            var cause = new InvalidOperationException("boom");
            try
            {
                string file = ErrorLog.ReportError("CORE-001", "ExecuteExternal(UI_About)", new TargetInvocationException(cause));

                Assert.Equal(ErrorLog.FilePath, file);
                string text = File.ReadAllText(file);
                Assert.Contains("CORE-001 in ExecuteExternal(UI_About)", text);
                Assert.Contains("System.InvalidOperationException: boom", text);
                Assert.Same(cause, reported);
            }
            finally
            {
                ErrorLog.ErrorReporter = null;
            }
        }

        private sealed class RecordingRenderer : IDc3dRenderer
        {
            public readonly List<(View View, double WorldPerPixel)> Calls = new List<(View, double)>();

            public void RenderScene(View view, DisplayStyle displayStyle) =>
                Calls.Add((view, DcRenderCoreServices.WorldPerPixel));
        }

        [Fact]
        public void OverlayServer_HandsEachFrameToTheRendererWithTheViewsWorldPerPixel()
        {
            var service = (MultiServerService)ExternalServiceRegistry.GetService(BuiltInExternalServices.DirectContext3DService);
            var server = new MyDC3DServer();
            if (!service.IsRegisteredServerId(server.GetServerId()))
                service.AddServer(server);
            service.SetActiveServers(new List<Guid> { server.GetServerId() });
            var renderer = new RecordingRenderer();
            DcRenderCoreServices.Renderer = renderer;
            try
            {
                var doc = new Document();
                var view = new View3D("{3D}", new XYZ(0, 0, 100), XYZ.BasisY, -XYZ.BasisZ);
                doc.AddElement(view);

                // No window shows the view: no pixel size, which the renderer reads as "draw nothing".
                DrawContext.StandInDrawFrame(view, DisplayStyle.Shading);
                Assert.Equal(-1, renderer.Calls.Single().WorldPerPixel);

                // A 1000 px wide window showing 100 ft across the view.
                new UIDocument(doc).StandInOpenView(view, new Rectangle(0, 0, 1000, 600), new XYZ(0, 0, 0), new XYZ(100, 60, 0));
                DrawContext.StandInDrawFrame(view, DisplayStyle.Shading);
                Assert.Same(view, renderer.Calls[1].View);
                Assert.Equal(0.1, renderer.Calls[1].WorldPerPixel, 9);
            }
            finally
            {
                DcRenderCoreServices.Renderer = null;
                service.SetActiveServers(new List<Guid>());
            }
        }

        [Fact]
        public void ConfigurationButton_IsNotOfferedWhileEditModeIsActive()
        {
            var availability = new ConfigButtonAvailability();
            try
            {
                CoreGlobals.IsEditModeActive = true;
                Assert.False(availability.IsCommandAvailable(null, new CategorySet()));
                CoreGlobals.IsEditModeActive = false;
                Assert.True(availability.IsCommandAvailable(null, new CategorySet()));
            }
            finally
            {
                CoreGlobals.IsEditModeActive = false;
            }
        }
    }
}
