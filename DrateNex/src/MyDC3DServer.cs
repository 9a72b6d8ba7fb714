using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;

namespace DrateNex
{
    /// <summary>
    /// The DirectContext3D server that App registers. It draws nothing itself: each frame it
    /// sets the view's world-per-pixel size and hands the view to DcRenderCoreServices.Renderer.
    /// </summary>
    public class MyDC3DServer : IDirectContext3DServer
    {
        private static readonly Guid ServerId = new Guid("5B7C3A2E-9D14-4F6B-A8E1-3C2D9F0B6A41");

        public Guid GetServerId() => ServerId;
        public ExternalServiceId GetServiceId() => Autodesk.Revit.DB.ExternalService.ExternalServices.BuiltInExternalServices.DirectContext3DService;
        public string GetName() => "Garvetia overlay";
        public string GetVendorId() => "Garvetia";
        public string GetDescription() => "Draws the Garvetia Edit Mode overlay.";
        public string GetApplicationId() => "";
        public string GetSourceId() => "";
        public bool UsesHandles() => false;

        public bool CanExecute(View dBView) => dBView is View3D && DcRenderCoreServices.Renderer != null;

        public bool UseInTransparentPass(View dBView) => false;

        public Outline GetBoundingBox(View dBView)
        {
            var pts = DcRenderCoreServices.ColoredEdgeLines.SelectMany(l => new[] { l.Line.GetEndPoint(0), l.Line.GetEndPoint(1) })
                .Concat(DcRenderCoreServices.ColoredDrainPoints.Where(p => p.Position != null).Select(p => p.Position))
                .ToList();
            if (pts.Count == 0)
                return null;
            return new Outline(new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
                               new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
        }

        public void RenderScene(View dBView, DisplayStyle displayStyle)
        {
            try
            {
                DcRenderCoreServices.WorldPerPixel = GetWorldPerPixel(dBView);
                DcRenderCoreServices.Renderer?.RenderScene(dBView, displayStyle);
            }
            catch (Exception ex)
            {
                ErrorLog.ReportError("CORE-004", "MyDC3DServer.RenderScene", ex);
            }
        }

        /// <summary>
        /// World size of one screen pixel: the width of the zoomed area across the view, over the
        /// width of its window. Negative when the view has no open window.
        /// </summary>
        private static double GetWorldPerPixel(View view)
        {
            UIView uiView = new UIDocument(view.Document).GetOpenUIViews().FirstOrDefault(v => v.ViewId == view.Id);
            if (uiView == null)
                return -1;

            IList<XYZ> corners = uiView.GetZoomCorners();
            Rectangle rect = uiView.GetWindowRectangle();
            int widthPx = rect.Right - rect.Left;
            if (widthPx <= 0)
                return -1;

            return Math.Abs((corners[1] - corners[0]).DotProduct(view.RightDirection)) / widthPx;
        }
    }
}
