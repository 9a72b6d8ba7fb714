/*
 * Renders a DirectContext3D overlay for a Revit view, rebuilding all of its geometry on each
 * RenderScene call from static state exposed by DcRenderCoreServices. RenderScene first works out
 * the view direction and how big one screen unit is in model space: the world-per-pixel figure in
 * orthographic views, or a fixed scale factor in perspective. It then draws its layers in a fixed
 * order: edges and their highlights, then offset, normal, slope and flashing tubes, then drain and
 * high-point cones, pointer arrows, downpipe diagnostics and run-number badges. Every shape comes
 * from a small set of primitive helpers (tube, cone, octahedron, pointer, quad, disc). Each helper
 * fills fresh vertex and index buffers, flushes them through DrawContext and disposes them in the
 * same call. Layers are separated by moving their vertices along the view direction by a per-layer
 * depth bias, with badges pushed furthest.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using DrateNex;

namespace CalleBex
{
    /// <summary>
    /// Holds no instance state. Everything it draws comes from the view passed in and from
    /// DcRenderCoreServices, read again on each call.
    /// </summary>
    public class Dc3dRenderer : IDc3dRenderer
    {
        /// <summary>
        /// Per-layer offsets along the view direction, in model units. Plain edges use 0.02 and
        /// drain cones 0.03. Selected edges use 0.03, and hovered edges 0.04. A layer with a larger
        /// offset is drawn over one with a smaller offset.
        /// </summary>
        private const double EdgeDepthBias          = 0.02;
        private const double PointDepthBias         = 0.03;
        /// <summary>
        /// The highlighted biases sit above the plain ones. The point value 0.05 is also reused for
        /// the flashing-chain tubes.
        /// </summary>
        private const double HighlightedEdgeDepthBias  = 0.03;
        private const double HighlightedPointDepthBias = 0.05;

        /// <summary>
        /// Perspective views have no usable world-per-pixel figure, so pixel-style sizes from
        /// DcRenderCoreServices are multiplied by this factor instead. For example, a CrossSize of
        /// 10 becomes 0.1 model units.
        /// </summary>
        private const double PerspectiveWorldScale = 0.01;

        /// <summary>
        /// Ring resolution for the pointer arrow's cone and shaft.
        /// </summary>
        private const int ComponentPointerSegments = 24;

        /// <summary>
        /// Ring resolution for every thick line drawn through DrawThickLine.
        /// </summary>
        private const int LineTubeSides = 16;
        /// <summary>
        /// Ring resolution for drain and high-point cones.
        /// </summary>
        private const int ConeSides = 16;

        /// <summary>
        /// This bias is shared by the pointer arrow, the connector octahedra and all downpipe
        /// diagnostics, so they draw over every edge and point layer.
        /// </summary>
        private const double ComponentPointerDepthBias      = 0.06;
        /// <summary>
        /// GetPulseScale multiplies selected markers by 1 ± this value, so they swing between 0.85
        /// and 1.15 of their enlarged size.
        /// </summary>
        private const double PulseAmplitude                 = 0.15;
        private const double PulseFrequencyHz               = 1.0;
        /// <summary>
        /// The asterisk factors scale the absorbed-marker arms relative to the cone. Arm
        /// half-length and radius are fractions of the cone's half-base, and the gap above the cone
        /// is a fraction of its height.
        /// </summary>
        private const double AsteriskArmHalfLenFactor       = 0.85;
        private const double AsteriskArmRadiusFactor        = 0.13;
        private const double AsteriskGapFactor              = 0.45;

        /// <summary>
        /// Fixed colour of the pointer arrow. DrawComponentPointer takes no colour argument.
        /// </summary>
        private const byte ComponentPointerR = 128;
        private const byte ComponentPointerG = 128;
        private const byte ComponentPointerB = 128;

        /// <summary>
        /// Colour of the downpipe projection ray line.
        /// </summary>
        private const byte DownpipeProjectionRayR = 0;
        private const byte DownpipeProjectionRayG = 190;
        private const byte DownpipeProjectionRayB = 220;

        // Run-number badge constants.
        private const double LabelDepthBias      = 0.4;
        /// <summary>
        /// Digits sit 0.02 further along the view direction than the badge disc, so they draw over
        /// it. Both lie well above every other layer's bias.
        /// </summary>
        private const double LabelDigitDepthBias = LabelDepthBias + 0.02;

        /// <summary>
        /// Badge background colours for three states: the normal state, the selected run, and other
        /// runs while some run is selected.
        /// </summary>
        private const byte BadgeBgR  = 45;
        private const byte BadgeBgG  = 45;
        private const byte BadgeBgB  = 48;
        private const byte BadgeSelR = 40;
        private const byte BadgeSelG = 150;
        private const byte BadgeSelB = 220;
        private const byte BadgeDimR = 160;
        private const byte BadgeDimG = 160;
        private const byte BadgeDimB = 160;

        /// <summary>
        /// Colour of every seven-segment stroke.
        /// </summary>
        private const byte DigitR = 255;
        private const byte DigitG = 255;
        private const byte DigitB = 255;

        // Seven-segment bitmask table.
        private static readonly int[] SevenSegMasks =
        {
            0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F
        };

        /// <summary>
        /// Ring resolution of the badge background disc.
        /// </summary>
        private const int BadgeDiscSegments = 24;

        /// <summary>
        /// Entry point for each redraw. Each block reads its own DcRenderCoreServices properties
        /// and draws immediately, so later blocks overlay earlier ones only through their larger
        /// depth biases.
        /// </summary>
        public void RenderScene(View view, DisplayStyle displayStyle)
        {
            // Only a View3D can be perspective, so every other view type goes down the
            // orthographic or world-size paths.
            bool isPerspective = view is View3D v && v.IsPerspective;
            double wpp = DcRenderCoreServices.WorldPerPixel;
            // Without a positive world-per-pixel figure, pixel sizes in a non-perspective view
            // cannot be converted to model units, so nothing is drawn.
            if (wpp <= 0 && !isPerspective) return;

            // Perspective drawing waits for DcRenderCoreServices to report it is ready.
            // Orthographic drawing does not check this flag.
            if (isPerspective && !DcRenderCoreServices.IsRenderReady) return;

            XYZ eyeDir = GetViewDirection(view);

            // After the two early returns, isOrth is true exactly when the view is not
            // perspective, because a non-perspective view reaching here must have a positive wpp.
            bool isOrth = wpp > 0 && !isPerspective;
            // In orthographic views the half-width is half of LineHalfWidth pixels, converted to
            // model units. For example, LineHalfWidth 4 with wpp 0.01 gives a tube radius of 0.02.
            double lineHalf = isOrth
                ? (DcRenderCoreServices.LineHalfWidth * 0.5) * wpp
                : DcRenderCoreServices.LineHalfWidth;
            double crossSz = DcRenderCoreServices.CrossSize;
            double pointerSz = DcRenderCoreServices.PointerSize;
            // The cross, pointer and line sizes are treated as pixel-like values, so perspective
            // rescales all three with the same factor.
            if (isPerspective)
            {
                lineHalf *= PerspectiveWorldScale;
                crossSz *= PerspectiveWorldScale;
                pointerSz *= PerspectiveWorldScale;
            }

            // Drain markers are matched against this position by distance, not by identity.
            XYZ selDrainPt = DcRenderCoreServices.SelectedDrainPointPosition;

            // Draw edges
            var coloredEdges = DcRenderCoreServices.ColoredEdgeLines;
            // When coloured edges exist, PreviewLines are ignored entirely. The plain preview
            // lines are drawn only as a fallback when the coloured list is empty.
            if (coloredEdges.Count > 0)
            {
                foreach (var ce in coloredEdges)
                {
                    // Dimmed edges keep their geometry but get the dark grey returned by Dim.
                    if (ce.IsDimmed)
                    {
                        var (dr, dg, db) = Dim(ce.R, ce.G, ce.B);
                        DrawThickLine(ce.Line, dr, dg, db, eyeDir, lineHalf, EdgeDepthBias);
                    }
                    else
                    {
                        DrawThickLine(ce.Line, ce.R, ce.G, ce.B, eyeDir, lineHalf, EdgeDepthBias);
                    }
                }
            }
            else
            {
                // Fallback edges all share the unselected run colour.
                var (ur, ug, ub) = GutterRun.ColorUnselected;
                foreach (var pl in DcRenderCoreServices.PreviewLines)
                    DrawThickLine(pl, ur, ug, ub, eyeDir, lineHalf, EdgeDepthBias);
            }

            // Selected edge highlight — dispatch through HighlightedColoredEdge.
            var hilCe = DcRenderCoreServices.HighlightedColoredEdge;
            // A highlighted coloured edge takes precedence over the plain HighlightLine, so at
            // most one selection highlight is drawn.
            if (hilCe != null)
            {
                var (hr, hg, hb) = GutterRun.ColorSelectedEdge;
                // The selection tube is 1.6 times as thick as a normal edge and biased above it,
                // so it wraps and covers the edge it highlights.
                DrawThickLine(hilCe.Line, hr, hg, hb, eyeDir, lineHalf * 1.6, HighlightedEdgeDepthBias);
            }
            else if (DcRenderCoreServices.HighlightLine != null)
            {
                var (hr, hg, hb) = GutterRun.ColorSelectedEdge;
                DrawThickLine(DcRenderCoreServices.HighlightLine, hr, hg, hb, eyeDir, lineHalf * 1.6, HighlightedEdgeDepthBias);
            }

            // Hover edge highlight
            var hov = DcRenderCoreServices.HoverHighlightLine;
            // The hover highlight is drawn after the selection, at 1.5 times the width and a bias
            // of 0.04, so it shows over a selected edge.
            if (hov != null)
            {
                var (hr, hg, hb) = DcRenderCoreServices.HoverHighlightColor;
                DrawThickLine(hov, hr, hg, hb, eyeDir, lineHalf * 1.5, HighlightedEdgeDepthBias + 0.01);
            }

            // Draw fascia offset curve
            if (DcRenderCoreServices.ShowOffsetCurve)
            {
                var curveSegs = DcRenderCoreServices.OffsetCurveSegments;
                if (curveSegs.Count > 0)
                {
                    // The same pixel-to-world conversion as lineHalf, applied to the offset
                    // curve's thickness.
                    double curveRadius = isOrth
                        ? (DcRenderCoreServices.OffsetCurveThickness * 0.5) * wpp
                        : DcRenderCoreServices.OffsetCurveThickness;
                    int curveSides = DcRenderCoreServices.OffsetCurveSides;
                    // Fewer than three sides would give a degenerate tube, so the count is raised
                    // to at least three. DrawPolygonalTube would otherwise draw nothing.
                    if (curveSides < 3) curveSides = 3;
                    var (cr, cg, cb) = DcRenderCoreServices.OffsetCurveColor;

                    foreach (var seg in curveSegs)
                    {
                        DrawPolygonalTube(seg.Item1, seg.Item2, curveRadius, curveSides,
                            cr, cg, cb, eyeDir, EdgeDepthBias);
                    }

                    // Connector markers are drawn only while the offset curve is shown and has at
                    // least one segment.
                    var connectors = DcRenderCoreServices.OffsetConnectorMarkers;
                    if (connectors != null && connectors.Count > 0)
                    {
                        // Each octahedron is four times the curve radius both across and
                        // vertically, so it stands out on the tube it marks.
                        double octEqR = curveRadius * 4.0;
                        double octHalfH = curveRadius * 4.0;
                        foreach (var marker in connectors)
                        {
                            DrawOctahedron(marker, octEqR, octHalfH,
                                cr, cg, cb, eyeDir, ComponentPointerDepthBias);
                        }
                    }
                }
            }

            // Draw offset normal diagnostic stubs.
            if (DcRenderCoreServices.ShowOffsetNormals)
            {
                var normalSegs = DcRenderCoreServices.OffsetNormalSegments;
                if (normalSegs.Count > 0)
                {
                    // Normal stubs reuse the offset curve's thickness and side count. They are
                    // drawn in a fixed red at bias 0.03.
                    double normalStubRadius = isOrth
                        ? (DcRenderCoreServices.OffsetCurveThickness * 0.5) * wpp
                        : DcRenderCoreServices.OffsetCurveThickness;
                    int normalStubSides = DcRenderCoreServices.OffsetCurveSides;
                    if (normalStubSides < 3) normalStubSides = 3;

                    foreach (var seg in normalSegs)
                    {
                        DrawPolygonalTube(seg.Item1, seg.Item2, normalStubRadius, normalStubSides,
                            220, 30, 30, eyeDir, 0.03);
                    }
                }
            }

            // Draw slope profile secondary (blue).
            if (DcRenderCoreServices.ShowSlopeProfile)
            {
                var profileSegs = DcRenderCoreServices.SlopeProfileSegments;
                if (profileSegs.Count > 0)
                {
                    // The slope profile has its own thickness but borrows the offset curve's side
                    // count. It is drawn in a fixed blue at bias 0.04.
                    double profileRadius = isOrth
                        ? (DcRenderCoreServices.SlopeProfileThickness * 0.5) * wpp
                        : DcRenderCoreServices.SlopeProfileThickness;
                    int profileSides = DcRenderCoreServices.OffsetCurveSides;
                    if (profileSides < 3) profileSides = 3;

                    foreach (var seg in profileSegs)
                    {
                        DrawPolygonalTube(seg.Item1, seg.Item2, profileRadius, profileSides,
                            60, 120, 255, eyeDir, 0.04);
                    }
                }
            }

            // Draw flashing segment chains
            if (DcRenderCoreServices.ShowFlashingChain)
            {
                var chainSegs = DcRenderCoreServices.FlashingChainSegments;
                if (chainSegs.Count > 0)
                {
                    // Flashing chains share the offset curve's thickness and side count. Their
                    // 0.05 bias puts them over the curve, normal and profile tubes.
                    double chainRadius = isOrth
                        ? (DcRenderCoreServices.OffsetCurveThickness * 0.5) * wpp
                        : DcRenderCoreServices.OffsetCurveThickness;
                    int chainSides = DcRenderCoreServices.OffsetCurveSides;
                    if (chainSides < 3) chainSides = 3;
                    var (cr, cg, cb) = DcRenderCoreServices.FlashingChainColor;

                    foreach (var seg in chainSegs)
                    {
                        DrawPolygonalTube(seg.Item1, seg.Item2, chainRadius, chainSides,
                            cr, cg, cb, eyeDir, HighlightedPointDepthBias);
                    }
                }
            }

            // Draw drain points (downward pyramids)
            var (cpR, cpG, cpB) = GutterRun.ColorUnselected;
            // The selected and unselected run colours apply to the fallback drain list and to
            // selected high points. Coloured drains bring their own colour.
            var (csR, csG, csB) = GutterRun.ColorSelected;
            // The pulse is sampled once per frame, so it animates only as fast as the scene is
            // redrawn.
            double pulseScale = GetPulseScale();

            double ptHalfBase;
            double ptHeight;
            // Both branches keep a 1:4 ratio of cone half-base to height. For example,
            // orthographic CrossSize 12 with wpp 0.01 gives a half-base of 0.03 and a height of
            // 0.12.
            if (isOrth)
            {
                double depthBase = crossSz * wpp;
                ptHalfBase = depthBase / 4;
                ptHeight = depthBase;
            }
            else
            {
                ptHalfBase = crossSz;
                ptHeight = crossSz * 4;
            }

            // Coloured drain points replace the plain Points list when any exist, following the
            // same fallback rule as the edges.
            var coloredPts = DcRenderCoreServices.ColoredDrainPoints;
            XYZ hoverPt = DcRenderCoreServices.HoverDrainPointPosition;
            if (coloredPts.Count > 0)
            {
                foreach (var cp in coloredPts)
                {
                    // Positions within 1e-6 count as the same point, so several drains stacked at
                    // one spot would all be highlighted.
                    bool isSel = selDrainPt != null && cp.Position.DistanceTo(selDrainPt) < 1e-6;
                    bool isHov = hoverPt    != null && cp.Position.DistanceTo(hoverPt)    < 1e-6;
                    // The precedence is selected, then hovered, then dimmed, then own colour. A
                    // drain that is both selected and hovered shows only the pulsing selected
                    // form.
                    if (isSel)
                    {
                        DrawDownwardPyramid(cp.Position,
                            ptHalfBase * 1.4 * pulseScale, ptHeight * 1.4 * pulseScale,
                            csR, csG, csB, eyeDir, HighlightedPointDepthBias);
                    }
                    else if (isHov)
                    {
                        // A hovered drain is enlarged by the same 1.4 factor but does not pulse.
                        // It uses a fixed colour and a bias just above the selected layer.
                        DrawDownwardPyramid(cp.Position,
                            ptHalfBase * 1.4, ptHeight * 1.4,
                            90, 220, 255, eyeDir, HighlightedPointDepthBias + 0.01);
                    }
                    else if (cp.IsDimmed)
                    {
                        // Dimmed drains are drawn in greyscale.
                        var (dr, dg, db) = Dim(cp.R, cp.G, cp.B);
                        DrawDownwardPyramid(cp.Position, ptHalfBase, ptHeight,
                            dr, dg, db, eyeDir, PointDepthBias);
                    }
                    else
                    {
                        // Undimmed drains use their own colour.
                        DrawDownwardPyramid(cp.Position, ptHalfBase, ptHeight,
                            cp.R, cp.G, cp.B, eyeDir, PointDepthBias);
                    }
                }
            }
            else
            {
                // Fallback drains can only be selected or plain, because this list carries no
                // colour, dim state or hover matching.
                foreach (var p in DcRenderCoreServices.Points)
                {
                    if (selDrainPt != null && p.DistanceTo(selDrainPt) < 1e-6)
                    {
                        DrawDownwardPyramid(p,
                            ptHalfBase * 1.4 * pulseScale, ptHeight * 1.4 * pulseScale,
                            csR, csG, csB, eyeDir, HighlightedPointDepthBias);
                    }
                    else
                    {
                        DrawDownwardPyramid(p, ptHalfBase, ptHeight,
                            cpR, cpG, cpB, eyeDir, PointDepthBias);
                    }
                }
            }

            // Draw high-point markers (upward pyramids)
            if (DcRenderCoreServices.ShowHighPoints)
            {
                // High points use upward cones so they read differently from the downward drain
                // cones drawn with the same sizes.
                var (shR, shG, shB) = GutterRun.ColorSelected;
                XYZ selPt = DcRenderCoreServices.SelectedHighPointPosition;

                foreach (var p in DcRenderCoreServices.HighPoints)
                {
                    if (selPt != null && p.DistanceTo(selPt) < 1e-6)
                    {
                        DrawUpwardPyramid(p,
                            ptHalfBase * 1.4 * pulseScale, ptHeight * 1.4 * pulseScale,
                            shR, shG, shB, eyeDir, HighlightedPointDepthBias);
                    }
                    else
                    {
                        // Unselected high points are a fixed grey regardless of run colours.
                        DrawUpwardPyramid(p, ptHalfBase, ptHeight,
                            140, 140, 140, eyeDir, PointDepthBias);
                    }
                }

                // Absorbed high points draw the same cone plus an asterisk above it. Selection is
                // matched against the same selected high-point position as the list above.
                foreach (var p in DcRenderCoreServices.AbsorbedHighPoints)
                {
                    if (selPt != null && p.DistanceTo(selPt) < 1e-6)
                    {
                        // The pulsing size is computed once so the cone and the asterisk stay
                        // aligned while they animate.
                        double slR = ptHalfBase * 1.4 * pulseScale;
                        double slH = ptHeight   * 1.4 * pulseScale;
                        DrawUpwardPyramid(p, slR, slH, shR, shG, shB, eyeDir, HighlightedPointDepthBias);
                        DrawAbsorbedMarker(p, slR, slH, shR, shG, shB, eyeDir, HighlightedPointDepthBias);
                    }
                    else
                    {
                        DrawUpwardPyramid(p, ptHalfBase, ptHeight,
                            140, 140, 140, eyeDir, PointDepthBias);
                        DrawAbsorbedMarker(p, ptHalfBase, ptHeight,
                            140, 140, 140, eyeDir, PointDepthBias);
                    }
                }
            }

            // Draw mouse pointer component
            var pointer = DcRenderCoreServices.ComponentPointerPosition;
            // The arrow is drawn only when a pointer position is set.
            if (pointer != null)
            {
                double coneHalfBase;
                double coneH;
                double shaftR;
                double shaftH;
                // Both branches give the same proportions: cone half-base 0.7/1.6 of the cone
                // height, shaft radius 0.25/1.6 of it, and a shaft 1.5 times as tall. For example,
                // pointerSz 20 with wpp 0.01 gives coneH 0.1 and shaftH 0.15.
                if (isOrth)
                {
                    coneH = (pointerSz * wpp) * 0.5;
                    coneHalfBase = coneH * (0.7 / 1.6);
                    shaftR = coneH * (0.25 / 1.6);
                    shaftH = (pointerSz * wpp) * 0.75;
                }
                else
                {
                    coneHalfBase = pointerSz * 0.7;
                    coneH = pointerSz * 1.6;
                    shaftR = pointerSz * 0.25;
                    shaftH = pointerSz * 2.4;
                }
                DrawComponentPointer(pointer, coneHalfBase, coneH, shaftR, shaftH,
                    eyeDir, ComponentPointerDepthBias);
            }

            // Downpipe projection diagnostic
            if (DcRenderCoreServices.ShowDownpipeProjectionDebug)
            {
                XYZ rayStart = DcRenderCoreServices.DownpipeProjectionRayStart;
                XYZ rayEnd   = DcRenderCoreServices.DownpipeProjectionRayEnd;
                // A ray whose ends coincide is skipped, so Line.CreateBound is not handed a
                // zero-length segment.
                if (rayStart != null && rayEnd != null
                    && rayStart.DistanceTo(rayEnd) > 1e-6)
                {
                    // The ray gets the normal edge width but the pointer bias, so it draws over
                    // all edge tubes.
                    Line rayLine = Line.CreateBound(rayStart, rayEnd);
                    DrawThickLine(rayLine,
                        DownpipeProjectionRayR, DownpipeProjectionRayG, DownpipeProjectionRayB,
                        eyeDir, lineHalf, ComponentPointerDepthBias);
                }
                // The hit point is marked with the same arrow as the mouse pointer, sized by the
                // same rules.
                XYZ hitPt = DcRenderCoreServices.DownpipeProjectionHitPoint;
                if (hitPt != null)
                {
                    double coneHalfBase;
                    double coneH;
                    double shaftR;
                    double shaftH;
                    if (isOrth)
                    {
                        coneH = (pointerSz * wpp) * 0.5;
                        coneHalfBase = coneH * (0.7 / 1.6);
                        shaftR = coneH * (0.25 / 1.6);
                        shaftH = (pointerSz * wpp) * 0.75;
                    }
                    else
                    {
                        coneHalfBase = pointerSz * 0.7;
                        coneH = pointerSz * 1.6;
                        shaftR = pointerSz * 0.25;
                        shaftH = pointerSz * 2.4;
                    }
                    DrawComponentPointer(hitPt,
                        coneHalfBase, coneH, shaftR, shaftH,
                        eyeDir, ComponentPointerDepthBias);
                }
            }

            // Return-walk auto-add diagnostic
            if (DcRenderCoreServices.ShowDownpipeAutoWallProjectionDebug)
            {
                XYZ targetPt = DcRenderCoreServices.DownpipeAutoWallProjectionTargetPoint;
                if (targetPt != null)
                {
                    // Half-length of a vertical tick through the target point. In orthographic
                    // views it is 0.9 of the pointer size in world units, and in perspective it is
                    // twice the already-scaled pointer size.
                    double halfExt = isOrth ? pointerSz * wpp * 0.9 : pointerSz * 2.0;
                    // The tick always runs along model Z, whatever the view orientation.
                    XYZ p0 = targetPt + XYZ.BasisZ.Multiply(-halfExt);
                    XYZ p1 = targetPt + XYZ.BasisZ.Multiply(halfExt);
                    DrawThickLine(Line.CreateBound(p0, p1),
                        255, 180, 0, eyeDir, lineHalf, ComponentPointerDepthBias);
                }

                XYZ pickedPt = DcRenderCoreServices.DownpipeAutoWallProjectionPickedPoint;
                if (pickedPt != null)
                {
                    double coneHalfBase;
                    double coneH;
                    double shaftR;
                    double shaftH;
                    if (isOrth)
                    {
                        coneH = (pointerSz * wpp) * 0.5;
                        coneHalfBase = coneH * (0.7 / 1.6);
                        shaftR = coneH * (0.25 / 1.6);
                        shaftH = (pointerSz * wpp) * 0.75;
                    }
                    else
                    {
                        coneHalfBase = pointerSz * 0.7;
                        coneH = pointerSz * 1.6;
                        shaftR = pointerSz * 0.25;
                        shaftH = pointerSz * 2.4;
                    }
                    DrawComponentPointer(pickedPt,
                        coneHalfBase, coneH, shaftR, shaftH,
                        eyeDir, ComponentPointerDepthBias);
                }
            }

            // Run-number badges
            if (DcRenderCoreServices.ShowRunLabels)
            {
                // Each anchor carries a position, a run id and a display number.
                var anchors = DcRenderCoreServices.RunLabelAnchors;
                if (anchors != null && anchors.Count > 0)
                {
                    // The badge diameter follows the same conversion as other pixel sizes:
                    // RunLabelSize times wpp when orthographic, times 0.01 in perspective.
                    double worldDiameter = isOrth
                        ? DcRenderCoreServices.RunLabelSize * wpp
                        : DcRenderCoreServices.RunLabelSize * PerspectiveWorldScale;
                    string selId = DcRenderCoreServices.SelectedRunId;
                    // When no run is selected, every badge uses the normal background. Once one
                    // is, the badge for that run is highlighted and every other badge is dimmed.
                    bool hasSelRun = !string.IsNullOrEmpty(selId);

                    foreach (var anchor in anchors)
                    {
                        // Null anchors and anchors without a position are skipped rather than
                        // aborting the badge pass.
                        if (anchor?.Position == null) continue;
                        bool isSelBadge = hasSelRun && anchor.RunId == selId;
                        bool isDimBadge = hasSelRun && !isSelBadge;
                        DrawRunLabel(view, anchor.Position, anchor.Number,
                            worldDiameter, isSelBadge, isDimBadge, eyeDir);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a size multiplier that follows a sine of the UTC time of day, one cycle per
        /// second. For example, at 0.25 s past a whole second the sine is 1 and the scale is 1.15.
        /// Returns exactly 1 when pulsing is off.
        /// </summary>
        private static double GetPulseScale()
        {
            if (!DcRenderCoreServices.IsPulseActive) return 1.0;
            double t = DateTime.UtcNow.TimeOfDay.TotalSeconds;
            double s = Math.Sin(2.0 * Math.PI * t);
            return 1.0 + PulseAmplitude * s;
        }

        /// <summary>
        /// A null view or a zero-length view direction falls back to +Z, so the depth biases always
        /// have a usable unit direction.
        /// </summary>
        private static XYZ GetViewDirection(View view)
        {
            if (view == null) return XYZ.BasisZ;
            XYZ d = view.ViewDirection;
            return d.IsZeroLength() ? XYZ.BasisZ : d.Normalize();
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Primitive helpers
        // ─────────────────────────────────────────────────────────────────────

        private void DrawThickLine(Line line, byte r, byte g, byte b,
                                   XYZ eyeDir, double halfWidth, double depthBias)
        {
            // A thick line is a capped, double-sided tube between the line's end points, so edges
            // look the same size from any angle.
            DrawPolygonalTube(line.GetEndPoint(0), line.GetEndPoint(1),
                halfWidth, LineTubeSides, r, g, b, eyeDir, depthBias);
        }

        /// <summary>
        /// Builds a prism of the given radius along p0→p1 and flushes it as one triangle list. With
        /// caps and double-siding on, 16 sides give 34 vertices and 128 triangles (384 indices).
        /// The counts computed below must match exactly what is added to the buffers.
        /// </summary>
        private void DrawPolygonalTube(XYZ p0, XYZ p1, double radius, int sides,
                                       byte r, byte g, byte b,
                                       XYZ eyeDir, double depthBias,
                                       bool withCaps = true,
                                       bool doubleSided = true)
        {
            // A non-positive radius, fewer than three sides or a near-zero length draws nothing.
            // The length check also prevents dividing by zero when the axis is normalised.
            if (radius <= 0 || sides < 3) return;

            XYZ axis = p1 - p0;
            double len = axis.GetLength();
            if (len < 1e-12) return;
            axis /= len;

            // The seed is any direction not close to parallel to the axis: model Z normally, model
            // X once the axis is within about 18 degrees of vertical (|Z| of 0.95 or more). This
            // keeps the cross product well conditioned.
            XYZ seed = Math.Abs(axis.Z) < 0.95 ? XYZ.BasisZ : XYZ.BasisX;
            XYZ u = axis.CrossProduct(seed);
            if (u.IsZeroLength()) u = axis.CrossProduct(XYZ.BasisX);
            u = u.Normalize();
            // axis, u and v form a right-handed orthonormal frame. The ring is traced in the u–v
            // plane.
            XYZ v = axis.CrossProduct(u).Normalize();

            // Every vertex, including the cap centres, is shifted by the same bias, so the whole
            // tube moves toward the viewer without changing shape.
            XYZ viewBias = eyeDir * depthBias;

            // Ring vertices are interleaved: index 2k lies on the p0 ring and 2k+1 on the p1 ring.
            // The two cap centres follow at 2·sides and 2·sides+1.
            int ringVertCount = sides * 2;
            int totalVerts = ringVertCount + (withCaps ? 2 : 0);
            int cap0Center = ringVertCount;
            int cap1Center = ringVertCount + 1;

            int capMultiplier = doubleSided ? 2 : 1;
            // Each side quad is two triangles, and each end cap has one triangle per side.
            // Double-siding repeats every triangle with reversed winding.
            int sideTris = (sides * 2) * capMultiplier;
            int capTris = withCaps ? (sides * 2) * capMultiplier : 0;
            int totalTris = sideTris + capTris;
            int totalIndices = totalTris * 3;

            var verts = new List<VertexPositionColored>(totalVerts);
            var color = new ColorWithTransparency((uint)r, (uint)g, (uint)b, 255u);

            // For example, with 16 sides, step k=4 sits at 90 degrees, so both ring points are
            // offset by +radius along v.
            for (int k = 0; k < sides; k++)
            {
                double theta = 2.0 * Math.PI * k / sides;
                double cx = Math.Cos(theta) * radius;
                double cy = Math.Sin(theta) * radius;
                XYZ ringOffset = u * cx + v * cy + viewBias;
                verts.Add(new VertexPositionColored(p0 + ringOffset, color));
                verts.Add(new VertexPositionColored(p1 + ringOffset, color));
            }
            if (withCaps)
            {
                verts.Add(new VertexPositionColored(p0 + viewBias, color));
                verts.Add(new VertexPositionColored(p1 + viewBias, color));
            }

            // The vertex buffer is sized in floats, that is the per-vertex float size times the
            // vertex count. The stream must be mapped before vertices are added and unmapped
            // before flushing.
            var vb = new VertexBuffer(VertexPositionColored.GetSizeInFloats() * totalVerts);
            var ib = new IndexBuffer(totalIndices);
            var vf = new VertexFormat(VertexFormatBits.PositionColored);
            var ei = new EffectInstance(VertexFormatBits.PositionColored);

            vb.Map(VertexPositionColored.GetSizeInFloats() * totalVerts);
            var vs = vb.GetVertexStreamPositionColored();
            foreach (var vtx in verts) vs.AddVertex(vtx);
            vb.Unmap();

            ib.Map(totalIndices);
            var ist = ib.GetIndexStreamTriangle();

            // Side quads
            for (int k = 0; k < sides; k++)
            {
                // The modulo wraps the last side back to the first ring point, which closes the
                // tube.
                int next = (k + 1) % sides;
                int a0 = k * 2;
                int b0 = k * 2 + 1;
                int a1 = next * 2;
                int b1 = next * 2 + 1;
                // Triangles a0-b0-b1 and a0-b1-a1 split the quad between ring step k and the next
                // step.
                ist.AddTriangle(new IndexTriangle(a0, b0, b1));
                ist.AddTriangle(new IndexTriangle(a0, b1, a1));
                if (doubleSided)
                {
                    // The same quad with reversed winding makes the tube visible from inside and
                    // outside whatever culling is applied.
                    ist.AddTriangle(new IndexTriangle(a0, b1, b0));
                    ist.AddTriangle(new IndexTriangle(a0, a1, b1));
                }
            }

            // Endcaps
            if (withCaps)
            {
                // The start cap fans from its centre over the p0 ring. Its winding (centre, next,
                // current) is opposite to the end cap's, so the two caps face away from each
                // other.
                for (int k = 0; k < sides; k++)
                {
                    int next = (k + 1) % sides;
                    int a0 = k * 2;
                    int a1 = next * 2;
                    ist.AddTriangle(new IndexTriangle(cap0Center, a1, a0));
                    if (doubleSided)
                        ist.AddTriangle(new IndexTriangle(cap0Center, a0, a1));
                }
                // The end cap fans over the odd-indexed p1 ring points.
                for (int k = 0; k < sides; k++)
                {
                    int next = (k + 1) % sides;
                    int b0 = k * 2 + 1;
                    int b1 = next * 2 + 1;
                    ist.AddTriangle(new IndexTriangle(cap1Center, b0, b1));
                    if (doubleSided)
                        ist.AddTriangle(new IndexTriangle(cap1Center, b1, b0));
                }
            }

            ib.Unmap();

            // The buffers are drawn right away and disposed immediately afterwards. Nothing is
            // cached between frames.
            DrawContext.FlushBuffer(vb, totalVerts, ib, totalIndices,
                vf, ei, PrimitiveType.TriangleList, 0, totalTris);
            vb.Dispose(); ib.Dispose(); vf.Dispose(); ei.Dispose();
        }

        /// <summary>
        /// Draws a single-sided eight-face diamond aligned to model axes, not to the view. Its
        /// poles lie on Z and its equator points lie on ±X and ±Y.
        /// </summary>
        private void DrawOctahedron(XYZ center, double equatorRadius, double halfHeight,
                                    byte r, byte g, byte b,
                                    XYZ eyeDir, double depthBias)
        {
            if (equatorRadius <= 0 || halfHeight <= 0) return;

            // The bias is added to all six corners, so the shape moves as a whole toward the
            // viewer.
            XYZ viewBias = eyeDir * depthBias;
            XYZ top    = center + new XYZ(0,             0,             halfHeight) + viewBias;
            XYZ bot    = center + new XYZ(0,             0,            -halfHeight) + viewBias;
            XYZ px     = center + new XYZ( equatorRadius, 0,              0)        + viewBias;
            XYZ py     = center + new XYZ( 0,             equatorRadius,  0)        + viewBias;
            XYZ nx     = center + new XYZ(-equatorRadius, 0,              0)        + viewBias;
            XYZ ny     = center + new XYZ( 0,            -equatorRadius,  0)        + viewBias;

            var color = new ColorWithTransparency((uint)r, (uint)g, (uint)b, 255u);

            const int totalVerts = 6;
            const int totalTris  = 8;
            const int totalIndices = totalTris * 3;

            var verts = new List<VertexPositionColored>(totalVerts);
            verts.Add(new VertexPositionColored(top, color)); // idx 0
            verts.Add(new VertexPositionColored(px,  color)); // idx 1
            verts.Add(new VertexPositionColored(py,  color)); // idx 2
            verts.Add(new VertexPositionColored(nx,  color)); // idx 3
            verts.Add(new VertexPositionColored(ny,  color)); // idx 4
            verts.Add(new VertexPositionColored(bot, color)); // idx 5

            var vb = new VertexBuffer(VertexPositionColored.GetSizeInFloats() * totalVerts);
            var ib = new IndexBuffer(totalIndices);
            var vf = new VertexFormat(VertexFormatBits.PositionColored);
            var ei = new EffectInstance(VertexFormatBits.PositionColored);

            vb.Map(VertexPositionColored.GetSizeInFloats() * totalVerts);
            var vs = vb.GetVertexStreamPositionColored();
            foreach (var vtx in verts) vs.AddVertex(vtx);
            vb.Unmap();

            ib.Map(totalIndices);
            var ist = ib.GetIndexStreamTriangle();

            // The first four triangles fan from the top pole over the equator in X, Y, −X, −Y
            // order. The last four fan from the bottom pole in reverse order, so all eight faces
            // are wound the same way outward.
            ist.AddTriangle(new IndexTriangle(0, 1, 2));
            ist.AddTriangle(new IndexTriangle(0, 2, 3));
            ist.AddTriangle(new IndexTriangle(0, 3, 4));
            ist.AddTriangle(new IndexTriangle(0, 4, 1));
            ist.AddTriangle(new IndexTriangle(5, 2, 1));
            ist.AddTriangle(new IndexTriangle(5, 3, 2));
            ist.AddTriangle(new IndexTriangle(5, 4, 3));
            ist.AddTriangle(new IndexTriangle(5, 1, 4));

            ib.Unmap();

            DrawContext.FlushBuffer(vb, totalVerts, ib, totalIndices,
                vf, ei, PrimitiveType.TriangleList, 0, totalTris);
            vb.Dispose(); ib.Dispose(); vf.Dispose(); ei.Dispose();
        }

        // Draws a cone pointing downward: tip at apex, base at apex.Z + height.
        // Used for drain markers.
        private void DrawDownwardPyramid(XYZ apex, double halfBase, double height,
                                         byte r, byte g, byte b,
                                         XYZ eyeDir, double depthBias)
        {
            // The half-base is used as the cone's base radius. With downward set, the tip sits on
            // the given point and the base lies above it.
            DrawCone(apex, halfBase, height, downward: true,
                     r, g, b, eyeDir, depthBias);
        }

        // Draws a cone pointing upward: base at apex.Z, tip at apex.Z + height.
        // Used for high-point markers.
        private void DrawUpwardPyramid(XYZ apex, double halfBase, double height,
                                       byte r, byte g, byte b,
                                       XYZ eyeDir, double depthBias)
        {
            DrawCone(apex, halfBase, height, downward: false,
                     r, g, b, eyeDir, depthBias);
        }

        /// <summary>
        /// Draws a three-axis asterisk above a high-point cone. Three six-sided tubes along model
        /// X, Y and Z cross at one centre.
        /// </summary>
        private void DrawAbsorbedMarker(XYZ apex, double halfBase, double height,
                                        byte r, byte g, byte b,
                                        XYZ eyeDir, double depthBias)
        {
            if (halfBase <= 0 || height <= 0) return;

            double armHalfLen  = halfBase * AsteriskArmHalfLenFactor;
            double armRadius   = halfBase * AsteriskArmRadiusFactor;
            // The centre sits at 1.45 cone heights above the given point, which for an upward cone
            // is 0.45 heights above its tip. For example, a half-base of 0.1 and a height of 0.4
            // give arms of half-length 0.085 and radius 0.013, centred 0.58 above the point.
            double sphereZ     = apex.Z + height + (height * AsteriskGapFactor);
            XYZ    center      = new XYZ(apex.X, apex.Y, sphereZ);

            // Three orthogonal axis arms meeting at the marker centre.
            DrawPolygonalTube(
                new XYZ(center.X - armHalfLen, center.Y, center.Z),
                new XYZ(center.X + armHalfLen, center.Y, center.Z),
                armRadius, 6, r, g, b, eyeDir, depthBias);

            DrawPolygonalTube(
                new XYZ(center.X, center.Y - armHalfLen, center.Z),
                new XYZ(center.X, center.Y + armHalfLen, center.Z),
                armRadius, 6, r, g, b, eyeDir, depthBias);

            DrawPolygonalTube(
                new XYZ(center.X, center.Y, center.Z - armHalfLen),
                new XYZ(center.X, center.Y, center.Z + armHalfLen),
                armRadius, 6, r, g, b, eyeDir, depthBias);
        }

        /// <summary>
        /// Builds a single-sided cone with its base in a horizontal plane centred on the apex's X
        /// and Y. Vertex 0 is the tip, vertices 1..sides form the base ring, and the last vertex is
        /// the base centre. Sixteen sides give 18 vertices and 32 triangles.
        /// </summary>
        private void DrawCone(XYZ apex, double radius, double height,
                              bool downward, byte r, byte g, byte b,
                              XYZ eyeDir, double depthBias)
        {
            if (radius <= 0 || height <= 0) return;

            int sides = ConeSides;
            if (sides < 3) sides = 3;

            XYZ viewBias = eyeDir * depthBias;
            XYZ tip;
            double baseZ;
            // A downward cone has its tip on the given point and its base height units above it.
            // An upward cone has its base on the point's level and its tip above it.
            if (downward)
            {
                tip   = apex + viewBias;
                baseZ = apex.Z + height;
            }
            else
            {
                tip   = apex + new XYZ(0, 0, height) + viewBias;
                baseZ = apex.Z;
            }

            var color = new ColorWithTransparency((uint)r, (uint)g, (uint)b, 255u);

            int topCenterIdx = 0;
            int baseRingStart = 1;
            int baseCenterIdx = 1 + sides;
            int totalVerts = 2 + sides;
            int baseTriCount = sides;
            int sideTriCount = sides;
            int totalTris = baseTriCount + sideTriCount;
            int totalIndices = totalTris * 3;

            var verts = new List<VertexPositionColored>(totalVerts);
            verts.Add(new VertexPositionColored(tip, color));
            for (int k = 0; k < sides; k++)
            {
                double theta = 2.0 * Math.PI * k / sides;
                double cx = apex.X + radius * Math.Cos(theta);
                double cy = apex.Y + radius * Math.Sin(theta);
                // Ring points use the model X–Y plane, not the view plane, so cones keep a
                // vertical axis in every view.
                verts.Add(new VertexPositionColored(new XYZ(cx, cy, baseZ) + viewBias, color));
            }
            verts.Add(new VertexPositionColored(new XYZ(apex.X, apex.Y, baseZ) + viewBias, color));

            var vb = new VertexBuffer(VertexPositionColored.GetSizeInFloats() * totalVerts);
            var ib = new IndexBuffer(totalIndices);
            var vf = new VertexFormat(VertexFormatBits.PositionColored);
            var ei = new EffectInstance(VertexFormatBits.PositionColored);

            vb.Map(VertexPositionColored.GetSizeInFloats() * totalVerts);
            var vs = vb.GetVertexStreamPositionColored();
            foreach (var vtx in verts) vs.AddVertex(vtx);
            vb.Unmap();

            ib.Map(totalIndices);
            var ist = ib.GetIndexStreamTriangle();

            // The side winding is swapped between the two orientations so the faces stay
            // outward-facing whether the tip is below or above the base.
            for (int k = 0; k < sides; k++)
            {
                int ringK = baseRingStart + k;
                int ringNext = baseRingStart + ((k + 1) % sides);
                if (downward)
                    ist.AddTriangle(new IndexTriangle(topCenterIdx, ringNext, ringK));
                else
                    ist.AddTriangle(new IndexTriangle(topCenterIdx, ringK, ringNext));
            }

            // The base fan is wound opposite to the sides, so the base faces away from the tip.
            for (int k = 0; k < sides; k++)
            {
                int ringK = baseRingStart + k;
                int ringNext = baseRingStart + ((k + 1) % sides);
                if (downward)
                    ist.AddTriangle(new IndexTriangle(baseCenterIdx, ringK, ringNext));
                else
                    ist.AddTriangle(new IndexTriangle(baseCenterIdx, ringNext, ringK));
            }

            ib.Unmap();

            DrawContext.FlushBuffer(vb, totalVerts, ib, totalIndices,
                vf, ei, PrimitiveType.TriangleList, 0, totalTris);
            vb.Dispose(); ib.Dispose(); vf.Dispose(); ei.Dispose();
        }

        /// <summary>
        /// Draws the arrow used for pointers and diagnostic hit points. A downward cone has its tip
        /// at apex, and a cylinder shaft rises from the cone's base plane. A flat cap closes the
        /// shaft's top.
        /// </summary>
        private void DrawComponentPointer(XYZ apex,
                                          double coneHalfBase, double coneHeight,
                                          double shaftRadius, double shaftHeight,
                                          XYZ eyeDir, double depthBias)
        {
            if (coneHalfBase <= 0 || coneHeight <= 0 || shaftRadius <= 0 || shaftHeight <= 0) return;

            int sides = ComponentPointerSegments;
            if (sides < 3) sides = 3;

            XYZ viewBias = eyeDir * depthBias;

            XYZ tip = apex + viewBias;
            // The shaft starts exactly at the cone base height. Its lower ring lies inside the
            // cone's base disc when shaftRadius is under coneHalfBase, so the shaft bottom needs
            // no cap of its own.
            double coneBaseZ = apex.Z + coneHeight;
            double shaftTopZ = coneBaseZ + shaftHeight;

            var color = new ColorWithTransparency(ComponentPointerR, ComponentPointerG, ComponentPointerB, 255u);

            // Vertex layout: 0 is the tip, then the cone base ring, the shaft bottom ring and the
            // shaft top ring, followed by the cone base centre and the shaft top centre.
            // Twenty-four segments give 75 vertices.
            int topCenterIdx   = 0;
            int baseRingStart  = 1;
            int shaftBotStart  = 1 + sides;
            int shaftTopStart  = 1 + 2 * sides;
            int baseCenterIdx  = 1 + 3 * sides;
            int shaftTopCenter = 2 + 3 * sides;
            int totalVerts = 3 + 3 * sides;

            int baseTriCount  = sides;
            int coneSideTris  = sides;
            // The shaft wall needs two triangles per segment. With 24 segments the total is 24 +
            // 24 + 48 + 24 = 120 triangles.
            int shaftSideTris = sides * 2;
            int shaftTopTris  = sides;
            int totalTris  = baseTriCount + coneSideTris + shaftSideTris + shaftTopTris;
            int totalIndices = totalTris * 3;

            var verts = new List<VertexPositionColored>(totalVerts);
            verts.Add(new VertexPositionColored(tip, color));
            for (int k = 0; k < sides; k++)
            {
                double theta = 2.0 * Math.PI * k / sides;
                double cx = apex.X + coneHalfBase * Math.Cos(theta);
                double cy = apex.Y + coneHalfBase * Math.Sin(theta);
                verts.Add(new VertexPositionColored(new XYZ(cx, cy, coneBaseZ) + viewBias, color));
            }
            for (int k = 0; k < sides; k++)
            {
                double theta = 2.0 * Math.PI * k / sides;
                double cx = apex.X + shaftRadius * Math.Cos(theta);
                double cy = apex.Y + shaftRadius * Math.Sin(theta);
                verts.Add(new VertexPositionColored(new XYZ(cx, cy, coneBaseZ) + viewBias, color));
            }
            for (int k = 0; k < sides; k++)
            {
                double theta = 2.0 * Math.PI * k / sides;
                double cx = apex.X + shaftRadius * Math.Cos(theta);
                double cy = apex.Y + shaftRadius * Math.Sin(theta);
                verts.Add(new VertexPositionColored(new XYZ(cx, cy, shaftTopZ) + viewBias, color));
            }
            verts.Add(new VertexPositionColored(new XYZ(apex.X, apex.Y, coneBaseZ) + viewBias, color));
            verts.Add(new VertexPositionColored(new XYZ(apex.X, apex.Y, shaftTopZ) + viewBias, color));

            var vb = new VertexBuffer(VertexPositionColored.GetSizeInFloats() * totalVerts);
            var ib = new IndexBuffer(totalIndices);
            var vf = new VertexFormat(VertexFormatBits.PositionColored);
            var ei = new EffectInstance(VertexFormatBits.PositionColored);

            vb.Map(VertexPositionColored.GetSizeInFloats() * totalVerts);
            var vs = vb.GetVertexStreamPositionColored();
            foreach (var vtx in verts) vs.AddVertex(vtx);
            vb.Unmap();

            ib.Map(totalIndices);
            var ist = ib.GetIndexStreamTriangle();

            // Cone sides use the same winding as a downward DrawCone.
            for (int k = 0; k < sides; k++)
            {
                int bk  = baseRingStart + k;
                int bkN = baseRingStart + ((k + 1) % sides);
                ist.AddTriangle(new IndexTriangle(topCenterIdx, bkN, bk));
            }
            for (int k = 0; k < sides; k++)
            {
                int bk  = baseRingStart + k;
                int bkN = baseRingStart + ((k + 1) % sides);
                ist.AddTriangle(new IndexTriangle(baseCenterIdx, bk, bkN));
            }
            // Each shaft quad joins the bottom and top rings at the same angle step and the next
            // one.
            for (int k = 0; k < sides; k++)
            {
                int botK  = shaftBotStart + k;
                int botKN = shaftBotStart + ((k + 1) % sides);
                int topK  = shaftTopStart + k;
                int topKN = shaftTopStart + ((k + 1) % sides);
                ist.AddTriangle(new IndexTriangle(botK, botKN, topKN));
                ist.AddTriangle(new IndexTriangle(botK, topKN, topK));
            }
            // The top cap is wound (centre, next, current), so it faces upward, away from the
            // cone.
            for (int k = 0; k < sides; k++)
            {
                int topK  = shaftTopStart + k;
                int topKN = shaftTopStart + ((k + 1) % sides);
                ist.AddTriangle(new IndexTriangle(shaftTopCenter, topKN, topK));
            }

            ib.Unmap();

            DrawContext.FlushBuffer(vb, totalVerts, ib, totalIndices,
                vf, ei, PrimitiveType.TriangleList, 0, totalTris);
            vb.Dispose(); ib.Dispose(); vf.Dispose(); ei.Dispose();
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Run-number badge primitives
        // ─────────────────────────────────────────────────────────────────────

        private static (byte r, byte g, byte b) Lighten(byte r, byte g, byte b, float t)
            => ((byte)(r + (255 - r) * t),
                (byte)(g + (255 - g) * t),
                (byte)(b + (255 - b) * t));

        /// <summary>
        /// Converts a colour to grey at 30% of its weighted luma, so dimmed items go dark. For
        /// example, (200, 100, 50) gives a luma of about 124.2, which becomes 37 for all three
        /// channels.
        /// </summary>
        private static (byte r, byte g, byte b) Dim(byte r, byte g, byte b)
        {
            byte luma = (byte)((0.299f * r + 0.587f * g + 0.114f * b) * 0.3f);
            return (luma, luma, luma);
        }

        private static (byte r, byte g, byte b) Darken(byte r, byte g, byte b, float t)
            => ((byte)(r * (1f - t)),
                (byte)(g * (1f - t)),
                (byte)(b * (1f - t)));

        /// <summary>Draws the two-digit seven-segment run-number badge.</summary>
        private void DrawRunLabel(View view, XYZ worldCenter, int number,
                                  double diameter, bool isSelected, bool isDimmed, XYZ eyeDir)
        {
            // Draws a disc facing the view's right/up plane with two seven-segment digits on it. A
            // zero diameter, a null centre or a null view draws nothing.
            if (diameter <= 0 || worldCenter == null || view == null) return;

            // Only two digits fit, so numbers are limited to 1–99. For example, 0 shows as "01",
            // 150 as "99", and 7 as "07" because the tens digit is still drawn.
            int clampedNumber = number;
            if (clampedNumber < 1)  clampedNumber = 1;
            if (clampedNumber > 99) clampedNumber = 99;

            // The view's right and up vectors span the badge plane. If either is missing or zero,
            // the badge cannot be oriented and nothing is drawn.
            XYZ right = view.RightDirection;
            XYZ up    = view.UpDirection;
            if (right == null || up == null || right.IsZeroLength() || up.IsZeroLength())
                return;

            right = right.Normalize();
            up    = up.Normalize();

            // The disc is pushed along the view direction by the label bias. The digits below use
            // their own slightly larger bias from the same world centre.
            XYZ badgeCenter = worldCenter + eyeDir * LabelDepthBias;

            // The selected state wins over dimmed, and dimmed over the normal background.
            byte bgR, bgG, bgB;
            if (isSelected) { bgR = BadgeSelR; bgG = BadgeSelG; bgB = BadgeSelB; }
            else if (isDimmed) { bgR = BadgeDimR; bgG = BadgeDimG; bgB = BadgeDimB; }
            else { bgR = BadgeBgR; bgG = BadgeBgG; bgB = BadgeBgB; }

            double badgeRadius = diameter * 0.5;
            DrawBillboardDisc(badgeCenter, right, up,
                              badgeRadius, BadgeDiscSegments,
                              bgR, bgG, bgB);

            // Two digits suffice because of the earlier clamp. For example, 42 gives a tens digit
            // of 4 and a ones digit of 2.
            int tens = clampedNumber / 10;
            int ones = clampedNumber % 10;

            // Digit sizes scale with the badge. For a diameter of 1, the box height is 0.6, the
            // digit width about 0.257, the gap about 0.086 and the digit advance about 0.429.
            double digitBoxH = diameter * 0.6;
            double digitBoxW = digitBoxH * 0.42857142857142855;
            double digitGap  = digitBoxH * 0.14285714285714285;
            double digitAdv  = digitBoxW * 1.6666666666666667;

            // The two digit centres straddle the badge centre along the right direction, half a
            // width-plus-gap either side (±0.171 for a diameter of 1).
            double digitPairHalfSpan = (digitBoxW + digitGap) * 0.5;

            XYZ tensCenter = worldCenter - right * digitPairHalfSpan
                             + eyeDir * LabelDigitDepthBias;
            XYZ onesCenter = worldCenter + right * digitPairHalfSpan
                             + eyeDir * LabelDigitDepthBias;

            // The advance value is passed as each digit's height, so the digit's vertical extent
            // is digitAdv.
            DrawDigit(tens, tensCenter, right, up, digitBoxW, digitAdv);
            DrawDigit(ones, onesCenter,  right, up, digitBoxW, digitAdv);
        }

        /// <summary>
        /// Draws one digit as up to seven flat bars. SevenSegMasks is indexed by the digit, and
        /// each set bit in the mask switches on the bar tested for it below.
        /// </summary>
        private void DrawDigit(int digit, XYZ center, XYZ right, XYZ up,
                               double width, double height)
        {
            // Values outside 0–9 draw nothing, which also keeps the table index in range.
            if (digit < 0 || digit > 9) return;
            int mask = SevenSegMasks[digit];

            // Here half is the full stroke thickness, and each bar's half-thickness is half of it.
            // For a width of 0.257 and a height of 0.429, the stroke is about 0.057 and the
            // horizontal bars have half-length about 0.100. The vertical bars have half-length
            // about 0.079 and centres 0.107 from the middle.
            double half        = width * 0.22;
            double halfWidth   = width * 0.5;
            double halfHeight  = height * 0.5;
            double horizLength = halfWidth  - half * 0.5;
            double vertHalfLen = halfHeight * 0.5 - half * 0.5;
            double vertOffset  = halfHeight * 0.5;

            // Bit 0x01 is the top bar, inset by half a stroke so it stays inside the digit box.
            if ((mask & 0x01) != 0)
                DrawBillboardQuad(center + up * halfHeight - up * (half * 0.5),
                                  right, up, horizLength, half * 0.5,
                                  DigitR, DigitG, DigitB);

            // Bit 0x40 is the middle bar, and bit 0x08 the bottom bar.
            if ((mask & 0x40) != 0)
                DrawBillboardQuad(center, right, up, horizLength, half * 0.5,
                                  DigitR, DigitG, DigitB);

            if ((mask & 0x08) != 0)
                DrawBillboardQuad(center - up * halfHeight + up * (half * 0.5),
                                  right, up, horizLength, half * 0.5,
                                  DigitR, DigitG, DigitB);

            // Bits 0x02 and 0x04 are the upper and lower bars on the right side. Bits 0x20 and
            // 0x10 are the same pair on the left. Each is centred a quarter of the height above or
            // below the middle.
            if ((mask & 0x02) != 0)
                DrawBillboardQuad(center + right * (halfWidth - half * 0.5) + up * vertOffset,
                                  right, up, half * 0.5, vertHalfLen,
                                  DigitR, DigitG, DigitB);

            if ((mask & 0x04) != 0)
                DrawBillboardQuad(center + right * (halfWidth - half * 0.5) - up * vertOffset,
                                  right, up, half * 0.5, vertHalfLen,
                                  DigitR, DigitG, DigitB);

            if ((mask & 0x20) != 0)
                DrawBillboardQuad(center - right * (halfWidth - half * 0.5) + up * vertOffset,
                                  right, up, half * 0.5, vertHalfLen,
                                  DigitR, DigitG, DigitB);

            if ((mask & 0x10) != 0)
                DrawBillboardQuad(center - right * (halfWidth - half * 0.5) - up * vertOffset,
                                  right, up, half * 0.5, vertHalfLen,
                                  DigitR, DigitG, DigitB);
        }

        /// <summary>
        /// Draws a flat rectangle in the plane spanned by right and up, with the given half
        /// extents. Corners go counter-clockwise from bottom-left in that frame, and no depth bias
        /// is added here.
        /// </summary>
        private void DrawBillboardQuad(XYZ center, XYZ right, XYZ up,
                                       double halfWidth, double halfHeight,
                                       byte r, byte g, byte b)
        {
            if (halfWidth <= 0 || halfHeight <= 0) return;

            XYZ rEx = right * halfWidth;
            XYZ uEx = up    * halfHeight;

            XYZ p0 = center - rEx - uEx;
            XYZ p1 = center + rEx - uEx;
            XYZ p2 = center + rEx + uEx;
            XYZ p3 = center - rEx + uEx;

            var color = new ColorWithTransparency(r, g, b, 255u);

            const int totalVerts   = 4;
            const int totalTris    = 4;
            const int totalIndices = totalTris * 3;

            var verts = new List<VertexPositionColored>(totalVerts);
            verts.Add(new VertexPositionColored(p0, color));
            verts.Add(new VertexPositionColored(p1, color));
            verts.Add(new VertexPositionColored(p2, color));
            verts.Add(new VertexPositionColored(p3, color));

            var vb = new VertexBuffer(VertexPositionColored.GetSizeInFloats() * totalVerts);
            var ib = new IndexBuffer(totalIndices);
            var vf = new VertexFormat(VertexFormatBits.PositionColored);
            var ei = new EffectInstance(VertexFormatBits.PositionColored);

            vb.Map(VertexPositionColored.GetSizeInFloats() * totalVerts);
            var vs = vb.GetVertexStreamPositionColored();
            foreach (var vtx in verts) vs.AddVertex(vtx);
            vb.Unmap();

            ib.Map(totalIndices);
            var ist = ib.GetIndexStreamTriangle();

            // Indices 0-1-2 and 0-2-3 split the rectangle along its diagonal.
            ist.AddTriangle(new IndexTriangle(0, 1, 2));
            ist.AddTriangle(new IndexTriangle(0, 2, 3));
            // The same two triangles reversed make the quad visible from either side of its plane.
            ist.AddTriangle(new IndexTriangle(0, 2, 1));
            ist.AddTriangle(new IndexTriangle(0, 3, 2));

            ib.Unmap();

            DrawContext.FlushBuffer(vb, totalVerts, ib, totalIndices,
                vf, ei, PrimitiveType.TriangleList, 0, totalTris);
            vb.Dispose(); ib.Dispose(); vf.Dispose(); ei.Dispose();
        }

        /// <summary>
        /// Draws a filled circle in the right/up plane as a triangle fan around a centre vertex.
        /// Twenty-four segments give 25 vertices and 48 triangles, because each wedge is emitted
        /// twice.
        /// </summary>
        private void DrawBillboardDisc(XYZ center, XYZ right, XYZ up,
                                       double radius, int segments,
                                       byte r, byte g, byte b)
        {
            if (radius <= 0 || segments < 3) return;

            var color = new ColorWithTransparency(r, g, b, 255u);

            // Only the ring vertices are generated per segment. The fan closes by wrapping the
            // last wedge back to vertex 1.
            int totalVerts = segments + 1;
            int totalTris = segments * 2;
            int totalIndices = totalTris * 3;

            var verts = new List<VertexPositionColored>(totalVerts);
            verts.Add(new VertexPositionColored(center, color));
            for (int t = 0; t < segments; t++)
            {
                double theta = 2 * Math.PI * t / segments;
                double cx = Math.Cos(theta) * radius;
                double cy = Math.Sin(theta) * radius;
                XYZ pt = center + right * cx + up * cy;
                verts.Add(new VertexPositionColored(pt, color));
            }

            var vb = new VertexBuffer(VertexPositionColored.GetSizeInFloats() * totalVerts);
            var ib = new IndexBuffer(totalIndices);
            var vf = new VertexFormat(VertexFormatBits.PositionColored);
            var ei = new EffectInstance(VertexFormatBits.PositionColored);

            vb.Map(VertexPositionColored.GetSizeInFloats() * totalVerts);
            var vs = vb.GetVertexStreamPositionColored();
            foreach (var vtx in verts) vs.AddVertex(vtx);
            vb.Unmap();

            ib.Map(totalIndices);
            var ist = ib.GetIndexStreamTriangle();

            // Each wedge is added in both windings so the disc shows whichever way the view plane
            // faces.
            for (int t = 0; t < segments; t++)
            {
                int a = 1 + t;
                int bIdx = 1 + ((t + 1) % segments);
                ist.AddTriangle(new IndexTriangle(0, a, bIdx));
                ist.AddTriangle(new IndexTriangle(0, bIdx, a));
            }

            ib.Unmap();

            DrawContext.FlushBuffer(vb, totalVerts, ib, totalIndices,
                vf, ei, PrimitiveType.TriangleList, 0, totalTris);
            vb.Dispose(); ib.Dispose(); vf.Dispose(); ei.Dispose();
        }
    }
}
