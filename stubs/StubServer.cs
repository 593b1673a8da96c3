// Stand-in servers, not the real services: small working replacements of the outside servers the kiosk talks to,
// one ASP.NET Core program on 127.0.0.1 over HTTPS. State in memory, seeded from stubs/data.
// A run by hand: dotnet run --project stubs [port]; the tests start it in-process on a free port.
using System;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Stubs
{
    public sealed class StubServer : IDisposable
    {
        private WebApplication app;

        /// <summary>
        /// https://localhost:port; each stand-in answers under its own path below it
        /// </summary>
        public string BaseUrl { get; private set; }

        public HeartlandPortico Portico { get; } = HeartlandPortico.Load();
        public USConnect USConnect { get; } = USConnect.Load();
        public VeCashAccounts VeCash { get; } = VeCashAccounts.Load();
        public OneCard OneCard { get; } = OneCard.Load();
        public NayaxLynx NayaxLynx { get; } = NayaxLynx.Load();
        public EPortConnect EPortConnect { get; } = EPortConnect.Load();
        public KioskMiddleware Middleware { get; } = new KioskMiddleware();

        public static void Main(string[] args)
        {
            using (var server = new StubServer())
            {
                server.Start(args.Length > 0 ? int.Parse(args[0]) : 5443);
                Console.WriteLine($"Stand-ins at {server.BaseUrl}");
                server.app.WaitForShutdown();
            }
        }

        public void Start(int port = 0)
        {
            var certificate = LocalhostCertificate.GetTrusted();
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
            app = builder.Build();
            // each stand-in is a property of this class holding its state, and answers under its own path
            Portico.Map(app.MapGroup("/portico"));
            USConnect.Map(app.MapGroup("/usconnect"));
            VeCash.Map(app.MapGroup("/vecash"));
            OneCard.Map(app.MapGroup("/onecard"));
            NayaxLynx.Map(app.MapGroup("/nayaxlynx"));
            EPortConnect.Map(app.MapGroup("/eportconnect"));
            Middleware.Map(app.MapGroup("/middleware"));

            app.Start();
            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            BaseUrl = "https://localhost:" + new Uri(address).Port;
        }

        public void Dispose()
        {
            app?.StopAsync().Wait();
            (app as IDisposable)?.Dispose();
        }
    }
}
