// Replacement for the maker's library Agilent.SA.WindowsAPI: the system tray exit contract
// through which an xSA asks InstCommonServices to exit.
namespace Agilent.SA.WindowsAPI
{
    public interface IxSystemTrayExit
    {
        void ExitRequested();
    }
}
