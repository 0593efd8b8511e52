using System;
using System.Diagnostics;

namespace Peltedex.Client.Net
{
    /// <summary>
    /// Estimateur d'écart entre l'horloge serveur et l'horloge locale (docs/protocole.md §0.9, §10).
    ///
    /// Méthode : NTP simplifié sur une fenêtre glissante de <see cref="WindowSize"/> mesures.
    /// L'écart retenu est celui de la mesure à <b>plus petit RTT</b> de la fenêtre : un RTT faible
    /// borne l'asymétrie possible du trajet (l'erreur est au plus RTT/2 dans le sens du trajet
    /// réellement asymétrique), tandis qu'une mesure lente peut sembler légitime mais n'est pas fiable.
    ///
    /// Pur et sans UnityEngine : instanciable en test unitaire, le temps local étant fourni par
    /// <see cref="LocalNowMs"/> (ou le constructeur).
    /// </summary>
    public sealed class ClockSync
    {
        /// <summary>Taille de la fenêtre des derniers échantillons (voir docs/protocole.md §0.9).</summary>
        public const int WindowSize = 8;

        private readonly Func<long> _localNow;

        /// <summary>
        /// Parallel ring buffers: index i in both arrays belongs to the same sample.
        /// </summary>
        private readonly double[] _offsets = new double[WindowSize];
        private readonly double[] _rtts = new double[WindowSize];
        private int _count;
        private int _next;
        private bool _hasCoarse;
        private double _coarseOffset;

        /// <param name="localNowMs">Horloge locale continue, en millisecondes. Par défaut <see cref="LocalNowMs"/>.</param>
        public ClockSync(Func<long> localNowMs = null)
        {
            _localNow = localNowMs ?? LocalNowMs;
        }

        /// <summary>
        /// Horloge locale continue en millisecondes. <c>DateTime.UtcNow</c> sert seulement pour le
        /// temps absolu (exp/iat, docs/protocole.md §2.2) ; les mesures de RTT passent par le
        /// chronomètre monotone.
        /// </summary>
        public static long LocalNowMs()
        {
            // Example: with a 10 MHz Stopwatch frequency, 25,000,000 ticks give 2,500 ms.
            return (long)(Stopwatch.GetTimestamp() * TicksToMilliseconds);
        }

        /// <summary>Au moins une mesure est disponible, affinée ou non.</summary>
        public bool HasEstimate => _count > 0 || _hasCoarse;

        /// <summary>Nombre de mesures conservées dans la fenêtre.</summary>
        public int SampleCount => _count;

        /// <summary>
        /// Écart estimé (ms) entre l'horloge serveur et locale : <c>serveur − locale</c>.
        /// Ajouté à une date locale, il la ramène dans le temps serveur. 0 sans mesure.
        /// </summary>
        public double OffsetMs
        {
            get
            {
                // Refined samples always take precedence over the coarse offset once at least one
                // exists.
                if (_count == 0)
                    return _hasCoarse ? _coarseOffset : 0d;
                int best = 0;
                for (int i = 1; i < _count; i++)
                {
                    // Strict less-than keeps the lowest index on equal RTTs.
                    if (_rtts[i] < _rtts[best])
                        best = i;
                }
                return _offsets[best];
            }
        }

        /// <summary>Plus petit RTT de la fenêtre (ms), 0 sans mesure affinée.</summary>
        public double BestRttMs
        {
            get
            {
                if (_count == 0)
                    return 0d;
                double best = _rtts[0];
                for (int i = 1; i < _count; i++)
                    best = Math.Min(best, _rtts[i]);
                return best;
            }
        }

        /// <summary>Temps serveur maintenant : <c>LocalNowMs() + OffsetMs</c> arrondi.</summary>
        public long ServerNowMs => _localNow() + (long)Math.Round(OffsetMs);

        /// <summary>Vide la fenêtre et l'estimation grossière (nouveau hôte de simulation).</summary>
        public void Reset()
        {
            // Array contents are not cleared; _count = 0 makes them unreachable.
            _count = 0;
            _next = 0;
            _hasCoarse = false;
            _coarseOffset = 0d;
        }

        /// <summary>
        /// Enregistre un échantillon (docs/protocole.md §0.9). <see cref="WindowSize"/> derniers
        /// échantillons, les plus anciens écrasés.
        /// </summary>
        ///<param name="serverTimeMs">Temps serveur de la mesure (ms).</param>
        /// <param name="rttMs">RTT en ms ; un RTT négatif sert de signal de mesure grossière (voir ci-dessous).</param>
        /// <param name="localReceiveMs">Temps local de réception (ms).</param>
        public void AddSample(long serverTimeMs, double rttMs, long localReceiveMs)
        {
            // RTT négatif : signal d'une mesure "grossière", sans RTT connu — donc
            // écart = serveur − local, sans correction de trajet.
            if (rttMs < 0)
            {
                // Example: server 5000, local receive 4900 gives a coarse offset of +100 ms.
                _coarseOffset = serverTimeMs - (double)localReceiveMs;
                _hasCoarse = true;
                return;
            }

            // Assumes a symmetric path: server 5000, RTT 40, local 4950 gives 5000 + 20 - 4950 =
            // 70 ms.
            _offsets[_next] = serverTimeMs + rttMs / 2d - localReceiveMs;
            _rtts[_next] = rttMs;
            // Wraps at WindowSize, overwriting the oldest sample once the window is full.
            _next = (_next + 1) % WindowSize;
            if (_count < WindowSize)
                _count++;
        }

        /// <summary>
        /// Milliseconds per Stopwatch tick.
        /// </summary>
        private static readonly double TicksToMilliseconds =
            1000d / Stopwatch.Frequency;
    }
}
