/*
 * Boots the player with PELTEDEX_DATA pointed at a new, empty temporary folder, so there is no
 * saved session. It then runs frames until the app reaches Login, stopping after 300 frames, and
 * keeps every line displayed along the way. The environment and version labels are checked against
 * that whole list, because the boot screen may be gone once Login is reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Peltedex.Client.Core;
using Peltedex.Player;
using UnityEngine;
using Xunit;

namespace Peltedex.Client.Tests.Start
{
    /// <summary>The player's statics (frame loop, scenes, GameApp.Instance, PELTEDEX_DATA) are the process's: run alone.</summary>
    [CollectionDefinition("Player", DisableParallelization = true)]
    public sealed class PlayerCollection
    {
    }

    [Collection("Player")]
    public sealed class BootSceneTests
    {
        [Fact]
        public void Without_a_saved_session_the_boot_screen_shows_the_environment_then_goes_to_Login()
        {
            string data = Path.Combine(Path.GetTempPath(), "peltedex-boot-" + Guid.NewGuid().ToString("N"));
            string previousData = Environment.GetEnvironmentVariable("PELTEDEX_DATA");
            SynchronizationContext previousContext = SynchronizationContext.Current;
            // This is set before Startup.Run so the player reads its saved data from the empty
            // folder.
            Environment.SetEnvironmentVariable("PELTEDEX_DATA", data);
            try
            {
                Startup.Run();
                List<string> shown = new List<string>();
                for (int frame = 0; frame < 300 && GameApp.Instance.State.Current != AppState.Login; frame++)
                {
                    PlayerLoop.RunFrame();
                    // Lines are added up frame by frame, since a later frame no longer lists what
                    // the boot screen showed.
                    shown.AddRange(Commands.Displayed());
                    Thread.Sleep(5);
                }

                Assert.Equal(AppState.Login, GameApp.Instance.State.Current);
                Assert.Contains("Label status: Environnement : Développement", shown);
                Assert.Contains("Label version: v" + Application.version, shown);
            }
            finally
            {
                PlayerLoop.Quit();
                SynchronizationContext.SetSynchronizationContext(previousContext);
                Environment.SetEnvironmentVariable("PELTEDEX_DATA", previousData);
                Directory.Delete(data, true);
            }
        }
    }
}
