using System;
using Peltedex.Client.Data;

namespace Peltedex.Client.Core
{
    /// <summary>
    /// Choix de l'environnement à l'exécution.
    ///
    /// Règle :
    ///   - `-peltedex-env prod`/`dev` sur la ligne de commande l'emporte toujours,
    ///   - build de production → production,
    ///   - build de développement → développement.
    /// </summary>
    public static class EnvironmentSelector
    {
        public const string CommandLineOption = "-peltedex-env";

        public static EnvironmentConfig Select(EnvironmentConfig development, EnvironmentConfig production, string[] args, bool developmentBuild)
        {
            if (args != null)
            {
                // Stops one short of the end because the option needs a following value; a
                // trailing "-peltedex-env" with no value is ignored.
                for (int index = 0; index < args.Length - 1; index++)
                {
                    if (!string.Equals(args[index], CommandLineOption, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // An unrecognised value is skipped and the scan goes on, so a later valid
                    // occurrence can still win; the first valid one returns.
                    string value = args[index + 1];
                    if (string.Equals(value, "prod", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(value, "production", StringComparison.OrdinalIgnoreCase))
                    {
                        return production;
                    }

                    if (string.Equals(value, "dev", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(value, "development", StringComparison.OrdinalIgnoreCase))
                    {
                        return development;
                    }
                }
            }

            // With no usable option, the build kind decides. Either config may be null here; the
            // caller checks.
            return developmentBuild ? development : production;
        }
    }
}
