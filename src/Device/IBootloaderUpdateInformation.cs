/*
 * Provides a bootloader image as a memory stream, with a progress value that can be set.
 */
using System.IO;

namespace RATCommunication.Device
{
    public interface IBootloaderUpdateInformation
    {
        MemoryStream DataStream { get; }
        int Progress { get; set; }
    }
}
