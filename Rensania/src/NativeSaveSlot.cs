using System;

namespace Rensania;

/// <summary>One native Regular save slot, with whatever progress is known about it.</summary>
public sealed record NativeSaveSlot(int Number)
{
    /// <summary>null when the save is unreadable or its format wasn't recognised.</summary>
    public string? CharacterName { get; init; }

    /// <summary>null when the save is unreadable or its format wasn't recognised.</summary>
    public int? Level { get; init; }

    /// <summary>The character's named pawn; null when unbuilt, unreadable, or unrecognised.</summary>
    public string? PawnName { get; init; }

    /// <summary>Whether the character owns a main pawn; null when unknown.</summary>
    public bool? HasMainPawn { get; init; }

    /// <summary>When the slot was last written, per the file system.</summary>
    public DateTime? SavedUtc { get; init; }

    /// <summary>What the game's Load Game list calls this slot.</summary>
    public string Name =>
        $"{CharacterName ?? "Character " + Number + " (preview unavailable)"}"
        + (Level is { } level ? $" · Level {level}" : "")
        + (PawnName is { } pawnName ? $" · Pawn: {pawnName}" : "");

    /// <summary>
    /// Renders Name, which leaves out HasMainPawn and SavedUtc. An unreadable slot 2 shows
    /// "Character 2 (preview unavailable)", and a known level appends " · Level 12".
    /// </summary>
    public override string ToString() => Name;
}
