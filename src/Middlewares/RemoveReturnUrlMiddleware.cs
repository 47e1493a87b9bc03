/*
 * Removes ReturnUrl, in any letter case, from the query. It redirects to the same path with the
 * other parameters kept, and any other request passes through.
 */
namespace WebPortal.Middlewares
{
    /// <summary>
    /// Redirects a request whose query holds ReturnUrl to the same URL without it.
    /// </summary>
    public class RemoveReturnUrlMiddleware
    {
        private readonly RequestDelegate next;

        public RemoveReturnUrlMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var query = context.Request.Query;
            if (query.Keys.Any(IsReturnUrl))
            {
                // /Account/Login?returnUrl=%2F&lang=en redirects to /Account/Login?lang=en, and
                // that second request then passes through.
                var rest = QueryString.Create(query.Where(parameter => !IsReturnUrl(parameter.Key)));
                context.Response.Redirect(context.Request.PathBase + context.Request.Path + rest);
                // Next is not called, so the redirect ends this request.
                return;
            }

            await next(context);
        }

        private static bool IsReturnUrl(string key)
        {
            return "ReturnUrl".Equals(key, StringComparison.OrdinalIgnoreCase);
        }
    }
}
