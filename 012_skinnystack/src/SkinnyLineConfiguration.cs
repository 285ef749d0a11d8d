/*
 * Carries the device id and device type for one line. Id reuses the device id, and the integer
 * type is cast to SkinnyDeviceType without a check, so undefined numbers are kept.
 */
using System;

using DomainModel;

namespace skinny_stack
{
    public class SkinnyLineConfiguration : ITelephonyLineConfiguration
    {
        public string Id { get { return DeviceId; } }
        public string DeviceId { get; private set; }
        public Core.SkinnyDeviceType DeviceType { get; private set; }

        public SkinnyLineConfiguration(string device_id, Int32 device_type)
        {
            DeviceId = device_id;
            DeviceType = (Core.SkinnyDeviceType)device_type;
        }
    }
}
