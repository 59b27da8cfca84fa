using System;
using System.Drawing;
using System.Drawing.Imaging;
using nsGraphicLib;

namespace nsExample{
	class Program{
		// Example IN OUT: auto levels, then contour edges with 4 levels, saved as PNG.
		static int Main(string[] args){
			if(args.Length!=2){
				Console.WriteLine("usage: Example IN OUT");
				return(1);
			}
			Bitmap	BMP;
			// libgdiplus keeps the fourth byte as alpha in a Format32bppArgb bitmap, so the
			// picture is drawn onto a Format32bppRgb one first.
			using(Image IMG=Image.FromFile(args[0])){
				BMP=new Bitmap(IMG.Width, IMG.Height, PixelFormat.Format32bppRgb);
				using(Graphics g=Graphics.FromImage(BMP))g.DrawImage(IMG, 0, 0, IMG.Width, IMG.Height);
			}
			clsGraphic	GR=new clsGraphic();
			GR.Brightness(ref BMP);
			GR.EdgeC(ref BMP, 4);
			BMP.Save(args[1], ImageFormat.Png);
			return(0);
		}
	}
}
