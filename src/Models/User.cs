/*
 * Login form data; the Required attributes make ModelState invalid when the user name or the
 * password is missing.
 */
using System.ComponentModel.DataAnnotations;

namespace FastPACSAdmin.Models
{
    public class User
    {
        [Required]
        public string Username { get; set; }
        public string Role { get; set; }
        [Required]
        public string Password { get; set; }
    }
}
