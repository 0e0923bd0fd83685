/*
 * Holds a row-major RGB image with 3 bytes per pixel and prepares label crops for OCR. Crop and
 * bilinear Resize produce new images, and Pgm encodes luminance as binary PGM. The PrepareLabel
 * variants find the bright, grey text band near the top of a tile, render it dark on white,
 * upscale it and pad every side with 24 white pixels. PrepareLabel draws a hard mask,
 * PrepareSoftLabel shades ink by brightness, and PrepareTightLabel locates the band from an
 * expected text height. When no band is found, each returns a 1×1 white image.
 */
using System;
using System.Text;
using System.Linq;
using System.Drawing;

namespace StashLens.Recognition
{
    public sealed class PixelImage
    {
        public PixelImage(int width, int height, byte[] rgb)
        {
            Width = width;
            Height = height;
            // checked makes an overflowing size throw instead of wrapping to a small length.
            if (rgb.Length != checked(width * height * 3)) throw new ArgumentException("Invalid RGB buffer");
            Rgb = rgb;
        }
        public int Width { get; }
        public int Height { get; }
        public byte[] Rgb { get; }
        /// <summary>
        /// Integer-weighted luminance in 0..255; white (255,255,255) gives 255000/1000 = 255.
        /// Coordinates are not bounds-checked.
        /// </summary>
        public int Luma(int x,int y){ int i=(y*Width+x)*3; return (Rgb[i]*299+Rgb[i+1]*587+Rgb[i+2]*114)/1000; }
        public PixelImage Crop(Rectangle rect)
        {
            // Right and Bottom are exclusive, so a rectangle may end exactly at Width or Height.
            if (rect.Width <= 0 || rect.Height <= 0 || rect.Left < 0 || rect.Top < 0 || rect.Right > Width || rect.Bottom > Height) throw new ArgumentOutOfRangeException(nameof(rect));
            var data=new byte[rect.Width*rect.Height*3];
            for(int y=0;y<rect.Height;y++) Array.Copy(Rgb,((rect.Y+y)*Width+rect.X)*3,data,y*rect.Width*3,rect.Width*3);
            return new PixelImage(rect.Width,rect.Height,data);
        }
        /// <summary>
        /// Bilinear resampling with pixel centres aligned. Halving a width of 4 maps x=0 to sx=0.5,
        /// an equal blend of columns 0 and 1.
        /// </summary>
        public PixelImage Resize(int width,int height)
        {
            var data=new byte[width*height*3];
            for(int y=0;y<height;y++)
            {
                for(int x=0;x<width;x++)
                {
                    double sx=Math.Clamp((x+0.5)*Width/width-0.5,0,Width-1), sy=Math.Clamp((y+0.5)*Height/height-0.5,0,Height-1);
                    // At the last row or column the neighbour is clamped to itself.
                    int x0=(int)sx,y0=(int)sy,x1=Math.Min(Width-1,x0+1),y1=Math.Min(Height-1,y0+1); double fx=sx-x0, fy=sy-y0;
                    for(int c=0;c<3;c++)
                    {
                        double v=Rgb[(y0*Width+x0)*3+c]*(1-fx)*(1-fy)+Rgb[(y0*Width+x1)*3+c]*fx*(1-fy)+Rgb[(y1*Width+x0)*3+c]*(1-fx)*fy+Rgb[(y1*Width+x1)*3+c]*fx*fy;
                        // The four weights sum to 1, so the rounded value stays within 0..255.
                        data[(y*width+x)*3+c]=(byte)Math.Round(v);
                    }
                }
            }
            return new PixelImage(width,height,data);
        }
        public byte[] Pgm()
        {
            byte[] header=Encoding.ASCII.GetBytes($"P5\n{Width} {Height}\n255\n");
            var data=new byte[header.Length+Width*Height];
            header.CopyTo(data,0);
            // One luma byte per pixel follows the "P5" header, in row order.
            for(int y=0;y<Height;y++) for(int x=0;x<Width;x++) data[header.Length+y*Width+x]=(byte)Luma(x,y);
            return data;
        }
        /// <summary>
        /// Hard black-on-white mask at scale 6; the background value only affects the shaded path.
        /// </summary>
        public static PixelImage PrepareLabel(PixelImage tile,int cutoff,int minimumRowPixels=2)
            => PrepareLabelCore(tile,cutoff,minimumRowPixels,false,6,30);
        /// <summary>
        /// Uses a fixed brightness cutoff of 80 and accepts rows with a single ink pixel.
        /// </summary>
        public static PixelImage PrepareSoftLabel(PixelImage tile,int scale=4,int background=30)
        {
            if(scale<1||scale>12||background<0||background>=220) throw new ArgumentOutOfRangeException(nameof(scale));
            return PrepareLabelCore(tile,80,1,true,scale,background);
        }
        public static PixelImage PrepareTightLabel(PixelImage tile, int scale = 4, int background = 30, int nativeHeight = 8)
        {
            if (scale < 1 || scale > 12 || background < 0 || background >= 220) throw new ArgumentOutOfRangeException(nameof(scale));
            if (nativeHeight < 8 || nativeHeight > 10) throw new ArgumentOutOfRangeException(nameof(nativeHeight));
            // Ink is a pixel brighter than 80 whose channel spread is at most 45, which means
            // near-grey.
            bool Ink(int x, int y) => tile.Luma(x,y)>80 && Math.Max(tile.Rgb[(y*tile.Width+x)*3],Math.Max(tile.Rgb[(y*tile.Width+x)*3+1],tile.Rgb[(y*tile.Width+x)*3+2]))
                - Math.Min(tile.Rgb[(y*tile.Width+x)*3],Math.Min(tile.Rgb[(y*tile.Width+x)*3+1],tile.Rgb[(y*tile.Width+x)*3+2])) <= 45;
            // Expected glyph height scales nativeHeight from a 62-pixel tile. For nativeHeight 8,
            // a 62-pixel tile gives 8, a 124-pixel tile gives 16, and the floor is 5.
            int h = Math.Max(5,(int)Math.Round(tile.Height*nativeHeight/62.0));
            int top=-1;
            // The top is the first row from 1, within a quarter of the tile and within h+4 rows,
            // that has at least 3 ink pixels but covers less than 85% of the width.
            for(int y=1;y<Math.Min(tile.Height/4,h+4);y++)
            {
                int count=Enumerable.Range(1,tile.Width-1).Count(x=>Ink(x,y));
                if(count>=3&&count<tile.Width*0.85) { top=y; break; }
            }
            if(top<0||top+h>tile.Height) return new PixelImage(1,1,new byte[]{255,255,255});
            var runs = new System.Collections.Generic.List<(int Left,int Right)>();
            int left = -1;
            // Scans columns for runs of ink within the band; x == tile.Width counts as an empty
            // column and closes the last run.
            for(int x=1;x<=tile.Width;x++)
            {
                bool column=x<tile.Width&&Enumerable.Range(top,h).Any(y=>Ink(x,y));
                if(column&&left<0) left=x;
                if(!column&&left>=0)
                {
                    // A run is kept only if at least max(3, h/2) band rows contain ink, which is 4
                    // rows for h=8; this drops specks.
                    if (Enumerable.Range(top,h).Where(y=>Enumerable.Range(left,x-left).Any(xx=>Ink(xx,y))).ToArray().Length>=Math.Max(3,h/2)) runs.Add((left,x));
                    left=-1;
                }
            }
            if(runs.Count==0) return new PixelImage(1,1,new byte[]{255,255,255});
            // Spans from the first kept run to the last; columns between runs are filled with the
            // background value.
            int l=runs[0].Left,r=runs[^1].Right;
            var local=new byte[(r-l)*h*3];
            for(int y=0;y<h;y++) for(int x=l;x<r;x++)
                    for(int c=0;c<3;c++)
                        local[(y*(r-l)+x-l)*3+c]=runs.Any(run=>x>=run.Left&&x<run.Right)?tile.Rgb[((top+y)*tile.Width+x)*3+c]:(byte)background;
            int w=r-l;
            var soft=new byte[w*h*3];
            for(int y=0;y<h;y++)for(int x=0;x<w;x++)
            {
                int i=(y*w+x)*3, red=local[i],green=local[i+1],blue=local[i+2];
                double luma=(red*299+green*587+blue*114)/1000.0;
                // Grey pixels at background luma become 255 and those at 220 become 0. With
                // background 30, luma 125 gives 0.5, which rounds to 128. Coloured pixels become
                // white.
                byte glyph=Math.Max(red,Math.Max(green,blue))-Math.Min(red,Math.Min(green,blue))<=45
                    ? (byte)Math.Round(255*(1-Math.Clamp((luma-background)/(220.0-background),0,1))) : (byte)255;
                soft[i]=soft[i+1]=soft[i+2]=glyph;
            }
            var native=new PixelImage(w,h,soft).Resize(w*scale,h*scale);
            const int padding=24;
            var white=Enumerable.Repeat<byte>(255,(native.Width+padding*2)*(native.Height+padding*2)*3).ToArray();
            for(int y=0;y<native.Height;y++) Array.Copy(native.Rgb,y*native.Width*3,white,((y+padding)*(native.Width+padding*2)+padding)*3,native.Width*3);
            return new PixelImage(native.Width+padding*2,native.Height+padding*2,white);
        }
        private static PixelImage PrepareLabelCore(PixelImage tile,int cutoff,int minimumRowPixels,bool preserveAntialias,int scale,int background)
        {
            // The band is searched in the top 26% of the tile, between 12 rows and the full
            // height; a 62-pixel tile gives 16 rows.
            int searchHeight=Math.Min(tile.Height,Math.Max(12,(int)Math.Round(tile.Height*0.26)));
            bool[] mask = new bool[tile.Width * searchHeight];
            int minX=tile.Width,maxX=-1,minY=searchHeight,maxY=-1;
            for(int y=1;y<searchHeight;y++)for(int x=1;x<tile.Width;x++)
                {
                    int index=(y*tile.Width+x)*3, spread=Math.Max(tile.Rgb[index],Math.Max(tile.Rgb[index+1],tile.Rgb[index+2]))-Math.Min(tile.Rgb[index],Math.Min(tile.Rgb[index+1],tile.Rgb[index+2]));
                    if(tile.Luma(x,y)>cutoff&&spread<=45){ mask[y*tile.Width+x]=true; minX=Math.Min(minX,x); maxX=Math.Max(maxX,x); minY=Math.Min(minY,y); maxY=Math.Max(maxY,y); }
                }
            int bestStart=-1,bestEnd=-1,bestCount=0,currentStart=-1,currentCount=0;
            // Runs to searchHeight inclusive with a zero count, so a band touching the bottom
            // still closes. The chosen band has at least 3 rows and the most mask pixels; on a tie
            // the earlier band wins.
            for(int y=0;y<=searchHeight;y++)
            {
                int count=y<searchHeight?Enumerable.Range(0,tile.Width).Count(x=>mask[y*tile.Width+x]):0;
                if(count>=minimumRowPixels&&count<tile.Width*0.85)
                {
                    if(currentStart<0)currentStart=y;
                    currentCount+=count;
                }
                else if(currentStart>=0)
                {
                    if(y-currentStart>=3&&currentCount>bestCount){bestStart=currentStart;bestEnd=y-1;bestCount=currentCount;}
                    currentStart=-1;currentCount=0;
                }
            }
            // Select only the contiguous glyph band.
            minX=tile.Width;maxX=-1;minY=bestStart;maxY=bestEnd;
            if(bestStart<0)return new PixelImage(1,1,new byte[]{255,255,255});
            // Column extent comes only from mask pixels inside the chosen band.
            for(int y=minY;y<=maxY;y++) for(int x=1;x<tile.Width;x++)
                    if(mask[y*tile.Width+x]) { minX=Math.Min(minX,x); maxX=Math.Max(maxX,x); }
            if(maxX<minX)return new PixelImage(1,1,new byte[]{255,255,255});
            int w=maxX-minX+1,h=maxY-minY+1;
            var data=new byte[w*h*3];
            for(int y=0;y<h;y++)for(int x=0;x<w;x++)
                {
                    // Mask pixels become black (0) and all other pixels white.
                    byte value=(byte)(255-(mask[(y+minY)*tile.Width+x+minX]?255:0));
                    if(preserveAntialias)
                    {
                        int i=((y+minY)*tile.Width+x+minX)*3;
                        int spread=Math.Max(tile.Rgb[i],Math.Max(tile.Rgb[i+1],tile.Rgb[i+2]))-Math.Min(tile.Rgb[i],Math.Min(tile.Rgb[i+1],tile.Rgb[i+2]));
                        // The shaded path ignores the mask. Any grey pixel is shaded by luma, and
                        // pixels at or below background clamp to white.
                        double luma=Math.Clamp((tile.Luma(x+minX,y+minY)-background)/(220.0-background),0,1);
                        value=spread<=45?(byte)Math.Round(255*(1-luma)):(byte)255;
                    }
                    for(int c=0;c<3;c++)data[(y*w+x)*3+c]=value;
                }
            // The same upscale and 24-pixel white padding as the tight path.
            var native=new PixelImage(w,h,data).Resize(w*scale,h*scale);
            int padding=24,width=native.Width+padding*2,height=native.Height+padding*2;
            var white=Enumerable.Repeat<byte>(255,width*height*3).ToArray();
            for(int y=0;y<native.Height;y++)Array.Copy(native.Rgb,y*native.Width*3,white,((y+padding)*width+padding)*3,native.Width*3);
            return new PixelImage(width,height,white);
        }
    }
}
