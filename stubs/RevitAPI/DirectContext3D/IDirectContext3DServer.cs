// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.DB.DirectContext3D
{
    public interface IDirectContext3DServer : IExternalServer
    {
        string GetApplicationId();
        string GetSourceId();
        bool UsesHandles();
        bool CanExecute(View dBView);
        Outline GetBoundingBox(View dBView);
        bool UseInTransparentPass(View dBView);
        void RenderScene(View dBView, DisplayStyle displayStyle);
    }
}
