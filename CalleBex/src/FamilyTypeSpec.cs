namespace CalleBex
{
    /// <summary>
    /// One catalogue entry of <see cref="FamilyLibrary"/>: the role and cross section it serves, the
    /// "Type ID" a loaded family type must carry, and the family and type names used when no type
    /// carries that ID.
    /// </summary>
    public class FamilyTypeSpec
    {
        public FamilyRole Role { get; set; }
        public string CrossSection { get; set; }
        public string TypeId { get; set; }
        public string Label { get; set; }
        public string FallbackFamilyName { get; set; }
        public string FallbackTypeName { get; set; }
    }
}
