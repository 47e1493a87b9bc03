using System.ComponentModel.DataAnnotations;

namespace WebPortal.Models
{
    public class LoginViewModel
    {
        /// <summary>
        /// The domain associated with username
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// Username used to login the user session
        /// </summary>
        [Required]
        public string Username { get; set; }

        /// <summary>
        /// password used to login the user session
        /// </summary>
        public string Password { get; set; }

        public bool RememberMe { get; set; }
    }
}
