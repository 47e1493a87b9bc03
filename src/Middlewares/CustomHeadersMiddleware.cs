/*
 * Sets every header of the CustomHeaders configuration section on each response, before the rest
 * of the pipeline runs.
 */
namespace WebPortal.Middlewares
{
    /// <summary>
    /// Adds the headers of configuration section CustomHeaders to each response.
    /// </summary>
    public class CustomHeadersMiddleware
    {
        private readonly RequestDelegate next;
        private readonly List<IConfigurationSection> headers;

        public CustomHeadersMiddleware(RequestDelegate next, IConfiguration configuration)
        {
            this.next = next;
            // The headers are read once, when the middleware is constructed, so later
            // configuration changes are not applied.
            headers = configuration.GetSection("CustomHeaders").GetChildren().ToList();
        }

        public async Task InvokeAsync(HttpContext context)
        {
            foreach (var header in headers)
            {
                // Assignment replaces any header of the same name, and doing it before next means
                // it is set before the response starts.
                context.Response.Headers[header.Key] = header.Value;
            }

            await next(context);
        }
    }
}
