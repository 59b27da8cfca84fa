using System;
using System.Drawing;
using System.Drawing.Imaging;
using nsGraphicLib;

namespace nsGraphicLib.Tests{
	/// <summary>
	/// Builds the Format32bppRgb pictures that the library wants under Mono and reads them back.
	/// </summary>
	static class Pics{
		public static Bitmap Make(int w, int h, Func<int,int,Color> c){
			Bitmap	BMP=new Bitmap(w, h, PixelFormat.Format32bppRgb);
			for(int y=0; y<h; y++)
				for(int x=0; x<w; x++)BMP.SetPixel(x, y, c(x, y));
			return(BMP);
		}
		public static Bitmap Row(params Color[] c){
			return(Make(c.Length, 1, (x,y)=>c[x]));
		}
		public static Color C(int r, int g, int b){
			return(Color.FromArgb(r, g, b));
		}
		/// <summary>R, G and B of every pixel, row by row.</summary>
		public static (int,int,int)[] All(Bitmap BMP){
			var	res=new (int,int,int)[BMP.Width*BMP.Height];
			for(int y=0; y<BMP.Height; y++)
				for(int x=0; x<BMP.Width; x++){
					Color	c=BMP.GetPixel(x, y);
					res[y*BMP.Width+x]=(c.R, c.G, c.B);
				}
			return(res);
		}
		/// <summary>The default, threaded mode and the single-thread mode.</summary>
		public static clsGraphic[] Modes(){
			return(new[]{ new clsGraphic(), new clsGraphic(true) });
		}
	}
}
