using System;
using System.IO;

namespace Central.Mobile.Main.Utilities
{
    // The device's identity: a GUID made at the first start and kept in the app's data folder.
    public class InstallDeviceInfo : DeviceInfo
    {
        private readonly string _guid;

        public InstallDeviceInfo(string guidPath)
        {
            if (!File.Exists(guidPath))
            {
                File.WriteAllText(guidPath, Guid.NewGuid().ToString());
            }
            _guid = File.ReadAllText(guidPath).Trim();
        }

        public override DeviceType GetDeviceType()
        {
            return DeviceType.Phone;
        }

        public override void ForceOrientation(Orientation orientation)
        {
        }

        public override string GetDeviceGUID()
        {
            return _guid;
        }
    }
}
