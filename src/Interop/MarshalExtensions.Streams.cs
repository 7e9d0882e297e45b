/*
 * Reads and writes a struct as its marshaled byte image, exactly Marshal.SizeOf(T) bytes, at the
 * stream's current position, copying through a temporary unmanaged buffer; callers seek first, as
 * the cache's Head and Page records do.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace SyriVik.Interop
{
    public static partial class MarshalExtensions
    {
        public static T ReadStruct<T>(this Stream reader)
            where T : struct
        {
            var slen = Marshal.SizeOf(typeof(T));
            var buffer = new byte[slen];
            // ReadExactly throws EndOfStreamException if the stream ends before the whole record
            // has been read.
            reader.ReadExactly(buffer, 0, buffer.Length);
            IntPtr pbuffer = Marshal.AllocHGlobal(buffer.Length);
            Marshal.Copy(buffer, 0, pbuffer, buffer.Length);
            var @struct = (T)Marshal.PtrToStructure(pbuffer, typeof(T));
            Marshal.FreeHGlobal(pbuffer);
            return @struct;
        }

        public static void WriteStruct<T>(this Stream writer, T value)
            where T : struct
        {
            var len = Marshal.SizeOf(typeof(T));
            IntPtr pStructure = Marshal.AllocHGlobal(len);
            // Passing false skips freeing old contents, which suits this freshly allocated buffer
            // because it holds no earlier structure.
            Marshal.StructureToPtr(value, pStructure, false);
            var structureToWrite = new byte[len];
            Marshal.Copy(pStructure, structureToWrite, 0, structureToWrite.Length);
            Marshal.FreeHGlobal(pStructure);
            writer.Write(structureToWrite, 0, structureToWrite.Length);
        }
    }
}
