/*
 * Signs a user in with forms authentication. The GET action shows an empty form. The POST action
 * checks the required fields and looks the account up through Repository.GetUserDetails. On a
 * match it sets a non-persistent auth cookie and redirects; otherwise it shows the form again with
 * an error.
 */
using System.Web.Mvc;
using System.Web.Security;
using FastPACSAdmin.DAL;
using FastPACSAdmin.Models;

namespace FastPACSAdmin.Controllers
{
  public class AccountController : Controller
  {
    public ActionResult Login()
    {
      return View(new User());
    }

    [HttpPost]
    public ActionResult Login(User user)
    {
      if (ModelState.IsValid)
      {
        var account = Repository.GetUserDetails(user);
        if (account != null)
        {
          FormsAuthentication.SetAuthCookie(account.Username, false);
          // Mono's GetRedirectUrl leaves out the defaultUrl setting when no page was asked for.
          return Redirect(Request.QueryString["ReturnUrl"] != null ? FormsAuthentication.GetRedirectUrl(account.Username, false) : FormsAuthentication.DefaultUrl);
        }
        ModelState.AddModelError("", "The user name or password is wrong.");
      }
      return View(user);
    }
  }
}
