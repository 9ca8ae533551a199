/*
 * Reads, inspects, exports, patches and rebuilds texture resources held in a Resource8 container.
 * LoadResource checks the compression type in the file header and loads the Oodle library when
 * needed. GetTextures then locates texture records in VirtualData heuristically: it collects
 * readable strings and searches for 64-bit pointers that refer to them. The resulting
 * TextureRecord entries drive ExportTexture through DdsWriter and in-place replacement through
 * ReplaceTextureBytes; both work on the texture's span in PhysicalData. CreateYtdFromDdsList
 * rebuilds a template's record tables and physical data from a list of DDS inputs, placing fields
 * at the same offsets the scanner reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RageLib.Resources.RDR2;
using RageLib.RDR2.Compression;

public static class YtdToolCore
{
    /// <summary>
    /// A pointer stored in VirtualData is an offset in the virtual block plus this base;
    /// subtracting the base gives the index into VirtualData.
    /// </summary>
    const ulong VirtualBase = 0x50000000UL;

    /// <summary>
    /// PhysicalData uses the same scheme, so a stored pointer of 0x60001000 means offset 0x1000.
    /// </summary>
    const ulong PhysicalBase = 0x60000000UL;

    // ============================================================
    // Resource loading
    // ============================================================

    public static Resource8 LoadResource(string ytdPath, string oodlePath)
    {
        if (!File.Exists(ytdPath))
            throw new FileNotFoundException(Lang.T("file_ytd_missing"), ytdPath);

        uint compressionType = ReadCompressionType(ytdPath);

        // Only type 1 needs the Oodle library; any other type loads without an oodlePath.
        if (compressionType == 1)
        {
            if (string.IsNullOrWhiteSpace(oodlePath))
                throw new Exception(Lang.T("oodle_required"));

            if (!File.Exists(oodlePath))
                throw new FileNotFoundException(Lang.T("file_oodle_missing"), oodlePath);

            Oodle.LoadLibrary(oodlePath);
        }

        var resource = new Resource8();
        resource.Load(ytdPath);

        return resource;
    }

    public static uint ReadCompressionType(string ytdPath)
    {
        if (!File.Exists(ytdPath))
            throw new FileNotFoundException(Lang.T("file_ytd_missing"), ytdPath);

        using FileStream fs = new FileStream(ytdPath, FileMode.Open, FileAccess.Read);
        using BinaryReader br = new BinaryReader(fs);

        uint magic = br.ReadUInt32();

        // The first four bytes must match the resource magic, which is checked before any flags
        // are read.
        if (magic != 0x38435352)
            throw new Exception(Lang.T("rsc8_invalid"));

        uint systemFlags = br.ReadUInt32();

        // The type sits in bits 8 to 11 of the second word, so flags of 0x00000123 give type 1.
        // The result is always between 0 and 15.
        int compressionType =
            (int)((systemFlags >> 8) & 0x0F);

        return (uint)compressionType;
    }

    public static YtdCompressionDiagnostic GetCompressionDiagnostic(
        string ytdPath)
    {
        uint type = ReadCompressionType(ytdPath);

        string name;

        // Only types 0 and 1 have labels; IsOodle mirrors the test that LoadResource uses.
        switch (type)
        {
            case 0:
                name = "Deflate / CitiCon";
                break;

            case 1:
                name = "Oodle / vanilla";
                break;

            default:
                name = "Unknown";
                break;
        }

        return new YtdCompressionDiagnostic
        {
            FileName = Path.GetFileName(ytdPath),
            CompressionType = type,
            CompressionName = name,
            IsOodle = type == 1
        };
    }

    // ============================================================
    // Texture scanning
    // ============================================================

    public static List<TextureRecord> GetTextures(
        Resource8 resource)
    {
        // Strings are collected first because records are found through pointers to their names.
        var strings =
            FindAsciiStrings(resource.VirtualData);

        return ScanTextureRecords(
            resource.VirtualData,
            resource.PhysicalData,
            strings);
    }

    // ============================================================
    // Export
    // ============================================================

    public static void ExportTexture(
        Resource8 resource,
        TextureRecord texture,
        string ddsPath)
    {
        // Writes ExpectedSize bytes, which cover every mip level, starting at the record's
        // physical offset. DdsWriter throws if that span runs past PhysicalData.
        DdsWriter.WriteBcDx10Dds(
            ddsPath,
            resource.PhysicalData,
            texture.PhysicalOffset,
            texture.ExpectedSize,
            texture.Width,
            texture.Height,
            texture.MipCount,
            texture.DxgiFormat);
    }

    // ============================================================
    // Replacement
    // ============================================================

    public static void ReplaceTextureBytes(
        Resource8 resource,
        TextureRecord target,
        DdsTextureData dds)
    {
        // Validation runs first, so a mismatched DDS throws before PhysicalData is touched.
        ValidateDdsCompatibility(target, dds);

        // Overwrites exactly ExpectedSize bytes from PhysicalOffset, since the lengths were just
        // required to match. Only the in-memory resource changes, and nothing is saved here.
        Buffer.BlockCopy(
            dds.TextureBytes,
            0,
            resource.PhysicalData,
            target.PhysicalOffset,
            dds.TextureBytes.Length);
    }

    /// <summary>
    /// Checks width, height, mip count, format and payload length in that order. It throws on the
    /// first mismatch, giving the expected value before the actual one.
    /// </summary>
    public static void ValidateDdsCompatibility(
        TextureRecord target,
        DdsTextureData dds)
    {
        if (dds.Width != target.Width)
            throw new Exception(
                Lang.T("width_mismatch",
                    target.Width,
                    dds.Width));

        if (dds.Height != target.Height)
            throw new Exception(
                Lang.T("height_mismatch",
                    target.Height,
                    dds.Height));

        if (dds.MipCount != target.MipCount)
            throw new Exception(
                Lang.T("mip_mismatch",
                    target.MipCount,
                    dds.MipCount));

        if (dds.DxgiFormat != target.DxgiFormat)
            throw new Exception(
                Lang.T("format_mismatch",
                    target.DxgiFormat,
                    dds.DxgiFormat));

        if (dds.TextureBytes.Length != target.ExpectedSize)
            throw new Exception(
                Lang.T("data_size_mismatch",
                    target.ExpectedSize,
                    dds.TextureBytes.Length));
    }

    // ============================================================
    // Create YTD from DDS list
    // ============================================================

    public static void CreateYtdFromDdsList(string templatePath, IReadOnlyList<(string Name, DdsTextureData Dds)> inputs, string outputPath, string? oodlePath = null)
    {
        if (inputs.Count < 1)
            throw new Exception("At least one DDS is required.");

        Resource8 resource = LoadResource(templatePath, oodlePath);

        // The snapshot must be taken before the fill below overwrites VirtualData, because the
        // template records and their 0x50-byte blocks are later copied from it.
        byte[] originalVirtualData = resource.VirtualData.ToArray();
        List<TextureRecord> sourceTextures = GetTextures(resource);

        if (sourceTextures.Count < 1)
            throw new Exception("Template contains no texture.");

        // The new layout starts with one 0x80-byte record per texture at 0xC60. Then come the
        // 0x50-byte blocks, an 8-byte pointer table, a 4-byte hash table and the names, each
        // section aligned to 16. For two textures, the blocks start at 0xD60, the pointers at
        // 0xE00, the hashes at 0xE10 and the names at 0xE20.
        const int textureRecordsOffset = 0xC60;
        const int textureRecordSize = 0x80;
        const int mipInfoSize = 0x50;

        int textureCount = inputs.Count;

        int mipInfoOffset = Align(
            textureRecordsOffset + (textureRecordSize * textureCount),
            0x10);

        int pointerTableOffset = Align(
            mipInfoOffset + (mipInfoSize * textureCount),
            0x10);

        int hashTableOffset = Align(
            pointerTableOffset + (0x08 * textureCount),
            0x10);

        int nameAreaOffset = Align(
            hashTableOffset + (0x04 * textureCount),
            0x10);

        // Each name loses its extension and surrounding spaces; an empty result becomes texture_N,
        // where N is the 1-based input position. Entries are then sorted by name hash, with ties
        // kept in input order, and every table below is written in that order.
        List<CreateYtdBuildEntry> orderedEntries = inputs.Select((input, index) =>
        {
            string baseName = Path.GetFileNameWithoutExtension(input.Name.Trim());

            if (string.IsNullOrWhiteSpace(baseName))
                baseName = "texture_" + (index + 1);

            uint hash = JoaatCaseSensitive(baseName);

            return new CreateYtdBuildEntry
            {
                OriginalIndex = index,
                Name = baseName,
                Dds = input.Dds,
                Hash = hash
            };
        })
        .OrderBy(x => x.Hash)
        .ThenBy(x => x.OriginalIndex)
        .ToList();

        // Each name takes its bytes plus a terminating zero, rounded up to 16. For example,
        // "skin_d" takes 16 bytes and a 16-character name takes 32.
        int nameAreaSize = orderedEntries.Sum(
            x => Align(Encoding.ASCII.GetByteCount(x.Name) + 1, 0x10));

        int virtualSizeRequired = Align(
            nameAreaOffset + nameAreaSize,
            0x10);

        // The template's VirtualData length is a fixed limit, since the block is never grown; the
        // required end must lie strictly below it.
        if (virtualSizeRequired >= resource.VirtualData.Length)
        {
            throw new Exception(
                $"Not enough virtual space for {textureCount} textures. " +
                $"Required: 0x{virtualSizeRequired:X}, available: 0x{resource.VirtualData.Length:X}.");
        }

        // Everything from 0xC30 to the end becomes 0xCD, which clears the template's old records,
        // tables and names. Bytes before 0xC30 are kept apart from the header fields written at
        // the end.
        Array.Fill(
            resource.VirtualData,
            (byte)0xCD,
            0xC30,
            resource.VirtualData.Length - 0xC30);

        // Textures are packed back to back, each start rounded up to 16. For example, sizes 0x2AB8
        // and 0x1000 give offsets 0 and 0x2AC0.
        int currentPhysicalOffset = 0;

        foreach (CreateYtdBuildEntry entry in orderedEntries)
        {
            entry.PhysicalOffset = Align(
                currentPhysicalOffset,
                0x10);

            currentPhysicalOffset =
                entry.PhysicalOffset + entry.Dds.TextureBytes.Length;
        }

        // The total is rounded up to 0x10000, so 0x3AC0 becomes 0x10000; the unused tail keeps the
        // 0xCD fill.
        int physicalSize = Align(
            currentPhysicalOffset,
            0x10000);

        byte[] newPhysicalData = new byte[physicalSize];

        Array.Fill(
            newPhysicalData,
            (byte)0xCD);

        foreach (CreateYtdBuildEntry entry in orderedEntries)
        {
            Buffer.BlockCopy(
                entry.Dds.TextureBytes,
                0,
                newPhysicalData,
                entry.PhysicalOffset,
                entry.Dds.TextureBytes.Length);
        }

        resource.PhysicalData = newPhysicalData;

        // The alignment leaves the low 16 bits of the size at zero, so or-ing in 2 keeps the size
        // intact: 0x30000 becomes 0x30002.
        resource.ResourceFileHeader.ResourceInfo.PhysicalFlags =
            (uint)(physicalSize | 2);

        int currentNameOffset = nameAreaOffset;

        for (int outputIndex = 0; outputIndex < orderedEntries.Count; outputIndex++)
        {
            CreateYtdBuildEntry entry =
                orderedEntries[outputIndex];

            DdsTextureData dds = entry.Dds;

            // The template record supplies every field this loop does not overwrite, and a record
            // of the same format is preferred.
            TextureRecord sourceTexture =
                FindBestSourceTexture(
                    sourceTextures,
                    dds);

            // The template's pointer at +0x30 is turned back into a VirtualData offset. The 0x50
            // bytes there are copied into the new block slot only when they lie inside the
            // snapshot.
            int sourceStringOffset =
                (int)(ReadUInt64LE(
                    originalVirtualData,
                    sourceTexture.RecordOffset + 0x30)
                - VirtualBase);

            int textureRecordOffset =
                textureRecordsOffset +
                (outputIndex * textureRecordSize);

            int mipInfoEntryOffset =
                mipInfoOffset +
                (outputIndex * mipInfoSize);

            // Both slots are zeroed first, so any part the copies below do not cover is zero
            // rather than 0xCD.
            Array.Clear(
                resource.VirtualData,
                textureRecordOffset,
                textureRecordSize);

            Array.Clear(
                resource.VirtualData,
                mipInfoEntryOffset,
                mipInfoSize);

            // The Min keeps the record copy inside the snapshot.
            int maxRecordCopy =
                Math.Min(
                    textureRecordSize,
                    originalVirtualData.Length - sourceTexture.RecordOffset);

            Buffer.BlockCopy(
                originalVirtualData,
                sourceTexture.RecordOffset,
                resource.VirtualData,
                textureRecordOffset,
                maxRecordCopy);

            if (sourceStringOffset >= 0 &&
                sourceStringOffset + mipInfoSize <=
                originalVirtualData.Length)
            {
                Buffer.BlockCopy(
                    originalVirtualData,
                    sourceStringOffset,
                    resource.VirtualData,
                    mipInfoEntryOffset,
                    mipInfoSize);
            }

            byte[] nameBytes =
                Encoding.ASCII.GetBytes(entry.Name);

            Buffer.BlockCopy(
                nameBytes,
                0,
                resource.VirtualData,
                currentNameOffset,
                nameBytes.Length);

            // Only one terminator is written; the rest of the name's 16-byte slot keeps the 0xCD
            // fill.
            resource.VirtualData[
                currentNameOffset + nameBytes.Length] = 0;

            // Width goes in the low half and height in the high half, as the scanner unpacks them,
            // so 512x256 gives 0x01000200.
            uint dimension =
                (uint)((dds.Height << 16) |
                       dds.Width);

            // The DXGI format goes in the top byte, where ScanTextureRecords reads it.
            uint formatDimension =
                (uint)((dds.DxgiFormat << 24) |
                       (1 << 16) |
                       1);

            // The mip count starts at bit 16, and the scanner reads it back from bits 16 to 23.
            uint mipDimensions =
                (uint)((dds.MipCount << 16) |
                       13);

            WriteUInt32LE(
                resource.VirtualData,
                textureRecordOffset + 0x18,
                dimension);

            WriteUInt32LE(
                resource.VirtualData,
                textureRecordOffset + 0x1C,
                formatDimension);

            WriteUInt32LE(
                resource.VirtualData,
                textureRecordOffset + 0x20,
                mipDimensions);

            // The name, block and data pointers go at 0x28, 0x30 and 0x38, the same offsets
            // ScanTextureRecords follows.
            WriteUInt64LE(
                resource.VirtualData,
                textureRecordOffset + 0x28,
                VirtualBase + (ulong)currentNameOffset);

            WriteUInt64LE(
                resource.VirtualData,
                textureRecordOffset + 0x30,
                VirtualBase + (ulong)mipInfoEntryOffset);

            WriteUInt64LE(
                resource.VirtualData,
                textureRecordOffset + 0x38,
                PhysicalBase + (ulong)entry.PhysicalOffset);

            // The hash and pointer tables share outputIndex, so entry i of each refers to the same
            // texture.
            int hashEntryOffset =
                hashTableOffset +
                (outputIndex * 4);

            int pointerEntryOffset =
                pointerTableOffset +
                (outputIndex * 8);

            WriteUInt32LE(
                resource.VirtualData,
                hashEntryOffset,
                entry.Hash);

            WriteUInt64LE(
                resource.VirtualData,
                pointerEntryOffset,
                VirtualBase + (ulong)textureRecordOffset);

            // Advancing by the same rounded size counted into nameAreaSize keeps every name inside
            // the space checked earlier.
            currentNameOffset +=
                Align(nameBytes.Length + 1, 0x10);
        }

        // Holds the count in both halves, so 3 gives 0x00030003; it is written after each table
        // pointer.
        uint pairedTableValue =
            (uint)((textureCount << 16) |
                   textureCount);

        // These header fields now point at the new hash and pointer tables instead of the
        // template's.
        WriteUInt64LE(
            resource.VirtualData,
            0x20,
            VirtualBase + (ulong)hashTableOffset);

        WriteUInt32LE(
            resource.VirtualData,
            0x28,
            pairedTableValue);

        WriteUInt64LE(
            resource.VirtualData,
            0x30,
            VirtualBase + (ulong)pointerTableOffset);

        WriteUInt32LE(
            resource.VirtualData,
            0x38,
            pairedTableValue);

        resource.Save(outputPath);
    }

    /// <summary>
    /// Returns the first scanned template texture with the same DXGI format, and otherwise the
    /// first scanned texture. The caller has already required the list to be non-empty.
    /// </summary>
    static TextureRecord FindBestSourceTexture(
        List<TextureRecord> sourceTextures,
        DdsTextureData dds)
    {
        TextureRecord? sameFormat =
            sourceTextures.FirstOrDefault(x =>
                x.DxgiFormat == dds.DxgiFormat);

        if (sameFormat != null)
            return sameFormat;

        return sourceTextures[0];
    }

    static int Align(int value, int alignment)
    {
        // Rounds up to the next multiple of alignment, so Align(0x1234, 0x10) is 0x1240, while a
        // value that is already aligned stays as it is.
        return (value + alignment - 1) / alignment * alignment;
    }

    /// <summary>
    /// Hashes the ASCII bytes with add, shift and xor steps and a final mix, relying on uint
    /// wraparound. No case folding is done, so "Skin" and "skin" differ; ASCII encoding turns
    /// non-ASCII characters into '?' before hashing.
    /// </summary>
    static uint JoaatCaseSensitive(string value)
    {
        byte[] data = Encoding.ASCII.GetBytes(value);
        uint hash = 0;

        foreach (byte b in data)
        {
            hash += b;
            hash += (hash << 10);
            hash ^= (hash >> 6);
        }

        hash += (hash << 3);
        hash ^= (hash >> 11);
        hash += (hash << 15);

        return hash;
    }

    /// <summary>
    /// Bytes follow BitConverter's host order, which is little-endian on common platforms, and
    /// match the readers below.
    /// </summary>
    static void WriteUInt32LE(
        byte[] data,
        int offset,
        uint value)
    {
        Buffer.BlockCopy(
            BitConverter.GetBytes(value),
            0,
            data,
            offset,
            4);
    }

    static void WriteUInt64LE(
        byte[] data,
        int offset,
        ulong value)
    {
        Buffer.BlockCopy(
            BitConverter.GetBytes(value),
            0,
            data,
            offset,
            8);
    }

    // ============================================================
    // Display helpers
    // ============================================================

    public static string FormatTextureLine(
        TextureRecord t)
    {
        // Produces one line per texture, with offsets as 8-digit hex and the size in both hex and
        // decimal.
        return
            $"{t.Name} | " +
            $"Record=VirtualData+0x{t.RecordOffset:X8} | " +
            $"{t.Width}x{t.Height} | " +
            $"Mips={t.MipCount} | " +
            $"DXGI={t.DxgiFormat} ({GetDxgiFormatName(t.DxgiFormat)}) | " +
            $"ExpectedSize=0x{t.ExpectedSize:X} ({t.ExpectedSize}) | " +
            $"Physical=PhysicalData+0x{t.PhysicalOffset:X8}";
    }

    /// <summary>
    /// Collects runs of at least four allowed characters that LooksUseful accepts, each paired with
    /// the offset of its first byte. Any other byte ends a run, including bytes of 128 and above.
    /// </summary>
    public static List<(
        int Offset,
        string Text)> FindAsciiStrings(byte[] data)
    {
        var results = new List<(int, string)>();

        var buffer = new StringBuilder();

        int startOffset = 0;

        void FlushBuffer()
        {
            if (buffer.Length >= 4)
            {
                string s = buffer.ToString();

                if (LooksUseful(s))
                    results.Add(
                        (startOffset, s));
            }

            buffer.Clear();
        }

        for (int i = 0; i < data.Length; i++)
        {
            char c = (char)data[i];

            if (IsAllowedStringChar(c))
            {
                if (buffer.Length == 0)
                    startOffset = i;

                buffer.Append(c);
            }
            else
            {
                FlushBuffer();
            }
        }

        // This final flush keeps a run that reaches the last byte of the data.
        FlushBuffer();

        return results;
    }

    /// <summary>
    /// Treats each plausible name as the target of a record's name pointer at +0x28, and reads the
    /// 128-byte candidate record around every reference found.
    /// </summary>
    static List<TextureRecord> ScanTextureRecords(
        byte[] virtualData,
        byte[] physicalData,
        List<(int Offset, string Text)> strings)
    {
        var textures =
            new List<TextureRecord>();

        var usedRecordOffsets =
            new HashSet<int>();

        foreach (var s in strings)
        {
            string name = s.Text;

            if (!LooksLikeTextureName(name))
                continue;

            ulong virtualPointer =
                VirtualBase +
                (ulong)s.Offset;

            List<int> refs =
                FindUInt64References(
                    virtualData,
                    virtualPointer);

            foreach (int refOffset in refs)
            {
                // A hit at 0x1028 means a record starting at 0x1000.
                int recordOffset =
                    refOffset - 0x28;

                if (recordOffset < 0)
                    continue;

                if (recordOffset + 128 > virtualData.Length)
                    continue;

                // A record already accepted through another name is not reported twice.
                if (usedRecordOffsets.Contains(recordOffset))
                    continue;

                // These fields at 0x18, 0x1C, 0x20 and 0x38 are the ones CreateYtdFromDdsList
                // writes.
                uint dimensions =
                    ReadUInt32LE(
                        virtualData,
                        recordOffset + 24);

                uint format =
                    ReadUInt32LE(
                        virtualData,
                        recordOffset + 28);

                uint mips =
                    ReadUInt32LE(
                        virtualData,
                        recordOffset + 32);

                ulong physicalPointer =
                    ReadUInt64LE(
                        virtualData,
                        recordOffset + 56);

                int width =
                    (int)(dimensions & 0xFFFF);

                int height =
                    (int)((dimensions >> 16) & 0xFFFF);

                int dxgiFormat =
                    (int)((format >> 24) & 0xFF);

                int mipCount =
                    (int)((mips >> 16) & 0xFF);

                // Sanity limits reject false matches: sizes must be 1 to 16384, with 1 to 32
                // levels. The physical pointer must fall inside PhysicalData, and the format must
                // have a known block size.
                if (width <= 0 ||
                    height <= 0)
                    continue;

                if (width > 16384 ||
                    height > 16384)
                    continue;

                if (mipCount <= 0 ||
                    mipCount > 32)
                    continue;

                if (physicalPointer < PhysicalBase)
                    continue;

                // Clamped, so a pointer far past the block, such as fill bytes, fails the range
                // check below as a false match.
                int physicalOffset =
                    (int)Math.Min(
                        physicalPointer -
                        PhysicalBase,
                        int.MaxValue);

                if (physicalOffset < 0 ||
                    physicalOffset >= physicalData.Length)
                    continue;

                int expectedSize =
                    CalculateBlockCompressedSize(
                        width,
                        height,
                        mipCount,
                        dxgiFormat);

                if (expectedSize <= 0)
                    continue;

                usedRecordOffsets.Add(
                    recordOffset);

                textures.Add(new TextureRecord
                {
                    Name = name,
                    RecordOffset = recordOffset,
                    Width = width,
                    Height = height,
                    MipCount = mipCount,
                    DxgiFormat = dxgiFormat,
                    ExpectedSize = expectedSize,
                    PhysicalOffset = physicalOffset
                });
            }
        }

        return textures;
    }

    /// <summary>
    /// Finds every 4-aligned offset holding the eight bytes of value in host order; a misaligned
    /// copy is not found.
    /// </summary>
    static List<int> FindUInt64References(
        byte[] data,
        ulong value)
    {
        var result =
            new List<int>();

        byte[] pattern =
            BitConverter.GetBytes(value);

        for (
            int offset = 0;
            offset <= data.Length - 8;
            offset += 4)
        {
            bool match = true;

            for (int i = 0; i < 8; i++)
            {
                if (data[offset + i] !=
                    pattern[i])
                {
                    match = false;
                    break;
                }
            }

            if (match)
                result.Add(offset);
        }

        return result;
    }

    /// <summary>
    /// Sums all mip levels, each halved, clamped to at least one pixel and rounded up to 4x4
    /// blocks. For 256x256 BC1 with 3 levels, blocks of 64x64, 32x32 and 16x16 at 8 bytes give
    /// 32768 + 8192 + 2048 = 43008. An unknown format returns 0.
    /// </summary>
    static int CalculateBlockCompressedSize(
        int width,
        int height,
        int mipCount,
        int dxgiFormat)
    {
        int bytesPerBlock =
            GetBytesPerBlock(
                dxgiFormat);

        if (bytesPerBlock <= 0)
            return 0;

        int total = 0;

        for (int mip = 0; mip < mipCount; mip++)
        {
            int w =
                Math.Max(
                    1,
                    width >> mip);

            int h =
                Math.Max(
                    1,
                    height >> mip);

            int blocksX =
                Math.Max(
                    1,
                    (w + 3) / 4);

            int blocksY =
                Math.Max(
                    1,
                    (h + 3) / 4);

            total +=
                blocksX *
                blocksY *
                bytesPerBlock;
        }

        return total;
    }

    /// <summary>
    /// Uses the same table as DdsWriter's, since the size computed here is the byte count the
    /// export writes.
    /// </summary>
    static int GetBytesPerBlock(
        int dxgiFormat)
    {
        switch (dxgiFormat)
        {
            // BC1

            case 70:
            case 71:
            case 72:
                return 8;

            // BC2

            case 73:
            case 74:
            case 75:
                return 16;

            // BC3

            case 76:
            case 77:
            case 78:
                return 16;

            // BC4

            case 79:
            case 80:
            case 81:
                return 8;

            // BC5

            case 82:
            case 83:
            case 84:
                return 16;

            // BC6H

            case 94:
            case 95:
            case 96:
                return 16;

            // BC7

            case 97:
            case 98:
            case 99:
                return 16;

            default:
                return 0;
        }
    }

    public static string GetDxgiFormatName(
        int dxgiFormat)
    {
        switch (dxgiFormat)
        {
            case 70:
                return "BC1_TYPELESS";

            case 71:
                return "BC1_UNORM";

            case 72:
                return "BC1_UNORM_SRGB";

            case 73:
                return "BC2_TYPELESS";

            case 74:
                return "BC2_UNORM";

            case 75:
                return "BC2_UNORM_SRGB";

            case 76:
                return "BC3_TYPELESS";

            case 77:
                return "BC3_UNORM";

            case 78:
                return "BC3_UNORM_SRGB";

            case 79:
                return "BC4_TYPELESS";

            case 80:
                return "BC4_UNORM";

            case 81:
                return "BC4_SNORM";

            case 82:
                return "BC5_TYPELESS";

            case 83:
                return "BC5_UNORM";

            case 84:
                return "BC5_SNORM";

            case 94:
                return "BC6H_TYPELESS";

            case 95:
                return "BC6H_UF16";

            case 96:
                return "BC6H_SF16";

            case 97:
                return "BC7_TYPELESS";

            case 98:
                return "BC7_UNORM";

            case 99:
                return "BC7_UNORM_SRGB";

            default:
                return "UNKNOWN";
        }
    }

    static uint ReadUInt32LE(
        byte[] data,
        int offset)
    {
        return BitConverter.ToUInt32(
            data,
            offset);
    }

    static ulong ReadUInt64LE(
        byte[] data,
        int offset)
    {
        return BitConverter.ToUInt64(
            data,
            offset);
    }

    /// <summary>
    /// Characters accepted inside a run: ASCII letters, digits and _ - . / \.
    /// </summary>
    static bool IsAllowedStringChar(char c)
    {
        return
            (c >= 'a' && c <= 'z') ||
            (c >= 'A' && c <= 'Z') ||
            (c >= '0' && c <= '9') ||
            c == '_' ||
            c == '-' ||
            c == '.' ||
            c == '/' ||
            c == '\\';
    }

    /// <summary>
    /// Keeps strings of at most 120 characters that contain an underscore or one of the markers; an
    /// underscore alone is enough.
    /// </summary>
    static bool LooksUseful(
        string value)
    {
        if (value.Length > 120)
            return false;

        return
            value.Contains("_") ||
            value.Contains(
                ".dds",
                StringComparison.OrdinalIgnoreCase) ||
            value.Contains(
                ".ytd",
                StringComparison.OrdinalIgnoreCase) ||
            value.Contains(
                "texture",
                StringComparison.OrdinalIgnoreCase) ||
            value.Contains(
                "evtarel",
                StringComparison.OrdinalIgnoreCase) ||
            value.Contains(
                "tattoo",
                StringComparison.OrdinalIgnoreCase) ||
            value.Contains(
                "bump",
                StringComparison.OrdinalIgnoreCase) ||
            value.Contains(
                "diffuse",
                StringComparison.OrdinalIgnoreCase) ||
            value.Contains(
                "normal",
                StringComparison.OrdinalIgnoreCase) ||
            value.EndsWith(
                "_ab",
                StringComparison.OrdinalIgnoreCase) ||
            value.EndsWith(
                "_nm",
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Narrows the strings further to 4 to 80 characters, with no path separators and no .ytd or
    /// .dds ending, so paths and file names found in the block are skipped.
    /// </summary>
    static bool LooksLikeTextureName(
        string value)
    {
        if (value.Length < 4)
            return false;

        if (value.Length > 80)
            return false;

        if (value.Contains("/") ||
            value.Contains("\\"))
            return false;

        if (value.EndsWith(
            ".ytd",
            StringComparison.OrdinalIgnoreCase))
            return false;

        if (value.EndsWith(
            ".dds",
            StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    /// <summary>
    /// Holds the result of GetCompressionDiagnostic; IsOodle is true only for type 1.
    /// </summary>
    public sealed class YtdCompressionDiagnostic
    {
        public string FileName { get; set; } = "";
        public uint CompressionType { get; set; }
        public string CompressionName { get; set; } = "";
        public bool IsOodle { get; set; }
    }

    /// <summary>
    /// Holds per-input state: the hash fixes the output order, and PhysicalOffset is set during the
    /// packing pass.
    /// </summary>
    sealed class CreateYtdBuildEntry
    {
        public int OriginalIndex { get; set; }

        public string Name { get; set; } = "";

        public DdsTextureData Dds { get; set; } = null!;

        public uint Hash { get; set; }

        public int PhysicalOffset { get; set; }
    }
}

/// <summary>
/// Describes one texture found by the scanner: RecordOffset indexes VirtualData, PhysicalOffset
/// indexes PhysicalData, and ExpectedSize covers all mip levels.
/// </summary>
public sealed class TextureRecord
{
    public string Name { get; set; } = "";

    public int RecordOffset { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public int MipCount { get; set; }

    public int DxgiFormat { get; set; }

    public int ExpectedSize { get; set; }

    public int PhysicalOffset { get; set; }
}

/// <summary>
/// Holds the header values and payload read by DdsReader; TextureBytes contains every mip level.
/// </summary>
public sealed class DdsTextureData
{
    public int Width { get; set; }

    public int Height { get; set; }

    public int MipCount { get; set; }

    public int DxgiFormat { get; set; }

    public byte[] TextureBytes { get; set; } =
        Array.Empty<byte>();
}
