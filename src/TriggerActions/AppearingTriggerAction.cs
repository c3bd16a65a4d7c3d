/*
 * When the trigger fires on a ContentPage whose binding context is exactly a SelectSitePage, asks
 * it to load its sites; errors go to VSAppCenter.TrackError.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using static RALNEVEX.Dal;
using System;
using System.Collections.Generic;

namespace RALNEVEX.TriggerActions {
    public class AppearingTriggerAction : TriggerAction<ContentPage> {
        protected override void Invoke(ContentPage sender) {
            // A null binding context throws here and lands in the catch.
            try {
                // Check what page we're on
                if (sender.BindingContext.GetType() == typeof(SettingPages.SelectSitePage)) {
                    ((SettingPages.SelectSitePage)sender.BindingContext).GetSites();                    
                }                
            }
            catch (Exception ex) {
                VSAppCenter.TrackError(ex, new Dictionary<string, string>());
            }
        }       
    }
}
