/*
 * Lists every present HID device interface through SetupAPI and the HID library, records each
 * device's path, report lengths, IDs and strings, and wraps the first device that matches a
 * VID/PID in an object with separate read and write streams. GetHidClass runs the enumeration,
 * opens two read/write handles on the matching path and wraps each in a FileStream sized to the
 * input or output report length. Write frames a report as a zero byte, a command byte and the
 * payload, while Read returns a received report minus its first two bytes. Both report an
 * IOException through their return value instead of throwing, and Dispose closes the streams
 * before the handles, once.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.IO;

namespace PF520USBApp
{
    /// <summary>
    /// HidClass
    /// </summary>
    public class HidClass : IDisposable
    {
        /// <summary>
        /// Path and report lengths from enumeration; Write and Read size every buffer from the
        /// report lengths held here.
        /// </summary>
        private HidDeviceDetails deviceDetails;
        /// <summary>
        /// Handle that backs deviceReadStream; a second handle on the same path backs the write
        /// stream.
        /// </summary>
        private SafeFileHandle deviceReadHandle;
        private SafeFileHandle deviceWriteHandle;
        private FileStream deviceReadStream;
        private FileStream deviceWriteStream;

        /// <summary>
        /// Set on the first Dispose call so later calls do nothing.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Gets all devices.
        /// </summary>
        /// <returns>A list of found HID devices.</returns>
        static List<HidDeviceDetails> GetAllDevices()
        {
            // Collects one entry per interface whose handle yields HID preparsed data; interfaces
            // where that call fails are skipped.
            var devices = new List<HidDeviceDetails>();
            var deviceInfo = new NativeMethods.SP_DEVINFO_DATA();
            var deviceInterface = new NativeMethods.SP_DEVICE_INTERFACE_DATA();
            
            // SetupAPI rejects these structures unless their Size field holds the marshalled size,
            // so it is filled in before any call.
            deviceInfo.Size = (uint)Marshal.SizeOf(deviceInfo);
            deviceInterface.Size = (uint)Marshal.SizeOf(deviceInterface);

            var hidGuid = new Guid();            
            NativeMethods.HidD_GetHidGuid(ref hidGuid);

            IntPtr hidInfoSet = IntPtr.Zero;
            IntPtr productName = IntPtr.Zero;

            try
            {
                // The DigcfPresent flag limits the set to devices currently attached; the set is
                // freed in the outer finally.
                hidInfoSet = NativeMethods.SetupDiGetClassDevs(
                    ref hidGuid, IntPtr.Zero, IntPtr.Zero,
                    NativeMethods.DigcfDeviceInterface | NativeMethods.DigcfPresent);

                var interfaceDetail = new NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA();

                // The detail structure's cbSize is the size of its fixed header, which depends on
                // pointer size; on a 32-bit process with 2-byte characters this gives 2 + 4 = 6.
                if (IntPtr.Size == 8)
                {
                    interfaceDetail.cbSize = 8;    // 8 bytes for 64-bit
                }
                else
                {
                    interfaceDetail.cbSize = Marshal.SystemDefaultCharSize + 4;
                }

                // Starts at -1 so the first increment gives index 0.
                int itemIndex = -1;
                bool success = true;

                while (success)
                {
                    itemIndex++;

                    // Returns false once the index passes the last interface, which is how the
                    // loop normally ends.
                    success = NativeMethods.SetupDiEnumDeviceInterfaces(hidInfoSet, IntPtr.Zero, ref hidGuid, (uint)itemIndex, ref deviceInterface);

                    if (!success)
                    {
                        break;
                    }

                    uint requiredSize = 0;

                    success = NativeMethods.SetupDiGetDeviceInterfaceDetail(
                        hidInfoSet,
                        ref deviceInterface,
                        ref interfaceDetail,
                        256,
                        out requiredSize,
                        ref deviceInfo);

                    // A failed detail query also ends the loop, so interfaces after it are not
                    // listed.
                    if (!success)
                    {
                        break;
                    }

                    string deviceName = interfaceDetail.DevicePath;

                    // Opened only to query the device; the using block closes the handle after
                    // each interface, including on continue.
                    using (SafeFileHandle devFile = NativeMethods.CreateFile(
                        deviceName,
                        GenericAccess.Read | GenericAccess.Write,
                        FileShare.Read | FileShare.Write,
                        IntPtr.Zero,
                        NativeMethods.OpenExisting,
                        0,
                        IntPtr.Zero))
                    {
                        var hidDetails = new HidDeviceDetails();
                        IntPtr ptrToPreparsedData = IntPtr.Zero;

                        try
                        {
                            if (!NativeMethods.HidD_GetPreparsedData(devFile, ref ptrToPreparsedData))
                            {
                                // The finally below still frees the preparsed data and the using
                                // block still closes the handle, and the device is not added to
                                // the list.
                                continue;
                            }

                            hidDetails.DevicePath = deviceName;

                            var caps = new NativeMethods.HIDP_CAPS();

                            // Report lengths stay 0 if the capability query does not succeed.
                            if (NativeMethods.HidP_GetCaps(ptrToPreparsedData, ref caps) == NativeMethods.HIDP_STATUS_SUCCESS)
                            {
                                hidDetails.InputReportLength = caps.InputReportByteLength;
                                hidDetails.OutputReportLength = caps.OutputReportByteLength;
                            }
                        }
                        finally
                        {
                            NativeMethods.HidD_FreePreparsedData(ref ptrToPreparsedData);
                        }

                        var attrBuffer = new NativeMethods.HIDD_ATTRIBUTES();

                        if (NativeMethods.HidD_GetAttributes(devFile, ref attrBuffer))
                        {
                            hidDetails.PID = attrBuffer.ProductID;
                            hidDetails.VID = attrBuffer.VendorID;
                            hidDetails.VersionNumber = attrBuffer.VersionNumber;
                        }

                        // One 126-byte unmanaged buffer is allocated on first use and reused for
                        // every string of every device, then freed once in the outer finally.
                        if (productName == IntPtr.Zero)
                        {
                            productName = Marshal.AllocHGlobal(126);
                        }

                        // 126 bytes hold 63 two-byte characters, terminator included;
                        // PtrToStringAuto reads up to the terminator, and a failed call leaves the
                        // field unset.
                        if (NativeMethods.HidD_GetProductString(devFile, productName, 126))
                        {
                            hidDetails.Product = Marshal.PtrToStringAuto(productName);
                        }

                        if (NativeMethods.HidD_GetSerialNumberString(devFile, productName, 126))
                        {
                            hidDetails.SerialNumber = Marshal.PtrToStringAuto(productName);
                        }

                        if (NativeMethods.HidD_GetManufacturerString(devFile, productName, 126))
                        {
                            hidDetails.Manufacturer = Marshal.PtrToStringAuto(productName);
                        }

                        devices.Add(hidDetails);
                    }
                }
            }
            finally
            {
                if (hidInfoSet != IntPtr.Zero)
                {
                    NativeMethods.SetupDiDestroyDeviceInfoList(hidInfoSet);
                }

                if (productName != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(productName);
                }
            }

            return devices;
        }

        /// <summary>
        /// Private so instances come only from GetHidClass, which fills every field.
        /// </summary>
        private HidClass()
        {
        }

        /// <summary>
        /// Gets the hid class for the specified VID/PID.
        /// </summary>
        /// <param name="vid">The VID.</param>
        /// <param name="pid">The PID.</param>
        /// <returns>An instance of HidClass</returns>
        public static HidClass GetHidClass(ushort vid, ushort pid)
        {
            // Stays null, and is returned as null, when no enumerated device matches both IDs.
            HidClass hidUsbDevice = null;

            foreach (var details in GetAllDevices())
            {
                // The first matching device wins; the break below stops the search.
                if (details.VID == vid && details.PID == pid)
                {
                    try
                    {
                        hidUsbDevice = new HidClass();

                        hidUsbDevice.deviceDetails = details;
                        // Two separate handles are opened on one path, one per stream, both with
                        // read and write access.
                        hidUsbDevice.deviceReadHandle = NativeMethods.CreateFile(
                            hidUsbDevice.deviceDetails.DevicePath,
                            GenericAccess.Read | GenericAccess.Write,
                            FileShare.Read | FileShare.Write,
                            IntPtr.Zero,
                            NativeMethods.OpenExisting,
                            0,
                            IntPtr.Zero);

                        hidUsbDevice.deviceWriteHandle = NativeMethods.CreateFile(
                            hidUsbDevice.deviceDetails.DevicePath,
                            GenericAccess.Read | GenericAccess.Write,
                            FileShare.Read | FileShare.Write,
                            IntPtr.Zero,
                            NativeMethods.OpenExisting,
                            0,
                            IntPtr.Zero);

                        // The stream buffer size equals the report length, so each synchronous
                        // read or write moves one report.
                        hidUsbDevice.deviceReadStream = new FileStream(
                            hidUsbDevice.deviceReadHandle,
                            FileAccess.ReadWrite,
                            hidUsbDevice.deviceDetails.InputReportLength,
                            false);

                        hidUsbDevice.deviceWriteStream = new FileStream(
                            hidUsbDevice.deviceWriteHandle,
                            FileAccess.ReadWrite,
                            hidUsbDevice.deviceDetails.OutputReportLength,
                            false);

                        break;
                    }
                    catch (Exception)
                    {
                        // A failure partway through leaves some handles or streams open; disposing
                        // the partial object closes whichever exist before the exception is
                        // rethrown.
                        if (hidUsbDevice != null)
                        {
                            hidUsbDevice.Dispose();
                        }

                        hidUsbDevice = null;

                        throw;
                    }
                }
            }

            return hidUsbDevice;
        }

        /// <summary>
        /// Writes the specified data to the HID device.
        /// </summary>
        /// <param name="commandId">The command ID.</param>
        /// <param name="data">The command data.</param>
        /// <returns>The read/write result.</returns>
        public MessageResult Write(byte commandId, byte[] data)
        {            
            // Only an IOException from the stream turns this into Failure; other exceptions
            // propagate.
            MessageResult result = MessageResult.Success;

            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // Two bytes of each report are taken by the report ID and command. With
            // OutputReportLength 65, up to 63 payload bytes are accepted and 64 are rejected.
            if (data.Length > this.deviceDetails.OutputReportLength - 2)
            {
                throw new ArgumentOutOfRangeException("data");
            }

            // Every write sends a full report; bytes after the payload remain zero.
            var buffer = new byte[this.deviceDetails.OutputReportLength];

            // Report ID 0 is placed in the first byte, followed by the command ID.
            buffer[0] = 0;
            buffer[1] = commandId;

            // A 10-byte payload with a 65-byte report fills indexes 2 to 11, and indexes 12 to 64
            // stay zero.
            Array.Copy(data, 0, buffer, 2, data.Length);

            try
            {                
                this.deviceWriteStream.Write(buffer, 0, buffer.Length);                                
            }
            catch (IOException)
            {
                result = MessageResult.Failure;
            }

            return result;
        }

        /// <summary>
        /// Reads a packet from the HID device.
        /// </summary>
        /// <returns>The data packet or null.</returns>
        public byte[] Read()
        {
            byte[] data = null;
            // Sized to the input report length so a whole report fits in one read.
            byte[] buffer = new byte[this.deviceDetails.InputReportLength];

            try
            {                
                // Reads on this synchronous stream wait until the device delivers a report.
                int bytesRead = this.deviceReadStream.Read(buffer, 0, buffer.Length);
                
                // Drops the two leading bytes, matching the two header bytes Write adds; 65 bytes
                // read give a 63-byte result.
                data = new byte[bytesRead - 2];
                
                Array.Copy(buffer, 2, data, 0, bytesRead - 2);
            }
            catch (IOException)
            {
                // An IOException yields null instead of throwing, so callers must check for null.
                data = null;
            }

            return data;
        }

        /// <summary>
        /// Disposes the specified object.
        /// </summary>
        public void Dispose()
        {
            // Does the cleanup and tells the garbage collector no finalization is needed.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // Set before closing anything so a repeated or re-entrant call does no further
                // work.
                this.disposed = true;

                // Streams are closed first; either may be null if GetHidClass failed partway.
                if (this.deviceReadStream != null)
                {
                    this.deviceReadStream.Close();
                }

                if (this.deviceWriteStream != null)
                {
                    this.deviceWriteStream.Close();
                }

                // Handles that are invalid or already closed, for example by closing their stream,
                // are skipped.
                if (this.deviceReadHandle != null &&
                    !this.deviceReadHandle.IsInvalid &&
                    !this.deviceReadHandle.IsClosed)
                {
                    this.deviceReadHandle.Close();
                }

                if (this.deviceWriteHandle != null &&
                    !this.deviceWriteHandle.IsInvalid &&
                    !this.deviceWriteHandle.IsClosed)
                {
                    this.deviceWriteHandle.Close();
                }
            }
        }
    }
}
