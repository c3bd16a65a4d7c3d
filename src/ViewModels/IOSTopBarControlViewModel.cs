/*
 * Exposes the iOS status bar height and whether to show its back color for binding; both getters
 * recompute from the device each time they are read. OrientationChanged, called by a trigger,
 * raises change events for both so bindings re-read them.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace RALNEVEX.ViewModels {
    public class IOSTopBarControlViewModel : ObservableObject {
        #region Fields
        bool _showIOSStatusBarBackColor;
        GridLength _iOSStatusBarHeight;
        #endregion

        #region Public Properties
        public bool ShowIOSStatusBarBackColor {
            get {
                // Height 0 gives false, height 20 gives true; the value returned always follows
                // the current height.
                _showIOSStatusBarBackColor = IOSStatusBarHeight.Value <= 0 ? false : true;
                return _showIOSStatusBarBackColor;
            }
            set {
                _showIOSStatusBarBackColor = value;
                RaisePropertyChangedEvent(nameof(ShowIOSStatusBarBackColor));
            }
        }
        public GridLength IOSStatusBarHeight {
            get {
                // Re-queried from the registered IDevice on every read, so a value set through the
                // setter lasts only until the next get.
                _iOSStatusBarHeight = DependencyService.Get<IDevice>().GetStatusBarHeight();
                return _iOSStatusBarHeight;
            }
            set {
                _iOSStatusBarHeight = value;
                RaisePropertyChangedEvent(nameof(IOSStatusBarHeight));
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Default constructor
        /// </summary>
        public IOSTopBarControlViewModel() { }
        #endregion

        #region Methods
        public void OrientationChanged() {
            _ = ShowIOSStatusBarBackColor; // Call the method to Change ONLY this trigger since the two properties move together
            // Broadcast the change to the triggers
            RaisePropertyChangedEvent(nameof(ShowIOSStatusBarBackColor));
            RaisePropertyChangedEvent(nameof(IOSStatusBarHeight));
        }
        #endregion    
    }
}
