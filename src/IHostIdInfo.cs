namespace Agilent.SA.InstCommonServices
{
    /// <summary>
    /// To provide the host id across projects for this DLL.
    /// </summary>
    internal interface IHostIdInfo
    {
        string HostIdModel { get; }
        string HostIdSerialNumber { get; }

        /// <summary>
        /// Lets callers check whether secure storage is ready before relying on it.
        /// </summary>
        bool IsSecureStorageInitialized { get; }
    }
}
