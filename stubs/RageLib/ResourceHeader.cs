// Stand-in for RageLib's resource header types, which no package registry serves: the fields of
// the RSC8 header that Resource8 reads and writes.
namespace RageLib.Resources.Common
{
    public class ResourceInfo
    {
        public uint VirtualFlags { get; set; }

        public uint PhysicalFlags { get; set; }
    }
}

namespace RageLib.Resources.RDR2.Resources.Common
{
    public class ResourceFileHeader
    {
        public uint Magic { get; set; } = RageLib.Resources.RDR2.Resource8.Magic;

        public uint Flags { get; set; }

        public RageLib.Resources.Common.ResourceInfo ResourceInfo { get; set; } = new();
    }
}
