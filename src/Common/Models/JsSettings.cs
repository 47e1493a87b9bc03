/*
 * A model type with no members, so its instances hold no settings of their own.
 */
namespace WebPortal.Common.Models
{
    public class JsSettings
    {
    }
}
