/*
 * Carries a multi-factor code with the domain, username, password, remember-me choice and layout;
 * the string fields start empty rather than null.
 */
namespace WebPortal.Models
{
    public class MultiFactorAuthViewModel
    {
        public string MfaCode { get; set; } = string.Empty;
        public string Domain { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public bool RememberMe { get; set; }
        public LayoutViewModel Layout { get; set; } = new LayoutViewModel();
    }
}
