using System;
using System.Collections.Generic;
using System.IO;
using Encore.MediaController.Common;

namespace Encore.MediaController.HardwareLogic
{
    /// <summary>
    /// Reaches the cards straight through System.IO. The readers are the removable drives, and
    /// the readers named by two settings, each a list split on Path.PathSeparator:
    /// MEDIACONTROLLER_SD_READERS (folders, each the root of an SD card) and
    /// MEDIACONTROLLER_SCSI_READERS (files, each the raw image of a SCSI card).
    /// </summary>
    public class DirectCommunicator : IMediaControllerCommunicator, IDisposable
    {
        #region Fields

        private const string SD_READERS_SETTING = "MEDIACONTROLLER_SD_READERS";
        private const string SCSI_READERS_SETTING = "MEDIACONTROLLER_SCSI_READERS";

        private static DirectCommunicator _instance;
        private static readonly object _padlock = new object();

        #endregion

        #region Instance

        private DirectCommunicator()
        { }

        public static IMediaControllerCommunicator GetInstance()
        {
            lock (_padlock)
            {
                if (_instance == null)
                {
                    _instance = new DirectCommunicator();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Lets go of the one instance; readers that still hold it keep working with it.
        /// </summary>
        public void Dispose()
        {
            lock (_padlock)
            {
                if (_instance == this)
                {
                    _instance = null;
                }
            }
        }

        #endregion

        #region Devices

        /// <summary>
        /// A reader named by a setting is listed whether or not its card is in. An SD reader's
        /// name ends with a directory separator, as the readers append to it directly.
        /// </summary>
        public List<DeviceDescriptor> GetConnectedDevices()
        {
            List<DeviceDescriptor> devices = new List<DeviceDescriptor>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType == DriveType.Removable)
                {
                    devices.Add(CreateDescriptor(drive.Name, true, MCTransportTypes.SD_FILE_SYSTEM));
                }
            }
            foreach (string folder in ReadSetting(SD_READERS_SETTING))
            {
                devices.Add(CreateDescriptor(folder, true, MCTransportTypes.SD_FILE_SYSTEM));
            }
            foreach (string image in ReadSetting(SCSI_READERS_SETTING))
            {
                devices.Add(CreateDescriptor(image, false, MCTransportTypes.SCSI));
            }
            return devices;
        }

        /// <summary>
        /// Ready when the SD card's root folder, or the SCSI card's image, is there.
        /// </summary>
        public DeviceStatus GetMediaStatus(DeviceDescriptor device)
        {
            bool present = device.HasFileSystem ? Directory.Exists(device.Name) : File.Exists(device.Name);
            return present ? DeviceStatus.DeviceIsReady : DeviceStatus.DeviceIsUnPlugged;
        }

        private static string[] ReadSetting(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrEmpty(value))
            {
                return new string[0];
            }
            return value.Split(new char[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static DeviceDescriptor CreateDescriptor(string name, bool hasFileSystem, MCTransportTypes deviceType)
        {
            if (hasFileSystem && !name.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                name = name + Path.DirectorySeparatorChar;
            }
            return new DeviceDescriptor() { Name = name, HasFileSystem = hasFileSystem, DeviceType = deviceType };
        }

        #endregion

        #region Files

        public bool DoesDirectoryExist(DeviceDescriptor device, string path)
        {
            return Directory.Exists(path);
        }

        public bool DoesFileExist(DeviceDescriptor device, string path)
        {
            return File.Exists(path);
        }

        public string[] ListFiles(DeviceDescriptor device, string path)
        {
            return Directory.GetFiles(path);
        }

        public string[] ListFiles(DeviceDescriptor device, string path, string filter)
        {
            return Directory.GetFiles(path, filter);
        }

        public string[] ListDirectories(DeviceDescriptor device, string path)
        {
            return Directory.GetDirectories(path);
        }

        public string[] ListDirectories(DeviceDescriptor device, string path, string filter)
        {
            return Directory.GetDirectories(path, filter);
        }

        public byte[] ReadFile(DeviceDescriptor device, string path)
        {
            return File.ReadAllBytes(path);
        }

        public DateTime GetLastFileWriteTime(DeviceDescriptor device, string path)
        {
            return File.GetLastWriteTime(path);
        }

        /// <summary>
        /// False where the file system refuses the write, which the readers read as write
        /// protection.
        /// </summary>
        public bool WriteFile(DeviceDescriptor device, string path, byte[] data)
        {
            return Try(delegate { File.WriteAllBytes(path, data); });
        }

        /// <summary>
        /// A file that is not there counts as deleted.
        /// </summary>
        public bool DeleteFile(DeviceDescriptor device, string path)
        {
            return Try(delegate
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            });
        }

        public bool MoveFile(DeviceDescriptor device, string sourcePath, string destinationPath)
        {
            return Try(delegate { File.Move(sourcePath, destinationPath); });
        }

        public bool MoveDirectory(DeviceDescriptor device, string sourcePath, string destinationPath)
        {
            return Try(delegate { Directory.Move(sourcePath, destinationPath); });
        }

        public bool CreateDirectory(DeviceDescriptor device, string path)
        {
            return Try(delegate { Directory.CreateDirectory(path); });
        }

        public bool DeleteDirectory(DeviceDescriptor device, string path)
        {
            return Try(delegate { Directory.Delete(path); });
        }

        /// <summary>
        /// Runs one file system change; false when the file system refuses it.
        /// </summary>
        private static bool Try(Action change)
        {
            try
            {
                change();
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        #endregion
    }
}
