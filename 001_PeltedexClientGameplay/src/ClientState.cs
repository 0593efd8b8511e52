/*
 * Subscribes to five session events in its constructor, forwards each one to the character or
 * inventory view model, and then raises its own change event so the UI can refresh. Dispose
 * removes exactly the same handlers and should be called when the session outlives this object.
 * Hp, MaxHp and Level live here rather than in a view model, and they are set either by SetVitals
 * or by vitals events.
 */
using System;
using Peltedex.Client.Core;
using Peltedex.Client.Gameplay.ViewModels;
using MMO.Shared.Protocol;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Rattache les viewmodels aux événements serveur de la session.
    /// </summary>
    public sealed class ClientState : IDisposable
    {
        private readonly ZoneSessionController _session;

        public ClientState(ZoneSessionController session)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            session.CharacterSheetReceived += OnSheet;
            session.InventoryChanged += OnInventory;
            session.FightFinished += OnFightFinished;
            session.QuestEventReceived += OnQuestEvent;
            session.VitalsChanged += OnVitals;
        }

        public CharacterViewModel Character { get; } = new CharacterViewModel();
        public InventoryViewModel Inventory { get; } = new InventoryViewModel();

        public int Hp { get; private set; }
        public int MaxHp { get; private set; }
        /// <summary>
        /// Starts at 1 until the first vitals event or SetVitals call.
        /// </summary>
        public int Level { get; private set; } = 1;

        public event Action CharacterChanged;
        public event Action InventoryChanged;
        public event Action VitalsChanged;

        /// <summary>
        /// Public, so callers can set vitals directly; OnVitals also uses it, so both paths raise
        /// VitalsChanged.
        /// </summary>
        public void SetVitals(int hp, int maxHp, int level)
        {
            Hp = hp;
            MaxHp = maxHp;
            Level = level;
            VitalsChanged?.Invoke();
        }

        public void Dispose()
        {
            _session.CharacterSheetReceived -= OnSheet;
            _session.InventoryChanged -= OnInventory;
            _session.FightFinished -= OnFightFinished;
            _session.QuestEventReceived -= OnQuestEvent;
            _session.VitalsChanged -= OnVitals;
        }

        private void OnSheet(CharacterSheet sheet)
        {
            Character.Update(sheet);
            CharacterChanged?.Invoke();
        }

        private void OnInventory(InventorySnapshot snapshot)
        {
            Inventory.Update(snapshot);
            InventoryChanged?.Invoke();
        }

        private void OnFightFinished(FightEnded ended)
        {
            // Only victories touch experience, and the fight result replaces the value through
            // SetExperience instead of adding to it.
            if (ended.Victory)
            {
                Character.SetExperience(ended.Experience);
                CharacterChanged?.Invoke();
            }
        }

        private void OnQuestEvent(QuestEvent questEvent)
        {
            // Quest completion instead adds the reward to the current experience, and only when
            // the reward is positive.
            if (questEvent.Kind == QuestEventKind.Completed &&
                questEvent.Experience > 0)
            {
                Character.AddExperience(questEvent.Experience);
                CharacterChanged?.Invoke();
            }
        }

        private void OnVitals(EntityVitals vitals)
        {
            // A vitals event raises VitalsChanged through SetVitals and then CharacterChanged,
            // because it also replaces experience.
            Character.SetExperience(vitals.Experience);
            SetVitals(vitals.Hp, vitals.MaxHp, vitals.Level);
            CharacterChanged?.Invoke();
        }
    }
}
