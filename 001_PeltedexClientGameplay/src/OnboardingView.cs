using System;
using System.Collections.Generic;
using System.Linq;
using Peltedex.Client.Core;
using Peltedex.Client.Gameplay.ViewModels;
using Peltedex.Client.UI;
using MMO.Shared.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    // The onboarding for a new character: a prologue of pages laid over the world view, then tip cards
    // that the guide picks from the game's events. The view reads the join and the first quest snapshot,
    // shows the prologue when the guide asks for it, and starts telling tips once it is closed.
    // It owns no input and never sends anything.
    public sealed class OnboardingView : IDisposable
    {
        // Short hold before a card is told, so one popping up does not land in the middle of the beat
        // that triggered it; it is timed on unscaled time.
        private const float TipDelaySeconds = 0.6f;

        private readonly ZoneSessionController _session;
        private readonly WorldHud _hud;
        private readonly ClientState _state;
        private readonly CombatHud? _combat;
        private readonly OnboardingGuide _guide;

        // The prologue overlay and its controls, built once.
        private readonly VisualElement _prologue;
        private readonly Label _prologueText;
        private readonly Label _prologueStep;
        private readonly Button _prologueNext;

        // The tip card, owned the same way.
        private readonly VisualElement _card;
        private readonly Label _cardTitle;
        private readonly Label _cardText;

        private bool _joined;
        private bool _snapshotSeen;
        private bool _started;
        private long _selfId;
        private bool _dialogueOpen;
        private float _dialogueSince;
        private int _questsKnown;
        private bool _lootPending;
        private bool _bagKnown;
        private bool _wasPlacing;
        private bool _wasFighting;
        private string? _shownKey;
        private float _showAfter;
        private int _prologuePage = -1;

        // The equipment ids last seen in the bag, so the loot hint only speaks for gear that is new.
        private readonly HashSet<long> _bagEquipment = new();

        // The wearable ids named by the last loot hint; its promise is over once none of them is in
        // the bag any more.
        private readonly HashSet<long> _newWearables = new();
        private int _joinLevel = 1;

        public OnboardingView(ZoneSessionController session, WorldHud hud, ClientState state,
            CombatHud? combat, long characterId)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _hud = hud ?? throw new ArgumentNullException(nameof(hud));
            _state = state ?? throw new ArgumentNullException(nameof(state));
            _combat = combat;
            _guide = new OnboardingGuide(characterId);

            _prologue = new VisualElement { name = "onboarding-prologue", pickingMode = PickingMode.Position };
            _prologue.AddToClassList("onboarding-prologue");
            var box = new VisualElement();
            box.AddToClassList("onboarding-prologue-box");
            _prologueText = UiBuild.MakeLabel(string.Empty, "onboarding-prologue-text");
            _prologueStep = UiBuild.MakeLabel(string.Empty, "onboarding-prologue-step");
            var buttons = new VisualElement();
            buttons.AddToClassList("onboarding-prologue-buttons");
            buttons.Add(UiBuild.MakeButton("Passer", ClosePrologue, "button--link"));
            _prologueNext = UiBuild.MakeButton("Suivant", NextProloguePage, "button--primary");
            buttons.Add(_prologueNext);
            box.Add(_prologueText);
            box.Add(_prologueStep);
            box.Add(buttons);
            _prologue.Add(box);
            UiHelpers.SetVisible(_prologue, false);
            _hud.Root.Add(_prologue);

            _card = new VisualElement { name = "onboarding-tip", pickingMode = PickingMode.Position };
            _card.AddToClassList("onboarding-tip");
            _cardTitle = UiBuild.MakeLabel(string.Empty, "onboarding-tip-title");
            _cardText = UiBuild.MakeLabel(string.Empty, "onboarding-tip-text");
            var actions = new VisualElement();
            actions.AddToClassList("onboarding-tip-actions");
            actions.Add(UiBuild.MakeButton("Ne plus afficher", DisableTips, "button--link", "onboarding-tip-off"));
            actions.Add(UiBuild.MakeButton("Compris", DismissTip, "button--primary", "button--small"));
            _card.Add(_cardTitle);
            _card.Add(_cardText);
            _card.Add(actions);
            UiHelpers.SetVisible(_card, false);
            _hud.Root.Add(_card);

            _session.WorldJoined += OnWorldJoined;
            _session.QuestsChanged += OnQuests;
            _session.QuestEventReceived += OnQuestEvent;
            _session.LootObtained += OnLoot;
            _session.FightFinished += OnFightFinished;
            _session.EntityAppeared += OnEntityAppeared;
            _session.DialogueShown += OnDialogueShown;
            _session.GatherCompleted += OnGathered;
            _session.DialogueEnded += OnDialogueEnded;
            _session.MapSwitched += OnMapSwitched;
            _state.InventoryChanged += OnInventory;
            _state.VitalsChanged += OnVitals;
            _hud.LevelReached += OnLevelReached;
        }

        // The "Ne plus afficher" choice, shown back as a toggle state.
        public bool TipsEnabled
        {
            get => OnboardingGuide.Enabled;
            set
            {
                if (value) OnboardingGuide.Enabled = true;
                else DisableTips();
            }
        }

        // "Revoir les conseils": the tips come back, and the prologue is shown again.
        public void ResetTips()
        {
            _guide.Reset();
            HideCard();
            ShowPrologue();
        }

        public void Dispose()
        {
            _session.WorldJoined -= OnWorldJoined;
            _session.QuestsChanged -= OnQuests;
            _session.QuestEventReceived -= OnQuestEvent;
            _session.LootObtained -= OnLoot;
            _session.FightFinished -= OnFightFinished;
            _session.EntityAppeared -= OnEntityAppeared;
            _session.DialogueShown -= OnDialogueShown;
            _session.GatherCompleted -= OnGathered;
            _session.DialogueEnded -= OnDialogueEnded;
            _session.MapSwitched -= OnMapSwitched;
            _state.InventoryChanged -= OnInventory;
            _state.VitalsChanged -= OnVitals;
            _hud.LevelReached -= OnLevelReached;
            _prologue.RemoveFromHierarchy();
            _card.RemoveFromHierarchy();
        }

        // Called once per frame: watches the combat cues that have no server event, and shows the next
        // card when one is due.
        public void Tick()
        {
            // Nothing is watched or shown before TryStart has run, so events arriving earlier only
            // update the flags and counters below.
            if (!_started) return;

            if (_combat != null)
            {
                var placing = _combat.IsPlacing;
                var fighting = _combat.IsActive;

                // Placement and my-turn cues are fed every frame while they hold; the guide gets
                // them again each tick, not once per change.
                if (placing) _guide.OnPlacement();
                else if (_combat.IsMyTurn) _guide.OnMyTurn();

                // A cue whose situation has ended is expired on the falling edge, so a card about
                // placing or turns never outlives the fight.
                if (_wasPlacing && !placing) _guide.Expire("placement");
                if (_wasFighting && !fighting)
                {
                    _guide.Expire("placement");
                    _guide.Expire("tour");
                }
                // The combat class is toggled only on a change, not rewritten every frame.
                if (fighting != _wasFighting) _card.EnableInClassList("onboarding-tip--combat", fighting);

                _wasPlacing = placing;
                _wasFighting = fighting;
            }

            var tip = _guide.Current;
            if (tip == null) { HideCard(); return; }

            // A new cue shows after a short hold.
            if (string.Equals(tip.Key, _shownKey, StringComparison.Ordinal)) return;
            // A different key means the guide moved on, so the old card is hidden before the new
            // one waits its delay.
            if (_shownKey != null) HideCard(); // the current one's situation is over
            // An open dialogue holds the card back, but for no longer than 45 seconds.
            if (_dialogueOpen && Time.unscaledTime - _dialogueSince < 45f || _prologuePage >= 0) return;
            // The first frame a new cue is due only arms the timer; with TipDelaySeconds 0.6 and
            // unscaledTime 10.0 it shows from 10.6 on. Zero means no timer is armed.
            if (_showAfter <= 0f) { _showAfter = Time.unscaledTime + TipDelaySeconds; return; }
            if (Time.unscaledTime < _showAfter) return;
            _showAfter = 0f;
            _shownKey = tip.Key;
            // MarkShown runs once per key, when the card actually becomes visible.
            _guide.MarkShown();
            _cardTitle.text = tip.Title;
            _cardText.text = tip.Text;
            UiHelpers.SetVisible(_card, true);
        }

        // The tips wait until the world is joined and the quest snapshot is in hand: the choice whether
        // to show the prologue needs both.
        private void TryStart()
        {
            if (_started || !_joined || !_snapshotSeen) return;
            _started = true;
            // A prologue already open (from ResetTips before the join) is left as it is, and
            // OnWorldEntered then comes from ClosePrologue instead.
            if (_prologuePage < 0 && _guide.ShouldShowPrologue(_joinLevel, _questsKnown))
                ShowPrologue();
            else
                _guide.OnWorldEntered(_joinLevel);
        }

        // ----- prologue -----

        private void ShowPrologue()
        {
            _prologuePage = 0;
            RenderPrologue();
            UiHelpers.SetVisible(_prologue, true);
        }

        private void RenderPrologue()
        {
            var pages = OnboardingContent.Prologue;
            // Assumes Prologue has at least one page and _prologuePage is in range; an empty array
            // would throw here.
            _prologueText.text = pages[_prologuePage];
            _prologueStep.text = $"{_prologuePage + 1} / {pages.Length}";
            _prologueNext.text = _prologuePage == pages.Length - 1 ? "Commencer" : "Suivant";
        }

        private void NextProloguePage()
        {
            // Guards against a click arriving after the prologue was closed.
            if (_prologuePage < 0) return;
            // The last page's button reads "Commencer" and closes instead of advancing.
            if (_prologuePage >= OnboardingContent.Prologue.Length - 1) { ClosePrologue(); return; }
            _prologuePage++;
            RenderPrologue();
        }

        // Closes the prologue and hands the tips their first cue.
        private void ClosePrologue()
        {
            // Every close, by "Passer" or by the last page, marks the prologue seen and gives the
            // first cue.
            _prologuePage = -1;
            UiHelpers.SetVisible(_prologue, false);
            _guide.MarkPrologueSeen();
            _guide.OnWorldEntered(_joinLevel);
        }

        private void DismissTip()
        {
            _guide.Dismiss();
            HideCard();
        }

        private void DisableTips()
        {
            _guide.DisableAll();
            HideCard();
            _hud.ShowToast("Conseils coupés. Réglages : « Revoir les conseils » pour les retrouver.", 4f);
        }

        private void HideCard()
        {
            _shownKey = null;
            // Clearing _showAfter drops any pending delay, so a later cue starts a fresh
            // 0.6-second hold.
            _showAfter = 0f;
            UiHelpers.SetVisible(_card, false);
        }

        // ----- game events -----

        private void OnWorldJoined(WorldEntered? entered)
        {
            if (entered == null) return;
            _joined = true;
            // A missing self or a level below 1 both count as level 1.
            _joinLevel = entered.Self != null ? Math.Max(1, entered.Self.Level) : 1;
            // 0 means no self id is known; OnEntityAppeared ignores players until it is set.
            _selfId = entered.Self?.EntityId ?? 0;
            // The profile is decided before TryStart, which may ask the guide about the prologue.
            _guide.DecideProfile(_joinLevel);
            TryStart();
            // Another player already standing in the zone.
            if (entered.Others != null && entered.Others.Any(o => o != null && o.Kind == EntityKind.Player && o.EntityId != _selfId))
                _guide.OnOtherPlayerSeen();
        }

        private void OnQuests(QuestSnapshot? snapshot)
        {
            // Only the first snapshot is read: it starts the tips.
            if (snapshot == null || _snapshotSeen) return;
            _snapshotSeen = true;
            // A snapshot with no quest array counts as zero quests.
            _questsKnown = snapshot.Quests?.Length ?? 0;
            TryStart();
        }

        private void OnQuestEvent(QuestEvent? questEvent)
        {
            if (questEvent == null) return;
            if (questEvent.Kind == QuestEventKind.Accepted) _guide.OnQuestAccepted(questEvent.QuestId);
            else if (questEvent.Kind == QuestEventKind.Completed) _guide.OnQuestCompleted(questEvent.QuestId);
        }

        private void OnLoot(LootReceived? loot)
        {
            // Only a non-empty loot arms the hint; the next inventory change then decides whether
            // it fires, and clears it either way.
            _lootPending = loot != null && loot.Items != null && loot.Items.Length > 0;
        }

        private void OnInventory()
        {
            var inventory = _state.Inventory;
            var looted = false;
            var carried = new HashSet<long>();
            var wearables = new HashSet<long>();
            // Only equipment in the bag is tracked; other kinds and empty slots are skipped.
            for (var i = 0; i < inventory.BagSize; i++)
            {
                var item = inventory.BagAt(i);
                if (item is not { Kind: (int)ItemKind.Equipment }) continue;
                carried.Add(item.ItemId);
                // On the first inventory read the bag is only recorded, so gear already carried at
                // join never counts as new.
                if (!_bagKnown || _bagEquipment.Contains(item.ItemId)) continue;
                // Gear the character cannot wear yet at its current level does not trigger the
                // hint.
                if (item.RequiredLevel > _state.Level) continue;
                looted = true;
                wearables.Add(item.ItemId);
            }
            // The "look at what you got" hint is over once none of its items is left in the bag.
            if (_newWearables.Count > 0 && !_newWearables.Overlaps(carried)) { _newWearables.Clear(); _guide.OnEquipped(); }
            // The known set is replaced by the current bag, so an item taken out and put back
            // counts as new again.
            _bagEquipment.Clear();
            _bagEquipment.UnionWith(carried);
            _bagKnown = true;
            if (_lootPending)
            {
                _lootPending = false;
                if (looted)
                {
                    _newWearables.Clear();
                    _newWearables.UnionWith(wearables);
                    _guide.OnEquipmentLooted();
                }
            }
        }

        private void OnFightFinished(FightEnded? ended)
        {
            // Only a defeat that names a respawn map counts; a loss with no respawn map, or a win,
            // gives no cue.
            if (ended is { Victory: false, RespawnMapId.Length: > 0 }) _guide.OnDefeat();
        }

        private void OnEntityAppeared(EntityInfo? entity)
        {
            // Players seen before the join set _selfId are ignored, so the character itself is
            // never taken for another.
            if (entity is { Kind: EntityKind.Player } && entity.EntityId != _selfId && _selfId != 0)
                _guide.OnOtherPlayerSeen();
        }

        // ----- dialogue -----

        private void OnDialogueShown(DialogueNode? node)
        {
            // An open dialogue holds any card back until it closes.
            _dialogueOpen = true;
            // The 45-second cap in Tick is measured from the latest node, so each new node
            // restarts it.
            _dialogueSince = Time.unscaledTime;
            _guide.OnTalked();
        }

        private void OnGathered(GatherResult? result)
        {
            _guide.OnGathered();
        }

        private void OnDialogueEnded(DialogueClosed? closed)
        {
            _dialogueOpen = false;
        }

        private void OnMapSwitched(MapChanged? changed)
        {
            // A map change ends an open dialogue even when no close event comes.
            _dialogueOpen = false; // the dialogue is gone with its map
        }

        private void OnVitals()
        {
            // Called on every vitals change; the guide gets whether a fight is running alongside
            // the hit points.
            _guide.OnVitals(_state.Hp, _state.MaxHp, _combat != null && _combat.IsActive);
        }

        private void OnLevelReached(int level)
        {
            _guide.OnLevelReached(level);
        }
    }
}
