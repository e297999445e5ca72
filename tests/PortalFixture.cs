/*
 * Starts everything the web tests talk to and shares it across the "portal" test collection.
 * PortalFixture launches a file-share server script and an SMTP sink as child processes and
 * captures console output. It then starts two copies of the web program in-process on free
 * loopback ports, each against its own PostgreSQL database after any old one of that name is
 * dropped. Portal runs with defaults, and Tuned runs with optional settings and a generated
 * signing certificate. PortalInstance wraps one program: it builds HTTP clients, fetches
 * password-grant tokens, and seeds customers, subscriptions, builds and users straight into its
 * database.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Braritor.DownloadPortal.Domain;
using Braritor.DownloadPortal.Domain.Identity;
using Braritor.DownloadPortal.Infrastructure;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;

namespace Braritor.DownloadPortal.Web.Tests
{
    /// <summary>
    /// Ties every class marked [Collection("portal")] to one PortalFixture, so they share it and do
    /// not run in parallel with each other.
    /// </summary>
    [CollectionDefinition("portal")]
    public class PortalCollection : ICollectionFixture<PortalFixture>
    {
    }

    /// <summary>
    /// One program started as the README starts it, with its own database, the NextCloud stand-in
    /// and an SMTP sink.
    /// </summary>
    public class PortalInstance
    {
        /// <summary>
        /// The password of the administrator login that TokenAsync uses by default, and of every
        /// user AddUserAsync creates.
        /// </summary>
        public const string AdminPassword = "Admin#2026";
        private readonly string _connectionString;
        public string BaseUrl { get; }

        public PortalInstance(string database, Dictionary<string, string> settings)
        {
            // Both connections go to a local PostgreSQL on its default port. The drop runs from
            // the postgres maintenance database because a database cannot be dropped while
            // connected to it, and FORCE ends other sessions first.
            _connectionString = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=" + database;
            using (var admin = new NpgsqlConnection("Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=postgres"))
            {
                admin.Open();
                new NpgsqlCommand($"DROP DATABASE IF EXISTS {database} WITH (FORCE)", admin).ExecuteNonQuery();
            }

            var port = PortalFixture.FreePort();
            BaseUrl = $"http://127.0.0.1:{port}" + settings.GetValueOrDefault("ApplicationBase");
            settings["urls"] = $"http://127.0.0.1:{port}";
            // The program uses itself as token authority, at the same prefixed base URL.
            settings["AuthServerUrl"] = BaseUrl;
            settings["ConnectionStrings:DefaultConnection"] = _connectionString;
            settings["applicationName"] = "Braritor.DownloadPortal.Web";
            // The content root is the src folder, five levels up from the test binaries' folder.
            settings["contentRoot"] = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src"));
            Exception? failure = null;
            // Main runs on a background thread while the loop below polls it; each setting becomes
            // a "--key value" pair on its command line.
            new Thread(() =>
            {
                try { Program.Main(settings.SelectMany(s => new[] { "--" + s.Key, s.Value }).ToArray()); }
                catch (Exception e) { failure = e; }
            }) { IsBackground = true }.Start();

            using var client = new HttpClient();
            for (var i = 0; ; i++)
            {
                // A startup exception caught on the thread is rethrown at once instead of waiting
                // out the timeout.
                if (failure != null) throw failure;
                try
                {
                    // Connection errors before the server listens are swallowed, and polling
                    // continues.
                    if (client.GetAsync(BaseUrl + "/api/healthcheckzy").Result.IsSuccessStatusCode) break;
                }
                catch (Exception) { }
                // 600 tries 100 ms apart give the program about a minute to answer.
                Assert.True(i < 600, "the program did not start");
                Thread.Sleep(100);
            }
        }

        public HttpClient Client(string? token = null)
        {
            // The trailing slash makes relative paths like "api/customer" resolve under an
            // ApplicationBase prefix instead of replacing its last segment.
            var client = new HttpClient { BaseAddress = new Uri(BaseUrl + "/") };
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            return client;
        }

        public async Task<HttpResponseMessage> RequestTokenAsync(string userName, string password)
        {
            // Password grant against the program's own token endpoint; the response is returned
            // unread so tests can assert on failures.
            return await Client().PostAsync("connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password", ["client_id"] = "swaggerui", ["client_secret"] = "no_password",
                ["scope"] = "downloadportal_api", ["username"] = userName, ["password"] = password
            }));
        }

        public async Task<string> TokenAsync(string userName = "admin", string password = AdminPassword)
        {
            var response = await RequestTokenAsync(userName, password);
            // This expects a successful login; a failed one has no access_token property, and
            // GetProperty throws.
            var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return json.RootElement.GetProperty("access_token").GetString()!;
        }

        /// <summary>
        /// Decodes one part of a JWT.
        /// </summary>
        public static byte[] FromBase64Url(string part)
        {
            part = part.Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four, e.g. a 10-character part gets (4 - 2) % 4 = 2 '=' signs,
            // and an 8-character part gets (4 - 0) % 4 = 0.
            return Convert.FromBase64String(part.PadRight(part.Length + (4 - part.Length % 4) % 4, '='));
        }

        public async Task<HttpClient> AdminAsync() => Client(await TokenAsync());

        /// <summary>
        /// Each call makes a new context on this instance's database, which the caller must
        /// dispose.
        /// </summary>
        public ApplicationDbContext Db() => new ApplicationDbContext(new DbContextOptionsBuilder<ApplicationDbContext>().UseNpgsql(_connectionString).Options);

        /// <summary>
        /// Adds a customer with an active subscription to a new product, and active builds of it.
        /// </summary>
        public async Task<Subscription> SubscribeAsync(string accountNumber, string code, params ProductBuild[] builds)
        {
            using var db = Db();
            // Customer and product are new entities saved together with the subscription, and the
            // first SaveChanges fills in their generated ids.
            var subscription = new Subscription
            {
                Customer = new Customer { Name = "Customer " + accountNumber, AccountNumber = accountNumber, IsActive = true },
                Product = new Product { Code = code, IsActive = true },
                IsActive = true
            };
            db.Subscriptions.Add(subscription);
            await db.SaveChangesAsync();
            // Builds are added after the first save because they need the product id it produced.
            // The passed builds are changed in place and always set active, while IsDeleted and
            // expiry stay as given.
            foreach (var build in builds)
            {
                build.ProductId = subscription.ProductId;
                build.IsActive = true;
                db.ProductBuilds.Add(build);
            }
            await db.SaveChangesAsync();
            return subscription;
        }

        /// <summary>
        /// Adds a user with a confirmed e-mail, as no endpoint does.
        /// </summary>
        public async Task<ApplicationUser> AddUserAsync(string userName, string? accountNumber, string role = "customer")
        {
            // A small service provider outside the program supplies a UserManager on this
            // database's identity tables, so the user's password hash and role link go through
            // Identity itself.
            var services = new ServiceCollection().AddLogging().AddDbContext<IdpDbContext>(o => o.UseNpgsql(_connectionString));
            services.AddIdentityCore<ApplicationUser>().AddRoles<ApplicationRole>().AddEntityFrameworkStores<IdpDbContext>();
            using var provider = services.BuildServiceProvider();
            var userManager = provider.GetRequiredService<UserManager<ApplicationUser>>();
            var user = new ApplicationUser { UserName = userName, Email = userName + "@customer.example", EmailConfirmed = true, AccountNumber = accountNumber };
            // Creating the same user name twice fails this assertion, which is why each test uses
            // its own user names.
            Assert.True((await userManager.CreateAsync(user, AdminPassword)).Succeeded);
            // The role, "customer" by default, must already exist in the database.
            Assert.True((await userManager.AddToRoleAsync(user, role)).Succeeded);
            return user;
        }
    }

    public class PortalFixture : IDisposable
    {
        /// <summary>
        /// Helper processes, all killed in Dispose.
        /// </summary>
        private readonly List<Process> _processes = new List<Process>();
        /// <summary>
        /// Lines of SMTP sink output; locked because output events arrive on another thread while
        /// tests read Mail.
        /// </summary>
        private readonly StringBuilder _mail = new StringBuilder();
        private readonly StringBuilder _log = new StringBuilder();
        /// <summary>
        /// Synchronized writer for the captured console; Log locks on this writer, which is the
        /// same lock its writes take.
        /// </summary>
        private readonly TextWriter _logWriter;
        /// <summary>
        /// A new temporary folder per fixture, passed to the file server script as its shares
        /// folder.
        /// </summary>
        public string SharesFolder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "shares-" + Guid.NewGuid())).FullName;
        public string NextCloudUrl { get; }
        public PortalInstance Portal { get; }
        public X509Certificate2 SigningCertificate { get; }
        /// <summary>
        /// Tuned's data-protection key folder; its name also names the certificate file written
        /// beside it.
        /// </summary>
        public string KeyFolder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "keys-" + Guid.NewGuid())).FullName;

        /// <summary>
        /// Started in Development with every optional setting on and no SMTP server.
        /// </summary>
        public PortalInstance Tuned { get; }

        public PortalFixture()
        {
            // Repository root, five levels above the test binaries' folder, where the stubs folder
            // sits.
            var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
            var nextCloudPort = FreePort();
            NextCloudUrl = $"http://127.0.0.1:{nextCloudPort}";
            Start("python3", $"{root}/stubs/NextCloud/nextcloud.py --port {nextCloudPort} --shares {SharesFolder}");
            var smtpPort = FreePort();
            // -u keeps Python's output unbuffered, so each message reaches the redirected stdout
            // promptly; -l sets the listening address.
            var smtp = Start("/usr/bin/python3", $"-u -m aiosmtpd -n -l 127.0.0.1:{smtpPort}");
            smtp.OutputDataReceived += (_, e) => { lock (_mail) _mail.AppendLine(e.Data); };
            // Reading starts only after the handler is attached, so no line is missed.
            smtp.BeginOutputReadLine();

            // The programs log to the console.
            _logWriter = TextWriter.Synchronized(new StringWriter(_log));
            // Both programs run in this process, so their console logging lands in _log too.
            Console.SetOut(_logWriter);

            // Portal differs from the defaults only in the sink's SMTP port and the file server's
            // URL.
            Portal = new PortalInstance("downloadportal_tests", new Dictionary<string, string>
            {
                ["SmtpConfig:Port"] = smtpPort.ToString(),
                ["NextCloudConfig:Url"] = NextCloudUrl
            });

            using var rsa = RSA.Create(2048);
            // A 2048-bit RSA key self-signs a certificate valid for one day, enough for one test
            // run.
            SigningCertificate = new CertificateRequest("CN=portal", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
            // The pfx goes beside the key folder and is named after it, e.g. keys-<guid> gives
            // keys-<guid>.pfx in the temp folder.
            var pfxPath = Path.Combine(KeyFolder, "../" + Path.GetFileName(KeyFolder) + ".pfx");
            File.WriteAllBytes(pfxPath, SigningCertificate.Export(X509ContentType.Pfx, "pfx-pass"));
            // Tuned's SMTP port is a fresh free port with nothing listening, which the
            // failing-send test relies on.
            Tuned = new PortalInstance("downloadportal_tuned", new Dictionary<string, string>
            {
                ["environment"] = "Development",
                ["ApplicationBase"] = "/portal",
                ["MonitorRemoteIP"] = "true",
                ["UseHttpLogging"] = "true",
                ["LockoutMaxAttempts"] = "2",
                ["SigningCertPfxPath"] = pfxPath,
                ["SigningCertPfxPass"] = "pfx-pass",
                ["DataProtectionKeyDir"] = KeyFolder,
                ["SmtpConfig:Port"] = FreePort().ToString(),
                ["NextCloudConfig:Url"] = NextCloudUrl
            });
        }

        public string Mail
        {
            // Copies the text under the same lock the output handler takes.
            get { lock (_mail) return _mail.ToString(); }
        }

        public string Log
        {
            get { lock (_logWriter) return _log.ToString(); }
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system pick a port; the listener is stopped at once so the
            // caller can bind to it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private Process Start(string fileName, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true })!;
            _processes.Add(process);
            // Half a second of grace; a process that has already exited by then failed to start.
            Thread.Sleep(500);
            Assert.False(process.HasExited, fileName + " " + arguments + " did not start");
            return process;
        }

        public void Dispose()
        {
            // Only the helper processes are killed; the in-process programs run on background
            // threads and end with the test process.
            _processes.ForEach(p => p.Kill());
        }
    }
}
