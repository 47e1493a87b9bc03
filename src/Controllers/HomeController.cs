/*
 * Serves the home page view. It logs the signed-in name at Debug level, and that name may be null.
 */
using Microsoft.AspNetCore.Mvc;

namespace WebPortal.Controllers
{
    public class HomeController : Controller
    {
        private readonly ILogger<HomeController> logger;

        public HomeController(ILogger<HomeController> logger)
        {
            this.logger = logger;
        }

        public IActionResult Index()
        {
            logger.LogDebug("Serving Home page for {Username}", User.Identity?.Name);
            return View();
        }
    }
}
