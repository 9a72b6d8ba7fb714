/*
 * Gathers the straight sketch lines that define a roof slope from every footprint roof in a Revit
 * document, as one flat list. Curves that are not lines, or whose slope flag cannot be read, are
 * left out.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace CalleBex
{
    public class ElementCollector
    {
        /// <summary>
        /// Collects the slope-defining lines of all footprint roofs in the document.
        /// </summary>
        public static List<Line> CollectRoofPreviewLines(Document doc)
        {
            var assembledLines = new List<Line>();

            // A null document yields the empty list rather than an exception.
            if (doc == null)
                return assembledLines;

            var roofs = new FilteredElementCollector(doc)
                .OfClass(typeof(FootPrintRoof))
                .Cast<FootPrintRoof>();

            foreach (FootPrintRoof roof in roofs)
            {
                // Each roof's footprint sketch comes as an array of loops, each loop a
                // ModelCurveArray, so the two nested loops visit every sketch curve of the roof.
                ModelCurveArrArray modelCurveArrArray = roof.GetProfiles();

                foreach (object curveArrayObject in modelCurveArrArray)
                {
                    foreach (ModelCurve modelCurve in (ModelCurveArray)curveArrayObject)
                    {
                        if (modelCurve == null)
                            continue;

                        bool definesSlope = false;

                        // A curve whose slope flag throws is skipped instead of aborting the whole
                        // collection.
                        try
                        {
                            definesSlope = roof.get_DefinesSlope(modelCurve);
                        }
                        catch
                        {
                            continue;
                        }

                        if (!definesSlope)
                            continue;

                        // Slope-defining arcs and other non-line curves are dropped by this cast.
                        var geometry = modelCurve.GeometryCurve as Line;
                        if (geometry == null)
                            continue;

                        assembledLines.Add(geometry);
                    }
                }
            }

            return assembledLines;
        }
    }
}
