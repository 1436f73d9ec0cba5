namespace PF520USBApp
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml;

    /// <summary>
    /// This class helps with writing the pf5 xml file.
    /// </summary>
    public class PF5XmlWriter : IDisposable
    {
        #region Private Instance Data

        /// <summary>
        /// Stores the reference to the xml text writer class.
        /// </summary>
        private XmlTextWriter textWriter;

        #endregion Private Instance Data

        /// <summary>
        /// Initializes a new instance of the <see cref="PF5XmlWriter"/> class.
        /// </summary>
        /// <param name="path">The path of the file that will be written to.</param>
        public PF5XmlWriter(string path)
        {
            // The file is created or overwritten as soon as the writer is constructed, even if
            // WriteEntireXml returns early.
            this.textWriter = new XmlTextWriter(path, Encoding.UTF8);
            this.textWriter.Formatting = Formatting.Indented;
        }

        #region Public Methods

        /// <summary>
        /// This method calls and writes the whole xml file.
        /// </summary>
        /// <param name="deviceDetails">Details of the device for the xml file.</param>
        /// <param name="selectedOptions">Flags for the xml file.</param>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "textWriter is disposed in Dispose(bool)")]
        public void WriteEntireXml(DeviceDetails deviceDetails, UploadDownloadOptions selectedOptions)
        {
            // A null device writes nothing at all, leaving an empty file.
            if (deviceDetails == null)
            {
                return;
            }

            this.textWriter.WriteStartDocument();
            // Everything sits under a single Node root, so the Drive and Peripheral sections can
            // appear together, one at a time, or not at all.
            this.textWriter.WriteStartElement("Node");

            if (UtilityMethods.IsBitSet(selectedOptions, UploadDownloadOptions.Drive))
            {
                this.textWriter.WriteStartElement("Drive");
                this.textWriter.WriteAttributeString("Brand", deviceDetails.DriveBrand.ToString("G", CultureInfo.InvariantCulture));
                this.textWriter.WriteAttributeString("Family", deviceDetails.DriveFamily.ToString("G", CultureInfo.InvariantCulture));
                this.textWriter.WriteAttributeString("Config", deviceDetails.DriveConfig.ToString("G", CultureInfo.InvariantCulture));
                this.textWriter.WriteAttributeString("MajorRev", deviceDetails.DriveMajorRev.ToString("G", CultureInfo.InvariantCulture));
                this.textWriter.WriteAttributeString("MinorRev", deviceDetails.DriveMinorRev.ToString("G", CultureInfo.InvariantCulture));

                // Is there any parameter data to write?
                if (deviceDetails.DriveParameters != null && deviceDetails.DriveParameters.Count > 0)
                {
                    this.WriteParameterData(deviceDetails.DriveParameters);
                }

                // Is there any custom group data to write?
                if (deviceDetails.DriveCustomGroups.Count > 0)
                {
                    this.WriteCustomGroupData(deviceDetails.DriveCustomGroups);
                }

                // Is there any DLX data to write?
                if (UtilityMethods.IsBitSet(selectedOptions, UploadDownloadOptions.DLXBlob) || UtilityMethods.IsBitSet(selectedOptions, UploadDownloadOptions.DLXMessages))
                {
                    if (deviceDetails.DriveDLXBlob.Count > 0)
                    {
                        this.WriteDlxBlob(deviceDetails.DriveDLXBlob);
                    }
                    else if (deviceDetails.DriveDLXMessages.Count > 0)
                    {
                        this.WriteDlxMessages(deviceDetails.DriveDLXMessages);
                    }
                }

                this.textWriter.WriteEndElement();
            }

            // The peripheral section needs both a fitted peripheral and its option flag.
            if (deviceDetails.HasPeripheral && UtilityMethods.IsBitSet(selectedOptions, UploadDownloadOptions.Peripheral))
            {
                this.textWriter.WriteStartElement("Peripheral");
                this.textWriter.WriteAttributeString("Brand", deviceDetails.PeripheralBrand.ToString("G", CultureInfo.InvariantCulture));
                this.textWriter.WriteAttributeString("Family", deviceDetails.PeripheralFamily.ToString("G", CultureInfo.InvariantCulture));
                this.textWriter.WriteAttributeString("Config", deviceDetails.PeripheralConfig.ToString("G", CultureInfo.InvariantCulture));
                this.textWriter.WriteAttributeString("MajorRev", deviceDetails.PeripheralMajorRev.ToString("G", CultureInfo.InvariantCulture));
                this.textWriter.WriteAttributeString("MinorRev", deviceDetails.PeripheralMinorRev.ToString("G", CultureInfo.InvariantCulture));

                if (deviceDetails.PeripheralParameters != null && deviceDetails.PeripheralParameters.Count > 0)
                {
                    this.WriteParameterData(deviceDetails.PeripheralParameters);
                }

                if (deviceDetails.PeripheralCustomGroups.Count > 0)
                {
                    this.WriteCustomGroupData(deviceDetails.PeripheralCustomGroups);
                }

                // The peripheral DLX data is written whenever present, with no option-flag check,
                // unlike the drive section.
                if (deviceDetails.PeripheralDLXBlob.Count > 0)
                {
                    this.WriteDlxBlob(deviceDetails.PeripheralDLXBlob);
                }
                else if (deviceDetails.PeripheralDLXMessages.Count > 0)
                {
                    this.WriteDlxMessages(deviceDetails.PeripheralDLXMessages);
                }

                this.textWriter.WriteEndElement();
            }

            // Closes Node; WriteEndDocument then closes anything still open.
            this.textWriter.WriteEndElement();
            this.textWriter.WriteEndDocument();
        }

        /// <summary>
        /// Writes the custom group data to the xml file.
        /// </summary>
        /// <param name="data">Data containing custom group data.</param>
        private void WriteCustomGroupData(IList<CustomGroup> data)
        {
            // Start CustomGroups
            this.textWriter.WriteStartElement("CustomGroups");

            // Custom group instances are numbered from 1 in list order, not taken from the groups
            // themselves.
            int i = 1;

            foreach (CustomGroup customGroup in data)
            {
                // Start CustomGroup instance
                this.textWriter.WriteStartElement("CustomGroup");
                this.textWriter.WriteAttributeString("Instance", i.ToString("G", CultureInfo.InvariantCulture));

                // Start Name
                this.textWriter.WriteStartElement("Name");
                this.textWriter.WriteString(customGroup.GroupName);
                this.textWriter.WriteEndElement();

                // Write elements of this custom group
                foreach (ushort parameterNumber in customGroup.Parameters)
                {
                    // Start Element
                    this.textWriter.WriteStartElement("Element");
                    // WriteValue writes each parameter number as the element text, e.g.
                    // <Element>42</Element>.
                    this.textWriter.WriteValue(parameterNumber);
                    this.textWriter.WriteEndElement();
                }

                // End CustomGroup instance
                this.textWriter.WriteEndElement();
                i++;
            }

            // End CustomGroups
            this.textWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes the parameter data to the xml file.
        /// </summary>
        /// <param name="data">Data containing parameters.</param>
        private void WriteParameterData(IList<Parameter> data)
        {
            // Start Parameters
            this.textWriter.WriteStartElement("Parameters");

            foreach (Parameter parameter in data)
            {
                this.textWriter.WriteStartElement("Parameter");
                // The parameter number is the Instance attribute and the value is the element
                // text.
                this.textWriter.WriteAttributeString("Instance", parameter.Number.ToString("G", CultureInfo.InvariantCulture));
                this.textWriter.WriteValue(parameter.Value);
                this.textWriter.WriteEndElement();
            }

            // End Parameters
            this.textWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes the Dlx Blob data to the xml file.
        /// </summary>
        /// <param name="data">Data containing byte arrays of dlx blobs.</param>
        private void WriteDlxBlob(IList<byte[]> data)
        {
            this.textWriter.WriteStartElement("DlxBlob");
            foreach (byte[] blobData in data)
            {
                this.textWriter.WriteString(Environment.NewLine);
                // BitConverter gives "0A-FF-10"; removing the dashes leaves "0AFF10", one hex line
                // per blob.
                this.textWriter.WriteString(Regex.Replace(BitConverter.ToString(blobData), "-", string.Empty));
            }

            // A closing newline leaves the end tag on its own line after the last blob.
            this.textWriter.WriteString(Environment.NewLine);
            this.textWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes the DLX messages to the xml file.
        /// </summary>
        /// <param name="data">Data containing byte arrays of DLX messages.</param>
        private void WriteDlxMessages(IList<byte[]> data)
        {
            // Start DlxMessages
            this.textWriter.WriteStartElement("DlxMessages");

            // Write DLX messages
            foreach (byte[] blobData in data)
            {
                // Start DlxMessage instance
                this.textWriter.WriteStartElement("DlxMessage");
                this.textWriter.WriteString(Regex.Replace(BitConverter.ToString(blobData), "-", string.Empty));
                this.textWriter.WriteEndElement(); // End DlxMessage instance
            }

            // End DlxMessages
            this.textWriter.WriteEndElement();
        }

        #endregion Public Methods

        #region IDisposable Members

        /// <summary>
        /// Releases the memory of the textWriter class.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Releases the memory of the textWriter class.
        /// </summary>
        /// <param name="disposing">Determines if we should call the Dispose method.</param>
        private void Dispose(bool disposing)
        {
            if (this.textWriter != null)
            {
                // Close flushes buffered output to the file; until then the written XML may not be
                // complete on disk.
                this.textWriter.Close();
            }
        }
    }
}
