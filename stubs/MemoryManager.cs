// Stand-in for the phone platform's Windows.Phone.System.Memory.MemoryManager: what this process
// may commit is taken to be the machine's total physical memory.
using Microsoft.Phone.Info;

namespace Windows.Phone.System.Memory
{
    public static class MemoryManager
    {
        public static ulong ProcessCommittedLimit
        {
            get
            {
                return (ulong)DeviceStatus.DeviceTotalMemory;
            }
        }
    }
}
