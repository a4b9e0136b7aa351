// Stand-in for the game (Dragon's Dogma 2) with the co-op mod loaded, written for this project; it
// is not the game's code. It runs as the game process (its apphost is laid out as DD2.exe in a
// fake install by stubs/make-fake-install.sh, so the process is named DD2.exe), plays on the save
// folder that reframework/data/dd2gether/save_session.json routes it to, and reports in
// save_status.json. What the player does comes from control.txt beside the executable: each line
// is one action, and the file is consumed (deleted) once read.
//   new <name> [pawn=<pawn name>] [slot=<1-3>]   start a new game (pawn= with no name: no main pawn)
//   continue [<slot>]                            load the slot (default: the newest saved slot)
//   save [<checkpoint 0|1|4>]                    save the current slot (default: 4, the manual save)
//   title                                        return to the title screen
//   quit                                         close the game
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DD2;

public static class Program
{
    public static int Main(string[] args)
    {
        // The game root is the folder holding the executable, as for the game itself.
        string gameRoot = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        // The signed-in account, from the Steam stand-in's settings: the environment, else ~/.steam-stub.
        string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".steam-stub");
        string? id = Environment.GetEnvironmentVariable("STEAM_STUB_ID");
        if (string.IsNullOrEmpty(id) && File.Exists(settings))
            id = File.ReadLines(settings).FirstOrDefault(line => line.StartsWith("STEAM_STUB_ID="))?["STEAM_STUB_ID=".Length..].Trim();
        if (!ulong.TryParse(id, out ulong steamId))
        {
            Console.Error.WriteLine("[DD2] Steam is not running (STEAM_STUB_ID is not set).");
            return 1;
        }
        // The co-op mod is loaded when its entry scripts stand in reframework/autorun at start (the
        // launcher's co-op switch parks them to switch it off); then it talks to the launcher.
        string autorun = Path.Combine(gameRoot, "reframework", "autorun");
        using var stop = new CancellationTokenSource();
        if (new[] { "coop_controller.lua", "coop_tick_toggles.lua", "coop_save_profile.lua" }.Any(name => File.Exists(Path.Combine(autorun, name))))
            _ = ModSocket.RunAsync(line => Console.WriteLine("[DD2] " + line), stop.Token);
        return new Game(gameRoot, steamId).Run();
    }
}

/// <summary>The game loop: routing and control input are read every 100 ms.</summary>
public sealed partial class Game(string gameRoot, ulong steamId)
{
    private readonly string _dataRoot = Path.Combine(gameRoot, "reframework", "data", "dd2gether");
    private readonly string _control = Path.Combine(gameRoot, "control.txt");
    private readonly string _log = Path.Combine(gameRoot, "DD2.log");
    private Routing _routing = new(null, null, null, null);
    // save_session.json as last read, for the campaign modes' own fields.
    private JsonObject? _session;
    private string? _status, _error;
    // The save folder, slot and character of the game in play; a slot of 0 is the title screen.
    private string? _folder;
    private int _slot;
    private SaveCharacter? _character;

    private sealed record Routing(string? Mode, string? ProfileId, string? Nonce, string? Mount);

    public int Run()
    {
        Log($"started as {Environment.ProcessId} for account {steamId} in {gameRoot}");
        while (true)
        {
            ReadRouting();
            Campaign();
            LiveExport();
            WriteStatus();
            foreach (string line in TakeControlLines())
            {
                Log("> " + line);
                if (line == "quit")
                {
                    Log("quit");
                    return 0;
                }
                try
                {
                    Act(line);
                    _error = null;
                }
                catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException
                    or ArgumentException or FormatException)
                {
                    Log("failed: " + error.Message);
                    _error = error.Message;
                }
                WriteStatus();
            }
            Thread.Sleep(100);
        }
    }

    private void Act(string line)
    {
        if (LiveExportAct(line) || CampaignAct(line)) return;
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words.FirstOrDefault())
        {
            case "new":
            {
                string folder = LoadableFolder();
                var options = words.Skip(1).Where(word => word.Contains('=')).Select(word => word.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
                string name = string.Join(' ', words.Skip(1).Where(word => !word.Contains('=')));
                if (name.Length == 0) throw new ArgumentException("new needs a character name.");
                string? pawn = options.TryGetValue("pawn", out var value) ? value : "Pawn";
                int slot = options.TryGetValue("slot", out var number) ? int.Parse(number, CultureInfo.InvariantCulture) : 1;
                if (slot is < 1 or > 3) throw new ArgumentException("The slot must be 1, 2 or 3.");
                var character = new SaveCharacter(name, pawn.Length == 0 ? null : pawn);
                SaveWriter.NewGame(folder, steamId, slot, character);
                Play(folder, slot, character);
                break;
            }
            case "continue":
            {
                string folder = LoadableFolder();
                int slot = words.Length > 1 ? int.Parse(words[1], CultureInfo.InvariantCulture) : NewestSlot(folder);
                // The newest of the slot's autosave, inn and manual save is loaded.
                var newest = new[] { 0, 1, 4 }.Select(checkpoint => Path.Combine(folder, SaveWriter.FileName((slot - 1) * 5 + checkpoint)))
                    .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                    ?? throw new InvalidDataException($"There is no save in slot {slot}.");
                int index = int.Parse(Path.GetFileName(newest)[4..7], CultureInfo.InvariantCulture);
                Play(folder, slot, SaveWriter.ReadCharacter(folder, steamId, index)!);
                break;
            }
            case "save":
                if (_slot == 0 || _folder is null) throw new InvalidDataException("Nothing to save at the title screen.");
                if (_routing.Mode == "blocked") throw new InvalidDataException("Saving is blocked by the launcher.");
                int checkpoint = words.Length > 1 ? int.Parse(words[1], CultureInfo.InvariantCulture) : 4;
                if (checkpoint is not (0 or 1 or 4)) throw new ArgumentException("The checkpoint must be 0, 1 or 4.");
                SaveWriter.Save(_folder, steamId, _slot, checkpoint, _character!);
                Log($"saved slot {_slot} checkpoint {checkpoint} in {_folder}");
                break;
            case "title":
                _folder = null;
                _slot = 0;
                _character = null;
                Log("at the title screen");
                break;
            default:
                throw new ArgumentException("Unknown action: " + line);
        }
    }

    private void Play(string folder, int slot, SaveCharacter character)
    {
        (_folder, _slot, _character) = (folder, slot, character);
        Log($"playing slot {slot} as {character.Name} (pawn: {character.PawnName ?? "none"}) in {folder}");
    }

    // The slot whose gameplay saves were written last.
    private static int NewestSlot(string folder) =>
        Enumerable.Range(0, 15).Select(index => (Slot: index / 5 + 1, Path: Path.Combine(folder, SaveWriter.FileName(index))))
            .Where(save => File.Exists(save.Path)).OrderByDescending(save => File.GetLastWriteTimeUtc(save.Path))
            .Select(save => save.Slot).FirstOrDefault() is int slot and > 0 ? slot : throw new InvalidDataException("There is no save to continue.");

    /// <summary>The save folder the routing gives the game; loading refuses at the title screen when blocked.</summary>
    private string LoadableFolder()
    {
        if (_slot != 0) throw new InvalidDataException("Return to the title screen first.");
        switch (_routing.Mode)
        {
            case null or "solo":
                // The account's Steam save folder under the Steam root that holds this library.
                var steam = new DirectoryInfo(gameRoot);
                while (steam != null && !Directory.Exists(Path.Combine(steam.FullName, "steamapps"))) steam = steam.Parent;
                if (steam is null) throw new InvalidDataException("The game is not inside a Steam library.");
                return Path.Combine(steam.FullName, "userdata", (steamId - 76561197960265728UL).ToString(CultureInfo.InvariantCulture),
                    "2054970", "remote", "win64_save");
            case "blocked":
                throw new InvalidDataException("Save loading is blocked by the launcher.");
            case "profile" when _routing.Mount is null:
                if (_routing.ProfileId is null) throw new InvalidDataException("The profile routing names no profile.");
                var operation = Path.Combine(_dataRoot, "operations", _routing.ProfileId);
                return Path.Combine(Directory.Exists(operation) ? operation : Path.Combine(_dataRoot, "profiles", _routing.ProfileId), "save");
            default:
                return _routing.Mount ?? throw new InvalidDataException($"The {_routing.Mode} routing names no save folder.");
        }
    }

    // save_session.json in either spelling the launcher writes; a missing file is solo routing and
    // an unreadable one keeps the last routing read.
    private void ReadRouting()
    {
        string path = Path.Combine(_dataRoot, "save_session.json");
        try
        {
            if (!File.Exists(path))
            {
                (_routing, _session) = (new(null, null, null, null), null);
                return;
            }
            var root = JsonNode.Parse(File.ReadAllBytes(path))!.AsObject();
            string? Text(params string[] names) => names.Select(name => root[name] is JsonValue value &&
                value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : null).FirstOrDefault(value => value != null);
            var routing = new Routing(Text("mode", "Kind"), Text("profile_id", "GuestProfileId", "CharacterId"), Text("nonce", "Nonce"), Text("mount", "Mount"));
            if (routing != _routing) Log($"routing: {routing.Mode ?? "solo"} {routing.ProfileId} {routing.Mount}");
            (_routing, _session) = (routing, root);
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { }
    }

    // save_status.json: schema 1, mode, profile_id, nonce, state (title, playing, ready while a live
    // export is active, or blocked) and the error of the last action that failed; rewritten only
    // when it changes.
    private void WriteStatus()
    {
        bool blocked = _routing.Mode == "blocked";
        string? error = blocked ? "Save loading is blocked by the launcher." : _error;
        var status = new Dictionary<string, object?>
        {
            ["schema"] = 1,
            ["mode"] = _routing.Mode ?? "solo",
            ["profile_id"] = _routing.ProfileId,
            ["nonce"] = _routing.Nonce,
            ["state"] = blocked ? "blocked" : _slot == 0 ? "title" : ExportReady() ? "ready" : "playing"
        };
        if (error != null) status["error"] = error;
        string text = JsonSerializer.Serialize(status);
        if (text == _status) return;
        Directory.CreateDirectory(_dataRoot);
        SaveWriter.WriteFile(Path.Combine(_dataRoot, "save_status.json"), Encoding.UTF8.GetBytes(text));
        _status = text;
    }

    // control.txt is moved aside before it is read, so a line the tester appends meanwhile lands
    // in a new file and is read next time.
    private IEnumerable<string> TakeControlLines()
    {
        if (!File.Exists(_control)) return [];
        string taking = _control + ".taking";
        try
        {
            File.Move(_control, taking, true);
            var lines = File.ReadAllLines(taking).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
            File.Delete(taking);
            return lines;
        }
        catch (IOException) { return []; }
    }

    private void Log(string line)
    {
        line = $"[DD2 {DateTime.Now:HH:mm:ss}] {line}";
        Console.WriteLine(line);
        try { File.AppendAllText(_log, line + Environment.NewLine); }
        catch (IOException) { }
    }
}
