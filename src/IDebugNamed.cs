using System.Linq;

namespace Agilent.SA.InstCommonServices
{
    /// <summary>
    /// An interface to aid in tracking down race conditions during startup.
    /// Classes _explicitly_ inherit from
    /// this, and then in the constructor do the following:
    ///         IDebugNamed wI = this;
    ///         if (wI != null)
    ///         {   wI.DebugName = "InstCommonService.SecureStorageService";
    ///         }
    /// Where SecureStorageService and IDebugNamed.DebugName could change,
    /// as needed.  This way the debug printout can use that name, while
    /// also keeping the name internal.
    /// </summary>
    public interface IDebugNamed
    {
        /// <summary>
        /// Only a getter is declared, so implementers set the name in their constructor and the
        /// name stays internal.
        /// </summary>
        string DebugName { get; }
    }
}
