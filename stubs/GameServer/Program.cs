// Stand-in for the game server (auth HTTP API and zone server start): a plain in-memory replacement that lets the client run; not the real server.
using System;
using System.Globalization;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peltedex.Stubs.GameServer
{
    /// <summary>
    /// Entry point: parses the command line, creates the shared in-memory <see cref="GameState"/>,
    /// serves the auth API and runs the <see cref="ZoneServer"/> on the same state, both on
    /// 127.0.0.1 only (the zone server redeems the tickets the auth API issues).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 5080;
            int zonePort = 7777;
            int accessSeconds = 120;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                bool known = args[i] == "--port" || args[i] == "--zone-port" || args[i] == "--access-seconds";
                if (!known || !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int number) || number <= 0)
                {
                    Console.Error.WriteLine($"Argument invalide : {args[i]} {value}");
                    Console.Error.WriteLine("Usage : GameServer [--port N] [--zone-port N] [--access-seconds N]");
                    return 2;
                }
                if (args[i] == "--port") port = number;
                else if (args[i] == "--zone-port") zonePort = number;
                else accessSeconds = number;
                i++;
            }

            WebApplication app = Start(new GameState(TimeSpan.FromSeconds(accessSeconds)), port, zonePort);
            Console.WriteLine($"Serveur de jeu (stand-in) : API auth sur http://127.0.0.1:{port}, " +
                              $"zone UDP sur 127.0.0.1:{zonePort} (jetons d'accès {accessSeconds} s)");
            // Ctrl+C or SIGTERM stops the app (and with it the zone server), then Main returns.
            app.WaitForShutdown();
            return 0;
        }

        /// <summary>
        /// Serves the auth API on 127.0.0.1:port and the zone server on 127.0.0.1:zonePort (UDP), and
        /// returns once both listen. Stopping the returned app stops the zone server too.
        /// </summary>
        public static WebApplication Start(GameState state, int port, int zonePort)
        {
            // No args given to the builder: only our own options count, and --urls cannot widen the binding.
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));
            WebApplication app = builder.Build();

            // One line per request: method, path, status.
            app.Use(async (HttpContext context, RequestDelegate next) =>
            {
                try
                {
                    await next(context);
                }
                catch (Exception error)
                {
                    Console.WriteLine($"Erreur interne : {error.GetType().Name} : {error.Message}");
                    if (!context.Response.HasStarted)
                        await AuthApi.WriteProblem(context, 500, "server.error", "Erreur interne du serveur.", null);
                }
                Console.WriteLine($"{context.Request.Method} {context.Request.Path} -> {context.Response.StatusCode}");
            });

            new AuthApi(state, zonePort).Map(app);

            app.Start();
            var zone = new ZoneServer(state);
            try
            {
                zone.Start(zonePort);
            }
            catch
            {
                app.StopAsync().Wait();
                throw;
            }
            app.Lifetime.ApplicationStopping.Register(zone.Stop);
            return app;
        }
    }
}
