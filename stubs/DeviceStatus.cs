// Stand-in for the phone platform's Microsoft.Phone.Info.DeviceStatus: the device's memory is this
// machine's total physical memory, as /proc/meminfo gives it.
using System;
using System.IO;
using System.Linq;

namespace Microsoft.Phone.Info
{
    public static class DeviceStatus
    {
        public static long DeviceTotalMemory
        {
            get
            {
                string line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
                string kilobytes = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
                return long.Parse(kilobytes) * 1024;
            }
        }
    }
}
