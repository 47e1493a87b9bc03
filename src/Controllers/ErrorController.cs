/*
 * Renders the shared Error view for anonymous requests, with a status code and the current
 * request's trace identifier.
 */
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WebPortal.Models;

namespace WebPortal.Controllers
{
    [AllowAnonymous]
    public class ErrorController : Controller
    {
        private readonly ILogger<ErrorController> logger;

        public ErrorController(ILogger<ErrorController> logger)
        {
            this.logger = logger;
        }

        // /Error, where the exception handler sends a failed request.
        public IActionResult Index()
        {
            // This always reports 500, since the action is given no status of its own.
            return Home((int)HttpStatusCode.InternalServerError);
        }

        // /Error/Home/{id}
        public IActionResult Home(int id)
        {
            // The id comes from the route as given and is passed to the view unchecked, so any
            // integer can appear as the code.
            logger.LogDebug("Serving Error page for code {Code}", id);
            return View("Error", new ErrorViewModel { ErrorCode = id, RequestId = HttpContext.TraceIdentifier });
        }
    }
}
