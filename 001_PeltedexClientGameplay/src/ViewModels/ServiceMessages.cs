using MMO.Shared.Protocol;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>
    /// Player-facing wording of the NPC services and of the refusals the server sends back for
    /// services, the inventory and the character sheet. French, non-technical; an empty string
    /// means there is nothing to show.
    /// </summary>
    public static class ServiceMessages
    {
        /// <summary>Label of the dialogue button that opens the service an NPC offers.</summary>
        public static string ServiceButton(ServiceKind kind)
        {
            switch (kind)
            {
                case ServiceKind.Shop: return "Voir les marchandises";
                case ServiceKind.Healer: return "Me faire soigner";
                case ServiceKind.Respec: return "Réinitialiser mes caractéristiques";
                case ServiceKind.Workshop: return "Utiliser l'atelier";
                case ServiceKind.AuctionHouse: return "Consulter l'hôtel des ventes";
                // A kind this client does not know still gets a clickable, neutral label.
                default: return "Service";
            }
        }

        /// <summary>Why a service request (shop, healer, workshop, auction…) was refused.</summary>
        public static string Describe(ServiceRejectReason reason)
        {
            switch (reason)
            {
                case ServiceRejectReason.None: return string.Empty;
                case ServiceRejectReason.UnknownNpc: return "Ce service n'est plus disponible ici.";
                case ServiceRejectReason.OutOfRange: return "Tu es trop loin de ce personnage.";
                case ServiceRejectReason.InFight: return "Impossible pendant un combat.";
                case ServiceRejectReason.NotEnoughFlouz: return "Tu n'as pas assez de Flouz.";
                case ServiceRejectReason.BagFull: return "Ton sac est plein.";
                case ServiceRejectReason.UnknownItem: return "Cet objet n'est plus disponible.";
                case ServiceRejectReason.BadQuantity: return "Quantité invalide.";
                case ServiceRejectReason.LevelTooLow: return "Ton niveau est trop bas.";
                case ServiceRejectReason.MissingIngredients: return "Il te manque des ingrédients.";
                case ServiceRejectReason.ListingGone: return "Cette annonce n'existe plus : elle a été vendue ou retirée.";
                case ServiceRejectReason.Throttled: return "Doucement, patiente un instant.";
                // A refusal always says something, even one this client does not know yet.
                default: return "Action refusée.";
            }
        }

        /// <summary>Why an inventory action (equip, use, destroy, move) was refused.</summary>
        public static string Describe(InventoryRejectReason reason)
        {
            switch (reason)
            {
                case InventoryRejectReason.None: return string.Empty;
                case InventoryRejectReason.UnknownItem: return "Cet objet n'est plus dans ton sac.";
                case InventoryRejectReason.InFight: return "Impossible pendant un combat.";
                case InventoryRejectReason.WrongSlot: return "Cet objet ne va pas à cet emplacement.";
                case InventoryRejectReason.LevelTooLow: return "Ton niveau est trop bas pour cet objet.";
                case InventoryRejectReason.NotUsable: return "Cet objet ne s'utilise pas.";
                case InventoryRejectReason.QuestItem: return "Impossible : c'est un objet de quête.";
                case InventoryRejectReason.BadQuantity: return "Quantité invalide.";
                case InventoryRejectReason.BagFull: return "Ton sac est plein.";
                default: return "Action refusée.";
            }
        }

        /// <summary>Why a character action (characteristic points, renown domain) was refused.</summary>
        public static string Describe(CharacterRejectReason reason)
        {
            switch (reason)
            {
                case CharacterRejectReason.None: return string.Empty;
                case CharacterRejectReason.UnknownStat: return "Cette caractéristique n'existe pas.";
                case CharacterRejectReason.NotEnoughPoints: return "Tu n'as pas assez de points à répartir.";
                case CharacterRejectReason.InFight: return "Impossible pendant un combat.";
                case CharacterRejectReason.UnknownDomain: return "Ce domaine de renommée n'existe pas.";
                case CharacterRejectReason.Throttled: return "Doucement, patiente un instant.";
                default: return "Action refusée.";
            }
        }

        /// <summary>
        /// Confirmation of a service request that went through. Every service result comes
        /// through here (the merchant window shows them all), the auction and workshop ones
        /// included; a kind this client does not know shows nothing.
        /// </summary>
        public static string Describe(ServiceResult result)
        {
            if (result == null)
            {
                return string.Empty;
            }
            switch (result.Kind)
            {
                case ServiceRequestKind.ShopBuy: return "Achat effectué.";
                case ServiceRequestKind.ShopSell: return "Vente effectuée.";
                case ServiceRequestKind.Respec: return "Caractéristiques réinitialisées : tes points sont à répartir.";
                case ServiceRequestKind.Heal: return "Te voilà soigné.";
                case ServiceRequestKind.Craft: return "Fabrication réussie.";
                case ServiceRequestKind.SpellVariant: return "Variante de sort changée.";
                case ServiceRequestKind.AuctionList: return "Annonce mise en vente.";
                case ServiceRequestKind.AuctionBuy: return "Achat effectué : l'objet est dans ton sac.";
                case ServiceRequestKind.AuctionCollect: return "Ventes encaissées et invendus repris.";
                case ServiceRequestKind.AuctionCancel: return "Annonce retirée : l'objet revient dans ton sac.";
                default: return string.Empty;
            }
        }
    }
}
