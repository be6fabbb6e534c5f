/*
 * Holds a native VARIANT buffer, initialized on construction and cleared and freed at most once,
 * by Dispose or the finalizer.
 */
using System;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

internal class NativeVariantHolder : IDisposable
{
    [DllImport("oleaut32")]
    static extern int VariantInit(IntPtr variant);

    [DllImport("oleaut32")]
    static extern int VariantClear(IntPtr variant);

    public IntPtr VariantPointer;

    public NativeVariantHolder()
    {

        VariantPointer = Marshal.AllocCoTaskMem(16);
        // VariantInit sets the type to VT_EMPTY, so clearing an unused buffer releases nothing.
        VariantInit(VariantPointer);
    }
    public void Dispose()
    {
        // The atomic swap lets only the first caller release the buffer; later calls see zero.
        IntPtr old = System.Threading.Interlocked.Exchange(ref VariantPointer, IntPtr.Zero);
        if (old != IntPtr.Zero)
        {
            // Releases the variant's contents (strings, interfaces) before its memory is freed.
            VariantClear(old);
            Marshal.FreeCoTaskMem(old);
            GC.SuppressFinalize(this);
        }
    }
    ~NativeVariantHolder()
    {
        Dispose();
    }

};
