/*
 * Forwards a ContentView's trigger to IOSTopBarControlViewModel.OrientationChanged when that is
 * the view's exact binding context; every exception, including a null context, is swallowed.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using RALNEVEX.ViewModels;
using System;

namespace RALNEVEX.TriggerActions {
    public class OrientationTriggerAction : TriggerAction<ContentView> {
        protected override void Invoke(ContentView sender) {
            try {
                if (sender.BindingContext.GetType() == typeof(IOSTopBarControlViewModel)) {
                    ((IOSTopBarControlViewModel)sender.BindingContext).OrientationChanged();
                }
            }
            catch (Exception) {
            }
        }
    }    
}
