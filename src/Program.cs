/*
 * Builds and runs one ASP.NET Core host that issues tokens through IdentityServer4, checks bearer
 * tokens on its own API, and serves MVC, Razor Pages, Swagger and a single-page app's index file.
 * Main calls AddServices to register everything from configuration, builds the app, optionally
 * applies a path base, wires middleware in ConfigureRequestPipeline, then seeds both databases
 * before Run, so the host starts listening only after seeding succeeds. Several keys
 * (UseHttpLogging, SigningCertPfxPath, AuthServerUrl) are read in more than one place and must
 * stay consistent. On non-Windows hosts the signing PFX also encrypts data-protection keys.
 */
using AutoMapper;
using FluentValidation;
using IdentityServer4.AccessTokenValidation;
using IdentityServer4.EntityFramework.DbContexts;
using IdentityServer4.EntityFramework.Options;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Serilog;
using Serilog.Templates;
using Braritor.DownloadPortal.Domain;
using Braritor.DownloadPortal.EmailService;
using Braritor.DownloadPortal.Infrastructure;
using Braritor.DownloadPortal.Infrastructure.Services;
using Braritor.DownloadPortal.Infrastructure.Services.Interfaces;
using Braritor.DownloadPortal.ViewModels;
using Braritor.DownloadPortal.Web.Authorization;
using Braritor.DownloadPortal.Web.Health;
using Braritor.DownloadPortal.Web.Helpers;
using Braritor.DownloadPortal.Web.Validators;
using HealthChecks.UI.Client;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace Braritor.DownloadPortal.Web;

public class Program
{
    /// <summary>
    /// The order is fixed: services must be registered before Build, the path base must come before
    /// the rest of the pipeline so later middleware sees the trimmed path, and seeding blocks
    /// before Run.
    /// </summary>
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        AddServices(builder);

        var app = builder.Build();

        var applicationBase = builder.Configuration["ApplicationBase"];
        // A value such as "/portal" makes requests under that prefix route as if the prefix were
        // absent; it must start with '/', or PathString throws. Empty or whitespace leaves the app
        // at the root.
        if (!string.IsNullOrWhiteSpace(applicationBase))
        {
            app.UsePathBase(applicationBase);
        }

        // Configure the HTTP request pipeline.
        ConfigureRequestPipeline(app);

        //// initilize database
        SeedDatabase(app);

        app.Run();
    }

    /// <summary>
    /// Registers all services; authServerUrl is computed once here and used by the health check,
    /// the issuer URI and the bearer-token authority.
    /// </summary>
    private static void AddServices(WebApplicationBuilder builder)
    {
        // Set up Serilog
        builder.Services.AddSerilog((services, lc) =>
        {
            // Settings from configuration come first, then services. Console lines show the time,
            // a three-letter upper-case level and, when a trace is active, the first four
            // characters of the trace and span ids, then the message and any exception.
            lc.ReadFrom.Configuration(builder.Configuration).ReadFrom.Services(services)
            .Enrich.FromLogContext()
            .WriteTo.Console(new ExpressionTemplate("[{@t:HH:mm:ss} {@l:u3}{#if @tr is not null} ({substring(@tr,0,4)}:{substring(@sp,0,4)}){#end}] {@m}\n{@x}"));
        });

        // On Windows no key location is set here, so the framework default applies; elsewhere keys
        // are persisted only when the directory is configured and already exists.
        if (!OperatingSystem.IsWindows())
        {
            var dataProtectionKeyDir = builder.Configuration["DataProtectionKeyDir"];
            if (!string.IsNullOrWhiteSpace(dataProtectionKeyDir) && Directory.Exists(dataProtectionKeyDir))
            {
                X509Certificate2? cert = null;
                var pfxPath = builder.Configuration["SigningCertPfxPath"];
                var pfxPass = builder.Configuration["SigningCertPfxPass"];
                if (!string.IsNullOrWhiteSpace(pfxPath))
                {
                    // A missing file or wrong password throws during construction and aborts
                    // startup; the same PFX is reused below as the token signing credential.
                    cert = new X509Certificate2(pfxPath, pfxPass);
                }
                if (cert != null)
                {
                    // With a certificate, key files in the directory are encrypted at rest with
                    // it; without one they are written unencrypted.
                    builder.Services.AddDataProtection()
                        .PersistKeysToFileSystem(new DirectoryInfo(dataProtectionKeyDir))
                        .ProtectKeysWithCertificate(cert);
                }
                else
                {
                    builder.Services.AddDataProtection()
                        .PersistKeysToFileSystem(new DirectoryInfo(dataProtectionKeyDir));
                }
            }
        }
        
        // Get the configurations
        var useHttpLogging = builder.Configuration["UseHttpLogging"];
        // bool.TryParse ignores case and surrounding whitespace, so "true" or " TRUE " enables
        // logging, while a missing value, "yes" or "1" leaves it off.
        if (bool.TryParse(useHttpLogging, out bool useHttpLoggingResult) && useHttpLoggingResult)
        {
            // This only sets which fields are logged, including request and response bodies; the
            // middleware itself is added in ConfigureRequestPipeline under the same key.
            builder.Services.AddHttpLogging((options) =>
            {
                options.LoggingFields = Microsoft.AspNetCore.HttpLogging.HttpLoggingFields.RequestPath |
                                        Microsoft.AspNetCore.HttpLogging.HttpLoggingFields.RequestProtocol |
                                        Microsoft.AspNetCore.HttpLogging.HttpLoggingFields.RequestMethod |
                                        Microsoft.AspNetCore.HttpLogging.HttpLoggingFields.RequestScheme |
                                        Microsoft.AspNetCore.HttpLogging.HttpLoggingFields.ResponseStatusCode |
                                        Microsoft.AspNetCore.HttpLogging.HttpLoggingFields.RequestHeaders |
                                        Microsoft.AspNetCore.HttpLogging.HttpLoggingFields.ResponseHeaders |
                                        Microsoft.AspNetCore.HttpLogging.HttpLoggingFields.RequestBody |
                                        Microsoft.AspNetCore.HttpLogging.HttpLoggingFields.ResponseBody; 
            });
        }

        // DefaultConnection is the only required connection string. UserConnection and
        // IDPConnection fall back to it, so with only DefaultConnection set, all four contexts and
        // both IdentityServer stores share one database.
        var connectionString = builder.Configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");

        var userConnection = builder.Configuration.GetConnectionString("UserConnection") ?? connectionString;

        var idpConnectionString = builder.Configuration.GetConnectionString("IDPConnection") ?? connectionString;

        var authServerUrl = builder.Configuration["AuthServerUrl"].TrimEnd('/');
        // When the value is missing or unparsable, TryParse leaves requireHttpsMeta false, so
        // HTTPS metadata is not required unless the key says "true".
        bool.TryParse(builder.Configuration["RequireHttpsMeta"], out bool requireHttpsMeta);

        Console.WriteLine("authurl = " + authServerUrl);

        // Every context below looks for its EF migrations in this web assembly rather than in the
        // assembly that defines the context.
        var migrationsAssembly = typeof(Program).GetTypeInfo().Assembly.GetName().Name;

        // The database check always targets DefaultConnection, even when the other connection
        // strings point elsewhere. The "api" check is built through the service provider so it
        // gets a client from IHttpClientFactory.
        builder.Services.AddHealthChecks()
        .AddNpgSql(builder.Configuration.GetConnectionString("DefaultConnection"), name: "database", tags: new string[] { "database" })
        .Add(new HealthCheckRegistration(
            "downloadApi",
            sp => new ApiHealthCheck(sp.GetRequiredService<IHttpClientFactory>(), authServerUrl + "/api/healthcheckzy"),
                null,
                new[] { "api" }));

        // for an entity, register its repositories, e.g. completey database-oriented logic
        builder.Services.AddDbContext<ApplicationDbContext>(options =>
            options.UseNpgsql(connectionString, b => b.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery) // to avoid loading joined excess data unnecessarily, still works best in split mode
                .MigrationsAssembly(migrationsAssembly))
            ,ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        // IdpDbContext holds the Identity users and roles, as AddEntityFrameworkStores below
        // shows, and uses UserConnection.
        builder.Services.AddDbContext<IdpDbContext>(options =>
            options.UseNpgsql(userConnection, b => b.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery) // to avoid loading joined excess data unnecessarily, still works best in split mode
                .MigrationsAssembly(migrationsAssembly))
            ,ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        // These two IdentityServer contexts are registered for direct injection with split
        // queries; the stores configured further down build their own options on the same
        // connection string without split queries.
        builder.Services.AddDbContext<PersistedGrantDbContext>(options => options.UseNpgsql(idpConnectionString, b => b.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery)
        .MigrationsAssembly(migrationsAssembly))
            ,ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        builder.Services.AddDbContext<ConfigurationDbContext>(options => options.UseNpgsql(idpConnectionString, b => b.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery)
        .MigrationsAssembly(migrationsAssembly))
            , ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        //// asp.net membership definitions
        builder.Services.AddIdentity<Domain.Identity.ApplicationUser, Domain.Identity.ApplicationRole>()
            .AddEntityFrameworkStores<IdpDbContext>()
            .AddDefaultTokenProviders();

        //// password token lifespan
        var tokenLifespan = TimeSpan.FromHours(24);
        // Whole hours only. uint parsing rejects negatives and text, keeping 24 hours; "0" yields
        // a zero lifespan for tokens from the default providers, such as password-reset and
        // email-confirmation tokens.
        if (uint.TryParse(builder.Configuration["TokenLifespan"], out uint tokenLifespanConfig))
        {
            tokenLifespan = TimeSpan.FromHours(tokenLifespanConfig);
        }
        builder.Services.Configure<DataProtectionTokenProviderOptions>(opt => opt.TokenLifespan = tokenLifespan);
        
        var lockoutMaxAttempts = 5;
        if (uint.TryParse(builder.Configuration["LockoutMaxAttempts"], out uint lockoutMaxAttemptsConfig))
        {
            // Values above int.MaxValue wrap in this unchecked cast; for example 4294967295
            // becomes -1.
            lockoutMaxAttempts = (int)lockoutMaxAttemptsConfig;
        }
        // Creating a user with an email already in use fails, and sign-in is refused until the
        // email is confirmed.
        builder.Services.Configure<IdentityOptions>(options =>
        {
            // User settings
            options.User.RequireUniqueEmail = true;
            options.Lockout.MaxFailedAccessAttempts = lockoutMaxAttempts;
            // User email confirmation
            options.SignIn.RequireConfirmedEmail = true; 
        });

        // A fixed IssuerUri keeps the iss claim equal to authServerUrl whatever host name the
        // request used, so it matches the Authority given to bearer validation below.
        var builderIdp = builder.Services.AddIdentityServer(o => {
            o.IssuerUri = authServerUrl;
        });

        var signingCertLoaded = false;

        // Windows reads the certificate by thumbprint from the machine store; other systems load
        // the PFX file. Both sign access and identity tokens with RS256.
        if (OperatingSystem.IsWindows())
        {
            var signingCertThumb = builder.Configuration["SigningCertThumb"];
            if (!string.IsNullOrWhiteSpace(signingCertThumb))
            {
                var signingCert = LoadSigningCertificate(signingCertThumb);
                // AccessToken [signature algorithm] is "RS256"
                // IdentityToken [signature algorithm] is "RS256"
                builderIdp.AddSigningCredential(signingCert, "RS256");
                signingCertLoaded = true;
            }
        }
        else
        {
            var signingCertPfxPath = builder.Configuration["SigningCertPfxPath"];
            var signingCertPfxPass = builder.Configuration["SigningCertPfxPass"];
            if (!string.IsNullOrWhiteSpace(signingCertPfxPath))
            {
                var signingCert = new X509Certificate2(signingCertPfxPath, signingCertPfxPass);
                // AccessToken [signature algorithm] is "RS256"
                // IdentityToken [signature algorithm] is "RS256"
                builderIdp.AddSigningCredential(signingCert, "RS256");
                signingCertLoaded = true;
            }
        }
        if (!signingCertLoaded)
        {
            // Reached only when no certificate is configured; the argument asks IdentityServer to
            // persist the generated key to a file, so tokens stay valid across restarts on the
            // same machine.
            builderIdp.AddDeveloperSigningCredential(true);
        }

        // The configuration store holds clients and resources, the operational store holds grants;
        // AddAspNetIdentity lets IdentityServer authenticate Identity users, and ProfileService
        // supplies their claims.
        builderIdp
            .AddConfigurationStore(opt =>
            {
                opt.ConfigureDbContext = c => c.UseNpgsql(idpConnectionString,
                    sql => sql.MigrationsAssembly(migrationsAssembly));
            })
            .AddOperationalStore(opt =>
            {
                opt.ConfigureDbContext = o => o.UseNpgsql(idpConnectionString,
                    sql => sql.MigrationsAssembly(migrationsAssembly));
            })
            .AddAspNetIdentity<Domain.Identity.ApplicationUser>()
            .AddProfileService<ProfileService>();

        // adds the necessary config for the simplest of scenarios
        builder.Services.AddAuthentication(o =>
        {
            // With Bearer as every default, unauthenticated calls to protected endpoints get a 401
            // challenge rather than a redirect to a login page.
            o.DefaultScheme = "Bearer";
            o.DefaultAuthenticateScheme = "Bearer";
            o.DefaultChallengeScheme = "Bearer";
        })
        //// adds JWT bearer <- IdentityServer4.AccessTokenValidation
        .AddIdentityServerAuthentication(options =>
            {
                options.Authority = authServerUrl;
                options.RequireHttpsMetadata = requireHttpsMeta;
                // Incoming tokens must carry this audience, the same name Swagger requests as a
                // scope; because only JWTs are supported, reference tokens are not introspected.
                options.ApiName = "downloadportal_api";
                options.SupportedTokens = SupportedTokens.Jwt;
            }
        );

        // Add authorization policies for role-permission checking
        builder.Services.AddAuthorization(options =>
        {
            // Claim policies pass when the user has a "permission" claim with exactly that value;
            // the two requirement-based policies are decided by the handlers registered further
            // down.
            options.AddPolicy("View All Users", policy => policy.RequireClaim("permission", ApplicationPermissions.ViewUsers));

            options.AddPolicy("Manage All Users", policy => policy.RequireClaim("permission", ApplicationPermissions.ManageUsers));

            options.AddPolicy("View All Roles", policy => policy.RequireClaim("permission", ApplicationPermissions.ViewRoles));

            // custom policy - passes a role to the handler using a requirement 
            options.AddPolicy("View Role by RoleName", policy => policy.Requirements.Add(new ViewRoleAuthorizationRequirement()));

            options.AddPolicy("Manage All Roles", policy => policy.RequireClaim("permission", ApplicationPermissions.ManageRoles));

            options.AddPolicy("Assign Allowed Roles", policy => policy.Requirements.Add(new AssignRolesAuthorizationRequirement()));
        });

        // Only the CORS services are registered here; the allow-any policy itself is applied
        // inline in the pipeline.
        builder.Services.AddCors();

        builder.Services.AddHttpContextAccessor();

        // Get returns null when the section is missing, and AddSingleton rejects a null instance
        // with an exception, so both SmtpConfig and NextCloudConfig must be present.
        var smtpConfig = builder.Configuration.GetSection("SmtpConfig").Get<SmtpConfiguration>();
        builder.Services.AddSingleton(smtpConfig);

        var nextCloudConfig = builder.Configuration.GetSection("NextCloudConfig").Get<NextCloudConfiguration>();
        builder.Services.AddSingleton(nextCloudConfig);
        
        // Add classes to the Dependency Injection framework that provide Application or Infrastructure functionality
        builder.Services.AddSingleton<INextCloudFileApiService, NextCloudFileApiService>();

        //// Add services to the container.
        builder.Services.AddControllersWithViews();
        builder.Services.AddRazorPages();

        // Swagger - Enable minimal api's
        builder.Services.AddEndpointsApiExplorer();
        // The Swagger "Authorize" button uses the OAuth2 password flow against IdentityServer's
        // token endpoint at /connect/token, requesting the downloadportal_api scope.
        builder.Services.AddSwaggerGen(c =>
        {
            c.SwaggerDoc("v1", new Microsoft.OpenApi.Models.OpenApiInfo { Title = "Download Portal API", Version = "v1" });

            c.OperationFilter<AuthorizeCheckOperationFilter>();

            // adds the token button to authorize for bearer
            c.AddSecurityDefinition("oauth2", new Microsoft.OpenApi.Models.OpenApiSecurityScheme()
            {
                Type = Microsoft.OpenApi.Models.SecuritySchemeType.OAuth2,
                Flows = new Microsoft.OpenApi.Models.OpenApiOAuthFlows()
                {
                    Password = new Microsoft.OpenApi.Models.OpenApiOAuthFlow()
                    {
                        TokenUrl = new Uri("/connect/token", UriKind.Relative),
                        Scopes = new Dictionary<string, string>
                        {
                            { "downloadportal_api", "Download Portal API" }
                        }
                    }
                }
            });
        });

        // Automapper Configurations
        builder.Services.AddAutoMapper(typeof(Program));

        //// Registers AppSettings
        builder.Services.Configure<AppSettings>(builder.Configuration);

        // This lambda runs lazily, when the options are first read, so the console line and any
        // FormatException from an invalid ProxyIP appear then, not during registration. Forwarded
        // headers are trusted only from loopback by default, plus the one configured proxy.
        builder.Services.Configure<ForwardedHeadersOptions>(options =>
        {
            options.ForwardedHeaders =
                ForwardedHeaders.XForwardedFor |
                ForwardedHeaders.XForwardedHost |
                ForwardedHeaders.XForwardedProto;

            var proxyIP = builder.Configuration["ProxyIP"];

            Console.WriteLine("proxyIPCfg = " + proxyIP);

            if (!string.IsNullOrWhiteSpace(proxyIP))
            {
                options.KnownProxies.Add(System.Net.IPAddress.Parse(proxyIP));
            }
        });

        // Scoped services get one instance per request, so those sharing IUnitOfWork within a
        // request share one instance.
        builder.Services.AddScoped<IEmailSender, EmailSender>();
        builder.Services.AddScoped<IUnitOfWork, HttpUnitOfWork>();
        builder.Services.AddScoped<IAccountManager, AccountManager>();
        builder.Services.AddScoped<ICustomerService, CustomerService>();
        builder.Services.AddScoped<IProductService, ProductService>();
        builder.Services.AddScoped<IProductBuildService, ProductBuildService>();
        builder.Services.AddScoped<ISubscriptionService, SubscriptionService>();
        builder.Services.AddScoped<IDownloadHistoryService, DownloadHistoryService>();

        // Handlers are singletons, so they must not take scoped dependencies such as the
        // DbContexts.
        builder.Services.AddSingleton<IAuthorizationHandler, ViewUserAuthorizationHandler>();
        builder.Services.AddSingleton<IAuthorizationHandler, ManageUserAuthorizationHandler>();
        builder.Services.AddSingleton<IAuthorizationHandler, ViewRoleAuthorizationHandler>();
        builder.Services.AddSingleton<IAuthorizationHandler, AssignRolesAuthorizationHandler>();

        // Transient initializers are resolved only inside the scope created by SeedDatabase.
        builder.Services.AddTransient<IDatabaseInitializer, DatabaseInitializer>();
        builder.Services.AddTransient<IIdpDatabaseInitializer, IdentityServerEFDbInitializer>();

        // One validator per view model, resolved per request.
        builder.Services.AddScoped<IValidator<CustomerCreateModel>, CustomerCreateModelValidator>();
        builder.Services.AddScoped<IValidator<CustomerEditModel>, CustomerEditModelValidator>();

        builder.Services.AddScoped<IValidator<ProductCreateModel>, ProductCreateModelValidator>();
        builder.Services.AddScoped<IValidator<ProductEditModel>, ProductEditModelValidator>();

        builder.Services.AddScoped<IValidator<ProductBuildCreateModel>, ProductBuildCreateModelValidator>();
        builder.Services.AddScoped<IValidator<ProductBuildEditModel>, ProductBuildEditModelValidator>();
        builder.Services.AddScoped<IValidator<DownloadHistoryCreateModel>, DownloadHistoryCreateModelValidator>();

        EmailTemplates.Initialize(builder.Environment);
    }

    /// <summary>
    /// Middleware order matters: forwarded headers first, routing before CORS, IdentityServer
    /// before authorization, and endpoints last.
    /// </summary>
    private static void ConfigureRequestPipeline(WebApplication app)
    {
        var useHttpLogging = app.Configuration["UseHttpLogging"];
        // The same key as in AddServices, so the logged fields and the middleware stay in step.
        if (bool.TryParse(useHttpLogging, out bool useHttpLoggingResult) && useHttpLoggingResult)
        {
            app.UseHttpLogging();
        }

        // Placed early so the remote IP, scheme and host are rewritten from proxy headers before
        // the IP monitor, HTTPS redirection and IdentityServer read them.
        app.UseForwardedHeaders();

        var monitorRemoteIp = app.Configuration["MonitorRemoteIP"];
        if (bool.TryParse(monitorRemoteIp, out bool monitorRemoteIpResult) && monitorRemoteIpResult)
        {
            // Logs the client IP on the way in, then the status and user after the rest of the
            // pipeline has run.
            app.Use(async (context, next) =>
            {
                // Do work that doesn't write to the Response.
                app.Logger.LogInformation($"Remote IP: {GetIp(context)}");
                await next.Invoke(context);
                // Do logging or other work that doesn't write to the Response.
                app.Logger.LogInformation(GetRequestResponseSummary(context));
            });
        }

        if (app.Environment.IsDevelopment())
        {
            Console.WriteLine("IsDevelopment");
            app.UseDeveloperExceptionPage();
            // Development lets IdentityModel error messages include token and key details; other
            // environments hide them.
            Microsoft.IdentityModel.Logging.IdentityModelEventSource.ShowPII = true;
        }
        else
        {
            app.UseExceptionHandler("/Error");
            app.UseHsts();
            Microsoft.IdentityModel.Logging.IdentityModelEventSource.ShowPII = false;
        }

        var nonWindowReverseProxyScheme = app.Configuration["NonWindowReverseProxyScheme"];
        // Redirection is skipped only on a non-Windows, non-Development host whose
        // NonWindowReverseProxyScheme is set. Linux production with the key set gets no redirect;
        // without it, HTTP is redirected. Only whether the value is blank is checked.
        if (OperatingSystem.IsWindows() || app.Environment.IsDevelopment()
            || string.IsNullOrWhiteSpace(nonWindowReverseProxyScheme))
        {
            app.UseHttpsRedirection();
        }

        app.UseStaticFiles();

        app.UseRouting();

        // CORS sits between routing and authorization, as endpoint routing requires.
        app.UseCors(builder => builder.AllowAnyOrigin()
            .AllowAnyHeader()
            .AllowAnyMethod());

        // UseIdentityServer also adds the authentication middleware, which is why no separate
        // UseAuthentication call appears, and it must run before UseAuthorization.
        app.UseIdentityServer();
        app.UseAuthorization();

        // Use Swagger & SwaggerUI
        app.UseSwagger();
        app.UseSwaggerUI(c =>
        {
            c.DocumentTitle = "Swagger UI - Download Portal";
            c.SwaggerEndpoint("/swagger/v1/swagger.json", "Download Portal API V1");
            // The Swagger UI sends these client credentials when it requests a token.
            c.OAuthClientId("swaggerui");
            c.OAuthClientSecret("no_password");
        });

        //// Health checks
        app.MapHealthChecks("/healthcheckzy", new Microsoft.AspNetCore.Diagnostics.HealthChecks.HealthCheckOptions()
        {
            ResponseWriter = UIResponseWriter.WriteHealthCheckUIResponse
        });

        // Literal API routes outrank the "api" catch-all, so only unmatched paths such as GET
        // /api/unknown reach it and return 404 instead of index.html. The fallback has the lowest
        // priority and serves the SPA for any other unmatched path.
        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllerRoute(
                name: "default",
                pattern: "{controller}/{action=Index}/{id?}");

            endpoints.MapRazorPages();

            //// for unknow/undefined api call, when UseSpa is use
            //// https://github.com/dotnet/aspnetcore/blob/main/src/Mvc/Mvc.Core/src/ApiBehaviorOptions.cs
            endpoints.Map("api/{**slug}", context =>
            {
                context.Response.StatusCode = 404;
                return Task.CompletedTask;
            });

            endpoints.MapFallbackToFile("index.html");
        });
    }

    private static void SeedDatabase(WebApplication app)
    {
        // The scope is disposed when the method returns, releasing the contexts used for seeding.
        using var scope = app.Services.CreateScope();
        var services = scope.ServiceProvider;
        try
        {
            var init = services.GetRequiredService<IDatabaseInitializer>();
            // Wait blocks until seeding finishes; application data is seeded before IdentityServer
            // data, and a failure in the first skips the second.
            init.SeedAsync().Wait();

            var initIdp = services.GetRequiredService<IIdpDatabaseInitializer>();
            initIdp.SeedAsync().Wait();
        }
        catch (Exception ex)
        {
            var logger = services.GetRequiredService<ILogger<Program>>();

            // Exceptions from Wait arrive wrapped in AggregateException; after logging, the
            // wrapper is rethrown so Main stops before Run.
            logger.LogCritical(LoggingEvents.INIT_DATABASE, ex, LoggingEvents.INIT_DATABASE.Name);
            throw new Exception(LoggingEvents.INIT_DATABASE.Name, ex);
        }
    }

    /// <summary>
    /// Searches the LocalMachine personal store; validOnly is false, so expired or untrusted
    /// certificates still match, and the first match is returned.
    /// </summary>
    private static X509Certificate2 LoadSigningCertificate(string thumbPrint)
    {
        var storeCert = new X509Store(StoreLocation.LocalMachine);
        try
        {
            storeCert.Open(OpenFlags.ReadOnly);

            var certCollection = storeCert.Certificates.Find(X509FindType.FindByThumbprint, thumbPrint, false);
            // No match throws, aborting startup rather than falling back to a developer key.
            if (certCollection == null || certCollection.Count == 0)
                throw new Exception("No certificate found containing the specified thumbprint.");

            return certCollection[0];
        }
        finally
        {
            // Runs whether or not a match was found.
            storeCert.Close();
        }
    }

    private static string? GetIp(HttpContext? context)
    {
        var ip = context?.Connection?.RemoteIpAddress;
        if (ip != null && ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();

        var ipstring = ip?.ToString();
        // For IPv6 loopback the host's second DNS address is shown instead, if there is one;
        // otherwise "::1" stays.
        if (ipstring == "::1")
            ipstring = Dns.GetHostEntry(Dns.GetHostName()).AddressList.ElementAtOrDefault(1)?.ToString() ?? ipstring;
        return ipstring;
    }

    //Logging and request related non-controller helpers
    public static string GetRequestResponseSummary(HttpContext? context)
    {
        // Reads the "name" and "sub" claims, which are empty for anonymous requests.
        var name = context?.User.FindFirst("name")?.Value?.Trim();
        var sub = context?.User.FindFirst("sub")?.Value?.Trim();
        var statusCode = (HttpStatusCode)context?.Response.StatusCode;
        // The regex puts a space before each capital that follows a lower-case letter, so 404
        // prints as "NotFound" becoming "Not Found"; codes with no enum name print as digits.
        var status = System.Text.RegularExpressions.Regex.Replace(statusCode.ToString(), "(?<=[a-z])([A-Z])", " $1", System.Text.RegularExpressions.RegexOptions.Compiled);
        return $"Remote IP: {GetIp(context)}, Status: {status} by {name} ({sub})";
    }
}
