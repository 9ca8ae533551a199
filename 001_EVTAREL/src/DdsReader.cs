/*
 * Loads a DDS file into a DdsTextureData that holds the size, the mip count, a DXGI format number
 * and every byte after the header. The result is later checked against a texture in the resource.
 * Only the 128-byte legacy header is understood, optionally followed by the 20-byte DX10
 * extension. Each failure throws with a message from Lang.T.
 */
using System;
using System.IO;
using System.Text;

public static class DdsReader
{
    public static DdsTextureData Read(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException(Lang.T("file_dds_missing"), path);

        byte[] data = File.ReadAllBytes(path);

        // 128 bytes cover the magic and the 124-byte header, so the fixed reads below, which end
        // by offset 88, stay in range.
        if (data.Length < 128)
            throw new Exception(Lang.T("dds_too_small"));

        string magic =
            Encoding.ASCII.GetString(data, 0, 4);

        if (magic != "DDS ")
            throw new Exception(Lang.T("dds_magic_missing"));

        uint headerSize =
            ReadUInt32(data, 4);

        if (headerSize != 124)
            throw new Exception(
                Lang.T("dds_header_invalid", headerSize));

        // Checked casts make a header value above int.MaxValue throw instead of turning negative.
        int height =
            checked((int)ReadUInt32(data, 12));

        int width =
            checked((int)ReadUInt32(data, 16));

        int mipCount =
            checked((int)ReadUInt32(data, 28));

        // A zero mip field is taken as a single level.
        if (mipCount < 1)
            mipCount = 1;

        string fourcc =
            Encoding.ASCII.GetString(data, 84, 4);

        int dxgiFormat;

        // The legacy DXT codes map to the BC1, BC2 and BC3 UNORM numbers that GetDxgiFormatName
        // lists. A DX10 header supplies its own value, and any nonzero value is accepted here.
        switch (fourcc)
        {
            case "DXT1":
                dxgiFormat = 71;
                break;

            case "DXT3":
                dxgiFormat = 74;
                break;

            case "DXT5":
                dxgiFormat = 77;
                break;

            case "DX10":
                dxgiFormat =
                    checked((int)ReadUInt32(data, 128));
                break;

            default:
                dxgiFormat = 0;
                break;
        }

        if (dxgiFormat == 0)
            throw new Exception(
                Lang.T("dds_unsupported_format", fourcc));

        // The DX10 extension adds 20 bytes, so its data starts at 148 instead of 128.
        int payloadOffset =
            fourcc == "DX10" ? 148 : 128;

        if (payloadOffset >= data.Length)
            throw new Exception(
                Lang.T("dds_no_texture_data"));

        // All remaining bytes become the payload, with every mip level together. Their length is
        // what ValidateDdsCompatibility compares with ExpectedSize.
        byte[] textureBytes =
            new byte[data.Length - payloadOffset];

        Buffer.BlockCopy(
            data,
            payloadOffset,
            textureBytes,
            0,
            textureBytes.Length);

        return new DdsTextureData
        {
            Width = width,
            Height = height,
            MipCount = mipCount,
            DxgiFormat = dxgiFormat,
            TextureBytes = textureBytes
        };
    }

    static uint ReadUInt32(
        byte[] data,
        int offset)
    {
        return BitConverter.ToUInt32(
            data,
            offset);
    }
}
