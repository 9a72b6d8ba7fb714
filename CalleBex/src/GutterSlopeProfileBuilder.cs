using System;
using System.Collections.Generic;
using System.Linq;

namespace CalleBex
{
    /// <summary>
    /// Recomputes connector and segment elevation offsets for gutter runs from each run's
    /// MinSlopePercent. GarvetiaConfig.UseAlternativeSlopeProfile selects one of two profile
    /// algorithms. Offsets are zero or negative feet below the highest keyed connector.
    /// </summary>
    public static class GutterSlopeProfileBuilder
    {
        // ============================================================
        // FEATURE FLAG
        // false = ORIGINAL PROFILE ALGORITHM
        // true  = ALTERNATIVE NON-INCREMENTAL SLOPE ALGORITHM
        // ============================================================
        private static bool UseAlternativeSlopeComputation => GarvetiaConfig.UseAlternativeSlopeProfile;

        /// <summary>
        /// Parameter value to write to the Slope Percentage instance parameter on Fabrication Parts.
        /// </summary>
        public const string RevitParamSlopePercent = "Slope percentage";

        /// <summary>
        /// A null list is ignored. Each run is recomputed independently of the others.
        /// </summary>
        public static void Recompute(List<GutterRun> runs)
        {
            if (runs == null) return;
            foreach (var r in runs) Recompute(r);
        }

        /// <summary>
        /// The reset runs before every guard, so a run that fails a guard ends with a flat,
        /// all-zero profile rather than values from an earlier call.
        /// </summary>
        public static void Recompute(GutterRun run)
        {
            if (run == null) return;

            // Reset profile-derived Z offsets so Recompute() cannot stack onto itself.
            if (run.Connectors != null)
            {
                foreach (var gcObj in run.Connectors)
                {
                    if (gcObj is GutterConnectorBase gc)
                        gc.ElevationOffsetFeet = 0.0;
                }
            }
            if (run.Segments != null)
            {
                foreach (var seg in run.Segments)
                {
                    seg.StartElevationOffsetFeet = 0.0;
                    seg.EndElevationOffsetFeet = 0.0;
                    seg.SlopePercent = 0.0;
                }
            }

            // Guard: must have connectors and segments to drive the profile.
            if (run.Connectors == null || run.Connectors.Count == 0) return;
            if (run.Segments == null || run.Segments.Count == 0) return;

            // A zero or negative minimum slope leaves the profile flat.
            double slope = run.MinSlopePercent;
            if (slope <= 0.0) return;

            // Entries that are not GutterConnectorBase are dropped. RunParameter order defines the
            // path, and OrderBy is stable, so equal parameters keep their list order.
            var conns = run.Connectors
                .OfType<GutterConnectorBase>()
                .OrderBy(c => c.RunParameter)
                .ToList();

            if (conns.Count < 2) return;

            bool isClosed = run.IsClosed;

            // The flag is read on every call, so a config change takes effect on the next
            // recompute.
            if (UseAlternativeSlopeComputation)
            {
                // ============================================================
                // ALTERNATIVE NON-INCREMENTAL SLOPE ALGORITHM
                //
                // - Fully array-based (no incremental mutation)
                // - Cyclic interpolation around closed loop
                // ============================================================

                ComputeUniformSlopeProfile(conns, run, slope, isClosed);
                return;
            }

            // ============================================================
            // ORIGINAL PROFILE ALGORITHM (DEFAULT)
            // ============================================================
            ComputeOriginalProfile(conns, run, slope, isClosed);

        }
        // ------------------------------------------------------------
        // Helper: build the arc-length array for an ordered set of
        // connectors. arcLen[i] is the length of the segment from
        // connector i to connector i+1. The array always has Count
        // entries; for closed runs arcLen[n-1] is the closing segment.
        // ------------------------------------------------------------
        private static double[] BuildArcLengthArray(List<GutterConnectorBase> conns, GutterRun run, bool isClosed)
        {
            // Segments are matched by the directed key "start|end". A segment stored in the
            // opposite direction, or not stored at all, gives that step a length of 0. With
            // duplicate keys the last segment wins.
            int n = conns.Count;
            var segMap = new Dictionary<string, GutterSegment>();
            foreach (var seg in run.Segments)
            {
                string key = seg.StartConnectorId + "|" + seg.EndConnectorId;
                segMap[key] = seg;
            }

            double[] arcLen = new double[n];
            int segCount = isClosed ? n : n - 1;
            for (int i = 0; i < segCount; i++)
            {
                // The modulo makes the last entry of a closed run the segment from the final
                // connector back to the first.
                int j = (i + 1) % n;
                string key = conns[i].ComponentId + "|" + conns[j].ComponentId;
                if (segMap.TryGetValue(key, out var seg))
                {
                    arcLen[i] = seg.LengthFeet;
                }
                else
                {
                    arcLen[i] = 0.0;
                }
            }
            // For open runs, arcLen[n-1] stays 0 (sentinel).
            return arcLen;
        }

        // ------------------------------------------------------------
        // Sloped‑profile computation — original algorithm (default).
        // ------------------------------------------------------------
        private static void ComputeOriginalProfile(
            List<GutterConnectorBase> conns,
            GutterRun run,
            double slope,
            bool isClosed)
        {
            if (conns == null || conns.Count < 2)
                return;
            if (run == null || run.Segments == null)
                return;

            // Only drains are lowered directly. High points and clamped endpoints stay at 0, and
            // plain connectors are interpolated between their keyed neighbours.
            int n = conns.Count;
            var arcLen = BuildArcLengthArray(conns, run, isClosed);

            // ------------------------------------------------------------
            // Classify each connector position in the ordered path.
            // keyKind[i]: -1 = drain, 0 = interpolated, 1 = high point,
            // 2 = open-run endpoint that is neither drain nor high point.
            // ------------------------------------------------------------
            var keyKind = new int[n];
            var keyPositions = new List<int>();

            // Determine drains, high points, and endpoints.
            for (int i = 0; i < n; i++)
            {
                var conn = conns[i];
                // A DrainConnector is always classed as a drain, even when flagged as a high
                // point. High point takes precedence over endpoint.
                bool isHP = conn is HighPointConnector || conn.IsHighPoint;
                bool isEndpoint = !isClosed && (i == 0 || i == n - 1);

                if (conn is DrainConnector)
                {
                    keyKind[i] = -1; // drain
                    keyPositions.Add(i);
                }
                else if (isHP)
                {
                    keyKind[i] = 1;  // high point
                    keyPositions.Add(i);
                }
                else if (isEndpoint)
                {
                    keyKind[i] = 2;  // clamped endpoint
                    keyPositions.Add(i);
                }
            }

            // If no key positions, there is nothing to compute.
            if (keyPositions.Count == 0 || !keyPositions.Any(i => keyKind[i] > 0))
                return;

            // Compute Z offsets for drains: walking from each high point in
            // both path directions, each drain reached before the next high
            // point drops by the accumulated distance times the slope.
            var runZ = new double[n];
            for (int i = 0; i < n; i++) runZ[i] = 0.0;

            // The slope is per 1000 feet. A slope of 5 gives 0.005 ft per foot, so a drain 40 ft
            // from a high point sits at -0.2.
            double slopeFracPerFoot = slope / 1000.0;

            // Only high points and clamped endpoints (kind > 0) seed walks. A drain that no walk
            // reaches stays at 0.
            foreach (int foi in keyPositions)
            {
                if (keyKind[foi] > 0)
                {
                    // Forward walk: HP → drains ahead
                    double fCum = 0.0;
                    int currPos = foi;
                    int steps = 0;
                    // The steps bound and the return-to-start check stop the walk on a closed run.
                    while (steps < n)
                    {
                        int fNext = (currPos + 1) % n;
                        // An open run never wraps from the last connector to the first.
                        if (!isClosed && fNext == 0 && currPos == n - 1) break;
                        // The segment into fNext is added before fNext is tested, so the drain's
                        // distance includes it.
                        fCum += arcLen[currPos];
                        // Drains do not stop the walk, so each successive drain is lower. The next
                        // high point or endpoint does stop it.
                        if (keyKind[fNext] > 0) break;
                        if (keyKind[fNext] < 0)
                        {
                            double drainZ = -fCum * slopeFracPerFoot;
                            // If multiple sources push down to the same drain,
                            // take the LOWEST Z (maximum downhill slope) so the
                            // drain is self-consistent from every direction.
                            if (drainZ < runZ[fNext])
                                runZ[fNext] = drainZ;
                        }
                        currPos = fNext;
                        steps++;
                        if (currPos == foi) break;
                    }
                    // Backward walk: HP → drains behind
                    fCum = 0.0;
                    currPos = foi;
                    steps = 0;
                    while (steps < n)
                    {
                        // Walking backward, arcLen[bPrev] is the segment from bPrev to currPos.
                        int bPrev = (currPos - 1 + n) % n;
                        if (!isClosed && currPos == 0) break;
                        fCum += arcLen[bPrev];
                        if (keyKind[bPrev] > 0) break;
                        if (keyKind[bPrev] < 0)
                        {
                            double drainZ = -fCum * slopeFracPerFoot;
                            if (drainZ < runZ[bPrev])
                                runZ[bPrev] = drainZ;
                        }
                        currPos = bPrev;
                        steps++;
                        if (currPos == foi) break;
                    }
                }
            }

            // Copy drain-side results to the interpolated array.
            var runZInterp = new double[n];
            for (int i = 0; i < n; i++)
                runZInterp[i] = runZ[i];

            // Interpolate through plain (non-key, non-endpoint) connectors.
            for (int i = 0; i < n; i++)
            {
                // Drains, high points and endpoints keep their runZ values. Only unkeyed
                // connectors are filled here.
                if (keyKind[i] == 0)
                {
                    int prevKey = -1, nextKey = -1;
                    double dPrev = 0.0, dNext = 0.0;

                    int p = i;
                    int steps = 0;
                    while (steps < n)
                    {
                        int prev = (p - 1 + n) % n;
                        if (!isClosed && p == 0) break;
                        dPrev += arcLen[prev];
                        // Any keyed connector, including a drain or an endpoint, bounds the
                        // bracket.
                        if (keyKind[prev] != 0) { prevKey = prev; break; }
                        p = prev; steps++;
                        if (p == i) break;
                    }

                    p = i;
                    steps = 0;
                    while (steps < n)
                    {
                        int next = (p + 1) % n;
                        if (!isClosed && p == n - 1) break;
                        // Walking forward, arcLen[p] is the segment leaving p.
                        dNext += arcLen[p];
                        if (keyKind[next] != 0) { nextKey = next; break; }
                        p = next; steps++;
                        if (p == i) break;
                    }

                    if (prevKey >= 0 && nextKey >= 0)
                    {
                        double total = dPrev + dNext;
                        // A zero total occurs when both bracketing segments have no matched
                        // length. The previous key's value is used then.
                        if (total > 1e-12)
                        {
                            // With dPrev 10, dNext 30, previous key 0 and next key -0.2, f = 0.25
                            // and the connector gets -0.05.
                            double f = dPrev / total;
                            runZInterp[i] = runZ[prevKey] * (1.0 - f) + runZ[nextKey] * f;
                        }
                        else
                        {
                            runZInterp[i] = runZ[prevKey];
                        }
                    }
                    else if (prevKey >= 0)
                    {
                        runZInterp[i] = runZ[prevKey];
                    }
                    else if (nextKey >= 0)
                    {
                        runZInterp[i] = runZ[nextKey];
                    }
                    else
                    {
                        runZInterp[i] = 0.0;
                    }
                }
            }

            // For open runs: endpoints that are neither drains nor high points
            // take the adjacent connector's Z extended by one segment of slope,
            // as long as that stays below the plane.
            if (!isClosed && n >= 2)
            {
                // The step n-1 visits only index 0 and index n-1. With n = 2 the step is 1, which
                // still visits both.
                for (int ep = 0; ep < n; ep += (n - 1))
                {
                    if (keyKind[ep] == 2) // non-drain endpoint
                    {
                        // arcLen[0] is the segment 0→1, and arcLen[n-2] is the segment n-2→n-1.
                        double segLen = arcLen[ep == 0 ? 0 : n - 2];
                        if (segLen > 1e-9)
                        {
                            // The endpoint sits one segment's slope above its neighbour. With the
                            // neighbour at -0.3, 20 ft and 0.005 ft per foot, the endpoint gets
                            // -0.2. If the result is not below 0, the endpoint stays at 0.
                            double chainZ = ep == 0
                                ? runZInterp[1] + segLen * slopeFracPerFoot
                                : runZInterp[n - 2] + segLen * slopeFracPerFoot;
                            if (chainZ < 0.0)
                                runZInterp[ep] = chainZ;
                        }
                    }
                }
            }

            // ============================================================
            // Write ElevationOffsetFeet on connectors.
            // ============================================================
            for (int i = 0; i < n; i++)
            {
                conns[i].ElevationOffsetFeet = runZInterp[i];
            }

            // Sync connector changes into segment StartElevationOffsetFeet /
            // EndElevationOffsetFeet so in-memory profile data is consistent.
            var connZMap = new Dictionary<string, double>(n);
            // With duplicate ComponentIds the last connector's value is used.
            for (int ci = 0; ci < n; ci++)
                connZMap[conns[ci].ComponentId] = runZInterp[ci];

            foreach (var seg in run.Segments)
            {
                // Null ids become "" because Dictionary lookups throw on a null key. Ids not found
                // in the run give 0.
                var startId = seg.StartConnectorId ?? "";
                var endId = seg.EndConnectorId ?? "";
                if (!connZMap.TryGetValue(startId, out double zStart)) zStart = 0.0;
                if (!connZMap.TryGetValue(endId, out double zEnd)) zEnd = 0.0;
                seg.StartElevationOffsetFeet = zStart;
                seg.EndElevationOffsetFeet = zEnd;
                // Positive means the segment falls from start to end. The factor 1000 mirrors the
                // division above, so a fall of 0.2 over 40 ft reports 5.
                seg.SlopePercent = seg.LengthFeet > 1e-9
                    ? (zStart - zEnd) / seg.LengthFeet * 1000.0
                    : 0.0;
            }
        }


        // ------------------------------------------------------------
        // Alternative sloped‑profile computation (non‑incremental).
        // ------------------------------------------------------------
        private static void ComputeUniformSlopeProfile(
            List<GutterConnectorBase> conns,
            GutterRun run,
            double slope,
            bool isClosed)
        {
            // Works on keyed connectors only. Each stretch between consecutive keys gets a signed
            // rise or fall, the chain is summed into a table, shifted so its maximum is 0, and
            // plain connectors are interpolated afterwards.
            if (conns == null || conns.Count < 2) return;
            if (run == null || run.Segments == null) return;

            int n = conns.Count;
            var arcLen = BuildArcLengthArray(conns, run, isClosed);
            double slopeFracPerFoot = slope / 1000.0;

            // ----------------------------------------------------------
            // 1. Classify connectors
            // ----------------------------------------------------------
            var keyKind = new int[n];
            var keyPositions = new List<int>();
            int firstHP = -1;

            for (int i = 0; i < n; i++)
            {
                var conn = conns[i];
                bool isHP = conn is HighPointConnector || conn.IsHighPoint;
                bool isEndpoint = !isClosed && (i == 0 || i == n - 1);

                if (conn is DrainConnector)
                {
                    keyKind[i] = -1; // drain
                    keyPositions.Add(i);
                }
                else if (isHP)
                {
                    keyKind[i] = 1;  // high point
                    keyPositions.Add(i);
                    if (firstHP < 0)
                        firstHP = i;
                }
                else if (isEndpoint)
                {
                    keyKind[i] = 2;  // clamped endpoint
                    keyPositions.Add(i);
                }
            }

            // Returning here leaves the zeros written by the reset.
            if (firstHP < 0)
                return; // no high point — nothing to compute

            int keyCount = keyPositions.Count;
            // A closed run with a single high point and no other key stays flat.
            if (keyCount < 2) return;

            // ----------------------------------------------------------
            // 2. Build cyclic or linear boundaries between consecutive
            //    keyed connectors and classify direction (-1 = toward a
            //    drain / downhill, +1 = toward a high point / uphill).
            // ----------------------------------------------------------
            int segCount = isClosed ? keyCount : keyCount - 1;
            var boundaryLen = new double[segCount];
            var direction = new int[segCount];   // -1 = downhill, +1 = uphill
            // lastDir starts at +1 so that the first stretch between equal kinds becomes downhill.
            int lastDir = 1; // first plateau segment becomes downhill

            for (int s = 0; s < segCount; s++)
            {
                int fromIdx = keyPositions[s];
                int toIdx   = keyPositions[(s + 1) % keyCount];

                // Sum arc-length along path (cyclic-safe)
                double len = 0.0;
                int idx = fromIdx;
                int safety = 0;
                // The sum always walks forward and wraps on closed runs. The safety counter caps
                // it at n steps.
                while (idx != toIdx && safety < n)
                {
                    len += arcLen[idx];
                    idx = (idx + 1) % n;
                    safety++;
                }
                boundaryLen[s] = len;

                // Determine direction
                int fromKind = keyKind[fromIdx] >= 0 ? 1 : 0;
                int toKind   = keyKind[toIdx]   >= 0 ? 1 : 0;
                if (fromKind > toKind)
                    direction[s] = -1; // HP (1) → drain (0) = downhill
                else if (fromKind < toKind)
                    direction[s] = 1;  // drain (0) → HP (1) = uphill
                else
                    direction[s] = -lastDir; // alternate on plateau
                // lastDir follows every stretch, not only plateaus. In HP, HP, HP the plateaus go
                // -1, then +1.
                lastDir = direction[s];
            }

            // ----------------------------------------------------------
            // 3. Scale slopes for closed runs with unequal down/up totals
            // ----------------------------------------------------------
            double downHorizTotal = 0.0;
            double upHorizTotal = 0.0;

            if (isClosed)
            {
                for (int s = 0; s < segCount; s++)
                {
                    if (direction[s] < 0) downHorizTotal += boundaryLen[s];
                    else                  upHorizTotal   += boundaryLen[s];
                }
            }

            double downSlopeFrac = slopeFracPerFoot;
            double upSlopeFrac   = slopeFracPerFoot;

            // On a closed loop, the shorter total is steepened so the chain returns to its start.
            // With 60 ft down, 20 ft up and 0.005 ft per foot, the upward slope becomes 0.015,
            // giving a drop of 0.3 and a rise of 0.3. Open runs are never scaled.
            if (isClosed && downHorizTotal > 1e-9 && upHorizTotal > 1e-9)
            {
                if (downHorizTotal >= upHorizTotal)
                    upSlopeFrac   = slopeFracPerFoot * (downHorizTotal / upHorizTotal);
                else
                    downSlopeFrac = slopeFracPerFoot * (upHorizTotal   / downHorizTotal);
            }

            // ----------------------------------------------------------
            // 4. Build cumulative Z table over keyed connectors only
            //    (starting from the first keyed connector at exactly 0)
            // ----------------------------------------------------------
            var zTable = new double[n];    // indexed by original connector index
            double cumZ = 0.0;
            zTable[keyPositions[0]] = 0.0;

            for (int s = 0; s < segCount; s++)
            {
                double sf = (direction[s] < 0) ? downSlopeFrac : upSlopeFrac;
                // The direction supplies the sign, so downhill stretches subtract their length
                // times the slope.
                double segZ = direction[s] * sf * boundaryLen[s];
                cumZ += segZ;
                // On closed runs the final stretch writes back into keyPositions[0]. The line that
                // follows resets that entry to 0.
                zTable[keyPositions[(s + 1) % keyCount]] = cumZ;
            }

            // For closed runs, ensure the first keyed connector stays at exactly 0
            // (compensate for any floating-point residual from the cyclic chain)
            if (isClosed)
                zTable[keyPositions[0]] = 0.0;

            // ----------------------------------------------------------
            // 5. Normalize so maximum = 0 (profile measured downward)
            // ----------------------------------------------------------
            double maxZ = double.NegativeInfinity;
            // Normalizing must run before interpolation, because plain connectors read the shifted
            // key values.
            for (int i = 0; i < keyCount; i++)
            {
                double z = zTable[keyPositions[i]];
                if (z > maxZ) maxZ = z;
            }
            if (!double.IsInfinity(maxZ))
            {
                for (int i = 0; i < keyCount; i++)
                    zTable[keyPositions[i]] -= maxZ;
            }

            // ----------------------------------------------------------
            // 6. Fill all connectors from the key table
            // ----------------------------------------------------------
            for (int i = 0; i < n; i++)
            {
                // Clamped endpoints (kind 2) are skipped along with high points, so they keep
                // their chained value.
                if (keyKind[i] > 0)
                {
                    // Already filled from zTable via keyPositions above
                    continue;
                }
                if (keyKind[i] < 0)
                {
                    // Drain — already filled from zTable via keyPositions above
                    continue;
                }

                // Plain (unkeyed) connector: interpolate within its bracket
                int prevKey = -1, nextKey = -1;
                double dPrev = 0.0, dNext = 0.0;

                int p = i;
                int steps = 0;
                while (steps < n)
                {
                    int prev = (p - 1 + n) % n;
                    if (!isClosed && p == 0) break;
                    dPrev += arcLen[prev];
                    if (keyKind[prev] != 0) { prevKey = prev; break; }
                    p = prev; steps++;
                    if (p == i) break;
                }

                p = i;
                steps = 0;
                while (steps < n)
                {
                    int next = (p + 1) % n;
                    if (!isClosed && p == n - 1) break;
                    dNext += arcLen[p];
                    if (keyKind[next] != 0) { nextKey = next; break; }
                    p = next; steps++;
                    if (p == i) break;
                }

                if (prevKey >= 0 && nextKey >= 0)
                {
                    double total = dPrev + dNext;
                    if (total > 1e-12)
                    {
                        double f = dPrev / total;
                        zTable[i] = zTable[prevKey] * (1.0 - f) + zTable[nextKey] * f;
                    }
                    else
                    {
                        zTable[i] = zTable[prevKey];
                    }
                }
                else if (prevKey >= 0)
                {
                    zTable[i] = zTable[prevKey];
                }
                else if (nextKey >= 0)
                {
                    zTable[i] = zTable[nextKey];
                }
                else
                {
                    zTable[i] = 0.0;
                }
            }

            // ----------------------------------------------------------
            // 7. Write back to connectors
            // ----------------------------------------------------------
            for (int i = 0; i < n; i++)
            {
                conns[i].ElevationOffsetFeet = zTable[i];
            }

            // Sync connector changes into segment Start/EndElevationOffsetFeet
            // so run.Segments has the correct profile elevation data.
            var alt_connZMap = new Dictionary<string, double>(n);
            for (int ci = 0; ci < n; ci++)
                alt_connZMap[conns[ci].ComponentId] = zTable[ci];
            // Segment offsets and SlopePercent are derived the same way as in the default
            // algorithm.
            foreach (var seg in run.Segments)
            {
                var startId = seg.StartConnectorId ?? "";
                var endId = seg.EndConnectorId ?? "";
                if (!alt_connZMap.TryGetValue(startId, out double zStart)) zStart = 0.0;
                if (!alt_connZMap.TryGetValue(endId, out double zEnd)) zEnd = 0.0;
                seg.StartElevationOffsetFeet = zStart;
                seg.EndElevationOffsetFeet = zEnd;
                seg.SlopePercent = seg.LengthFeet > 1e-9
                    ? (zStart - zEnd) / seg.LengthFeet * 1000.0
                    : 0.0;
            }
        }

    }
}
