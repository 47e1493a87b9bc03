/*
 * Starts the web portal as a Windows-hosted ASP.NET Core app, after log4net is set up and the
 * install and edition checks pass. Requests get Windows (Negotiate) or cookie sign-in through a
 * policy scheme whose selector looks at the form body, the path and the client and server
 * addresses. SAML2 settings come from configuration and the identity provider's metadata, and are
 * built once on first use. Static folders are served before authentication, so they need no login.
 * Every other endpoint requires an authenticated user through the fallback policy.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using ITfoxtec.Identity.Saml2;
using ITfoxtec.Identity.Saml2.MvcCore.Configuration;
using ITfoxtec.Identity.Saml2.Schemas.Metadata;
using ITfoxtec.Identity.Saml2.Util;
using log4net.Config;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using WebPortal.Common.Extensions;
using WebPortal.Common.Helpers;
using WebPortal.Middlewares;
using WebPortal.Models;
using WebPortal.Services;
using Microsoft.AspNetCore.Mvc.Controllers;

using ILog = log4net.ILog;
using LogManager = log4net.LogManager;

// log4net is configured before the try block, so the startup checks below and the fatal handler
// can already write to it.
var configFilePath = "log4net.config";

// setup log4net
XmlConfigurator.Configure(new FileInfo(configFilePath));

// initialize app startup logger
ILog log = LogManager.GetLogger("Startup");

try
{
    // Negotiate authentication and the Windows service host below depend on Windows, so other
    // platforms stop here.
    if (!OperatingSystem.IsWindows())
    {
        throw new PlatformNotSupportedException("The Web Application Portal is only supported on Windows.");
    }

    if (string.IsNullOrWhiteSpace(Product.InstallPath))
    {
        throw new ApplicationException("The Web Application Portal requires an installation of Remote Access.");
    }

    // The error is logged here with its reason, and the generic exception is then logged again as
    // fatal by the outer catch.
    if (Product.IsRemoteWork())
    {
        log.Error("Remote Work is not supported anymore. Please use Remote Access instead.");
        throw new ApplicationException("The Web Application Portal is not supported by this product.");
    }

    // A Windows service starts with the system directory as its working directory, so content is
    // rooted at the binary folder there; null keeps the default for console runs.
    var options = new WebApplicationOptions
    {
        Args = args,
        ContentRootPath = WindowsServiceHelpers.IsWindowsService() ? AppContext.BaseDirectory : null
    };

    var builder = WebApplication.CreateBuilder(options);

    log.Info($"Starting {Product.Name} Web Portal, Version {Product.Version}");

    // configure settings
    builder.Services.Configure<CustomSettings>(builder.Configuration.GetSection("CustomSettings"));
 

    // configure authentication
    builder.Services.AddAuthentication(options =>
        {
            // When running on intranet the user is authenticated using Windows Authentication.
            // When running on internet the user is authenticated using the form (cookie authentication).
            options.DefaultScheme = "FallbackScheme";
        })
        .AddPolicyScheme("FallbackScheme", "Windows or Cookie", options =>
        {
            // Runs on every request and checks in order: a posted SAML response, the explicit
            // Windows path, loopback when enabled, then domain trust together with network
            // location. Anything not matched falls through to cookies.
            options.ForwardDefaultSelector = context =>
            {
                try
                {
                    var customSettings = context.RequestServices.GetRequiredService<IOptions<CustomSettings>>().Value;

                    // used for federated authentication, e.g. Azure AD
                    if (context.Request.HasFormContentType && context.Request.Form.TryGetValue("SAMLResponse", out _))
                    {
                        // Checking HasFormContentType first means the body is read as a form only
                        // for form posts. A SAML response is always handled under the cookie
                        // scheme, whatever network it came from.
                        return "Cookies";
                    }

                    if (context.Request.Path.StartsWithSegments("/Account/Windows", StringComparison.OrdinalIgnoreCase))
                    {
                        log.Debug("Using Negotiate authentication.");
                        return "Negotiate";
                    }

                    var remoteIp = context.Connection.RemoteIpAddress;

                    if (remoteIp is not null && remoteIp.IsIPv4MappedToIPv6)
                    {
                        remoteIp = remoteIp.MapToIPv4();
                    }

                    if (customSettings.EnableAutoWindowsAuthenticationOnLocalhost)
                    {
                        if (IPAddress.IsLoopback(remoteIp))
                        {
                            log.Debug("Remote IP is loopback, using Negotiate authentication.");
                            return "Negotiate";
                        }
                    }

                    var isPrivateRemote = remoteIp.IsPrivate();

                    var localIp = context.Connection.LocalIpAddress;

                    if (localIp is not null && localIp.IsIPv4MappedToIPv6)
                    {
                        localIp = localIp.MapToIPv4();
                    }

                    // A loopback client counts as being in the same subnet even when the local
                    // address check would not match it.
                    var isInSameSubnet = IPAddress.IsLoopback(remoteIp) || localIp.IsInSameSubnet(remoteIp);

                    // All four conditions must hold. For example, a private client in the server's
                    // own subnet still gets cookie sign-in if the machine is not trusted by its
                    // domain.
                    if (DomainHelper.IsDomainJoined && DomainHelper.IsWorkstationTrustedByDomain && isPrivateRemote && isInSameSubnet)
                    {
                        log.Debug("Using Negotiate authentication for domain-joined and trusted workstation.");
                        return "Negotiate";
                    }

                    return "Cookies";
                }
                catch (Exception ex)
                {
                    log.Error("An error occurred while selecting the authentication scheme.", ex);
                    // The exception is rethrown after logging, so the request fails rather than
                    // getting a default scheme.
                    throw;
                }
            };
        })
        .AddCookie("Cookies", options =>
        {
            options.LoginPath = "/Account/Login";
            options.LogoutPath = "/Account/Logout";
            options.AccessDeniedPath = "/Account/AccessDenied";
            // Twenty minutes with sliding expiration means the cookie is reissued on activity, so
            // only twenty idle minutes end the sign-in.
            options.ExpireTimeSpan = TimeSpan.FromMinutes(20);
            options.SlidingExpiration = true;
        })
        .AddNegotiate("Negotiate", options =>
        {
            // Keeps the Kerberos credentials of the Negotiate scheme.
            options.PersistKerberosCredentials = true;
        });

    // configure authorization
    builder.Services.AddAuthorization(options =>
    {
        // Set the fallback policy to the default policy
        options.FallbackPolicy = options.DefaultPolicy;
    });

    // Sends every login redirect of the "Cookies" scheme to a fixed path and every return redirect
    // to /Home/Index, so any ReturnUrl query value is ignored.
    builder.Services.Configure<CookieAuthenticationOptions>(CookieAuthenticationDefaults.AuthenticationScheme, options =>
    {
        // This named configuration targets the "Cookies" scheme registered above and runs after
        // AddCookie's own setup when the options are first built.
        try
        {
            log.Debug("Configure Application Cookie events...");
            options.Events.OnRedirectToLogin = context =>
            {
                context.Response.Redirect("/Account/Login");
                return Task.CompletedTask;
            };

            options.Events.OnRedirectToReturnUrl = context =>
            {
                context.Response.Redirect("/Home/Index");
                return Task.CompletedTask;
            };
        }
        catch (Exception ex)
        {
            log.Error("An error occurred while configuring Application Cookie events.", ex);
            throw;
        }
    });

    // Add services to the container.
	builder.Services.AddRazorPages();

    // The plain registration provides the IHttpClientFactory that the SAML2 factory below uses to
    // fetch metadata. The second line registers a typed client for the local API service.
    builder.Services.AddHttpClient();
    builder.Services.AddHttpClient<ILocalApiService, LocalApiService>();

    // configure SAML2
    builder.Services.AddSingleton(serviceProvider =>
    {
        // As a singleton factory, this runs the first time Saml2Configuration is resolved, not at
        // startup. The blocking metadata download and any certificate error therefore surface on
        // that first request.
        try
        {
            log.Debug("Configure SAML2...");
            var configuration = serviceProvider.GetRequiredService<IConfiguration>();
            var httpClientFactory = serviceProvider.GetRequiredService<IHttpClientFactory>();
            var config = new Saml2Configuration();

            configuration.GetSection("Saml2").Bind(config);
            // Adds the portal's own issuer as an accepted audience for incoming assertions.
            config.AllowedAudienceUris.Add(config.Issuer);

            // A signing file is used only when a password is also set, and it is resolved against
            // the binary folder. Otherwise a thumbprint is looked up in the local machine's
            // personal store, and with neither set no signing certificate is assigned.
            if (!string.IsNullOrWhiteSpace(builder.Configuration["Saml2:SigningCertificateFile"]) && !string.IsNullOrEmpty(builder.Configuration["Saml2:SigningCertificatePassword"]))
            {
                var certificateFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, builder.Configuration["Saml2:SigningCertificateFile"]);
                config.SigningCertificate = CertificateUtil.Load(certificateFile, builder.Configuration["Saml2:SigningCertificatePassword"]);
            }
            else if (!string.IsNullOrWhiteSpace(builder.Configuration["Saml2:SigningCertificateThumbprint"]))
            {
                config.SigningCertificate = CertificateUtil.Load(StoreName.My, StoreLocation.LocalMachine, X509FindType.FindByThumbprint, builder.Configuration["Saml2:SigningCertificateThumbprint"]);
            }

            if (!string.IsNullOrWhiteSpace(builder.Configuration["Saml2:SignatureValidationCertificateFile"]))
            {
                var certificateFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, builder.Configuration["Saml2:SignatureValidationCertificateFile"]);
                config.SignatureValidationCertificates.Add(CertificateUtil.Load(certificateFile));
            }

            var entityDescriptor = new EntityDescriptor();

            // The download is awaited synchronously with Wait, and the address must be present
            // because new Uri throws on null.
            entityDescriptor.ReadIdPSsoDescriptorFromUrlAsync(httpClientFactory, new Uri(builder.Configuration["Saml2:IdPMetadata"])).Wait();

            if (config.SingleSignOnDestination == null)
            {
                // Configured destinations take precedence, and only missing ones are filled from
                // the first endpoint the metadata lists. First throws if the metadata lists none.
                config.SingleSignOnDestination= entityDescriptor.IdPSsoDescriptor.SingleSignOnServices.First().Location;
            }

            if (config.SingleLogoutDestination == null)
            {
                config.SingleLogoutDestination = entityDescriptor.IdPSsoDescriptor.SingleLogoutServices.First().Location;
            }

            if (config.SignatureValidationCertificates == null || config.SignatureValidationCertificates.Count == 0)
            {
                // The metadata's signing certificates are used only when no validation certificate
                // file was configured.
                config.SignatureValidationCertificates.AddRange(entityDescriptor.IdPSsoDescriptor.SigningCertificates);
            }

            return config;
        }
        catch (Exception ex)
        {
            log.Error("An error occurred while configuring SAML2.", ex);
            throw;
        }
    });

    builder.Services.AddDistributedMemoryCache();

    builder.Services.AddSession(options =>
    {
        // Session state lives in the in-memory distributed cache registered above, so it is lost
        // when the process restarts. It ends after six idle hours.
        options.IdleTimeout = TimeSpan.FromHours(6);
        options.Cookie.HttpOnly = true;
        // Because the portal listens on plain HTTP, the session cookie follows the request and is
        // not marked secure there.
        options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
        options.Cookie.IsEssential = true;
    });

    builder.WebHost.UseKestrel(options =>
    {
        try
        {
            log.Debug("Configure Kestrel server...");

            log.Info("Running in Remote Access mode, using HTTP (81) only.");

            // Port 81 on all interfaces is the only endpoint configured here.
            options.ListenAnyIP(81);

            // check if HTML5service.exe is running
            var isRemoteAccessRunning = System.Diagnostics.Process.GetProcessesByName("HTML5service").Length > 0;

            if (!isRemoteAccessRunning)
            {
                log.Warn("Remote Access web server is not forwarding requests from the web portal.");
            }
        }
        catch (Exception ex)
        {
            log.Error("An error occurred while configuring Kestrel.", ex);
            throw;
        }
    });

    // The service name is applied when running under the service control manager. A console run is
    // not affected.
    builder.Host.UseWindowsService(configure => configure.ServiceName = "Web Portal Service");

    // Default providers are removed so framework logs go only to log4net, through the same file as
    // the startup logger.
    builder.Logging.ClearProviders();
    builder.Logging.AddLog4Net(configFilePath);

    log.Debug("Build Application...");
    var app = builder.Build();

    if (!app.Environment.IsDevelopment())
    {
        app.UseExceptionHandler("/Error");
        app.UseHsts();
    }

    // Static file handlers come before authentication and authorization, so files they match are
    // returned without sign-in.
    app.UseStaticFiles();

    // PhysicalFileProvider needs an existing folder, so the web root is mapped only when it
    // exists. The same root is served at "/" and at "/www".
    if (Directory.Exists(Product.WebRootPath))
    {
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Product.WebRootPath),
            RequestPath = new PathString("")
        });

        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Product.WebRootPath),
            RequestPath = new PathString("/www")
        });

        // /ConnectionClient
        if (Directory.Exists(Path.Combine(Product.WebRootPath, "ConnectionClient")))
        {
            // Each subfolder is mapped to its own path only if it exists, which avoids a provider
            // error for absent folders.
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.Combine(Product.WebRootPath, "ConnectionClient")),
                RequestPath = new PathString("/ConnectionClient")
            });
        }

        // /download5
        if (Directory.Exists(Path.Combine(Product.WebRootPath, "download5")))
        {
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.Combine(Product.WebRootPath, "download5")),
                RequestPath = new PathString("/download5")
            });
        }

        // /print5
        if (Directory.Exists(Path.Combine(Product.WebRootPath, "print5")))
        {
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.Combine(Product.WebRootPath, "print5")),
                RequestPath = new PathString("/print5")
            });
        }

        // /prints
        if (Directory.Exists(Path.Combine(Product.WebRootPath, "prints")))
        {
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.Combine(Product.WebRootPath, "prints")),
                RequestPath = new PathString("/prints")
            });
        }

        // /RemoteAppClient
        if (Directory.Exists(Path.Combine(Product.WebRootPath, "RemoteAppClient")))
        {
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.Combine(Product.WebRootPath, "RemoteAppClient")),
                RequestPath = new PathString("/RemoteAppClient")
            });
        }

        // /software
        if (Directory.Exists(Path.Combine(Product.WebRootPath, "software")))
        {
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.Combine(Product.WebRootPath, "software")),
                RequestPath = new PathString("/software")
            });
        }

        // /templates
        if (Directory.Exists(Path.Combine(Product.WebRootPath, "templates")))
        {
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.Combine(Product.WebRootPath, "templates")),
                RequestPath = new PathString("/templates")
            });
        }
    }

    app.UseRouting();

    // Authentication must run before authorization so the fallback policy sees the user chosen by
    // the policy scheme.
    app.UseAuthentication();
    app.UseSaml2();
    app.UseAuthorization();

    // These run after authorization, so a request that authorization rejects does not reach them.
    app.UseMiddleware<RemoveReturnUrlMiddleware>();
    app.UseMiddleware<CustomHeadersMiddleware>();

    app.MapRazorPages();
 
    app.UseSession();

    app.MapControllerRoute(
        name: "default",
        pattern: "{controller=Home}/{action=Index}/{id?}");

    app.UseStatusCodePages(context =>
    {
        // Only an unauthenticated 401 is redirected to the access-denied page. Other empty error
        // responses, for example a 404, keep their status code with no body.
        if (context.HttpContext.Response.StatusCode == 401 && !context.HttpContext.User.Identity.IsAuthenticated)
        {
            context.HttpContext.Response.Redirect("/Account/AccessDenied");
        }

        return Task.CompletedTask;
    });

    // Run blocks until the host stops, whether that comes from the console or from the service
    // controller.
    app.Run();
}
catch (Exception ex)
{
    log.Fatal("A fatal error occurred during application startup.", ex);
    // Rethrowing after the fatal log lets the process end with the failure, and the finally block
    // still flushes the log buffers.
    throw;
}
finally
{
    // shutdown and flush log buffers
    LogManager.Shutdown();
}
