using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CalleBex
{
    // Demanda esperada de barras de stock por FlashingSegment.
    //
    // 1) Cada flashing cubre su longitud más 0,1 m de solape en cada junta
    //    con un vecino (en un run cerrado, en ambos extremos).
    // 2) Esa cobertura se corta en piezas de 2,5 m que se solapan 0,1 m
    //    entre sí (2,4 m efectivos por pieza adicional).
    // 3) Las piezas se empaquetan first-fit decreasing en barras de 2,5 m.
    // 4) Cada barra se reparte entre los flashings en proporción a la
    //    longitud que ocupa cada uno en ella.
    public static class FlashingStockDemandAllocator
    {
        // Longitud de la barra de stock, en metros.
        private const double FlashingStockLengthMeters = 2.5;

        // Solape entre piezas consecutivas, en metros.
        private const double FlashingOverlapMeters = 0.1;

        // Cobertura efectiva de cada pieza adicional (barra menos solape).
        private const double FlashingEffectiveCoverageMeters = 2.4;

        private const double FlashingCornerOverhangMeters = 0.1;

        // Tolerancia numérica para la comparación de longitudes en metros.
        private const double Tol = 1e-6;

        /// <summary>
        /// The shares in each bin add up to 1, so a run's demands sum to the number of bars used. A
        /// partly filled bar is still charged in full.
        /// </summary>
        public static Dictionary<FlashingSegment, double> AllocateForRun(GutterRun run)
        {
            var result = new Dictionary<FlashingSegment, double>();
            if (run?.FlashingSegments == null || run.FlashingSegments.Count == 0)
            {
                return result;
            }

            List<FlashingSegment> flashings = run.FlashingSegments;
            var pieces = new List<Piece>();
            for (int i = 0; i < flashings.Count; i++)
            {
                FlashingSegment seg = flashings[i];
                if (seg == null)
                {
                    continue;
                }
                // Lengths arrive in Revit feet. Negative or near-zero lengths are skipped, but
                // they still count as positions for the overlap rule below.
                double lengthMeters = Math.Max(0.0, UnitUtils.ConvertFromInternalUnits(seg.LengthFeet, UnitTypeId.Meters));
                if (lengthMeters <= Tol)
                {
                    continue;
                }
                // Open runs get no overlap at their outer ends. Closed runs get both overlaps,
                // even with a single flashing. Null entries also count as positions.
                bool overlapAtStart = run.IsClosed || i > 0;
                bool overlapAtEnd = run.IsClosed || i < flashings.Count - 1;
                double coverage = lengthMeters
                    + (overlapAtStart ? FlashingOverlapMeters : 0.0)
                    + (overlapAtEnd ? FlashingOverlapMeters : 0.0);
                // Example: a 3.0 m middle flashing needs 3.2 m of coverage and is cut into pieces
                // of 2.5 m and 0.8 m.
                AppendPiecesFromCoverageLength(pieces, seg, coverage);
            }

            if (pieces.Count == 0)
            {
                return result;
            }

            foreach (List<Piece> bin in PackIntoBins(pieces))
            {
                double binTotal = bin.Sum(p => Math.Max(0.0, p.LengthMeters));
                if (binTotal <= Tol)
                {
                    continue;
                }
                foreach (Piece piece in bin)
                {
                    if (piece.Segment == null)
                    {
                        continue;
                    }
                    // Shares are relative to the bin's contents, not to the stock length. Pieces
                    // of 0.8 m (A) and 1.2 m (B) in one bar give A 0.4 and B 0.6.
                    double share = Math.Max(0.0, piece.LengthMeters) / binTotal;
                    result[piece.Segment] = (result.TryGetValue(piece.Segment, out double prev) ? prev : 0.0) + share;
                }
            }
            return result;
        }

        public static void ApplyExpectedDemandToFlashingSegments(GutterRun run)
        {
            if (run?.FlashingSegments == null)
            {
                return;
            }

            // Zeroing first means segments that get no pieces end at 0 instead of keeping an old
            // value.
            foreach (FlashingSegment f in run.FlashingSegments)
            {
                if (f != null)
                {
                    f.ExpectedStockDemand = 0.0;
                }
            }

            foreach (KeyValuePair<FlashingSegment, double> kv in AllocateForRun(run))
            {
                if (kv.Key != null)
                {
                    kv.Key.ExpectedStockDemand = kv.Value;
                }
            }
        }

        // Corta la cobertura requerida en piezas de barra completa más una
        // última pieza con el resto (incluidos los solapes entre piezas).
        private static void AppendPiecesFromCoverageLength(List<Piece> pieces, FlashingSegment seg, double requiredCoverageMeters)
        {
            if (pieces == null || seg == null || requiredCoverageMeters <= Tol)
            {
                return;
            }

            int count = 1;
            double covered = FlashingStockLengthMeters;
            // count is the fewest pieces whose coverage (2.5 m for the first, 2.4 m for each
            // after) reaches the requirement within Tol.
            while (covered + Tol < requiredCoverageMeters)
            {
                count++;
                covered = FlashingStockLengthMeters + (count - 1) * FlashingEffectiveCoverageMeters;
            }

            // Each extra piece adds 0.1 m of overlap to the material cut.
            double totalLength = requiredCoverageMeters + (count - 1) * FlashingOverlapMeters;
            for (int i = 0; i < count - 1; i++)
            {
                pieces.Add(new Piece { Segment = seg, LengthMeters = FlashingStockLengthMeters });
            }

            // last equals required − (count − 1)·2.4. The minimal count keeps it at or below 2.5 m
            // and, when count > 1, above 0.1 m, so the clamps only catch rounding.
            double last = totalLength - (count - 1) * FlashingStockLengthMeters;
            if (last < Tol)
            {
                last = FlashingStockLengthMeters;
            }
            if (last > FlashingStockLengthMeters)
            {
                last = FlashingStockLengthMeters;
            }
            pieces.Add(new Piece { Segment = seg, LengthMeters = last });
        }

        // First-fit decreasing: de la pieza más larga a la más corta, cada
        // una va a la primera barra con espacio suficiente; si ninguna
        // alcanza se abre una barra nueva.
        private static List<List<Piece>> PackIntoBins(List<Piece> pieces)
        {
            var bins = new List<List<Piece>>();
            var residual = new List<double>();
            // OrderByDescending is stable, so equal lengths keep segment order. Full 2.5 m pieces
            // each fill a bar of their own.
            foreach (Piece piece in pieces.OrderByDescending(p => p.LengthMeters))
            {
                double len = Math.Max(0.0, piece.LengthMeters);
                if (len <= Tol)
                {
                    continue;
                }

                int target = -1;
                for (int bi = 0; bi < residual.Count; bi++)
                {
                    // Tol lets a piece that exactly fills the remaining space fit despite
                    // rounding.
                    if (residual[bi] + Tol >= len)
                    {
                        target = bi;
                        break;
                    }
                }

                if (target < 0)
                {
                    bins.Add(new List<Piece> { piece });
                    residual.Add(FlashingStockLengthMeters - len);
                }
                else
                {
                    bins[target].Add(piece);
                    residual[target] -= len;
                }
            }
            return bins;
        }

        private sealed class Piece
        {
            public FlashingSegment Segment;
            public double LengthMeters;
        }
    }
}
