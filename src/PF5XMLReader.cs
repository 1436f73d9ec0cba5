/*
 * Reads a PF5 configuration file, an XML document whose Node root holds Drive and Peripheral
 * sections, into DeviceDetails. Setting FilePath loads the file into the one XmlDocument, and
 * every query afterwards reads that document, so FilePath must be set first. Port 0 selects the
 * Drive section and port 1 the Peripheral section. GetDeviceInfo gathers the header attributes,
 * parameters, custom groups, DLX blob and DLX messages of both sections into new details, turning
 * hex text into bytes and splitting the blob into 58-byte chunks.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PF520USBApp
{
    class PF5XMLReader
    {
        /// <summary>
        /// Shared by all queries; until a file is loaded the path queries find no nodes.
        /// </summary>
        XmlDocument document = new XmlDocument();

        public PF5XMLReader(string file)
        {
            this.FilePath = file;
        }

        /// <summary>
        /// Leaves the document empty until FilePath is set.
        /// </summary>
        public PF5XMLReader()
        {
        }

        /// <summary>
        /// Write-only; a path to a missing file is ignored and the previously loaded document
        /// stays.
        /// </summary>
        public string FilePath
        {
            set
            {
                if (File.Exists(value))
                {
                    // if the document cannot be loaded directly, read it with encoding detection and load the text
                    document.XmlResolver = null;
                    // With the resolver cleared, external resources are not fetched. Load decodes
                    // by the XML declaration; if that throws, the file is read again with
                    // byte-order-mark detection and parsed from text, where the declared encoding
                    // no longer matters. A second failure propagates to the caller.
                    try
                    {
                        document.Load(value);
                    }
                    catch (XmlException)
                    {
                        using (Stream stream = File.OpenRead(value))
                        using (StreamReader sReader = new StreamReader(stream, true))
                        {
                            string xml = sReader.ReadToEnd();
                            document.Load(new StringReader(xml));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drive attributes are taken by position in the order brand, family, config, major and
        /// minor revision, and only when exactly five are present; otherwise those fields keep
        /// their values. A Peripheral element alone sets HasPeripheral, even when its attributes
        /// are not read. UInt16.Parse throws on text that is not a number from 0 to 65535.
        /// </summary>
        public void GetConfigurationInfo(DeviceDetails details)
        {
            XmlNode driveNode = document.SelectSingleNode("/Node/Drive");
            if ((driveNode != null) && (driveNode.Attributes.Count == 5))
            {
                details.DriveBrand = UInt16.Parse(driveNode.Attributes[0].Value, CultureInfo.InvariantCulture);
                details.DriveFamily = UInt16.Parse(driveNode.Attributes[1].Value, CultureInfo.InvariantCulture);
                details.DriveConfig = UInt16.Parse(driveNode.Attributes[2].Value, CultureInfo.InvariantCulture);
                details.DriveMajorRev = UInt16.Parse(driveNode.Attributes[3].Value, CultureInfo.InvariantCulture);
                details.DriveMinorRev = UInt16.Parse(driveNode.Attributes[4].Value, CultureInfo.InvariantCulture);
            }
            XmlNode peripheralNode = document.SelectSingleNode("/Node/Peripheral");
            if (peripheralNode != null)
            {
                if (peripheralNode.Attributes.Count == 5)
                {
                    details.PeripheralBrand = UInt16.Parse(peripheralNode.Attributes[0].Value, CultureInfo.InvariantCulture);
                    details.PeripheralFamily = UInt16.Parse(peripheralNode.Attributes[1].Value, CultureInfo.InvariantCulture);
                    details.PeripheralConfig = UInt16.Parse(peripheralNode.Attributes[2].Value, CultureInfo.InvariantCulture);
                    details.PeripheralMajorRev = UInt16.Parse(peripheralNode.Attributes[3].Value, CultureInfo.InvariantCulture);
                    details.PeripheralMinorRev = UInt16.Parse(peripheralNode.Attributes[4].Value, CultureInfo.InvariantCulture);
                }
                details.HasPeripheral = true;
            }
            else
            {
                details.HasPeripheral = false;
            }
        }

        /// <summary>
        /// Each child of CustomGroups becomes one group: its first child element is the name and
        /// the rest are parsed as parameter numbers. Example: a group with children Speed, 10 and
        /// 12 gives the name Speed and parameters 10 and 12.
        /// </summary>
        public List<CustomGroup> GetCustomGroups(byte port)
        {
            if (port > 1)
            {
                throw (new ArgumentOutOfRangeException("port", port, Properties.Resources.PortMustBe0Or1));
            }

            List<CustomGroup> groups = new List<CustomGroup>();

            XmlNode testNode;
            if (port == 0)
            {
                testNode = document.SelectSingleNode("/Node/Drive/CustomGroups");
            }
            else
            {
                testNode = document.SelectSingleNode("/Node/Peripheral/CustomGroups");
            }

            if (testNode != null)
            {
                foreach (object theChild in testNode.ChildNodes)
                {
                    CustomGroup aGroup = new CustomGroup();
                    XmlElement aCustomGroup = theChild as XmlElement;
                    if (aCustomGroup != null)
                    {
                        // Counts element children only, so text or comments between them do not
                        // change which element is taken as the name.
                        int i = 0;
                        foreach (object theData in aCustomGroup.ChildNodes)
                        {
                            XmlElement parameter = theData as XmlElement;
                            if (parameter != null)
                            {
                                if (i == 0)
                                {
                                    // group name
                                    aGroup.GroupName = parameter.InnerText;
                                }
                                else
                                {
                                    // parameter
                                    aGroup.Parameters.Add(UInt16.Parse(parameter.InnerText, CultureInfo.InvariantCulture));
                                }

                                i++;
                            }
                        }
                    }

                    groups.Add(aGroup);
                }
            }

            return groups;
        }

        /// <summary>
        /// Reads the header attributes first, then the Drive and Peripheral data; the Peripheral
        /// lists stay empty when that section is missing.
        /// </summary>
        public DeviceDetails GetDeviceInfo()
        {
            DeviceDetails details = new DeviceDetails();

            this.GetConfigurationInfo(details);

            this.GetDriveData(details);
            this.GetPeripheralData(details);

            return details;
        }

        /// <summary>
        /// Appends the port 0 data to the Drive collections, keeping anything already in them.
        /// </summary>
        private void GetDriveData(DeviceDetails details)
        {
            List<Parameter> driveParams = this.GetParameterData(0);
            foreach (Parameter theParameter in driveParams)
            {
                details.DriveParameters.Add(theParameter);
            }

            List<CustomGroup> driveCustomGroups = this.GetCustomGroups(0);
            foreach (CustomGroup theCustomGroup in driveCustomGroups)
            {
                details.DriveCustomGroups.Add(theCustomGroup);
            }

            if (this.HasDlxBlobData(0))
            {
                List<byte[]> blobs = this.GetDlxBlob(0);
                foreach (byte[] theBlob in blobs)
                {
                    details.DriveDLXBlob.Add(theBlob);
                }

                // The size counts every chunk as 58 bytes: 130 bytes give chunks of 58, 58 and 14,
                // so the size is 3 × 58 = 174.
                details.DriveDLXSize = (ushort)(details.DriveDLXBlob.Count * 58);
            }

            if (this.HasDlxMessagesData(0))
            {
                List<byte[]> messages = this.GetDlxMessages(0);
                foreach (byte[] theMsg in messages)
                {
                    details.DriveDLXMessages.Add(theMsg);
                }
            }
        }

        /// <summary>
        /// Same as GetDriveData for port 1, filling the Peripheral collections and size.
        /// </summary>
        private void GetPeripheralData(DeviceDetails details)
        {
            List<Parameter> peripheralParams = this.GetParameterData(1);
            foreach (Parameter theParameter in peripheralParams)
            {
                details.PeripheralParameters.Add(theParameter);
            }

            List<CustomGroup> peripheralCustomGroups = this.GetCustomGroups(1);
            foreach (CustomGroup aGroup in peripheralCustomGroups)
            {
                details.PeripheralCustomGroups.Add(aGroup);
            }

            if (this.HasDlxBlobData(1))
            {
                List<byte[]> blobs = this.GetDlxBlob(1);
                foreach (byte[] theBlob in blobs)
                {
                    details.PeripheralDLXBlob.Add(theBlob);
                }

                details.PeripheralDLXSize = (ushort)(details.PeripheralDLXBlob.Count * 58);
            }

            if (this.HasDlxMessagesData(1))
            {
                List<byte[]> messages = this.GetDlxMessages(1);
                foreach (byte[] theMsg in messages)
                {
                    details.PeripheralDLXMessages.Add(theMsg);
                }
            }
        }

        /// <summary>
        /// Any non-zero port reads the Peripheral section, and a missing element returns null,
        /// which is why callers check HasDlxBlobData first. Example: text "0A 1B\n2C" becomes
        /// "0A1B2C", then bytes 0x0A, 0x1B and 0x2C in a single 3-byte chunk.
        /// </summary>
        public List<byte[]> GetDlxBlob(byte port)
        {
            XmlNode testNode;
            if (port == 0)
            {
                testNode = document.SelectSingleNode("/Node/Drive/DlxBlob");
            }
            else
            {
                testNode = document.SelectSingleNode("/Node/Peripheral/DlxBlob");
            }

            if (testNode != null)
            {
                // first we need to strip all white space
                string blob = Regex.Replace(testNode.InnerText, @"\s", string.Empty);
                List<byte[]> chunks = new List<byte[]>();

                // and convert the string text to bytes
                byte[] input = new byte[blob.Length / 2];
                // Each pair of hex digits becomes one byte.
                for (int i = 0; i < blob.Length; i += 2)
                {
                    input[i / 2] = System.Convert.ToByte(blob.Substring(i, 2), 16);
                }

                // break it into chunks of 58 bytes
                for (int i = 0; i < input.Length; i += 58)
                {
                    // Only the last chunk can be shorter than 58: 130 bytes give 58, 58 and 14.
                    int length = Math.Min(58, input.Length - i);
                    byte[] block = new byte[length];
                    Array.Copy(input, i, block, 0, length);

                    chunks.Add(block);
                }

                return chunks;
            }

            return null;
        }

        /// <summary>
        /// Each child element is one message whose text is read as hex byte pairs; unlike the blob,
        /// whitespace is not stripped. A missing element gives an empty list rather than null, and
        /// any non-zero port reads the Peripheral section.
        /// </summary>
        public List<byte[]> GetDlxMessages(byte port)
        {
            List<byte[]> messages = new List<byte[]>();

            XmlNode testNode;
            if (port == 0)
            {
                testNode = document.SelectSingleNode("/Node/Drive/DlxMessages");
            }
            else
            {
                testNode = document.SelectSingleNode("/Node/Peripheral/DlxMessages");
            }

            if (testNode != null)
            {
                foreach (Object child in testNode.ChildNodes)
                {
                    XmlElement msg = child as XmlElement;
                    if (msg != null)
                    {
                        byte[] data = new byte[msg.InnerText.Length / 2];

                        int dIndex = 0;
                        for (int i = 0; i < msg.InnerText.Length; i += 2)
                        {
                            data[dIndex] = System.Convert.ToByte(msg.InnerText.Substring(i, 2), 16);
                            dIndex++;
                        }

                        messages.Add(data);
                    }
                }
            }

            return messages;
        }

        /// <summary>
        /// Each child gives one parameter, with the Instance attribute as number and the text as
        /// value. Example: Instance 41 with text 100 gives Number 41, Value 100. A missing Instance
        /// yields an empty string, which UInt16.Parse rejects with FormatException.
        /// </summary>
        public List<Parameter> GetParameterData(byte port)
        {
            if (port > 1)
            {
                throw (new ArgumentOutOfRangeException("port", port, Properties.Resources.PortMustBe0Or1));
            }

            List<Parameter> parameters = new List<Parameter>();

            XmlNode testNode;
            if (port == 0)
            {
                testNode = document.SelectSingleNode("/Node/Drive/Parameters");
            }
            else
            {
                testNode = document.SelectSingleNode("/Node/Peripheral/Parameters");
            }

            if (testNode != null)
            {
                foreach (XmlElement theChild in testNode.ChildNodes)
                {
                    Parameter parameter = new Parameter();
                    parameter.Number = UInt16.Parse(theChild.GetAttribute("Instance"), CultureInfo.InvariantCulture);
                    parameter.Value = UInt16.Parse(theChild.InnerText, CultureInfo.InvariantCulture);
                    parameters.Add(parameter);
                }
            }

            return parameters;
        }

        /// <summary>
        /// Tests presence only; an empty element still returns true, and GetDlxBlob then gives an
        /// empty list and size 0.
        /// </summary>
        public bool HasDlxBlobData(byte port)
        {
            XmlNode testNode;
            if (port == 0)
            {
                testNode = document.SelectSingleNode("/Node/Drive/DlxBlob");
            }
            else
            {
                testNode = document.SelectSingleNode("/Node/Peripheral/DlxBlob");
            }

            return (testNode != null);
        }

        /// <summary>
        /// Tests presence only, for the DlxMessages element of the chosen section.
        /// </summary>
        public bool HasDlxMessagesData(byte port)
        {
            XmlNode testNode;
            if (port == 0)
            {
                testNode = document.SelectSingleNode("/Node/Drive/DlxMessages");
            }
            else
            {
                testNode = document.SelectSingleNode("/Node/Peripheral/DlxMessages");
            }

            return (testNode != null);
        }
    }
}
