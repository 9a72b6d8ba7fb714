// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// Exceptions, attributes and the namespaces the project imports without using their types.
using System;

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : Exception
    {
        public ApplicationException() { }
        public ApplicationException(string message) : base(message) { }
    }

    /// <summary>Thrown when the user cancels an interactive pick (Esc).</summary>
    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException() : base("The user aborted the pick operation.") { }
        public OperationCanceledException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    public enum RegenerationOption { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}

namespace Autodesk.Revit.DB.Mechanical
{
    /// <summary>
    /// Duct has no members in this stub and derives straight from Element, whereas Revit's Duct
    /// derives from MEPCurve; Pipe and Wire below are the same.
    /// </summary>
    public class Duct : Autodesk.Revit.DB.Element { }
}

namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>
    /// Revit's Room derives from SpatialElement; this stub's Room derives straight from Element and
    /// has no members.
    /// </summary>
    public class Room : Autodesk.Revit.DB.Element { }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class Wire : Autodesk.Revit.DB.Element { }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : Autodesk.Revit.DB.Element { }
}

namespace Autodesk.Revit.DB.Visual
{
    public class Asset { }
}
