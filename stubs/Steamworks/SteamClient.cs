// Stand-in for Steam, written for this project: Steam can't run here. It holds only what the
// launcher calls, and does it between launcher processes on one machine through one shared folder
// (STEAM_STUB_HUB, by default "steam-stub-hub" in the system temp folder):
//   users/<id>.json              who is signed in (online while the process that wrote it holds users/<id>.lock)
//   lobbies/<lobby>.json         owner, members in join order, capacity, type, lobby and member data
//   invites/<id>/*.json          lobby invites waiting for that user
//   messages/<id>/<channel>/*.msg  messages waiting for that user, named so they sort in send order
// The signed-in user comes from STEAM_STUB_ID (SteamID64) and STEAM_STUB_NAME; with no id, Steam is
// not running. Each setting is read from the environment, else from a NAME=value line of ~/.steam-stub,
// which is read again at each sign-in attempt: writing the id there brings Steam up for a launcher
// that is already waiting for it.
using System.Text.Json;

namespace Steamworks;

/// <summary>The Steam user signed in on this machine, with friends, lobbies and messages.</summary>
public sealed class SteamClient : IDisposable
{
    const int UnreliableLimit = 1200;

    readonly string _hub;
    readonly Dictionary<int, Queue<(CSteamID From, byte[] Data)>> _inbox = new();
    long _lastStamp;
    FileStream? _presence;

    SteamClient(string hub, CSteamID id, string name)
    {
        _hub = hub;
        SteamId = id;
        PersonaName = name;
    }

    public CSteamID SteamId { get; }
    public string PersonaName { get; }

    /// <summary>Signs in the user the settings name, or returns null while Steam is not running (no
    /// numeric STEAM_STUB_ID).</summary>
    public static SteamClient? Init()
    {
        string? idText = Setting("STEAM_STUB_ID");
        if (!ulong.TryParse(idText, out ulong id) || id == 0) return null;
        string? hub = Setting("STEAM_STUB_HUB");
        if (string.IsNullOrEmpty(hub)) hub = Path.Combine(Path.GetTempPath(), "steam-stub-hub");
        string? name = Setting("STEAM_STUB_NAME");
        var client = new SteamClient(Path.GetFullPath(hub), new CSteamID(id), string.IsNullOrEmpty(name) ? idText! : name);
        // Online while a process signed in as this user holds a shared lock: process ids can't tell it
        // across process namespaces.
        Directory.CreateDirectory(Path.Combine(client._hub, "users"));
        client._presence = new FileStream(Path.ChangeExtension(client.UserPath(id), ".lock"), FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read);
        // Messages left from an earlier sign-in are not delivered to this one.
        string inbox = Path.Combine(client._hub, "messages", idText!);
        if (Directory.Exists(inbox)) Directory.Delete(inbox, true);
        client.WriteJson(client.UserPath(id), new UserRecord
        {
            Name = client.PersonaName
        });
        return client;
    }

    static string? Setting(string name)
    {
        string? value = Environment.GetEnvironmentVariable(name);
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".steam-stub");
        if (!string.IsNullOrEmpty(value) || !File.Exists(file)) return value;
        return File.ReadLines(file).Select(line => line.Split('=', 2))
            .FirstOrDefault(pair => pair.Length == 2 && pair[0].Trim() == name)?[1].Trim();
    }

    /// <summary>Signs out: the user is no longer online, so lobbies drop them.</summary>
    public void Dispose()
    {
        try { File.Delete(UserPath(SteamId.m_SteamID)); } catch (IOException) { }
        _presence?.Dispose();
    }

    // ---- friends ----

    /// <summary>The other users signed in on this machine whose launcher is still running.</summary>
    public IReadOnlyList<CSteamID> GetOnlineFriends()
    {
        var friends = new List<CSteamID>();
        string folder = Path.Combine(_hub, "users");
        if (!Directory.Exists(folder)) return friends;
        foreach (string path in Directory.EnumerateFiles(folder, "*.json"))
            if (ulong.TryParse(Path.GetFileNameWithoutExtension(path), out ulong id) && id != SteamId.m_SteamID && Online(id))
                friends.Add(new CSteamID(id));
        return friends;
    }

    /// <summary>The name the user signed in with, or the id when the user is unknown.</summary>
    public string GetFriendPersonaName(CSteamID user)
        => ReadJson<UserRecord>(UserPath(user.m_SteamID))?.Name ?? user.ToString();

    // ---- lobbies ----

    public CSteamID CreateLobby(ELobbyType type, int maxMembers)
    {
        var lobby = new CSteamID(0x0186000000000000UL | (uint)Random.Shared.Next());
        Locked(() =>
        {
            WriteJson(LobbyPath(lobby), new LobbyRecord
            {
                Owner = SteamId.m_SteamID, Public = type == ELobbyType.Public, Capacity = maxMembers,
                Members = [SteamId.m_SteamID]
            });
            return true;
        });
        return lobby;
    }

    public EChatRoomEnterResponse JoinLobby(CSteamID lobby)
    {
        var response = EChatRoomEnterResponse.DoesntExist;
        Change(lobby, record =>
        {
            if (record.Members.Contains(SteamId.m_SteamID)) response = EChatRoomEnterResponse.Success;
            else if (record.Members.Count >= record.Capacity) response = EChatRoomEnterResponse.Full;
            else { record.Members.Add(SteamId.m_SteamID); response = EChatRoomEnterResponse.Success; }
            return response == EChatRoomEnterResponse.Success;
        });
        return response;
    }

    /// <summary>When the owner leaves, the member who joined next owns the lobby; the last one out
    /// closes it.</summary>
    public void LeaveLobby(CSteamID lobby) => Change(lobby, record =>
    {
        record.MemberData.Remove(SteamId.ToString());
        return record.Members.Remove(SteamId.m_SteamID);
    });

    public CSteamID GetLobbyOwner(CSteamID lobby) => new(Lobby(lobby)?.Owner ?? 0);

    public int GetNumLobbyMembers(CSteamID lobby) => Lobby(lobby)?.Members.Count ?? 0;

    /// <summary>Members in the order they joined.</summary>
    public CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index)
        => Lobby(lobby)?.Members is { } members && index < members.Count ? new(members[index]) : default;

    public int GetLobbyMemberLimit(CSteamID lobby) => Lobby(lobby)?.Capacity ?? 0;

    /// <summary>"" when the key is not set.</summary>
    public string GetLobbyData(CSteamID lobby, string key)
        => Lobby(lobby)?.Data.GetValueOrDefault(key) ?? "";

    /// <summary>Only the owner writes lobby data.</summary>
    public bool SetLobbyData(CSteamID lobby, string key, string value) => Change(lobby, record =>
    {
        if (record.Owner != SteamId.m_SteamID) return false;
        record.Data[key] = value;
        return true;
    });

    public string GetLobbyMemberData(CSteamID lobby, CSteamID member, string key)
        => Lobby(lobby)?.MemberData.GetValueOrDefault(member.ToString())?.GetValueOrDefault(key) ?? "";

    /// <summary>Each member writes only their own member data.</summary>
    public void SetLobbyMemberData(CSteamID lobby, string key, string value) => Change(lobby, record =>
    {
        if (!record.Members.Contains(SteamId.m_SteamID)) return false;
        if (!record.MemberData.TryGetValue(SteamId.ToString(), out var data))
            record.MemberData[SteamId.ToString()] = data = new();
        data[key] = value;
        return true;
    });

    /// <summary>The public lobbies whose data holds key = value.</summary>
    public IReadOnlyList<CSteamID> RequestLobbyList(string key, string value)
    {
        var found = new List<CSteamID>();
        string folder = Path.Combine(_hub, "lobbies");
        if (!Directory.Exists(folder)) return found;
        foreach (string path in Directory.EnumerateFiles(folder, "*.json"))
        {
            if (!ulong.TryParse(Path.GetFileNameWithoutExtension(path), out ulong id)) continue;
            var record = Lobby(new CSteamID(id));
            if (record is { Public: true } && record.Data.GetValueOrDefault(key) == value) found.Add(new CSteamID(id));
        }
        return found;
    }

    public void InviteUserToLobby(CSteamID lobby, CSteamID invitee)
        => WriteJson(Path.Combine(_hub, "invites", invitee.ToString(), $"{NextStamp():D20}-{SteamId}.json"),
            new InviteRecord { From = SteamId.m_SteamID, Lobby = lobby.m_SteamID });

    /// <summary>Takes the oldest invite waiting for this user.</summary>
    public bool ReadLobbyInvite(out CSteamID from, out CSteamID lobby)
    {
        from = lobby = default;
        string folder = Path.Combine(_hub, "invites", SteamId.ToString());
        if (!Directory.Exists(folder)) return false;
        foreach (string path in Directory.GetFiles(folder, "*.json").Order(StringComparer.Ordinal))
        {
            var invite = ReadJson<InviteRecord>(path);
            File.Delete(path);
            if (invite is null) continue;
            from = new CSteamID(invite.From);
            lobby = new CSteamID(invite.Lobby);
            return true;
        }
        return false;
    }

    // ---- messages ----

    /// <summary>Queues a message for another user on a channel. Reliable messages to a user who is
    /// not online fail; unreliable ones are lost.</summary>
    public bool SendP2PPacket(CSteamID to, byte[] data, EP2PSend send, int channel)
    {
        if (send == EP2PSend.Unreliable && data.Length > UnreliableLimit) return false;
        if (!Online(to.m_SteamID)) return send == EP2PSend.Unreliable;
        string folder = Path.Combine(_hub, "messages", to.ToString(), channel.ToString());
        Directory.CreateDirectory(folder);
        string temp = Path.Combine(folder, "~" + Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(temp, data);
        File.Move(temp, Path.Combine(folder, $"{NextStamp():D20}-{SteamId}.msg"));
        return true;
    }

    /// <summary>Takes the next message for this user on a channel, in the order it was sent.</summary>
    public bool ReadP2PPacket(out byte[] data, out CSteamID from, int channel)
    {
        if (!_inbox.TryGetValue(channel, out var queue)) _inbox[channel] = queue = new();
        if (queue.Count == 0)
        {
            string folder = Path.Combine(_hub, "messages", SteamId.ToString(), channel.ToString());
            if (Directory.Exists(folder))
                foreach (string path in Directory.GetFiles(folder, "*.msg").Order(StringComparer.Ordinal))
                {
                    string name = Path.GetFileNameWithoutExtension(path);
                    queue.Enqueue((new CSteamID(ulong.Parse(name[(name.IndexOf('-') + 1)..])), File.ReadAllBytes(path)));
                    File.Delete(path);
                }
        }
        if (queue.Count == 0) { data = []; from = default; return false; }
        (from, data) = queue.Dequeue();
        return true;
    }

    // ---- the shared folder ----

    string UserPath(ulong id) => Path.Combine(_hub, "users", id + ".json");
    string LobbyPath(CSteamID lobby) => Path.Combine(_hub, "lobbies", lobby + ".json");

    // Increasing within this client, so its messages keep their order however fast they are sent.
    long NextStamp()
    {
        lock (_inbox) return _lastStamp = Math.Max(DateTime.UtcNow.Ticks, _lastStamp + 1);
    }

    bool Online(ulong id)
    {
        if (ReadJson<UserRecord>(UserPath(id)) is null) return false;
        try
        {
            // An exclusive lock is refused while a signed-in process holds its lock, which goes with it.
            using var probe = new FileStream(Path.ChangeExtension(UserPath(id), ".lock"), FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        catch (FileNotFoundException) { return false; }
        catch (IOException) { return true; }
    }

    // Reads a lobby with its members who are still online; members whose launcher is gone are dropped.
    LobbyRecord? Lobby(CSteamID lobby)
    {
        var record = ReadJson<LobbyRecord>(LobbyPath(lobby));
        if (record is null || record.Members.TrueForAll(Online)) return record;
        Change(lobby, _ => true);
        return ReadJson<LobbyRecord>(LobbyPath(lobby));
    }

    // Changes a lobby under the hub lock and writes it back when change returns true. A lobby with no
    // members left is removed.
    bool Change(CSteamID lobby, Func<LobbyRecord, bool> change) => Locked(() =>
    {
        string path = LobbyPath(lobby);
        var record = ReadJson<LobbyRecord>(path);
        if (record is null) return false;
        bool pruned = record.Members.RemoveAll(id => !Online(id)) > 0;
        foreach (string member in record.MemberData.Keys.ToList())
            if (!record.Members.Contains(ulong.Parse(member))) record.MemberData.Remove(member);
        bool changed = change(record);
        if (!changed && !pruned) return false;
        if (record.Members.Count == 0) { File.Delete(path); return changed; }
        if (!record.Members.Contains(record.Owner)) record.Owner = record.Members[0];
        WriteJson(path, record);
        return changed;
    });

    // One writer of lobbies at a time across every process on the hub.
    T Locked<T>(Func<T> action)
    {
        Directory.CreateDirectory(_hub);
        string path = Path.Combine(_hub, ".lock");
        FileStream? held = null;
        while (held is null)
        {
            try { held = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { Thread.Sleep(5); }
        }
        using (held) return action();
    }

    void WriteJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value));
        File.Move(temp, path, true);
    }

    static T? ReadJson<T>(string path) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path)); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    sealed class UserRecord
    {
        public string Name { get; set; } = "";
    }

    sealed class LobbyRecord
    {
        public ulong Owner { get; set; }
        public bool Public { get; set; }
        public int Capacity { get; set; }
        public List<ulong> Members { get; set; } = [];
        public Dictionary<string, string> Data { get; set; } = new();
        public Dictionary<string, Dictionary<string, string>> MemberData { get; set; } = new();
    }

    sealed class InviteRecord
    {
        public ulong From { get; set; }
        public ulong Lobby { get; set; }
    }
}
