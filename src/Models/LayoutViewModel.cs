/*
 * Bundles read-only portal settings and script settings for the page models; both are internal and
 * start as new instances.
 */
using WebPortal.Common.Models;

namespace WebPortal.Models
{
    public class LayoutViewModel
    {
        internal ReadOnlyWebPortalSettings WebPortalSettings { get; set; } = new ReadOnlyWebPortalSettings();
        internal JsSettings JsSettings { get; set; } = new JsSettings();
    }
}
