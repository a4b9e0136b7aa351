/*
 * Parses a native system-save stream into a tree of records and fields, edits that tree in memory,
 * and writes it back in the same binary form. Read accepts only a stream of exactly two roots with
 * fixed layout values, and rejects it unless Write reproduces the input byte for byte, so every
 * later edit starts from a lossless copy. The preview and co-op methods go from the first root to
 * one record in its provider list. They read or overwrite per-slot arrays there: 15 elements as
 * three slots of five checkpoints, or three elements as one per slot. Write then serializes the
 * changed tree.
 */
namespace Rensania;

internal sealed class NativeSystemSave
{
    /// <summary>
    /// Roots are kept in stream order, and Write emits them in that order, so the output layout
    /// follows the input.
    /// </summary>
    private readonly List<(uint Layout, Record Record)> _roots = [];
    /// <summary>
    /// Only the first root is navigated; the second is kept so that Write can reproduce it
    /// unchanged.
    /// </summary>
    internal Record System => _roots[0].Record;

    internal static NativeSystemSave Read(byte[] bytes)
    {
        // The size must be between 16 bytes and 32 MiB (32 << 20 = 33,554,432).
        if (bytes.Length < 16 || bytes.Length > 32 << 20) throw new InvalidDataException("Invalid native system-save size.");
        var save = new NativeSystemSave();
        using var input = new MemoryStream(bytes, false);
        using var reader = new BinaryReader(input);
        int totalFields = 0;
        // Reading stops after two roots, so any bytes left over make the position check below fail
        // instead of being parsed.
        while (input.Position < input.Length && save._roots.Count < 2)
            save._roots.Add((reader.ReadUInt32(), ReadRecord(reader, 0, ref totalFields)));
        if (input.Position != input.Length || save._roots.Count != 2 || save._roots[0].Layout != 0xE1D997CD || save._roots[1].Layout != 0x85E904C1)
            throw new InvalidDataException("Unsupported native system-save stream.");
        // Re-serializing and comparing catches anything the model does not keep, such as nonzero
        // padding bytes, because Pad always writes zeros.
        if (!save.Write().AsSpan().SequenceEqual(bytes)) throw new InvalidDataException("This native system-save layout cannot be copied losslessly.");
        return save;
    }

    private static int Count(BinaryReader reader, int maximum)
    {
        uint count = reader.ReadUInt32();
        // The comparison widens both operands, so a huge uint such as 0xFFFFFFFF is rejected
        // rather than wrapping to a negative int.
        if (count > maximum) throw new InvalidDataException("Native system-save count exceeds bounds.");
        return (int)count;
    }

    /// <summary>
    /// Example: kind 16 with width 16 gives 16; kind 15, or any width below 8, gives 4; kind 3 with
    /// width 8 gives 8.
    /// </summary>
    private static int Alignment(uint kind, uint width) => kind == 16 && width == 16 ? 16 : kind == 15 || width < 8 ? 4 : 8;

    private static void Align(Stream stream, int alignment)
    {
        // Rounds the absolute stream position up to a power-of-two boundary: position 13 with
        // alignment 8 gives (13 + 7) & ~7 = 16.
        long target = checked(stream.Position + alignment - 1 & ~(alignment - 1L));
        if (target > stream.Length) throw new EndOfStreamException("Incomplete native field alignment.");
        stream.Position = target;
    }

    private static byte[] ReadData(BinaryReader reader, int size, int alignment)
    {
        Align(reader.BaseStream, alignment);
        if (size < 0 || size > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("Incomplete native system-save field.");
        var data = reader.ReadBytes(size);
        // Each payload is followed by padding to a 4-byte boundary, which WriteData reproduces
        // with Pad.
        Align(reader.BaseStream, 4);
        return data;
    }

    private static Record ReadRecord(BinaryReader reader, int depth, ref int totalFields)
    {
        if (depth > 64) throw new InvalidDataException("Native system-save nesting exceeds bounds.");
        int fieldCount = Count(reader, 10000);
        // The total is shared across the whole recursive read through the ref parameter, so it
        // caps fields over the entire tree and not per record.
        totalFields = checked(totalFields + fieldCount);
        if (totalFields > 500000) throw new InvalidDataException("Native system-save field count exceeds bounds.");
        var record = new Record { Layout = reader.ReadUInt32() };
        for (int fieldIndex = 0; fieldIndex < fieldCount; fieldIndex++)
        {
            var field = new Field { Name = reader.ReadUInt32(), Kind = reader.ReadUInt32() };
            // A kind of 0xFFFFFFFF marks an array, and the element kind follows it in the stream.
            field.IsArray = field.Kind == 0xFFFFFFFF;
            if (field.IsArray) field.Kind = reader.ReadUInt32();
            if (field.Kind is < 1 or > 17) throw new InvalidDataException("Unsupported native field type.");
            // A single nested record has no width prefix; the record follows directly and is
            // stored as a one-element Objects list.
            if (!field.IsArray && field.Kind == 17)
            {
                field.Objects = [ReadRecord(reader, depth + 1, ref totalFields)];
                record.Fields.Add(field);
                continue;
            }
            field.Width = (uint)Count(reader, 1 << 20);
            if (field.IsArray)
            {
                field.Count = Count(reader, 500000);
                field.ArrayFlag = reader.ReadUInt32();
                // Object arrays must carry flag 1 and all other arrays flag 0; WriteRecord writes
                // the flag back as stored.
                if (field.ArrayFlag != ((field.Kind == 17) ? 1U : 0)) throw new InvalidDataException("Unsupported native array representation.");
                if (field.Kind == 17)
                {
                    field.Objects = [];
                    for (int objectIndex = 0; objectIndex < field.Count; objectIndex++) field.Objects.Add(ReadRecord(reader, depth + 1, ref totalFields));
                }
                else if (field.Kind == 15)
                {
                    field.Strings = [];
                    for (int valueIndex = 0; valueIndex < field.Count; valueIndex++)
                        field.Strings.Add(ReadData(reader, checked(Count(reader, 1 << 20) * 2), 4));
                }
                else field.Data = ReadData(reader, checked((int)field.Width * field.Count), Alignment(field.Kind, field.Width));
            }
            else field.Data = ReadData(reader, checked((int)field.Width * (field.Kind == 15 ? 2 : 1)), Alignment(field.Kind, field.Width));
            record.Fields.Add(field);
        }
        return record;
    }

    internal byte[] Write()
    {
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output);
        foreach (var root in _roots)
        {
            writer.Write(root.Layout);
            WriteRecord(writer, root.Record);
        }
        return output.ToArray();
    }

    private static void Pad(BinaryWriter writer, int alignment)
    {
        while (writer.BaseStream.Position % alignment != 0) writer.Write((byte)0);
    }

    private static void WriteData(BinaryWriter writer, byte[] data, int alignment)
    {
        Pad(writer, alignment);
        writer.Write(data);
        Pad(writer, 4);
    }

    private static void WriteRecord(BinaryWriter writer, Record record)
    {
        // The field count comes before the layout, matching the order in which ReadRecord consumes
        // them.
        writer.Write(record.Fields.Count);
        writer.Write(record.Layout);
        foreach (var field in record.Fields)
        {
            writer.Write(field.Name);
            writer.Write(field.IsArray ? 0xFFFFFFFF : field.Kind);
            if (field.IsArray)
            {
                writer.Write(field.Kind);
                writer.Write(field.Width);
                writer.Write(field.Count);
                writer.Write(field.ArrayFlag);
                // The branch follows whichever list Read filled, so a field must keep exactly one
                // of Objects, Strings or Data populated.
                if (field.Objects != null) foreach (var item in field.Objects) WriteRecord(writer, item);
                else if (field.Strings != null)
                    foreach (var value in field.Strings)
                    {
                        writer.Write(value.Length / 2);
                        WriteData(writer, value, 4);
                    }
                else WriteData(writer, field.Data, Alignment(field.Kind, field.Width));
            }
            else if (field.Kind == 17) WriteRecord(writer, field.Objects!.Single());
            else
            {
                // A single string's prefix is recomputed from its data length, so new text of any
                // even length stays consistent. Other kinds write Width, so their Data must keep
                // Width bytes for the stream to read back.
                writer.Write((int)(field.Kind == 15 ? (uint)(field.Data.Length / 2) : field.Width));
                WriteData(writer, field.Data, Alignment(field.Kind, field.Width));
            }
        }
    }

    internal void CopyCheckpointPreview(int sourceCheckpoint, int targetCheckpoint)
    {
        // Since "and" binds tighter than "or", only checkpoints 0, 1 and 4 pass.
        if (sourceCheckpoint is < 0 or > 1 and not 4 || targetCheckpoint is < 0 or > 1 and not 4)
            throw new ArgumentOutOfRangeException(nameof(sourceCheckpoint));
        // Without a slot offset, the checkpoint index addresses the first five-element block of
        // each 15-element array.
        foreach (var array in System.Field(0x9074A186).Objects!.Single(static record => record.Layout == 0x0488EA02).Fields.Where(static field => field.IsArray && field.Count == 15))
        {
            // For object arrays the Record reference itself is assigned, so both positions then
            // share one instance.
            if (array.Objects != null) array.Objects[targetCheckpoint] = array.Objects[sourceCheckpoint];
            else if (array.Strings != null) array.Strings[targetCheckpoint] = array.Strings[sourceCheckpoint];
            else array.Data.AsSpan(sourceCheckpoint * (int)array.Width, (int)array.Width).CopyTo(array.Data.AsSpan(targetCheckpoint * (int)array.Width));
        }
    }

    internal bool HasMainPawnPreview(int sourceSlot, int checkpoint)
    {
        if (sourceSlot is < 1 or > 3 || checkpoint is < 0 or > 1 and not 4) throw new ArgumentOutOfRangeException(nameof(sourceSlot));
        var game = System.Field(0x9074A186).Objects!.Single(static record => record.Layout == 0x0488EA02);
        static void RequireCharacter(Record record, uint characterId)
        {
            var character = record.Field(0xF73C21C3);
            if (character.IsArray || character.Data?.Length != 4 || BitConverter.ToUInt32(character.Data) != characterId)
                throw new InvalidDataException("The saved character preview does not match this slot.");
        }
        // Example: slot 2 at checkpoint 4 gives index 5 + 4 = 9 in a 15-element array.
        int index = (sourceSlot - 1) * 5 + checkpoint;
        Record Preview(uint fieldName)
        {
            var field = game.Field(fieldName);
            if (!field.IsArray || field.Count != 15 || field.Objects?.Count != 15) throw new InvalidDataException("The saved character previews could not be inspected.");
            return field.Objects[index];
        }
        RequireCharacter(Preview(0x559B544E), 0xAC525575);
        var pawn = Preview(0xBA547E24);
        // An empty record, with layout 0 and no fields, marks a missing pawn and returns false
        // instead of failing the identity check.
        if (pawn.Layout == 0 && pawn.Fields.Count == 0) return false;
        RequireCharacter(pawn, 0x88143F7B);
        return true;
    }

    internal NativeSaveSlot CharacterPreview(int sourceSlot, int checkpoint)
    {
        var preview = new NativeSaveSlot(sourceSlot);
        try
        {
            var game = System.Field(0x9074A186).Objects!.Single(static record => record.Layout == 0x0488EA02);
            int index = (sourceSlot - 1) * 5 + checkpoint;
            var mainCharacter = game.Field(0x559B544E).Objects![index];
            var mainPawn = game.Field(0xBA547E24).Objects![index];
            // FirstOrDefault and the null-conditional operators let a missing statistics record or
            // level field leave the level null rather than throw.
            var statistics = mainCharacter.Fields.FirstOrDefault(static field => field.Name == 0x9937021C)?.Objects?.SingleOrDefault();
            var levelBytes = statistics?.Fields.FirstOrDefault(static field => field.Name == 0x4A39CC11)?.Data;
            int? savedLevel = levelBytes?.Length == 4 ? BitConverter.ToInt32(levelBytes) : null;
            return preview with
            {
                CharacterName = CharacterName(mainCharacter),
                Level = savedLevel is > 0 and < 10000 ? savedLevel : null,
                PawnName = CharacterName(mainPawn, true)
            };
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException or IndexOutOfRangeException)
        {
            return preview;
        }
    }

    internal static string? CharacterName(Record record, bool isPawn = false)
    {
        uint personalField = isPawn ? 0x1F272EE0 : 0xF603D564;
        uint nameField = isPawn ? 0xBCF6BC33 : 0x98B8134D;
        var personal = record.Fields.FirstOrDefault(field => field.Name == personalField)?.Objects?.SingleOrDefault();
        byte[]? bytes = personal?.Fields.FirstOrDefault(field => field.Name == nameField && field.Kind == 15)?.Data;
        // A 512-byte cap limits names to 256 UTF-16 code units.
        if (bytes == null || bytes.Length > 512) return null;
        // The bytes are decoded as UTF-16 little-endian, and trailing NUL terminators are trimmed.
        string name = global::System.Text.Encoding.Unicode.GetString(bytes).TrimEnd('\0');
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    internal void SelectForCoop(int sourceSlot)
    {
        if (sourceSlot is < 1 or > 3) throw new ArgumentOutOfRangeException(nameof(sourceSlot));
        int unit = sourceSlot - 1;
        var providers = System.Field(0x9074A186).Objects!;
        // This check runs before the provider count is checked and before any field is modified.
        if (providers.Any(static record => record.Layout is 0x10F535E4 or 0xD97CF90D)) throw new InvalidDataException(SaveProfiles.UpdatedSaveRequired(sourceSlot));
        if (providers.Count != 6) throw new InvalidDataException("Native system provider layout changed.");
        var game = providers.Single(static record => record.Layout == 0x0488EA02);
        var characters = providers.Single(static record => record.Layout == 0x987784A1);
        var pawns = providers.Single(static record => record.Layout == 0xCCF19E24);
        // Stores a four-byte zero in this field.
        game.Field(0x84ADB79C).Data = BitConverter.GetBytes(0);
        foreach (var field in game.Fields.Where(static field => field.IsArray))
            field.CopyUnitToFirst(unit, field.Count == 15 ? 5 : 1);
        foreach (var field in characters.Field(0x1CE9B8F2).Objects!.Single().Fields)
            field.CopyUnitToFirst(unit);
        var indexes = new uint[] { 0x643864CB, 0x035355C5, 0x3A593E40, 0x1581F7EE, 0x8C1875D4 };
        var metadata = new uint[] { 0xB1138504, 0x3DEF6FD4, 0xD163C2B7, 0xBAF1436B, 0x262BF355 };
        for (int i = 0; i < indexes.Length; i++)
        {
            var values = pawns.Field(indexes[i]);
            values.CopyUnitToFirst(unit);
            // After each index array is moved, the paired metadata field receives copied bytes of
            // the new first element. For strings it receives the element itself.
            pawns.Field(metadata[i]).Data = values.Strings != null ? values.Strings[0] : values.Data.AsSpan(0, (int)values.Width).ToArray();
        }
    }

    /// <summary>
    /// Field throws InvalidOperationException when a name is missing or appears more than once.
    /// </summary>
    internal sealed class Record { public uint Layout; public Field Field(uint name) => Fields.Single(field => field.Name == name); public List<Field> Fields = []; }

    internal sealed class Field
    {
        public uint Name, Kind, Width, ArrayFlag;
        public bool IsArray;
        public int Count;
        public byte[] Data = [];
        public List<byte[]>? Strings;
        public List<Record>? Objects;

        public void CopyUnitToFirst(int unit, int checkpoints = 1)
        {
            // The array must hold exactly three units of the given size, for example 15 elements
            // for five checkpoints.
            if (!IsArray || Count != 3 * checkpoints) throw new InvalidDataException("The native playthrough array layout changed.");
            int first = unit * checkpoints;
            if (Objects != null)
            {
                // The values are taken as a snapshot before any write, so copying a unit onto the
                // first stays correct.
                var values = Objects.Skip(first).Take(checkpoints).ToArray();
                for (int i = 0; i < checkpoints; i++) Objects[i] = values[i];
            }
            else if (Strings != null)
            {
                // Copying moves values toward lower indexes, so each source element is read before
                // it could be overwritten.
                for (int i = 0; i < checkpoints; i++) Strings[i] = Strings[first + i];
            }
            else
            {
                int length = checked((int)Width * checkpoints);
                // Example: width 4, one checkpoint and unit 2 copy bytes 8 through 11 onto bytes 0
                // through 3. The other units' bytes stay as they were.
                Data.AsSpan(first * (int)Width, length).CopyTo(Data);
            }
        }
    }
}
