namespace Styx.Configuration
{
    /// <summary>
    /// Provides configuration information about service
    /// </summary>
    public static class ServiceConfig
    {
        /// <summary>
        /// Gets service name.
        /// </summary>
        public static string ServiceName
        {
            // Null until a service section supplies a name element.
            get { return _name; }
            internal set { _name = value; }
        }

        /// <summary>
        /// Gets instance name.
        /// </summary>
        public static string InstanceName
        {
            get { return _instance; }
            internal set { _instance = value; }
        }

        private static string _name = null;
        /// <summary>
        /// Stays "Default" unless the service section has an instance element.
        /// </summary>
        private static string _instance = "Default";
    }
}
