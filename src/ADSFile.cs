using System.IO;

namespace GarmeTor
{
    /// <summary>
    /// Reads and writes an alternate data stream of a file, addressed as "path:stream".
    /// </summary>
    public static class ADSFile
    {
        public static byte[] Read(string path, string stream)
        {
            return File.ReadAllBytes(path + ":" + stream);
        }

        public static void Write(byte[] data, string path, string stream)
        {
            File.WriteAllBytes(path + ":" + stream, data);
        }
    }
}
