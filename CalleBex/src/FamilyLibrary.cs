/*
 * Turns catalog codes for gutters, downpipes, corners and flashings into type ID strings, and
 * keeps one list of FamilyTypeSpec entries that ties each ID to a role, a label and a fallback
 * family and type name. The resolvers build IDs from small index tables and put index 0 in the ID
 * for codes they don't know. Lookup methods either compute an ID and search the list for it, or
 * search by role and cross section. The list is built on the first read of All, and every later
 * lookup searches that same list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CalleBex;

/// <summary>
/// Canonical mapping from the material catalog (CSV) codes to the Revit family
/// type that must be placed for each run or accessory:
///
///   Gutter runs     G.1.S1..4         (T100 T120 T125 T150)
///   Drain outlets   G.2.O{n}.{70|85}  (n = gutter index; see GutterDrainOutletTypeId / GutterDrainOutlet)
///   Endcaps         G.2.E1..4
///   Fixed corners   G.2.C{n}.90I/E, G.2.C{n}.135I/E   (I = internal, E = external)
///   Custom corners  G.2.C{n}.CUSI / G.2.C{n}.CUSE
///   High points     G.2.J1..4         (joint pieces)
///   Downpipes       D.1.S1 D.1.S2     (N70 N85)
///   Flashings       F.B{1..6}.{height}[.38] — cross-section × height, normal
///                   and 38° top-angle variants, plus F.B{1..6}.CUS customizable:
///
///     F.B1.120                          F.B4.170
///     F.B1.140                          F.B5.170      F.B5.180      F.B5.200
///     F.B1.150                          F.B6.200
///     F.B1.160  F.B1.160.38
///     F.B2.120  F.B2.160
///     F.B3.120  F.B3.160
///     F.B1.CUS .. F.B6.CUS
/// </summary>
public static class FamilyLibrary
{
    /// <summary>
    /// These family names go into FallbackFamilyName of the entries made in Build; each role has
    /// its own family, and customizable corners and flashings have separate families.
    /// </summary>
    public const string FamilyGutterStraight    = "GARVETIA_Gutter_Straight";
    public const string FamilyGutterOutlet      = "GARVETIA_Gutter_Outlet";
    public const string FamilyGutterCorner      = "GARVETIA_Gutter_Corner";
    public const string FamilyGutterCornerCustom = "GARVETIA_Gutter_Corner_Custom";
    public const string FamilyGutterEndcap      = "GARVETIA_Gutter_Endcap";
    public const string FamilyGutterHighPoint   = "GARVETIA_Gutter_Joint";         // "High Point" joint pieces
    public const string FamilyDownpipeSwivel    = "GARVETIA_Downpipe_Swivel";
    public const string FamilyFlashingEaves     = "GARVETIA_Flashing_Eaves";
    public const string FamilyFlashingEavesCustom = "GARVETIA_Flashing_Eaves_Custom";

    // CSV cross sections.
    public static readonly string[] GutterCrossSections   = { "T100", "T120", "T125", "T150" };
    /// <summary>
    /// Each code here gives one Downpipe entry in Build, in this order.
    /// </summary>
    public static readonly string[] DownpipeCrossSections = { "N70", "N85" };

    // Fixed corner angles.
    public static readonly double[] FixedCornerAngles = { 90, 135 };

    public const string DefaultFlashingTypeId = "F.B1.120";
    public const string ParamCustomCornerAngle = "Angle_Input";

    /// <summary>
    /// The value is the digit used in the IDs, e.g. T125 gives 3 in G.1.S3. These tables use the
    /// default case-sensitive key comparer, so "t125" is not found and gets index 0.
    /// </summary>
    private static readonly Dictionary<string, int> GutterCsIndex = new Dictionary<string, int>
        { { "T100", 1 }, { "T120", 2 }, { "T125", 3 }, { "T150", 4 } };
    private static readonly Dictionary<string, int> DownpipeCsIndex = new Dictionary<string, int>
        { { "N70", 1 }, { "N85", 2 } };
    /// <summary>
    /// The value is the digit after F.B, e.g. B-247 gives F.B4.
    /// </summary>
    private static readonly Dictionary<string, int> FlashingProfileIndex = new Dictionary<string, int>
        { { "B-205", 1 }, { "B-220", 2 }, { "B-236", 3 }, { "B-247", 4 }, { "B-250", 5 }, { "B-290", 6 } };

    // ---- Type ID resolvers ----

    public static string GutterStraightTypeId(string cs) =>
        "G.1.S" + IndexOrZero(GutterCsIndex, cs);

    /// <summary>
    /// Drain outlet type ID — <c>G.2.O{gutter#}.{downpipe}</c>, e.g. a T120 gutter
    /// draining to 85 mm downpipes is <c>G.2.O2.85</c> (gutter indices follow
    /// <see cref="GutterCrossSections"/> order: T100=1, T120=2, T125=3, T150=4).
    /// This overload assumes N70 downpipes.
    /// </summary>
    public static string GutterDrainOutletTypeId(string cs) =>
        GutterDrainOutletTypeId(cs, "N70");

    /// <summary>
    /// Drain outlet type ID for a gutter and matching downpipe size, or
    /// <c>G.2.O0</c> when either is unrecognised.
    /// </summary>
    public static string GutterDrainOutletTypeId(string gutterCs, string downpipeCs)
    {
        // A miss here gives 0, and the check below then returns G.2.O0, e.g. for an unknown or
        // lower-case code such as "t120".
        int gutter = IndexOrZero(GutterCsIndex, gutterCs);
        // Unlike the gutter lookup, this accepts N70/N85 or 70/85 in any case, and a blank value
        // becomes 70.
        string pipe = NormalizeDownpipeOutletSuffix(downpipeCs);
        // T120 with N85 gives gutter 2 and pipe "85", so the result is G.2.O2.85. An unknown
        // downpipe such as N100 returns null here, so the result is G.2.O0.
        if (gutter <= 0 || string.IsNullOrWhiteSpace(pipe))
            return "G.2.O0"; // nothing matches
        return $"G.2.O{gutter}.{pipe}";
    }

    /// <summary>
    /// An unknown code gives G.2.E0. GutterEndcap finds its entry by cross section, not by this ID.
    /// </summary>
    public static string GutterEndcapTypeId(string cs) =>
        "G.2.E" + IndexOrZero(GutterCsIndex, cs);

    public static string GutterHighPointTypeId(string cs) =>
        "G.2.J" + IndexOrZero(GutterCsIndex, cs);

    /// <summary>
    /// The angle is added without any check. T150, 135, internal gives G.2.C4.135I. Only 90 and 135
    /// are in the catalog, so an ID for 45 matches no entry.
    /// </summary>
    public static string GutterCornerFixedTypeId(string cs, int angleDegrees, bool isExternal) =>
        "G.2.C" + IndexOrZero(GutterCsIndex, cs) + "." + angleDegrees + Hand(isExternal);

    /// <summary>
    /// Custom fittings corner type ID — <c>G.2.C{gutter#}.CUS{I|E}</c>, one per
    /// (gutter × external|internal).
    /// </summary>
    public static string GutterCornerCustomTypeId(string cs, bool isExternal) =>
        "G.2.C" + IndexOrZero(GutterCsIndex, cs) + ".CUS" + Hand(isExternal);

    /// <summary>
    /// N85 gives D.1.S2. An unknown code gives D.1.S0.
    /// </summary>
    public static string DownpipeTypeId(string cs) =>
        "D.1.S" + IndexOrZero(DownpipeCsIndex, cs);

    /// <summary>
    /// Flashing type ID from the product's flashing profile, height and top angle:
    ///   customizable:  B-205 → F.B1.CUS, B-236 → F.B3.CUS …
    ///   normal:        B-205, 120 mm → F.B1.120 …
    ///   38° top angle: B-205, 160 mm → F.B1.160.38 …
    /// Unknown profiles fall back to B-205; missing height and angle default to 120 mm and 22°.
    /// </summary>
    public static string FlashingTypeIdFromProduct(FlashingProduct? product)
    {
        // With no product, the result is the B-205 120 mm type.
        if (product is null) return DefaultFlashingTypeId;
        // A null FlashingType is treated as "", which is not a key. That and any unknown profile
        // such as B-999 fall back to profile 1, i.e. B-205.
        if (!FlashingProfileIndex.TryGetValue(product.FlashingType ?? "", out int profile))
            profile = 1;
        // For customizable products, height and top angle are ignored, so B-236 gives F.B3.CUS.
        if (product.IsCustomizable)
            return $"F.B{profile}.CUS";
        // Math.Round rounds halves to even here: 120.5 gives 120 and 121.5 gives 122. The height
        // is not checked against the catalog, so B-250 at 175 mm gives F.B5.175, which Flashing
        // finds no entry for.
        int h = (int)Math.Round(product.HeightMm ?? 120);
        // Only a rounded value of exactly 38 adds the suffix. 37.6 rounds to 38 and gets it, while
        // 22 or 45 give the plain ID. B-205 at 160 mm and 38° gives F.B1.160.38.
        int topAngle = (int)Math.Round(product.TopAngleDeg ?? 22);
        return topAngle == 38
            ? $"F.B{profile}.{h}.38"
            : $"F.B{profile}.{h}";
    }

    private static string Hand(bool isExternal) => isExternal ? "E" : "I";

    /// <summary>
    /// Gives 0 for null, blank or unknown codes. 0 is no table value, so IDs built from it match no
    /// catalog entry.
    /// </summary>
    private static int IndexOrZero(Dictionary<string, int> table, string cs)
    {
        cs = cs ?? "";
        return !string.IsNullOrWhiteSpace(cs) && table.TryGetValue(cs, out int i) ? i : 0;
    }

    /// <summary>
    /// Normalizes the downpipe size to the outlet ID suffix: <c>70</c>/<c>85</c>
    /// (accepts <c>N70</c>/<c>N85</c> or the bare number; blank defaults to <c>70</c>),
    /// or null when unrecognised.
    /// </summary>
    private static string? NormalizeDownpipeOutletSuffix(string downpipeCs)
    {
        // Because blank becomes 70, a blank downpipe gives the same ID as the one-argument
        // overload.
        if (string.IsNullOrWhiteSpace(downpipeCs))
            return "70";
        if (string.Equals(downpipeCs, "N70", StringComparison.OrdinalIgnoreCase))
            return "70";
        if (string.Equals(downpipeCs, "N85", StringComparison.OrdinalIgnoreCase))
            return "85";
        if (string.Equals(downpipeCs, "70", StringComparison.OrdinalIgnoreCase))
            return "70";
        if (string.Equals(downpipeCs, "85", StringComparison.OrdinalIgnoreCase))
            return "85";
        // A null here makes GutterDrainOutletTypeId return G.2.O0, and it makes Build skip that
        // outlet.
        return null;
    }

    /// <summary>
    /// Which downpipe sizes may be matched to an outlet for a given gutter, per product rules.
    /// </summary>
    private static string[] AllowedOutletDownpipeCrossSections(string gutterCs)
    {
        // These checks ignore case. T100 allows only N70, so the catalog has no G.2.O1.85, and
        // GutterDrainOutlet("T100", "N85") returns null.
        if (string.Equals(gutterCs, "T100", StringComparison.OrdinalIgnoreCase))
            return new[] { "N70" };
        if (string.Equals(gutterCs, "T120", StringComparison.OrdinalIgnoreCase))
            return new[] { "N70", "N85" };
        if (string.Equals(gutterCs, "T125", StringComparison.OrdinalIgnoreCase))
            return new[] { "N70", "N85" };
        if (string.Equals(gutterCs, "T150", StringComparison.OrdinalIgnoreCase))
            return new[] { "N70", "N85" };
        // An unknown gutter gets no outlet entries in Build.
        return Array.Empty<string>();
    }

    private static List<FamilyTypeSpec>? _all;
    /// <summary>
    /// The list is built on the first read and kept in _all. Later reads return that same list
    /// without building it again.
    /// </summary>
    public static IReadOnlyList<FamilyTypeSpec> All => _all ??= Build();

    /// <summary>
    /// This matches by cross section ignoring case, so "t120" is found here, while the ID-based
    /// lookups below use case-sensitive index tables and would miss it.
    /// </summary>
    public static FamilyTypeSpec? GutterStraight(string cs)
        => All.FirstOrDefault(s => s.Role == FamilyRole.GutterStraight && Eq(s.CrossSection, cs));

    public static FamilyTypeSpec? GutterEndcap(string cs)
        => All.FirstOrDefault(s => s.Role == FamilyRole.GutterEndcap && Eq(s.CrossSection, cs));

    public static FamilyTypeSpec? GutterDrainOutlet(string cs)
        => GutterDrainOutlet(cs, "N70");

    /// <summary>
    /// Outlet entries store CrossSection as e.g. "T120_85", so a plain gutter code would not match
    /// it. The search therefore uses the computed TypeId with an ordinal comparison.
    /// </summary>
    public static FamilyTypeSpec? GutterDrainOutlet(string gutterCs, string downpipeCs)
    {
        var typeId = GutterDrainOutletTypeId(gutterCs, downpipeCs);
        // An ID of G.2.O0 matches no entry, so unknown inputs give null.
        return All.FirstOrDefault(s => s.Role == FamilyRole.GutterDrainOutlet
            && string.Equals(s.TypeId ?? "", typeId, StringComparison.Ordinal));
    }

    public static FamilyTypeSpec? GutterCornerFixed(string cs, int angleDegrees, bool isExternal)
    {
        var typeId = GutterCornerFixedTypeId(cs, angleDegrees, isExternal);
        // TypeId == typeId is an ordinal, case-sensitive string comparison, so only IDs built the
        // same way in Build match.
        return All.FirstOrDefault(s => s.Role == FamilyRole.GutterCornerFixed && s.TypeId == typeId);
    }

    public static FamilyTypeSpec? GutterCornerCustom(string cs, bool isExternal)
    {
        var typeId = GutterCornerCustomTypeId(cs, isExternal);
        // Like fixed corners, an unknown cross section gives index 0 and so null.
        return All.FirstOrDefault(s => s.Role == FamilyRole.GutterCornerCustom && s.TypeId == typeId);
    }

    /// <summary>The "high point" (G.2.J, joint) fitting for a gutter cross section.</summary>
    public static FamilyTypeSpec? GutterHighPoint(string cs)
    {
        var typeId = GutterHighPointTypeId(cs);
        // High points are found by the computed G.2.J ID, not by cross section.
        return All.FirstOrDefault(s => s.Role == FamilyRole.GutterHighPoint && s.TypeId == typeId);
    }

    public static FamilyTypeSpec? Downpipe(string cs)
        => All.FirstOrDefault(s => s.Role == FamilyRole.Downpipe && Eq(s.CrossSection, cs));

    /// <summary>
    /// A null typeId is compared as "". Every flashing entry has a non-empty ID, so the result is
    /// null.
    /// </summary>
    public static FamilyTypeSpec? Flashing(string typeId)
        => All.FirstOrDefault(s => s.Role == FamilyRole.Flashing
                                   && string.Equals(s.TypeId ?? "", typeId ?? "", StringComparison.Ordinal));

    // ---------------------------------------------------------------------
    private static List<FamilyTypeSpec> Build()
    {
        // Entries are added in a fixed order: for each gutter section its straight, outlets,
        // endcap, fixed corners, custom corners and high point; then downpipes; then catalog
        // flashings; then customizable flashings. FirstOrDefault returns the first match in this
        // order.
        var list = new List<FamilyTypeSpec>();

        foreach (var cs in GutterCrossSections)
        {
            list.Add(new FamilyTypeSpec
            {
                Role = FamilyRole.GutterStraight, CrossSection = cs,
                TypeId = GutterStraightTypeId(cs), Label = $"Gutter Straight {cs}",
                FallbackFamilyName = FamilyGutterStraight, FallbackTypeName = cs
            });

            // T100 adds one outlet and the other three sections add two each. Together with the
            // other seven entries per section, that gives 39 gutter entries.
            foreach (string downpipeCs in AllowedOutletDownpipeCrossSections(cs))
            {
                // This skips any size the normalizer does not accept. Every size in the allowed
                // lists maps to 70 or 85, so none is skipped now.
                if (NormalizeDownpipeOutletSuffix(downpipeCs) is not string outletPipeSuffix)
                    continue;

                list.Add(new FamilyTypeSpec
                {
                    Role = FamilyRole.GutterDrainOutlet,
                    CrossSection = $"{cs}_{outletPipeSuffix}",
                    TypeId = GutterDrainOutletTypeId(cs, downpipeCs),
                    Label = $"Gutter Outlet {cs} / {downpipeCs}",
                    FallbackFamilyName = FamilyGutterOutlet,
                    FallbackTypeName = $"{cs}_{outletPipeSuffix}"
                });
            }

            list.Add(new FamilyTypeSpec
            {
                Role = FamilyRole.GutterEndcap, CrossSection = cs,
                TypeId = GutterEndcapTypeId(cs), Label = $"Gutter Endcap {cs}",
                FallbackFamilyName = FamilyGutterEndcap, FallbackTypeName = cs
            });

            foreach (var angle in FixedCornerAngles)
            {
                // Turns 90.0 and 135.0 into the whole numbers used in IDs and labels.
                int a = (int)angle;
                // External comes before internal, so T100 adds C1.90E, C1.90I, C1.135E and C1.135I
                // in that order.
                foreach (var isEx in new[] { true, false })
                {
                    string hand = isEx ? "External" : "Internal";
                    list.Add(new FamilyTypeSpec
                    {
                        Role = FamilyRole.GutterCornerFixed, CrossSection = cs,
                        TypeId = GutterCornerFixedTypeId(cs, a, isEx),
                        Label = $"Gutter Corner {cs} {a}° {hand}",
                        FallbackFamilyName = FamilyGutterCorner,
                        FallbackTypeName = $"{cs}_{a} {hand}"
                    });
                }
            }

            foreach (var isEx in new[] { true, false })
            {
                string hand = isEx ? "External" : "Internal";
                list.Add(new FamilyTypeSpec
                {
                    Role = FamilyRole.GutterCornerCustom, CrossSection = cs,
                    TypeId = GutterCornerCustomTypeId(cs, isEx),
                    Label = $"Gutter Corner {cs} Custom {hand}",
                    FallbackFamilyName = FamilyGutterCornerCustom,
                    FallbackTypeName = $"{cs}_{hand}"
                });
            }

            list.Add(new FamilyTypeSpec
            {
                Role = FamilyRole.GutterHighPoint, CrossSection = cs,
                TypeId = GutterHighPointTypeId(cs), Label = $"Gutter High Point {cs}",
                FallbackFamilyName = FamilyGutterHighPoint, FallbackTypeName = cs
            });
        }

        // One entry is added for each downpipe code: D.1.S1 for N70 and D.1.S2 for N85.
        foreach (var cs in DownpipeCrossSections)
        {
            list.Add(new FamilyTypeSpec
            {
                Role = FamilyRole.Downpipe, CrossSection = cs,
                TypeId = DownpipeTypeId(cs), Label = $"Downpipe {cs}",
                FallbackFamilyName = FamilyDownpipeSwivel, FallbackTypeName = cs
            });
        }

        // ---- Catalog flashings: cross section × top height, plus the 38°
        // top-angle variant.
        (string csn, string typeId, string label, string typeName)[] catalogFlashings =
        {
            ("B-205", DefaultFlashingTypeId, "Flashing B-205 A 120mm", "B-205 A 120mm"),
            ("B-205", "F.B1.140",    "Flashing B-205 A 140mm",     "B-205 A 140mm"),
            ("B-205", "F.B1.150",    "Flashing B-205 A 150mm",     "B-205 A 150mm"),
            ("B-205", "F.B1.160",    "Flashing B-205 A 160mm",     "B-205 A 160mm"),
            ("B-205", "F.B1.160.38", "Flashing B-205 A 160mm 38°", "B-205 A 160mm 38°"),
            ("B-220", "F.B2.120",    "Flashing B-220 A 120mm",     "B-220 A 120mm"),
            ("B-220", "F.B2.160",    "Flashing B-220 A 160mm",     "B-220 A 160mm"),
            ("B-236", "F.B3.120",    "Flashing B-236 A 120mm",     "B-236 A 120mm"),
            ("B-236", "F.B3.160",    "Flashing B-236 A 160mm",     "B-236 A 160mm"),
            ("B-247", "F.B4.170",    "Flashing B-247 A 170mm",     "B-247 A 170mm"),
            ("B-250", "F.B5.170",    "Flashing B-250 A 170mm",     "B-250 A 170mm"),
            ("B-250", "F.B5.180",    "Flashing B-250 A 180mm",     "B-250 A 180mm"),
            ("B-250", "F.B5.200",    "Flashing B-250 A 200mm",     "B-250 A 200mm"),
            ("B-290", "F.B6.200",    "Flashing B-290 A 200mm",     "B-290 A 200mm"),
        };
        // These 14 entries use the eaves family. Their IDs must match what
        // FlashingTypeIdFromProduct builds; otherwise Flashing finds nothing for that product.
        foreach (var (csn, typeId, label, typeName) in catalogFlashings)
        {
            list.Add(new FamilyTypeSpec
            {
                Role = FamilyRole.Flashing, CrossSection = csn, TypeId = typeId, Label = label,
                FallbackFamilyName = FamilyFlashingEaves, FallbackTypeName = typeName
            });
        }

        (string csn, string typeId, string label)[] customFlashings =
        {
            ("B-205", "F.B1.CUS", "Flashing B-205 Customizable"),
            ("B-220", "F.B2.CUS", "Flashing B-220 Customizable"),
            ("B-236", "F.B3.CUS", "Flashing B-236 Customizable"),
            ("B-247", "F.B4.CUS", "Flashing B-247 Customizable"),
            ("B-250", "F.B5.CUS", "Flashing B-250 Customizable"),
            ("B-290", "F.B6.CUS", "Flashing B-290 Customizable"),
        };
        // The six customizable entries use the custom eaves family, with fallback type names such
        // as "B-250 Customizable".
        foreach (var (csn, typeId, label) in customFlashings)
        {
            list.Add(new FamilyTypeSpec
            {
                Role = FamilyRole.Flashing, CrossSection = csn, TypeId = typeId, Label = label,
                FallbackFamilyName = FamilyFlashingEavesCustom,
                FallbackTypeName = $"{csn} Customizable"
            });
        }

        // The list holds 61 entries: 39 for gutters, 2 for downpipes and 20 for flashings.
        return list;
    }

    /// <summary>
    /// Null is treated as empty, and case is ignored, so GutterStraight(null) matches no entry,
    /// since every entry has a cross section.
    /// </summary>
    private static bool Eq(string a, string b) => string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
}
