/*
 * Holds the request id, numeric error code and layout settings for the error page, and turns the
 * code into a message.
 */
namespace WebPortal.Models
{
    public class ErrorViewModel
    {
        public string RequestId { get; set; }
        public int ErrorCode { get; set; }
        /// <summary>
        /// False for a null or empty id, so the page can leave the id out.
        /// </summary>
        public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);
        public LayoutViewModel Layout { get; set; } = new LayoutViewModel();

        public string GetErrorMessage()
        {
            // Only 400, 404 and 500 have their own text; any other code, including the default 0,
            // gets the generic message.
            return ErrorCode switch
            {
                400 => "Bad request",
                404 => "Page not found",
                500 => "Internal server error",
                _ => "An unexpected error occurred"
            };
        }
    }
}
