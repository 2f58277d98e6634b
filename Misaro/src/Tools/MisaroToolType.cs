/*
 * Implicitly numbered tool kinds from NONE (0) to HYDRO_UNIT (15); inserting a member shifts the
 * number of every member after it.
 */
namespace Misaro.Tools
{
    public enum MisaroToolType
    {
        NONE,
        POINTER,
        INDOOR_UNIT,
        OUTDOOR_UNIT,
        TPIECE,
        MULTI_TPIECE,
        BC_CONTROLLER,
        BRANCH_BOX,
        RC,
        EXTERNAL_CONNECTOR,
        EXTERNAL_SUB_CONNECTOR,
        CONNECTION,
        EDIT_CONNECTION,
        CUSTOM,
        DEVICE_RC,
        HYDRO_UNIT
    }
}
