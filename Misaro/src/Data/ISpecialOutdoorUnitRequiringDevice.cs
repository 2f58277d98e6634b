namespace Misaro.Data
{
    public interface ISpecialOutdoorUnitRequiringDevice
        //Method required by all tools, which are able to connect an indoor unit to a
        //bus cable, in order to check whether the corresponding OU can be connected to a
        //group bus cable: either OU or group bus cable can require a special module such
        //as functional module which prevents connection to a common BUS cable
    {
        bool RequiresSpecialOutdoorUnits { get; }

        /// <summary>
        /// The answer is given per outdoor unit, so one device can accept some units and reject
        /// others.
        /// </summary>
        bool IsCompatibleOutdoorUnit(OutdoorUnitData outdoorUnit);
    }
}
