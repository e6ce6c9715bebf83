// Namespaces of the maker's libraries that the sources import but use nothing from. A namespace
// reaches another assembly only through a type in it, so each holds one internal, unused class.
namespace Agilent.SA.CommonTypes
{
    internal static class NamespaceMarker
    {
    }
}

namespace Agilent.SA.Instrument.Shared
{
    internal static class NamespaceMarker
    {
    }
}

namespace Agilent.SA.Vision
{
    internal static class NamespaceMarker
    {
    }
}

namespace Agilent.SA.SystemRuntime
{
    internal static class NamespaceMarker
    {
    }
}

namespace Keysight.SA.Ccl.Extensions
{
    internal static class NamespaceMarker
    {
    }
}
