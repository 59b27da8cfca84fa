/*
 * Tests the one-picture filters and helpers of clsGraphic on pictures small enough to trace by
 * hand, most of them in both the threaded and the single-thread mode. Point filters use one-row
 * pictures. The 3x3 filters use Grid, where only the centre pixel has a full neighbourhood, and
 * Centre builds the expected result around it. Cut and ReSize return new bitmaps and are checked
 * to leave the source as it was.
 */
using System.Drawing;
using nsGraphicLib;
using Xunit;
using static nsGraphicLib.Tests.Pics;

namespace nsGraphicLib.Tests{
	public class FilterTests{
		/// <summary>
		/// The centre is 100, its four edge neighbours are 10, 20, 30 and 40, and its corners are 1
		/// to 4, so every 3x3 sum below is easy to trace.
		/// </summary>
		static readonly int[,]	V={{1,10,2},{20,100,30},{3,40,4}};
		// A 3x3 picture whose pixel is (v, v, 2v), v from V.
		static Bitmap Grid(){
			return(Make(3, 3, (x,y)=>C(V[y,x], V[y,x], 2*V[y,x])));
		}
		// What a 3x3 filter gives on Grid: the centre, and 0 on the border.
		static (int,int,int)[] Centre((int,int,int) c){
			var	res=new (int,int,int)[9];
			res[4]=c;
			return(res);
		}

		[Fact]
		public void BrightnessMapsLowestAndHighestValueOnto0To255(){
			foreach(clsGraphic g in Modes()){
				Bitmap	b=Row(C(55,100,140), C(60,70,80));
				Assert.Same(b, g.Brightness(ref b));
				// The lowest and highest values over all channels are 55 and 140, so v becomes
				// (v-55)*3: 100 gives 135 and 80 gives 75.
				Assert.Equal(new[]{(0,135,255), (15,45,75)}, All(b));
				// One value gives no range to stretch, and the picture stays as it is.
				b=Row(C(90,90,90), C(90,90,90));
				g.Brightness(ref b);
				Assert.Equal(new[]{(90,90,90), (90,90,90)}, All(b));
			}
		}
		[Fact]
		public void ContrastIsAPowerCurveKeeping255(){
			foreach(clsGraphic g in Modes()){
				Bitmap	b=Row(C(0,128,255));
				g.Contrast(ref b, 2);
				// 255*(128/255)^2 is 64.25, which is kept as 64, and 0 and 255 stay fixed.
				Assert.Equal(new[]{(0,64,255)}, All(b));
			}
		}
		[Fact]
		public void Contrast2IsARoundedSineCurvePlusALinearTerm(){
			foreach(clsGraphic g in Modes()){
				Bitmap	b=Row(C(0,64,200));
				g.Contrast2(ref b, 0.5);
				Assert.Equal(new[]{(0,51,213)}, All(b));
			}
		}
		[Fact]
		public void ColorDepthGivesEvenlySpacedLevels(){
			foreach(clsGraphic g in Modes()){
				Bitmap	b=Row(C(63,130,255), C(64,0,191));
				g.ColorDepth(ref b, 4);
				// Each value falls in one of four bins of 64 and takes that bin's level of 0, 85,
				// 170 or 255: 63 gives 0, 64 gives 85, and 191 gives 170.
				Assert.Equal(new[]{(0,170,255), (85,0,170)}, All(b));
			}
		}
		[Fact]
		public void GrayScaleTruncatesEachWeightedTerm(){
			foreach(clsGraphic g in Modes()){
				Bitmap	b=Row(C(100,150,200));
				g.GrayScale(ref b);
				// 29.89 + 87.99 + 22.90, each truncated
				Assert.Equal(new[]{(138,138,138)}, All(b));
			}
		}
		[Fact]
		public void InverseNegatesEachChannel(){
			foreach(clsGraphic g in Modes()){
				Bitmap	b=Row(C(10,20,30));
				g.Inverse(ref b);
				Assert.Equal(new[]{(245,235,225)}, All(b));
			}
		}
		[Fact]
		public void BlackWhiteThresholdsTheGrey(){
			foreach(clsGraphic g in Modes()){
				Bitmap	b=Row(C(100,150,200), C(50,50,50));
				Assert.Same(b, g.BlackWhite(ref b, 128));
				// The greys 138 and 50 fall on either side of 128.
				Assert.Equal(new[]{(255,255,255), (0,0,0)}, All(b));
			}
		}
		[Fact]
		public void ColorMaskScalesTheChannelsThenTurnsGrey(){
			foreach(clsGraphic g in Modes()){
				Bitmap	b=Row(C(200,100,60));
				g.ColorMask(ref b, C(255,128,0));
				// 200 -> 59, 100*128/255 -> 29, 0
				Assert.Equal(new[]{(88,88,88)}, All(b));
			}
		}
		[Fact]
		public void Laplacian5KeepsTheLow8BitsAndLeavesTheBorder0(){
			foreach(clsGraphic g in Modes()){
				Bitmap	b=Grid();
				// In the low 8 bits, -300 is 212 and -600 is 168.
				g.Laplacian5(ref b);
				// 10+20+30+40-400=-300, and twice that in blue
				Assert.Equal(Centre((212,212,168)), All(b));
			}
		}
		[Fact]
		public void Laplacian9KeepsTheLow8BitsAndLeavesTheBorder0(){
			foreach(clsGraphic g in Modes()){
				Bitmap	b=Grid();
				// -690 wraps to 78 and -1380 to 156.
				g.Laplacian9(ref b);
				// 110-800=-690, and twice that in blue
				Assert.Equal(Centre((78,78,156)), All(b));
			}
		}
		[Fact]
		public void MedianCopiesTheNeighbourWithThe5thGrey(){
			foreach(clsGraphic g in Modes()){
				Bitmap	b=Grid();
				g.Median(ref b);
				// Sorted, the nine greys are 1, 2, 3, 4, 10, 20, 30, 40 and 100. The fifth is 10,
				// so that neighbour's pixel is copied whole, blue included.
				Assert.Equal(Centre((10,10,20)), All(b));
			}
		}
		[Fact]
		public void AverageTruncatesTheMeanOfThe3x3(){
			foreach(clsGraphic g in Modes()){
				Bitmap	b=Grid();
				g.Average(ref b);
				// The nine values sum to 210, and 210/9 is 23.3. In blue, 420/9 is 46.7, which
				// gives 46.
				Assert.Equal(Centre((23,23,46)), All(b));
			}
		}
		[Fact]
		public void EdgeCPosterisesBeforeTheLaplacian(){
			foreach(clsGraphic g in Modes()){
				Bitmap	b=Make(3, 3, (x,y)=>x==1 && y==1 ? C(200,200,200) : C(50,50,50));
				// Two levels turn 200 into 255 and 50 into 0.
				g.EdgeC(ref b, 2);
				// 0 around 255: -1020; unposterised it would be 200-800
				Assert.Equal(Centre((4,4,4)), All(b));
			}
		}
		[Fact]
		public void EdgeBThresholdsBeforeTheLaplacian(){
			foreach(clsGraphic g in Modes()){
				Bitmap	b=Make(3, 3, (x,y)=>x==1 && y==1 ? C(100,150,200) : C(50,50,50));
				g.EdgeB(ref b, 128);
				// The grey 138 is above 128 and becomes 255, and the 50s become 0, so the same
				// -1020 wraps to 4.
				Assert.Equal(Centre((4,4,4)), All(b));
			}
		}
		[Fact]
		public void HistGramCountsEachChannelAndReturnsTheTallestBin(){
			foreach(clsGraphic g in Modes()){
				Bitmap		b=Row(C(1,2,3), C(1,2,4), C(1,5,4), C(1,6,4));
				stRGB64[]	h=null;
				// Red is 1 in all four pixels, so h[1].R holds the tallest count, 4. The null h is
				// filled through the ref parameter.
				Assert.Equal(4ul, g.HistGram(ref b, ref h));
				Assert.Equal((4ul,2ul,1ul), (h[1].R, h[2].G, h[3].B));
				Assert.Equal((0ul,1ul,3ul), (h[2].R, h[6].G, h[4].B));
			}
		}
		[Fact]
		public void CutGivesANewBitmapOfThatPart(){
			Bitmap	b=Make(4, 3, (x,y)=>C(10*x, 10*y, 5));
			Bitmap	c=new clsGraphic().Cut(ref b, new Rectangle(1, 1, 2, 2));
			Assert.Equal(new[]{(10,10,5), (20,10,5), (10,20,5), (20,20,5)}, All(c));
			// Pixel 11 is (3,2) of b, still as made.
			Assert.Equal((30,20,5), All(b)[11]);
		}
		[Fact]
		public void ReSizeEnlargesTheTopLeftPartInterpolated(){
			Bitmap	b=Make(5, 3, (x,y)=>C(50*x, 100*y, 0));
			var		before=All(b);
			Bitmap	r=new clsGraphic().ReSize(ref b, 2);
			// The result keeps the source size, so only the enlarged top-left part fits in it.
			Assert.Equal(new Size(5, 3), r.Size);
			// source point (x/2, y/2), interpolated between its four neighbours
			Assert.Equal(All(Make(5, 3, (x,y)=>C(25*x, 50*y, 0))), All(r));
			Assert.Equal(before, All(b));
			Assert.Equal(before, All(new clsGraphic().ReSize(ref b, 0.5f)));
		}
	}
}
