/*
 * Describes a remote control device as a product element in the device RC category that is not
 * drawn as a plotted element. Name, description, addressable unit count, bus flag and timer are
 * fixed at construction, while group numbers, points and series can be set afterwards.
 */
using System.Collections.Generic;

namespace Misaro.Data
{
    public class RemoteControlDeviceData : ElementSharedData
    {
        /// <summary>
        /// Each read builds a new instance, so changes made to it, as CreateDummy does, stay
        /// private to that caller.
        /// </summary>
        public static RemoteControlDeviceData Empty => new RemoteControlDeviceData("Undefined", "", 0, false, "");

        public RemoteControlDeviceData(string name, string description, uint adressableUnits, bool bus, string timer)
        {
            RCName = name;
            ShortName = name;
            Description = description;
            AdressableUnits = adressableUnits;
            Bus = bus;
            RCTimer = timer;
            // Starts false; only code in this assembly can change it, through the internal setter.
            RequiresReceiver = false;
        }

        public string RCName { get; private set; }

        public string Description { get; private set; }

        public uint AdressableUnits { get; private set; }

        public bool Bus { get; private set; }

        public string RCTimer { get; private set; }

        public double MNetPoints { get; internal set; }

        public LesSeries Series { get; internal set; }

        public List<uint> Groups = new List<uint>();

        public override ProductCategories ProductCategory => ProductCategories.DeviceRCs;

        public override bool IsPlottableElement => false;

        public bool RequiresReceiver { get; internal set; }

        protected override string GetProductName() => RCName;

        /// <summary>
        /// With a null name the result keeps "Undefined"; ShortName stays "Undefined" either way,
        /// because only RCName is replaced.
        /// </summary>
        public static RemoteControlDeviceData CreateDummy(string name = null)
        {
            var me = Empty;
            me.IsDummy = true;
            if (name != null)
            {
                me.RCName = name;
            }

            return me;
        }
    }
}
