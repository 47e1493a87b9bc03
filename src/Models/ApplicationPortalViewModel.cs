/*
 * Carries the data for the application portal page: shared layout settings, applications grouped
 * by category and as one flat list, the selected category and a plugin-download flag.
 */
using System.Collections.Generic;
using WebPortal.Common.GatewayClientApi;
using WebPortal.Common.Models;

namespace WebPortal.Models
{
    public class ApplicationPortalViewModel
    {
        public LayoutViewModel Layout { get; set; } = new LayoutViewModel();
        public List<ApplicationCategory> Categories { get; set; } = new List<ApplicationCategory>();
        public List<ApplicationAssignment> AllApplications { get; set; } = new List<ApplicationAssignment>();
        /// <summary>
        /// Null unless set; nothing here checks that it names an entry in Categories.
        /// </summary>
        public string SelectedCategory { get; set; }
        public bool ShowRemoteAppPluginDownload { get; set; }
    }
}
