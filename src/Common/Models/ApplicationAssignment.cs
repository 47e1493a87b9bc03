/*
 * An empty model type that declares no members, so its instances carry no data.
 */
namespace WebPortal.Common.Models
{
    public class ApplicationAssignment
    {
    }
}
