/*
 * Builds the device names passed to the black box for outdoor units, indoor units, T-pieces, BC
 * controllers and remote controls. Every overload except the multi T-piece one returns a non-empty
 * NdtName unchanged, and otherwise composes the name from model fields with a few suffix
 * adjustments. The plot outdoor unit overload calls the private OutdoorUnitData overload, then
 * adds "1" and "_HCM" suffixes where its rules apply.
 */
namespace Misaro.BlackBoxCommunication {
using System;
using Misaro.Core;
using Misaro.Data;
using Misaro.Hvrf;
using Misaro.Plot;

internal static class BlackBoxExtensions {
    /// <summary>
    /// Composes ModelName-EfficiencyCodeModelSuffix unless an NdtName or one of the two special
    /// cases applies.
    /// </summary>
    private static string ToBlackBoxName(this OutdoorUnitData unit) {
        if (!string.IsNullOrEmpty(unit.NdtName)) {
            return unit.NdtName;
        }

        // Hardcoded fix for PUMY-P200YKM(EURO).
        if (unit.ProductCode == "000279") {
            return "PUMY-P200YKM(EURO)";
        }

        // Hardcoded fix for HP range (A instead of 1).
        if (unit.ModelName == "PURY") {
            if (unit.Efficiency is "M" or "EM") {
                if (unit.ModelSuffix.EndsWith("A")) {
                    // For example ModelName "PURY", Efficiency "EM", Code "500" and ModelSuffix
                    // "YNW-A" give "PURY-EM500YNW-A1".
                    return $"{unit.ModelName}-{unit.Efficiency}{unit.Code}{unit.ModelSuffix}1";
                }
            }
        }

        return $"{unit.ModelName}-{unit.Efficiency}{unit.Code}{unit.ModelSuffix}";
    }

    public static string ToBlackBoxName(this PlotElementOutdoorUnit unit) {
        // Only a result equal to true adds the suffix, and it is appended to every name this
        // method returns.
        string hcm = unit.Cycle.IsHvrf() == true ? "_HCM" : "";

        if (!string.IsNullOrEmpty(unit.UnitProperties?.NdtName)) {
            return unit.UnitProperties.NdtName + hcm;
        }

        // This is null when UnitProperties is null, which leads to the FullNameWithDashes fallback
        // below.
        string? name = unit.UnitProperties?.ToBlackBoxName();

        if (string.IsNullOrEmpty(name)) {
            return unit.FullNameWithDashes + hcm;
        }

        // Names ending in "-A" get a "1" for M and EM efficiencies. A name already extended by the
        // PURY rule ends in "A1", so it does not match here and gets no second "1".
        if (name.EndsWith("-A")) {
            if (unit.UnitProperties.Efficiency is "M" or "EM") {
                name = name + "1";
            }
        }

        // Appended last, so an HVRF name reads "...-A1_HCM" and not "...-A_HCM1".
        name += hcm;

        return name;
    }

    /// <summary>
    /// Tries NdtName first, then ExplicitName, then composes a name from the unit fields in one of
    /// three forms.
    /// </summary>
    public static string ToBlackBoxName(this IndoorUnitData unit, CoolingCycle cycle) {
        if (!string.IsNullOrEmpty(unit.NdtName)) {
            return unit.NdtName;
        }

        if (!string.IsNullOrEmpty(unit.ExplicitName)) {
            return unit.ExplicitName;
        }

        // A zero code drops both the code and the piping code, giving UnitName-ModelName.
        if (unit.Code == 0) {
            return $"{unit.UnitName}-{unit.ModelName}";
        }

        // M and MrSlim series names have no dash and no piping code, for example UnitName "X",
        // Code 25, ModelName "Y" gives "X25Y".
        if (unit.Series is LesSeries.M or LesSeries.MrSlim) {
            return $"{unit.UnitName}{unit.Code}{unit.ModelName}";
        }

        return $"{unit.UnitName}-{unit.PipingCode}{unit.Code}{unit.ModelName}";
    }

    public static string ToBlackBoxName(this TPieceSharedData unit) {
        if (!string.IsNullOrEmpty(unit.NdtName)) {
            return unit.NdtName;
        }

        return $"{unit.DeviceName}";
    }

    public static string ToBlackBoxName(this MultiTPieceData unit) {
        return $"{unit.DeviceName}";
    }

    public static string ToBlackBoxName(this BCData unit) {
        if (!string.IsNullOrEmpty(unit.NdtName)) {
            return unit.NdtName;
        }
        else {
            string srvStr = unit.DeviceName;
            // For example a device name "X-JA" becomes "X-JA1", and "X-KB" becomes "X-KB1". Other
            // names are returned as they are.
            if (srvStr.EndsWith("-JA") || srvStr.EndsWith("-KB")) {
                srvStr = srvStr + "1";
            }

            return srvStr;
        }
    }

    /// <summary>
    /// A null remote control yields null. An empty NdtName falls back to FullName.
    /// </summary>
    public static string? ToBlackBoxName(this RemoteControlDeviceData? rc) {
        string? name = rc?.NdtName;
        if (!string.IsNullOrEmpty(name)) { // Specific name
            return name;
        }

        return rc?.FullName;
    }
}
}
