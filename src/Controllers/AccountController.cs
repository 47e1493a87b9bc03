/*
 * Runs sign-in and sign-out for the portal. GET Login shows the form only for the "Creative"
 * theme. POST Login passes SAML posts on, checks domain credentials or the development
 * credentials, and applies the admin-block and two-factor rules. It then issues the authentication
 * cookie and stores the credentials in session before redirecting to Home. AutoLogin and Windows
 * reach the same session keys by other routes, and Logout clears them before ending the cookie or
 * SAML sign-in.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SessionPrelaunch.Common;
using System.Net;
using System.Security.Claims;
using WebPortal.Common.Cache;
using WebPortal.Common.Helpers;
using WebPortal.Common.Langs;
using WebPortal.Common.Models;
using WebPortal.Common.Settings;
using WebPortal.Models;

namespace WebPortal.Controllers
{
    /// <summary>
    /// Every action is routed under Account, so the POST login URL is Account/Login and the
    /// automatic one is Account/AutoLogin.
    /// </summary>
    [Route("Account")]
    public class AccountController : Controller
    {
        private readonly IWebHostEnvironment env;
        private readonly ILogger<AccountController> logger;
        private readonly CustomSettings settings;

        /// <summary>
        /// Only settings.Value is kept, and it is read once here; it supplies the development
        /// domain and credentials used by POST Login.
        /// </summary>
        public AccountController(IWebHostEnvironment env, ILogger<AccountController> logger, IOptions<CustomSettings> settings)
        {
            this.env = env;
            this.logger = logger;
            this.settings = settings.Value;
        }

        [HttpGet("Login")]
        [AllowAnonymous]
        public IActionResult Login()
        {
            logger.LogDebug("Serving Login page (GET)...");
            // A visitor who already has an authenticated identity, from any scheme, goes straight
            // to Home instead of seeing the form.
            if (User.Identity != null && User.Identity.IsAuthenticated)
            {
                logger.LogDebug("User is already authenticated, redirecting to home page: {Username}", User.Identity.Name);
                return RedirectToAction("Index", "Home");
            }

            logger.LogDebug("User is not authenticated. Redirecting to login page.");

            var model = new LoginPageViewModel();
            // The theme comes from a freshly built model's layout settings, so it reflects portal
            // configuration rather than anything posted by the client.
            var theme = model.Layout.WebPortalSettings.Theme;

            // The comparison is exact and case-sensitive, so any theme other than "Creative"
            // redirects to the error page with id 400.
            if (!"Creative".Equals(theme))
            {
                return RedirectToAction("Home", "Error", new { id = (int)HttpStatusCode.BadRequest });
            }

            return View(model);
        }

        [HttpPost("AutoLogin")]
        [AllowAnonymous]
        public async Task<IActionResult> AutoLogin(LoginViewModel model)
        {
            // Only the bare LoginViewModel is bound here, so this wraps it in a page model with a
            // new layout and runs POST Login directly. That call checks this request's ModelState,
            // not a second binding.
            var loginModel = new LoginPageViewModel();
            loginModel.Layout = new LayoutViewModel();
            loginModel.Login = model;
            return await Login(loginModel);
        }

        [HttpPost("Login")]
        [AllowAnonymous]
        public async Task<IActionResult> Login(LoginPageViewModel model)
        {
            logger.LogDebug("Processing Login page (POST)...");

            // A SAML IdP may post its response to the login URL. The browser posts the form again
            // to the SAML assertion handler (307) before any model validation runs.
            if (HttpContext.Request.HasFormContentType
                && HttpContext.Request.Form.TryGetValue("SAMLResponse", out _))
            {
                logger.LogInformation("SAMLResponse received from form on POST Login page");
                return RedirectToActionPreserveMethod("AssertionConsumerService", "SamlAuth");
            }

            // Filling in the layout and its settings gives every View("Login", model) return below
            // a layout to render, even when the post carried none.
            model.Layout ??= new LayoutViewModel();
            if (model.Layout.WebPortalSettings == null)
            {
                model.Layout.WebPortalSettings = new ReadOnlyWebPortalSettings();
            }
            if (model.Layout.JsSettings == null)
            {
                model.Layout.JsSettings = new JsSettings();
            }
            if (!ModelState.IsValid)
            {
                return View("Login", model);
            }

            // With no domain given, development uses the configured DevDomain and any other
            // environment falls back to the server's machine name.
            if (string.IsNullOrEmpty(model.Login.Domain))
            {
                if (env.IsDevelopment())
                {
                    model.Login.Domain = settings.DevDomain;
                }
                else
                {
                    model.Login.Domain = Environment.MachineName;
                }
            }
            // Null username or password become empty strings, so the comparisons, the
            // CredentialHelper and the session writes below always receive strings.
            model.Login.Username ??= "";
            model.Login.Password ??= "";

            logger.LogInformation("Attempting login for user {Domain}\\{Username}", model.Login.Domain, model.Login.Username);

            // All three values must match exactly, and only in development. When they do, the ||
            // below skips ValidateCredentials, so isAdmin stays false.
            var devCreds = env.IsDevelopment() && settings.DevUsername.Equals(model.Login.Username) && settings.DevDomain.Equals(model.Login.Domain) && settings.DevPassword.Equals(model.Login.Password);

            var loginModel = new LoginModel
            {
                Domain = model.Login.Domain,
                Password = model.Login.Password,
                RememberMe = model.Login.RememberMe,
                Username = model.Login.Username,
            };
            var portalSettings = new ReadOnlyWebPortalSettings();
            // The setting is a string and counts only when it equals "true" exactly. It is passed
            // to CredentialHelper together with the submitted domain, username and password.
            var isWebCredentials = "true".Equals(portalSettings.IsWebCredentials.Value);
            var credentialHelper = new CredentialHelper(loginModel.Domain, loginModel.Username, loginModel.Password, isWebCredentials);
            var isAdmin = false;
            // ValidateCredentials returns whether the password is correct and sets isAdmin through
            // ref.
            var validPass = devCreds || credentialHelper.ValidateCredentials(ref isAdmin);

            // The ini is read on each login, and the admin block applies only when the Security
            // key noweb4admin is exactly "yes".
            var appControlIni = new AppControlIni();
            // isAdmin is set only for valid credentials, so an admin with a wrong password gets
            // the wrong-password message and a failure audit below.
            if (appControlIni.Data["Security"]["noweb4admin"] == "yes" & isAdmin)
            {
                logger.LogInformation("Admin cannot connect from the web portal");
                ModelState.AddModelError("", Lang.Translate("V18", "NoWebForAdmin"));
                return View("Login", model);
            }

            if (!validPass)
            {
                // One message covers both an unknown user and a wrong password, and the failure is
                // audited under the helper's DomainLogin.
                ModelState.AddModelError("", Lang.Translate("V18", "InvalidUsernameOrPassword"));
                FailureAudit.Write(credentialHelper.DomainLogin);
                return View("Login", model);
            }

            if (SessionPrelaunchSettings.IsEnabled())
            {
                // The credentials are saved on a background task that is not awaited, so sign-in
                // does not wait for it and any exception it throws is not seen here.
                _ = Task.Run(() =>
                {
                    SessionPrelaunchHelper.SaveCredentialsForSessionPrelaunch(loginModel);
                });
            }

            var twoFactorSettings = new TwoFactorSettings();
            // This flag is read only when two-factor is enabled. An invalid license, a user with
            // no configuration, or a group-lookup timeout clears it, and any other status keeps it
            // set.
            var requires2FA = true;
            if (twoFactorSettings.IsEnabled())
            {
                logger.LogDebug("MFA is enabled");

                var cacheManager = CacheManager.Current;
                if (!cacheManager.GetBooleanValue("IsLicenseValid"))
                {
                    logger.LogDebug("2FA license is invalid");
                    requires2FA = false;
                }
                else
                {
                    var enabledStatus = twoFactorSettings.GetEnabledStatus(credentialHelper.DomainLogin);
                    if (enabledStatus == EnabledStatus.NotConfigured)
                    {
                        logger.LogDebug("2FA authentication is disabled because not configured for user: " + credentialHelper.DomainLogin);
                        requires2FA = false;
                        // Users without two-factor configuration are refused outright when the
                        // setting disallows them, before any cookie is issued.
                        if (!twoFactorSettings.GetAllowNotConfiguredUsers())
                        {
                            ModelState.AddModelError("", Lang.Translate("V18", "NotConfiguredUsersAreNotAllowed"));
                            return View("Login", model);
                        }
                    }
                    else if (enabledStatus == EnabledStatus.Timeout)
                    {
                        logger.LogDebug("2FA is disabled for user because a timeout occurred when looking for groups: " + credentialHelper.DomainLogin);
                        requires2FA = false;
                    }
                }

                // The code-entry view is returned directly, so no cookie or session values are set
                // on this path.
                if (requires2FA)
                {
                    // redirect to Two-Factor Auth.
                    var mfaModel = new MultiFactorAuthViewModel()
                    {
                        Domain = credentialHelper.Domain,
                        Username = credentialHelper.Login,
                        MfaCode = string.Empty,
                        RememberMe = model.Login.RememberMe
                    };
                    return View("Views/MultiFactorAuth/Validate.cshtml", mfaModel);
                }
            }

            var days = 0;
            // The days value is filled in through ref. A positive count shows an expiry warning,
            // and zero or less is treated as already expired. TempData carries them over the
            // redirect to Home.
            if (PasswordExpirationHelper.DisplayPasswordExpirationAlert(credentialHelper.Domain, credentialHelper.Login, ref days))
            {
                // For example, days = 5 stores a warning for five days, while days = 0 or -3 marks
                // the password as expired.
                if (days > 0)
                {
                    TempData["IsPasswordExpired"] = false;
                    TempData["PasswordExpirationInDays"] = days;
                }
                else
                {
                    TempData["IsPasswordExpired"] = true;
                }
            }

            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.NameIdentifier, model.Login.Domain + @"\" + model.Login.Username),
                new Claim(ClaimTypes.Name, model.Login.Domain + @"\" + model.Login.Username),
                new Claim(ClaimTypes.Role, "User"),
                new Claim(ClaimTypes.AuthenticationMethod, "Cookies"),
            };
            var claimsIdentity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
            var claimsPrincipal = new ClaimsPrincipal(claimsIdentity);
            // IsPersistent follows RememberMe, so the cookie outlives the browser session only
            // when the box was ticked.
            await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, claimsPrincipal, new AuthenticationProperties { IsPersistent = model.Login.RememberMe });

            logger.LogInformation("User {Domain}\\{Username} signed in successfully.", model.Login.Domain, model.Login.Username);

            // AuthSource "Cookies" tells this sign-in apart from the Negotiate one set in Windows.
            // Code starts empty.
            HttpContext.Session.SetString("AuthSource", "Cookies");
            HttpContext.Session.SetString("Domain", model.Login.Domain);
            HttpContext.Session.SetString("Username", model.Login.Username);
            HttpContext.Session.SetString("Password", model.Login.Password);
            HttpContext.Session.SetString("RememberMe", model.Login.RememberMe.ToString());
            HttpContext.Session.SetString("Code", "");

            return RedirectToAction("Index", "Home");
        }


        /// <summary>
        /// [Authorize] means this runs only for an identity the server already authenticated. It
        /// fills the same session keys as POST Login, with AuthSource "Negotiate".
        /// </summary>
        [HttpGet("Windows")]
        [Authorize]
        public IActionResult Windows()
        {
            HttpContext.Session.SetString("AuthSource", "Negotiate");
            HttpContext.Session.SetString("RememberMe", "");
            HttpContext.Session.SetString("Code", "");
            ViewBag.Username = User.Identity?.Name;
            // The identity name is split into domain and username, and the stored password is
            // returned through the out parameters.
            WindowsCredential.Read(User.Identity?.Name, out string domain, out string username, out string password);
            HttpContext.Session.SetString("Domain", domain);
            HttpContext.Session.SetString("Username", username);
            HttpContext.Session.SetString("Password", password);
            return RedirectToAction("Index", "Home");
        }

        [HttpGet("Logout")]
        [HttpPost("Logout")]
        [Authorize]
        public async Task<IActionResult> Logout()
        {
            // Unauthenticated callers are sent to the application root without any session change.
            if (!User.Identity!.IsAuthenticated)
            {
                return Redirect(Url.Content("~/"));
            }

            logger.LogInformation("User {Username} is logging out.", User.Identity?.Name);

            // The session keeps the credentials of every sign-in, so it goes with the sign-out.
            // Negotiate has no sign-out of its own: clearing the session is all its logout does.
            HttpContext.Session.Clear();

            // Sign-in created the identity under
            // CookieAuthenticationDefaults.AuthenticationScheme, whose value is "Cookies", so this
            // match finds cookie sign-ins.
            if (User.Identity.AuthenticationType == "Cookies")
            {
                await HttpContext.SignOutAsync("Cookies");
            }
            else if (User.Identity?.AuthenticationType == "saml2")
            {
                logger.LogDebug("Redirecting to SAML logout endpoint.");
                return RedirectToAction("SingleLogout", "SamlAuth");
            }

            // Negotiate and any other authentication type fall through to the logout view.
            return View();
        }

        /// <summary>
        /// This page allows anonymous access, so it can be shown to any visitor who is refused
        /// access.
        /// </summary>
        [HttpGet("AccessDenied")]
        [AllowAnonymous]
        public IActionResult AccessDenied()
        {
            return View();
        }

    }
}
