// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// What the person picks comes from a queue the host fills; an empty queue acts as Esc.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Element,
        PointOnElement,
        Edge,
        Face
    }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        private readonly Document _document;
        private readonly Queue<(Reference Reference, XYZ Position)> _picks = new Queue<(Reference, XYZ)>();
        private List<ElementId> _ids = new List<ElementId>();

        internal Selection(Document document) { _document = document; }

        public ICollection<ElementId> GetElementIds() => new List<ElementId>(_ids);

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            if (elementIds == null)
                throw new ArgumentNullException(nameof(elementIds));
            _ids = new List<ElementId>(elementIds);
        }

        /// <summary>Stand-in only: the next thing the person clicks for PickObject, with the cursor position (for sub-element picks).</summary>
        public void StandInQueuePick(Reference reference, XYZ position = null)
        {
            if (reference == null)
                throw new ArgumentNullException(nameof(reference));
            _picks.Enqueue((reference, position ?? reference.GlobalPoint));
        }

        /// <summary>Stand-in only: the next point the person clicks for PickPoint.</summary>
        public void StandInQueuePoint(XYZ point)
        {
            if (point == null)
                throw new ArgumentNullException(nameof(point));
            _picks.Enqueue((null, point));
        }

        /// <summary>Stand-in only: how many queued picks are left.</summary>
        public int StandInPendingPicks => _picks.Count;

        /// <summary>
        /// Takes queued picks in order. A pick of the wrong kind or one the filter refuses cannot be
        /// clicked: the filter has seen it (as when the cursor passes over it) and the next one is taken.
        /// </summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            while (_picks.Count > 0)
            {
                (Reference reference, XYZ position) = _picks.Dequeue();
                if (reference == null)
                    throw new InvalidOperationException("Stand-in: a point is queued where PickObject expects a reference.");
                if (objectType != ObjectType.Element && position == null)
                    throw new InvalidOperationException("Stand-in: a sub-element pick needs the cursor position.");
                if ((objectType == ObjectType.Edge && !(reference.GeometryObject is Edge))
                    || (objectType == ObjectType.Face && !(reference.GeometryObject is Face))
                    || (objectType == ObjectType.PointOnElement && reference.GeometryObject == null))
                    continue;
                if (selectionFilter != null)
                {
                    if (!selectionFilter.AllowElement(_document.GetElement(reference)))
                        continue;
                    if (objectType != ObjectType.Element && !selectionFilter.AllowReference(reference, position))
                        continue;
                }
                return objectType == ObjectType.Element ? reference : reference.WithGlobalPoint(position);
            }
            throw new Autodesk.Revit.Exceptions.OperationCanceledException();
        }

        // The point is taken as given; the host queues one that lies on the view's work plane.
        public XYZ PickPoint(string statusPrompt)
        {
            if (_picks.Count == 0)
                throw new Autodesk.Revit.Exceptions.OperationCanceledException();
            (Reference reference, XYZ position) = _picks.Dequeue();
            if (reference != null)
                throw new InvalidOperationException("Stand-in: a reference is queued where PickPoint expects a point.");
            return position;
        }
    }
}
