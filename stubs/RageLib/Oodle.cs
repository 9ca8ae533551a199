// Stand-in for RageLib's Oodle binding, which no package registry serves; Oodle itself can't be
// had. LoadLibrary only loads the given native library, and Resource8 refuses Oodle-compressed
// bodies.
using System.Runtime.InteropServices;

namespace RageLib.RDR2.Compression
{
    public static class Oodle
    {
        public static void LoadLibrary(string path)
        {
            NativeLibrary.Load(path);
        }
    }
}
