/*
 * Builds the credits window as an overlay added to a host element. Show assembles a title, a
 * scroll view of headings and lines taken from CreditsContent, two buttons opening external pages
 * and a close button. The close button, a press on the backdrop and Escape all close the window by
 * removing the overlay from the hierarchy. CreditsContent keeps the text apart from the UI, so
 * AsPlainText renders the same sections as plain text.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.UI
{
    /// <summary>
    /// Fenêtre des crédits. Le texte vient de <see cref="CreditsContent"/>.
    /// </summary>
    public static class CreditsScreen
    {
        /// <summary>
        /// Used both as the element name, which Show looks up to detect an open window, and as the
        /// backdrop's USS class.
        /// </summary>
        private const string OverlayName = "credits-overlay";

        /// <summary>N'ouvre pas deux fois la fenêtre si le joueur clique plusieurs fois sur le bouton.</summary>
        public static void Show(VisualElement host)
        {
            // A second call while the overlay is still attached under host does nothing, as does a
            // null host.
            if (host == null || host.Q<VisualElement>(OverlayName) != null)
            {
                return;
            }

            // Focusable so it can receive the KeyDownEvent for Escape.
            VisualElement overlay = new() { name = OverlayName, focusable = true };
            overlay.AddToClassList(OverlayName);

            VisualElement panel = new();
            panel.AddToClassList("credits-panel");

            Label title = new("Crédits");
            title.AddToClassList("credits-title");
            panel.Add(title);

            ScrollView scroll = new(ScrollViewMode.Vertical);
            scroll.AddToClassList("credits-scroll");
            // Each section yields a heading label followed by one label per line, all in the same
            // scroll view.
            foreach ((string heading, string[] lines) in CreditsContent.Sections())
            {
                Label headingLabel = new(heading);
                headingLabel.AddToClassList("credits-heading");
                scroll.Add(headingLabel);

                foreach (string line in lines)
                {
                    Label lineLabel = new(line);
                    lineLabel.AddToClassList("credits-line");
                    scroll.Add(lineLabel);
                }
            }

            // Link buttons open the addresses held in CreditsContent through Application.OpenURL.
            Button iconSite = new(() => Application.OpenURL(CreditsContent.IconsSiteUrl)) { text = "Ouvrir game-icons.net" };
            iconSite.AddToClassList("button");
            iconSite.AddToClassList("button--link");
            scroll.Add(iconSite);

            Button iconLicense = new(() => Application.OpenURL(CreditsContent.IconsLicenseUrl)) { text = "Lire la licence CC BY 3.0" };
            iconLicense.AddToClassList("button");
            iconLicense.AddToClassList("button--link");
            scroll.Add(iconLicense);
            panel.Add(scroll);

            // Captures this overlay instance, so the button removes exactly the element built by
            // this call.
            Button close = new(() => Close(overlay)) { text = "Fermer" };
            close.AddToClassList("button");
            close.AddToClassList("button--primary");
            close.AddToClassList("credits-close");
            panel.Add(close);

            overlay.Add(panel);

            // Cliquer hors du cadre ferme aussi la fenêtre ; `target` évite de fermer quand le panel bouillonne.
            overlay.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Presses inside the panel bubble up with a child as target and are ignored; only
                // presses on the backdrop itself close.
                if (evt.target == overlay)
                {
                    Close(overlay);
                }
            });

            // Échap ferme aussi la fenêtre.
            overlay.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Escape)
                {
                    // Stopping propagation keeps the Escape press from reaching handlers higher in
                    // the hierarchy.
                    evt.StopPropagation();
                    Close(overlay);
                }
            });

            host.Add(overlay);
            // Drawn above the host's other children.
            overlay.BringToFront();
            // Focus is given in a scheduled callback after the overlay is attached, so Escape
            // works without clicking first.
            overlay.schedule.Execute(() => overlay.Focus());
        }

        private static void Close(VisualElement overlay)
        {
            // Once removed, the name lookup in Show no longer finds it, so the window can be
            // opened again.
            overlay.RemoveFromHierarchy();
        }
    }

    /// <summary>Texte des crédits, séparé de l'interface UIElements.</summary>
    public static class CreditsContent
    {
        /// <summary>Auteurs des icônes reprises de game-icons.net.</summary>
        public static readonly IReadOnlyList<string> IconAuthors = new[]
        {
            "Lorc", "Delapouite", "Lucas", "Willdabeast", "Skoll", "DarkZaitzev", "Caro Asercion",
            "Kier Heyl", "Sbed", "Carl Olsen", "Zeromancer"
        };

        public const string IconsSiteUrl = "https://game-icons.net";
        public const string IconsLicenseUrl = "https://creativecommons.org/licenses/by/3.0/";

        /// <summary>
        /// Builds a new array on each call; the author line joins IconAuthors with commas, e.g.
        /// three names give "Auteurs : A, B, C.".
        /// </summary>
        public static IReadOnlyList<(string Heading, string[] Lines)> Sections() => new[]
        {
            ("Arkös", new[]
            {
                "Un jeu créé par Lou Exemplaire.",
                "Merci à toutes celles et ceux qui testent Arkös et prennent le temps d'écrire leurs retours."
            }),
            ("Icônes des objets et des sorts", new[]
            {
                "Les icônes viennent de game-icons.net, sous licence Creative Commons BY 3.0 (https://creativecommons.org/licenses/by/3.0/).",
                "Auteurs : " + string.Join(", ", IconAuthors) + ".",
                "Les dessins ont été recolorés et placés sur un badge ; leur forme n'a pas été modifiée autrement."
            }),
            ("Police de l'interface", new[]
            {
                "DejaVu Sans, police libre (licence Bitstream Vera), © Bitstream, Inc. et les contributeurs de DejaVu."
            }),
            ("Bibliothèques", new[]
            {
                "Unity, © Unity Technologies.",
                "LiteNetLib et MemoryPack, distribués sous licence MIT."
            })
        };

        /// <summary>Version texte brut des crédits.</summary>
        public static string AsPlainText()
        {
            StringBuilder text = new();
            foreach ((string heading, string[] lines) in Sections())
            {
                // Each section becomes its heading, its lines, then a blank line.
                text.AppendLine(heading);
                foreach (string line in lines)
                {
                    text.AppendLine(line);
                }

                text.AppendLine();
            }

            // TrimEnd drops the blank line and newline left after the last section.
            return text.ToString().TrimEnd();
        }
    }
}
