namespace Encore.MediaController.Common
{
    /// <summary>
    /// One setting to write to a card.
    /// </summary>
    public class Setting
    {
        /// <summary>
        /// What kind of setting this is.
        /// </summary>
        public MediaControllerSettingType Type { get; set; }

        /// <summary>
        /// The configuration ID, which names the setting file (for example 5 gives use.005).
        /// </summary>
        public int ConfigID { get; set; }

        /// <summary>
        /// True when the device applies the setting once ("use" file), false when it keeps it
        /// ("reuse" file).
        /// </summary>
        public bool UseOnce { get; set; }

        /// <summary>
        /// The setting's bytes.
        /// </summary>
        public byte[] Value { get; set; }
    }
}
