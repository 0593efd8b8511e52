using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Peltedex.Client.Core;
using Peltedex.Player;
using Peltedex.Stubs.GameServer;
using UnityEngine;
using Xunit;

namespace Peltedex.Client.Tests.Start
{
    /// <summary>
    /// A player's jobs typed into the player as a person would, against the server stand-in on the development
    /// port, with saved data of its own; the player's statics are the process's, hence the one collection.
    /// </summary>
    [Collection("Player")]
    public abstract class PlayerTest : IDisposable
    {
        protected readonly GameState State = new GameState(TimeSpan.FromMinutes(15));
        readonly WebApplication _server;
        readonly string _data = Path.Combine(Path.GetTempPath(), "peltedex-test-" + Guid.NewGuid().ToString("N"));
        readonly string _previousData = Environment.GetEnvironmentVariable("PELTEDEX_DATA");
        readonly SynchronizationContext _previousContext = SynchronizationContext.Current;

        protected PlayerTest()
        {
            _server = Peltedex.Stubs.GameServer.Program.Start(State, 5080, 7777);
            Environment.SetEnvironmentVariable("PELTEDEX_DATA", _data);
        }

        public void Dispose()
        {
            PlayerLoop.Quit();
            SynchronizationContext.SetSynchronizationContext(_previousContext);
            Environment.SetEnvironmentVariable("PELTEDEX_DATA", _previousData);
            _server.StopAsync().Wait();
            Directory.Delete(_data, true);
        }

        protected internal static void Frames(Func<bool> until, double seconds = 5)
        {
            var clock = Stopwatch.StartNew();
            do
            {
                PlayerLoop.RunFrame();
                Thread.Sleep(5);
            }
            while (!until() && clock.Elapsed.TotalSeconds < seconds);
        }

        /// <summary>Runs the commands, a frame after each.</summary>
        protected static void Run(params string[] commands)
        {
            foreach (string command in commands)
            {
                Commands.Run(command, out _);
                PlayerLoop.RunFrame();
            }
        }

        /// <summary>Runs the commands, then frames until the screen shows the expected line.</summary>
        protected internal static void Type(string expected, params string[] commands)
        {
            Run(commands);
            Frames(() => Commands.Displayed().Contains(expected));
            Assert.Contains(expected, Commands.Displayed());
        }

        /// <summary>The pointer command onto what `show world` lists under that name now (a cell's ground: "Sol 6,2").</summary>
        protected static string PointerOn(string name)
        {
            string line = Commands.World().First(entry => entry.StartsWith(name + " (") && entry.Contains(" screen "));
            string[] screen = line[(line.LastIndexOf(" screen ") + 8)..].Split(' ');
            return $"pointer {screen[0]} {screen[1]}";
        }

        protected static void Start(AppState expected)
        {
            Startup.Run();
            Frames(() => GameApp.Instance.State.Current == expected);
            Assert.Equal(expected, GameApp.Instance.State.Current);
            Frames(() => false, 0.2);
        }

        /// <summary>Registers an account with no character: the character list.</summary>
        protected static void Register(string email = "ana@exemple.fr")
        {
            Start(AppState.Login);
            Type("Label account: 0 personnages",
                "click toggle-mode", "type email " + email, "type password motdepasse1", "type password-confirm motdepasse1", "click submit");
        }

        /// <summary>Registers, creates a character of the first class and enters the world with it.</summary>
        protected static void EnterWorld(string name = "Ondine", string email = "ana@exemple.fr")
        {
            Register(email);
            Type("Label card-name: " + name, "click new-character", "type character-name " + name, "click create");
            Type("Label hud-name: " + name, "click play");
            Frames(() => Commands.Displayed().Contains("Label hud-map: Prairie des Saules"));
        }
    }
}
