/*
 * Gathers one read-only store per supported device model, plus stores for paired devices and
 * settings, so callers reach each model's data methods through a single context object.
 */
using RALNEVEX.DataModels.ModelMethods;

namespace RALNEVEX.DataModels
{
    public interface ISOBLEDBContext
    {
        OmronMethods OmronStore { get; }
        OneTouchMethods OneTouchStore { get; }
        BraviFen51_1490Methods BraviFen51_1490Store { get; }
        /// <summary>
        /// Paired devices have their own store, apart from the per-model stores.
        /// </summary>
        BLEPairedDeviceMethods BLEPairedDeviceStore { get; }
        BraviFenTS42BMethods BraviFenTS42BStore { get; }
        BraviFen51_102Methods BraviFen51_102Store { get; }
        ChoiceMMedMD300CI218Methods ChoiceMMedMD300CI218Store { get; }
        OhCareLiteIGM_1003FMethods OhCareLiteIGM_1003FStore { get; }
        ReliOnPremierBLUMethods ReliOnPremierBLUStore { get; }
        TrueMetrixAirMethods TrueMetrixAirStore { get; }
        ForaPremiumV10Methods ForaPremiumV10Store { get; }
        SettingsMethods SettingsStore { get; }
    }
}
