/*
 * An update image held in a memory stream, with a progress value and a flag that can be set.
 */
using System.IO;

namespace RATCommunication.Device
{
    public interface IUpdateInformation
    {
        MemoryStream DataStream { get; }
        int Progress { get; set; }

        bool IsCommunicationModeRequired { get; set; }
    }
}
