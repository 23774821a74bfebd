/*
 * Abstracts how readers find their cards and reach the files on them. DirectCommunicator
 * implements it with System.IO, and SCReader holds it for presence checks and raw image access.
 */
using System;
using System.Collections.Generic;
using Encore.MediaController.Common;

namespace Encore.MediaController.HardwareLogic
{
    /// <summary>
    /// Reaches the connected readers and the files on their cards. Each file member takes the
    /// device first; paths are full paths.
    /// </summary>
    public interface IMediaControllerCommunicator
    {
        /// <summary>
        /// Descriptors are compared by value, so one reader listed by two polls counts as the same
        /// reader.
        /// </summary>
        List<DeviceDescriptor> GetConnectedDevices();

        DeviceStatus GetMediaStatus(DeviceDescriptor device);

        bool DoesDirectoryExist(DeviceDescriptor device, string path);

        bool DoesFileExist(DeviceDescriptor device, string path);

        string[] ListFiles(DeviceDescriptor device, string path);

        string[] ListFiles(DeviceDescriptor device, string path, string filter);

        string[] ListDirectories(DeviceDescriptor device, string path);

        string[] ListDirectories(DeviceDescriptor device, string path, string filter);

        byte[] ReadFile(DeviceDescriptor device, string path);

        /// <summary>
        /// In DirectCommunicator, the members that change files return false when the file system
        /// throws an IO or access exception, while reads and listings let exceptions through.
        /// </summary>
        bool WriteFile(DeviceDescriptor device, string path, byte[] data);

        bool DeleteFile(DeviceDescriptor device, string path);

        bool MoveFile(DeviceDescriptor device, string sourcePath, string destinationPath);

        bool MoveDirectory(DeviceDescriptor device, string sourcePath, string destinationPath);

        bool CreateDirectory(DeviceDescriptor device, string path);

        bool DeleteDirectory(DeviceDescriptor device, string path);

        DateTime GetLastFileWriteTime(DeviceDescriptor device, string path);
    }
}
