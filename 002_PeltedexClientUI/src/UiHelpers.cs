using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.UI
{
    /// <summary>
    /// Utilitaires de construction d'UI (UI Toolkit).
    /// </summary>
    public static class UiHelpers
    {
        /// <summary>
        /// Élément d'un type donné par son nom dans l'UXML ; échoue avec un message clair
        /// (mauvais nom ou mauvais type dans le fichier) au lieu d'une NullReferenceException
        /// levée plus loin.
        /// </summary>
        public static T Require<T>(this VisualElement root, string name) where T : VisualElement
        {
            // Q also matches an element that has the right name but a different type as not found,
            // so that case throws the same error.
            var element = root.Q<T>(name);
            if (element == null)
                throw new System.InvalidOperationException(
                    "Élément UI « " + name + " » (" + typeof(T).Name + ") introuvable dans le document.");
            return element;
        }

        /// <summary>Affiche (ou cache) un élément.</summary>
        public static void SetVisible(this VisualElement element, bool visible)
        {
            // This changes display, not visibility, so a hidden element takes up no room in the
            // layout.
            element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>Affiche un message dans un label (vide ou null = caché).</summary>
        public static void ShowMessage(this Label label, string message)
        {
            bool any = !string.IsNullOrEmpty(message);
            // A null message becomes an empty text so the label never keeps an old message while
            // hidden.
            label.text = any ? message : string.Empty;
            SetVisible(label, any);
        }

        /// <summary>rootVisualElement du document, échoue clairement s'il n'y en a pas.</summary>
        public static VisualElement RootOf(this UIDocument document)
        {
            if (document == null)
                throw new System.InvalidOperationException("Composant UIDocument manquant.");
            var root = document.rootVisualElement;
            if (root == null)
                throw new System.InvalidOperationException("Le UIDocument n'a pas de rootVisualElement (UXML non assigné ?).");
            return root;
        }

        /// <summary>Touche « valider » du clavier (numérique ou principale).</summary>
        public static bool IsSubmitKey(KeyDownEvent evt)
            => evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter;
    }
}
