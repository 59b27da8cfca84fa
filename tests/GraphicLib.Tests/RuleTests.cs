using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using nsGraphicLib;
using Xunit;
using static nsGraphicLib.Tests.Pics;

namespace nsGraphicLib.Tests{
	public class RuleTests{
		[Fact]
		public void ImageLockersGiveTheGridAndWriteItBack(){
			Bitmap	b=Row(C(1,2,3), C(4,5,6));
			var		top=new clsImageLocker();
			stRGB[,]	grid=top.LockImage(ref b);
			Assert.Equal((1,2), (grid.GetLength(0), grid.GetLength(1)));
			Assert.Equal((4,5,6), (grid[0,1].R, grid[0,1].G, grid[0,1].B));
			grid[0,1].R=40;
			Assert.Same(b, top.UnlockImage(ref grid));

			var		nested=new clsGraphic.clsImageLocker();
			grid=nested.LockImage(ref b);
			Assert.Equal((40,5,6), (grid[0,1].R, grid[0,1].G, grid[0,1].B));
			grid[0,0].B=30;
			Assert.Same(b, nested.UnlockImage(ref grid));
			Assert.Equal(new[]{(1,2,30), (40,5,6)}, All(b));
		}
		[Fact]
		public void ChannelSumsAddChannelByChannel(){
			stRGB64	a=new stRGB64{R=1, G=2, B=3}, b=new stRGB64{R=10, G=20, B=30};
			stRGB64	s=a+b;
			Assert.Equal((11ul,22ul,33ul), (s.R, s.G, s.B));
		}
		[Fact]
		public void InvalidArgumentsReturnNull(){
			Bitmap	b=Row(C(1,2,3)), none=null;
			stRGB[,]	grid=null;
			clsGraphic	g=new clsGraphic();
			Assert.Null(g.ColorDepth(ref b, 1));
			Assert.Null(g.EdgeC(ref b, 0));
			Assert.Null(g.BlackWhite(ref none, 128));
			Assert.Null(g.ColorMask(ref none, Color.Red));
			Assert.Null(new clsImageLocker().LockImage(ref none));
			Assert.Null(new clsImageLocker().UnlockImage(ref grid));
			Assert.Null(new clsGraphic.clsImageLocker().LockImage(ref none));
			Assert.Null(new clsGraphic.clsImageLocker().UnlockImage(ref grid));
			Assert.Equal(new[]{(1,2,3)}, All(b));
		}

		// A noisy picture of w*h pixels, made straight in its buffer: SetPixel is too slow here.
		static Bitmap Noise(int w, int h, int lo, int hi){
			Bitmap		BMP=new Bitmap(w, h, PixelFormat.Format32bppRgb);
			byte[]		buf=new byte[w*h*4];
			Random		rnd=new Random(w);
			for(int i=0; i<buf.Length; i++)buf[i]=(byte)rnd.Next(lo, hi);
			Write(BMP, buf);
			return(BMP);
		}
		static byte[] Bytes(Bitmap BMP){
			BitmapData	D=BMP.LockBits(new Rectangle(Point.Empty, BMP.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
			byte[]		buf=new byte[D.Stride*D.Height];
			Marshal.Copy(D.Scan0, buf, 0, buf.Length);
			BMP.UnlockBits(D);
			return(buf);
		}
		static void Write(Bitmap BMP, byte[] buf){
			BitmapData	D=BMP.LockBits(new Rectangle(Point.Empty, BMP.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
			Marshal.Copy(buf, 0, D.Scan0, buf.Length);
			BMP.UnlockBits(D);
		}
		// Over 3,000,000 pixels the picture is cut into 2x2 tiles, over 6,000,000 into 3x3: the
		// tiles must give what one thread gives on the whole, borders between tiles included.
		[Fact]
		public void TilesGiveTheSamePixelsAsOneThread(){
			foreach(var (w,h) in new[]{(2001,1500), (3001,2000)}){
				byte[]	one=null;
				foreach(clsGraphic g in Modes()){
					Bitmap	b=Noise(w, h, 0, 256);
					g.Laplacian9(ref b);
					byte[]	res=Bytes(b);
					Assert.Equal(one ?? res, res);
					one=res;
				}
			}
		}
		// The lowest value stands in the first tile only and the highest in the last.
		[Fact]
		public void BrightnessTakesItsRangeOverAllTiles(){
			foreach(clsGraphic g in Modes()){
				Bitmap	b=Noise(2001, 1500, 60, 190);
				byte[]	buf=Bytes(b);
				buf[0]=50;
				buf[buf.Length-2]=220;
				Write(b, buf);
				g.Brightness(ref b);
				byte[]	res=Bytes(b);
				// 50..220 onto 0..255: (v-50)*1.5; the fourth byte is not a channel
				byte[]	want=new byte[buf.Length];
				for(int i=0; i<buf.Length; i++)want[i]=i%4==3 ? res[i] : (byte)((buf[i]-50)*1.5f);
				Assert.Equal(want, res);
			}
		}
	}
}
