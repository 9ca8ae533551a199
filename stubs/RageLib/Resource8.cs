// Stand-in for RageLib's Resource8, which no package registry serves. It reads and writes the
// project's own RSC8 layout, read off its callers: bytes 0-3 "RSC8", 4-7 flags (bits 8-11 the
// compression type: 0 Deflate, 1 Oodle), 8-11 VirtualFlags, 12-15 PhysicalFlags (each its block's
// byte size, the low 4 bits free for flag values), then the virtual and physical blocks as one raw
// Deflate stream.
using System;
using System.IO;
using System.IO.Compression;
using RageLib.Resources.RDR2.Resources.Common;

namespace RageLib.Resources.RDR2
{
    public class Resource8
    {
        public const uint Magic = 0x38435352;

        public ResourceFileHeader ResourceFileHeader { get; set; } = new();

        public byte[] VirtualData { get; set; } = Array.Empty<byte>();

        public byte[] PhysicalData { get; set; } = Array.Empty<byte>();

        public void Load(string path)
        {
            using var input = File.OpenRead(path);
            using var reader = new BinaryReader(input);

            var header = new ResourceFileHeader
            {
                Magic = reader.ReadUInt32(),
                Flags = reader.ReadUInt32()
            };
            header.ResourceInfo.VirtualFlags = reader.ReadUInt32();
            header.ResourceInfo.PhysicalFlags = reader.ReadUInt32();

            if (header.Magic != Magic)
                throw new InvalidDataException("Not an RSC8 resource.");

            uint compression = (header.Flags >> 8) & 0x0F;
            if (compression == 1)
                throw new NotSupportedException("Oodle-compressed resource: Oodle decompression is not available.");
            if (compression != 0)
                throw new NotSupportedException("Unknown resource compression type " + compression + ".");

            int virtualSize = BlockSize(header.ResourceInfo.VirtualFlags);
            int physicalSize = BlockSize(header.ResourceInfo.PhysicalFlags);

            using var body = new MemoryStream();
            using (var inflater = new DeflateStream(input, CompressionMode.Decompress))
                inflater.CopyTo(body);

            if (body.Length != (long)virtualSize + physicalSize)
                throw new InvalidDataException("Resource body does not match the sizes in its header.");

            byte[] data = body.GetBuffer();
            ResourceFileHeader = header;
            VirtualData = data.AsSpan(0, virtualSize).ToArray();
            PhysicalData = data.AsSpan(virtualSize, physicalSize).ToArray();
        }

        /// <summary>The block size is the flags value without its low 4 flag bits.</summary>
        private static int BlockSize(uint flags) => checked((int)(flags & ~0xFu));

        public void Save(string path)
        {
            using var output = File.Create(path);
            using (var writer = new BinaryWriter(output, System.Text.Encoding.ASCII, true))
            {
                writer.Write(ResourceFileHeader.Magic);
                writer.Write(ResourceFileHeader.Flags);
                writer.Write(ResourceFileHeader.ResourceInfo.VirtualFlags);
                writer.Write(ResourceFileHeader.ResourceInfo.PhysicalFlags);
            }

            using var deflater = new DeflateStream(output, CompressionLevel.Optimal);
            deflater.Write(VirtualData);
            deflater.Write(PhysicalData);
        }
    }
}
