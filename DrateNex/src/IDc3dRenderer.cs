using Autodesk.Revit.DB;

namespace DrateNex
{
    /// <summary>Draws the overlay; Garvetia.dll's Dc3dRenderer implements it and sits in DcRenderCoreServices.Renderer.</summary>
    public interface IDc3dRenderer
    {
        void RenderScene(View view, DisplayStyle displayStyle);
    }
}
