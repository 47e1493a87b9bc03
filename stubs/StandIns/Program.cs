// Stand-in, on loopback, for two servers that the portal talks to and that this machine has not:
// the local server-choice service of Remote Access (GET /api/servers/choose) and a SAML2 identity
// provider (/saml/metadata, /saml/login, /saml/logout). Start: dotnet StandIns.dll --urls http://127.0.0.1:5081
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Security;
using System.Text.Json;
using System.Web;
using IniParser;
using ITfoxtec.Identity.Saml2;
using ITfoxtec.Identity.Saml2.Schemas;
using ITfoxtec.Identity.Saml2.Schemas.Metadata;
using Microsoft.IdentityModel.Tokens.Saml2;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

// The servers that each user may reach, narrowed to the names asked for; [] when none.
app.MapGet("/api/servers/choose", (string username, string servernames) =>
{
    var parser = new FileIniDataParser();
    parser.Parser.Configuration.CaseInsensitive = true;
    var servers = parser.ReadFile(Path.Combine(AppContext.BaseDirectory, "servers.ini"));
    var names = (servernames ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries);
    var allowed = servers.Sections.ContainsSection(username ?? "") ? servers[username] : new IniParser.Model.KeyDataCollection();
    var chosen = allowed.Where(server => names.Length == 0 || names.Contains(server.KeyName, StringComparer.OrdinalIgnoreCase))
        .Select(server => new { Name = server.KeyName, Uri = server.Value });
    return Results.Text(JsonSerializer.Serialize(chosen), "application/json");
});

// The identity provider signs with a certificate made at start, which its metadata publishes.
var certificate = new CertificateRequest("CN=Stand-in IdP", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
    .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
var config = new Saml2Configuration
{
    Issuer = "urn:standin-idp",
    SigningCertificate = certificate,
    CertificateValidationMode = X509CertificateValidationMode.None,
    RevocationMode = X509RevocationMode.NoCheck,
};
var portalIssuer = app.Configuration["PortalIssuer"] ?? "urn:webportal";
var portalAcs = app.Configuration["PortalAcs"] ?? "http://localhost:81/SamlAuth/AssertionConsumerService";

app.MapGet("/saml/metadata", (HttpRequest request) =>
{
    var baseUrl = $"{request.Scheme}://{request.Host}/saml/";
    var entityDescriptor = new EntityDescriptor(config, false)
    {
        IdPSsoDescriptor = new IdPSsoDescriptor
        {
            SigningCertificates = new[] { certificate },
            SingleSignOnServices = new[] { new SingleSignOnService { Binding = ProtocolBindings.HttpRedirect, Location = new Uri(baseUrl + "login") } },
            SingleLogoutServices = new[] { new SingleLogoutService { Binding = ProtocolBindings.HttpRedirect, Location = new Uri(baseUrl + "logout") } },
        },
    };
    return Results.Content(new Saml2Metadata(entityDescriptor).CreateMetadata().ToXml(), "application/xml");
});

// Signs a response for the user (its name, and a "password" claim when one is given) and returns the form
// that posts it to the portal.
app.MapGet("/saml/login", (string user, string password = null) =>
{
    var claims = new List<Claim> { new Claim(ClaimTypes.NameIdentifier, user), new Claim(ClaimTypes.Name, user) };
    if (!string.IsNullOrEmpty(password))
    {
        claims.Add(new Claim("password", password));
    }
    var response = new Saml2AuthnResponse(config)
    {
        Destination = new Uri(portalAcs),
        Status = Saml2StatusCodes.Success,
        NameId = new Saml2NameIdentifier(user),
        SessionIndex = Guid.NewGuid().ToString(),
        ClaimsIdentity = new ClaimsIdentity(claims),
    };
    response.CreateSecurityToken(portalIssuer, subjectConfirmationLifetime: 5, issuedTokenLifetime: 60);
    return Results.Content(new Saml2PostBinding().Bind(response).PostContent, "text/html");
});

// Single logout: reads the portal's logout request.
app.MapGet("/saml/logout", (HttpRequest request) =>
{
    var logoutRequest = new Saml2LogoutRequest(config);
    var genericRequest = new ITfoxtec.Identity.Saml2.Http.HttpRequest { Method = "GET", QueryString = request.QueryString.Value, Query = HttpUtility.ParseQueryString(request.QueryString.Value ?? "") };
    new Saml2RedirectBinding().ReadSamlRequest(genericRequest, logoutRequest);
    return Results.Text($"Signed out {logoutRequest.NameId?.Value} from the identity provider.");
});

app.Run();
