/*
 * Reads identity, capability and status registers from a connected drive (port 0) or peripheral
 * (port 1), and moves bulk data to and from the device: parameters, custom groups, DLX blob
 * blocks, CIP message chunks and flash blocks. Every device access goes through DriveMessages, and
 * a MessageResult tells each step whether to continue. The static helpers can run with no
 * instance. The instance methods share one cancellation flag and report through two events,
 * progress through OperationStatus and errors through SomethingFailed. Bulk transfers that depend
 * on an optional feature first call ProductSupportsOption, so the device must answer that
 * capability read before any data moves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PF520USBApp.Properties;

namespace PF520USBApp
{
    /// <summary>
    /// Each instance holds only the cancellation flag and its event subscribers, so one instance
    /// can serve several operations in a row. The static methods need no instance and raise no
    /// events.
    /// </summary>
    public class CommunicationHandler
    {
        #region Events
        /// <summary>
        /// Raised synchronously by ReportStatusSynchronous. ItemsRead is mostly the number of items
        /// finished since the previous report, but some callers pass fixed values: 0 at the start
        /// of an operation, 100 when a DLX download completes, and a byte count during DLX upload.
        /// </summary>
        internal event EventHandler<OperationStatusEventArgs> OperationStatus;

        /// <summary>
        /// Raised synchronously by HandleFailedOperation with a message built from Resources. The
        /// method that raised it then usually returns MessageResult.Failure, but the DLX methods
        /// raise it for an unsupported device and still return Success.
        /// </summary>
        internal event EventHandler<ResponseEventArgs> SomethingFailed;
        #endregion
        #region Internal Definitions
        /// <summary>
        /// Flash transfers advance the device offset by 57 bytes per block. DLX blob blocks are
        /// FlashBlockSize + 1 = 58 bytes each.
        /// </summary>
        public const int FlashBlockSize = 57;
        #endregion // Internal Definitions

        #region Internal Classes

        /// <summary>
        /// Register numbers passed to DriveMessages. Some entries share a value, so the enum names
        /// alone do not tell two reads apart.
        /// </summary>
        internal enum Addresses : int
        {
            /// <summary>
            /// Read by GetNumberOfParameters. UploadParameters uses the result to size its progress
            /// report and to finish its last page.
            /// </summary>
            NumLinearParameters = 0x4005,
            ProductSupportBits = 0x400f,
            ResetToDefaults = 0x4012,
            ExtendedProductSupportBits = 0x4021,
            NumCustomGroups = 0x4023,        // 1-30
            /// <summary>
            /// Equal to NumParametersInCustomGroup1. The same base is read as text for the group
            /// name and as a register for the parameter count. Group index i (counting from 0) sits
            /// 0x100 lower per group, so group 2 is at 0x3f00 - 0x200 = 0x3d00.
            /// </summary>
            CustomGroup1Name = 0x3f00,       //2 x ControlWord  and Character
            NumParametersInCustomGroup1 = 0x3f00,
            /// <summary>
            /// Parameter j of group i is at 0x3f01 - i*0x100 + j. For example, group 2, parameter 3
            /// is 0x3f01 - 0x200 + 3 = 0x3d04.
            /// </summary>
            Parameter1InCustomGroup1 = 0x3f01,
            /// <summary>
            /// Has the same value as FamilyCode. GetFamilyText reads this address as text through
            /// the FamilyCode name.
            /// </summary>
            FamilyText = 0x4001,             //Text
            Language = 0x400c,               //0=English, >0 More than 1 lang
            BrandCode = 0x4000,
            FamilyCode = 0x4001,
            ConfigCode = 0x4002,
            StatusOfPeripherals = 0x4003,
            Revision = 0x4004,
        }

        /// <summary>
        /// Each value is a bit position within the 16-bit register at Addresses.ProductSupportBits,
        /// tested with 1 &lt;&lt; bit. The explicit values skip positions 4, 5, 13 and 14.
        /// </summary>
        internal enum ProductSupportBits : byte
        {
            FlashOverDSI,
            DiagnosticParameters,
            Password,
            Reset,
            /// <summary>
            /// From here the values count up again: Routing is 7, InBootMode 8, up to Register210CH
            /// at 12.
            /// </summary>
            FlashUpdate64BitPackets = 6,
            Routing,
            InBootMode,
            Unicode,
            FlashingBySlavePeripheral,
            Addresses0x4013And0x4004,
            Register210CH,
            /// <summary>
            /// Bit 15 tells ProductSupportsOption that the register at
            /// Addresses.ExtendedProductSupportBits exists and may be read.
            /// </summary>
            ExtendedProductSupportBits = 15,
        }

        /// <summary>
        /// Bit positions 0 to 4 within the extended support register. ProductSupportsOption reads
        /// that register only after bit 15 of the basic register is set.
        /// </summary>
        internal enum ExtendedProductSupportBits
        {
            ApplicationAndCustomGroups,
            Dlx,
            IsHSDSI,
            ADC,
            ADCSignature
        }

        /// <summary>
        /// Carries one progress report: an item amount and a text already localized by the caller.
        /// </summary>
        internal class OperationStatusEventArgs : EventArgs
        {
            public OperationStatusEventArgs(int itemsRead, string status)
            {
                ItemsRead = itemsRead;
                StatusMessage = status;
            }

            /// <summary>
            /// Set once in the constructor. Its meaning depends on the caller, as described on the
            /// OperationStatus event.
            /// </summary>
            public int ItemsRead { get; private set; }
            public string StatusMessage { get; private set; }
        }

        /// <summary>
        /// Carries the failure text given to HandleFailedOperation.
        /// </summary>
        internal class ResponseEventArgs : EventArgs
        {
            public ResponseEventArgs(string information)
            {
                Information = information;
            }

            public string Information { get; private set; }
        }
        #endregion Internal Classes

        #region Private Members

        /// <summary>
        /// Checked at loop boundaries in every long-running instance method. This class never
        /// clears it, so it stays set until the owner clears it, and every later transfer that
        /// checks it returns Failure at once.
        /// </summary>
        private bool cancellationPending;
        #endregion

        #region Public Properties

        /// <summary>
        /// Plain read/write with no locking. Another thread can set it to stop a transfer, and the
        /// running loop sees the change at its next check.
        /// </summary>
        public bool CancellationPending
        {
            get { return cancellationPending; }
            set { cancellationPending = value; }
        }
        #endregion

        #region Public Methods

        // Get configuration text.
        public static string GetConfigurationText(byte port)
        {
            // We'll need this later
            string retString = null;

            // Port is a byte, so only 0 and 1 pass this check. Any other value throws before any
            // device access.
            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Resources.PortMustBe0Or1);
            }

            string text1, text2;
            // The text read returns two strings that are joined in order. On failure the method
            // returns null, not an empty string.
            MessageResult result = DriveMessages.SendReadText(port,
                                        (ushort)Addresses.ConfigCode, out text1, out text2);
            //
            // Check result.
            //
            if (result == MessageResult.Success)
            {
                // Combine strings.
                retString = text1 + text2;
            }
            else
            {
                retString = null;
            }
            return retString;
        }

        // Gets the family text for the connected device.
        public static string GetFamilyText(byte port)
        {
            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Resources.PortMustBe0Or1);
            }

            string retString, text1, text2;
            // Same pattern as GetConfigurationText, but for the FamilyCode (0x4001) address. A
            // failed read gives null.
            MessageResult result = DriveMessages.SendReadText(port,
                                        (ushort)Addresses.FamilyCode, out text1, out text2);
            //
            // Check result.
            //
            if (result == MessageResult.Success)
            {
                retString = text1 + text2;
            }
            else
            {
                retString = null;
            }
            return retString;
        }

        // This is static so that it can used before instantiation of this class.
        // e.g. to autodetect the type of device connected before instantiating this class
        public static MessageResult GetNumericInfo(DeviceDetails details,
                                                       byte port)
        {
            // A null details object returns Success at once, with no device read and nothing
            // filled in.
            MessageResult retMessageResult = MessageResult.Success;
            if (details == null)
            {
                // Details is a required parameter, we can't fill it if we don't know what it is... duh
                return retMessageResult;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Resources.PortMustBe0Or1);
            }

            // Read Brand, Family, and Config Codes
            ushort[] registerNumber = new ushort[]{(ushort)Addresses.BrandCode,
                                                    (ushort)Addresses.FamilyCode,
                                                    (ushort)Addresses.ConfigCode,
                                                    (ushort)Addresses.Revision};
            ushort[] registerValue;
            // Reads four registers in one request. The result array follows the order of
            // registerNumber: brand, family, config, revision.
            retMessageResult = DriveMessages.SendReadRegisters(port, registerNumber,
                                            out registerValue);
            if (retMessageResult == MessageResult.Success)
            {
                // The revision register holds the major number in its high byte and the minor
                // number in its low byte. For example, 0x0312 gives major 3 and minor 0x12 = 18.
                ushort majorRev = (ushort)(registerValue[3] / 0x100);
                ushort minorRev = (ushort)(registerValue[3] % 0x100);
                // Port 0 fills the Drive* fields and port 1 fills the Peripheral* fields. Neither
                // read clears the other set of fields.
                if (port == 0)
                {
                    details.DriveBrand = registerValue[0];
                    details.DriveFamily = registerValue[1];
                    details.DriveConfig = registerValue[2];

                    details.DriveMajorRev = majorRev;
                    details.DriveMinorRev = minorRev;
                }
                else
                {
                    details.PeripheralBrand = registerValue[0];
                    details.PeripheralFamily = registerValue[1];
                    details.PeripheralConfig = registerValue[2];

                    details.PeripheralMajorRev = majorRev;
                    details.PeripheralMinorRev = minorRev;
                }
            }

            return retMessageResult;
        }

        // Gets the status of the peripherals.
        public static string GetPeripheralStatus()
        {
            string retString;
            string text1, text2;
            // Peripheral status is a 16-bit value.
            // Each nibble (from right to left) shows status of peripheral 1, 2, 3, 4, 5, and 6 respectively.
            // Bit 16 is set is one or more peripherals has changed/failed.
            // 	Binary: (Any number of bits) + 1 + (0000)^n, where n = peripheral number - 1.
            // 	Changed: (HighByte(change) MOD 16) = 1
            // 	Different: (HighByte(change) / 16) = 1
            // 	Removed: (LowByte(change) MOD 16) = 1
            // 	Disconnected: (LowByte(change) / 16) = 1
            MessageResult result = DriveMessages.SendReadText(1,
                                        (ushort)Addresses.StatusOfPeripherals, out text1,
                                                out text2);
            // Always reads from port 1, whatever device was used before. Like the other text
            // getters, it returns null when the read fails.
            if (result == MessageResult.Success)
            {
                retString = text1 + text2;
            }
            else
            {
                retString = null;
            }
            return retString;
        }

        // Gets the Support for the connected device.
        public static bool ProductSupportsOption(bool isExtendedOption, byte bit,
                                                    byte port)
        {
            bool retProductSupportBits = false;

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Resources.PortMustBe0Or1);
            }

            // Returned Product Support bits
            ushort[] registerNumber = new ushort[]{(ushort)Addresses.ProductSupportBits};
            ushort[] registerValue;
            // Every call re-reads the support register from the device; nothing is cached between
            // calls.
            MessageResult result = DriveMessages.SendReadRegisters(port, registerNumber,
                                                out registerValue);
            if (result == MessageResult.Success)
            {
                // Check Extended Product Support Bits if extended option specified. Otherwise just return the bit.
                if (!isExtendedOption)
                {
                    // Basic option: tests one bit of the register. For example, a value of 0x0009
                    // with bit 3 gives (0x0009 & 0x0008) != 0, which is true.
                    retProductSupportBits = ((registerValue[0] & (1 << bit)) != 0);
                }
                else
                {
                    // Check whether Extended Bit Set in previous read
                    if ((registerValue[0] & (1 << (int)ProductSupportBits.ExtendedProductSupportBits))
                        != 0)
                    {
                        // Reuses the one-element array to read the extended register. Its bit is
                        // then tested the same way. For example, bit 1 (Dlx) in a value of 0x0002
                        // gives true.
                        registerNumber[0] = (ushort)Addresses.ExtendedProductSupportBits;
                        result = DriveMessages.SendReadRegisters(port, registerNumber,
                                                    out registerValue);
                        if (result == MessageResult.Success)
                        {
                            retProductSupportBits = ((registerValue[0] & (1 << bit)) != 0);
                        }
                        else
                        {
                            retProductSupportBits = false;
                        }
                    }
                    else
                    {
                        retProductSupportBits = false;
                    }
                }
            }
            else
            {
                retProductSupportBits = false;
            }

            return retProductSupportBits;
        }

        // Sends parameter reset to the connected device.
        public static MessageResult SendParameterReset(byte port)
        {
            // Restore parameter defaults
            ushort[] registerNumber = new ushort[]{(ushort)Addresses.ResetToDefaults};
            // Writes the value 3 to the ResetToDefaults register and passes the write result
            // straight back. This method has no port range check and raises no event.
            ushort[] registerValue = new ushort[]{3};
            MessageResult result = DriveMessages.SendWriteRegisters(port, registerNumber,
                                                    registerValue);
            return result;
        }

        // Sends reset command to the connected device.
        public MessageResult SendResetDevice(byte port)
        {
            // A Failure from the reset request is reported through SomethingFailed and returned as
            // is. No reconnect wait follows it.
            MessageResult retResult = DriveMessages.SendReset(port);
            if (retResult == MessageResult.Failure)
            {
                HandleFailedOperation(String.Format(CultureInfo.CurrentCulture,
                        Resources.FailedToResetDeviceAtPortX0, port));
            }
            else
            {
                // Starts as Failure so the polling loop runs at least once.
                MessageResult lastResult = MessageResult.Failure;
                int count = 0;
                // Wait for device to reset
                ReportStatusSynchronous(count, String.Format(CultureInfo.CurrentCulture,
                                Resources.WaitingForReconnectFollowingReset, port));
                // Polls until a test message succeeds or cancellation is requested. With no
                // cancellation and a device that never answers, the loop does not end.
                while (lastResult == MessageResult.Failure && !cancellationPending)
                {
                    count++;
                    // Waits 2 seconds before each test, so the first check comes 2 seconds after
                    // the reset was accepted.
                    System.Threading.Thread.Sleep(2000);
                    lastResult = DriveMessages.SendTest();
                }
                // Only reached through cancellation. The loop ends with Failure here only when
                // cancellationPending stopped it.
                if (lastResult == MessageResult.Failure)
                {
                    retResult = MessageResult.Failure;
                }
            }

            return retResult;
        }

        // Get the number of parameters in the model
        public int GetNumberOfParameters(byte port)
        {
            // Reads the register count as a ushort (0 to 65535). The int return type keeps -1 free
            // to mean failure.
            ushort[] addresses = { (ushort)Addresses.NumLinearParameters };
            ushort[] values;

            MessageResult result = DriveMessages.SendReadRegisters(port, addresses,
                                                    out values);

            if (result.Equals(MessageResult.Failure))
            {
                HandleFailedOperation(String.Format(CultureInfo.CurrentCulture,
                        Resources.FailedReadOfNumParameters, port));
                // Callers test for -1 to tell a failed read from a zero count.
                return -1;
            }

            return values[0];
        }

        /// <summary>
        /// Upload the custom groups from this model
        /// </summary>
        /// <param name="outputGroups">Collection of Custom Group information</param>
        /// <param name="port">Connection port</param>
        /// <returns>Result of upload. Failures are reported via Window Messages</returns>
        public MessageResult UploadCustomGroups(IList<CustomGroup> outputGroups,
                                                        byte port)
        {
            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Resources.PortMustBe0Or1);
            }

            if (outputGroups == null)
            {
                return MessageResult.Failure;
            }

            // The list is emptied first, so even an early return leaves no old groups behind.
            outputGroups.Clear();
            ReportStatusSynchronous(0, "Starting upload of Custom Groups");
            // If the device lacks custom group support, or the capability read fails, the loop is
            // skipped and Success is returned with an empty list.
            bool productSupportsCustomGroups = ProductSupportsOption(true,
                                                (byte)ExtendedProductSupportBits.ApplicationAndCustomGroups,
                                                port);

            // Each step below checks cancellation before its device read, so a cancel leaves
            // outputGroups with only the groups completed so far.
            if (productSupportsCustomGroups == true)
            {
                if (CancellationPending)
                {
                    return MessageResult.Failure;
                }
                // Returns -1 on a failed read, after already raising SomethingFailed.
                int numberOfGroups = GetNumberOfCustomGroups(port);

                if (CancellationPending || numberOfGroups == -1)
                {
                    return MessageResult.Failure;
                }

                // For each group the order is: read the name, read the parameter count at the same
                // base address, then read the parameter registers one at a time.
                for (ushort i = 0; i < numberOfGroups; i++)
                {
                    if (CancellationPending)
                    {
                        return MessageResult.Failure;
                    }
                    CustomGroup group = new CustomGroup();

                    string status = String.Format(CultureInfo.CurrentCulture,
                        Resources.ReadingCustomGroupX0OfX1, i + 1, numberOfGroups);
                    ReportStatusSynchronous(1, status);

                    string numbers;
                    string letters;
                    // Only the first of the two returned strings becomes the group name. The
                    // second is read but not stored.
                    MessageResult result = DriveMessages.SendReadText(port,
                                                (ushort)((ushort)Addresses.CustomGroup1Name - (i * 0x100)),
                                                    out numbers, out letters);
                    if (result == MessageResult.Failure)
                    {
                        HandleFailedOperation(String.Format(CultureInfo.CurrentCulture,
                            Resources.FailedGroupNameRead, i));
                        return MessageResult.Failure;
                    }
                    else
                    {
                        // The parameter count for the group is read next from the same base
                        // address as its name.
                        group.GroupName = numbers;
                    }

                    // Since this is called right after read of name, we know we are at the same drive
                    ushort[] numbersOfParametersAddress = new ushort[]{(ushort)((ushort)Addresses.NumParametersInCustomGroup1 - (i * 0x100))};
                    ushort[] numbersOfParametersInGroup;
                    // The count register shares the group's name address, so the count comes from
                    // the same base already used for the name.
                    result = DriveMessages.SendReadRegisters(port,
                                                numbersOfParametersAddress,
                                                out numbersOfParametersInGroup);
                    if (result == MessageResult.Failure)
                    {
                        HandleFailedOperation(String.Format(CultureInfo.CurrentCulture,
                            Resources.FailedReadOfNumParametesrInGroup, i));
                        return MessageResult.Failure;
                    }

                    // This value is the number of parameter slots to read for the group, each read
                    // with its own request.
                    ushort numOfParameters = numbersOfParametersInGroup[0];
                    for (ushort j = 0; j < numOfParameters; j++)
                    {
                        if (CancellationPending)
                        {
                            return MessageResult.Failure;
                        }

                        // Since this is called right after read of name, we know we are at the same drive
                        ushort[] parameterAddresses = new ushort[1];
                        // For example, group index 1, slot 4 gives 0x3f01 - 0x100 + 4 = 0x3e05.
                        // The ushort casts wrap the result into 16 bits.
                        parameterAddresses[0] = (ushort)((ushort)Addresses.Parameter1InCustomGroup1 -
                                                          (i * 0x100) + j);
                        ushort[] parameterNumberInGroup;
                        result = DriveMessages.SendReadRegisters(port,
                                                    parameterAddresses,
                                                    out parameterNumberInGroup);
                        if (result == MessageResult.Failure)
                        {
                            HandleFailedOperation(String.Format(CultureInfo.CurrentCulture,
                                Resources.FailedReadOfParameterInGroup, j, group));
                            return MessageResult.Failure;
                        }
                        else
                        {
                            // A register value of 0 marks the end of the used slots. Nonzero
                            // values are parameter numbers added in slot order.
                            if (parameterNumberInGroup[0] != 0)
                            {
                                group.Parameters.Add(parameterNumberInGroup[0]);
                            }
                            else
                            {
                                // Setting j to the count, then the loop's j++, makes j exceed
                                // numOfParameters, which ends the inner loop early.
                                j = numOfParameters;
                            }
                        }
                    }
                    // A group is added only after all its reads succeed. Any failure returns
                    // before this line, so a half-read group is never added.
                    outputGroups.Add(group);
                }
            }

            // Also returned when the product does not support custom groups. In that case
            // outputGroups is empty.
            return MessageResult.Success;
        }

        // Get DLX blob
        public MessageResult UploadDLXBlob(IList<byte[]> data, byte port)
        {
            MessageResult retMessageResult = MessageResult.Success;

            // A null list returns Success at once, without the port check or any device access.
            if (data == null)
            {
                return retMessageResult;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Resources.PortMustBe0Or1);
            }

            ReportStatusSynchronous(0, "Starting upload of Dlx data");


            // The capability read happens before data.Clear(). When DLX is unsupported, the
            // caller's list is left untouched.
            bool productSupportsDlx = ProductSupportsOption(true,
                                            (byte)ExtendedProductSupportBits.Dlx, port);

            if (productSupportsDlx)
            {
                // The list is emptied only once DLX support is confirmed.
                data.Clear();
                uint blobSizeInBytes = 0;
                retMessageResult = DriveMessages.SendReadDlxBlobSize(port,
                                            out blobSizeInBytes);
                if (retMessageResult == MessageResult.Failure)
                {
                    HandleFailedOperation(Resources.FailedReadingDlxSize);
                    return MessageResult.Failure;
                }
                else
                {
                    // Blocks are 58 bytes each, and the loop runs while the start of the next
                    // block is still below the size. For example, a size of 116 reads blocks 0 and
                    // 1, and a size of 117 reads a third block, 2.
                    for (uint i = 0; i * (FlashBlockSize + 1) < blobSizeInBytes; i++)
                    {
                        if (CancellationPending)
                        {
                            return MessageResult.Failure;
                        }
                        // The shown block index starts at 0, and the total is the size divided by
                        // 58, rounded down. So a 116-byte blob reports "0 of 2" and then "1 of 2".
                        string status = String.Format(CultureInfo.CurrentCulture,
                                Resources.ReadingDeviceLogixSectionX0OfX1,
                                i, (blobSizeInBytes / (FlashBlockSize + 1)));
                        // Reports 58 as the item amount before each block is read, so progress
                        // counts bytes, not blocks.
                        ReportStatusSynchronous((FlashBlockSize + 1), status);
                        byte[] retData;
                        // Blocks are fetched by index, not by byte offset. Each block received is
                        // added to data in order.
                        retMessageResult = DriveMessages.SendReadDlxBlob(port,
                                                            i, out retData);
                        if (retMessageResult == MessageResult.Failure)
                        {
                            HandleFailedOperation(Resources.FailedDlxBlobUpload);
                            return MessageResult.Failure;
                        }
                        data.Add(retData);

                        if (CancellationPending)
                        {
                            return MessageResult.Failure;
                        }
                    }
                }
            }
            else
            {
                // Unsupported DLX is reported as a failure event, but the method still returns
                // Success.
                HandleFailedOperation(Resources.DlxNotSupported);
            }

            // Success here covers both a full upload and the unsupported-DLX case above.
            return MessageResult.Success;
        }

        // Refresh parameter data
        public MessageResult UploadParameters(IList<Parameter> parameters, byte port)
        {
            if (parameters == null)
            {
                return MessageResult.Failure;
            }

            // Cleared before anything else, so a later failure leaves only the pages read so far.
            parameters.Clear();

            ReportStatusSynchronous(0, "Starting parameter upload");

            MessageResult retMessageResult;
            // This method does no port check of its own. A failed count read has already raised
            // SomethingFailed, and this method then stops.
            int numParameters = GetNumberOfParameters(port);
            if (numParameters == -1)
            {
                return MessageResult.Failure;
            }

            // lastParamRead is the parameter number the next page starts from. lastChecked is the
            // number at the previous progress report, and the difference between the two gives
            // each report's item amount.
            ushort lastParamRead = 0;
            ushort lastChecked = 0;
            bool done = false;

            while (!done)
            {
                if (CancellationPending)
                {
                    return MessageResult.Failure;
                }

                List<Parameter> retParameters = new List<Parameter>();

                // Reads one page of up to 14 parameters starting from lastParamRead. A page with
                // fewer than 14 entries is taken to be the last one.
                retMessageResult = DriveMessages.SendReadParameterRegisters(port,
                                                    lastParamRead, out retParameters);

                if (retMessageResult.Equals(MessageResult.Success))
                {
                    // Add to parameter list
                    foreach (Parameter parameter in retParameters)
                    {
                        // Entries with number 0 are skipped rather than stored.
                        if (parameter.Number != 0)
                        {
                            parameters.Add(parameter);
                        }
                    }

                    // A short page ends the loop. For a device returning exactly 14 entries on its
                    // last page, one more read is made, starting from that page's last number.
                    if (retParameters.Count < 14)
                    {
                        done = true;
                        // Setting lastParamRead to the total makes the final report cover the
                        // remaining amount. For example, with 100 parameters and lastChecked at
                        // 98, it reports 2, as "block 7 of 7" ((100 + 1) / 14 and 100 / 14, both
                        // rounded down).
                        lastParamRead = (ushort)numParameters;
                        string status = String.Format(CultureInfo.CurrentCulture,
                            Resources.UploadingDriveParameterBlockX0OfX1,
                            (lastParamRead + 1) / 14, numParameters / 14);
                        // The subtraction is cast to ushort. If lastChecked were larger than the
                        // total, the amount would wrap to a large value.
                        ReportStatusSynchronous((ushort)(lastParamRead - lastChecked),
                                                                                status);
                    }
                    else
                    {
                        // Setup for next read.

                        lastParamRead = retParameters[13].Number;
                        string status = String.Format(CultureInfo.CurrentCulture,
                            Resources.UploadingDriveParameterBlockX0OfX1,
                            (lastParamRead + 1) / 14, numParameters / 14);
                        ReportStatusSynchronous((ushort)(lastParamRead - lastChecked),
                                                                                status);
                        // The next page starts from the number of the 14th entry in this page. For
                        // example, if it is 28, the next read starts at 28 and the next report
                        // counts from 28.
                        lastChecked = lastParamRead;
                    }
                }
                else
                {
                    HandleFailedOperation(Resources.FailedParameterUpload);
                    return MessageResult.Failure;
                }
            }
            return MessageResult.Success;
        }

        /// <summary>
        /// Each group goes to the slot at its position in the list: the name is written as text at
        /// the group's base address, and then each parameter number is written to successive slot
        /// registers. A null list returns Success without any device access.
        /// </summary>
        public MessageResult DownloadCustomGroups(IList<CustomGroup> groups, byte port)
        {
            MessageResult retResult = MessageResult.Success;

            if (groups == null)
            {
                return retResult;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Resources.PortMustBe0Or1);
            }

            // With no support for custom groups, a non-empty list fails without raising
            // SomethingFailed, and an empty list succeeds.
            bool productSupportsCustomGroups =
                ProductSupportsOption(true,
                        (byte)ExtendedProductSupportBits.ApplicationAndCustomGroups,
                                            port);

            if (productSupportsCustomGroups == true)
            {
                if (CancellationPending)
                {
                    return MessageResult.Failure;
                }
                int i = 0;
                foreach (CustomGroup group in groups)
                {
                    if (CancellationPending)
                    {
                        return MessageResult.Failure;
                    }
                    ReportStatusSynchronous(1, String.Format(CultureInfo.CurrentCulture,
                        Resources.DownloadingCustomGroupX0OfX1, i + 1, groups.Count));
                    // The name is written as the first string, with an empty second string.
                    // Position i picks the base address, 0x3f00 - i*0x100.
                    retResult = DriveMessages.SendWriteText(port,
                                (ushort)((ushort)Addresses.CustomGroup1Name - (i * 0x100)),
                                  group.GroupName, string.Empty);

                    if (retResult == MessageResult.Failure)
                    {
                        HandleFailedOperation(String.Format(CultureInfo.CurrentCulture,
                            Resources.FailedGroupNameDownload, group));
                        return MessageResult.Failure;
                    }
                    int j = 0;
                    foreach (ushort parameterNumber in group.Parameters)
                    {
                        if (CancellationPending)
                        {
                            return MessageResult.Failure;
                        }

                        // For example, position i = 0, slot j = 2 gives 0x3f03. Slots are filled
                        // in the order of group.Parameters, starting at slot 0.
                        ushort[] address = new ushort[]{(ushort)((ushort)Addresses.Parameter1InCustomGroup1 -
                                                      (i * 0x100) + j)};

                        ushort[] value = new ushort[]{parameterNumber};
                        retResult = DriveMessages.SendWriteRegisters(port, address, value);

                        if (retResult == MessageResult.Failure)
                        {
                            HandleFailedOperation(String.Format(CultureInfo.CurrentCulture,
                                Resources.FailedParameterToCustomGroupDownload, j, i));
                            return MessageResult.Failure;
                        }

                        j++;
                    }
                    i++;
                }
            }
            else if (groups.Count > 0)
            {
                // Only reached when support is missing and there is something to write.
                return MessageResult.Failure;
            }
            return MessageResult.Success;
        }

        public MessageResult DownloadDLXBlob(IList<byte[]> blob, byte port)
        {
            // A null list counts as nothing to send and returns Success before the port check.
            if (blob == null)
            {
                return MessageResult.Success;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Resources.PortMustBe0Or1);
            }

            bool productSupportsDlx = ProductSupportsOption(true,
                                        (byte)ExtendedProductSupportBits.Dlx, port);

            if (productSupportsDlx == true)
            {
                uint blobLength = 0;
                // The device's own DLX size must match the block count exactly before any write is
                // made.
                MessageResult result = DriveMessages.SendReadDlxBlobSize(port,
                                                out blobLength);
                if (result == MessageResult.Failure)
                {
                    HandleFailedOperation(Resources.FailedReadingDlxSize);
                    return MessageResult.Failure;
                }
                else if (blobLength != (uint)blob.Count * (FlashBlockSize + 1))
                {
                    // For example, 3 blocks gives 3 * 58 = 174 bytes, so any other device size
                    // stops the download before any write is made.
                    HandleFailedOperation(String.Format(CultureInfo.CurrentCulture,
                        Resources.DlxSizeMismatch, blob.Count * (FlashBlockSize + 1), blobLength));
                    return MessageResult.Failure;
                }
                else
                {
                    int i = 0;
                    foreach (byte[] data in blob)
                    {
                        if (CancellationPending)
                        {
                            return MessageResult.Failure;
                        }

                        // Shouldn't have to do this, but the Scan Tool tries to upload even though device
                        // Thinks there is 58 bytes of data.
                        byte[] sendData = new byte[(FlashBlockSize + 1)];
                        // Each block is copied into a 58-byte buffer. A shorter block is padded
                        // with zeros, so every write sends a full block.
                        Array.Copy(data, sendData, data.Length);

                        string status = String.Format(CultureInfo.CurrentCulture,
                            Resources.DownloadingDlxDataX0OfX1, i + 1, blob.Count);
                        ReportStatusSynchronous(1, status);

                        // The block index is the block's position in the list, sent as a ushort.
                        result = DriveMessages.SendWriteDlxBlob(port, (ushort)i, sendData);

                        if (result.Equals(MessageResult.Failure))
                        {
                            HandleFailedOperation(Resources.FailedDlxDownload);
                            return MessageResult.Failure;
                        }

                        if (CancellationPending)
                        {
                            return MessageResult.Failure;
                        }
                        i++;
                    }
                }
            }
            else
            {
                // not supports DLX, but we'll return 'success' just in case we didn't get
                // the correct information from the device regarding support for DLX.
                HandleFailedOperation(Resources.DlxNotSupported);
            }
            // Reported whether DLX was written or found unsupported, so the final progress report
            // appears in both cases.
            ReportStatusSynchronous(100, "Dlx Download Complete");
            return MessageResult.Success;
        }

        public MessageResult DownloadDLXMessages(IList<byte[]> messages, byte port)
        {
            MessageResult retResult = MessageResult.Success;

            if (messages == null)
            {
                return retResult;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Resources.PortMustBe0Or1);
            }

            ReportStatusSynchronous(0, "Starting download of Cip Messages");

            bool productSupportsDlx = ProductSupportsOption(true,
                                    (byte)ExtendedProductSupportBits.Dlx, port);

            if (productSupportsDlx == true)
            {
                int i = 0;

                // Each message is sent in order. Its chunk indices restart at 0, so the device
                // sees each message as its own sequence.
                foreach (byte[] data in messages)
                {
                    if (CancellationPending)
                    {
                        return MessageResult.Failure;
                    }
                    string status = String.Format(CultureInfo.CurrentCulture,
                        Resources.DownloadingDlxDataX0OfX11, i, messages.Count);
                    ReportStatusSynchronous(1, status);
                    // Counts the chunks within the current message, starting at 0.
                    UInt16 cipMsgIndex = 0;
                    // Messages are split into chunks of 60 bytes (0x3C), and the last chunk takes
                    // the remainder. For example, a 130-byte message is sent as 60, 60 and 10
                    // bytes with indices 0, 1 and 2. An empty message sends nothing.
                    for (int j = 0; j < data.Length; j += 60)
                    {
                        int length = Math.Min(0x3C, data.Length - j);
                        byte[] cmdData = new byte[length];
                        Array.Copy(data, j, cmdData, 0, length);
                        retResult = DriveMessages.SendSendCip(port, cipMsgIndex, cmdData);

                        if (retResult.Equals(MessageResult.Failure))
                        {
                            HandleFailedOperation(Resources.FailedCipMessageDownload);
                            return MessageResult.Failure;
                        }
                        cipMsgIndex++;
                        if (CancellationPending)
                        {
                            return MessageResult.Failure;
                        }
                    }
                    i++;
                }
            }
            else
            {
                // If the device doesn't support DLX, then treat this return value same as successfully saving
                // the data to the device.
                HandleFailedOperation(Resources.DlxNotSupported);
            }

            // Unsupported DLX is reported through SomethingFailed, yet Success is returned, the
            // same as in DownloadDLXBlob.
            return MessageResult.Success;
        }

        // Download parameters
        public MessageResult DownloadParameterData(IList<Parameter> data, byte port)
        {
            MessageResult retResult = MessageResult.Success;

            if (data == null)
            {
                return retResult;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Resources.PortMustBe0Or1);
            }

            ReportStatusSynchronous(0, Resources.StartingDownloadOfParameterData);
            int i = 1;
            // Parameters are written one register at a time, in list order. The counter i starts
            // at 1 for the status text.
            foreach (Parameter parameter in data)
            {
                if (CancellationPending)
                {
                    return MessageResult.Failure;
                }
                // Only the status text depends on the port: drive wording for port 0 and
                // peripheral wording for port 1.
                if (port == 0)
                {
                    string status = String.Format(CultureInfo.CurrentCulture,
                    Resources.DownloadingDriveParameterDataX0OfX1, i, data.Count);
                    ReportStatusSynchronous(1, status);
                }
                else
                {
                    string status = String.Format(CultureInfo.CurrentCulture,
                        Resources.DownloadingPeripheralParameterDataX0OfX1, i, data.Count);
                    ReportStatusSynchronous(1, status);
                }
                // The parameter number itself is the register address, and its value is written
                // there.
                ushort[] address = new ushort[]{parameter.Number};
                ushort[] value = new ushort[]{parameter.Value};
                // The first failed write stops the loop. Parameters already written stay on the
                // device.
                retResult = DriveMessages.SendWriteRegisters(port, address, value);

                if (retResult.Equals(MessageResult.Failure))
                {
                    HandleFailedOperation(String.Format(CultureInfo.CurrentCulture,
                        Resources.FailedParameterDownload, port));
                    return MessageResult.Failure;
                }
                i++;
            }
            return MessageResult.Success;
        }

        // Gets the number of Custom Groups on the model.
        public int GetNumberOfCustomGroups(byte port)
        {
            // Returned number of Custom Groups
            ushort[] registerNumber = new ushort[]{(ushort)Addresses.NumCustomGroups};
            ushort[] registerValue;
            // Reads the custom group count register. This method has no port check of its own.
            MessageResult result = DriveMessages.SendReadRegisters(port, registerNumber,
                                                    out registerValue);

            // Check result.
            if (result == MessageResult.Failure)
            {
                HandleFailedOperation(String.Format(CultureInfo.CurrentCulture,
                    Resources.FailedNumCustomGroupsRead, port));
                // -1 means failure. UploadCustomGroups tests for this value and stops.
                return -1;
            }

            return registerValue[0];
        }

        //! Sends data to flash.
        /*! \param data List of data blocks sent to flash.
            \return A MessageResult representing the success of the send operation. */
        public MessageResult SendFlashTransfer(IList<byte[]> data, byte port)
        {
            // Unlike the download methods, a null list here returns Failure, not Success.
            if (data == null)
            {
                return MessageResult.Failure;
            }

            if (port > 1)
            {
                throw new ArgumentOutOfRangeException("port", port, Resources.PortMustBe0Or1);
            }

            // The block counter. Its offset on the device is sendOffset * 57, so the third block
            // (index 2) starts at byte 114.
            UInt32 sendOffset = 0;

            // Progress is limited to roughly one report per 100 ms. blockCountDiff counts blocks
            // sent since the last report.
            DateTime lastReportTime = DateTime.Now;
            int blockCountDiff = 0;

            foreach (byte[] inData in data)
            {
                // The report before a block shows blocks already sent, so the first block never
                // produces a report.
                TimeSpan span = DateTime.Now.Subtract(lastReportTime);
                if (span.TotalMilliseconds > 100)
                {
                    ReportStatusSynchronous(blockCountDiff, String.Format(CultureInfo.CurrentCulture,
                        Resources.FlashingBlockX0OfX1, sendOffset, data.Count));
                    lastReportTime = DateTime.Now;
                    blockCountDiff = 0;
                }

                // Cancellation is checked before each block. Blocks already sent stay on the
                // device, and Failure is returned.
                if (!cancellationPending)
                {
                    // Every block uses an offset of index times 57, whatever the block's own
                    // length.
                    MessageResult retResult =
                        DriveMessages.SendFlashTransfer(port, sendOffset * FlashBlockSize, inData);

                    if (retResult == MessageResult.Failure)
                    {
                        HandleFailedOperation(Resources.GenericFlashFailed);
                        return MessageResult.Failure;
                    }
                    else
                    {
                        sendOffset++;
                        blockCountDiff++;
                    }
                }
                else
                {
                    return MessageResult.Failure;
                }
            }
            // A final report sends the blocks counted since the last timed report, so the progress
            // amounts add up to the full block count.
            ReportStatusSynchronous(blockCountDiff, String.Format(CultureInfo.CurrentCulture,
                        Resources.FlashingBlockX0OfX1, sendOffset, data.Count));
            return MessageResult.Success;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Builds the failure event args even when no one is subscribed. The handlers run on the
        /// calling thread before the failing method returns.
        /// </summary>
        private void HandleFailedOperation(string message)
        {
            ResponseEventArgs newArgs = new ResponseEventArgs(message);
            if (SomethingFailed != null)
            {
                SomethingFailed.Invoke(this, newArgs);
            }
        }

        /// <summary>
        /// Runs subscribers on the calling thread. A slow handler slows the transfer loop that
        /// called it, because the loop waits for the handler to return.
        /// </summary>
        private void ReportStatusSynchronous(int itemsRead, string status)
        {
            OperationStatusEventArgs newArgs = new OperationStatusEventArgs(itemsRead, status);
            if (OperationStatus != null)
            {
                OperationStatus.Invoke(this, newArgs);
            }
        }
        #endregion
    }
}
