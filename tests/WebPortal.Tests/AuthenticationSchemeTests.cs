/*
 * Checks which authentication scheme the portal picks for a request, and the address helpers that
 * choice relies on. The tests fake the connection's remote and local addresses through headers
 * that ClientAddressFilter applies. They then read the answer: a 401 names the Negotiate
 * challenge, while a redirect names the login page. Two nearby addresses are made from a real
 * private address of this machine by flipping one bit, one inside its subnet and one outside.
 * accounts.ini is edited in place and restored in finally. The Kerberos test instead runs the
 * built portal as its own process and signs in with curl.
 */
using System.Net;
using System.Net.NetworkInformation;
using WebPortal.Common.Extensions;
using Xunit;

namespace WebPortal.Tests
{
    public class AuthenticationSchemeTests
    {
        /// <summary>
        /// Edited by the scheme test and written back in finally, so a failed assertion does not
        /// leave the domain changed.
        /// </summary>
        private static readonly string Accounts = Path.Combine(AppContext.BaseDirectory, "accounts.ini");

        // A private address of this machine, and its prefix length.
        private static UnicastIPAddressInformation PrivateAddress()
        {
            // First throws when the machine has no private unicast address, so these tests need a
            // host on a private network.
            return NetworkInterface.GetAllNetworkInterfaces().SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
                .First(information => information.Address.IsPrivate());
        }

        // The address with bit `bit` flipped: outside the subnet when the bit is in the prefix.
        private static IPAddress Flip(IPAddress address, int bit)
        {
            var bytes = address.GetAddressBytes();
            // Bit 0 is the top bit of byte 0. For bit 31 of a 4-byte address the byte is 31 / 8 =
            // 3 and the mask is 0x80 >> 7 = 0x01. For a /24 prefix, PrefixLength - 1 = 23 gives
            // byte 2, mask 0x01, the last network bit.
            bytes[bit / 8] ^= (byte)(0x80 >> (bit % 8));
            return new IPAddress(bytes);
        }

        // Which scheme answers a request for Home: Negotiate challenges, Cookies sends to the login page.
        private static async Task<string> Scheme(HttpClient client, IPAddress remote, IPAddress local, string path = "/Home/Index", HttpContent form = null)
        {
            // A form makes the request a POST, as an identity provider's posted SAMLResponse would
            // be.
            var request = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, path) { Content = form };
            request.Headers.Add("X-Test-Remote", remote.ToString());
            request.Headers.Add("X-Test-Local", local.ToString());
            var response = await client.SendAsync(request);
            // A 200 answer has no Location, so the result is null then.
            return response.StatusCode == HttpStatusCode.Unauthorized ? response.Headers.WwwAuthenticate.ToString() : response.Headers.Location?.OriginalString;
        }

        [Fact]
        public async Task SchemeIsChosenByPathFormClientAndDomain()
        {
            var local = PrivateAddress();
            // The neighbour flips the last host bit, and the outsider flips the last bit of the
            // network prefix.
            var neighbour = Flip(local.Address, local.Address.GetAddressBytes().Length * 8 - 1);
            var outsider = Flip(local.Address, local.PrefixLength - 1);
            // A factory, so each request gets its own content instance.
            var saml = () => new FormUrlEncodedContent(new Dictionary<string, string> { ["SAMLResponse"] = "x" });
            var original = File.ReadAllText(Accounts);
            try
            {
                // These environment variables stay set in the process after the portal is
                // disposed, hence the reset in finally.
                using (var portal = new Portal(("CustomSettings__EnableAutoWindowsAuthenticationOnLocalhost", "false")))
                {
                    var client = portal.Client();
                    // /Account/Windows challenges with Negotiate whatever the client's address,
                    // even one outside every subnet.
                    Assert.Equal("Negotiate", await Scheme(client, IPAddress.Parse("203.0.113.9"), local.Address, "/Account/Windows"));
                    // Loopback goes to the login form while automatic Windows sign-in on localhost
                    // is off.
                    Assert.Equal("/Account/Login", await Scheme(client, IPAddress.IPv6Loopback, IPAddress.IPv6Loopback));
                    // A client in the same private subnet is challenged, but the same client
                    // posting a SAMLResponse is sent to the login form.
                    Assert.Equal("Negotiate", await Scheme(client, neighbour, local.Address));
                    Assert.Equal("/Account/Login", await Scheme(client, neighbour, local.Address, form: saml()));
                    Assert.Equal("/Account/Login", await Scheme(client, outsider, local.Address));
                    Assert.Equal("/Account/Login", await Scheme(client, IPAddress.Parse("203.0.113.9"), local.Address));

                    // Each edit starts from the original text. The first makes the domain
                    // untrusted, and the second keeps trust but empties the domain name; either
                    // way the neighbour goes to the login form.
                    File.WriteAllText(Accounts, original.Replace("Trusted=true", "Trusted=false"));
                    Assert.Equal("/Account/Login", await Scheme(client, neighbour, local.Address));
                    File.WriteAllText(Accounts, original.Replace("Name=CORP", "Name="));
                    Assert.Equal("/Account/Login", await Scheme(client, neighbour, local.Address));
                }
                using (var portal = new Portal(("CustomSettings__EnableAutoWindowsAuthenticationOnLocalhost", "true")))
                {
                    var client = portal.Client();
                    // With the localhost option on, an IPv4-mapped loopback client is challenged,
                    // while a SAML post from loopback still goes to login.
                    Assert.Equal("Negotiate", await Scheme(client, IPAddress.Parse("::ffff:127.0.0.1"), IPAddress.Loopback));
                    Assert.Equal("/Account/Login", await Scheme(client, IPAddress.Loopback, IPAddress.Loopback, form: saml()));
                }
            }
            finally
            {
                File.WriteAllText(Accounts, original);
                Environment.SetEnvironmentVariable("CustomSettings__EnableAutoWindowsAuthenticationOnLocalhost", null);
            }
        }

        [Fact]
        public void PrivateAddressesAndSubnets()
        {
            foreach (var address in new[] { "10.1.2.3", "172.16.0.1", "172.31.255.1", "192.168.1.1", "::ffff:192.168.1.1", "fd00::1", "fe80::1" })
            {
                Assert.True(IPAddress.Parse(address).IsPrivate(), address);
            }
            foreach (var address in new[] { "172.32.0.1", "11.0.0.1", "192.169.0.1", "127.0.0.1", "2001:db8::1" })
            {
                Assert.False(IPAddress.Parse(address).IsPrivate(), address);
            }
            // IsPrivate is an extension method, so a null address yields false instead of
            // throwing.
            Assert.False(((IPAddress)null).IsPrivate());

            var local = PrivateAddress();
            Assert.True(local.Address.IsInSameSubnet(Flip(local.Address, local.Address.GetAddressBytes().Length * 8 - 1)));
            Assert.False(local.Address.IsInSameSubnet(Flip(local.Address, local.PrefixLength - 1)));
            // An IPv4-mapped address is matched as IPv4, but IPv4 and IPv6 loopback are not one
            // subnet. Adjacent public addresses and a null peer also give false.
            Assert.True(IPAddress.Parse("::ffff:127.0.0.1").IsInSameSubnet(IPAddress.Parse("127.0.0.9")));
            Assert.False(IPAddress.Loopback.IsInSameSubnet(IPAddress.IPv6Loopback));
            Assert.False(IPAddress.Parse("203.0.113.9").IsInSameSubnet(IPAddress.Parse("203.0.113.10")));
            Assert.False(IPAddress.Loopback.IsInSameSubnet(null));
        }

        [Fact]
        public async Task WindowsSignInThroughKerberos()
        {
            var directory = Directory.CreateTempSubdirectory("kerberos").FullName;
            // The script prints one line of export assignments, which is split into pairs: "export
            // A=1 B=2" gives (A, 1) and (B, 2). A value cannot contain a space.
            var kerberos = Portal.Run(Portal.Root, "bash", "stubs/kerberos");
            var variables = (await kerberos.StandardOutput.ReadToEndAsync()).Trim().Replace("export ", "").Split(' ')
                .Select(variable => variable.Split('=', 2)).Select(pair => (pair[0], pair[1])).ToList();
            await kerberos.WaitForExitAsync();
            Assert.Equal(0, kerberos.ExitCode);

            // The built portal's output folder, for the same configuration folder (such as Debug)
            // as these tests.
            var portalDirectory = Path.Combine(Portal.Root, "src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0");
            // InstallPath here is the repository's RemoteAccess folder itself, not a copy, and the
            // Kerberos variables go to the portal's environment.
            using var portal = Portal.Run(Path.Combine(Portal.Root, "src"), "dotnet", Path.Combine(portalDirectory, "WebPortal.dll"),
                variables.Append(("InstallPath", Path.Combine(Portal.Root, "stubs/RemoteAccess"))).Append(("CustomSettings__EnableAutoWindowsAuthenticationOnLocalhost", "true")).ToArray());
            try
            {
                await Portal.WaitFor(81);
                var curl = "curl -s -i --negotiate -u : -L -c cookies -b cookies http://localhost:81/Account/Windows";
                // kdestroy clears any ticket first, so curl has nothing to offer and gets the
                // Negotiate challenge.
                var withoutTicket = Portal.Run(directory, "bash", $"-c \"kdestroy 2>/dev/null; {curl}\"", variables.ToArray());
                Assert.Contains("WWW-Authenticate: Negotiate", await withoutTicket.StandardOutput.ReadToEndAsync());

                // kinit reads the password from standard input; with a ticket, curl's --negotiate
                // completes the Windows sign-in.
                var signIn = Portal.Run(directory, "bash", $"-c \"echo alice-pass | kinit alice && {curl}\"", variables.ToArray());
                var page = await signIn.StandardOutput.ReadToEndAsync();
                Assert.Contains("Welcome alice@CORP.TEST", page);
            }
            finally
            {
                // The process is killed in finally so port 81 is free for the next test.
                portal.Kill();
                await portal.WaitForExitAsync();
            }
        }
    }
}
