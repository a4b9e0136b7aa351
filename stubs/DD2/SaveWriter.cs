// Stand-in for the game (Dragon's Dogma 2), written for this project; it is not the game's code.
// SaveWriter writes the native save set the game writes when a player starts a new game or saves:
// the system save (data00-1.bin) with each slot's main-character and main-pawn preview, and the
// gameplay saves (data000.bin, data001Slot.bin, ...) ending in their description table, each in
// the account-bound container Rensania/src/SaveAccountCodec.cs reads. The encryption comes from
// the MandarinJuiceCore replacement in stubs/, so these saves open only with that replacement.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using MandarinJuiceCore.Helpers;

namespace DD2;

/// <summary>The main character a gameplay save describes; no pawn when PawnName is null.</summary>
public sealed record SaveCharacter(string Name, string? PawnName, int Level = 1);

public static class SaveWriter
{
    private const ulong Seed = 6829223510001954331UL;
    private const uint Int4 = 7, Text = 15, Object = 17, Array = 0xFFFFFFFF;
    // Layouts of the stand-in's own records where no reader looks at the layout.
    private const uint PreviewLayout = 0x00000201, PersonalLayout = 0x00000202, StatisticsLayout = 0x00000203,
        PlaythroughLayout = 0x00000204;
    public const string SystemFile = "data00-1.bin";

    /// <summary>Native file name of index (slot - 1) * 5 + checkpoint.</summary>
    public static string FileName(int index) => index == 0 ? "data000.bin" : $"data{index:000}Slot.bin";

    /// <summary>A new game in slot 1..3: the autosave, inn and manual checkpoints (0, 1, 4) of the
    /// slot, then the system save with the previews of every slot present.</summary>
    public static void NewGame(string directory, ulong steamId, int slot, SaveCharacter character)
    {
        Directory.CreateDirectory(directory);
        foreach (int checkpoint in new[] { 0, 1, 4 }) WriteGameplay(directory, steamId, slot, checkpoint, character);
        WriteSystem(directory, steamId, slot);
    }

    /// <summary>A save: rewrites one checkpoint of the slot, then the system save.</summary>
    public static void Save(string directory, ulong steamId, int slot, int checkpoint, SaveCharacter character)
    {
        WriteGameplay(directory, steamId, slot, checkpoint, character);
        WriteSystem(directory, steamId, slot);
    }

    /// <summary>The character in the description table of gameplay save index; null when absent.</summary>
    public static SaveCharacter? ReadCharacter(string directory, ulong steamId, int index)
    {
        string path = Path.Combine(directory, FileName(index));
        if (!File.Exists(path)) return null;
        byte[] plaintext = Open(File.ReadAllBytes(path), steamId);
        using var deflate = new DeflateStream(new MemoryStream(plaintext, 24, plaintext.Length - 24), CompressionMode.Decompress);
        using var expanded = new MemoryStream();
        deflate.CopyTo(expanded);
        byte[] bytes = expanded.ToArray();
        int start = bytes.AsSpan().LastIndexOf(stackalloc byte[] { 0xC1, 0x04, 0xE9, 0x85 });
        if (start < 0) throw new InvalidDataException("The gameplay save has no description: " + path);
        using var reader = new BinaryReader(new MemoryStream(bytes));
        reader.BaseStream.Position = start + 12;
        var texts = new string[3];
        for (int i = 0; i < 3; i++)
        {
            reader.BaseStream.Position += 8;
            int length = reader.ReadInt32();
            texts[i] = Encoding.Unicode.GetString(reader.ReadBytes(length * 2));
            reader.BaseStream.Position = reader.BaseStream.Position + 3 & -4L;
        }
        return new SaveCharacter(texts[0], texts[1].Length == 0 ? null : texts[1], int.Parse(texts[2]));
    }

    private static void WriteGameplay(string directory, ulong steamId, int slot, int checkpoint, SaveCharacter character)
    {
        int index = (slot - 1) * 5 + checkpoint;
        using var expanded = new MemoryStream();
        using (var writer = new BinaryWriter(expanded, Encoding.UTF8, true))
        {
            // The opaque game object: the stand-in keeps only where and when it was saved.
            writer.Write(Encoding.UTF8.GetBytes($"stand-in game state: slot {slot}, checkpoint {checkpoint}, saved {DateTime.UtcNow:O}\n"));
            Pad(writer);
            // The description table, 4-aligned, ending in the file's native index.
            writer.Write(0x85E904C1U);
            writer.Write(4U);
            writer.Write(0x2B1634EBU);
            foreach (var (tag, text) in new[] { (0xB6182D04U, character.Name), (0xC2468A16U, character.PawnName ?? ""),
                (0xBC922B61U, character.Level.ToString(System.Globalization.CultureInfo.InvariantCulture)) })
            {
                writer.Write(tag);
                writer.Write(Text);
                writer.Write(text.Length);
                writer.Write(Encoding.Unicode.GetBytes(text));
                Pad(writer);
            }
            writer.Write(0x27945A5AU);
            writer.Write(7U);
            writer.Write(4U);
            writer.Write(index);
        }
        using var payload = new MemoryStream();
        payload.Write(new byte[24]);
        using (var deflate = new DeflateStream(payload, CompressionLevel.Optimal, true)) deflate.Write(expanded.ToArray());
        byte[] plaintext = payload.ToArray();
        // Wrapper: compressed length + 16, version 1, compressed length, expanded length.
        BinaryPrimitives.WriteUInt64LittleEndian(plaintext, (ulong)plaintext.Length - 8);
        BinaryPrimitives.WriteUInt32LittleEndian(plaintext.AsSpan(8), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(plaintext.AsSpan(12), (uint)plaintext.Length - 24);
        BinaryPrimitives.WriteUInt64LittleEndian(plaintext.AsSpan(16), (ulong)expanded.Length);
        WriteFile(Path.Combine(directory, FileName(index)), Seal(plaintext, 24, steamId));
    }

    // The system save previews every slot checkpoint from its gameplay save's description.
    private static void WriteSystem(string directory, ulong steamId, int lastSlot)
    {
        var previews = Enumerable.Range(0, 15).Select(index => ReadCharacter(directory, steamId, index)).ToArray();
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(0xE1D997CDU);
        Record(writer, 0, 1);
        ObjectArray(writer, 0x9074A186, 6);
        // The game provider: the last slot played and the 15 character and pawn previews.
        Record(writer, 0x0488EA02, 3);
        Integers(writer, 0x84ADB79C, lastSlot);
        ObjectArray(writer, 0x559B544E, 15);
        foreach (var preview in previews)
        {
            Record(writer, PreviewLayout, preview is null ? 1 : 3);
            Integers(writer, 0xF73C21C3, unchecked((int)0xAC525575));
            if (preview is null) continue;
            Personal(writer, 0xF603D564, 0x98B8134D, preview.Name);
            Child(writer, 0x9937021C, StatisticsLayout);
            Integers(writer, 0x4A39CC11, preview.Level);
        }
        ObjectArray(writer, 0xBA547E24, 15);
        foreach (var preview in previews)
        {
            if (preview?.PawnName is not { } pawn) { Record(writer, 0, 0); continue; }
            Record(writer, PreviewLayout, 2);
            Integers(writer, 0xF73C21C3, unchecked((int)0x88143F7B));
            Personal(writer, 0x1F272EE0, 0xBCF6BC33, pawn);
        }
        // The characters provider: whether each slot holds a playthrough.
        int[] used = Enumerable.Range(0, 3).Select(unit => previews.Skip(unit * 5).Take(5).Any(p => p != null) ? 1 : 0).ToArray();
        Record(writer, 0x987784A1, 1);
        Child(writer, 0x1CE9B8F2, PlaythroughLayout);
        IntegerArray(writer, 0x00000301, used);
        // The pawns provider: per-slot arrays and the chosen slot's values beside them.
        int[] pawns = Enumerable.Range(0, 3).Select(unit => previews.Skip(unit * 5).Take(5).Any(p => p?.PawnName != null) ? 1 : 0).ToArray();
        Record(writer, 0xCCF19E24, 10);
        foreach (uint name in new[] { 0x643864CBU, 0x035355C5U, 0x3A593E40U, 0x1581F7EEU, 0x8C1875D4U })
            IntegerArray(writer, name, name == 0x643864CBU ? pawns : [0, 0, 0]);
        foreach (uint name in new[] { 0xB1138504U, 0x3DEF6FD4U, 0xD163C2B7U, 0xBAF1436BU, 0x262BF355U })
            Integers(writer, name, name == 0xB1138504U ? pawns[0] : 0);
        // Three providers the launcher never reads.
        foreach (uint layout in new[] { 0x00000101U, 0x00000102U, 0x00000103U }) Record(writer, layout, 0);
        writer.Write(0x85E904C1U);
        Record(writer, 0, 0);
        writer.Flush();
        WriteFile(Path.Combine(directory, SystemFile), Seal(stream.ToArray(), 16, steamId));
    }

    private static void Record(BinaryWriter writer, uint layout, int fields)
    {
        writer.Write(fields);
        writer.Write(layout);
    }

    // A single child record of one field.
    private static void Child(BinaryWriter writer, uint name, uint layout)
    {
        writer.Write(name);
        writer.Write(Object);
        Record(writer, layout, 1);
    }

    private static void Personal(BinaryWriter writer, uint name, uint textName, string text)
    {
        Child(writer, name, PersonalLayout);
        writer.Write(textName);
        writer.Write(Text);
        writer.Write(text.Length);
        writer.Write(Encoding.Unicode.GetBytes(text));
        Pad(writer);
    }

    private static void ObjectArray(BinaryWriter writer, uint name, int count)
    {
        foreach (uint word in new[] { name, Array, Object, 0U, (uint)count, 1U }) writer.Write(word);
    }

    private static void Integers(BinaryWriter writer, uint name, int value)
    {
        foreach (uint word in new[] { name, Int4, 4U }) writer.Write(word);
        writer.Write(value);
    }

    private static void IntegerArray(BinaryWriter writer, uint name, int[] values)
    {
        foreach (uint word in new[] { name, Array, Int4, 4U, (uint)values.Length, 0U }) writer.Write(word);
        foreach (int value in values) writer.Write(value);
    }

    private static void Pad(BinaryWriter writer)
    {
        while (writer.BaseStream.Position % 4 != 0) writer.Write((byte)0);
    }

    // Key of the account: the inverted account word with the high word all set.
    private static ulong Key(ulong steamId) => ~(uint)steamId | 0xFFFFFFFF00000000UL;

    // Container: "DSSS", version 2, flavor, 0 | encrypted body | 128-byte salt | plaintext length |
    // MurmurHash3 (seed 0xFFFFFFFF) of everything before it.
    private static byte[] Seal(byte[] plaintext, uint flavor, ulong steamId)
    {
        byte[] body = new MandarinDeencryptor(Seed).EncryptData(plaintext, Key(steamId));
        byte[] file = new byte[16 + body.Length + 140];
        BinaryPrimitives.WriteUInt32LittleEndian(file, 0x53535344);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(4), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(8), flavor);
        body.CopyTo(file, 16);
        RandomNumberGenerator.Fill(file.AsSpan(file.Length - 140, 128));
        BinaryPrimitives.WriteInt64LittleEndian(file.AsSpan(file.Length - 12), plaintext.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(file.Length - 4),
            MandarinDeencryptor.Murmur3_32(MemoryMarshal.Cast<byte, uint>(file.AsSpan(0, file.Length - 4)), uint.MaxValue));
        return file;
    }

    private static byte[] Open(byte[] file, ulong steamId)
    {
        byte[] plaintext = new byte[BinaryPrimitives.ReadInt64LittleEndian(file.AsSpan(file.Length - 12))];
        new MandarinDeencryptor(Seed).DecryptData(plaintext, file[16..^140], Key(steamId));
        return plaintext;
    }

    // Written beside the target and moved over it, as the game replaces a save, so a reader never
    // sees a partial file.
    internal static void WriteFile(string path, byte[] bytes)
    {
        string temporary = path + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, path, true);
    }
}
