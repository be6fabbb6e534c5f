/*
 * Describes one named memory range, either code or data, with an optional source location, and
 * formats it for display.
 */
using System;
using GalleRio.CppEngine;
using System.IO;
using System.Windows;

namespace GalleRio
{
    public class AnnotatedMemoryRegion
    {
        public ulong Address { get; set; }
        public int Size { get; set; }
        public bool IsCode { get; set; }
        public string Name { get; set; }
        public string File { get; set; }
        public int Line { get; set; }
        public string UserFriendlyLocation
        {
            get
            {
                if (string.IsNullOrEmpty(File))
                    return "";

                return String.Format("{0}: {1}", Path.GetFileName(File), Line + 1);
            }
        }
        public int IconIndex
        {
            get
            {
                if (!IsCode)
                    return 138;

                return 72;
            }
        }
        public override string ToString()
        {
            // Example: Address 0x1000, Size 0x20, Name "buf" and IsCode false give "0x1000 -
            // 0x1020: buf (data)".
            return $"0x{Address:x} - 0x{Address + (uint)Size:x}: {Name} (" + (IsCode ? "code" : "data") + ")";
        }
    }
}
