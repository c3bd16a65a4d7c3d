/*
 * Calls TryLogin on an Entry's binding context when that context is exactly a LoginPage; errors go
 * to VSAppCenter.TrackError.
 */
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;

namespace RALNEVEX.TriggerActions {
    public class EntryCompletedTriggerAction : TriggerAction<Entry> {
        protected override void Invoke(Entry sender) {
            try {
                // Exact type match, so subclasses are skipped; a null context throws into the
                // catch.
                if (sender.BindingContext.GetType() == typeof(SettingPages.LoginPage)) {
                    ((SettingPages.LoginPage)sender.BindingContext).TryLogin();
                }
            }
            catch (Exception ex) {
                VSAppCenter.TrackError(ex, new Dictionary<string, string>());
            }
        }
    }
}
