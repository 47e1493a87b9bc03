/*
 * Page model for the loading page, carrying only the shared layout settings.
 */
namespace WebPortal.Models
{
    public class LoadingPageViewModel
    {
        public LayoutViewModel Layout { get; set; } = new LayoutViewModel();
    }
}
