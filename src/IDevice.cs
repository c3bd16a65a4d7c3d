/*
 * Declares platform services: documents path, pairing, update checks and status bar height.
 */
namespace RALNEVEX
{
    public interface IDevice
    {
        public string GetDocumentsPath();
        public void HijackPairing();
        public void CheckForUpdate();
        public GridLength GetStatusBarHeight();
    }
}
