/*
 * Declares the Windows device-change message values, Win32 access and share flags, and a struct
 * holding a HID device's identity, path and report lengths.
 */
using System;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Windows.Forms;

#pragma warning disable 1591

namespace PF520USBApp
{
    /// <summary>
    /// MsgDeviceChange is 537 (0x219), the WM_DEVICECHANGE message; the two W values are its wParam
    /// codes for device arrival and removal.
    /// </summary>
    public enum DeviceDetection
    {
        None = 0,
        WParameterDeviceAdded = 0x8000,
        WParameterDeviceRemoved = 0x8004,
        MsgDeviceChange = 537
    }

    public enum MessageResult
    {
        Success = 0,
        Failure
    }

    /// <summary>
    /// Marked as flags so Read and Write can be combined into one Win32 access mask.
    /// </summary>
    [Flags]
    enum GenericAccess : uint
    {
        Write = 0x40000000,
        Read = 0x80000000
    }

    [Flags]
    enum FileShare : uint
    {
        Read = 0x00000001,
        Write = 0x00000002
    }

    struct HidDeviceDetails
    {
        public string Manufacturer;
        public string Product;
        public string SerialNumber;
        public ushort VID;
        public ushort PID;
        public string DevicePath;
        public int InputReportLength;
        public int OutputReportLength;
        public ushort VersionNumber;
    }
}
