using System.Collections.Generic;

namespace Rensania;

/// <summary>Native filesystem directory where Steam stores save slots.</summary>
public sealed record SteamSaveLocation(string DirectoryPath, IReadOnlyList<NativeSaveSlot> Slots);
