namespace Encore.MediaController.Common
{
    /// <summary>
    /// Names one connected reader. It is a dictionary key and is compared across polls, so two
    /// descriptors with the same values are equal.
    /// </summary>
    public class DeviceDescriptor
    {
        #region Properties

        /// <summary>
        /// The reader's name: the root of an SD card, or the raw image of a SCSI card.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// True when the card is reached through a file system.
        /// </summary>
        public bool HasFileSystem { get; set; }

        /// <summary>
        /// How the reader reaches its card.
        /// </summary>
        public MCTransportTypes DeviceType { get; set; }

        #endregion

        #region Equality

        public override bool Equals(object obj)
        {
            DeviceDescriptor other = obj as DeviceDescriptor;
            if (other == null)
            {
                return false;
            }
            return Name == other.Name
                && HasFileSystem == other.HasFileSystem
                && DeviceType == other.DeviceType;
        }

        public override int GetHashCode()
        {
            int hash = (Name == null) ? 0 : Name.GetHashCode();
            hash = (hash * 31) + HasFileSystem.GetHashCode();
            return (hash * 31) + DeviceType.GetHashCode();
        }

        #endregion
    }
}
