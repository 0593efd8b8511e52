using System;
using System.Collections.Generic;
using System.Globalization;
using Peltedex.Client.Core;
using MMO.Shared.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay;

/// <summary>The quest tracker on the HUD: the active quests' current step —
/// every main quest, then side quests up to the budget — with requirement progress,
/// and a red flag per quest that marks it on the mini-map (click the flag). The panel
/// stands under the HUD's windows. Server-authoritative: the session's
/// <see cref="ZoneSessionController.QuestsChanged"/> snapshot is the whole input; this
/// view only lays it out and sends flag toggles.</summary>
public sealed class QuestTrackerView : IDisposable
{
    /// <summary>Rows shown at once — the main quest(s) first, then side quests.</summary>
    public const int MaxShown = 4;
    private static readonly Color FlagOn = new(0.95f, 0.12f, 0.10f);
    private static readonly Color FlagOff = new(0.66f, 0.68f, 0.72f);
    private readonly ZoneSessionController _session;
    private readonly VisualElement _panel;
    private QuestSnapshot _snapshot;

    /// <summary>
    /// <paramref name="session"/> and <paramref name="hud"/> must not be null.
    /// </summary>
    public QuestTrackerView(ZoneSessionController session, WorldHud hud)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        if (hud == null)
        {
            throw new ArgumentNullException(nameof(hud));
        }
        _panel = new VisualElement { name = "quest-tracker" };
        _panel.AddToClassList("hud-panel");
        _panel.AddToClassList("quest-tracker");
        _panel.style.display = DisplayStyle.None;
        hud.AddPanelUnderWindows(_panel);
        session.QuestsChanged += OnQuests;
    }

    /// <summary>The panel's root element.</summary>
    public VisualElement Panel => _panel;

    /// <summary>Shows or hides the tracker; it stays hidden while it has no rows.</summary>
    public void SetVisible(bool visible)
        => _panel.style.display = visible && _panel.childCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;

    /// <inheritdoc />
    public void Dispose() => _session.QuestsChanged -= OnQuests;

    /// <summary>The quests a tracker row stands for, in display order: every active main
    /// quest, then side quests, cut to <see cref="MaxShown"/>. Pure, so the display rule
    /// is proven without a view.</summary>
    public static List<QuestInfo> Shown(QuestSnapshot snapshot)
    {
        var rows = new List<QuestInfo>();
        if (snapshot?.Quests == null)
        {
            return rows;
        }
        // Two passes keep every main quest ahead of every side quest, while each group keeps its
        // snapshot order.
        foreach (var quest in snapshot.Quests)
        {
            if (quest.State == QuestStatus.Active && quest.Main)
            {
                rows.Add(quest);
            }
        }
        foreach (var quest in snapshot.Quests)
        {
            if (quest.State == QuestStatus.Active && !quest.Main)
            {
                rows.Add(quest);
            }
        }
        // Main quests also count against MaxShown. With five active main quests, only the first
        // four are shown and no side quest appears.
        if (rows.Count > MaxShown)
        {
            rows.RemoveRange(MaxShown, rows.Count - MaxShown);
        }
        return rows;
    }

    /// <summary>The row's step line — the step text with its requirement progress count,
    /// plus a "à rendre" turn-in note when ready. Pure, so the format is proven without
    /// a view.</summary>
    public static string StepLine(QuestInfo quest)
    {
        // The count is shown only when Goal is positive. A step with Goal 0 shows its bare text,
        // while Progress 3 of Goal 5 reads "(3/5)".
        var progressSuffix = quest.Goal > 0
            ? " (" + quest.Progress.ToString(CultureInfo.InvariantCulture) + "/" + quest.Goal.ToString(CultureInfo.InvariantCulture) + ")"
            : string.Empty;
        return quest.StepText + progressSuffix + (quest.Ready ? " — à rendre" : string.Empty);
    }

    private void OnQuests(QuestSnapshot snapshot)
    {
        _snapshot = snapshot;
        Rebuild();
    }

    private void Rebuild()
    {
        _panel.Clear();
        foreach (var quest in Shown(_snapshot))
        {
            _panel.Add(MakeRow(quest));
        }
        // The level hint is added after the rows. It can keep the panel visible even when no quest
        // is active.
        if (_snapshot != null && _snapshot.NextMainLevel > 0)
        {
            // A hint that the next main quest waits on its level.
            var next = new Label("Prochaine quête principale : niveau "
                                 + _snapshot.NextMainLevel.ToString(CultureInfo.InvariantCulture))
            { enableRichText = false };
            next.AddToClassList("quest-tracker-next");
            _panel.Add(next);
        }
        // The panel is hidden whenever it ends up empty. SetVisible applies the same rule so that
        // an empty tracker is never shown.
        _panel.style.display = _panel.childCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private VisualElement MakeRow(QuestInfo quest)
    {
        var row = new VisualElement();
        row.AddToClassList("quest-tracker-row");
        if (quest.Tracked)
        {
            row.AddToClassList("quest-tracker-row--tracked");
        }

        var text = new VisualElement();
        text.AddToClassList("quest-tracker-text");
        // Rich text is off because titles and step text come from the server and are shown exactly
        // as sent.
        var title = new Label(quest.Title) { enableRichText = false };
        title.AddToClassList("quest-tracker-title");
        if (quest.Main)
        {
            title.AddToClassList("quest-tracker-title--main");
        }
        var step = new Label(StepLine(quest)) { enableRichText = false };
        step.AddToClassList("quest-tracker-step");
        text.Add(title);
        text.Add(step);

        // The flag mark-on-map toggle: drawn as vector paths, filled red when the
        // quest is marked on the map, outlined grey when it is not.
        var flag = new VisualElement { name = "quest-flag-" + quest.QuestId };
        flag.AddToClassList("quest-flag");
        flag.tooltip = quest.Tracked ? "Ne plus suivre cette quête" : "Suivre cette quête (tracé rouge sur la mini-carte)";
        // The tracked flag is captured per row. A click asks for the opposite of the state the row
        // was built with, and the row changes only when the server's next snapshot triggers a
        // rebuild.
        var tracked = quest.Tracked;
        flag.generateVisualContent += context => DrawFlag(context.painter2D, flag.contentRect, tracked);
        var id = quest.QuestId;
        flag.RegisterCallback<ClickEvent>(evt =>
        {
            _session.RequestQuestTrack(id, !tracked);
            // Stopping propagation keeps the flag click from reaching the row or the HUD
            // underneath.
            evt.StopPropagation();
        });

        row.Add(text);
        row.Add(flag);
        return row;
    }

    private static void DrawFlag(Painter2D painter, Rect rect, bool tracked)
    {
        // Below four pixels in either dimension nothing is drawn, which also covers the frames
        // before layout gives the element a size.
        if (rect.width < 4f || rect.height < 4f)
        {
            return;
        }
        var flagColor = tracked ? FlagOn : FlagOff;
        var poleX = rect.x + rect.width * 0.28f;
        var top = rect.y + rect.height * 0.14f;
        var bottom = rect.y + rect.height * 0.9f;
        painter.lineWidth = 2f;
        painter.strokeColor = flagColor;
        painter.BeginPath();
        painter.MoveTo(new Vector2(poleX, bottom));
        painter.LineTo(new Vector2(poleX, top));
        painter.Stroke();
        painter.BeginPath();
        painter.MoveTo(new Vector2(poleX, top));
        painter.LineTo(new Vector2(rect.x + rect.width * 0.9f, top + rect.height * 0.22f));
        painter.LineTo(new Vector2(poleX, top + rect.height * 0.44f));
        painter.ClosePath();
        if (tracked)
        {
            painter.fillColor = flagColor;
            painter.Fill();
        }
        else
        {
            painter.Stroke();
        }
    }
}
