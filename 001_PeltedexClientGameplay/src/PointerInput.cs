using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Lit la souris et le clavier via le nouveau système d'Input (Input System Package, pas l'ancien).
    /// Le monde est en overlay pleine fenêtre en espace ÉCRAN — la position souris y est directe.
    /// </summary>
    public static class PointerInput
    {
        /// <summary>Position de la souris + boutons gauche / droit enfoncés cette frame ; faux sans souris.</summary>
        public static bool TryRead(out Vector2 position, out bool leftPressed, out bool rightPressed)
        {
            // Mouse.current is null when no mouse device is present. The outputs are still set on
            // that path.
            Mouse? mouse = Mouse.current;
            if (mouse == null)
            {
                position = default;
                leftPressed = false;
                rightPressed = false;
                return false;
            }
            position = mouse.position.ReadValue();
            // wasPressedThisFrame reports only the frame the press started, not a held button.
            leftPressed = mouse.leftButton.wasPressedThisFrame;
            rightPressed = mouse.rightButton.wasPressedThisFrame;
            return true;
        }

        // Raccourcis de jeu : lus DIRECTEMENT depuis le clavier, un getter static par action.

        /// <summary>Un champ de TEXte a le focus : les raccourcis JOUEUR lettrés se taisent (sac, quêtes, fiche, grimoire) — sinon
        /// saisir un mot ouvrait les fenêtres à chaque lettre.</summary>
        public static bool TextInputActive { get; set; }

        /// <summary>« I » : ouvrir / fermer le sac.</summary>
        public static bool InventoryPressed()
        {
            // Every lettered shortcut checks this flag first. Whoever owns text focus must clear
            // it, or these shortcuts stay silent.
            if (TextInputActive) return false; // saisir un « i » dans un champ n'ouvre pas le sac
            Keyboard? kb = Keyboard.current;
            return kb != null && kb.iKey.wasPressedThisFrame;
        }

        /// <summary>« J » : ouvrir / fermer le journal de quêtes.</summary>
        public static bool QuestLogPressed()
        {
            if (TextInputActive) return false;
            Keyboard? kb = Keyboard.current;
            return kb != null && kb.jKey.wasPressedThisFrame;
        }

        /// <summary>« C » : ouvrir / fermer la FICHE DE PERSONNAGE.</summary>
        public static bool CharacterPressed()
        {
            if (TextInputActive) return false;
            Keyboard? kb = Keyboard.current;
            return kb != null && kb.cKey.wasPressedThisFrame;
        }

        /// <summary>« S » : ouvrir / fermer le GRIMOIRE.</summary>
        public static bool SpellsPressed()
        {
            if (TextInputActive) return false;
            Keyboard? kb = Keyboard.current;
            return kb != null && kb.sKey.wasPressedThisFrame;
        }

        /// <summary>« Ctrl + L » : monter / descendre de monture.</summary>
        public static bool MountTogglePressed()
        {
            if (TextInputActive) return false;
            Keyboard? kb = Keyboard.current;
            // The L key must be pressed this frame while Ctrl is already held. Pressing Ctrl after
            // L does not trigger it.
            return kb != null && kb.lKey.wasPressedThisFrame && kb.ctrlKey.isPressed;
        }

        /// <summary>« G » : ouvrir / fermer les BALISES. Sans champ de texte actif.</summary>
        public static bool LinksPressed()
        {
            if (TextInputActive) return false;
            Keyboard? kb = Keyboard.current;
            return kb != null && kb.gKey.wasPressedThisFrame;
        }

        /// <summary>« Entrée » : ouvrir / fermer la FENÊTRE DE CHAT.</summary>
        public static bool ChatFocusPressed()
        {
            // This one is not gated by TextInputActive, so Enter can also close chat from inside
            // the field. Both the main Enter and the numpad Enter count.
            Keyboard? kb = Keyboard.current;
            return kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame);
        }

        /// <summary>« M » : ouvrir / fermer le MONDE EN GRAND. Sans champ de texte actif.</summary>
        public static bool MapPressed()
        {
            if (TextInputActive) return false;
            Keyboard? kb = Keyboard.current;
            return kb != null && kb.mKey.wasPressedThisFrame;
        }

        /// <summary>« F8 » : ouvrir le formulaire de feedback — n'importe quand, même avec un champ actif.</summary>
        public static bool FeedbackPressed()
        {
            // F keys type no text, so they are read even while a field has focus.
            Keyboard? kb = Keyboard.current;
            return kb != null && kb.f8Key.wasPressedThisFrame;
        }

        /// <summary>« F10 » : ouvrir le formulaire PHOTO — n'importe quand.</summary>
        public static bool PhotoPressed()
        {
            Keyboard? kb = Keyboard.current;
            return kb != null && kb.f10Key.wasPressedThisFrame;
        }

        /// <summary>« F12 » : capturer le monde directement.</summary>
        public static bool CapturePressed()
        {
            Keyboard? kb = Keyboard.current;
            return kb != null && kb.f12Key.wasPressedThisFrame;
        }

        /// <summary>« F3 » : instantané diagnostic.</summary>
        public static bool DebugPressed()
        {
            Keyboard? kb = Keyboard.current;
            return kb != null && kb.f3Key.wasPressedThisFrame;
        }

        /// <summary>Échap : RECULER (fermer une fenêtre ouverte, annuler). Lu même avec un champ actif.</summary>
        public static bool CancelPressed()
        {
            // Not gated, so Escape can always back out of a focused field.
            Keyboard? kb = Keyboard.current;
            return kb != null && kb.escapeKey.wasPressedThisFrame;
        }

        /// <summary>ESPACE : confirmer / action principale. Sans champ de texte actif.</summary>
        public static bool ConfirmPressed()
        {
            if (TextInputActive) return false;
            Keyboard? kb = Keyboard.current;
            return kb != null && kb.spaceKey.wasPressedThisFrame;
        }

        // Chiffres 1-9,0 : les clés Digit1..Digit9 puis Digit0 — l'ORDRE des chiffres est celui de l'affichage.
        private static readonly Key[] DigitKeys =
            { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9, Key.Digit0 };

        /// <summary>Raccourcis de SORTS — 20 emplacements, chiffres du CLAVIER, 10 par ligne.
        /// Ligne 1 : chiffre seul ; ligne 2 : Maj + chiffre.</summary>
        public const int SpellSlots = 20;

        /// <summary>Sorts par ligne.</summary>
        public const int SpellsPerRow = 10;

        /// <summary>Slot de SORT déclenché cette frame, -1 sinon.</summary>
        public static int SpellSlotPressed()
        {
            if (TextInputActive) return -1;
            Keyboard? kb = Keyboard.current;
            if (kb == null) return -1;
            // shiftKey compte GAUCHE et DROITE.
            bool shift = kb.shiftKey.isPressed;
            for (int digit = 0; digit < DigitKeys.Length; digit++)
            {
                if (kb[DigitKeys[digit]].wasPressedThisFrame) return SlotFor(digit, shift);
            }
            return -1;
        }

        /// <summary>Chiffre + maj → slot brut 0..19 : chiffre seul → cases 0..9, Maj + chiffre → cases 10..19.</summary>
        public static int SlotFor(int digitIndex, bool shift) => digitIndex + (shift ? SpellsPerRow : 0);

        /// <summary>Libellé de touche d'un slot : « 3 » ou « Maj 3 ».</summary>
        public static string SlotKeyLabel(int slot)
        {
            // Reverses SlotFor. Slot 12 gives digit 3 and "Maj 3". Slot 9 gives 10, which is shown
            // as "0".
            int digit = slot % SpellsPerRow + 1;
            string glyph = digit == SpellsPerRow ? "0" : digit.ToString(CultureInfo.InvariantCulture);
            return slot < SpellsPerRow ? glyph : "Maj " + glyph;
        }
    }
}
