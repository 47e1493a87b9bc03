/*
 * Ends a SAML2 sign-in and starts a single logout. AssertionConsumerService reads the identity
 * provider's posted response and checks its status, then its signature and audience. It then signs
 * the user in with the cookie scheme and stores the split login, and an optional password claim,
 * in session. SingleLogout drops the cookie and sends the browser to the identity provider with a
 * logout request built from the current user.
 */
using System.Security.Claims;
using ITfoxtec.Identity.Saml2;
using ITfoxtec.Identity.Saml2.MvcCore;
using ITfoxtec.Identity.Saml2.Schemas;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using WebPortal.Common.Helpers;
using WebPortal.Models;

namespace WebPortal.Controllers
{
    [Route("SamlAuth")]
    public class SamlAuthController : Controller
    {
        private readonly ILogger<SamlAuthController> logger;
        private readonly Saml2Configuration config;
        private readonly CustomSettings settings;

        public SamlAuthController(ILogger<SamlAuthController> logger, Saml2Configuration config, IOptions<CustomSettings> settings)
        {
            this.logger = logger;
            this.config = config;
            this.settings = settings.Value;
        }

        [HttpPost("AssertionConsumerService")]
        [AllowAnonymous]
        public async Task<IActionResult> AssertionConsumerService()
        {
            var binding = new Saml2PostBinding();
            var response = new Saml2AuthnResponse(config);
            var genericRequest = Request.ToGenericHttpRequest();
            // ReadSamlResponse only parses the response. Its status is checked before Unbind
            // validates, so a failed status returns 401 without validation.
            binding.ReadSamlResponse(genericRequest, response);
            if (response.Status != Saml2StatusCodes.Success)
            {
                logger.LogWarning("SAML response status: {Status}", response.Status);
                return Unauthorized();
            }
            try
            {
                // Checks the signature against the IdP's certificates and the audience.
                binding.Unbind(genericRequest, response);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "The SAML response is not valid.");
                return Unauthorized();
            }

            var claims = response.ClaimsIdentity.Claims.ToList();
            // The NameID is added as a Name claim. If the response already has a Name claim, that
            // earlier claim stays the identity's Name, because Name takes the first match.
            claims.Add(new Claim(ClaimTypes.Name, response.NameId.Value));
            // AuthenticationType "saml2" lets Logout send this user to single logout.
            await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(new ClaimsIdentity(claims, "saml2")));

            // NameID CORP\alice gives domain CORP and user alice, and alice@CORP gives the same. A
            // bare alice leaves the domain empty.
            WindowsCredential.Read(response.NameId.Value, out var domain, out var username, out _);
            // The password comes only from the claim that UseSamlPasswordClaim names. If the
            // setting is unset or the claim is absent, it is null and is stored below as an empty
            // string.
            var password = string.IsNullOrEmpty(settings.UseSamlPasswordClaim) ? null : response.ClaimsIdentity.FindFirst(settings.UseSamlPasswordClaim)?.Value;
            logger.LogInformation("User {Name} signed in through SAML2.", response.NameId.Value);

            HttpContext.Session.SetString("AuthSource", "saml2");
            HttpContext.Session.SetString("Domain", domain);
            HttpContext.Session.SetString("Username", username);
            HttpContext.Session.SetString("Password", password ?? "");
            // RememberMe and Code are set to empty strings, which replaces any values that an
            // earlier sign-in left in this session.
            HttpContext.Session.SetString("RememberMe", "");
            HttpContext.Session.SetString("Code", "");

            return RedirectToAction("Index", "Home");
        }

        [HttpGet("SingleLogout")]
        public async Task<IActionResult> SingleLogout()
        {
            // The logout request is built from User before sign-out, while the principal still
            // holds the claims of its SAML sign-in.
            var logoutRequest = new Saml2LogoutRequest(config, User);
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            var binding = new Saml2RedirectBinding();
            // Bind puts the logout request into the query of RedirectLocation, and the browser
            // follows that location to the identity provider.
            binding.Bind(logoutRequest);
            return Redirect(binding.RedirectLocation.OriginalString);
        }
    }
}
