using System;

namespace Encore.MediaController.Common
{
    /// <summary>
    /// One property of a properties file: its name in the library, its key in the file and the
    /// type its value must parse to.
    /// </summary>
    public class MCProperty
    {
        private readonly MCDevicePropertyNames _mcDevicePropertyName;
        private readonly string _name;
        private readonly Type _propertyType;

        public MCProperty(MCDevicePropertyNames mcDevicePropertyName, string name, Type propertyType)
        {
            _mcDevicePropertyName = mcDevicePropertyName;
            _name = name;
            _propertyType = propertyType;
        }

        public MCDevicePropertyNames MCDevicePropertyName
        {
            get { return _mcDevicePropertyName; }
        }

        /// <summary>
        /// The key in the properties file; null for a value read by position from a group.
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        public Type PropertyType
        {
            get { return _propertyType; }
        }
    }
}
