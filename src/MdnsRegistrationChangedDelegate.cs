// Handler and enumeration for the SICL LanD service.

namespace Agilent.SA.InstCommonServices
{
    // This delegate is used to communicate that the current service
    // has changed.
    internal delegate void MdnsRegistrationChangedDelegate(MdnsRegistrationInformation info);


    /// <summary>
    /// LanD Status
    /// </summary>
    internal enum SiclLanDStatusEnum
    {   Unknown = 0,    // Initialization
        /// <summary>
        /// Also covers the service being unavailable, so it does not prove a stop was requested.
        /// </summary>
        Stopping,       // Stopping or unavailable
        /// <summary>
        /// These last three reflect the state the services report after a requested change.
        /// </summary>
        Stopped,        // Requested move to services reported as "stopped"
        Starting,       // Requested move to services reported as "starting"
        Started,        // Requested move to services reported as "started"
    }
}
