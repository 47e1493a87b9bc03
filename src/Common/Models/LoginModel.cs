/*
 * Holds the sign-in form's fields; SessionPrelaunchHelper writes the whole object to JSON,
 * password included.
 */
namespace WebPortal.Common.Models
{
    public class LoginModel
    {
        public string Domain { get; set; }
        public string Password { get; set; }
        public bool RememberMe { get; set; }
        public string Username { get; set; }
    }
}
