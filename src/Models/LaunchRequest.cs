namespace WebPortal.Models
{
    /// <summary>
    /// Send a request to launch an application defined in AppList and including :
    /// - a section name which relates to the organizational unit (ie company name),
    /// - a unique id which relates to the name of the application.
    /// </summary>
    public class LaunchRequest
    {
        /// <summary>
        /// Organizational unit that holds the application.
        /// </summary>
        public string SectionName { get; set; }
        /// <summary>
        /// Identifies the application within its section.
        /// </summary>
        public string ApplicationName { get; set; }
        public string AccessMode { get; set; }
    }
}
