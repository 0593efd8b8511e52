/*
 * Holds an immutable snapshot of connection progress, plus the retry limits and backoff bounds
 * that GameApp fills from its configuration.
 */
namespace Peltedex.Client.Core
{
    /// <summary>Photographie de l'avancement, diffusée aux écrans à chaque changement de phase.</summary>
    public sealed class ZoneSessionStatus
    {
        public ZoneSessionStatus(ZonePhase phase, int attempt, int maxAttempts, double retryInSeconds, string message, bool sessionExpired)
        {
            Phase = phase;
            Attempt = attempt;
            MaxAttempts = maxAttempts;
            RetryInSeconds = retryInSeconds;
            // A null message becomes empty, so screens never receive null.
            Message = message ?? string.Empty;
            SessionExpired = sessionExpired;
        }

        public ZonePhase Phase { get; }
        public int Attempt { get; }
        public int MaxAttempts { get; }
        public double RetryInSeconds { get; }
        public string Message { get; }
        public bool SessionExpired { get; }
    }

    public sealed class ZoneSessionSettings
    {
        public int MaxInitialAttempts { get; set; } = 3;
        public int MaxReconnectAttempts { get; set; } = 5;
        public float BaseDelaySeconds { get; set; } = 1f;
        public float MaxDelaySeconds { get; set; } = 8f;

        public double DelayFor(int failures)
        {
            // Doubles the delay from the base and caps it. With the defaults, failures 1, 2, 3, 4
            // and 5 give 1, 2, 4, 8 and 8 seconds. Zero or a negative count is treated like one
            // failure.
            return System.Math.Min(BaseDelaySeconds * System.Math.Pow(2, System.Math.Max(0, failures - 1)), MaxDelaySeconds);
        }
    }
}
