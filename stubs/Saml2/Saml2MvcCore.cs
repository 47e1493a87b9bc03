// Stand-in for the members of ITfoxtec.Identity.Saml2.MvcCore that the portal calls: no registry
// here serves that package. The SAML work itself is done by the core package ITfoxtec.Identity.Saml2.
using System.Collections.Specialized;

namespace ITfoxtec.Identity.Saml2.MvcCore.Configuration
{
    public static class Saml2ApplicationBuilderExtensions
    {
        // The portal signs SAML users in with its own "Cookies" scheme, which UseAuthentication
        // already serves: nothing more to add to the pipeline.
        public static IApplicationBuilder UseSaml2(this IApplicationBuilder app)
        {
            return app;
        }
    }
}

namespace ITfoxtec.Identity.Saml2.MvcCore
{
    public static class HttpRequestExtensions
    {
        public static Http.HttpRequest ToGenericHttpRequest(this HttpRequest request)
        {
            var form = new NameValueCollection();
            if (request.HasFormContentType)
            {
                foreach (var field in request.Form)
                {
                    form.Add(field.Key, field.Value);
                }
            }
            var query = new NameValueCollection();
            foreach (var parameter in request.Query)
            {
                query.Add(parameter.Key, parameter.Value);
            }
            return new Http.HttpRequest { Method = request.Method, QueryString = request.QueryString.Value, Query = query, Form = form };
        }
    }
}
