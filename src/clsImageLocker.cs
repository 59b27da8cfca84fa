/*
 * Gives pixel access to a Bitmap through a managed two-dimensional stRGB array. LockImage locks
 * the bitmap as 32-bit RGB, copies its raw buffer into the array, and keeps the bitmap and lock
 * data in fields. UnlockImage must follow: it copies the array back into that same buffer, then
 * releases the lock.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace nsGraphicLib
{
  public class clsImageLocker
  {
    //Declare variables    
    private Bitmap cBMP;
    private BitmapData cBMD;
    private stRGB[,] cGRA;

    [DllImport("kernel32.dll", EntryPoint = "MoveMemory")]
    private static extern unsafe void MoveMemory(
        void* Destination, void* Source, int Length);


    /// <summary>
    /// siz is a byte count, not an element count; fixed pins both ends so the collector cannot move
    /// them during the native copy.
    /// </summary>
    public static unsafe void UnsafeCopy(ref stRGB SRC, ref stRGB DST, int siz)
    {
        fixed (stRGB* src = &SRC)
        {
            fixed (stRGB* dst = &DST)
            {
                MoveMemory(dst, src, siz);
            }
        }
    }

    /// <summary>
    /// Only the managed side needs pinning, since the IntPtr already points at unmanaged memory.
    /// </summary>
    public static unsafe void UnsafeCopy(ref stRGB SRC, IntPtr DST, int siz)
    {
        void* dst = DST.ToPointer();
        fixed (stRGB* src = &SRC)
        {
            MoveMemory(dst, src, siz);
        }
    }
    public static unsafe void UnsafeCopy(IntPtr SRC, ref stRGB DST, int siz)
    {
        void* src = SRC.ToPointer();
        fixed (stRGB* dst = &DST)
        {
            MoveMemory(dst, src, siz);
        }
    }
    public static unsafe void UnsafeCopy(ref byte SRC, ref stRGB DST, int siz)
    {
        fixed (byte* src = &SRC)
        {
            fixed (stRGB* dst = &DST)
            {
                MoveMemory(dst, src, siz);
            }
        }
    }

    public clsImageLocker()
    {
    }
    ~clsImageLocker()
    {
        if (cGRA != null)
        {
            cGRA = null;
        }
    }

    public stRGB[,] LockImage(ref System.Drawing.Bitmap BMP)
    {
        if (BMP == null) { return null; }
        cBMP = BMP;
        cBMD = new BitmapData();
        cBMD = cBMP.LockBits(new Rectangle(0, 0, cBMP.Width, cBMP.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);

        IntPtr srcIntPtr = cBMD.Scan0;
        // For a 10x2 image, stride 40 times height 2 gives 80 bytes.
        int siz = cBMD.Stride * cBMD.Height;
        cGRA = new stRGB[cBMD.Height, cBMD.Width];

        // Arrays are row-major, so [0, 0] starts one contiguous block.
        UnsafeCopy(srcIntPtr, ref cGRA[0, 0], siz);
        return cGRA;
    }
    public Bitmap UnlockImage(ref stRGB[,] RGB)
    {
        // Null here means LockImage was never called or received null.
        if (cBMP == null) { return null; }
        if (RGB == null) { return null; }

        IntPtr DST = cBMD.Scan0;
        int siz = cBMD.Stride * cBMD.Height;
        UnsafeCopy(ref RGB[0, 0], DST, siz);

        // Unlocking has to come after the copy back, because the buffer at Scan0 must stay locked
        // while it is written.
        cBMP.UnlockBits(cBMD);
        cGRA = null;
        cBMD = null;
        return cBMP;
    }
  }
}
