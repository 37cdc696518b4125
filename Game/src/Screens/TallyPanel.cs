/*
 * Shows the player's per-monster kill and death counts and a kill leaderboard, starting hidden.
 * SetTally and SetRanking store the latest data and each calls Refresh, which rebuilds all three
 * lists from scratch, so the two can arrive in any order.
 */
using System.Collections.Generic;
using System.Linq;
using AdventureMMO.Data;
using AdventureMMO.Protocol;
using Godot;

namespace AdventureMMO.Screens;

/// <summary>
/// Scoreboard: kills and deaths per monster, each list with its total, and
/// the kill ranking with the player's own place. Monsters render by their
/// data name when known.
/// </summary>
public partial class TallyPanel : CenterContainer
{
    public MonsterTypes? Monsters { get; set; }

    private IReadOnlyList<(string Monster, int Count)> kills = System.Array.Empty<(string, int)>();
    private IReadOnlyList<(string Monster, int Count)> deaths = System.Array.Empty<(string, int)>();
    /// <summary>
    /// Stays null until the first SetRanking, which Refresh uses to show a loading placeholder
    /// instead of the leaderboard.
    /// </summary>
    private Ranking? ranking;

    public override void _Ready()
    {
        Hide();
        Refresh();
    }

    public void SetTally(PlayerTally tally)
    {
        kills = tally.Kills;
        deaths = tally.Deaths;
        Refresh();
    }

    public void SetRanking(Ranking latest)
    {
        ranking = latest;
        Refresh();
    }

    private void Refresh()
    {
        Fill(GetNode<VBoxContainer>("%Kills"), kills);
        Fill(GetNode<VBoxContainer>("%Deaths"), deaths);
        var top = GetNode<VBoxContainer>("%Top");
        Clear(top);
        if (ranking is null)
        {
            top.AddChild(new Label { Text = "Loading..." });
            GetNode<Label>("%You").Text = "";
            return;
        }
        // Rows are numbered from list position, so the first entry in Top shows as 1.
        for (var i = 0; i < ranking.Top.Count; i++)
            top.AddChild(new Label { Text = $"{i + 1}.  {ranking.Top[i].Name}  {ranking.Top[i].Kills}" });
        // A rank of zero is shown as having no kills rather than as a place.
        GetNode<Label>("%You").Text = ranking.YourRank == 0
            ? "You: no kills yet"
            : $"You: #{ranking.YourRank} with {ranking.YourKills}";
    }

    private void Fill(VBoxContainer list, IReadOnlyList<(string Monster, int Count)> counts)
    {
        Clear(list);
        if (counts.Count == 0)
        {
            list.AddChild(new Label
                { Text = "none yet", ThemeTypeVariation = "MutedLabel" });
            return;
        }
        // Highest count first: for (a,2),(b,5) this gives b 5, a 2, then Total 7. An unknown
        // monster, or no Monsters table, falls back to the raw key.
        foreach (var (monster, count) in counts.OrderByDescending(c => c.Count))
        {
            list.AddChild(new Label { Text = $"{Monsters?.Get(monster)?.Name ?? monster}  {count}" });
        }
        list.AddChild(new Label
        {
            Text = $"Total  {counts.Sum(c => c.Count)}",
            ThemeTypeVariation = "MutedLabel"
        });
    }

    private static void Clear(Node list)
    {
        // QueueFree deletes each label at the end of the frame rather than immediately.
        foreach (var child in list.GetChildren())
            child.QueueFree();
    }
}
