using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace PF520USBApp
{
    /// <summary>
    /// This class handles the messages going between the app and the drive
    /// </summary>
    static class DriveMessages
    {
        #region Constants

        /// <summary>
        /// Payload bytes per report, excluding the report ID. Every size limit below is checked
        /// against this 63-byte budget.
        /// </summary>
        private const int ReportDataLength = 63;

        private const byte LoopbackReportId = 0;
        private const byte ReadParameterRegistersReportId = 1;
        private const byte ReadRegisterReportId = 2;
        private const byte WriteRegistersReportId = 3;
        private const byte ReadDlxBlobSizeReportId = 17;
        private const byte ReadDlxBlobReportId = 18;
        private const byte WriteDlxBlobReportId = 19;
        private const byte ReceiveCipReportId = 20;
        private const byte SendCipReportId = 21;
        private const byte ReadTextReportId = 33;
        private const byte WriteTextReportId = 34;
        private const byte FlashStartMessageReportId = 49;
        private const byte FlashTransferMessageReportId = 50;
        private const byte FlashCompleteMessageReportId = 51;
        private const byte ResetMessageReportId = 255;

        /// <summary>
        /// Offsets into a response payload. Several share offset 2 because each report type reads
        /// its own field right after the port and padding bytes.
        /// </summary>
        private const int PortIndex = 0;
        private const int PaddingIndex = 1;
        private const int StartIndexIndex = 2;
        private const int ParametersIndex = 4;
        private const int DLXBlobSizeIndex = 2;
        private const int DLXDataIndex = 6;
        private const int FragmentIdIndex = 2;
        private const int CipDataIndex = 4;
        private const int RegisterIndex = 2;
        private const int StringDataIndex = 4;
        private const int StringHeaderLength = 2;
        private const int ReadTextResponseLength = 8;
        private const int PrimaryStringBufferLengthIndex = 0;
        private const int PrimaryStringLengthIndex = 1;
        private const int FlashIndexIndex = 2;
        private const int FlashDataIndex = 6;

        #endregion

        #region Internal members

        /// <summary>
        /// Gets or sets the hid device.
        /// </summary>
        /// <value>The hid device.</value>
        public static HidClass HidDevice
        {
            get { return s_hidDevice; }
            set { s_hidDevice = value; }
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// Initializes the HID class by searching for a device with the specified VID and PID
        /// </summary>
        /// <param name="vid">VID of device in Hex</param>
        /// <param name="pid">PID of device in Hex</param>
        public static void InitHidClass(ushort vid, ushort pid)
        {
            s_hidDevice = HidClass.GetHidClass(vid, pid);
        }

        /// <summary>
        /// Sends a test message to the device.
        /// </summary>
        /// <returns>MessageResult.Success if successful, otherwise 
        /// MessageResult.Failure</returns>
        public static MessageResult SendTest()
        {
            // Create data to send
            byte[] data = new byte[ReportDataLength];
            for (int index = 0; index < ReportDataLength; index++)
            {
                // The loopback pattern is index + 10, giving bytes 10 to 72. The device is
                // expected to echo each byte plus one, so the first byte returned should be 11.
                data[index] = (byte)(index + 10);
            }

            // Check device exits
            if (s_hidDevice == null)
                return MessageResult.Failure;

            // Send data
            if (s_hidDevice.Write(LoopbackReportId, data) == MessageResult.Failure)
                return MessageResult.Failure;

            // Receive data
            byte[] readData = s_hidDevice.Read();
            if (readData == null)
                return MessageResult.Failure;

            // Go through data received to make sure it contains the add 1
            for (int index = 0; index < ReportDataLength; index++)
            {
                // Every byte must match. One mismatch anywhere in the 63 bytes fails the whole
                // test.
                if (data[index] + 1 != readData[index])
                    return MessageResult.Failure;
            }

            return MessageResult.Success;
        }

        /// <summary>
        /// Sends a read drive parameters registers message and waits for a response
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="startIndex">The start index.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns>
        /// MessageResult.Success if successful, otherwise 
        /// MessageResult.Failure
        /// </returns>
        public static MessageResult SendReadParameterRegisters(byte port, ushort startIndex, out List<Parameter> parameters)
        {
            // A missing device gives Failure and a null list. A port other than 0 or 1 throws
            // instead, so callers must handle both outcomes.
            if (s_hidDevice == null)
            {
                parameters = null;
                return MessageResult.Failure;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Properties.Resources.PortMustBe0Or1);
            }

            // Start index is sent low byte first. For example, 300 goes out as 44, 1.
            byte[] data = new byte[4]           { port, 
                                                  0,    /*must be 0*/ 
                                                  (byte)(startIndex % 256),
                                                  (byte)(startIndex / 256) };
            s_hidDevice.Write(ReadParameterRegistersReportId, data);
            byte[] readData = s_hidDevice.Read();
            // The reply must echo the port, a zero padding byte and the requested start index.
            // Otherwise it is treated as an answer to some other request. BitConverter reads in
            // machine byte order, which matches the low-byte-first request on a little-endian
            // host.
            if (readData == null || readData[PortIndex] != port || readData[PaddingIndex] != 0 || startIndex != BitConverter.ToUInt16(readData, StartIndexIndex))
            {
                parameters = null;
                return MessageResult.Failure;
            }
            // After the 4-byte header, each entry is a 2-byte number and a 2-byte value. A 63-byte
            // reply holds (63 - 4) / 4 = 14 entries, and the leftover 3 bytes are ignored.
            int numberOfElements = (readData.Length - 4) / 4;
            parameters = new List<Parameter>();
            for (int index = 0; index < numberOfElements; index++)
            {
                ushort parameterNumber = BitConverter.ToUInt16(readData, ParametersIndex + (index * 4));
                // A parameter number of zero ends the list. Entries after it are not read, so
                // fewer than 14 parameters can come back.
                if (parameterNumber == 0)
                {
                    break;
                }
                parameters.Add(new Parameter(parameterNumber, BitConverter.ToUInt16(readData, ParametersIndex + 2 + (index * 4))));
            }
            
            return MessageResult.Success;
        }

        /// <summary>
        /// Sends the read registers.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="addresses">The addresses.</param>
        /// <param name="values">The values.</param>
        /// <returns></returns>
        public static MessageResult SendReadRegisters(byte port, ushort[] addresses, out ushort[] values)
        {
            if (s_hidDevice == null)
            {
                values = null;
                return MessageResult.Failure;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Properties.Resources.PortMustBe0Or1);
            }

            // Each address takes 2 bytes after the 2-byte header. 30 addresses give 2 + 60 = 62
            // bytes, which fits the 63-byte report.
            if (addresses.Length > 30)
            {
                throw new ArgumentOutOfRangeException("addresses", addresses.Length, "Array cannot be larger than 30 elements");    
            }

            List<byte> data = new List<byte>();
            data.Add(port);
            data.Add(0);
            foreach (ushort address in addresses)
	        {
                // Addresses are packed in machine byte order, two bytes each, in the order given.
                data.AddRange(BitConverter.GetBytes(address));
	        }
            s_hidDevice.Write(ReadRegisterReportId, data.ToArray());
            byte[] readData = s_hidDevice.Read();
            if (readData == null || readData[PortIndex] != port || readData[PaddingIndex] != 0)
            {
                values = null;
                return MessageResult.Failure;
            }
            // Values follow the 2-byte header, two bytes each. A 63-byte reply yields (63 - 2) / 2
            // = 30 values, whatever number of addresses was asked for. Callers match values to
            // addresses by position.
            int numberOfElements = (readData.Length - 2) / 2;
            List<ushort> l_values = new List<ushort>();
            for (int index = 0; index < numberOfElements; index++)
            {
                l_values.Add(BitConverter.ToUInt16(readData, 2 + (index * 2)));
            }
            values = l_values.ToArray();
            
            return MessageResult.Success;
        }

        /// <summary>
        /// Sends the write registers.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="addresses">The addresses.</param>
        /// <param name="values">The values.</param>
        /// <returns></returns>
        public static MessageResult SendWriteRegisters(byte port, ushort[] addresses, ushort[] values)
        {
            if (s_hidDevice == null)
            {
                return MessageResult.Failure;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Properties.Resources.PortMustBe0Or1);
            }

            // Each entry is a 2-byte address plus a 2-byte value. 15 entries give 2 + 60 = 62
            // bytes, within the 63-byte report.
            if (addresses.Length > 15)
            {
                throw new ArgumentOutOfRangeException("addresses", addresses.Length, "Array cannot be larger than 15 elements");
            }

            List<byte> data = new List<byte>();
            data.Add(port);
            data.Add(0);
            // Address and value alternate in the payload. The values array is indexed by the
            // addresses' positions.
            for (int index = 0; index < addresses.Length; index++)
            {
                data.AddRange(BitConverter.GetBytes(addresses[index]));
                data.AddRange(BitConverter.GetBytes(values[index]));
            }
            s_hidDevice.Write(WriteRegistersReportId, data.ToArray());
            byte[] readData = s_hidDevice.Read();
            // Success only means the port and padding were echoed. No written value is read back
            // here.
            if (readData == null || readData[PortIndex] != port || readData[PaddingIndex] != 0)
            {
                return MessageResult.Failure;
            }
            return MessageResult.Success;
        }

        /// <summary>
        /// Sends the read DLX blob size.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="size">The size.</param>
        /// <returns></returns>
        public static MessageResult SendReadDlxBlobSize(byte port, out uint size)
        {
            if (s_hidDevice == null)
            {
                size = 0;
                return MessageResult.Failure;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Properties.Resources.PortMustBe0Or1);
            }

            // The request carries only port and padding. The reply holds the 4-byte size at offset
            // 2.
            byte[] data = new byte[]          { port, 
                                                0   /*must be 0*/ };
            s_hidDevice.Write(ReadDlxBlobSizeReportId, data);
            byte[] readData = s_hidDevice.Read();
            if (readData == null || readData[PortIndex] != port || readData[PaddingIndex] != 0)
            {
                size = 0;
                return MessageResult.Failure;
            }
            // The size is read as 4 bytes starting at offset 2.
            size = BitConverter.ToUInt32(readData, DLXBlobSizeIndex);

            return MessageResult.Success;
        }

        /// <summary>
        /// Sends the read DLX.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="startIndex">The start index.</param>
        /// <param name="dlxData">The DLX data.</param>
        /// <returns></returns>
        public static MessageResult SendReadDlxBlob(byte port, uint startIndex, out byte[] dlxData)
        {
            if (s_hidDevice == null)
            {
                dlxData = null;
                return MessageResult.Failure;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Properties.Resources.PortMustBe0Or1);
            }

            List<byte> data = new List<byte>();
            data.Add(port);
            data.Add(0);
            // The start offset is 4 bytes here, unlike the 2-byte index used for parameters.
            data.AddRange(BitConverter.GetBytes(startIndex));
            s_hidDevice.Write(ReadDlxBlobReportId, data.ToArray());
            byte[] readData = s_hidDevice.Read();
            // The reply must echo the 4-byte start offset at offset 2 before any data is taken.
            // This keeps a stale or misordered chunk from being stored at the wrong position.
            if (readData == null || readData[PortIndex] != port || readData[PaddingIndex] != 0 || readData.Length < DLXDataIndex || BitConverter.ToUInt32(readData, StartIndexIndex) != startIndex)
            {
                dlxData = null;
                return MessageResult.Failure;
            }
            // Data is whatever follows the 6-byte header. A header-only reply gives an empty
            // array, not a failure.
            dlxData = new byte[readData.Length - DLXDataIndex];
            Array.Copy(readData, DLXDataIndex, dlxData, 0, readData.Length - DLXDataIndex);
            return MessageResult.Success;
        }

        /// <summary>
        /// Sends the write DLX.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="startIndex">The start index.</param>
        /// <param name="dlxData">The DLX data.</param>
        /// <returns></returns>
        public static MessageResult SendWriteDlxBlob(byte port, uint startIndex, byte[] dlxData)
        {
            if (s_hidDevice == null)
            {
                return MessageResult.Failure;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Properties.Resources.PortMustBe0Or1);
            }

            List<byte> data = new List<byte>();
            data.Add(port);
            data.Add(0);
            data.AddRange(BitConverter.GetBytes(startIndex));
            // Data is appended after the 6-byte header, so a chunk that fits one report is at most
            // 57 bytes.
            data.AddRange(dlxData);
            s_hidDevice.Write(WriteDlxBlobReportId, data.ToArray());
            byte[] readData = s_hidDevice.Read();
            // Success requires the reply to echo the same start offset that was sent.
            if (readData == null || readData[PortIndex] != port || readData[PaddingIndex] != 0 || readData.Length < DLXDataIndex || BitConverter.ToUInt32(readData, StartIndexIndex) != startIndex)
            {
                return MessageResult.Failure;
            }
            return MessageResult.Success;
        }

        /// <summary>
        /// Sends the receive CIP.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="fragmentID">The fragment ID.</param>
        /// <param name="messageData">The message data.</param>
        /// <returns></returns>
        public static MessageResult SendReceiveCip(byte port, ushort fragmentID, out byte[] messageData)
        {
            if (s_hidDevice == null)
            {
                messageData = null;
                return MessageResult.Failure;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Properties.Resources.PortMustBe0Or1);
            }

            List<byte> data = new List<byte>();
            data.Add(port);
            data.Add(0);
            // Fragment ID is 2 bytes at offset 2, and message data follows from offset 4.
            data.AddRange(BitConverter.GetBytes(fragmentID));
            s_hidDevice.Write(ReceiveCipReportId, data.ToArray());
            byte[] readData = s_hidDevice.Read();
            // Bit 15 of the returned fragment ID is masked off before comparing. A reply with that
            // bit set still matches the requested ID, and the raw bit is not passed back to the
            // caller.
            if (readData == null || readData.Length < CipDataIndex || readData[PortIndex] != port || readData[PaddingIndex] != 0 || (BitConverter.ToUInt16(readData, FragmentIdIndex) & 0x7FFF) != fragmentID)
            {
                messageData = null;
                return MessageResult.Failure;
            }
            // Message data is everything after the 4-byte header and may be empty.
            messageData = new byte[readData.Length - CipDataIndex];
            Array.Copy(readData, CipDataIndex, messageData, 0, readData.Length - CipDataIndex);
            return MessageResult.Success;
        }

        /// <summary>
        /// Sends the send CIP.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="fragmentID">The fragment ID.</param>
        /// <param name="messageData">The message data.</param>
        /// <returns></returns>
        public static MessageResult SendSendCip(byte port, ushort fragmentID, byte[] messageData)
        {
            if (s_hidDevice == null)
            {
                return MessageResult.Failure;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Properties.Resources.PortMustBe0Or1);
            }

            List<byte> data = new List<byte>();
            data.Add(port);
            data.Add(0);
            data.AddRange(BitConverter.GetBytes(fragmentID));
            data.AddRange(messageData);
            s_hidDevice.Write(SendCipReportId, data.ToArray());
            byte[] readData = s_hidDevice.Read();
            // Unlike the receive path, the echoed fragment ID must match exactly, including bit
            // 15.
            if (readData == null || readData.Length < CipDataIndex || readData[PortIndex] != port || readData[PaddingIndex] != 0 || BitConverter.ToUInt16(readData, FragmentIdIndex) != fragmentID)
            {
                return MessageResult.Failure;
            }
            return MessageResult.Success;
        }

        /// <summary>
        /// Sends the read text.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="register">The register.</param>
        /// <param name="primaryText">Primary text from the Drive.</param>
        /// <param name="secondaryText">Secondary text from the Drive.</param>
        /// <returns></returns>
        public static MessageResult SendReadText(byte port, ushort register, out string primaryText, out string secondaryText)
        {
            if (s_hidDevice == null)
            {
                primaryText = null;
                secondaryText = null;
                return MessageResult.Failure;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Properties.Resources.PortMustBe0Or1);
            }

            // Add port, padding and register to the report
            List<byte> data = new List<byte>();
            data.Add(port);
            data.Add(0);
            data.AddRange(BitConverter.GetBytes(register));

            // Write the report and wait for a response
            s_hidDevice.Write(ReadTextReportId, data.ToArray());
            byte[] readData = s_hidDevice.Read();
            // Both texts start empty rather than null. On a failed or malformed reply, callers get
            // empty strings.
            primaryText = String.Empty;
            secondaryText = String.Empty;
            // Check to make sure we have a response and the correct values were returned
            if (readData == null || readData.Length < ReadTextResponseLength || readData[PortIndex] != port || readData[PaddingIndex] != 0 || BitConverter.ToUInt16(readData, RegisterIndex) != register)
            {
                return MessageResult.Failure;
            }
            // The primary string starts right after the 4-byte header.
            if (!StringN.TryParse(readData, StringDataIndex, out primaryText))
            {
                return MessageResult.Failure;
            }
            // The secondary string starts after the primary's 2-byte header plus its body. The
            // body size is the product of the primary header's first two bytes. For example,
            // header bytes 4 and 3 put the secondary at 4 + 2 + 12 = 18.
            if (!StringN.TryParse(readData, StringDataIndex + StringHeaderLength + (readData[StringDataIndex + PrimaryStringBufferLengthIndex] * readData[StringDataIndex + PrimaryStringLengthIndex]), out secondaryText))
            {
                return MessageResult.Failure;
            }
            return MessageResult.Success;
        }

        /// <summary>
        /// Sends the write text.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="register">The register.</param>
        /// <param name="primaryText">The primary text to set.</param>
        /// <param name="secondaryText">The secondary text to set.</param>
        /// <returns></returns>
        public static MessageResult SendWriteText(byte port, ushort register, string primaryText, string secondaryText)
        {
            if (s_hidDevice == null)
            {
                return MessageResult.Failure;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Properties.Resources.PortMustBe0Or1);
            }

            // Add port, padding and register to the report
            List<byte> data = new List<byte>();
            data.Add(port);
            data.Add(0);
            data.AddRange(BitConverter.GetBytes(register));
            // Both strings are serialised with their headers, primary first. The device reads the
            // secondary from the position that follows the primary.
            data.AddRange(StringN.GetBytes(primaryText));
            data.AddRange(StringN.GetBytes(secondaryText));
            // The encoded strings plus the 4-byte header must fit the 63-byte report. If they
            // don't, nothing is sent.
            if (data.Count > ReportDataLength)
            {
                return MessageResult.Failure;
            }

            // Write the report and wait for a response
            s_hidDevice.Write(WriteTextReportId, data.ToArray());
            byte[] readData = s_hidDevice.Read();
            // These only reset the local parameter copies. The caller's strings are unaffected.
            primaryText = String.Empty;
            secondaryText = String.Empty;
            // Check to make sure we have a response and the correct values were returned
            if (readData == null || readData.Length < StringDataIndex || readData[PortIndex] != port || readData[PaddingIndex] != 0 || BitConverter.ToUInt16(readData, RegisterIndex) != register)
            {
                return MessageResult.Failure;
            }

            return MessageResult.Success;
        }


        /// <summary>
        /// Sends the flash start.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns></returns>
        public static MessageResult SendFlashStart(byte port)
        {
            if (s_hidDevice == null)
            {
                return MessageResult.Failure;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Properties.Resources.PortMustBe0Or1);
            }

            // Flash start carries only port and padding.
            byte[] data = new byte[]    { port, 
                                          0 }; // Padding
            s_hidDevice.Write(FlashStartMessageReportId, data);
            byte[] readData = s_hidDevice.Read();
            if (readData == null || readData.Length < 2 || readData[PortIndex] != port || readData[PaddingIndex] != 0)
            {
                return MessageResult.Failure;
            }
            return MessageResult.Success;
        }

        /// <summary>
        /// Sends the flash transfer.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="startIndex">The start index.</param>
        /// <param name="flashData">The flash data.</param>
        /// <returns></returns>
        public static MessageResult SendFlashTransfer(byte port, uint startIndex, byte[] flashData)
        {
            if (s_hidDevice == null)
            {
                return MessageResult.Failure;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Properties.Resources.PortMustBe0Or1);
            }

            // Flash chunks use a 4-byte start offset, then data.
            List<byte> data = new List<byte>();
            data.Add(port);
            data.Add(0);
            data.AddRange(BitConverter.GetBytes(startIndex));
            data.AddRange(flashData);
            // With the 6-byte header, a flash chunk can carry at most 57 data bytes. A larger
            // chunk is refused before anything is written.
            if (data.Count > ReportDataLength)
            {
                return MessageResult.Failure;
            }
            s_hidDevice.Write(FlashTransferMessageReportId, data.ToArray());
            byte[] readData = s_hidDevice.Read();
            // The device must echo the chunk's start offset. A reply for another offset counts as
            // failure, so the caller can resend that chunk.
            if (readData == null || readData.Length < FlashDataIndex || readData[PortIndex] != port || readData[PaddingIndex] != 0 || BitConverter.ToUInt32(readData, FlashIndexIndex) != startIndex)
            {
                return MessageResult.Failure;
            }

            return MessageResult.Success;
        }

        /// <summary>
        /// Sends the flash complete.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <returns></returns>
        public static MessageResult SendFlashComplete(byte port)
        {
            if (s_hidDevice == null)
            {
                return MessageResult.Failure;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Properties.Resources.PortMustBe0Or1);
            }

            byte[] data = new byte[]    { port, 
                                          0 }; // Padding
            s_hidDevice.Write(FlashCompleteMessageReportId, data);
            byte[] readData = s_hidDevice.Read();
            if (readData == null || readData.Length < 2 || readData[PortIndex] != port || readData[PaddingIndex] != 0)
            {
                return MessageResult.Failure;
            }
            return MessageResult.Success;
        }

        /// <summary>
        /// Asks the selected port to reset. Success means the device answered with the port and
        /// padding echoed.
        /// </summary>
        public static MessageResult SendReset(byte port)
        {
            if (s_hidDevice == null)
            {
                return MessageResult.Failure;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Properties.Resources.PortMustBe0Or1);
            }

            byte[] data = new byte[]    { port, 
                                          0 }; // Padding
            s_hidDevice.Write(ResetMessageReportId, data);
            byte[] readData = s_hidDevice.Read();
            if (readData == null || readData.Length < 2 || readData[PortIndex] != port || readData[PaddingIndex] != 0)
            {
                return MessageResult.Failure;
            }
            return MessageResult.Success;
        }

        #endregion

        #region Private members

        private static HidClass s_hidDevice;

        #endregion
    }

    /// <summary>
    /// Tiny class to just hold a parameter
    /// </summary>
    public class Parameter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Parameter"/> class.
        /// </summary>
        public Parameter()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Parameter"/> class.
        /// </summary>
        /// <param name="number">The number.</param>
        /// <param name="value">The value.</param>
        public Parameter(ushort number, ushort value)
        {
            Number = number;
            Value = value;
        }

        /// <summary>
        /// Gets or sets the number.
        /// </summary>
        /// <value>The number.</value>
        public ushort Number { get; set; }
        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public ushort Value { get; set; }
    }

    /// <summary>
    /// Class for keeping track for device information
    /// </summary>
    public class DeviceDetails
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceDetails"/> class.
        /// </summary>
        public DeviceDetails()
        {
            // All lists are created up front so readers can add to them without null checks.
            DriveParameters = new List<Parameter>();
            DriveDLXBlob = new List<byte[]>();
            DriveDLXMessages = new List<byte[]>();
            DriveCustomGroups = new List<CustomGroup>();

            PeripheralParameters = new List<Parameter>();
            PeripheralDLXBlob = new List<byte[]>();
            PeripheralDLXMessages = new List<byte[]>();
            PeripheralCustomGroups = new List<CustomGroup>();
        }

        /// <summary>
        /// Occurs when device information changed.
        /// </summary>
        internal event EventHandler<DeviceInformationEventArgs> DeviceInformationChanged;

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="DeviceDetails"/> is connected.
        /// </summary>
        /// <value><c>true</c> if connected; otherwise, <c>false</c>.</value>
        public bool Connected { get; set; }

        /// <summary>
        /// Gets or sets the drive brand.
        /// </summary>
        /// <value>The drive brand.</value>
        public ushort DriveBrand { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the drive supports deviceLogix.
        /// </summary>
        /// <value><c>true</c> if drive supports deviceLogix; otherwise, <c>false</c>.</value>
        public bool DriveSupportsDeviceLogix { get; set; }
        /// <summary>
        /// Gets or sets the drive config.
        /// </summary>
        /// <value>The drive config.</value>
        public ushort DriveConfig { get; set; }
        /// <summary>
        /// Gets the drive custom groups.
        /// </summary>
        /// <value>The drive custom groups.</value>
        public IList<CustomGroup> DriveCustomGroups { get; private set; }
        /// <summary>
        /// Gets the drive DLX blob.
        /// </summary>
        /// <value>The drive DLX blob.</value>
        public IList<byte[]> DriveDLXBlob { get; private set; }
        /// <summary>
        /// Gets the drive DLX messages.
        /// </summary>
        /// <value>The drive DLX messages.</value>
        public IList<byte[]> DriveDLXMessages { get; private set; }
        /// <summary>
        /// Gets or sets the size of the drive DLX blob.
        /// </summary>
        /// <value>The size of the drive DLX blob.</value>
        public uint DriveDLXSize { get; set; }
        /// <summary>
        /// Gets or sets the drive family.
        /// </summary>
        /// <value>The drive family.</value>
        public ushort DriveFamily { get; set; }
        /// <summary>
        /// Gets or sets the drive family text.
        /// </summary>
        /// <value>The drive family text.</value>
        public string DriveFamilyText { get; set; }
        /// <summary>
        /// Gets or sets the drive config text.
        /// </summary>
        /// <value>The drive config text.</value>
        public string DriveConfigText { get; set; }
        /// <summary>
        /// Gets or sets drive major revision.
        /// </summary>
        /// <value>The drive major revision.</value>
        public ushort DriveMajorRev { get; set; }
        /// <summary>
        /// Gets or sets drive inor revision.
        /// </summary>
        /// <value>The drive minor revision.</value>
        public ushort DriveMinorRev { get; set; }
        /// <summary>
        /// Gets the drive parameters.
        /// </summary>
        /// <value>The drive parameters.</value>
        public IList<Parameter> DriveParameters { get; private set; }
        /// <summary>
        /// Gets or sets a value indicating whether drive has a peripheral.
        /// </summary>
        /// <value><c>true</c> if drive has peripheral; otherwise, <c>false</c>.</value>
        public bool HasPeripheral { get; set; }
        /// <summary>
        /// Gets or sets the peripheral brand.
        /// </summary>
        /// <value>The peripheral brand.</value>
        public ushort PeripheralBrand { get; set; }
        /// <summary>
        /// Gets or sets the peripheral config.
        /// </summary>
        /// <value>The peripheral config.</value>
        public ushort PeripheralConfig { get; set; }
        /// <summary>
        /// Gets the peripheral custom groups.
        /// </summary>
        /// <value>The peripheral custom groups.</value>
        public IList<CustomGroup> PeripheralCustomGroups { get; private set; }
        /// <summary>
        /// Gets the peripheral DLX blob.
        /// </summary>
        /// <value>The peripheral DLX blob.</value>
        public IList<byte[]> PeripheralDLXBlob { get; private set; }
        /// <summary>
        /// Gets the peripheral DLX messages.
        /// </summary>
        /// <value>The peripheral DLX messages.</value>
        public IList<byte[]> PeripheralDLXMessages { get; private set; }
        /// <summary>
        /// Gets or sets the size of the peripheral DLX blob.
        /// </summary>
        /// <value>The size of the peripheral DLX blob.</value>
        public uint PeripheralDLXSize { get; set; }
        /// <summary>
        /// Gets or sets the peripheral family.
        /// </summary>
        /// <value>The peripheral family.</value>
        public ushort PeripheralFamily { get; set; }
        /// <summary>
        /// Gets or sets the peripheral family text.
        /// </summary>
        /// <value>The peripheral family text.</value>
        public string PeripheralFamilyText { get; set; }
        /// <summary>
        /// Gets or sets the peripheral major revision.
        /// </summary>
        /// <value>The peripheral major revision.</value>   
        public ushort PeripheralMajorRev { get; set; }
        /// <summary>
        /// Gets or sets the peripheral minor revision.
        /// </summary>
        /// <value>The peripheral minor revision.</value>
        public ushort PeripheralMinorRev { get; set; }
        /// <summary>
        /// Gets the peripheral parameters.
        /// </summary>
        /// <value>The peripheral parameters.</value>
        public IList<Parameter> PeripheralParameters { get; private set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the device details.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this device.
        /// </returns>
        public override string ToString()
        {
            return "Drive Brand: " + DriveBrand +
                    "\nDrive Family: " + DriveFamily +
                    "\nDrive Config: " + DriveConfig +
                    "\nDrive Major Rev: " + DriveMajorRev +
                    "\nDrive Minor Rev: " + DriveMinorRev +
                    "\nPeripheral Brand: " + PeripheralBrand +
                    "\nPeripheral Family: " + PeripheralFamily +
                    "\nPeripheral Config: " + PeripheralConfig +
                    "\nPeripheral Major Rev: " + PeripheralMajorRev +
                    "\nPeripheral Minor Rev: " + PeripheralMinorRev +
                    "\nDrive has Peripheral: " + HasPeripheral + "\n";
        }

        /// <summary>
        /// Reports any changes made to the device information.
        /// </summary>
        public void ReportDeviceChange()
        {
            DeviceInformationEventArgs e = new DeviceInformationEventArgs();
            // Checks for null so the event is raised only when there is a subscriber.
            if (DeviceInformationChanged != null)
            {
                DeviceInformationChanged(this, e);
            }
        }

        /// <summary>
        /// Gets the drive firmware as a string.
        /// </summary>
        /// <returns>"x.xxx"</returns>
        public string GetFullDriveRevAsString()
        {
            // Minor revision is treated as thousandths. Major 2, minor 5 prints "2.005". Invariant
            // culture keeps the decimal point a dot on any locale.
            return ((decimal)DriveMajorRev + ((decimal)DriveMinorRev / 1000)).ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gets the peripheral firmware as a string.
        /// </summary>
        /// <returns>"x.xxx"</returns>
        public string GetFullPeripheralRevAsString()
        {
            return ((decimal)PeripheralMajorRev + ((decimal)PeripheralMinorRev / 1000)).ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Class for holding device information event arguments
    /// </summary>
    class DeviceInformationEventArgs : EventArgs
    {
    }

    /// <summary>
    /// This holds data about a .pf5 or .nvs file
    /// </summary>
    public class FileData
    {
        /// <summary>
        /// Starts empty, so Path is never null even if no existing file was ever assigned.
        /// </summary>
        private string path = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileData"/> class.
        /// </summary>
        public FileData()
        {
            FileDeviceDetails = new DeviceDetails();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileData"/> class.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        public FileData(string filePath)
        {
            FileDeviceDetails = new DeviceDetails();
            Path = filePath;
        }

        /// <summary>
        /// Gets the file description.
        /// </summary>
        public string FileDescription { get; private set; }

        /// <summary>
        /// Gets the file device details.
        /// </summary>
        public DeviceDetails FileDeviceDetails { get; private set; }

        /// <summary>
        /// Gets the flash product id.
        /// </summary>
        public ushort FlashProductId { get; private set; }

        /// <summary>
        /// Gets the last time this file was read.
        /// </summary>
        /// <value>The last read.</value>
        public DateTime LastRead { get; private set; }

        /// <summary>
        /// Gets the flash vendor id.
        /// </summary>
        public ushort FlashVendorId { get; private set; }

        /// <summary>
        /// Gets the flash product code.
        /// </summary>
        public ushort FlashProductCode { get; private set; }

        /// <summary>
        /// Gets the flash data file.
        /// </summary>
        public string FlashDataFile { get; private set; }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>The path.</value>
        public string Path
        {
            get
            {
                return path;
            }
            set
            {
                // A path that does not exist is ignored. The previous path and data stay as they
                // were, and no error is raised.
                if (File.Exists(value))
                {
                    path = value;
                    // Reading the file happens inside the setter. Parse errors, including the
                    // FormatException below, surface from the assignment or the constructor.
                    GetFileInformation();
                }
            }
        }

        /// <summary>
        /// Gets the file information.
        /// </summary>
        private void GetFileInformation()
        {
            // Set before the extension check, so it changes even for files that are neither .pf5
            // nor .nvs.
            LastRead = DateTime.Now;
            // Extensions are matched case-insensitively. Other extensions leave all file fields at
            // their defaults.
            if (path.EndsWith(".pf5", StringComparison.OrdinalIgnoreCase))
            {
                PF5XMLReader pfxReader = new PF5XMLReader(path);
                // Replaces the empty details created by the constructor with the ones read from
                // the file.
                FileDeviceDetails = pfxReader.GetDeviceInfo();
                FileInfo fileInfo = new FileInfo(path);
                FileDescription = fileInfo.Name;
            }
            else if (path.EndsWith(".nvs", StringComparison.OrdinalIgnoreCase))
            {
                string file = string.Empty;
                using (StreamReader sr = new StreamReader(path))
	            {
		            file = sr.ReadToEnd();
	            }
                // Only the first Identity line is used. If there is none, the match is empty and
                // splits into a single element, so the three IDs keep their previous values.
                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"Identity[0-9]+\s*=.*");
                System.Text.RegularExpressions.Match match = regex.Match(file);
                string identity = match.Value;
                identity = System.Text.RegularExpressions.Regex.Replace(identity, @"Identity[0-9]+\s*=", string.Empty);
                // Fields are vendor ID, product ID and product code in that order. Any fields
                // beyond the third are ignored.
                string[] splitIdentity = identity.Split(',');
                if (splitIdentity.Length >= 3)
                {
                    // A field containing "x" is parsed as hex, and the base-16 conversion accepts
                    // a "0x" prefix. Otherwise it is parsed as decimal. Values are cast to ushort,
                    // so anything above 65535 wraps.
                    if (splitIdentity[0].Contains("x"))
                    {
                        FlashVendorId = (ushort)Convert.ToInt32(splitIdentity[0].Trim(), 16);
                     }
                    else
                    {
                        FlashVendorId = (ushort)Convert.ToInt32(splitIdentity[0].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                    }
                    if (splitIdentity[1].Contains("x"))
                    {
                        FlashProductId = (ushort)Convert.ToInt32(splitIdentity[1].Trim(), 16);
                     }
                    else
                    {
                        FlashProductId = (ushort)Convert.ToInt32(splitIdentity[1].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                    }
                    if (splitIdentity[2].Contains("x"))
                    {
                        FlashProductCode = (ushort)Convert.ToInt32(splitIdentity[2].Trim(), 16);
                     }
                    else
                    {
                        FlashProductCode = (ushort)Convert.ToInt32(splitIdentity[2].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                // The lookbehind takes everything after "DialogNewRevision = " up to the end of
                // that line. If the key is missing, the file name becomes the description.
                regex = new System.Text.RegularExpressions.Regex(@"(?<=(DialogNewRevision = )).*");
                match = regex.Match(file);
                if (!string.IsNullOrEmpty(match.Value))
                {
                    FileDescription = match.Value;
                }
                else
                {
                    FileInfo fileInfo = new FileInfo(path);
                    FileDescription = fileInfo.Name;
                }
                // The name stops at the first character that is not a letter, digit, underscore or
                // dot.
                regex = new System.Text.RegularExpressions.Regex(@"(?<=(DataFileName = ))[\w\.]*");
                match = regex.Match(file);
                if (!string.IsNullOrEmpty(match.Value))
                {
                    FlashDataFile = match.Value;
                }
                else
                {
                    // An .nvs file without a data file name is rejected, because the flash step
                    // has nothing to send.
                    throw new FormatException("nvs file does not contain a bin file");
                }
            }
        }

        #region IComparer Members

        /// <summary>
        /// Sorts the description ascending.
        /// </summary>
        /// <returns></returns>
        public static System.Collections.IComparer SortDescriptionAscending()
        {
            return new SortDescriptionAscendingHelper();
        }

        /// <summary>
        /// IComparer for sorting files by description ascending
        /// </summary>
        private class SortDescriptionAscendingHelper : System.Collections.IComparer
        {
            /// <summary>
            /// Compare two objects
            /// </summary>
            /// <param name="a">First object</param>
            /// <param name="b">Second object</param>
            /// <returns></returns>
            int System.Collections.IComparer.Compare(object a, object b)
            {
                FileData fileDataA = (FileData)a;
                FileData fileDataB = (FileData)b;
                // If either description is null, the two files compare as equal. Their relative
                // order is then left to the sort.
                if (fileDataA.FileDescription != null && fileDataB.FileDescription != null)
                {
                    // Uses current-culture ordering, so the sort order can vary with the user's
                    // locale.
                    return string.Compare(fileDataA.FileDescription, fileDataB.FileDescription, StringComparison.CurrentCulture);
                }
                else
                {
                    return 0;
                }
            }
        }
        #endregion
    }
}
