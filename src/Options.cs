using System;

namespace PF520USBApp
{
    /// <summary>
    /// The parts of a configuration that an upload or download works on; an 8-bit set of flags.
    /// </summary>
    [Flags]
    public enum UploadDownloadOptions : byte
    {
        None = 0,
        Drive = 1,
        Peripheral = 2,
        DLXBlob = 4,
        DLXMessages = 8
    }

    /// <summary>
    /// The ports of the connected device: the drive is port 0, its peripheral port 1.
    /// </summary>
    public enum Memory
    {
        Drive = 0,
        Peripheral = 1
    }

    /// <summary>
    /// The bits of the extended product support register, as
    /// <see cref="CommunicationHandler.ExtendedProductSupportBits"/> names them.
    /// </summary>
    public enum ConfigOptions
    {
        CustomGroups = (int)CommunicationHandler.ExtendedProductSupportBits.ApplicationAndCustomGroups,
        DLX = (int)CommunicationHandler.ExtendedProductSupportBits.Dlx
    }

    /// <summary>
    /// The port numbers handed to the methods that take a byte port.
    /// </summary>
    public static class DeviceType
    {
        public const byte HVAC = 0;
        public const byte Peripheral = 1;
    }
}
