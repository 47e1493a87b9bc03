/*
 * Wraps the real Program for tests. Each Portal copies the RemoteAccess installation to its own
 * temporary folder and sets InstallPath and any extra environment variables. It then serves over
 * Kestrel, with a session controller and ClientAddressFilter added. StandIns runs a helper app as
 * a separate process on a free port, using the shared Run, FreePort and WaitFor helpers. Settings
 * pass through process-wide environment variables and the portal listens on port 81, so test
 * parallelization is disabled for the assembly.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebPortal.Tests
{
    /// <summary>
    /// The real Program over a copy of stubs/RemoteAccess, which a test may change.
    /// </summary>
    public class Portal : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Five levels up from the output folder bin/&lt;configuration&gt;/net10.0 of
        /// tests/WebPortal.Tests is the repository root.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        /// <summary>
        /// A new folder per instance, so one test's Set does not reach another.
        /// </summary>
        public string InstallPath { get; } = Directory.CreateTempSubdirectory("RemoteAccess").FullName;

        public Portal(params (string Key, string Value)[] environment)
        {
            CopyFolder(Path.Combine(Root, "stubs/RemoteAccess"), InstallPath);
            // Set before the host starts, so Program reads it at startup. The variables stay set
            // in the process, so a test that changes one must clear it afterwards.
            Environment.SetEnvironmentVariable("InstallPath", InstallPath);
            foreach (var (key, value) in environment)
            {
                Environment.SetEnvironmentVariable(key, value);
            }
            // Negotiate needs a real connection: Kestrel, on the port that Program gives it.
            UseKestrel();
        }

        public HttpClient Client()
        {
            // The host is started before any request. Each call returns a new HttpClient on port
            // 81 with its own cookies, so a fresh client is signed out.
            StartServer();
            return new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri("http://localhost:81") };
        }

        // Sets key=value in a section of the installation's AppControl.ini.
        public void Set(string section, string key, string value)
        {
            var file = Path.Combine(InstallPath, "AppControl.ini");
            var lines = File.ReadAllLines(file).ToList();
            // The search starts at the section header and takes the first line beginning with
            // key=. If the key is missing there, a later section's line may match. A missing
            // section gives -1 as the start, which FindIndex rejects with
            // ArgumentOutOfRangeException.
            var at = lines.FindIndex(lines.IndexOf($"[{section}]"), line => line.StartsWith(key + "="));
            lines[at] = $"{key}={value}";
            File.WriteAllLines(file, lines);
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // As the service runs: Development would sign in with CustomSettings' Dev values.
            builder.UseEnvironment("Production");
            builder.ConfigureTestServices(services =>
            {
                // Adds this assembly's controllers, so SessionController is routed.
                services.AddControllers().AddApplicationPart(typeof(Portal).Assembly);
                // A startup filter wraps the app's own pipeline, so the faked addresses are in
                // place before authentication reads them.
                services.AddTransient<IStartupFilter, ClientAddressFilter>();
            });
        }

        private static void CopyFolder(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        public static Process Run(string directory, string fileName, string arguments, params (string Key, string Value)[] environment)
        {
            // Standard output is redirected so that callers can read what the process prints.
            var start = new ProcessStartInfo(fileName, arguments) { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var (key, value) in environment)
            {
                start.Environment[key] = value;
            }
            return Process.Start(start);
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system pick a free port, which is read back before the
            // listener stops.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Waits until something answers on the port.
        public static async Task WaitFor(int port)
        {
            // Up to 100 attempts, 200 ms apart (about 20 seconds), before TimeoutException.
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    using var client = new TcpClient();
                    await client.ConnectAsync(IPAddress.Loopback, port);
                    return;
                }
                catch (SocketException)
                {
                    await Task.Delay(200);
                }
            }
            throw new TimeoutException($"Nothing answers on port {port}");
        }
    }

    /// <summary>
    /// The stand-in local service and identity provider of stubs/StandIns, as a process.
    /// </summary>
    public class StandIns : IDisposable
    {
        /// <summary>
        /// The port is chosen before the process starts, so it can be passed in --urls.
        /// </summary>
        public int Port { get; } = Portal.FreePort();
        private readonly Process process;

        public StandIns()
        {
            var directory = Path.Combine(Portal.Root, "stubs/StandIns/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0");
            process = Portal.Run(directory, "dotnet", $"StandIns.dll --urls http://127.0.0.1:{Port}");
            // Blocks the constructor until the helper accepts connections, so the tests can use it
            // at once.
            Portal.WaitFor(Port).Wait();
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// Lets a test say from which address (X-Test-Remote) and to which (X-Test-Local) its request
    /// comes, as the connection would.
    /// </summary>
    public class ClientAddressFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        {
            return app =>
            {
                app.Use((context, nextMiddleware) =>
                {
                    // Only requests carrying X-Test-Remote are changed, and they must then carry a
                    // parsable X-Test-Local too.
                    if (context.Request.Headers.TryGetValue("X-Test-Remote", out var remote))
                    {
                        context.Connection.RemoteIpAddress = IPAddress.Parse(remote);
                        context.Connection.LocalIpAddress = IPAddress.Parse(context.Request.Headers["X-Test-Local"]);
                    }
                    return nextMiddleware(context);
                });
                // The override is registered before next adds the app's middleware, so it runs
                // first.
                next(app);
            };
        }
    }

    /// <summary>
    /// Shows the session of the caller, so that tests see what a sign-in stored there, and what a
    /// sign-out left.
    /// </summary>
    [Route("Test/Session")]
    [AllowAnonymous]
    public class SessionController : Controller
    {
        public IActionResult Get()
        {
            // Every key is read back as a string, and an empty session gives "{}".
            return Json(HttpContext.Session.Keys.ToDictionary(key => key, key => HttpContext.Session.GetString(key)));
        }
    }
}
