/*
 * Writes a block-compressed texture held in a resource's physical data out as a DDS file with a
 * DX10 extension header. WriteBcDx10Dds first checks the byte range and the format and creates the
 * target directory. It then writes the 124-byte legacy header, the 20-byte DX10 header and the raw
 * bytes in one pass. GetBytesPerBlock and CalculateMipSize supply the linear-size field.
 * MakeSafeFileName turns a texture name into a usable file name.
 */
using System;
using System.IO;
using System.Text;

public static class DdsWriter
{
    /// <summary>
    /// Each character the platform rejects in file names becomes an underscore; on Windows, for
    /// example, "a:b" becomes "a_b".
    /// </summary>
    public static string MakeSafeFileName(string value)
    {
        foreach (char c in Path.GetInvalidFileNameChars())
            value = value.Replace(c, '_');

        return value;
    }

    public static void WriteBcDx10Dds(
        string outputPath,
        byte[] physicalData,
        int physicalOffset,
        int dataSize,
        int width,
        int height,
        int mipCount,
        int dxgiFormat)
    {
        if (physicalOffset < 0 ||
            physicalOffset >= physicalData.Length)
            throw new Exception("Invalid PhysicalData offset.");

        if (dataSize <= 0)
            throw new Exception("Invalid DDS data size.");

        if (physicalOffset + dataSize >
            physicalData.Length)
            throw new Exception("Texture data exceeds PhysicalData size.");

        int bytesPerBlock =
            GetBytesPerBlock(dxgiFormat);

        if (bytesPerBlock <= 0)
            throw new Exception(
                $"Unsupported DXGI format for DDS export: {dxgiFormat}");

        // Only the top level is sized here, for the linear-size field; dataSize covers all levels.
        int mipSize =
            CalculateMipSize(
                width,
                height,
                bytesPerBlock);

        // A bare file name has no directory part to create.
        string? directory =
            Path.GetDirectoryName(outputPath);

        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        using FileStream fs =
            new FileStream(
                outputPath,
                FileMode.Create,
                FileAccess.Write);

        using BinaryWriter bw =
            new BinaryWriter(
                fs,
                Encoding.ASCII);

        WriteFourCC(bw, "DDS ");

        bw.Write(124u);

        // These DDS header flags mark the caps, height, width, pixel format, mip count and linear
        // size fields as valid.
        bw.Write(
            0x0001 |
            0x0002 |
            0x0004 |
            0x1000 |
            0x20000 |
            0x80000);

        bw.Write((uint)height);

        bw.Write((uint)width);

        bw.Write((uint)mipSize);

        bw.Write(0u);

        bw.Write((uint)mipCount);

        // Eleven reserved words come first, then the 32-byte pixel-format block, whose flag 0x4
        // says the FourCC field is used.
        for (int i = 0; i < 11; i++)
            bw.Write(0u);

        bw.Write(32u);

        bw.Write(0x00000004);

        WriteFourCC(bw, "DX10");

        // The bit count and four masks are left zero because a FourCC describes the format.
        bw.Write(0u);
        bw.Write(0u);
        bw.Write(0u);
        bw.Write(0u);
        bw.Write(0u);

        uint caps =
            0x1000;

        // The texture cap is always set; with more than one level, the mipmap and complex caps are
        // added.
        if (mipCount > 1)
            caps |=
                0x400000 |
                0x8;

        bw.Write(caps);

        bw.Write(0u);
        bw.Write(0u);
        bw.Write(0u);
        bw.Write(0u);

        // The DX10 header holds the format, a 2D resource dimension, no misc flags, an array size
        // of one and no second misc flags.
        bw.Write((uint)dxgiFormat);
        bw.Write(3u);
        bw.Write(0u);
        bw.Write(1u);
        bw.Write(0u);

        bw.Write(
            physicalData,
            physicalOffset,
            dataSize);
    }

    static void WriteFourCC(
        BinaryWriter writer,
        string value)
    {
        byte[] bytes =
            Encoding.ASCII.GetBytes(value);

        if (bytes.Length != 4)
            throw new Exception("Invalid FourCC.");

        writer.Write(bytes);
    }

    static int CalculateMipSize(
        int width,
        int height,
        int bytesPerBlock)
    {
        // Sizes round up to whole 4x4 blocks. For example, 100x60 in a 16-byte format gives 25x15
        // blocks, which is 6000 bytes.
        int blocksX =
            Math.Max(
                1,
                (width + 3) / 4);

        int blocksY =
            Math.Max(
                1,
                (height + 3) / 4);

        return
            blocksX *
            blocksY *
            bytesPerBlock;
    }

    static int GetBytesPerBlock(
        int dxgiFormat)
    {
        // Gives the bytes per 4x4 block for the BC formats named in GetDxgiFormatName; zero marks
        // any other format as unsupported.
        switch (dxgiFormat)
        {
            case 70:
            case 71:
            case 72:
            case 79:
            case 80:
            case 81:
                return 8;

            case 73:
            case 74:
            case 75:
            case 76:
            case 77:
            case 78:
            case 82:
            case 83:
            case 84:
            case 94:
            case 95:
            case 96:
            case 97:
            case 98:
            case 99:
                return 16;

            default:
                return 0;
        }
    }
}
