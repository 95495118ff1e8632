using Central.Mobile.Main.Utilities.AppLifecycle;

namespace Central.Mobile.Main.Utilities
{
	/// <summary>
	/// Platform specific functions
	/// </summary>
	public abstract class DeviceInfo
	{
		private const string UTIL_DEVICEINFO_FORCELAYOUT = "Util_DeviceInfo_ForceLayout";

        /// <summary>
        /// These numeric values are what is stored under the force-layout setting, so they must
        /// keep their numbers.
        /// </summary>
        public enum DeviceType
        {
            Unknown = 0,
            Phone = 1,
            Tablet = 2,
            Phablet = 3
        }

        public enum Orientation
        {
            DontForce = 0,
            Portrait = 1, 
            Landscape = 2
        }

        /// <summary>
        /// Gets the device type
        /// </summary>
        public abstract DeviceType GetDeviceType();

        /// <summary>
        /// Forces the device orientation.
        /// </summary>
        public abstract void ForceOrientation(Orientation orientation);
        

        /// <summary>
        /// Gets the unique ID (GUID) of the current device, which is
        /// used for web service access
        /// </summary>
        public abstract string GetDeviceGUID();

        /// <summary>
        /// Gets the forced layout. If the user has defaulted, the device type is used.
        /// </summary>
        public DeviceType GetLayoutType(IDataLoader loader)
        {
            DeviceType deviceType = DeviceType.Unknown;

            // A stored 0 (Unknown) means no layout is forced, and the device's own type decides.
            int forceValue = loader.GetInt(0, UTIL_DEVICEINFO_FORCELAYOUT);
            try
            {
                // A stored number outside 0..3 is not Unknown, so it skips the device lookup and
                // ends up as Phone below.
                deviceType = (DeviceType)forceValue;
            }
            catch
            {
            }

            if (deviceType == DeviceType.Unknown)
            {
                deviceType = GetDeviceType();
            }

            // Only Tablet passes through. Phablet, and an Unknown from GetDeviceType, both become
            // Phone, so callers only ever see Phone or Tablet.
            if (deviceType != DeviceType.Tablet)
            {
                deviceType = DeviceType.Phone; //Not supporting phablet for now. Phones are phones.
            }

            return deviceType;
        }
	}
}
