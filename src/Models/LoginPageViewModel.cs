/*
 * Combines the login form fields with layout settings; both start as new instances.
 */
namespace WebPortal.Models
{
    public class LoginPageViewModel
    {
        public LoginViewModel Login { get; set; } = new LoginViewModel();
        public LayoutViewModel Layout { get; set; } = new LayoutViewModel();
    }
}
