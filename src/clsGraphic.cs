/*
 * Applies per-pixel filters, 3×3 neighbourhood filters and two-image blends to GDI+ bitmaps,
 * working on a copy of each bitmap's pixels held as a two-dimensional stRGB grid. Each public
 * filter fills any lookup table it needs, then calls Image_Filter or Image_Blend. Those lock the
 * bitmap through clsImageLocker, run the work, copy the grid back, unlock, and return the same
 * Bitmap object. Work runs on the caller's thread when NoThread is set; otherwise DividArea cuts
 * the image into a square grid of rectangles, with one clsThread worker and one Thread per
 * rectangle. Grids, tables and scratch buffers reach the workers through fields such as cRGB,
 * cRGB1, cRGB2 and GrayBuf1, so one instance carries out one operation at a time. Neighbourhood
 * filters write into a separate grid and copy it over the source only after every worker has
 * finished.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;

using nsQPF;

namespace nsGraphicLib{
	public partial class clsGraphic{
		/// <summary>
		/// Selects the operation that Image_Filter and NonThreadFilter switch on; the Non,
		/// ColorMask and EdgeB cases there leave the pixels as they are.
		/// </summary>
		public enum enFilterMode{
			Non,
			Brightness,
			Contrast,
			ColorDepth,
			ColorMask,
			GrayScale,
			EdgeC,
			EdgeB,
			Inverse,
			Laplacian5,
			Laplacian9,
			Median,
			Average,
			Histgram
		}
		/// <summary>
		/// Selects the two-image operation that Image_Blend switches on; every mode writes its
		/// result into the first image's pixels.
		/// </summary>
		public enum enBlendMode{
			Non,
			CompBrightness,
			CompDarkness,
			Average,
			Plus,
			Minus,
			Multiplication
		}
		/// <summary>
		/// Holds one bitmap locked while its pixels are edited as a grid: LockImage copies the
		/// locked bits out, and UnlockImage copies an edited grid back and releases the lock. A
		/// locker serves one bitmap at a time, so a blend uses two.
		/// </summary>
		public class clsImageLocker{
			Bitmap			cBMP;
			BitmapData 		cBMD;
			stRGB[,]		cGRA;
			public clsImageLocker(){
			}
			~clsImageLocker(){
				if(cGRA!=null)cGRA=null;
			}
			/// <summary>
			/// Returns null for a null bitmap without locking anything; otherwise the bitmap stays
			/// locked until UnlockImage is called on this same locker.
			/// </summary>
			public stRGB[,] LockImage(ref Bitmap BMP){
				if(BMP==null)return(null);
				int	i;
				cBMP=BMP;
				cBMD=new BitmapData();
				// Locking as 32-bit RGB gives four bytes per pixel whatever format the bitmap is
				// stored in, so each row is Width×4 bytes with no padding to skip.
				cBMD=cBMP.LockBits(new Rectangle(0,0, cBMP.Width, cBMP.Height),
					ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
				IntPtr Ptr=cBMD.Scan0;
				// Byte count of the whole locked area, for example 400×50 = 20,000 bytes for a
				// 100×50 image; the copy fits the Height×Width grid only if each stRGB takes four
				// bytes.
				i=cBMD.Stride*cBMD.Height;
				cGRA=new stRGB[cBMD.Height,cBMD.Width];
				UnsafeCopy(Ptr, ref cGRA[0,0],i);
				return(cGRA);
			}
			/// <summary>
			/// Returns null when no bitmap is locked or the grid is null. The grid is copied byte
			/// for byte over the locked memory, so it may be a different array from the one
			/// LockImage returned, as long as its dimensions match.
			/// </summary>
			public Bitmap UnlockImage(ref stRGB[,] RGB){
				if(cBMP==null)return(null);
				if(RGB==null)return(null);
				IntPtr Ptr=cBMD.Scan0;
				int i=cBMD.Stride*cBMD.Height;
				UnsafeCopy(ref RGB[0,0], Ptr,i);
				cBMP.UnlockBits(cBMD);
				cGRA=null;
				cBMD=null;
				return(cBMP);
			}

		}
		/// <summary>
		/// Worker for one rectangle of an image. The setters store references to shared grids and
		/// tables, and one filter method then runs as a thread's entry point. Workers on
		/// neighbouring rectangles read the same source grid but write only inside their own
		/// rectangle. Deriving from clsGraphic gives each worker its own GrayK table, built by Init
		/// in the base constructor.
		/// </summary>
		public class clsThread:clsGraphic{
			/// <summary>
			/// Set to 0 when a pass starts and to 1 when it ends.
			/// </summary>
			public int	Complete;
			/// <summary>
			/// Per-channel value counts for this worker's rectangle; HistGram fills them and
			/// thHistGram sums them.
			/// </summary>
			public stRGB64[]	HistSum=new stRGB64[256];
			Rectangle	rct;
			stRGB[,]	mRGB1;
			stRGB[,]	mRGB2;
			/// <summary>
			/// Output grid for the neighbourhood filters, so their reads of mRGB1 see neighbours
			/// that have not been filtered yet.
			/// </summary>
			stRGB[,]	WRK;
			stRGB16[,]	WRK16;
			double[]	mContK;
			short[]		mDepthK;
			Size		mImgSiz;
			/// <summary>
			/// Nine 3×3 offsets, each with a gray-value slot; Median reorders these entries in
			/// place while it sorts.
			/// </summary>
			stPOS[]		mPos9;
			Point[]		mP9;
			/// <summary>
			/// Together with mOfs, set through Param(float, byte): Brightness turns each channel
			/// into (value − mOfs) × K.
			/// </summary>
			float		K;
			byte		mOfs;
			byte		mBMax;
			byte		mBMin;
			byte[,]		mGrayBuf1;
			byte[,]		mGrayBuf2;

			public clsThread(){
				Complete=0;
			}
			~clsThread(){
			}
			public void Rect(Rectangle rect){
				rct=rect;
			}
			public void Pos(ref stPOS[] PO, ref Point[] P){
				mPos9=PO;
				mP9=P;
			}
			public void Source(ref stRGB[,] src){
				mRGB1=src;
			}
			public void Source(ref stRGB[,] src1, ref stRGB[,] src2){
				mRGB1=src1;
				mRGB2=src2;
			}
			public void Work(ref stRGB[,] src){
				WRK=src;
			}
			public void Work(ref stRGB16[,] src){
				WRK16=src;
			}
			public void Work(ref byte[,] src){
				mGrayBuf1=src;
			}
			public void Work(ref byte[,] src1,ref byte[,] src2){
				mGrayBuf1=src1;
				mGrayBuf2=src2;
			}
			public void Param(ref double[] src){
				mContK=src;
			}
			public void Param(ref short[] src){
				mDepthK=src;
			}
			public void ImageSize(Size src){
				mImgSiz=src;
			}
			public void Param(float Coef, byte OFS){
				K=Coef;
				mOfs=OFS;
			}

			/// <summary>
			/// The values are valid only after MaxMin has run on this worker.
			/// </summary>
			public void GetMaxMin(ref byte Bmax, ref byte Bmin){
				Bmax=mBMax;
				Bmin=mBMin;
			}

			/// <summary>
			/// Narrows rctL, the rectangle a 3×3 filter loops over, so that the one-pixel border of
			/// the whole image is left out while inner tile edges keep their pixels. rctM becomes
			/// the tile grown by one pixel on each side and clipped to the image. A tile touching
			/// no image edge keeps rctL equal to its rectangle, because its neighbours exist in
			/// other tiles.
			/// </summary>
			void TrimArea(ref Rectangle rctL, ref Rectangle rctM){
				rctM.X-=1;
				rctM.Y-=1;
				rctM.Width+=2;
				rctM.Height+=2;
				// One tile spans the full width, so x runs over 1..Width−2; for a width of 640
				// this gives rctL.X=1 and rctL.Width=638.
				if((rct.Left==0) && (rct.Right==mImgSiz.Width)){
					rctM.X=0;
					rctM.Width=mImgSiz.Width;
					rctL.X=1;
					rctL.Width=mImgSiz.Width-2;
				}else{
					if(rct.X==0){
						rctM.X=0;
						rctM.Width=rct.Width+1;
						rctL.X=1;
						rctL.Width=rct.Width-1;
					}
					// Tile on the right edge: rctL stops one column before the image edge, so x+1
					// stays inside the grid. With rct.X=320 and rct.Width=320 on a 640-wide image,
					// rctL covers x=320..638.
					if(rct.Right==mImgSiz.Width){
						rctM.X=rct.X-1;
						rctM.Width=rct.Width+1;
						rctL.X=rct.X;
						rctL.Width=rctM.Width-2;
					}
				}
				// Rows follow the same three cases as the columns above.
				if((rct.Top==0) && (rct.Bottom==mImgSiz.Height)){
					rctM.Y=0;
					rctM.Height=mImgSiz.Height;
					rctL.Y=1;
					rctL.Height=mImgSiz.Height-2;
				}else{
					if(rct.Y==0){
						rctM.Y=0;
						rctM.Height=rct.Height+1;
						rctL.Y=1;
						rctL.Height=rctM.Height-2;
					}
					if(rct.Bottom==mImgSiz.Height){
						rctM.Y=rct.Y-1;
						rctM.Height=rct.Height+1;
						rctL.Y=rct.Y;
						rctL.Height=rctM.Height-2;
					}
				}
			}
			/// <summary>
			/// Maps each channel through (value − mOfs) × K; with mOfs=20 and K=1.275, a value of
			/// 120 becomes 127. The loop is skipped when K×10000 truncates to 10000, that is when K
			/// lies from 1 up to just under 1.0001.
			/// </summary>
			public void Brightness(){
				int	x,y;
				Complete=0;
				if((int)(K*10000)!=10000)for(y=rct.Top;y<rct.Bottom;y++)for(x=rct.Left;x<rct.Right;x++){
					mRGB1[y,x].R=(byte)((mRGB1[y,x].R-mOfs)*K);
					mRGB1[y,x].G=(byte)((mRGB1[y,x].G-mOfs)*K);
					mRGB1[y,x].B=(byte)((mRGB1[y,x].B-mOfs)*K);
				}
				Complete=1;
			}
			/// <summary>
			/// Replaces each channel with its entry in the 256-entry table passed through
			/// Param(double[]). The table is already clamped to at most 255, so the byte cast only
			/// drops the fraction.
			/// </summary>
			public void Contrast(){
				int	x,y;
				Complete=0;
				for(y=rct.Top;y<rct.Bottom;y++)
					for(x=rct.Left;x<rct.Right;x++){
						mRGB1[y,x].R=(byte)mContK[mRGB1[y,x].R];
						mRGB1[y,x].G=(byte)mContK[mRGB1[y,x].G];
						mRGB1[y,x].B=(byte)mContK[mRGB1[y,x].B];
				}
				Complete=1;
			}
			/// <summary>
			/// Same lookup as Contrast, using the short table from Param(short[]) that ColorDepth
			/// and EdgeC fill with posterized levels.
			/// </summary>
			public void ColorDepth(){
				int	x,y;
				Complete=0;
				for(y=rct.Top;y<rct.Bottom;y++)
					for(x=rct.Left;x<rct.Right;x++){
						mRGB1[y,x].R=(byte)mDepthK[mRGB1[y,x].R];
						mRGB1[y,x].G=(byte)mDepthK[mRGB1[y,x].G];
						mRGB1[y,x].B=(byte)mDepthK[mRGB1[y,x].B];
				}
				Complete=1;
			}
			/// <summary>
			/// Writes one gray level into all three channels as the sum of three GrayK entries; for
			/// white the truncated entries are 76+149+29, which gives 254.
			/// </summary>
			public void GrayScale(){
				int	x,y;
				Complete=0;
				for(y=rct.Top;y<rct.Bottom;y++)
					for(x=rct.Left;x<rct.Right;x++){

						mRGB1[y,x].R=
						mRGB1[y,x].G=
						mRGB1[y,x].B=(byte)(
							GrayK[mRGB1[y,x].R].R+
							GrayK[mRGB1[y,x].G].G+
							GrayK[mRGB1[y,x].B].B);
				}
				Complete=1;
			}
			/// <summary>
			/// Same gray level as GrayScale, but written into the byte buffer mGrayBuf1 with the
			/// colour grid left as it is, so that Median and the comparison blends can rank pixels
			/// by it.
			/// </summary>
			public void GrayScaleB(){
				int	x,y;
				Complete=0;
				for(y=rct.Top;y<rct.Bottom;y++)
					for(x=rct.Left;x<rct.Right;x++){
						mGrayBuf1[y,x]=(byte)(
							GrayK[mRGB1[y,x].R].R+
							GrayK[mRGB1[y,x].G].G+
							GrayK[mRGB1[y,x].B].B);
				}
				Complete=1;
			}
			public void Inverse(){
				int	x,y;
				Complete=0;
				for(y=rct.Top;y<rct.Bottom;y++)
					for(x=rct.Left;x<rct.Right;x++){
						mRGB1[y,x].R=(byte)~mRGB1[y,x].R;
						mRGB1[y,x].G=(byte)~mRGB1[y,x].G;
						mRGB1[y,x].B=(byte)~mRGB1[y,x].B;
					}
				Complete=1;
			}
			/// <summary>
			/// Clears this worker's counts first. Each pixel then adds one to the R count at its R
			/// value, and likewise for G and B.
			/// </summary>
			public void HistGram(){
				int	x,y,i;
				Complete=0;
				for(i=0;i<256;i++){
					 HistSum[i].R=HistSum[i].G=HistSum[i].B=0;
				}
				for(y=rct.Top;y<rct.Bottom;y++)
					for(x=rct.Left;x<rct.Right;x++){
						HistSum[mRGB1[y,x].R].R++;
						HistSum[mRGB1[y,x].G].G++;
						HistSum[mRGB1[y,x].B].B++;
					}
				Complete=1;
			}

			/// <summary>
			/// Writes into WRK over rctL from TrimArea, so a 3×3 read never falls outside the grid.
			/// </summary>
			public void Laplacian5(){
				int	x,y;
				Complete=0;
				Rectangle	rctL=rct, rctM=rct;
				TrimArea(ref rctL, ref rctM);
				for(y=rctL.Top;y<rctL.Bottom;y++)
					for(x=rctL.Left;x<rctL.Right;x++){
						Laplacian5(ref WRK[y,x],x,y);
				}
				Complete=1;
			}
			/// <summary>
			/// res refers to an element of WRK, so the result lands there directly. The value is
			/// the four edge neighbours minus four times the centre, per channel, and the byte cast
			/// keeps the low eight bits in the default unchecked context. Neighbours of 100 with a
			/// centre of 90 give 40; with a centre of 110 they give −40, stored as 216.
			/// </summary>
			stRGB Laplacian5(ref stRGB res, int x, int y){
				int	SumR;
				int	SumG;
				int	SumB;
				//左
				SumR=mRGB1[y,x-1].R;
				SumG=mRGB1[y,x-1].G;
				SumB=mRGB1[y,x-1].B;
				//上
				SumR+=mRGB1[y-1,x].R;
				SumG+=mRGB1[y-1,x].G;
				SumB+=mRGB1[y-1,x].B;
				//中心(－4倍)
				SumR+=mRGB1[y,x].R*(-4);
				SumG+=mRGB1[y,x].G*(-4);
				SumB+=mRGB1[y,x].B*(-4);
				//下
				SumR+=mRGB1[y+1,x].R;
				SumG+=mRGB1[y+1,x].G;
				SumB+=mRGB1[y+1,x].B;
				//右
				SumR+=mRGB1[y,x+1].R;
				SumG+=mRGB1[y,x+1].G;
				SumB+=mRGB1[y,x+1].B;

				res.R= (byte)SumR;
				res.G= (byte)SumG;
				res.B= (byte)SumB;

				return(res);
			}
			public void Laplacian9(){
				int x,y;
				Complete=0;
				Rectangle rctL=rct,rctM=rct;
				TrimArea(ref rctL, ref rctM);
				for(y=rctL.Top;y<rctL.Bottom;y++)
					for(x=rctL.Left;x<rctL.Right;x++){
						Laplacian9(ref WRK[y,x],x,y);
				}
				Complete=1;
			}
			/// <summary>
			/// Same as the four-neighbour version, but over all eight neighbours with the centre
			/// weighted −8, so a flat area of any value gives 0.
			/// </summary>
			stRGB Laplacian9(ref stRGB res, int x, int y){
				int	SumR;
				int	SumG;
				int	SumB;
				//左上
				SumR=mRGB1[y-1,x-1].R;
				SumG=mRGB1[y-1,x-1].G;
				SumB=mRGB1[y-1,x-1].B;
				//上
				SumR+=mRGB1[y-1,x].R;
				SumG+=mRGB1[y-1,x].G;
				SumB+=mRGB1[y-1,x].B;
				//右上
				SumR+=mRGB1[y-1,x+1].R;
				SumG+=mRGB1[y-1,x+1].G;
				SumB+=mRGB1[y-1,x+1].B;

				//左
				SumR+=mRGB1[y,x-1].R;
				SumG+=mRGB1[y,x-1].G;
				SumB+=mRGB1[y,x-1].B;
				//中心(－8倍)
				SumR+=mRGB1[y,x].R*(-8);
				SumG+=mRGB1[y,x].G*(-8);
				SumB+=mRGB1[y,x].B*(-8);
				//右
				SumR+=mRGB1[y,x+1].R;
				SumG+=mRGB1[y,x+1].G;
				SumB+=mRGB1[y,x+1].B;

				//左下
				SumR+=mRGB1[y+1,x-1].R;
				SumG+=mRGB1[y+1,x-1].G;
				SumB+=mRGB1[y+1,x-1].B;
				//下
				SumR+=mRGB1[y+1,x].R;
				SumG+=mRGB1[y+1,x].G;
				SumB+=mRGB1[y+1,x].B;
				//右下
				SumR+=mRGB1[y+1,x+1].R;
				SumG+=mRGB1[y+1,x+1].G;
				SumB+=mRGB1[y+1,x+1].B;

				res.R= (byte)SumR;
				res.G= (byte)SumG;
				res.B= (byte)SumB;
				return(res);
			}
			/// <summary>
			/// For each pixel inside rctL, ranks the 3×3 neighbourhood by the gray values in
			/// mGrayBuf1. It then copies into WRK the colour pixel whose gray value is the median,
			/// so the output colour always comes from the neighbourhood.
			/// </summary>
			public void Median(){
				Complete=0;
				int	x,y,i,j,k;
				stPOS tmp;
				Rectangle	rctL=rct, rctM=rct;
				TrimArea(ref rctL, ref rctM);

				for(y=rctL.Top;y<rctL.Bottom;y++)
					for(x=rctL.Left;x<rctL.Right;x++){

						//9値を集める
						for(i=0;i<9;i++){
							mPos9[i].Gry=mGrayBuf1[y+mPos9[i].P.Y, x+mPos9[i].P.X];
						}
						//バブルでソートする
						for(j=0;j<5;j++){
							for(k=j+1;k<9;k++){
								if(mPos9[j].Gry>mPos9[k].Gry){
									tmp=mPos9[j];
									mPos9[j]=mPos9[k];
									mPos9[k]=tmp;
								}
							}
						}
						WRK[y,x]=mRGB1[y+mPos9[4].P.Y, x+mPos9[4].P.X];
				}
				Complete=1;
			}

			/// <summary>
			/// Box blur. The nine channel values are summed in 16 bits (at most 9×255 = 2295) and
			/// divided by 9 with truncation, so any sum from 18 to 26 gives 2.
			/// </summary>
			public void Average(){
				Complete=0;
				int	i;
				int	x,y;
				stRGB16	Sum;
				Rectangle	rctL=rct, rctM=rct;
				TrimArea(ref rctL, ref rctM);

				for(y=rctL.Top;y<rctL.Bottom;y++)
					for(x=rctL.Left;x<rctL.Right;x++){
						Sum.B=Sum.G=Sum.R=(ushort)0;
						for(i=0;i<9;i++){
							Sum.R=(ushort)(Sum.R+ mRGB1[y+mP9[i].Y, x+mP9[i].X].R);
							Sum.G=(ushort)(Sum.G+ mRGB1[y+mP9[i].Y, x+mP9[i].X].G);
							Sum.B=(ushort)(Sum.B+ mRGB1[y+mP9[i].Y, x+mP9[i].X].B);
						}
						WRK[y,x].R=(byte)(Sum.R/9);
						WRK[y,x].G=(byte)(Sum.G/9);
						WRK[y,x].B=(byte)(Sum.B/9);
				}
				Complete=1;
			}


			/// <summary>
			/// Takes the second image's pixel wherever its gray level in mGrayBuf2 is greater than
			/// the first image's in mGrayBuf1; on equal gray levels the first image's pixel stays.
			/// </summary>
			public void ImageCompBrightness(){
				int	x,y;
				Complete=0;
				for(y=rct.Top; y<rct.Bottom; y++)
					for(x=rct.Left; x<rct.Right; x++){
						if(mGrayBuf1[y,x]<mGrayBuf2[y,x])mRGB1[y,x]=mRGB2[y,x];
				}
				Complete=1;
			}
			/// <summary>
			/// Mirror of ImageCompBrightness: the second image's pixel wins where its gray level is
			/// lower.
			/// </summary>
			public void ImageCompDarkness(){
				int	x,y;
				Complete=0;
				for(y=rct.Top; y<rct.Bottom; y++)
					for(x=rct.Left; x<rct.Right; x++){
						if(mGrayBuf1[y,x]>mGrayBuf2[y,x])mRGB1[y,x]=mRGB2[y,x];
				}
				Complete=1;
			}
			/// <summary>
			/// Absolute difference per channel, so 30 and 200 give 170 in either order.
			/// </summary>
			public void ImageCompMinus(){
				int	x,y;
				Complete=0;
				for(y=rct.Top; y<rct.Bottom; y++)
					for(x=rct.Left; x<rct.Right; x++){
						mRGB1[y,x].R=(byte)Math.Abs(mRGB1[y,x].R-mRGB2[y,x].R);
						mRGB1[y,x].G=(byte)Math.Abs(mRGB1[y,x].G-mRGB2[y,x].G);
						mRGB1[y,x].B=(byte)Math.Abs(mRGB1[y,x].B-mRGB2[y,x].B);
				}
				Complete=1;
			}
			/// <summary>
			/// Mean per channel, summed as int before the shift, so 255 and 255 give 255, and 3 and
			/// 4 give 3.
			/// </summary>
			public void ImageCompAverage(){
				int	x,y;
				Complete=0;
				for(y=rct.Top; y<rct.Bottom; y++)
					for(x=rct.Left; x<rct.Right; x++){
						mRGB1[y,x].R=(byte)((mRGB1[y,x].R+mRGB2[y,x].R) >>1);
						mRGB1[y,x].G=(byte)((mRGB1[y,x].G+mRGB2[y,x].G) >>1);
						mRGB1[y,x].B=(byte)((mRGB1[y,x].B+mRGB2[y,x].B) >>1);
				}
				Complete=1;
			}
			/// <summary>
			/// The first pass stores per-channel sums (0..510) in WRK16 and tracks the largest. The
			/// second pass scales every sum by 255 divided by that largest, so the brightest sum in
			/// this worker's rectangle maps to 255. With a largest sum of 400, a sum of 200 becomes
			/// 127. Each worker finds its own largest sum.
			/// </summary>
			public void ImageCompPlus(){
				int	x,y;
				ushort	wMAX=0;
				Complete=0;
				for(y=rct.Top; y<rct.Bottom; y++)
					for(x=rct.Left; x<rct.Right; x++){
						WRK16[y,x].R=(ushort)(mRGB1[y,x].R+mRGB2[y,x].R);
						if(wMAX<WRK16[y,x].R)wMAX=WRK16[y,x].R;
						WRK16[y,x].G=(ushort)(mRGB1[y,x].G+mRGB2[y,x].G);
						if(wMAX<WRK16[y,x].G)wMAX=WRK16[y,x].G;
						WRK16[y,x].B=(ushort)(mRGB1[y,x].B+mRGB2[y,x].B);
						if(wMAX<WRK16[y,x].B)wMAX=WRK16[y,x].B;
				}
				double W=(double)255/wMAX;
				for(y=rct.Top; y<rct.Bottom; y++)
					for(x=rct.Left; x<rct.Right; x++){
						mRGB1[y,x].R=(byte)(WRK16[y,x].R* W);
						mRGB1[y,x].G=(byte)(WRK16[y,x].G* W);
						mRGB1[y,x].B=(byte)(WRK16[y,x].B* W);
				}
				Complete=1;
			}
			/// <summary>
			/// Product per channel, scaled back to 0..255. For example, 200 and 128 give 25,600/255
			/// ≈ 100.4, which is stored as 100; a value of 255 leaves the other value unchanged.
			/// </summary>
			public void ImageCompMul(){
				int		x,y;
				float	W;
				Complete=0;
				for(y=rct.Top; y<rct.Bottom; y++)
					for(x=rct.Left; x<rct.Right; x++){
						W=mRGB1[y,x].R*mRGB2[y,x].R;
						W/=(float)255;
						mRGB1[y,x].R=(byte)W;
						W=mRGB1[y,x].G*mRGB2[y,x].G;
						W/=(float)255;
						mRGB1[y,x].G=(byte)W;
						W=mRGB1[y,x].B*mRGB2[y,x].B;
						W/=(float)255;
						mRGB1[y,x].B=(byte)W;
				}
				Complete=1;
			}

			/// <summary>
			/// Finds the lowest and highest channel value in the rectangle, pooling R, G and B. A
			/// 256-entry flag table marks each value seen, and the table is then scanned from each
			/// end. An empty rectangle leaves mBMin=255 and mBMax=0.
			/// </summary>
			public void MaxMin(){
				int	x,y,i;
				mBMin=255;
				mBMax=0;
				byte[] buf=new byte[256];
				Complete=0;
				for(y=rct.Top; y<rct.Bottom; y++)
					for(x=rct.Left; x<rct.Right; x++){

						buf[mRGB1[y,x].R]=1;
						buf[mRGB1[y,x].G]=1;
						buf[mRGB1[y,x].B]=1;
					}
				for(i=0;i<256; i++){
					if(buf[i]==1){
						mBMin=(byte)i;
						break;
					}
				}
				for(i=255;i>=0; i--){
					if(buf[i]==1){
						mBMax=(byte)i;
						break;
					}
				}
				buf=null;
				Complete=1;
			}
		}

		/// <summary>
		/// Supplies the millisecond readings behind the timings written to the console.
		/// </summary>
		clsQPF		MT=new clsQPF();

		/// <summary>
		/// One locker per image, so a blend can hold both bitmaps locked at once.
		/// </summary>
		clsImageLocker	IML1;
		clsImageLocker	IML2;
		Bitmap			cBMP1;
		Bitmap			cBMP2;
		/// <summary>
		/// Grid of the bitmap being filtered, shared with the worker threads.
		/// </summary>
		stRGB[,]		cRGB;
		/// <summary>
		/// cRGB1 and cRGB2 hold the first and second image during a blend; the result goes into
		/// cRGB1.
		/// </summary>
		stRGB[,]		cRGB1;
		stRGB[,]		cRGB2;
		stRGB16[,]		cRGB16;
		/// <summary>
		/// When true, filters and blends run on the caller's thread; the parameterless constructor
		/// leaves it false.
		/// </summary>
		bool			NoThread;
		/// <summary>
		/// Gray weights for R, G and B. They add up to about 1, so white maps to about 255 before
		/// any truncation.
		/// </summary>
		static readonly float	BRK=0.298912f;
		static readonly float	BGK=0.586611f;
		static readonly float	BBK=0.114478f;
		
		double	ContrastRate=1;
		/// <summary>
		/// Contrast curve, filled by Contrast or Contrast2 just before filtering.
		/// </summary>
		double[]	ContK=new Double[256];
		/// <summary>
		/// GrayK[v].R is v×BRK truncated, and likewise for G and B, so a gray level takes three
		/// lookups and two additions.
		/// </summary>
		stRGB[]		GrayK=new stRGB[256];
		short[]		DepthK=new short[256];
		byte[,]		GrayBuf1;
		byte[,]		GrayBuf2;
		/// <summary>
		/// Histogram handed out by the public HistGram; every histogram call refills this same
		/// array.
		/// </summary>
		stRGB64[]	mHistGram=new stRGB64[256];
		ulong		mHstMax;
		byte		EdgeK;

		/// <summary>
		/// The nine 3×3 offsets in row order, set by InitPos9; Pos9 carries the same offsets plus a
		/// gray slot for Median.
		/// </summary>
		Point[]			P9=new Point[9];
		stPOS[]			Pos9=new stPOS[9];

		/// <summary>
		/// The kernel32 MoveMemory export copies Length bytes from pSource to pDestination, even
		/// when the ranges overlap.
		/// </summary>
		[DllImport("kernel32.dll")]
		private static extern unsafe void MoveMemory(
			void *pDestination,
			void *pSource,
			int	Length);

		/// <summary>
		/// TH=true runs every operation on the caller's thread.
		/// </summary>
		public clsGraphic(bool TH){
			NoThread=TH;
			Init();
		}
		public clsGraphic(){
			Init();
		}
		~clsGraphic(){
		}
		/// <summary>
		/// Builds the GrayK table and the offset tables and creates the two lockers. Every
		/// constructor runs this, including the base constructor behind each clsThread.
		/// </summary>
		void Init(){
			int i,x;
			double d;
			for(i=0; i<256; i++){
				d=i* BRK; if(d>255)d=255;
				GrayK[i].R=(byte)d;
				d=i* BGK; if(d>255)d=255;
				GrayK[i].G=(byte)d;
				d=i* BBK; if(d>255)d=255;
				GrayK[i].B=(byte)d;
			}

			InitPos9();
			IML1=new clsImageLocker();
			IML2=new clsImageLocker();
		}
		public Bitmap Brightness(ref Bitmap BMP){
			return(Image_Filter(ref BMP,enFilterMode.Brightness));
		}
		/// <summary>
		/// Posterizes each channel to CD levels; a CD below 2 returns null and leaves the bitmap as
		/// it is.
		/// </summary>
		public Bitmap ColorDepth(ref Bitmap BMP, byte CD){
			if(CD<2)return(null);
			float	d,Rate;
			int		i;
			// Input values fall into CD bands of width 256/CD, and band k maps to k×255/(CD−1).
			// For CD=4 the bands are 64 wide with outputs 0, 85, 170 and 255, so 100 becomes 85.
			d=(float)256 / CD;
			Rate=(float)255/(CD-1);
			for(i=0;i<256;i++){
				DepthK[i]=(short)((int)(i/d)* Rate);
				if(DepthK[i]>255)DepthK[i]=255;
			}
			return(Image_Filter(ref BMP,enFilterMode.ColorDepth));
		}
		/// <summary>
		/// Scales each channel by the mask colour's value over 255 through a GDI+ colour matrix,
		/// drawing the bitmap onto itself, and then converts the result to gray. A mask of
		/// (255,128,0) keeps red, halves green and drops blue before the conversion.
		/// </summary>
		public Bitmap ColorMask(ref Bitmap BMP,Color MSK){
			if(BMP==null) return(null);

			int	r=MSK.R;
			int	g=MSK.G;
			int	b=MSK.B;
			float r_rate=((float)r / 255);
			float g_rate=((float)g / 255);
			float b_rate=((float)b / 255);
			// using Colormatrix
			float[][] vals={ 
				new float[]{r_rate, 0,    0,    0, 0}, 
				new float[]{  0,    g_rate,   0,    0, 0},
				new float[]{  0,    0,    b_rate,   0, 0}, 
				new float[]{  0,    0,    0,    1, 0}, 
				new float[]{  0,    0,    0,    0, 1}};
			ColorMatrix colorMatrix=new ColorMatrix(vals); 
			ImageAttributes attr=new ImageAttributes(); 
			attr.SetColorMatrix(colorMatrix); 
			Graphics g2=Graphics.FromImage(BMP);
			g2.DrawImage(BMP, new Rectangle(0, 0,BMP.Width, BMP.Height), 
								0, 0, BMP.Width, BMP.Height, GraphicsUnit.Pixel, attr);
			g2.Dispose();
			GrayScale(ref BMP);
			return BMP;

		}
		/// <summary>
		/// Gamma-style curve: ContK[i] = 255×(i/255)^Rate, written as i^Rate divided by
		/// 255^Rate/255. Rate 2 maps 128 to 64, a Rate below 1 brightens the mid-tones, and 0 and
		/// 255 stay fixed for any positive Rate.
		/// </summary>
		public Bitmap Contrast(ref Bitmap BMP, double Rate){
			int		i;
			ContrastRate=Rate;
			double	B=Math.Pow(255,Rate) / 255;
			for(i=0;i<256; i++){
				ContK[i]=Math.Pow(i,Rate) / B;
				if(ContK[i]>255)ContK[i]=255;
			}
			return(Image_Filter(ref BMP,enFilterMode.Contrast));
		}
		/// <summary>
		/// S-shaped contrast curve blended with the identity line. A Rate of 1 or more gives the
		/// pure sine curve, and lower Rates mix in more of the identity.
		/// </summary>
		public Bitmap Contrast2(ref Bitmap BMP, double Rate){
			int		i;
			double	Ralpha;
			//Rateの補正
			Ralpha=1-Rate;
			if(Ralpha<0) Ralpha=0;
			if(Ralpha>1) Ralpha=1 ;
			// Ralpha runs from 0 (Rate ≥ 1) to 4 (Rate ≤ 0); a Rate of 0.5 gives (0.5×2)² = 1.
			Ralpha=Math.Pow(Ralpha*2,2);

			// B = 1/(1+Ralpha), so the sine curve plus Ralpha×i still ends at 255 for i=255.
			double	B=255 /(255+ 255* Ralpha);
			for(i=0;i<256; i++){
				// The sine term runs from 0 at i=0 to 255 at i=255. With Rate 1, i=64 gives about
				// 37.6, rounded to 38 below; with Rate 0.5 each entry is the mean of the sine
				// value and i.
				ContK[i]=(Math.Sin(((double)i/127.5-1)* Math.PI*0.5)*127.5+127.5+i*Ralpha)*B;
				if(ContK[i]>255)ContK[i]=255;
				if(ContK[i]<0)ContK[i]=0;
				// Adding 0.5 before the truncating int cast rounds to the nearest integer.
				ContK[i]=(int)(ContK[i]+0.5);
			}
			return(Image_Filter(ref BMP,enFilterMode.Contrast));
		}
		/// <summary>
		/// Returns a new bitmap the size of SQU holding that region of BMP, copied pixel for pixel;
		/// BMP itself is not changed.
		/// </summary>
		public Bitmap Cut(ref Bitmap BMP, Rectangle SQU){
			double		TS=MT.GetMilliTime();
			Bitmap		Img1=new Bitmap(SQU.Width, SQU.Height);
			Rectangle	Rect=new Rectangle(0, 0, SQU.Width, SQU.Height);
			Graphics	g=Graphics.FromImage(Img1);

			g.DrawImage(BMP, Rect, SQU, GraphicsUnit.Pixel);
			g.Dispose();
			TS=MT.GetMilliTime()-TS;
			Console.WriteLine("■Cut ("+TS.ToString("#,##0.000")+"ms)");
			return(Img1);
		}
		public Bitmap GrayScale(ref Bitmap BMP){
			return(Image_Filter(ref BMP,enFilterMode.GrayScale));
		}
		/// <summary>
		/// Posterizes to EL levels with the same table as ColorDepth, then takes the four-neighbour
		/// Laplacian, so non-zero output appears only at boundaries between bands. An EL below 2
		/// returns null.
		/// </summary>
		public Bitmap EdgeC(ref Bitmap BMP, byte EL){
			if(EL<2 || EL>255)return(null);
			float	d,Rate;
			int		i;
			d=(float)256 / EL;
			Rate=(float)255/(EL-1);
			for(i=0;i<256;i++){
				DepthK[i]=(short)((int)(i/d)* Rate);
				if(DepthK[i]>255)DepthK[i]=255;
			}
			EdgeK=EL;
			return(Image_Filter(ref BMP,enFilterMode.EdgeC));
		}
		/// <summary>
		/// Thresholds to black and white at EL, then takes the four-neighbour Laplacian of the
		/// result.
		/// </summary>
		public Bitmap EdgeB(ref Bitmap BMP, byte EL){
			BlackWhite(ref BMP, EL);
			return(Image_Filter(ref BMP,enFilterMode.Laplacian5));
		}
		/// <summary>
		/// Counts channel values over the whole image and returns the largest count in any bin of
		/// any channel.
		/// </summary>
		public ulong HistGram(ref Bitmap BMP, ref stRGB64[] HST){
			Image_Filter(ref BMP,enFilterMode.Histgram);
			// HST receives the instance's own array, not a copy, so a later histogram call changes
			// what the caller holds.
			HST=mHistGram;
			return(mHstMax);
		}
		public Bitmap Inverse(ref Bitmap BMP){
			return(Image_Filter(ref BMP,enFilterMode.Inverse));
		}
		public Bitmap Laplacian5(ref Bitmap BMP){
			return(Image_Filter(ref BMP,enFilterMode.Laplacian5));
		}
		public Bitmap Laplacian9(ref Bitmap BMP){
			return(Image_Filter(ref BMP,enFilterMode.Laplacian9));
		}
		public Bitmap Median(ref Bitmap BMP){
			return(Image_Filter(ref BMP,enFilterMode.Median));
		}
		public Bitmap Average(ref Bitmap BMP){
			return(Image_Filter(ref BMP,enFilterMode.Average));
		}

		public Bitmap ImageCompMinus(ref Bitmap BMP1,ref Bitmap BMP2){
			return(Image_Blend(ref BMP1, ref BMP2, enBlendMode.Minus));
		}
		public Bitmap ImageCompDarkness(ref Bitmap BMP1, ref Bitmap BMP2){
			return(Image_Blend(ref BMP1, ref BMP2, enBlendMode.CompDarkness));
		}
		public Bitmap ImageCompBrightness(ref Bitmap BMP1, ref Bitmap BMP2){
			return(Image_Blend(ref BMP1, ref BMP2, enBlendMode.CompBrightness));
		}
		public Bitmap ImageCompPlus(ref Bitmap BMP1, ref Bitmap BMP2){
			return(Image_Blend(ref BMP1, ref BMP2, enBlendMode.Plus));
		}
		public Bitmap ImageCompAverage(ref Bitmap BMP1, ref Bitmap BMP2){
			return(Image_Blend(ref BMP1, ref BMP2, enBlendMode.Average));
		}
		public Bitmap ImageCompMul(ref Bitmap BMP1, ref Bitmap BMP2){
			return(Image_Blend(ref BMP1, ref BMP2, enBlendMode.Multiplication));
		}
		/// <summary>
		/// Works on a 32-bit RGB clone, so the source bitmap is not modified; the clone keeps the
		/// source's size and receives the scaled pixels.
		/// </summary>
		public Bitmap ReSize(ref Bitmap IMG, float rate){
			Bitmap	dest=IMG.Clone(new Rectangle(0,0, IMG.Width, IMG.Height), PixelFormat.Format32bppRgb);
			BitmapData	ImgData=new BitmapData();
			ImgData=dest.LockBits(new Rectangle(0,0, dest.Width, dest.Height),
			ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
			stRGB[,]	SRC;
			IntPtr		Ptr=ImgData.Scan0;
			int			i=ImgData.Stride*ImgData.Height;
			SRC=new stRGB[ImgData.Height,ImgData.Width];
			UnsafeCopy(Ptr, ref SRC[0,0], i);
			// The returned grid may be a new one of the same dimensions, so the copy back uses it.
			SRC=ReSize(ref SRC, ref dest, rate);
			UnsafeCopy(ref SRC[0,0], Ptr, i);
			dest.UnlockBits(ImgData);
			return(dest);
		}
		/// <summary>
		/// Only a rate above 1 changes the grid: each destination pixel (x, y) samples the source
		/// at (x/rate, y/rate) with bilinear weights. The destination keeps the bitmap's size, so
		/// it shows the top-left 1/rate of the picture enlarged. A rate of 1 or less returns the
		/// grid unchanged.
		/// </summary>
		stRGB[,] ReSize(ref stRGB[,] RGB, ref Bitmap BMP, float rate){
			if(rate==1)return(RGB);
			int	x,y;
			int	X,Y,X1,Y1;
			float xp,yp,xs,ys,dx,dy;
			stRGBF temp;
			stRGB[,]	DST=new stRGB[BMP.Height, BMP.Width];
			if(rate>1){
//拡大
				ys=1/rate;
				for(y=0;y<BMP.Height;y++){
					yp=y*ys;
					Y=(int) yp;
					Y1=Y+1;
					for(x=0;x<BMP.Width;x++){
						xp=x*ys;
						X=(int)xp;
						X1=X+1;
						// dx is the fractional column. With rate 2 and x=3, xp=1.5, X=1, X1=2 and
						// dx=0.5, so columns 1 and 2 weigh equally.
						dx=xp-X;
						xs=1-dx;
						temp.R=RGB[Y,X].R*xs + RGB[Y,X1].R*dx;
						temp.G=RGB[Y,X].G*xs + RGB[Y,X1].G*dx;
						temp.B=RGB[Y,X].B*xs + RGB[Y,X1].B*dx;
						// temp interpolates along row Y; the lines below interpolate row Y1 the
						// same way and mix the two rows by dy.
						dy=yp-Y;
						//補間してDSTにセットする

						//2次元補完をすると
						DST[y,x].R=(byte)(temp.R*(1-dy) + (RGB[Y1,X].R*xs + RGB[Y1,X1].R*dx)*dy);
						DST[y,x].G=(byte)(temp.G*(1-dy) + (RGB[Y1,X].G*xs + RGB[Y1,X1].G*dx)*dy);
						DST[y,x].B=(byte)(temp.B*(1-dy) + (RGB[Y1,X].B*xs + RGB[Y1,X1].B*dx)*dy);
					}
				}
				RGB=DST;
			}
			return(RGB);
		}

		//----------
		Bitmap Image_Blend(ref Bitmap BMP1, ref Bitmap BMP2, enBlendMode MDE){

			double		TS=MT.GetMilliTime();
			cBMP1=BMP1;
			cBMP2=BMP2;
			// Both bitmaps stay locked until the two UnlockImage calls below, whichever path runs.
			cRGB1=IML1.LockImage(ref BMP1);
			cRGB2=IML2.LockImage(ref BMP2);
			if(NoThread){
				NonThreadComp(MDE);
			}else{
				//画像の分割数を調べる
				Rectangle[,]	rect=null;
				uint			i=(uint)(cBMP1.Width * cBMP1.Height);
				int				div=1;
				if(i>12000000)div=4;
				else if(i>6000000)div=3;
				else if(i>3000000)div=2;
				// The count is then fixed at 1, so threaded blends use one rectangle and one
				// worker thread.
				div=1;
				DividArea(div, ref rect, cBMP1.Size);
				switch(MDE){
				case enBlendMode.CompBrightness:
				case enBlendMode.CompDarkness:
					cRGB1=thImageComparison(ref rect, div, MDE);
					break;
				case enBlendMode.Plus:
				case enBlendMode.Minus:
				case enBlendMode.Multiplication:
					// Sized to the first image; thImage_Blend hands it to the Plus workers and
					// releases it afterwards.
					cRGB16=new stRGB16[cBMP1.Height,cBMP1.Width];
					cRGB1=thImage_Blend(ref rect, div, MDE);
					break;
				case enBlendMode.Average:
					cRGB1=thImage_Blend(ref rect, div, MDE);
					break;
				}
			}
			// Unlocking copies each grid back into its bitmap; BMP1 carries the result and is
			// returned.
			BMP2=IML2.UnlockImage(ref cRGB2);
			BMP1=IML1.UnlockImage(ref cRGB1);
			TS=MT.GetMilliTime()-TS;
			Console.WriteLine("■Image_Blend."+ MDE.ToString()+" ("+TS.ToString("#,##0")+"ms)");
			return(BMP1);
		}

		/// <summary>
		/// Locks BMP, runs one filter on its grid, copies the grid back and returns the same Bitmap
		/// object, so the caller's bitmap changes in place. Median always takes the single-thread
		/// path.
		/// </summary>
		Bitmap Image_Filter(ref Bitmap BMP, enFilterMode MDE){
			double	TS=MT.GetMilliTime();
			cBMP1=BMP;
			cRGB=IML1.LockImage(ref BMP);
			if(MDE==enFilterMode.Median){
				NonThreadFilter(MDE);
			}else if(NoThread){
				NonThreadFilter(MDE);
			}else{
				//画像の分割数を調べる
				Rectangle[,]	rect=null;
				// Tile count from the pixel count: one tile up to 3,000,000 pixels, then 2×2, 3×3
				// and 4×4 above 3, 6 and 12 million. A 4000×3000 image has exactly 12,000,000
				// pixels, which is not above the last threshold, so it gets 3×3.
				uint			i=(uint)(BMP.Width * BMP.Height);
				int				div=1;
				if(i>12000000)div=4;
				else if(i>6000000)div=3;
				else if(i>3000000)div=2;
				DividArea(div, ref rect, BMP.Size);
				switch(MDE){
				case enFilterMode.Brightness:
					thBrightness(ref rect, div);
					break;
				case enFilterMode.ColorMask:
				case enFilterMode.EdgeB:
					break;
				case enFilterMode.EdgeC:
					thEdge(ref rect, div);
					break;
				case enFilterMode.Contrast:
				case enFilterMode.ColorDepth:
				case enFilterMode.GrayScale:
				case enFilterMode.Inverse:
					thImage_Filter(ref rect, div, MDE);
					break;
				case enFilterMode.Average:
				case enFilterMode.Laplacian5:
				case enFilterMode.Laplacian9:
					thLapFilter(ref rect, div, MDE);
					break;
				case enFilterMode.Median:
					thMedian(ref rect, div);
					break;
				case enFilterMode.Histgram:
					thHistGram(ref rect, div);
					break;
				}
			}
			// NonThreadFilter may have replaced cRGB with a new grid, so the field is passed here
			// rather than the grid the locker kept.
			cBMP1=IML1.UnlockImage(ref cRGB);
			TS=MT.GetMilliTime()-TS;
			Console.WriteLine("■Image_Filter."+ MDE.ToString()+" ("+TS.ToString("#,##0")+"ms)");
			return(cBMP1);
		}
		/// <summary>
		/// Single-thread dispatch over the whole image. The result goes back into cRGB, either as
		/// the same grid changed in place or, for Median, as a new one.
		/// </summary>
		void NonThreadFilter(enFilterMode MDE){
			Size	siz=cBMP1.Size;
			byte[,]	G;
			switch(MDE){
			case enFilterMode.Non:
				break;
			case enFilterMode.Brightness:
				cRGB=Brightness(ref cRGB);
				break;
			case enFilterMode.GrayScale:
				cRGB=GrayScale(ref cRGB);
				break;
			case enFilterMode.Contrast:
				cRGB=Contrast(ref cRGB);
				break;
			case enFilterMode.ColorDepth:
				cRGB=ColorDepth(ref cRGB);
				break;
			case enFilterMode.Inverse:
				cRGB=Inverse(ref cRGB, siz);
				break;
			case enFilterMode.Laplacian5:
				cRGB=Laplacian5(ref cRGB, siz);
				break;
			case enFilterMode.Laplacian9:
				cRGB=Laplacian9(ref cRGB, siz);
				break;
			case enFilterMode.EdgeC:
				cRGB=ColorDepth(ref cRGB);
				// Takes the Laplacian of the grid after DepthK has posterized it.
				cRGB=Laplacian5(ref cRGB, siz);
				break;
			case enFilterMode.Average:
				cRGB=Average(ref cRGB, siz);
				break;
			case enFilterMode.Histgram:
				HistGram(ref cRGB, siz);
				break;
			case enFilterMode.Median:
				// Median ranks neighbours by gray values computed with the float weights, then
				// picks their colours from cRGB.
				G=new byte[siz.Height, siz.Width];
				//モノクロテーブルを作る
				G=GrayScale(ref cRGB, siz);
				cRGB=Median(ref cRGB, ref G);
				break;
			case enFilterMode.ColorMask:
				break;
			case enFilterMode.EdgeB:
				break;
			}
		}

		/// <summary>
		/// Single-thread blends over the area both images share; each writes its result into cRGB1.
		/// </summary>
		void NonThreadComp(enBlendMode MDE){
			switch(MDE){
			case enBlendMode.CompBrightness:
				cRGB1=ImageCompBrightness(ref cRGB1, ref cRGB2, ref cBMP1, ref cBMP2);
				break;
			case enBlendMode.CompDarkness:
				cRGB1=ImageCompDarkness(ref cRGB1, ref cRGB2, ref cBMP1, ref cBMP2);
				break;
			case enBlendMode.Minus:
				cRGB1=ImageCompMinus(ref cRGB1, ref cRGB2, ref cBMP1, ref cBMP2);
				break;
			case enBlendMode.Multiplication:
				cRGB1=ImageCompMul(ref cRGB1, ref cRGB2, ref cBMP1, ref cBMP2);
				break;
			case enBlendMode.Plus:
				cRGB1=ImageCompPlus(ref cRGB1, ref cRGB2, ref cBMP1, ref cBMP2);
				break;
			case enBlendMode.Average:
				cRGB1=ImageCompAverage(ref cRGB1, ref cRGB2, ref cBMP1, ref cBMP2);
				break;
			}
		}

		/// <summary>
		/// Spins until no worker thread is alive, yielding with Sleep(0) between checks. The count
		/// restarts from zero on each sweep, so threads that ended earlier are counted again.
		/// Threads must already be started, because an unstarted thread is not alive and would
		/// count as finished.
		/// </summary>
		void WaitComplete(int div, ref clsThread[,] CTH, ref Thread[,] TH){
			int	i=0;

			while(i<div*div){
				i=0;
				for(int y=0; y<div; y++){
					for(int x=0; x<div; x++){
						Thread.Sleep(0);
						if(!TH[y,x].IsAlive) i++;
					}
				}
			}
		}
//------------------
		void DividArea(int div, ref Rectangle[,] rect, Size siz){
			rect=new Rectangle[div, div];

			double	H=(double)1 / div;
			int		w=(int)(H * siz.Width);
			int		h=(int)(H * siz.Height);
			if(div==1){
				rect[0,0].X=0;
				rect[0,0].Y=0;
				rect[0,0].Width=w;
				rect[0,0].Height=h;
			}else{
				for(int y=0; y<div; y++){
					for(int x=0; x<div; x++){
						rect[y,x].Width=w;
						rect[y,x].Height=h;

						// Each rectangle's position comes from the one above or to its left, so
						// rows and columns are filled in increasing order.
						if(y==div-1){
							rect[y,x].Y=rect[y-1,x].Y+h;
							rect[y,x].Height=siz.Height-rect[y,x].Y;
						}else{
							if(y>0){
								rect[y,x].Y=rect[y-1,x].Y+h;
							}else{
								rect[y,x].Y=0;
							}
						}
						if(x==div-1){
							rect[y,x].X=rect[y,x-1].X+w;
							rect[y,x].Width=siz.Width-rect[y,x].X;
						}else{
							if(x>0){
								rect[y,x].X=rect[y,x-1].X+w;
							}else{
								rect[y,x].X=0;
							}
						}
					}
				}
			}
		}
//---------------
		stRGB[,] Contrast(ref stRGB[,] SRC){
			for(int y=0; y<cBMP1.Height; y++)
				for(int x=0; x<cBMP1.Width; x++){
					SRC[y,x].R=(byte)ContK[SRC[y,x].R];
					SRC[y,x].G=(byte)ContK[SRC[y,x].G];
					SRC[y,x].B=(byte)ContK[SRC[y,x].B];
				}
			return(SRC);
		}
		void Swap(ref byte A, ref byte B){
			byte	T=A;
			A=B;
			B=T;
		}
		void Swap(ref stPOS A, ref stPOS B){
			stPOS	T=A;
			A=B;
			B=T;
		}
		void Swap(ref stRGB A, ref stRGB B){
			stRGB	T=A;
			A=B;
			B=T;
		}

		//------------------------
		// threading runner
		//------------------------
		void thImage_Filter(ref Rectangle[,] rect, int THdiv, enFilterMode MD){
			// Runs one per-pixel table or inversion filter on every tile at once. These filters
			// read and write only their own pixel, so the tiles share cRGB without a second
			// buffer.
			Thread[,]		thArray=new Thread[THdiv, THdiv];
			clsThread[,]	clsArray=new clsThread[THdiv, THdiv];
			int	x, y;
			for(y=0;y<THdiv;y++){
				for(x=0;x<THdiv;x++){
					if(thArray[y,x]!=null) thArray[y,x]=null;
					clsArray[y,x]=new clsThread();
					clsArray[y,x].Rect(rect[y,x]);
					clsArray[y,x].Source(ref cRGB);
					switch(MD){
					case enFilterMode.ColorDepth:
						clsArray[y,x].Param(ref DepthK);
						thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].ColorDepth));
						break;
					case enFilterMode.Contrast:
						clsArray[y,x].Param(ref ContK);
						thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].Contrast));
						break;
					case enFilterMode.GrayScale:
						thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].GrayScale));
						break;
					case enFilterMode.Inverse:
						thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].Inverse));
						break;
					}
				}
			}
			for(y=0;y<THdiv;y++){
				for(x=0;x<THdiv;x++){
					thArray[y,x].Start();
				}
			}
			WaitComplete(THdiv, ref clsArray, ref thArray);
			for(y=0;y<THdiv;y++){
				for(x=0;x<THdiv;x++){
					thArray[y,x].Abort();
					thArray[y,x]=null;
					clsArray[y,x]=null;
				}
			}
			clsArray =null;
			thArray=null;
		}

		/// <summary>
		/// Two threaded passes: the first posterizes every tile in place, and after a wait the
		/// second runs the Laplacian into a new grid G. The wait is needed because Laplacian5 reads
		/// neighbours from adjacent tiles, which must already be posterized.
		/// </summary>
		void thEdge(ref Rectangle[,] rect, int THdiv){
			Thread[,]		thArray=new Thread[THdiv, THdiv];
			clsThread[,]	clsArray=new clsThread[THdiv, THdiv];
			int	x, y;
			for(y=0;y<THdiv;y++){
				for(x=0;x<THdiv;x++){
					clsArray[y,x]=new clsThread();
					clsArray[y,x].Rect(rect[y,x]);
					clsArray[y,x].Source(ref cRGB);
					clsArray[y,x].Param(ref DepthK);
					if(thArray[y,x]!=null) thArray[y,x]=null;
					thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].ColorDepth));
				}
			}
			for(y=0;y<THdiv;y++){
				for(x=0;x<THdiv;x++){
					thArray[y,x].Start();
				}
			}
			WaitComplete(THdiv, ref clsArray, ref thArray);
			for(y=0;y<THdiv;y++){
				for(x=0;x<THdiv;x++){
					thArray[y,x].Abort();
				}
			}
			// Separate output grid; cells on the image border are never written, so they stay
			// zero.
			stRGB[,]	G=new stRGB[cBMP1.Height, cBMP1.Width];
			for(y=0;y<THdiv;y++){
				for(x=0;x<THdiv;x++){
					clsArray[y,x]=new clsThread();
					clsArray[y,x].Rect(rect[y,x]);
					clsArray[y,x].Source(ref cRGB);
					clsArray[y,x].Work(ref G);
					clsArray[y,x].ImageSize(cBMP1.Size);
					if(thArray[y,x]!=null) thArray[y,x]=null;
					thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].Laplacian5));
				}
			}
			for(y=0;y<THdiv;y++){
				for(x=0;x<THdiv;x++){
					thArray[y,x].Start();
				}
			}
			WaitComplete(THdiv, ref clsArray, ref thArray);
			for(y=0;y<THdiv;y++){
				for(x=0;x<THdiv;x++){
					thArray[y,x].Abort();
					thArray[y,x]=null;
					clsArray[y,x]=null;
				}
			}
			// G replaces the whole image, so the border pixels become zero (black).
			UnsafeCopy(G, cRGB);
			G=null;
			clsArray =null;
			thArray=null;
		}
		/// <summary>
		/// Contrast stretch over all tiles. Each worker finds its tile's channel minimum and
		/// maximum, and these are combined into one range. If that range differs from 0..255, every
		/// tile is remapped with the same offset and scale.
		/// </summary>
		void thBrightness(ref Rectangle[,] rect, int THdiv){
			Thread[,]		thArray=new Thread[THdiv, THdiv];
			clsThread[,]	clsArray=new clsThread[THdiv, THdiv];
			int	x, y;
			int	wCountMax=0;

			for(y=0;y<THdiv;y++)
				for(x=0;x<THdiv;x++){
					clsArray[y,x]=new clsThread();
					clsArray[y,x].Rect(rect[y,x]);
					clsArray[y,x].Source(ref cRGB);
					thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].MaxMin));
				}

			for(y=0;y<THdiv;y++)
				for(x=0;x<THdiv;x++)
					thArray[y,x].Start();

			WaitComplete(THdiv, ref clsArray, ref thArray);

			for(y=0;y<THdiv;y++)
				for(x=0;x<THdiv;x++)
					thArray[y,x].Abort();
			float	W=0;
			byte	Global_Bmax=(byte)wCountMax;
			byte	Global_Bmin=(byte)wCountMax;
			byte	Bmax=0;
			byte	Bmin=255;
			// Combines the smallest minimum and largest maximum over all tiles; GetMaxMin
			// overwrites only the two temporaries.
			for(y=0; y<THdiv; y++)
				for(x=0; x<THdiv; x++){
					clsArray[y,x].GetMaxMin(ref Global_Bmax, ref Global_Bmin);
					if(Bmin>Global_Bmin)
						Bmin=Global_Bmin;
					if(Bmax<Global_Bmax)
						Bmax=Global_Bmax;
				}
			// Stretches the combined range of all tiles onto 0..255. With Bmin=20 and Bmax=220,
			// W=255/200=1.275. The X check scales W down again if rounding has pushed
			// W*(Bmax-Bmin) over 255. A picture with one value has no range and keeps W=1.
			W=(Bmax>Bmin)?(float)255/(Bmax-Bmin):1;
			float	X=W*(Bmax-Bmin);
			if(X>255) W=W/(X/255);

			// No second pass runs when the range already starts at 0 with a scale of 1.
			if((W!=1) || (Bmin!=0)){
				for(y=0;y<THdiv;y++){
					for(x=0;x<THdiv;x++){
						clsArray[y,x].Param(W, Bmin);
						if(thArray[y,x]!=null) thArray[y,x]=null;
						thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].Brightness));
					}
				}
				for(y=0;y<THdiv;y++){
					for(x=0;x<THdiv;x++){
						thArray[y,x].Start();
					}
				}
				WaitComplete(THdiv, ref clsArray, ref thArray);
			}
			for(y=0;y<THdiv;y++){
				for(x=0;x<THdiv;x++){
					thArray[y,x].Abort();
					thArray[y,x]=null;
					clsArray[y,x]=null;
				}
			}
			clsArray =null;
			thArray=null;
		}
		/// <summary>
		/// Threaded 3×3 filter: Laplacian5, Laplacian9 or Average writes into G while reading the
		/// unchanged cRGB. G is copied over cRGB once every worker has finished.
		/// </summary>
		void thLapFilter(ref Rectangle[,] rect, int THdiv, enFilterMode MD){
			double		TS=MT.GetMilliTime();
			Thread[,]	thArray=new Thread[THdiv, THdiv];
			clsThread[,]	clsArray=new clsThread[THdiv, THdiv];
			stRGB[,]	G=new stRGB[cBMP1.Height, cBMP1.Width];
			int	x, y;
			for(y=0;y<THdiv;y++)
				for(x=0;x<THdiv;x++){
					clsArray[y,x]=new clsThread();
					clsArray[y,x].Rect(rect[y,x]);
					clsArray[y,x].Source(ref cRGB);
					clsArray[y,x].Work(ref G);
					clsArray[y,x].ImageSize(cBMP1.Size);
					if(thArray[y,x]!=null) thArray[y,x]=null;
					switch(MD){
					case enFilterMode.Laplacian5:
						thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].Laplacian5));
						break;
					case enFilterMode.Laplacian9:
						thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].Laplacian9));
						break;
					case enFilterMode.Average:
						clsArray[y,x].Pos(ref Pos9, ref P9);
						thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].Average));
						break;
					}
				}
			for(y=0;y<THdiv;y++){
				for(x=0;x<THdiv;x++){
					thArray[y,x].Start();
				}
			}
			WaitComplete(THdiv, ref clsArray, ref thArray);
			for(y=0;y<THdiv;y++){
				for(x=0;x<THdiv;x++){
					thArray[y,x].Abort();
					thArray[y,x]=null;
					clsArray[y,x]=null;
				}
			}
			UnsafeCopy(G, cRGB);
			TS=MT.GetMilliTime()-TS;
			Console.WriteLine("◆thLapFilter ("+TS.ToString("#,##0")+"ms)");
			G=null;
			//メインを戻す
			clsArray =null;
			thArray=null;
		}

		/// <summary>
		/// Builds the gray buffer GrayBuf1 over all tiles first, then runs the median into G. The
		/// median reads gray values across tile edges, so the gray pass must be complete before it
		/// starts.
		/// </summary>
		void thMedian(ref Rectangle[,] rect, int THdiv){
			double		TS=MT.GetMilliTime();
			Thread[,]	thArray=new Thread[THdiv, THdiv];
			clsThread[,]	clsArray=new clsThread[THdiv, THdiv];

			//白黒変換
			GrayBuf1=new byte[cBMP1.Height, cBMP1.Width];
			int	x, y;
			for(y=0;y<THdiv;y++){
				for(x=0;x<THdiv;x++){
					clsArray[y,x]=new clsThread();
					clsArray[y,x].Rect(rect[y,x]);
					clsArray[y,x].Pos(ref Pos9, ref P9);
					clsArray[y,x].Source(ref cRGB);
					clsArray[y,x].Work(ref GrayBuf1);
					clsArray[y,x].ImageSize(cBMP1.Size);
					if(thArray[y,x]!=null) thArray[y,x]=null;
					thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].GrayScaleB));
				}
			}
			for(y=0;y<THdiv;y++){
				for(x=0;x<THdiv;x++){
					thArray[y,x].Start();
				}
			}
			WaitComplete(THdiv, ref clsArray, ref thArray);
			for(y=0;y<THdiv;y++){
				for(x=0;x<THdiv;x++){
					thArray[y,x].Abort();
				}
			}
			TS=MT.GetMilliTime()-TS;
			Console.WriteLine("◆Median.GrayScaleB ("+TS.ToString("#,##0")+"ms)");

			//メディアンフィルタ
			TS=MT.GetMilliTime();
			stRGB[,]	G=new stRGB[cBMP1.Height, cBMP1.Width];
			for(y=0;y<THdiv;y++){
				for(x=0;x<THdiv;x++){
					clsArray[y,x].Work(ref G);
					if(thArray[y,x]!=null) thArray[y,x]=null;
					// Reuses the same workers, which keep their rectangle, source, gray buffer and
					// offsets from the first pass and now get G as output.
					thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].Median));
				}
			}
			for(y=0;y<THdiv;y++){
				for(x=0;x<THdiv;x++){
					thArray[y,x].Start();
				}
			}
			WaitComplete(THdiv, ref clsArray, ref thArray);
			for(y=0;y<THdiv;y++){
				for(x=0;x<THdiv;x++){
					thArray[y,x].Abort();
					thArray[y,x]=null;
					clsArray[y,x]=null;
				}
			}
			UnsafeCopy(G, cRGB);
			TS=MT.GetMilliTime()-TS;
			Console.WriteLine("◆Median.Median ("+TS.ToString("#,##0")+"ms)");
			G=null;
			//メインを戻す
			clsArray =null;
			thArray=null;
		}

		/// <summary>
		/// Each worker counts its own tile. The counts are added bin by bin into mHistGram, and the
		/// largest is stored in mHstMax.
		/// </summary>
		void thHistGram(ref Rectangle[,] rect, int THdiv){
			Thread[,]		thArray=new Thread[THdiv, THdiv];
			clsThread[,]	clsArray=new clsThread[THdiv, THdiv];
			int	x, y;
			for(y=0;y<THdiv;y++)
				for(x=0;x<THdiv;x++){
					clsArray[y,x]=new clsThread();
					clsArray[y,x].Rect(rect[y,x]);
					clsArray[y,x].Source(ref cRGB);
					if(thArray[y,x]!=null) thArray[y,x]=null;
					thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].HistGram));
				}
			for(y=0;y<THdiv;y++)
				for(x=0;x<THdiv;x++)
					thArray[y,x].Start();
			WaitComplete(THdiv, ref clsArray, ref thArray);
			for(y=0;y<THdiv;y++)
				for(x=0;x<THdiv;x++)
					thArray[y,x].Abort();

			//それぞれの足し算の値を合計する
			for(int i=0; i<256; i++){
				// Cleared first because mHistGram is reused from call to call.
				mHistGram[i].G=mHistGram[i].R=mHistGram[i].B=0;
			}
			int X,Y,I;
			for(Y=0; Y<THdiv; Y++)
				for(X=0; X<THdiv; X++){
					for(I=0; I<256; I++){
						mHistGram[I]+=clsArray[Y,X].HistSum[I];
					}
					thArray[Y,X]=null;
					clsArray[Y,X]=null;
				}

			HistMax();
			//メインを戻す
			clsArray =null;
			thArray=null;
		}
		/// <summary>
		/// Largest single bin over all three channels, or 0 for an empty histogram.
		/// </summary>
		void HistMax(){
			mHstMax=0;
			for(int i=0; i<256; i++){
				if(mHstMax<mHistGram[i].R)mHstMax=mHistGram[i].R;
				if(mHstMax<mHistGram[i].G)mHstMax=mHistGram[i].G;
				if(mHstMax<mHistGram[i].B)mHstMax=mHistGram[i].B;
			}
		}
		/// <summary>
		/// Threaded comparison blend. Gray levels of both images go into GrayBuf1 and GrayBuf2,
		/// then each tile keeps the first image's pixel or takes the second's. The tiles cover only
		/// the area both images share.
		/// </summary>
		stRGB[,] thImageComparison(ref Rectangle[,] rect, int THdiv, enBlendMode MDE){
			Thread[,]	thArray=new Thread[THdiv, THdiv];
			clsThread[,]	clsArray=new clsThread[THdiv, THdiv];
			int	x, y;

			// Re-cuts the tiles to the shared size, replacing the caller's rect grid; a 300×200
			// image and a 250×400 image give 250×200.
			Size	siz=new Size(0,0);
			siz.Width=cBMP1.Width;
			if(siz.Width>cBMP2.Width)siz.Width=cBMP2.Width;
			siz.Height=cBMP1.Height;
			if(siz.Height>cBMP2.Height)siz.Height=cBMP2.Height;
			DividArea(THdiv, ref rect, siz);

			GrayBuf1=new byte[cBMP1.Height, cBMP1.Width];
			for(y=0;y<THdiv;y++)
				for(x=0;x<THdiv;x++){
					clsArray[y,x]=new clsThread();
					clsArray[y,x].Rect(rect[y,x]);
					clsArray[y,x].Work(ref GrayBuf1);
					clsArray[y,x].Source(ref cRGB1);
					if(thArray[y,x]!=null) thArray[y,x]=null;
					thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].GrayScaleB));
				}
			for(y=0;y<THdiv;y++)
				for(x=0;x<THdiv;x++)
					thArray[y,x].Start();
			WaitComplete(THdiv, ref clsArray, ref thArray);
			for(y=0;y<THdiv;y++)
				for(x=0;x<THdiv;x++)
					thArray[y,x].Abort();

			GrayBuf2=new byte[cBMP2.Height, cBMP2.Width];
			for(y=0;y<THdiv;y++)
				for(x=0;x<THdiv;x++){
					clsArray[y,x]=new clsThread();
					clsArray[y,x].Rect(rect[y,x]);
					clsArray[y,x].Work(ref GrayBuf2);
					clsArray[y,x].Source(ref cRGB2);
					if(thArray[y,x]!=null) thArray[y,x]=null;
					thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].GrayScaleB));
				}
			for(y=0;y<THdiv;y++)
				for(x=0;x<THdiv;x++)
					thArray[y,x].Start();
			WaitComplete(THdiv, ref clsArray, ref thArray);
			for(y=0;y<THdiv;y++)
				for(x=0;x<THdiv;x++)
					thArray[y,x].Abort();

			// Same workers, now given both gray buffers and both colour grids for the comparison
			// pass.
			for(y=0;y<THdiv;y++){
				for(x=0;x<THdiv;x++){
					clsArray[y,x].Rect(rect[y,x]);
					clsArray[y,x].Work(ref GrayBuf1, ref GrayBuf2);
					clsArray[y,x].Source(ref cRGB1, ref cRGB2);
					if(thArray[y,x]!=null) thArray[y,x]=null;
					switch(MDE){
					case enBlendMode.CompBrightness:
						thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].ImageCompBrightness));
						break;
					case enBlendMode.CompDarkness:
						thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].ImageCompDarkness));
						break;
					}
				}
			}

			for(y=0;y<THdiv;y++)
				for(x=0;x<THdiv;x++)
					thArray[y,x].Start();

			WaitComplete(THdiv, ref clsArray, ref thArray);
			for(y=0;y<THdiv;y++)
				for(x=0;x<THdiv;x++){
					thArray[y,x].Abort();
					thArray[y,x]=null;
					clsArray[y,x]=null;
				}

			GrayBuf1=GrayBuf2=null;
			//メインを戻す
			clsArray =null;
			thArray=null;
			return(cRGB1);
		}
		/// <summary>
		/// Threaded arithmetic blend over the area both images share; every mode writes into cRGB1,
		/// which is returned.
		/// </summary>
		stRGB[,] thImage_Blend(ref Rectangle[,] rect, int THdiv, enBlendMode MDE){
			Thread[,]	thArray=new Thread[THdiv, THdiv];
			clsThread[,]	clsArray=new clsThread[THdiv, THdiv];
			int	x, y;

			Size	siz=new Size(0,0);
			siz.Width=cBMP1.Width;
			if(siz.Width>cBMP2.Width)siz.Width=cBMP2.Width;
			siz.Height=cBMP1.Height;
			if(siz.Height>cBMP2.Height)siz.Height=cBMP2.Height;
			DividArea(THdiv, ref rect, siz);

			for(y=0;y<THdiv;y++){
				for(x=0;x<THdiv;x++){
					clsArray[y,x]=new clsThread();
					clsArray[y,x].Rect(rect[y,x]);
					clsArray[y,x].Source(ref cRGB1, ref cRGB2);
					if(thArray[y,x]!=null) thArray[y,x]=null;
					switch(MDE){
					case enBlendMode.Minus:
						thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].ImageCompMinus));
						break;
					case enBlendMode.Plus:
						clsArray[y,x].Work(ref cRGB16);
						thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].ImageCompPlus));
						break;
					case enBlendMode.Average:
						thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].ImageCompAverage));
						break;
					case enBlendMode.Multiplication:
						thArray[y,x]=new Thread(new ThreadStart(clsArray[y,x].ImageCompMul));
						break;
					}
				}
			}

			for(y=0;y<THdiv;y++)
				for(x=0;x<THdiv;x++)
					thArray[y,x].Start();

			WaitComplete(THdiv, ref clsArray, ref thArray);
			for(y=0;y<THdiv;y++)
				for(x=0;x<THdiv;x++){
					thArray[y,x].Abort();
					thArray[y,x]=null;
					clsArray[y,x]=null;
				}

			//メインを戻す
			clsArray=null;
			thArray=null;
			cRGB16=null;
			return(cRGB1);
		}
//------------------------------
		void InitPos9(){
			// Offsets in row order: index 0 is (−1,−1), index 4 is the centre (0,0) and index 8 is
			// (1,1).
			int	X,Y,i;
			i=0;
			for(Y=-1; Y<=1; Y++)
				for(X=-1; X<=1; X++){
					Pos9[i].P.X=P9[i].X=X;
					Pos9[i].P.Y=P9[i].Y=Y;
					i++;
				}
		}
		/// <summary>
		/// Converts to gray, then redraws the bitmap onto itself with a GDI+ threshold of Coef/255,
		/// which sets each colour component to 0 or 255; a Coef of 128 puts the cut near the
		/// middle.
		/// </summary>
		public Bitmap BlackWhite(ref Bitmap BMP, byte Coef){
			if(BMP==null) return(null);
			//白黒変換をしてから閾値をつける
			GrayScale(ref BMP);
			ImageAttributes attr=new ImageAttributes();
			attr.SetThreshold(Coef/(float)255);

			Graphics	g=Graphics.FromImage(BMP);
			g.DrawImage(BMP, new Rectangle(0, 0,BMP.Width, BMP.Height), 0, 0,BMP.Width, BMP.Height,
				GraphicsUnit.Pixel, attr);
			g.Dispose();
			return(BMP);
		}
		/// <summary>
		/// Returns a new bitmap: a copy of BMP1 with BMP2 drawn over it at half alpha, stretched to
		/// BMP1's size. Neither input is changed.
		/// </summary>
		public Bitmap ImageCompMix(ref Bitmap BMP1,ref Bitmap BMP2){
			Bitmap		Img=new Bitmap((Image)BMP1);
			Graphics		g=Graphics.FromImage(Img);
			ColorMatrix	m=new ColorMatrix();
			m.Matrix00=1;
			m.Matrix11=1;
			m.Matrix22=1;
			// Matrix33 scales the alpha channel; the other diagonal entries of 1 keep the colours
			// as they are.
			m.Matrix33=0.5f;
			m.Matrix44=1;
			ImageAttributes attr=new ImageAttributes();
			attr.SetColorMatrix(m);

			Rectangle	r=new Rectangle(0, 0, Img.Width, Img.Height);
			g.DrawImage(BMP2, r, 0,0, BMP2.Width, BMP2.Height, GraphicsUnit.Pixel, attr);
			g.Dispose();
			return(Img);
		}

		/// <summary>
		/// Single-thread brightness comparison; gray levels come from the float weights, and only
		/// the area both images share is compared.
		/// </summary>
		stRGB[,] ImageCompBrightness(ref stRGB[,] RGB1,ref stRGB[,] RGB2, ref Bitmap BMP1,ref Bitmap BMP2){
			//グレー化したテーブルに変換して比較する
			byte[,]	B1=new byte[BMP1.Height, BMP1.Width];
			B1=GrayScale(ref RGB1, BMP1.Size);
			byte[,]	B2=new byte[BMP2.Height, BMP2.Width];
			B2=GrayScale(ref RGB2, BMP2.Size);

			int X=BMP1.Width;
			if(X>BMP2.Width)X=BMP2.Width;
			int Y=BMP1.Height;
			if(Y>BMP2.Height)Y=BMP2.Height;

			for(int y=0;y<Y;y++)
				for(int x=0;x<X;x++){
					if(B1[y,x]<B2[y,x])RGB1[y,x]=RGB2[y,x];
				}
			return(RGB1);
		}
		stRGB[,] ImageCompDarkness(ref stRGB[,] RGB1, ref stRGB[,] RGB2, ref Bitmap BMP1,ref Bitmap BMP2){
			byte[,]	B1=new byte[BMP1.Height, BMP1.Width];
			B1=GrayScale(ref RGB1, BMP1.Size);
			byte[,]	B2=new byte[BMP2.Height, BMP2.Width];
			B2=GrayScale(ref RGB2, BMP2.Size);

			int X=BMP1.Width;
			if(X>BMP2.Width)X=BMP2.Width;
			int Y=BMP1.Height;
			if(Y>BMP2.Height)Y=BMP2.Height;

			for(int y=0;y<Y;y++)
				for(int x=0;x<X;x++){
					if(B1[y,x]>B2[y,x])RGB1[y,x]=RGB2[y,x];
				}
			return(RGB1);
		}

		/// <summary>
		/// Works over the shared area only; pixels of the first image outside it keep their values.
		/// </summary>
		stRGB[,] ImageCompMinus(ref stRGB[,] RGB1, ref stRGB[,] RGB2, ref Bitmap BMP1,ref Bitmap BMP2){
			int x,y;
			int X=BMP1.Width;
			if(X>BMP2.Width)X=BMP2.Width;
			int Y=BMP1.Height;
			if(Y>BMP2.Height)Y=BMP2.Height;
			for(y=0;y<Y;y++)
				for(x=0;x<X;x++){
					RGB1[y,x].R=(byte)Math.Abs(RGB1[y,x].R-RGB2[y,x].R);
					RGB1[y,x].G=(byte)Math.Abs(RGB1[y,x].G-RGB2[y,x].G);
					RGB1[y,x].B=(byte)Math.Abs(RGB1[y,x].B-RGB2[y,x].B);
				}
			return(RGB1);
		}
		stRGB[,] ImageCompMul(ref stRGB[,] RGB1, ref stRGB[,] RGB2, ref Bitmap BMP1,ref Bitmap BMP2){
			int X=BMP1.Width;
			if(X>BMP2.Width)X=BMP2.Width;
			int Y=BMP1.Height;
			if(Y>BMP2.Height)Y=BMP2.Height;

			for(int y=0;y<Y;y++)for(int x=0;x<X;x++){
				RGB1[y,x].R=(byte)(RGB1[y,x].R*RGB2[y,x].R / (float)255);
				RGB1[y,x].G=(byte)(RGB1[y,x].G*RGB2[y,x].G / (float)255);
				RGB1[y,x].B=(byte)(RGB1[y,x].B*RGB2[y,x].B / (float)255);
			}
			return(RGB1);
		}
		stRGB[,] ImageCompAverage(ref stRGB[,] RGB1, ref stRGB[,] RGB2, ref Bitmap BMP1,ref Bitmap BMP2){
			int X=BMP1.Width;
			if(X>BMP2.Width)X=BMP2.Width;
			int Y=BMP1.Height;
			if(Y>BMP2.Height)Y=BMP2.Height;

			for(int y=0;y<Y;y++)for(int x=0;x<X;x++){
				RGB1[y,x].R=(byte)((RGB1[y,x].R+RGB2[y,x].R) >> 1);
				RGB1[y,x].G=(byte)((RGB1[y,x].G+RGB2[y,x].G) >> 1);
				RGB1[y,x].B=(byte)((RGB1[y,x].B+RGB2[y,x].B) >> 1);
			}
			return(RGB1);
		}
		/// <summary>
		/// Runs the worker's two-pass Plus on the caller's thread over the shared area, with a
		/// 16-bit buffer of that size.
		/// </summary>
		stRGB[,] ImageCompPlus(ref stRGB[,] RGB1, ref stRGB[,] RGB2, ref Bitmap BMP1,ref Bitmap BMP2){
			int X=BMP1.Width;
			if(X>BMP2.Width)X=BMP2.Width;
			int Y=BMP1.Height;
			if(Y>BMP2.Height)Y=BMP2.Height;
			stRGB16[,]	W16=new stRGB16[Y, X];
			clsThread	T=Whole(new Size(X, Y));
			T.Source(ref RGB1, ref RGB2);
			T.Work(ref W16);
			T.ImageCompPlus();
			return(RGB1);
		}
//----------------------
		stRGB[,] Brightness(ref stRGB[,] SRC){
			// Single-thread contrast stretch: finds the lowest and highest channel value over the
			// image, then maps that range onto 0..255 the same way thBrightness does, writing each
			// half's time to the console.
			double	TS=MT.GetMilliTime();
			int		x, y;
			float	W;
			byte	Bmax=0, Bmin=255;
			byte[]	wBUF=new byte[256];

			for(y=0;y<cBMP1.Height;y++)for(x=0;x<cBMP1.Width;x++){
				wBUF[SRC[y,x].R]=wBUF[SRC[y,x].G]=wBUF[SRC[y,x].B]=1;
			}

			for(y=0;y<256;y++){
				if(wBUF[y]==1){
					Bmin=(byte)y;
					break;
				}
			}
			for(y=255;y>=0;y--){
				if(wBUF[y]==1){
					Bmax=(byte)y;
					break;
				}
			}

			//詳細に倍率を算出する
			W=(Bmax>Bmin)?(float)255/(Bmax-Bmin):1;
			float	X=W*(Bmax-Bmin);
			if(X>255) W=W/(X/255);
			TS=MT.GetMilliTime()-TS;
			Console.Write("Single ");
			Console.WriteLine(TS);

			//明暗補正をする

			TS=MT.GetMilliTime();
			// Skipped when W×10000 truncates to 10000.
			if((int)(W*10000)!=10000){
				for(y=0;y<cBMP1.Height;y++)
					for(x=0;x<cBMP1.Width;x++){
					SRC[y,x].R=(byte)((SRC[y,x].R-Bmin)*W);
					SRC[y,x].G=(byte)((SRC[y,x].G-Bmin)*W);
					SRC[y,x].B=(byte)((SRC[y,x].B-Bmin)*W);
				}
			}
			TS=MT.GetMilliTime()-TS;
			Console.Write("Single ");
			Console.WriteLine(TS);
			return(SRC);
		}
		/// <summary>
		/// Gray level per pixel from the float weights rather than the GrayK table, so white comes
		/// out near 255 here, where the table gives 254.
		/// </summary>
		byte[,] GrayScale(ref stRGB[,] SRC, Size siz){
			byte[,]		DST=new byte[siz.Height, siz.Width];
			for(int y=0; y<siz.Height; y++)
				for(int x=0; x<siz.Width; x++){
					DST[y,x]=(byte)(SRC[y,x].R* BRK + SRC[y,x].G* BGK + SRC[y,x].B* BBK);
				}
			return(DST);
		}
		stRGB[,] GrayScale(ref stRGB[,] SRC){
			//モノクロテーブルで変換する
			for(int y=0; y<cBMP1.Height; y++)
				for(int x=0; x<cBMP1.Width; x++){
					SRC[y,x].R=SRC[y,x].G=SRC[y,x].B=(byte)(
						GrayK[SRC[y,x].R].R+
						GrayK[SRC[y,x].G].G+
						GrayK[SRC[y,x].B].B);
				}

			return(SRC);
		}
		stRGB[,] ColorDepth(ref stRGB[,] RGB){
			double TS=MT.GetMilliTime();
			TS=MT.GetMilliTime()-TS;
			Console.WriteLine("ColorDepth("+TS.ToString()+ ")");

			//テーブルで変換する
			for(int y=0; y<cBMP1.Height; y++)
				for(int x=0; x<cBMP1.Width; x++){
					RGB[y,x].R=(byte)DepthK[RGB[y,x].R];
					RGB[y,x].G=(byte)DepthK[RGB[y,x].G];
					RGB[y,x].B=(byte)DepthK[RGB[y,x].B];
				}
			return(RGB);
		}
		/// <summary>
		/// The bitwise complement turns each value v into 255 − v.
		/// </summary>
		stRGB[,] Inverse(ref stRGB[,] RGB, Size siz){
			for(int y=0; y<siz.Height; y++){
				for(int x=0; x<siz.Width; x++){
						RGB[y,x].R=(byte)~RGB[y,x].R;
						RGB[y,x].G=(byte)~RGB[y,x].G;
						RGB[y,x].B=(byte)~RGB[y,x].B;
					}
				}
			return(RGB);
		}
		/// <summary>
		/// Writes into a fresh grid and copies it back over RGB byte for byte, so the caller's grid
		/// holds the result and its one-pixel border becomes zero.
		/// </summary>
		stRGB[,] Laplacian5(ref stRGB[,] RGB, Size siz){
			stRGB[,]	DST=new stRGB[siz.Height, siz.Width];
			for(int y=1; y<siz.Height-1; y++){
				for(int x=1; x<siz.Width-1; x++){
						DST[y,x]=Laplacian5(ref RGB, x,y);
					}
				}
			UnsafeCopy(ref DST[0,0] , ref RGB[0,0], RGB.Length*Marshal.SizeOf(RGB[0,0]));
			return(RGB);
		}
		/// <summary>
		/// One clsThread over the whole of siz, for the single-thread counterparts that run its
		/// methods on the caller's thread.
		/// </summary>
		clsThread Whole(Size siz){
			clsThread	T=new clsThread();
			T.Rect(new Rectangle(new Point(0,0), siz));
			T.ImageSize(siz);
			return(T);
		}
		/// <summary>
		/// Runs the worker's Average on this thread over the whole image, then copies the blurred
		/// grid over RGB; the outer border, which TrimArea leaves out, becomes zero.
		/// </summary>
		stRGB[,] Average(ref stRGB[,] RGB, Size siz){
			stRGB[,]	DST=new stRGB[siz.Height, siz.Width];
			clsThread	T=Whole(siz);
			T.Source(ref RGB);
			T.Work(ref DST);
			T.Pos(ref Pos9, ref P9);
			T.Average();
			UnsafeCopy(DST, RGB);
			return(RGB);
		}
		void HistGram(ref stRGB[,] RGB, Size siz){
			clsThread	T=Whole(siz);
			T.Source(ref RGB);
			T.HistGram();
			// Copied into the library's own array, which HistGram hands out, as thHistGram does.
			T.HistSum.CopyTo(mHistGram, 0);
			HistMax();
		}
		/// <summary>
		/// Same four-neighbour sum as the worker's version, but it returns a new value instead of
		/// writing through a reference.
		/// </summary>
		stRGB Laplacian5(ref stRGB[,] RGB,int x, int y){
			int	SumR;
			int	SumG;
			int	SumB;
			stRGB	res=new stRGB();
			//左
			SumR=RGB[y,x-1].R;
			SumG=RGB[y,x-1].G;
			SumB=RGB[y,x-1].B;
			//上
			SumR+=RGB[y-1,x].R;
			SumG+=RGB[y-1,x].G;
			SumB+=RGB[y-1,x].B;
			//中心(－4倍)
			SumR+=RGB[y,x].R*(-4);
			SumG+=RGB[y,x].G*(-4);
			SumB+=RGB[y,x].B*(-4);
			//下
			SumR+=RGB[y+1,x].R;
			SumG+=RGB[y+1,x].G;
			SumB+=RGB[y+1,x].B;
			//右
			SumR+=RGB[y,x+1].R;
			SumG+=RGB[y,x+1].G;
			SumB+=RGB[y,x+1].B;

			res.R= (byte)SumR;
			res.G= (byte)SumG;
			res.B= (byte)SumB;
			return(res);
		}
		stRGB[,] Laplacian9(ref stRGB[,] RGB, Size siz){
			stRGB[,]	DST=new stRGB[siz.Height, siz.Width];
			for(int y=1; y<siz.Height-1; y++){
				for(int x=1; x<siz.Width-1; x++){
						DST[y,x]=Laplacian9(ref RGB, x,y);
					}
				}
			UnsafeCopy(ref DST[0,0] , ref RGB[0,0], RGB.Length*Marshal.SizeOf(RGB[0,0]));
			return(RGB);
		}
		stRGB Laplacian9(ref stRGB[,] RGB,int x, int y){
			int	SumR;
			int	SumG;
			int	SumB;
			stRGB	res=new stRGB();
			//左上
			SumR=RGB[y-1,x-1].R;
			SumG=RGB[y-1,x-1].G;
			SumB=RGB[y-1,x-1].B;
			//上
			SumR+=RGB[y-1,x].R;
			SumG+=RGB[y-1,x].G;
			SumB+=RGB[y-1,x].B;
			//右上
			SumR+=RGB[y-1,x+1].R;
			SumG+=RGB[y-1,x+1].G;
			SumB+=RGB[y-1,x+1].B;

			//左
			SumR+=RGB[y,x-1].R;
			SumG+=RGB[y,x-1].G;
			SumB+=RGB[y,x-1].B;
			//中心(－8倍)
			SumR+=RGB[y,x].R*(-8);
			SumG+=RGB[y,x].G*(-8);
			SumB+=RGB[y,x].B*(-8);
			//右
			SumR+=RGB[y,x+1].R;
			SumG+=RGB[y,x+1].G;
			SumB+=RGB[y,x+1].B;

			//左下
			SumR+=RGB[y+1,x-1].R;
			SumG+=RGB[y+1,x-1].G;
			SumB+=RGB[y+1,x-1].B;
			//下
			SumR+=RGB[y+1,x].R;
			SumG+=RGB[y+1,x].G;
			SumB+=RGB[y+1,x].B;
			//右下
			SumR+=RGB[y+1,x+1].R;
			SumG+=RGB[y+1,x+1].G;
			SumB+=RGB[y+1,x+1].B;

			res.R= (byte)SumR;
			res.G= (byte)SumG;
			res.B= (byte)SumB;
			return(res);
		}
		/// <summary>
		/// Single-thread median with its own offset table. It returns a new grid and also points
		/// RGB at it, and the result's one-pixel border stays zero.
		/// </summary>
		stRGB[,] Median(ref stRGB[,] RGB, ref byte[,] GRY){
			//9値を集める
			//バブルでソートする
			int	x,y,i,j,k;
			stPOS	tp;
			stRGB[,] D=new stRGB[cBMP1.Height, cBMP1.Width];
			stPOS[]	PosArray=new stPOS[9];
			i=0;
			for(y=-1;y<=1;y++){
				for(x=-1;x<=1;x++){
					PosArray[i].P.X=x;
					PosArray[i].P.Y=y;
					i++;
				}
			}
			for(y=1;y<cBMP1.Height-1;y++)
				for(x=1;x<cBMP1.Width-1;x++){
					for(i=0;i<9;i++){
						PosArray[i].Gry=GRY[y+PosArray[i].P.Y, x+PosArray[i].P.X];
					}
					for(j=0;j<5;j++){
						for(k=j+1;k<9;k++){
							if(PosArray[j].Gry>PosArray[k].Gry){
								tp=PosArray[j];
								PosArray[j]=PosArray[k];
								PosArray[k]=tp;
							}
						}
					}
					// Copies the colour pixel whose gray value ranked fifth of nine.
					D[y,x]=RGB[y +PosArray[4].P.Y, x+PosArray[4].P.X];

				}
			PosArray=null;
			RGB=D;
			return(D);
		}
		/// <summary>
		/// Linear interpolation by the fractional part of position: y0=10, y1=20 and a position of
		/// 3.25 give 12.5. For negative positions the fraction is negative too, since the int cast
		/// truncates toward zero.
		/// </summary>
		private static double LinearFunction(double y1, double y0, double position) {
			try {
				return(y1 - y0) * (position - (int)position) + y0;
			} catch {
				return Double.NaN;
			}
		}

		/// <summary>
		/// Copies siz bytes between two managed locations, both pinned with fixed so the collector
		/// cannot move them mid-copy. Passing a grid's first element moves the whole array, because
		/// a rectangular array stores its elements contiguously.
		/// </summary>
		unsafe static void UnsafeCopy(ref stRGB SRC, ref stRGB DST, int siz){
			void *Dest;
			void *Src;
			fixed(stRGB * ps=&SRC){
				Src=ps;
				fixed(stRGB * pd=&DST){
					Dest=pd;
					MoveMemory(Dest, Src, siz);
				}
			}
		}
		/// <summary>
		/// Copies from a pinned grid to unmanaged memory, such as a locked bitmap's Scan0.
		/// </summary>
		unsafe static void UnsafeCopy(ref stRGB SRC, IntPtr DST, int siz){
			void *Dest;
			void *Src;
			Dest=(void*)DST;
			fixed(stRGB * ps=&SRC){
				Src=ps;
				MoveMemory(Dest, Src, siz);
			}
		}
		unsafe static void UnsafeCopy(IntPtr SRC, ref stRGB DST, int siz){
			void *Dest;
			void *Src;
			Src=(void*)SRC;
			fixed(stRGB * pd=&DST){
				Dest=pd;
				MoveMemory(Dest, Src, siz);
			}
		}
		/// <summary>
		/// Copies one grid whole into another of the same size.
		/// </summary>
		static void UnsafeCopy(stRGB[,] SRC, stRGB[,] DST){
			UnsafeCopy(ref SRC[0,0], ref DST[0,0], SRC.Length*Marshal.SizeOf(SRC[0,0]));
		}
		/// <summary>
		/// Copies siz bytes from a byte location into an stRGB location; siz counts bytes, not
		/// pixels.
		/// </summary>
		unsafe static void UnsafeCopy(ref byte SRC, ref stRGB DST, int siz){
			void *Dest;
			void *Src;
			fixed(byte * ps=&SRC){
				Src=ps;
				fixed(stRGB * pd=&DST){
					Dest=pd;
					MoveMemory(Dest, Src, siz);
				}
			}
		}

	}
}
