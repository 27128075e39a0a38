/*
 * Resizes, fits, overlays and saves System.Drawing images. SaveImage is the file-to-file path:
 * GetImageFromFile loads a detached Bitmap copy, ScaleCutEx shrinks it into the size limit when
 * needed, and SaveQuality writes it as JPEG at quality 70 or as GIF. Ownership moves along that
 * path, because ScaleCutEx and SaveQuality dispose the image they receive, so callers must not
 * touch it afterwards. The other scaling methods return a new image and leave the input to the
 * caller.
 */
using System;
using System.Text;
using System.Drawing;
using System.IO;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace HouseClient
{
    public static class ImageDeal
    {
        /// <summary>
        /// en:This method is image zoom
        /// cn:此方法是对图片的进行缩放
        /// </summary>
        /// <param name="image">en:original image            cn:原始图片</param>
        /// <param name="size">en:the max zoom size        cn:缩放上限</param>
        /// <returns>en:Zoomed image       cn:缩放完的图片</returns>
        public static System.Drawing.Image Scale(System.Drawing.Image image, Size size)
        {
            // Stretches to exactly size.Width by size.Height without keeping the aspect ratio. The
            // result is a new image, separate from the input.
            return image.GetThumbnailImage(size.Width, size.Height, null, IntPtr.Zero);
        }

        /// <summary>
        /// en:This method is image zoom
        /// cn:此方法是对图片的进行缩放
        /// </summary>
        /// <param name="image">original image</param>
        /// <param name="multiple">zoom size(positive number enlarges, negative number shrinks)</param>
        /// <returns>zoomed image</returns>
        public static System.Drawing.Image Scale(System.Drawing.Image image, int multiple)
        {
            int width;
            int height;

            int m = Math.Abs(multiple);
            if (multiple == 0)
            {
                // Zero means no change and returns a copy, so the caller always gets a new image
                // that it must dispose separately from the input.
                return image.Clone() as System.Drawing.Image;
            }
            else if (multiple < 0)
            {
                // Integer division truncates, so an 800 by 600 image with multiple -3 becomes 266
                // by 200.
                width = image.Width / m;
                height = image.Height / m;
            }
            else
            {
                // With multiple 2, the same 800 by 600 image becomes 1600 by 1200.
                width = image.Width * m;
                height = image.Height * m;
            }

            return image.GetThumbnailImage(width, height, null, IntPtr.Zero);
        }

        /// <summary>
        ///  en:This method is by specifying the width and scaling the picture to high
        /// cn:此方法是通过指定宽度，把图片进行等比例缩小成高
        /// </summary>
        /// <param name="image">原始图片</param>
        /// <param name="width">图片宽度</param>
        /// <returns>图片</returns>
        public static System.Drawing.Image ScaleFixWidth(System.Drawing.Image image, int width)
        {
            int curWidth = width;
            int curHeight = 0;
            // Height follows the width ratio and is truncated: 800 by 600 with width 400 gives
            // multiple 0.5 and height 300. A width larger than the original enlarges the image the
            // same way.
            double multiple = (double)curWidth / (double)image.Width;
            curHeight = (int)(image.Height * multiple);

            System.Drawing.Image img = new Bitmap(curWidth, curHeight);
            using (System.Drawing.Graphics gpCur = System.Drawing.Graphics.FromImage(img))
            {
                gpCur.CompositingQuality = CompositingQuality.HighQuality;
                gpCur.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gpCur.SmoothingMode = SmoothingMode.HighQuality;
                gpCur.Clear(Color.Transparent);

                // The high-quality settings above apply to this draw, which resamples the whole
                // source into the new bitmap. The source image is not disposed.
                gpCur.DrawImage(image, new Rectangle(0, 0, curWidth, curHeight));
            }

            return img;
        }

        /// <summary>
        /// cn:此方法是通过指定高度，把图片进行等比例缩小成宽
        /// </summary>
        /// <param name="image">en:original image cn:原始图片</param>
        /// <param name="height">en:image height;cn:图片高度</param>
        /// <returns>en:image cn:图片</returns>
        public static System.Drawing.Image ScaleFixHeight(System.Drawing.Image image, int height)
        {
            int curWidth;
            int curHeight = height;
            // Width follows the height ratio: 800 by 600 with height 150 gives multiple 0.25 and
            // width 200.
            double multiple = (double)curHeight / (double)image.Height;
            curWidth = (int)(image.Width * multiple);
            System.Drawing.Image img = new Bitmap(curWidth, curHeight);
            using (System.Drawing.Graphics gpCur = System.Drawing.Graphics.FromImage(img))
            {
                gpCur.CompositingQuality = CompositingQuality.HighQuality;
                gpCur.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gpCur.SmoothingMode = SmoothingMode.HighQuality;
                gpCur.Clear(Color.Transparent);
                gpCur.DrawImage(image, new Rectangle(0, 0, curWidth, curHeight));
            }
            return img;
        }

        /// <summary>
        /// 根据路径，加载图片对象，然后生成缩略图并保存
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="maxWidth">最大宽度</param>
        /// <param name="maxHeight">最大高度</param>
        public static void SaveImage(string sourcePath, string newPath, int maxWidth, int maxHeight)
        {
            // GetImageFromFile yields null for a missing or undecodable file. In that case the
            // method returns silently and nothing is written to newPath.
            System.Drawing.Image image = ImageDeal.GetImageFromFile(sourcePath);
            if (image == null)
            {
                return;
            }
            // Only an image wider or taller than the limit is scaled; one inside both limits is
            // saved at its own size.
            if (image.Width > maxWidth || image.Height > maxHeight)
            {
                // ScaleCutEx disposes the loaded copy and returns a new in-memory bitmap.
                // SaveQuality therefore writes the scaled result through the JPEG encoder, even
                // when the source was a GIF.
                image = ImageDeal.ScaleCutEx(image, maxWidth, maxHeight);
            }
            else
            {
                // GetImageFromFile's copy has lost the file's format, so the image is read again
                // with it, and SaveQuality keeps a GIF a GIF.
                image.Dispose();
                image = System.Drawing.Image.FromStream(new MemoryStream(File.ReadAllBytes(sourcePath)));
            }
            // SaveQuality disposes the image in every case, including after a save error.
            SaveQuality(image, newPath, 70);
        }

        /// <summary>
        /// 剪切图片方法（用于保证图片在固定宽、高比例下完整显示）;
        /// </summary>

        /// <param name="img">图片对象</param>/// <param name="nWidth">缩略图宽度</param>
        /// <param name="nHeight">缩略图高度</param>
        public static System.Drawing.Image ScaleCutEx(System.Drawing.Image img, int nWidth, int nHeight)
        {
            //保留宽高   
            float fSaveWidth = nWidth;
            float fSaveHeigth = nHeight;

            //原始宽高   
            float fOriginalWidth = img.Width;
            float fOriginalHeigth = img.Height;

            //等比例缩放   
            float fScale = fOriginalWidth / fSaveWidth;
            // The image is fitted inside the box with its ratio kept, and the side with the larger
            // original-to-target ratio sets the scale. For 1200 by 800 into 600 by 600, the width
            // ratio 2 beats 1.33, giving 600 by 400. For 800 by 1200, the height ratio 2 wins,
            // giving 400 by 600. A smaller image is enlarged the same way.
            if (fScale > fOriginalHeigth / fSaveHeigth)
                fSaveHeigth = fOriginalHeigth / fScale;
            else
            {
                fScale = fOriginalHeigth / fSaveHeigth;
                fSaveWidth = fOriginalWidth / fScale;
            }

            // The casts truncate, so fractional sizes round down.
            int w = (int)(fSaveWidth);
            int h = (int)(fSaveHeigth);

            System.Drawing.Image bmp = new Bitmap(w, h);

            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp);
            g.InterpolationMode = InterpolationMode.Default;
            g.SmoothingMode = SmoothingMode.Default;
            //绘图      
            g.Clear(Color.Transparent);

            // Draws the whole source rectangle into the fitted size, so no part of the picture is
            // cut off.
            g.DrawImage(img,
            new System.Drawing.Rectangle(0, 0, w, h),
            new System.Drawing.Rectangle(0, 0, img.Width, img.Height),
            System.Drawing.GraphicsUnit.Pixel);

            // The input image is disposed here, so callers must not use it after this call.
            img.Dispose();

            g.Dispose();
            return bmp;
        }

        /// <summary>
        /// 给图片加水印
        /// </summary>
        /// <param name="img"></param>
        /// <param name="ps">位置</param>
        /// <param name="overimg">水印图片</param>
        /// <returns></returns>
        public static System.Drawing.Image DrawOverrideImage(System.Drawing.Image img, Rectangle ps, System.Drawing.Image overimg)
        {
            using (Graphics g = System.Drawing.Graphics.FromImage(img))
            {
                // Draws overimg onto img in place, stretched to ps, and returns the same img
                // instance. overimg stays owned by the caller.
                g.DrawImage(overimg, ps);
            }
            return img;
        }

        /// <summary>
        /// 对图片进行调整大小
        /// </summary>
        /// <param name="img"></param>
        /// <param name="width">此值会与原图比较，取大者</param>
        /// <param name="height">此值会与原图比较，取大者</param>
        /// <returns>Bitmap</returns>
        public static Bitmap ResizeImage(System.Drawing.Image img, int width, int height)
        {
            // Each side can only grow to the original size, never below it. For example, 300 by
            // 200 with 400 and 100 gives 400 by 200, stretched without keeping the ratio.
            if (img.Width > width) width = img.Width;
            if (img.Height > height) height = img.Height;
            Bitmap bmp = new Bitmap(width, height);
            using (Graphics gpCur = Graphics.FromImage(bmp))
            {
                gpCur.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gpCur.SmoothingMode = SmoothingMode.AntiAlias;
                gpCur.Clear(System.Drawing.Color.Transparent);

                gpCur.DrawImage(img,
                    new System.Drawing.Rectangle(0, 0, width, height),
                    new System.Drawing.Rectangle(0, 0, img.Width, img.Height),
                    System.Drawing.GraphicsUnit.Pixel);
            }
            return bmp;
        }


        /// <summary>
        /// 根据路径获取图片
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns>图片，失败时为null</returns>
        public static System.Drawing.Image GetImageFromFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                try
                {
                    using (System.Drawing.Image img = System.Drawing.Image.FromFile(filePath))
                    {
                        // Image.FromFile keeps the file open while the image lives. Copying into a
                        // new Bitmap and disposing the file-backed image releases the file. The
                        // copy no longer reports the file's format in RawFormat.
                        Bitmap bmp = new Bitmap(img);
                        img.Dispose();
                        return bmp;
                    }
                }
                catch
                {
                }
            }
            // Any load error, such as an unreadable or non-image file, is swallowed and ends here
            // with null, the same as a missing file.
            return null;
        }

        /// <summary>
        /// 保存图片
        /// </summary>
        /// <param name="image">图片</param>
        /// <param name="path">图片保存路径</param>
        /// <param name="lQuality">压缩质量比：1-100</param>
        public static void SaveQuality(System.Drawing.Image image, string path, long lQuality)
        {
            bool  isGif = false;
            // GIF is recognised by the image's RawFormat GUID, so only an image decoded from GIF
            // data takes this path; a bitmap created in memory does not.
            if (image.RawFormat.Guid.ToString() == ImageFormat.Gif.Guid.ToString())
            {
                isGif = true;
            }

            ImageCodecInfo myImageCodecInfo = null;
            if (!isGif)
            {
                ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
                foreach (ImageCodecInfo ici in codecs)
                {
                    // The JPEG encoder is chosen for every non-GIF image, whatever extension path
                    // has.
                    if (ici.MimeType == "image/jpeg")
                    {
                        myImageCodecInfo = ici;
                        break;
                    }
                }
            }
            // The quality parameter is passed only to the JPEG save; the GIF save does not use it.
            System.Drawing.Imaging.EncoderParameters myEncoderParameters = new System.Drawing.Imaging.EncoderParameters(1);
            myEncoderParameters.Param[0] =
                    new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, lQuality);
            try
            {
                if (isGif)
                {
                    // Image.Save with only a path encodes in the image's raw format, which here is
                    // GIF.
                    image.Save(path);
                }
                else
                {
                    image.Save(path, myImageCodecInfo, myEncoderParameters);
                }
            }
            catch (Exception ex)
            {
                // Save errors are logged and not rethrown, so the caller gets no sign of failure.
                LogManager.Error("ImageDeal.Save Error:" + path, ex);
            }
            finally
            {
                // Disposal happens after both success and failure, so the image passed in is
                // always unusable after this call.
                image.Dispose();
                myEncoderParameters.Dispose();
            }
        }
    }
}
