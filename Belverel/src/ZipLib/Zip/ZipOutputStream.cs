/*
 * The zip streams and entries of ZipLib, handed on to SharpZipLib, which does the work.
 */
using System.IO;

namespace Belverel.ZipLib.Zip
{
    public class ZipOutputStream : ICSharpCode.SharpZipLib.Zip.ZipOutputStream
    {
        public ZipOutputStream(Stream baseOutputStream) : base(baseOutputStream) { }
    }

    public class ZipInputStream : ICSharpCode.SharpZipLib.Zip.ZipInputStream
    {
        public ZipInputStream(Stream baseInputStream) : base(baseInputStream) { }

        public new ZipEntry GetNextEntry()
        {
            ICSharpCode.SharpZipLib.Zip.ZipEntry entry = base.GetNextEntry();
            return entry == null ? null : new ZipEntry(entry);
        }
    }

    public class ZipEntry : ICSharpCode.SharpZipLib.Zip.ZipEntry
    {
        public ZipEntry(string name) : base(name) { }

        public ZipEntry(ICSharpCode.SharpZipLib.Zip.ZipEntry entry) : base(entry) { }
    }
}
