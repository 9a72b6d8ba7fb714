// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
namespace Autodesk.Revit.DB
{
    public class ColorWithTransparency
    {
        private readonly uint _red, _green, _blue, _transparency;

        public ColorWithTransparency(uint red, uint green, uint blue, uint transparency)
        {
            _red = red; _green = green; _blue = blue; _transparency = transparency;
        }

        public uint GetRed() => _red;
        public uint GetGreen() => _green;
        public uint GetBlue() => _blue;
        public uint GetTransparency() => _transparency;
    }
}
