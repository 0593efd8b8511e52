namespace Peltedex.Client.Net
{
    using System;
    using MMO.Shared.Protocol;

    /// <summary>Lecture et port des titres de renommée sur le flux réseau ordonné.</summary>
    public interface IRenownNetwork
    {
        event Action<RenownSheet> RenownSheetReceived;
        event Action<RenownBanner> RenownBannerReceived;

        /// <summary>
        /// Neither call returns data; answers arrive only through the two events above.
        /// </summary>
        bool SendRenownRequest();

        /// <summary>Porte le titre d'un domaine.</summary>
        bool SendRenownWear(string domain);
    }
}
