/*
 * Tests the six two-picture blends of clsGraphic and ImageCompMix. Check runs one blend in the
 * threaded and single-thread modes on the same two one-row pictures. It requires the first picture
 * to be changed in place and returned, and the second left as built. ImageCompMix returns a new
 * bitmap instead. The last test compares both modes on pictures of unequal size.
 */
using System;
using System.Drawing;
using nsGraphicLib;
using Xunit;
using static nsGraphicLib.Tests.Pics;

namespace nsGraphicLib.Tests{
	/// <summary>
	/// Func and Action cannot take ref parameters, so this delegate type carries the ref signature
	/// of the blend methods.
	/// </summary>
	public delegate Bitmap Blend(clsGraphic g, ref Bitmap a, ref Bitmap b);

	public class BlendTests{
		static readonly Blend	Minus=(clsGraphic g, ref Bitmap a, ref Bitmap b)=>g.ImageCompMinus(ref a, ref b);
		static readonly Blend	Darkness=(clsGraphic g, ref Bitmap a, ref Bitmap b)=>g.ImageCompDarkness(ref a, ref b);
		static readonly Blend	Brightness=(clsGraphic g, ref Bitmap a, ref Bitmap b)=>g.ImageCompBrightness(ref a, ref b);
		static readonly Blend	Plus=(clsGraphic g, ref Bitmap a, ref Bitmap b)=>g.ImageCompPlus(ref a, ref b);
		static readonly Blend	Average=(clsGraphic g, ref Bitmap a, ref Bitmap b)=>g.ImageCompAverage(ref a, ref b);
		static readonly Blend	Mul=(clsGraphic g, ref Bitmap a, ref Bitmap b)=>g.ImageCompMul(ref a, ref b);

		// a's first pixel is darker in grey than b's, its second brighter.
		static Bitmap A(){ return(Row(C(100,50,200), C(170,210,220))); }
		static Bitmap B(){ return(Row(C(50,150,100), C(170,20,30))); }
		/// <summary>
		/// Fresh pictures for each mode keep one mode's in-place change from feeding the next, and
		/// b is compared with a newly built B().
		/// </summary>
		static void Check(Blend f, params (int,int,int)[] expected){
			foreach(clsGraphic g in Modes()){
				Bitmap	a=A(), b=B();
				Assert.Same(a, f(g, ref a, ref b));
				Assert.Equal(expected, All(a));
				Assert.Equal(All(B()), All(b));
			}
		}

		[Fact]
		public void ImageCompMinusGivesTheDifference(){
			// Channel by channel, |a-b|: 100-50, 150-50 and 200-100, then 170-170, 210-20 and
			// 220-30.
			Check(Minus, (50,100,100), (0,190,190));
		}
		[Fact]
		public void ImageCompDarknessKeepsTheDarkerPixel(){
			Check(Darkness, (100,50,200), (170,20,30));
		}
		[Fact]
		public void ImageCompBrightnessKeepsTheBrighterPixel(){
			Check(Brightness, (50,150,100), (170,210,220));
		}
		[Fact]
		public void ImageCompPlusScalesTheLargestSumTo255(){
			// the largest sum is 340, so every sum is multiplied by 0.75
			Check(Plus, (112,150,225), (255,172,187));
		}
		[Fact]
		public void ImageCompAverageHalvesTheSum(){
			Check(Average, (75,100,150), (170,115,125));
		}
		[Fact]
		public void ImageCompMulMultipliesOver255(){
			// Each product is divided by 255 and truncated: 100*50/255 is 19.6, which gives 19.
			Check(Mul, (19,29,78), (113,16,25));
		}
		[Fact]
		public void ImageCompMixDrawsTheStretchedSecondPictureHalfOverACopy(){
			// Half of (200,100,0) plus half of (0,100,200) is 100 in every channel, and the range
			// allows one step of rounding. The 4x4 second picture is stretched onto the 2x2 size
			// of the first.
			Bitmap	a=Make(2, 2, (x,y)=>C(200,100,0));
			Bitmap	b=Make(4, 4, (x,y)=>C(0,100,200));
			Bitmap	m=new clsGraphic().ImageCompMix(ref a, ref b);
			Assert.NotSame(a, m);
			Assert.Equal(a.Size, m.Size);
			foreach(var (r,g,bl) in All(m)){
				Assert.InRange(r, 99, 101);
				Assert.InRange(g, 99, 101);
				Assert.InRange(bl, 99, 101);
			}
			Assert.Equal((200,100,0), All(a)[3]);
		}

		// Blends work on the area the two pictures share; the rest of the first is left as it was.
		[Fact]
		public void BlendsKeepToTheSharedAreaInBothModes(){
			Blend[]	blends={Minus, Darkness, Brightness, Plus, Average, Mul};
			Func<int,int,Color>	pa=(x,y)=>C(30*x+10, 40*y+20, 200-20*x);
			Func<int,int,Color>	pb=(x,y)=>C(200-40*y, 30*x+50, 25*x+25*y);
			foreach(Blend f in blends){
				// First a is wider and taller than b, then b is wider and taller than a.
				foreach(var (wa,ha,wb,hb) in new[]{(5,3,3,2), (3,2,5,3)}){
					(int,int,int)[]	one=null;
					foreach(clsGraphic g in Modes()){
						Bitmap	a=Make(wa, ha, pa), b=Make(wb, hb, pb);
						f(g, ref a, ref b);
						var	res=All(a);
						// The first mode's result becomes the reference that the second mode must
						// match.
						Assert.Equal(one ?? res, res);
						one=res;
						for(int y=0; y<ha; y++)
							for(int x=0; x<wa; x++)
								if(x>=wb || y>=hb)Assert.Equal(All(Make(wa, ha, pa))[y*wa+x], res[y*wa+x]);
					}
				}
			}
		}
	}
}
