using Bunit;
using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MimeKit;
using MySqlConnector;
using quavevik.Data;

namespace quavevik.Tests;

/// <summary>
/// One shop for the whole run, joined by its own Program and pointed at the stand-ins that
/// stubs/start runs on loopback. It starts uninstalled (the markers a previous run left are
/// removed), answers GET / and GET /Error once, then is installed through InstallService into a fresh database,
/// with the SMTP stand-in as its mail server, as /install does. Every later test runs behind
/// that install.
/// </summary>
public sealed class ShopFixture : IDisposable
{
    public const string Database = "quavevik_test";
    public const string LicenseServer = "http://127.0.0.1:5101", EpayGateway = "http://127.0.0.1:5102", TronGrid = "http://127.0.0.1:5103";
    public const string NotifyEmail = "boss@quavevik.test", SmtpUser = "shop@quavevik.test", SmtpPass = "mail-pass";
    static readonly string MailDir = Path.Combine(Environment.GetEnvironmentVariable("QUAVEVIK_MAILDIR") ?? "/tmp/quavevik-mail", "new");
    readonly DateTime started = DateTime.UtcNow.AddSeconds(-1);

    /// <summary>MariaDB server the tests use, from QUAVEVIK_TEST_MYSQL (set by .ci/run).</summary>
    public static MySqlConnectionStringBuilder Server => new(
        Environment.GetEnvironmentVariable("QUAVEVIK_TEST_MYSQL") ?? "Server=127.0.0.1;Port=3306;User ID=quavevik;Password=quavevik");

    public WebApplicationFactory<Program> Factory { get; }
    public InstallConfig Config { get; }
    public HttpResponseMessage RootBeforeInstall { get; }
    public HttpResponseMessage ErrorPageBeforeInstall { get; }
    public (bool Ok, string Msg) InstallResult { get; }

    public ShopFixture()
    {
        foreach (var dir in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            foreach (var name in new[] { "db.json", "_installed" })
                File.Delete(Path.Combine(dir, name));
        using (var conn = new MySqlConnection(Server.ConnectionString))
        {
            conn.Open();
            using var cmd = new MySqlCommand($"DROP DATABASE IF EXISTS `{Database}`", conn);
            cmd.ExecuteNonQuery();
        }

        var server = Server;
        Config = new InstallConfig
        {
            DbHost = server.Server, DbPort = (int)server.Port, DbUser = server.UserID, DbPassword = server.Password,
            DbName = Database, AdminUser = "boss", AdminPass = "secret123",
            SmtpHost = "127.0.0.1", SmtpPort = 2525, SmtpUser = SmtpUser, SmtpPass = SmtpPass, NotifyEmail = NotifyEmail,
        };
        Environment.SetEnvironmentVariable("CYREBEX_API_URL", LicenseServer);
        Factory = new WebApplicationFactory<Program>();
        RootBeforeInstall = Client().GetAsync("/").GetAwaiter().GetResult();
        ErrorPageBeforeInstall = Client().GetAsync("/Error").GetAwaiter().GetResult();
        InstallResult = Get<InstallService>().Install(Config);
    }

    public T Get<T>() where T : notnull => Factory.Services.GetRequiredService<T>();

    /// <summary>The running instance of one of the shop's background services.</summary>
    public T Hosted<T>() => Factory.Services.GetServices<IHostedService>().OfType<T>().Single();

    public HttpClient Client() => Factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>A bUnit context whose components get their services from the shop's container.</summary>
    public BunitContext Bunit()
    {
        var ctx = new BunitContext();
        ctx.Services.AddFallbackServiceProvider(Factory.Services.CreateScope().ServiceProvider);
        return ctx;
    }

    /// <summary>The captcha's text as a person reads it off the picture (an SVG data URI with one &lt;text&gt; per character).</summary>
    public static string CaptchaText(AngleSharp.Dom.IElement img) => string.Concat(System.Text.RegularExpressions.Regex.Matches(
        System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(img.GetAttribute("src")!.Split(',')[1])), ">(.)</text>").Select(m => m.Groups[1].Value));

    /// <summary>
    /// The first mail the SMTP stand-in has received in this run for an address with the text in
    /// its subject, waiting up to <paramref name="waitMs"/> for one sent in the background.
    /// </summary>
    public MimeMessage? Mail(string to, string subject, int waitMs = 10_000)
    {
        for (var waited = 0; ; waited += 100)
        {
            var mail = (Directory.Exists(MailDir) ? Directory.GetFiles(MailDir) : [])
                .Where(f => File.GetLastWriteTimeUtc(f) >= started).Select(f => MimeMessage.Load(f))
                .FirstOrDefault(m => m.To.Mailboxes.Any(a => a.Address == to) && m.Subject?.Contains(subject) == true);
            if (mail != null || waited >= waitMs) return mail;
            Thread.Sleep(100);
        }
    }

    /// <summary>A loopback HTTP server answering every request with what <paramref name="body"/> gives; stopped on dispose.</summary>
    public static HttpListener Serve(Func<byte[]> body, out string url)
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var server = new HttpListener { Prefixes = { url } };
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var c = await server.GetContextAsync();
                await c.Response.OutputStream.WriteAsync(body());
                c.Response.Close();
            }
        });
        return server;
    }

    public MySqlConnection Db()
    {
        var b = Server;
        b.Database = Database;
        var conn = new MySqlConnection(b.ConnectionString);
        conn.Open();
        return conn;
    }

    /// <summary>A product of the test's own (uncategorised) with cards "{name}-卡1".. in stock.</summary>
    public Product AddProduct(string name, decimal price, int cards, string tiers = "")
    {
        var product = new Product { Name = name, Price = price, TierConfig = tiers };
        Get<ProductService>().Add(product);
        Get<CardService>().BatchAdd(product.Id, string.Join("\n", Enumerable.Range(1, cards).Select(i => $"{name}-卡{i}")));
        return Get<ProductService>().GetById(product.Id)!;
    }

    public void Dispose() => Factory.Dispose();
}

[CollectionDefinition("shop")]
public class ShopCollection : ICollectionFixture<ShopFixture> { }
