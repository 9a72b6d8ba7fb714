// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// DrawContext records every flushed buffer; StandInDrawFrame plays the part of Revit's redraw.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.ExternalService.ExternalServices;

namespace Autodesk.Revit.DB.DirectContext3D
{
    /// <summary>Stand-in only: one FlushBuffer call as drawn (copies of the vertices and indices used).</summary>
    public class StandInFlush
    {
        public List<VertexPositionColored> Vertices { get; internal set; }
        public List<int> Indices { get; internal set; }
        public PrimitiveType PrimitiveType { get; internal set; }
        public int Start { get; internal set; }
        public int PrimitiveCount { get; internal set; }
        public bool TransparentPass { get; internal set; }
    }

    public static class DrawContext
    {
        private static bool _transparentPass;

        /// <summary>Stand-in only: the buffers flushed since the last frame began (or the last Clear).</summary>
        public static List<StandInFlush> StandInFlushed { get; } = new List<StandInFlush>();

        public static bool IsTransparentPass() => _transparentPass;

        public static void FlushBuffer(VertexBuffer vertexBuffer, int vertexCount, IndexBuffer indexBuffer, int indexCount,
            VertexFormat vertexFormat, EffectInstance effectInstance, PrimitiveType primitiveType, int start, int primitiveCount)
        {
            if (vertexBuffer == null || indexBuffer == null || vertexFormat == null || effectInstance == null)
                throw new ArgumentNullException();
            if (vertexBuffer.IsMapped || indexBuffer.IsMapped)
                throw new ArgumentException("Buffers must be unmapped before they are flushed.");
            if (vertexCount > vertexBuffer.Vertices.Count || indexCount > indexBuffer.Indices.Count)
                throw new ArgumentException("More vertices or indices are flushed than were written.");
            int end = (start + primitiveCount) * 3;
            if (start < 0 || primitiveCount < 0 || end > indexCount)
                throw new ArgumentException("The primitive range lies outside the index buffer.");
            List<int> indices = indexBuffer.Indices.Take(indexCount).ToList();
            for (int i = start * 3; i < end; i++)
                if (indices[i] < 0 || indices[i] >= vertexCount)
                    throw new ArgumentException("An index points outside the vertices flushed.");

            StandInFlushed.Add(new StandInFlush
            {
                Vertices = vertexBuffer.Vertices.Take(vertexCount).ToList(),
                Indices = indices,
                PrimitiveType = primitiveType,
                Start = start,
                PrimitiveCount = primitiveCount,
                TransparentPass = _transparentPass
            });
        }

        /// <summary>
        /// Stand-in only: redraws a view as Revit does. StandInFlushed is cleared, then every active
        /// DirectContext3D server that can execute in the view renders its opaque pass, and its
        /// transparent pass when it asks for one.
        /// </summary>
        public static void StandInDrawFrame(View view, DisplayStyle displayStyle)
        {
            StandInFlushed.Clear();
            var service = (MultiServerService)ExternalServiceRegistry.GetService(BuiltInExternalServices.DirectContext3DService);
            foreach (Guid id in service.GetActiveServerIds())
            {
                if (!(service.GetServer(id) is IDirectContext3DServer server) || !server.CanExecute(view))
                    continue;
                server.RenderScene(view, displayStyle);
                if (!server.UseInTransparentPass(view))
                    continue;
                _transparentPass = true;
                try { server.RenderScene(view, displayStyle); }
                finally { _transparentPass = false; }
            }
        }
    }
}
