/*
 * Holds a configuration string and an id, both null until set.
 */
namespace WebPortal.Models
{
    public class RemoteAppPayload
    {
        public string Configuration { get; set; }
        public string Id { get; set; }
    }
}
