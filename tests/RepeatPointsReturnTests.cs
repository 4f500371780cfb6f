using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using RepeatDllCS;
using Xunit;

namespace RepeatDllCS.Tests
{
    public class RepeatPointsReturnTests
    {
        // Saves an image as a JPEG in the temp folder and returns its file:// URL.
        static string Save(Bitmap image)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
            image.Save(path, ImageFormat.Jpeg);
            image.Dispose();
            return new Uri(path).AbsoluteUri;
        }

        // A 1200x800 image tiled with a tile of random filled ellipses and rectangles, one per
        // 1200 square pixels of the tile.
        static string Tiled(int tileWidth, int tileHeight)
        {
            Random random = new Random(7);
            Bitmap tile = new Bitmap(tileWidth, tileHeight);
            using (Graphics g = Graphics.FromImage(tile))
            {
                g.Clear(Color.LightGray);
                for (int i = 0; i < tileWidth * tileHeight / 1200; i++)
                {
                    Brush brush = new SolidBrush(Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
                    Rectangle r = new Rectangle(random.Next(tileWidth), random.Next(tileHeight), random.Next(8, 60), random.Next(8, 40));
                    if (i % 2 == 0) g.FillEllipse(brush, r); else g.FillRectangle(brush, r);
                }
            }
            Bitmap image = new Bitmap(1200, 800);
            using (Graphics g = Graphics.FromImage(image))
                g.FillRectangle(new TextureBrush(tile), 0, 0, 1200, 800);
            return Save(image);
        }

        static bool IsMultiple(int length, int period)
        {
            int rest = length % period;
            return length >= period - 3 && (rest <= 3 || period - rest <= 3);
        }

        // A 300x300 tile repeats fewer than 51 times, so fewer peaks are found than the
        // score pass in Find walks over.
        [Theory]
        [InlineData(120, 80)]
        [InlineData(300, 300)]
        public void TiledImageGivesRectangleOfWholePeriods(int tileWidth, int tileHeight)
        {
            IRepeatPointsReturn repeat = new RepeatPointsReturn();
            int[] rect = repeat.ShowRepeatPoints(Tiled(tileWidth, tileHeight));

            Assert.True(IsMultiple(rect[2], tileWidth), "width " + rect[2]);
            Assert.True(IsMultiple(rect[3], tileHeight), "height " + rect[3]);
        }

        // A 120x800 tile repeats only along X, so the two points share a row and the
        // rectangle is a square.
        [Fact]
        public void HorizontalRepeatGivesSquareOfWholePeriods()
        {
            IRepeatPointsReturn repeat = new RepeatPointsReturn();
            int[] rect = repeat.ShowRepeatPoints(Tiled(120, 800));

            Assert.True(IsMultiple(rect[2], 120), "width " + rect[2]);
            Assert.Equal(rect[2], rect[3]);
        }

        [Fact]
        public void PlainImageGivesZerosAfterAFoundRectangle()
        {
            IRepeatPointsReturn repeat = new RepeatPointsReturn();
            int[] found = repeat.ShowRepeatPoints(Tiled(100, 100));
            Bitmap plain = new Bitmap(800, 600);
            using (Graphics g = Graphics.FromImage(plain))
                g.Clear(Color.Gray);

            int[] rect = repeat.ShowRepeatPoints(Save(plain));

            Assert.NotEqual(0, found[2]);
            Assert.Equal(new[] { 0, 0, 0, 0 }, rect);
        }

        [Fact]
        public void UnreadableUrlThrows()
        {
            IRepeatPointsReturn repeat = new RepeatPointsReturn();
            string missing = new Uri(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png")).AbsoluteUri;

            Assert.Throws<ArgumentException>(() => repeat.ShowRepeatPoints(missing));
        }
    }
}
