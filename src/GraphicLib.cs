/*
 * Value types for pixel colors at several channel widths, plus a gray level paired with a point;
 * channel fields run blue first, like the bytes of a 32-bit bitmap pixel.
 */
using System;
using System.Drawing;

namespace nsGraphicLib {
	public struct stARGB {
		public byte B;
		public byte G;
		public byte R;
		public byte A;
	}

	public struct stPOS {
		public byte Gry;
		public Point P;
	}

	public struct stRGB {
		public byte B;
		public byte G;
		public byte R;
		/// <summary>
		/// Keeps the struct four bytes wide, like stARGB, though outside code can't set it.
		/// </summary>
		private byte A;
	}

	public struct stRGB16 {
		public ushort B;
		public ushort G;
		public ushort R;
	}

	public struct stRGB32 {
		public uint B;
		public uint G;
		public uint R;
	}

	public struct stRGBF {
		public Single B;
		public Single G;
		public Single R;
		public Single A;
	}
}
