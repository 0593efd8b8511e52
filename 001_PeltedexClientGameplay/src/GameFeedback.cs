/*
 * Turns session and HUD events into timed visual effects on the HUD's effect layer: a level-up
 * halo and title, banners for quests and Hauts Faits shown one at a time from a queue, and loot
 * icons and coins that fly from the character to the bag button and the Flouz counter. The event
 * handlers only set timers or enqueue work. Tick, called repeatedly by the owner, ends expired
 * effects against Time.unscaledTime, starts the next banner after a short gap, and launches queued
 * loot only while the action bar is visible. Each flight and floating gain runs on its own element
 * scheduler and removes its element when it finishes. Dispose detaches the four handlers that the
 * constructor attached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Peltedex.Client.Core;
using Peltedex.Client.Net;
using Peltedex.Client.UI;
using MMO.Shared.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    // La mise en scene des acquis du joueur : la montee de niveau et les
    // bandeaux de quete et de Hauts Faits, le butin qui vole dans le sac
    // (et les Flouz dans le compteur d'or) pour qu'on voie d'ou il vient.
    // Tout reste cosmetique.
    public sealed class GameFeedback : IDisposable
    {
        /// <summary>
        /// These are display durations in seconds of unscaled time. The quest and renown values
        /// become QuestBanner.Seconds, and LevelSeconds sets how long the level halo and title stay
        /// on.
        /// </summary>
        private const float QuestSeconds = 4.5f;
        private const float QuestDoneSeconds = 6.5f;
        private const float RenownSeconds = 5f;       // Hauts Faits : notable.
        private const float RenownGrandSeconds = 7f;  // Hauts Faits : moment fort.
        private const float LevelSeconds = 2.6f;
        private const float FlightSeconds = 0.75f;     // Durée du vol d'un objet.
        private const float FlightStagger = 0.12f;     // Décalage entre les vols.
        /// <summary>
        /// A loot batch launches at most this many item icons, and items beyond the cap get no
        /// icon.
        /// </summary>
        private const int MaxFlyingItems = 6;          // Compactage du lot.
        private const float LootIconSize = 44f;        // Icône en vol (écran).

        private readonly ZoneSessionController _session;
        private readonly WorldHud _hud;
        private readonly Func<Vector3?> _selfPosition;

        private readonly VisualElement _layer;
        private readonly VisualElement _halo;
        private readonly Label _levelTitle;
        private readonly VisualElement _quest;
        private readonly Label _questKind;
        private readonly Label _questTitle;
        private readonly Label _questText;

        /// <summary>
        /// _questUntil and _levelUntil hold the unscaled time at which the current banner or level
        /// effect ends, and zero means nothing is showing; Tick compares against them.
        /// </summary>
        private float _questUntil;
        private float _levelUntil;
        private float _questFreeAt;  // un bandeau ne passe pas sous l'autre
        /// <summary>
        /// A banner waiting in the queue. Done and Renown switch independent style classes when it
        /// is shown, so a grand Hauts Faits banner carries both.
        /// </summary>
        private struct QuestBanner
        {
            public string? Kind;
            public string? Title;
            public string? Text;
            public float Seconds;
            public bool Done;   // style doré : quête terminée ou moment fort
            public bool Renown; // style Hauts Faits
        }
        private readonly Queue<QuestBanner> _quests = new Queue<QuestBanner>();
        /// <summary>
        /// Loot batches wait here until Tick sees the action bar visible, so nothing flies while it
        /// is hidden.
        /// </summary>
        private readonly Queue<LootReceived> _pendingLoot = new Queue<LootReceived>();

        /// <summary>
        /// Session and hud must not be null, but selfPosition may be, in which case flights start
        /// from the screen centre. The effect elements are looked up once, by name, inside the
        /// HUD's FxLayer.
        /// </summary>
        public GameFeedback(ZoneSessionController session, WorldHud hud, Func<Vector3?>? selfPosition)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _hud = hud ?? throw new ArgumentNullException(nameof(hud));
            _selfPosition = selfPosition;

            _layer = hud.FxLayer;
            _halo = _layer.Require<VisualElement>("fx-halo");
            _levelTitle = _layer.Require<Label>("fx-level");
            _quest = _layer.Require<VisualElement>("fx-quest");
            _questKind = _layer.Require<Label>("fx-quest-kind");
            _questTitle = _layer.Require<Label>("fx-quest-title");
            _questText = _layer.Require<Label>("fx-quest-text");

            // These handlers stay attached until Dispose, because the session and HUD hold
            // references to them.
            _session.QuestEventReceived += OnQuestEvent;
            _session.RenownBannerReceived += OnRenownBanner;
            _session.LootObtained += OnLoot;
            _hud.LevelReached += OnLevelReached;
        }

        public void Dispose()
        {
            _session.QuestEventReceived -= OnQuestEvent;
            _session.RenownBannerReceived -= OnRenownBanner;
            _session.LootObtained -= OnLoot;
            _hud.LevelReached -= OnLevelReached;
        }

        // Horloge réelle (Time.unscaledTime) pour tous les effets.
        public void Tick()
        {
            var now = Time.unscaledTime;

            // Removing the --on classes hides the halo and title, and resetting _levelUntil to
            // zero stops the check from running again.
            if (_levelUntil > 0f && now >= _levelUntil)
            {
                _levelUntil = 0f;
                _halo.RemoveFromClassList("fx-halo--on");
                _levelTitle.RemoveFromClassList("fx-level--on");
            }

            if (_questUntil > 0f && now >= _questUntil)
            {
                _questUntil = 0f;
                _quest.RemoveFromClassList("fx-quest--on");
            }
            // A banner starts only when none is showing and the 0.3 s gap set by ShowQuest has
            // passed. At most one banner is dequeued per Tick.
            if (_questUntil <= 0f && _quests.Count > 0 && now >= _questFreeAt)
                ShowQuest(_quests.Dequeue());

            // The whole loot queue drains at once when the action bar is visible. While the bar is
            // hidden, the queue keeps growing.
            while (_pendingLoot.Count > 0 && _hud.ActionBarVisible)
                FlyLoot(_pendingLoot.Dequeue());
        }

        /// <summary>
        /// A new level reached while the effect is still on rewrites the title and pushes back the
        /// end time; nothing is queued.
        /// </summary>
        private void OnLevelReached(int level)
        {
            _levelTitle.text = $"Niveau {level.ToString(CultureInfo.InvariantCulture)}";
            _halo.AddToClassList("fx-halo--on");
            _levelTitle.AddToClassList("fx-level--on");
            _levelUntil = Time.unscaledTime + LevelSeconds;
        }

        /// <summary>
        /// Only Accepted, ObjectiveCompleted and Completed produce banners, and any other kind is
        /// ignored. Completed shows the reward line with the gold style and the longer duration.
        /// </summary>
        private void OnQuestEvent(QuestEvent questEvent)
        {
            switch (questEvent.Kind)
            {
                case QuestEventKind.Accepted:
                    _quests.Enqueue(new QuestBanner
                    {
                        Kind = "Nouvelle quête",
                        Title = questEvent.Title,
                        Text = questEvent.Text,
                        Seconds = QuestSeconds,
                    });
                    break;
                case QuestEventKind.ObjectiveCompleted:
                    _quests.Enqueue(new QuestBanner
                    {
                        Kind = "Étape accomplie",
                        Title = questEvent.Title,
                        Text = questEvent.Text,
                        Seconds = QuestSeconds,
                    });
                    break;
                case QuestEventKind.Completed:
                    _quests.Enqueue(new QuestBanner
                    {
                        Kind = "Quête terminée",
                        Title = questEvent.Title,
                        Text = Rewards(questEvent),
                        Seconds = QuestDoneSeconds,
                        Done = true,
                    });
                    break;
            }
        }

        // Le lot de la quête : XP, Flouz, objets, niveau gagné.
        public static string Rewards(QuestEvent questEvent)
        {
            // Zero or negative XP and Flouz are skipped, and each item adds "quantity × name".
            // Example: 120 XP, no Flouz, one item of quantity 2 named X, and a level-up to 5 give
            // "+120 XP · 2 × X · niveau 5 !". A quest with no rewards gives an empty string, and
            // ShowQuest then hides the text label.
            var parts = new List<string>();
            if (questEvent.Experience > 0)
                parts.Add($"+{questEvent.Experience.ToString(CultureInfo.InvariantCulture)} XP");
            if (questEvent.Flouz > 0)
                parts.Add($"+{questEvent.Flouz.ToString(CultureInfo.InvariantCulture)} Flouz");
            foreach (var item in questEvent.Items)
                parts.Add($"{item.Quantity.ToString(CultureInfo.InvariantCulture)} × {item.Name}");
            var text = new StringBuilder(string.Join(" · ", parts));
            // The separator is added only when something comes before it, so a reward that is only
            // a level reads "niveau 5 !".
            if (questEvent.LeveledUp)
                text.Append(text.Length > 0 ? " · " : string.Empty)
                    .Append("niveau ").Append(questEvent.Level.ToString(CultureInfo.InvariantCulture))
                    .Append(" !");
            return text.ToString();
        }

        /// <summary>
        /// The banner's timer starts here. Example: a 4.5 s banner shown at t=10 ends at 14.5, and
        /// the next banner may start at 14.8.
        /// </summary>
        private void ShowQuest(QuestBanner banner)
        {
            _questKind.text = banner.Kind;
            _questTitle.text = banner.Title ?? string.Empty;
            _questText.text = banner.Text ?? string.Empty;
            _questText.SetVisible(!string.IsNullOrEmpty(banner.Text));
            _quest.EnableInClassList("fx-quest--done", banner.Done);
            _quest.EnableInClassList("fx-quest--renown", banner.Renown);
            _quest.AddToClassList("fx-quest--on");
            _questUntil = Time.unscaledTime + banner.Seconds;
            _questFreeAt = _questUntil + 0.3f; // un beat entre deux bandeaux
        }

        // Le bandeau des Hauts Faits : le texte vient du serveur, un bandeau
        // sans titre est ignoré. Les moments forts prennent le ton doré.
        private void OnRenownBanner(RenownBanner? banner)
        {
            // A banner that is null or has no title is dropped. FameEarned and FamePower banners
            // last 7 s with the gold style, and the others last 5 s.
            if (banner == null || string.IsNullOrEmpty(banner.Title)) return;
            var grand = IsGrand(banner.Kind);
            _quests.Enqueue(new QuestBanner
            {
                Kind = banner.Heading,
                Title = banner.Title,
                Text = banner.Text,
                Seconds = grand ? RenownGrandSeconds : RenownSeconds,
                Done = grand,
                Renown = true,
            });
        }

        public static bool IsGrand(RenownBannerKind kind)
        {
            return kind == RenownBannerKind.FameEarned || kind == RenownBannerKind.FamePower;
        }

        /// <summary>
        /// A batch with no positive Flouz and no items is dropped before it reaches the queue.
        /// </summary>
        private void OnLoot(LootReceived? loot)
        {
            if (loot == null || (loot.Flouz <= 0 && loot.Items.Length == 0)) return;
            _pendingLoot.Enqueue(loot);
        }

        // Le lot vole d'abord, le gain s'annonce à l'arrivée : les icônes
        // partent du personnage et le bouton du sac rebondit à chaque
        // arrivée ; les Flouz volent vers le compteur d'or.
        private void FlyLoot(LootReceived loot)
        {
            // All flights in a batch share one origin, computed when the batch is dequeued. Item
            // icons are delayed by 0.12 s each, and the coin follows one step after the last icon.
            // Example: three items leave at 0, 0.12 and 0.24 s, and the coin at 0.36 s.
            var origin = StartPoint();
            var bag = _hud.MenuButton("btn-inventory");
            var flying = 0;

            // flying counts the icons launched, so the loop stops at MaxFlyingItems even when more
            // items remain.
            for (var i = 0; i < loot.Items.Length && flying < MaxFlyingItems; i++, flying++)
            {
                var item = loot.Items[i];
                var icon = new VisualElement { pickingMode = PickingMode.Ignore };
                icon.AddToClassList("fx-loot");
                icon.AddToClassList("fx-loot--" + Peltedex.Client.Gameplay.ViewModels.ItemText.RarityClass(item.Rarity));
                UiIcons.ApplyItem(icon, item.TemplateId, item.Name, LootIconSize);
                // Each arriving icon pulses the bag button again.
                Fly(icon, origin, bag, flying * FlightStagger, () => Pulse(bag, "menu-button--pulse"));
            }

            if (loot.Flouz > 0)
            {
                var flouz = _hud.FlouzLabel;
                var coin = new VisualElement { pickingMode = PickingMode.Ignore };
                coin.AddToClassList("fx-coin");
                // The floating gain shows the whole batch's Flouz once, when the coin arrives.
                Fly(coin, origin, flouz, flying * FlightStagger, () =>
                {
                    Pulse(flouz, "hud-flouz--pulse");
                    Gain(flouz, "+" + loot.Flouz.ToString(CultureInfo.InvariantCulture));
                });
            }
        }

        // La poitrine du personnage si projetable, sinon le centre de
        // l'écran.
        private Vector2 StartPoint()
        {
            // The projected point is 1.4 units above the character's world position. If there is
            // no position or the projection fails, the centre of the HUD root's layout is used.
            var self = _selfPosition?.Invoke();
            if (self != null && _hud.Labels.TryProject(self.Value + Vector3.up * 1.4f, out var projected))
                return projected;
            var layout = _hud.Root.layout;
            return new Vector2(layout.width * 0.5f, layout.height * 0.5f);
        }

        // Vol d'icône en Bézier quadratique vers le centre du bouton cible :
        // monte au-dessus des deux points puis tombe dans le bouton (easing
        // sortant), apparaît en fondu et rétrécit en route.
        private void Fly(VisualElement element, Vector2 from, VisualElement target, float delay, Action? arrived)
        {
            // With a null target the flight is skipped entirely and arrived never runs, so there
            // is no pulse and no gain.
            if (target == null) return;
            _layer.Add(element);
            element.style.left = from.x;
            element.style.top = from.y;
            element.style.opacity = 0f;
            // Until the delay passes, the callback returns early and the element waits invisible
            // at the origin.
            var start = Time.unscaledTime + delay;
            element.schedule.Execute(() =>
            {
                var t = (Time.unscaledTime - start) / FlightSeconds;
                if (t < 0f) return;
                // The target's centre is read again on every step, so the flight follows the
                // button if it moves. The control point sits midway in x and 160 px above the
                // higher of the two endpoints.
                var to = _layer.WorldToLocal(target.worldBound.center);
                var control = new Vector2((from.x + to.x) * 0.5f, Mathf.Min(from.y, to.y) - 160f);
                // Removing the element also ends the scheduled loop, through the Until check,
                // before arrived runs.
                if (t >= 1f)
                {
                    element.RemoveFromHierarchy();
                    arrived?.Invoke();
                    return;
                }
                // This is an ease-out curve: at t=0.5 the icon has covered 0.75 of the path. The
                // icon is fully opaque from t=1/6 onward and shrinks from 1.15 to 0.55 along the
                // way.
                var eased = 1f - (1f - t) * (1f - t);
                var at = Bezier(from, control, to, eased);
                element.style.left = at.x;
                element.style.top = at.y;
                element.style.opacity = Mathf.Clamp01(t * 6f);
                var scale = Mathf.Lerp(1.15f, 0.55f, eased);
                element.style.scale = new Scale(new Vector3(scale, scale, 1f));
            }).Every(16).Until(() => element.parent == null);
        }

        /// <summary>
        /// Quadratic Bézier. t=0 gives from, t=1 gives to, and t=0.5 gives from/4 + control/2 +
        /// to/4.
        /// </summary>
        public static Vector2 Bezier(Vector2 from, Vector2 control, Vector2 to, float t)
        {
            var u = 1f - t;
            return u * u * from + 2f * u * t * control + t * t * to;
        }

        /// <summary>
        /// The class is removed 320 ms later. If a second pulse arrives within that window, the
        /// class is already present, and the first scheduled removal ends both pulses.
        /// </summary>
        private static void Pulse(VisualElement element, string cssClass)
        {
            if (element == null) return;
            element.AddToClassList(cssClass);
            element.schedule.Execute(() => element.RemoveFromClassList(cssClass))
                .StartingIn(320);
        }

        // Le gain flottant, annoncé à l'arrivée du vol : il remonte au bord
        // du compteur puis s'efface.
        private void Gain(VisualElement anchor, string text)
        {
            // The label starts 6 px to the right of the anchor's right edge and 12 px above its
            // vertical centre. Over 1.2 s it rises 26 px and fades as 1 − t², then removes itself.
            var label = UiBuild.MakeLabel(text, "fx-gain");
            label.pickingMode = PickingMode.Ignore;
            _layer.Add(label);
            var at = _layer.WorldToLocal(new Vector2(anchor.worldBound.xMax, anchor.worldBound.center.y));
            label.style.left = at.x + 6f;
            label.style.top = at.y - 12f;
            var start = Time.unscaledTime;
            label.schedule.Execute(() =>
            {
                var t = (Time.unscaledTime - start) / 1.2f;
                if (t >= 1f) { label.RemoveFromHierarchy(); return; }
                label.style.top = at.y - 12f - t * 26f;
                label.style.opacity = 1f - t * t;
            }).Every(16).Until(() => label.parent == null);
        }

    }
}
