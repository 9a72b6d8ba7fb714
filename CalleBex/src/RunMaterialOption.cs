namespace CalleBex
{
    /// <summary>
    /// One entry of <see cref="RunMaterialLibrary.Options"/>. Index is the value of the families'
    /// "Material selector" parameter, Mark the material mark (GMA.01 …) and IconPath a pack URI.
    /// </summary>
    public class RunMaterialOption
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public string Mark { get; set; }
        public string IconPath { get; set; }
    }
}
