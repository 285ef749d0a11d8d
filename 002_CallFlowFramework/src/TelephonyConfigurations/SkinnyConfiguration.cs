/*
 * Holds a Skinny line's settings: the device id and device type fixed at construction, and a
 * settable server address and port. TelephonyType is always Skinny, and
 * GetTelephonyLineConfiguration builds a Skinny line from the device id and type.
 */
namespace CallFlowFramework.TelephonyConfigurations
{
    public class SkinnyConfiguration : ITelephonyConfiguration
    {
        public TelephonyType TelephonyType 
        { 
            get 
            {
                return TelephonyType.Skinny;
            } 
        }

        public string DeviceId
        {
            get { return _deviceId; }
            private set { _deviceId = value; }
        }
        private string _deviceId;

        public int DeviceType
        {
            get { return _deviceType; }
            private set { _deviceType = value; }
        }
        private int _deviceType;

        public string UccmAddress
        {
            get { return _uccmAddress; }
            set { _uccmAddress = value; }
        }
        private string _uccmAddress;

        public int UccmPort
        {
            get { return _uccmPort; }
            set { _uccmPort = value; }
        }
        private int _uccmPort;

        public SkinnyConfiguration(string device_id, SkinnyDeviceType device_type, string uccm_address, int uccm_port)
        {
            DeviceId = device_id;
            // The enum value is stored as its underlying int.
            DeviceType = (int)device_type;
            UccmAddress = uccm_address;
            UccmPort = uccm_port;
        }
    }
}
