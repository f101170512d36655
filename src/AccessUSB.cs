using System;
using System.IO;

namespace Calibration
{
    /// <summary>
    /// The board's HID device on Linux hidraw, where one write() sends one report and one read()
    /// returns one report. The folders are looked up under the environment variable HIDRAW_ROOT,
    /// empty when unset.
    /// </summary>
    public class AccessUSB
    {
        private FileStream _device;

        public bool DeviceOpened
        {
            get
            {
                return _device != null;
            }
        }

        public void OpenDevice(int vendorId, int productId)
        {
            CloseDevice();
            string root = Environment.GetEnvironmentVariable("HIDRAW_ROOT") ?? "";
            string hidId = string.Format("HID_ID=0003:{0:X8}:{1:X8}", vendorId, productId);
            foreach (string folder in Directory.GetDirectories(root + "/sys/class/hidraw"))
            {
                if (File.ReadAllText(Path.Combine(folder, "device", "uevent")).Contains(hidId))
                {
                    string node = root + "/dev/" + Path.GetFileName(folder);
                    _device = new FileStream(node, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
                    return;
                }
            }
        }

        public void WriteFile(byte[] buffer)
        {
            _device.Write(buffer, 0, buffer.Length);
        }

        public void ReadFile(ref byte[] buffer)
        {
            _device.Read(buffer, 0, buffer.Length);
        }

        public void CloseDevice()
        {
            if (_device != null)
            {
                _device.Dispose();
                _device = null;
            }
        }
    }
}
