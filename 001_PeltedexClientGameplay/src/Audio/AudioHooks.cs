/*
 * Turns session and HUD events into sound cues. The constructor subscribes one handler to each
 * event and listens for clicks on the HUD root, and Dispose removes that same set of handlers. The
 * handlers mix nothing themselves: each one picks a cue name from AudioCues and passes it to the
 * static AudioService, which decides whether it actually plays. Fight start, fight end and map
 * switches also switch the service's combat music on or off. The only state kept between events is
 * the player's fighter id from the latest fight start, used to tell the player's own turns and
 * death from everyone else's.
 */
using System;
using Peltedex.Client.Core;
using MMO.Shared.Protocol;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay.Audio
{
    /// <summary>
    /// Câble les sons aux événements de la session et du HUD : ouverture et fermeture des
    /// fenêtres, clics sur les boutons, notifications, refus du serveur, butin, récolte,
    /// quêtes, dialogues, échanges, montée de niveau et combat.
    /// </summary>
    public sealed class AudioHooks : IDisposable
    {
        private readonly ZoneSessionController _session;
        private readonly WorldHud _hud;
        /// <summary>
        /// Kept so that Dispose unregisters the click callback from the same element it was
        /// registered on. When null, no click sounds are wired at all.
        /// </summary>
        private readonly VisualElement _root;

        /// <summary>
        /// Élément d'un sort pour choisir son son, d'après SpellFxCatalog ; null ou un
        /// élément inconnu donnent le son générique.
        /// </summary>
        public Func<int, string> SpellElement { get; set; } = id => Art.SpellFxCatalog.Get(id, false).element;

        /// <summary>
        /// Both arguments are checked before any subscription, so a throw here leaves no handler
        /// attached. Subscribing happens in the constructor itself, so the object has to be
        /// disposed before it stops reacting to events.
        /// </summary>
        public AudioHooks(ZoneSessionController session, WorldHud hud)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _hud = hud ?? throw new ArgumentNullException(nameof(hud));
            _root = hud.Root;

            _session.FightStarted += OnFightStarted;
            _session.FightEventsReceived += OnFightEvents;
            _session.FightFinished += OnFightFinished;
            _session.MapSwitched += OnMapSwitched;
            _session.LootObtained += OnLoot;
            _session.GatherCompleted += OnGather;
            _session.QuestEventReceived += OnQuest;
            _session.DialogueShown += OnDialogue;
            // The four refusal events share one generic handler. Each closed form OnRefusal<T>
            // makes a delegate to a static method, and the matching line in Dispose builds an
            // equal one, so the removal finds it.
            _session.FightRefused += OnRefusal<FightRejected>;
            _session.InventoryRefused += OnRefusal<InventoryRejected>;
            _session.MoveRefused += OnMoveRefused;
            _session.ServiceRefused += OnRefusal<ServiceRejected>;
            _session.TradeRefused += OnRefusal<TradeRejected>;
            _session.TradeClosedReceived += OnTradeClosed;
            _hud.Windows.WindowOpened += OnWindowOpened;
            _hud.Windows.WindowClosed += OnWindowClosed;
            _hud.Notified += OnNotified;
            _hud.LevelReached += OnLevel;
            // Registered in the trickle-down phase on the root, so the callback sees clicks aimed
            // at any descendant before they reach their target. OnClick then keeps only button
            // clicks.
            _root?.RegisterCallback<ClickEvent>(OnClick, TrickleDown.TrickleDown);
        }

        public void Dispose()
        {
            _session.FightStarted -= OnFightStarted;
            _session.FightEventsReceived -= OnFightEvents;
            _session.FightFinished -= OnFightFinished;
            _session.MapSwitched -= OnMapSwitched;
            _session.LootObtained -= OnLoot;
            _session.GatherCompleted -= OnGather;
            _session.QuestEventReceived -= OnQuest;
            _session.DialogueShown -= OnDialogue;
            _session.FightRefused -= OnRefusal<FightRejected>;
            _session.InventoryRefused -= OnRefusal<InventoryRejected>;
            _session.MoveRefused -= OnMoveRefused;
            _session.ServiceRefused -= OnRefusal<ServiceRejected>;
            _session.TradeRefused -= OnRefusal<TradeRejected>;
            _session.TradeClosedReceived -= OnTradeClosed;
            _hud.Windows.WindowOpened -= OnWindowOpened;
            _hud.Windows.WindowClosed -= OnWindowClosed;
            _hud.Notified -= OnNotified;
            _hud.LevelReached -= OnLevel;
            _root?.UnregisterCallback<ClickEvent>(OnClick, TrickleDown.TrickleDown);
            // Also drops the combat flag, so disposing mid-fight does not leave the combat music
            // on.
            AudioService.SetCombat(false);
        }

        private static void OnClick(ClickEvent evt)
        {
            // A click plays only when its target is itself a Button. Clicks on other elements stay
            // silent, including clicks on a child element placed inside a button.
            if (evt.target is Button)
            {
                AudioService.Play(AudioCues.UiClick);
            }
        }

        /// <summary>
        /// Holds -1 until the first FightStarted. After that it keeps the id from the latest fight
        /// and is compared with ActorId and TargetId.
        /// </summary>
        private int _yourFighterId = -1;

        private void OnFightStarted(FightStarted started)
        {
            _yourFighterId = started.YourFighterId;
            AudioService.SetCombat(true);
            AudioService.Play(AudioCues.CombatStart);
        }

        /// <summary>
        /// Les événements d'un lot : début de ton tour → combat.myturn, sort lancé → son de son
        /// élément, dégâts → combat.critical sur un coup critique, combat.melee sinon,
        /// soin → combat.heal, mort → combat.player.die pour toi, combat.monster.die sinon.
        /// Les autres événements restent muets.
        /// </summary>
        private void OnFightEvents(FightEvents batch)
        {
            // A null batch or a null event list plays nothing.
            if (batch?.Events == null)
            {
                return;
            }

            foreach (var ev in batch.Events)
            {
                switch (ev.Kind)
                {
                    case FightEventKind.TurnStarted:
                        if (ev.ActorId == _yourFighterId)
                        {
                            AudioService.Play(AudioCues.CombatMyTurn);
                        }

                        break;

                    case FightEventKind.SpellCast:
                        // SpellElement can be replaced or set to null. A null delegate or a null
                        // result falls to SpellFor's default and plays combat.spell; for example,
                        // the element "eau" gives combat.spell.eau.
                        AudioService.Play(AudioCues.SpellFor(SpellElement?.Invoke(ev.SpellId)));
                        break;

                    case FightEventKind.ElementalDamage:
                        // Critical is a bit flag tested with a mask. Any Flags value with that bit
                        // set plays combat.critical, whatever other bits it carries; all other
                        // elemental damage plays combat.melee.
                        AudioService.Play((ev.Flags & FightEventFlags.Critical) != 0 ? AudioCues.CombatCritical : AudioCues.CombatMelee);
                        break;

                    case FightEventKind.Heal:
                        AudioService.Play(AudioCues.CombatHeal);
                        break;

                    case FightEventKind.Died:
                        // The target, not the actor, decides between the player death cue and the
                        // monster death cue.
                        AudioService.Play(ev.TargetId == _yourFighterId ? AudioCues.CombatPlayerDies : AudioCues.CombatMonsterDies);
                        break;
                }
            }
        }

        private void OnFightFinished(FightEnded ended)
        {
            // The combat flag is dropped before the result cue, so the music change and the
            // victory or defeat sound start in the same call.
            AudioService.SetCombat(false);
            AudioService.Play(ended.Victory ? AudioCues.CombatVictory : AudioCues.CombatDefeat);
        }

        /// <summary>Changement de carte : plus de combat en cours, la musique de combat s'arrête.</summary>
        private static void OnMapSwitched(MapChanged changed)
        {
            AudioService.SetCombat(false);
        }

        private static void OnLoot(LootReceived loot)
        {
            if (loot == null)
            {
                return;
            }

            // Items and coins are checked separately. A loot with both plays the pickup cue and
            // then the coins cue; a loot with neither plays nothing.
            if (loot.Items != null && loot.Items.Length > 0)
            {
                AudioService.Play(AudioCues.WorldPickup);
            }

            if (loot.Flouz > 0)
            {
                AudioService.Play(AudioCues.WorldCoins);
            }
        }

        private static void OnGather(GatherResult result)
        {
            // Any reason other than None is a rejected gather and stays silent.
            if (result != null && result.Reason == GatherRejectReason.None)
            {
                AudioService.Play(AudioCues.WorldGather);
            }
        }

        private static void OnQuest(QuestEvent e)
        {
            // e?.Kind is null for a null event, so it matches no case. Quest kinds other than
            // these three stay silent.
            switch (e?.Kind)
            {
                case QuestEventKind.Accepted: AudioService.Play(AudioCues.QuestAccepted); break;
                case QuestEventKind.ObjectiveCompleted: AudioService.Play(AudioCues.QuestStep); break;
                case QuestEventKind.Completed: AudioService.Play(AudioCues.QuestDone); break;
            }
        }

        /// <summary>
        /// The rejection's content is ignored; only the fact that something was refused matters.
        /// </summary>
        private static void OnRefusal<T>(T rejected)
        {
            AudioService.Play(AudioCues.UiError);
        }

        /// <summary>Seul un refus de déplacement qui a un message pour le joueur fait un son ; les autres restent muets.</summary>
        private static void OnMoveRefused(MoveRejected rejected)
        {
            if (rejected != null && !string.IsNullOrEmpty(UserMessages.For(rejected.Reason)))
            {
                AudioService.Play(AudioCues.UiError);
            }
        }

        /// <summary>Seul un échange conclu fait un son ; une annulation reste muette.</summary>
        private static void OnTradeClosed(TradeClosed closed)
        {
            if (closed != null && closed.Reason == TradeEndReason.TradeEndFinished)
            {
                AudioService.Play(AudioCues.WorldTrade);
            }
        }

        /// <summary>
        /// These one-liners ignore their argument: each event maps to one fixed cue.
        /// </summary>
        private static void OnWindowOpened(VisualElement window) => AudioService.Play(AudioCues.UiOpen);
        private static void OnWindowClosed(VisualElement window) => AudioService.Play(AudioCues.UiClose);
        private static void OnNotified() => AudioService.Play(AudioCues.UiNotify);
        private static void OnDialogue(DialogueNode node) => AudioService.Play(AudioCues.WorldDialogue);
        private static void OnLevel(int level) => AudioService.Play(AudioCues.WorldLevelUp);
    }
}
