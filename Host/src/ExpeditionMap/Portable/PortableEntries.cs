/*
 * Plain data records: a module's address and path, and a code probe's file, Rva and size.
 */
namespace ExpeditionMap.Portable
{
    public sealed class ModuleEntry
    {
        public long Address;
        public string Path;
    }

    public sealed class CodeProbe
    {
        public string FileName;
        public uint Rva;
        public int Size;
    }
}
