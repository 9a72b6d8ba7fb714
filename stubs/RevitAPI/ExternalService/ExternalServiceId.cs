// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
using System;

namespace Autodesk.Revit.DB.ExternalService
{
    public class ExternalServiceId
    {
        private readonly Guid _guid;

        public ExternalServiceId(Guid guid) { _guid = guid; }

        public Guid GetGUID() => _guid;
    }

    public interface IExternalServer
    {
        Guid GetServerId();
        ExternalServiceId GetServiceId();
        string GetName();
        string GetVendorId();
        string GetDescription();
    }
}

// Real Revit nests BuiltInExternalServices in a class named ExternalServices; the project imports it
// with a plain using (DrateNex/App.cs), so here ExternalServices is a namespace.
namespace Autodesk.Revit.DB.ExternalService.ExternalServices
{
    public static class BuiltInExternalServices
    {
        public static ExternalServiceId DirectContext3DService { get; } =
            new ExternalServiceId(new Guid("03a5f4fc-9364-413f-894f-4e795db5fa43"));
    }
}
