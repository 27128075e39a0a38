/*
 * Checks ImageDeal's scaling, overlay drawing and saving on plain one-colour bitmaps made by Draw.
 * The save test writes PNG and GIF sources to a temp folder, saves them through SaveImage, and
 * reads them back to check the size and format.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using HouseClient;
using Xunit;

namespace House.Tests
{
    public class ImageDealTests
    {
        private static Bitmap Draw(int width, int height, Color color)
        {
            // The bitmap is returned undisposed; the caller owns it.
            Bitmap bmp = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(color);
            }
            return bmp;
        }

        [Fact]
        public void ScalesFitsAndResizes()
        {
            // 1600×1200 fitted into 800×800 keeps the 4:3 ratio: the width limits, giving 800×600.
            Assert.Equal(new Size(800, 600), ImageDeal.ScaleCutEx(Draw(1600, 1200, Color.White), 800, 800).Size);
            // 600×1200 is tall, so the height limits: 1200 to 800 halves the width to 400.
            Assert.Equal(new Size(400, 800), ImageDeal.ScaleCutEx(Draw(600, 1200, Color.White), 800, 800).Size);
            using (Bitmap source = Draw(1600, 1200, Color.White))
            {
                Assert.Equal(new Size(400, 300), ImageDeal.ScaleFixWidth(source, 400).Size);
                Assert.Equal(new Size(400, 300), ImageDeal.ScaleFixHeight(source, 300).Size);
                // A negative factor divides: 1600 / 3 = 533.3, cut to 533, and 1200 / 3 = 400.
                Assert.Equal(new Size(533, 400), ImageDeal.Scale(source, -3).Size);
                Assert.Equal(new Size(3200, 2400), ImageDeal.Scale(source, 2).Size);
                // An explicit size is used as given, without keeping the ratio.
                Assert.Equal(new Size(100, 100), ImageDeal.Scale(source, new Size(100, 100)).Size);
            }
            Assert.Equal(new Size(400, 200), ImageDeal.ResizeImage(Draw(300, 200, Color.White), 400, 100).Size);
        }

        [Fact]
        public void DrawsTheOverlayWhereAsked()
        {
            Bitmap image = Draw(50, 50, Color.White);
            Image result = ImageDeal.DrawOverrideImage(image, new Rectangle(10, 10, 20, 20), Draw(20, 20, Color.Red));
            // The overlay is drawn into the image passed in, and that same instance is returned.
            Assert.Same(image, result);
            // The point (20,20) lies inside the 10–30 rectangle and turns red; (40,40) is outside
            // and stays white.
            Assert.Equal(Color.Red.ToArgb(), image.GetPixel(20, 20).ToArgb());
            Assert.Equal(Color.White.ToArgb(), image.GetPixel(40, 40).ToArgb());
        }

        [Fact]
        public void SavesWithinTheBoxAndKeepsGifs()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string large = Path.Combine(dir, "large.png");
            string small = Path.Combine(dir, "small.png");
            Draw(1600, 400, Color.Blue).Save(large, ImageFormat.Png);
            Draw(100, 50, Color.Blue).Save(small, ImageFormat.Png);

            // 1600×400 fitted into 800×800 becomes 800×200, and the file is saved as JPEG.
            ImageDeal.SaveImage(large, Path.Combine(dir, "large.jpg"), 800, 800);
            // An image already within the box keeps its 100×50 size.
            ImageDeal.SaveImage(small, Path.Combine(dir, "small.jpg"), 800, 800);
            using (Image saved = Image.FromFile(Path.Combine(dir, "large.jpg")))
            {
                Assert.Equal(ImageFormat.Jpeg, saved.RawFormat);
                Assert.Equal(new Size(800, 200), saved.Size);
            }
            Assert.Equal(new Size(100, 50), ImageDeal.GetImageFromFile(Path.Combine(dir, "small.jpg")).Size);

            // A GIF within the box stays a GIF.
            string gif = Path.Combine(dir, "small.gif");
            Draw(100, 50, Color.Blue).Save(gif, ImageFormat.Gif);
            // The GIF fits within the box, so it is saved as GIF rather than re-encoded as JPEG.
            ImageDeal.SaveImage(gif, Path.Combine(dir, "saved.gif"), 800, 800);
            using (Image saved = Image.FromFile(Path.Combine(dir, "saved.gif")))
            {
                Assert.Equal(ImageFormat.Gif, saved.RawFormat);
            }
            // A missing file gives null instead of throwing.
            Assert.Null(ImageDeal.GetImageFromFile(Path.Combine(dir, "missing.jpg")));
            Directory.Delete(dir, true);
        }
    }
}
