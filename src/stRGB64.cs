/*
 * Holds blue, green and red channel totals as 64-bit unsigned values that can be summed.
 */
namespace nsGraphicLib
{
    public struct stRGB64
    {
        public ulong B;
        public ulong G;
        public ulong R;

        /// <summary>
        /// Adds each channel separately; by default, a sum past ulong.MaxValue wraps around.
        /// </summary>
        public static stRGB64 operator +(stRGB64 A, stRGB64 B)
        {
            stRGB64 temp = new stRGB64();
            temp.R = A.R + B.R;
            temp.B = A.B + B.B;
            temp.G = A.G + B.G;
            return temp;
        }
    }
}
