using System.Collections.Generic;
using System.Linq;

namespace PF520USBApp
{
    /// <summary>
    /// A static class with helper functions
    /// </summary>
    static class UtilityMethods
    {
        /// <summary>
        /// Gets a list of flash files compatible with the currently connected device.
        /// </summary>
        /// <param name="files"></param>
        /// <param name="device"></param>
        /// <returns></returns>
        public static List<FileData> GetValidFlashFiles(List<FileData> files, DeviceDetails device)
        {
            List<FileData> valid = new List<FileData>();

            foreach (FileData file in files)
            {
                // A flash file fits if its product code and vendor id match either the drive's
                // family and brand or the peripheral's.
                if ((file.FlashProductCode == device.DriveFamily && file.FlashVendorId == device.DriveBrand) ||
                    (file.FlashProductCode == device.PeripheralFamily && file.FlashVendorId == device.PeripheralBrand))
                {
                    valid.Add(file);
                }
            }

            return valid;
        }

        /// <summary>
        /// Gets a list of valid download files that are compatible with the currently
        /// connected device.
        /// </summary>
        /// <param name="files"></param>
        /// <param name="device"></param>
        /// <returns></returns>
        public static List<FileData> GetValidDownloadFiles(List<FileData> files, DeviceDetails device)
        {
            List<FileData> valid = new List<FileData>();

            foreach (FileData file in files)
            {
                // Any option bit is enough; a drive match alone keeps the file.
                if (GetDownloadOptions(file, device) == UploadDownloadOptions.None)
                    continue;

                valid.Add(file);
            }

            return valid;
        }

        /// <summary>
        /// Returns valid download options from a given file and device.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="device"></param>
        /// <returns></returns>
        public static UploadDownloadOptions GetDownloadOptions(FileData file, DeviceDetails device)
        {
            UploadDownloadOptions validOptions = UploadDownloadOptions.None;

            // Drive is supported
            if (file.FileDeviceDetails.DriveFamily == device.DriveFamily &&
                file.FileDeviceDetails.DriveBrand == device.DriveBrand)
            {
                // Always allow an upload/download of the drive itself
                validOptions |= UploadDownloadOptions.Drive;

                // Check for data type (DLX Blob or DLX Messages)
                // Both the version (firmware version for the product) and size (for the DLX Blob)
                // need to match, otherwise the files are not compatible.
                if (file.FileDeviceDetails.DriveDLXBlob.Count > 0 &&
                    file.FileDeviceDetails.DriveDLXSize == device.DriveDLXSize)
                {
                    // Reached only with a non-empty blob of the device's DLX size; otherwise the
                    // messages branch is tried, so the two bits never appear together. Example:
                    // blob present, file size 512, device size 1024, messages present gives Drive
                    // | DLXMessages; with no messages, Drive alone.
                    validOptions |= UploadDownloadOptions.DLXBlob;
                }
                else if (file.FileDeviceDetails.DriveDLXMessages.Count > 0)
                {
                    validOptions |= UploadDownloadOptions.DLXMessages;
                }
            }

            // Peripherals are supported
            if (file.FileDeviceDetails.PeripheralBrand == device.PeripheralBrand &&
                file.FileDeviceDetails.PeripheralFamily == device.PeripheralFamily &&
                file.FileDeviceDetails.PeripheralConfig == device.PeripheralConfig &&
                file.FileDeviceDetails.HasPeripheral &&
                device.HasPeripheral)
            {
                // If the peripheral is properly connected and DPI is properly supported
                // on the peripheral, then the peripheral can be edited as well.
                validOptions |= UploadDownloadOptions.Peripheral;
            }

            // None means the file matches neither the drive nor the peripheral. Each part is
            // tested on its own, so Peripheral can appear without Drive.
            return validOptions;
        }

        /// <summary>
        /// Tests if a given bit value is set for a given 8-bit unsigned integer.
        /// </summary>
        /// <param name="value">Input value.</param>
        /// <param name="bit">The bit value to test.</param>
        /// <returns>True if the bit is set.</returns>
        public static bool IsBitSet(UploadDownloadOptions value, UploadDownloadOptions bit)
        {
            // True when value shares any bit with bit, so a mask of several flags passes if one is
            // set: IsBitSet(Drive, Drive | Peripheral) is true.
            return ((value & bit) != 0);
        }
    }
}
