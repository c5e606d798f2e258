/*
 * Drives the native image core through each stage the app uses: opening a photo, converting a row
 * for display, resampling, building a height map, building a normal map and saving PNGs. Inputs
 * come from files in the data folder or from synthetic photos written row by row into core
 * buffers. Pixels are read back as floats in 0..1 and compared within EPS. Each core buffer a
 * helper returns passes through keep, so Dispose can free it before Core.cleanup. The heightmap
 * and normalmap helpers fill in defaults, so each test names only the arguments it varies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace ui.tests
{
    /// <summary>
    /// The image core through src/Core.cs, in the order MainController calls it.
    /// </summary>
    public class CoreTests : IDisposable
    {
        /// <summary>
        /// Tolerance for float comparisons, both in direct Assert.Equal calls and in FloatComparer.
        /// It is small enough that a selective-blur result of 0.21 could not pass for an unblurred
        /// 0.22.
        /// </summary>
        private const float EPS = 1e-4f;
        /// <summary>
        /// Every buffer wrapped by keep, including intermediates such as the loaded rgb8.png that
        /// make_photo resamples. All of them are freed in Dispose.
        /// </summary>
        private readonly List<IntPtr> handles_ = new List<IntPtr>();
        /// <summary>
        /// A fresh temporary folder for this instance. The failing-load theory relies on it being
        /// empty, so its "missing" case finds no file.
        /// </summary>
        private readonly string tmpdir_ =
            Directory.CreateTempSubdirectory("coretests").FullName;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own Core.init and
        /// cleanup pair.
        /// </summary>
        public CoreTests()
        {
            Core.init();
        }

        /// <summary>
        /// Order matters: buffers are freed while the core is still initialised, then the core is
        /// cleaned up, then the folder and any PNGs written into it are deleted recursively.
        /// </summary>
        public void Dispose()
        {
            // No zero handle reaches this list: the tests that pass or expect IntPtr.Zero call the
            // core directly rather than through keep.
            foreach (IntPtr h in handles_)
                Core.delete_imgbuf(h);
            Core.cleanup();
            Directory.Delete(tmpdir_, true);
        }

        /// <summary>
        /// Returns its argument unchanged so a core call can be wrapped inline.
        /// </summary>
        private IntPtr keep(IntPtr handle)
        {
            handles_.Add(handle);
            return handle;
        }

        /// <summary>
        /// Test images are looked up beside the test assembly, so the data folder must be copied to
        /// the build output.
        /// </summary>
        private static string data(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "data", name);
        }

        /// <summary>
        /// The result is kept without checking for zero; the tests that call this use files they
        /// expect to load.
        /// </summary>
        private IntPtr load(string path)
        {
            return keep(Core.load_image(path));
        }

        /// <summary>
        /// A 3-channel photo of the given size whose pixel (x, y) is rgb(x, y).
        /// </summary>
        private IntPtr make_photo(int w, int h, Func<int, int, float[]> rgb)
        {
            // No buffer is built from scratch here: resampling the 3-channel rgb8.png to w×h gives
            // a buffer of the right size and channel count, and every pixel is then overwritten.
            IntPtr buf = keep(Core.imgbuf_resample(load(data("rgb8.png")), (uint)w, (uint)h));
            // One interleaved RGB row, reused for each y.
            float[] row = new float[w * 3];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                    Array.Copy(rgb(x, y), 0, row, x * 3, 3);
                // Writes w*3 floats starting at the address imgbuf_row returns for row y, so that
                // row is taken to be contiguous.
                Marshal.Copy(row, 0, Core.imgbuf_row(buf, (uint)y), row.Length);
            }
            return buf;
        }

        /// <summary>
        /// A photo whose red channel is height(x, y), and the height map taken from that channel.
        /// </summary>
        private IntPtr make_heightmap(int w, int h, Func<int, int, float> height)
        {
            // G and B are zero and only the red channel is chosen. With the other defaults the
            // height map equals height(x, y): the channel theory shows the R channel passing 0.2
            // through unchanged.
            IntPtr photo = make_photo(w, h, (x, y) => new[] { height(x, y), 0.0f, 0.0f });
            return heightmap(photo, Core.e_hmap_channel.HMAPSRC_RCHANNEL);
        }

        /// <summary>
        /// pixels[y, x, channel] of a core buffer, read row by row.
        /// </summary>
        private static float[,,] pixels(IntPtr buf)
        {
            // The sizes come from the buffer itself, so the same reader serves 3-channel photos
            // and 1-channel height maps.
            int w = (int)Core.imgbuf_w(buf), h = (int)Core.imgbuf_h(buf);
            int ch = (int)Core.imgbuf_channels(buf);
            float[,,] px = new float[h, w, ch];
            float[] row = new float[w * ch];
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(Core.imgbuf_row(buf, (uint)y), row, 0, row.Length);
                // Entry i of an interleaved row belongs to pixel i / ch, channel i % ch; with ch =
                // 3, i = 7 is pixel 2, green.
                for (int i = 0; i < row.Length; i++)
                    px[y, i / ch, i % ch] = row[i];
            }
            return px;
        }

        /// <summary>
        /// The core's call with MainController's default properties, unless given.
        /// </summary>
        private IntPtr heightmap(IntPtr photo,
            Core.e_hmap_channel ch = Core.e_hmap_channel.HMAPSRC_LUMINANCE, int flags = 0,
            float neutral = 0.5f, float clip_min = 0.0f, float clip_max = 1.0f,
            int selblur_size = 1, float selblur_threshold = 0.5f,
            float hi = 1.0f, float mid = 1.0f, float lo = 1.0f, int postblur_size = 1,
            Core.e_hmap_blur_type postblur_type = Core.e_hmap_blur_type.HMAP_BLURTYPE_GAUSSIAN)
        {
            // The enums are cast to uint, and flags is a bitmask of CALCHMAPFROMPHOTO_FLAG_
            // values. With weights 1, clip 0..1 and neutral 0.5, the defaults leave the chosen
            // channel as it is.
            return keep(Core.calc_heightmap_from_photo(photo, (uint)ch, flags, neutral,
                clip_min, clip_max, selblur_size, selblur_threshold, hi, mid, lo,
                postblur_size, (uint)postblur_type));
        }

        /// <summary>
        /// The bools are passed as 0 or 1 and the blur type is always box. With blur_size 0 a plain
        /// step stays flat two pixels from its edge, as the reshape test asserts.
        /// </summary>
        private IntPtr normalmap(IntPtr hmap, bool inv_x = false, bool inv_y = false,
            uint elevation = 1, uint shape_gain = 1, uint blur_size = 0, bool sharpen = false)
        {
            return keep(Core.calc_normalmap_from_heightmap(hmap, inv_x ? 1 : 0, inv_y ? 1 : 0,
                elevation, shape_gain, blur_size,
                (uint)Core.e_hmap_blur_type.HMAP_BLURTYPE_BOX, sharpen ? 1 : 0));
        }

        /// <summary>
        /// Clamps, scales and rounds half up, matching 8-bit quantisation: 0.5 gives 127.5 + 0.5 =
        /// 128.
        /// </summary>
        private static byte to_byte(float v)
        {
            return (byte)(Math.Clamp(v, 0.0f, 1.0f) * 255.0f + 0.5f);
        }

        // ------------------------------------------------------------------
        // Opening a photo
        // ------------------------------------------------------------------

        [Fact]
        public void open_photo_reads_png_and_jpeg()
        {
            // rgb8.png is 3×2 with 3 channels; the test expects column 2 of row 0 to be pure blue
            // and pixel (1, 1) to have green 128/255.
            IntPtr png = load(data("rgb8.png"));
            Assert.Equal((3u, 2u, 3u),
                (Core.imgbuf_w(png), Core.imgbuf_h(png), Core.imgbuf_channels(png)));
            float[,,] px = pixels(png);
            Assert.Equal(new[] { 0.0f, 0.0f, 1.0f }, new[] { px[0, 2, 0], px[0, 2, 1], px[0, 2, 2] });
            Assert.Equal(128 / 255.0f, px[1, 1, 1], EPS);

            // 16-bit grey and alpha: grey repeated in R, G and B, alpha dropped.
            px = pixels(load(data("grey16a.png")));
            // 16-bit samples are scaled by 65535, and the grey value is expected in all three
            // channels of a 3-channel buffer.
            Assert.Equal(new[] { 0x8000 / 65535.0f, 0x8000 / 65535.0f, 0x8000 / 65535.0f },
                new[] { px[0, 0, 0], px[0, 0, 1], px[0, 0, 2] });
            Assert.Equal(1.0f, px[0, 1, 2]);

            IntPtr jpeg = load(data("photo.jpg"));
            Assert.Equal((8u, 8u), (Core.imgbuf_w(jpeg), Core.imgbuf_h(jpeg)));
            px = pixels(jpeg);
            // JPEG is lossy, so the centre pixel is checked within 0.01, about two and a half
            // steps of 255.
            Assert.Equal(200 / 255.0f, px[4, 4, 0], 0.01f);
            Assert.Equal(100 / 255.0f, px[4, 4, 1], 0.01f);
            Assert.Equal(50 / 255.0f, px[4, 4, 2], 0.01f);
        }

        /// <summary>
        /// Each case writes its own bad file at the same path, except "missing", which writes
        /// nothing. The call goes straight to the core so that a zero result is never kept.
        /// </summary>
        [Theory]
        [InlineData("missing")]
        [InlineData("text")]
        [InlineData("png signature, then garbage")]
        [InlineData("truncated png")]
        [InlineData("jpeg signature, then garbage")]
        [InlineData("truncated jpeg")]
        public void open_photo_gives_zero_for_what_is_no_image(string what)
        {
            string path = Path.Combine(tmpdir_, "file");
            byte[] png = File.ReadAllBytes(data("rgb8.png"));
            byte[] garbage = Encoding.ASCII.GetBytes("this is not image data at all");
            switch (what)
            {
                case "text": File.WriteAllBytes(path, garbage); break;
                case "png signature, then garbage": File.WriteAllBytes(path, [.. png[..8], .. garbage]); break;
                case "truncated png": File.WriteAllBytes(path, png[..^20]); break;
                case "jpeg signature, then garbage": File.WriteAllBytes(path, [0xFF, 0xD8, 0xFF, .. garbage]); break;
                case "truncated jpeg": File.WriteAllBytes(path, File.ReadAllBytes(data("photo.jpg"))[..^10]); break;
            }
            // Every case, including a file that starts like a valid image and then breaks off,
            // must give a zero handle rather than a partial buffer.
            Assert.Equal(IntPtr.Zero, Core.load_image(path));
        }

        // ------------------------------------------------------------------
        // Showing it: the display line and the thumbnail
        // ------------------------------------------------------------------

        [Fact]
        public void display_line_is_bgrx_bytes_clamped_and_rounded()
        {
            // Three pixels of four bytes each, in B, G, R, X order with X at 255. Row 0 of
            // rgb8.png is red, green, blue, so the first pixel reads 0, 0, 255.
            byte[] line = new byte[3 * 4];
            Core.imgbuf_convertline_b8g8r8x8(line, load(data("rgb8.png")), 0);
            Assert.Equal(new byte[] { 0, 0, 255, 255, 0, 255, 0, 255, 255, 0, 0, 255 }, line);

            // Out-of-range values are clamped before rounding: R = -0.5 gives 0, G = 0.5 gives 128
            // and B = 1.5 gives 255, which come out in BGR order as 255, 128, 0.
            IntPtr photo = make_photo(3, 1, (x, y) => new[] { -0.5f, 0.5f, 1.5f });
            Core.imgbuf_convertline_b8g8r8x8(line, photo, 0);
            Assert.Equal(new byte[] { 255, 128, 0, 255 }, line[..4]);

            // A 1-channel height map gives grey.
            IntPtr hmap = heightmap(make_photo(3, 1, (x, y) => new[] { 0.2f, 0.2f, 0.2f }));
            // The luminance weights sum to 1, so a 0.2 grey photo gives height 0.2, and 0.2 × 255
            // = 51 goes into B, G and R alike.
            Core.imgbuf_convertline_b8g8r8x8(line, hmap, 0);
            Assert.Equal(new byte[] { 51, 51, 51, 255 }, line[..4]);
        }

        [Fact]
        public void thumbnail_averages_when_shrinking_and_takes_nearest_when_enlarging()
        {
            // Halving a one-pixel checker puts two 0s and two 1s in each 2×2 block, so every
            // averaged value is 0.5. handles_[^1] is the resampled buffer just kept.
            IntPtr checker = make_photo(128, 128, (x, y) => {
                float v = (x + y) % 2;
                return new[] { v, v, v };
            });
            float[,,] px = pixels(keep(Core.imgbuf_resample(checker, 64, 64)));
            Assert.Equal((64u, 64u), (Core.imgbuf_w(handles_[^1]), Core.imgbuf_h(handles_[^1])));
            foreach (float v in px)
                Assert.Equal(0.5f, v, EPS);

            // Doubling a two-pixel row is expected to repeat each pixel, giving 0, 0, 1, 1 with no
            // values in between.
            IntPtr two = make_photo(2, 1, (x, y) => new[] { (float)x, 0.0f, 0.0f });
            px = pixels(keep(Core.imgbuf_resample(two, 4, 1)));
            Assert.Equal(new[] { 0.0f, 0.0f, 1.0f, 1.0f },
                new[] { px[0, 0, 0], px[0, 1, 0], px[0, 2, 0], px[0, 3, 0] });
        }

        // ------------------------------------------------------------------
        // The height map
        // ------------------------------------------------------------------

        [Fact]
        public void heightmap_with_default_properties_is_the_luminance()
        {
            // Default height is the weighted luminance with weights 0.299, 0.587 and 0.114, so row
            // 0's red, green and blue pixels give exactly those weights.
            IntPtr hmap = heightmap(load(data("rgb8.png")));
            Assert.Equal(1u, Core.imgbuf_channels(hmap));
            float[,,] px = pixels(hmap);
            Assert.Equal(0.299f, px[0, 0, 0], EPS);
            Assert.Equal(0.587f, px[0, 1, 0], EPS);
            Assert.Equal(0.114f, px[0, 2, 0], EPS);
            Assert.Equal(1.0f, px[1, 2, 0], EPS);
        }

        [Theory]
        [InlineData(Core.e_hmap_channel.HMAPSRC_RCHANNEL, 0, 0.2f)]
        [InlineData(Core.e_hmap_channel.HMAPSRC_GCHANNEL, 0, 0.4f)]
        [InlineData(Core.e_hmap_channel.HMAPSRC_BCHANNEL, 0, 0.9f)]
        [InlineData(Core.e_hmap_channel.HMAPSRC_RGAVG, 0, 0.3f)]
        [InlineData(Core.e_hmap_channel.HMAPSRC_RBAVG, 0, 0.55f)]
        [InlineData(Core.e_hmap_channel.HMAPSRC_GBAVG, 0, 0.65f)]
        [InlineData(Core.e_hmap_channel.HMAPSRC_RGBAVG, 0, 0.5f)]
        [InlineData(Core.e_hmap_channel.HMAPSRC_LUMINANCE, 0, 0.299f * 0.2f + 0.587f * 0.4f + 0.114f * 0.9f)]
        [InlineData(Core.e_hmap_channel.HMAPSRC_RCHANNEL, 0x0002, 0.8f)]
        [InlineData(Core.e_hmap_channel.HMAPSRC_GCHANNEL, 0x0004, 0.6f)]
        [InlineData(Core.e_hmap_channel.HMAPSRC_BCHANNEL, 0x0008, 0.1f)]
        [InlineData(Core.e_hmap_channel.HMAPSRC_GCHANNEL, 0x0002, 0.4f)]
        public void heightmap_takes_the_chosen_channel_after_inversion(
            Core.e_hmap_channel ch, int flags, float expected)
        {
            // Each pixel is (0.2, 0.4, 0.9). The averages are RG 0.3, RB 0.55, GB 0.65 and RGB
            // 0.5. Flag 0x0002 inverts R (0.8), 0x0004 inverts G (0.6) and 0x0008 inverts B (0.1).
            // The last case inverts R but reads G, so the result stays 0.4.
            IntPtr photo = make_photo(2, 2, (x, y) => new[] { 0.2f, 0.4f, 0.9f });
            Assert.Equal(expected, pixels(heightmap(photo, ch, flags))[1, 1, 0], EPS);
        }

        [Fact]
        public void heightmap_equalizes_shifts_neutral_value_and_clips()
        {
            float[] values = { 0.1f, 0.25f, 0.5f, 0.75f, 0.9f };
            IntPtr photo = make_photo(5, 1, (x, y) => new[] { values[x], 0.0f, 0.0f });
            Core.e_hmap_channel r = Core.e_hmap_channel.HMAPSRC_RCHANNEL;
            float[] row(IntPtr hmap)
            {
                float[,,] px = pixels(hmap);
                return new[] { px[0, 0, 0], px[0, 1, 0], px[0, 2, 0], px[0, 3, 0], px[0, 4, 0] };
            }

            // Pre-equalising stretches min..max onto 0..1: (0.25 - 0.1) / 0.8 = 0.1875.
            float[] equalized = row(heightmap(photo, r, Core.CALCHMAPFROMPHOTO_FLAG_PREEQUALIZE));
            Assert.Equal(new[] { 0.0f, 0.1875f, 0.5f, 0.8125f, 1.0f }, equalized, new FloatComparer());

            // A neutral of 0.3 adds 0.5 - 0.3 = 0.2 to each value, and 0.9 + 0.2 is clamped to
            // 1.0.
            float[] shifted = row(heightmap(photo, r, neutral: 0.3f));
            Assert.Equal(new[] { 0.3f, 0.45f, 0.7f, 0.95f, 1.0f }, shifted, new FloatComparer());

            // The clip range 0.25..0.75 is remapped onto 0..1 as (v - 0.25) / 0.5, with 0.1 and
            // 0.9 clamped to the ends.
            float[] clipped = row(heightmap(photo, r, Core.CALCHMAPFROMPHOTO_FLAG_CLIP,
                clip_min: 0.25f, clip_max: 0.75f));
            Assert.Equal(new[] { 0.0f, 0.0f, 0.5f, 1.0f, 1.0f }, clipped, new FloatComparer());
        }

        [Fact]
        public void heightmap_selective_blur_averages_only_similar_neighbours()
        {
            float[] values = { 0.2f, 0.22f, 0.8f, 0.82f };
            IntPtr photo = make_photo(4, 1, (x, y) => new[] { values[x], 0.0f, 0.0f });
            Core.e_hmap_channel r = Core.e_hmap_channel.HMAPSRC_RCHANNEL;

            // With a threshold of 0.1, pixel 1 (0.22) averages only with 0.2, giving 0.21, and
            // pixel 2 (0.8) only with 0.82, giving 0.81. With a threshold of 1.0, all three
            // neighbours of pixel 1 count.
            float[,,] px = pixels(heightmap(photo, r, Core.CALCHMAPFROMPHOTO_FLAG_SELBLUR,
                selblur_size: 1, selblur_threshold: 0.1f));
            Assert.Equal(0.21f, px[0, 1, 0], EPS);
            Assert.Equal(0.81f, px[0, 2, 0], EPS);

            px = pixels(heightmap(photo, r, Core.CALCHMAPFROMPHOTO_FLAG_SELBLUR,
                selblur_size: 1, selblur_threshold: 1.0f));
            Assert.Equal((0.2f + 0.22f + 0.8f) / 3, px[0, 1, 0], EPS);
        }

        [Fact]
        public void heightmap_frequency_weights_scale_their_band()
        {
            Core.e_hmap_channel r = Core.e_hmap_channel.HMAPSRC_RCHANNEL;

            // A flat image is all low frequency.
            IntPtr flat = make_photo(64, 64, (x, y) => new[] { 0.8f, 0.0f, 0.0f });
            // A flat 0.8 is scaled only by the low weight, so lo = 0.5 gives 0.4, and zeroing the
            // high and middle weights leaves it at 0.8.
            Assert.Equal(0.4f, pixels(heightmap(flat, r, lo: 0.5f))[10, 10, 0], EPS);
            Assert.Equal(0.8f, pixels(heightmap(flat, r, hi: 0.0f, mid: 0.0f))[10, 10, 0], EPS);

            // A one-pixel checker is all high frequency: without it the contrast falls.
            IntPtr checker = make_photo(64, 64, (x, y) => new[] { (float)((x + y) % 2), 0.0f, 0.0f });
            float[,,] px = pixels(heightmap(checker, r, hi: 0.0f));
            // In the checker, neighbouring pixels differ by 1; dropping the high band must bring
            // that difference under 0.5.
            Assert.True(px[32, 33, 0] - px[32, 32, 0] < 0.5f);

            // Without the middle band a step softens near the edge and stays put far from it.
            IntPtr step = make_photo(64, 64, (x, y) => new[] { x < 32 ? 0.25f : 0.75f, 0.0f, 0.0f });
            // Column 0 lies far from the step at x = 32 and keeps 0.25, while column 31 beside it
            // is pulled up toward 0.75.
            px = pixels(heightmap(step, r, mid: 0.0f));
            Assert.Equal(0.25f, px[32, 0, 0], EPS);
            Assert.True(px[32, 31, 0] > 0.3f);
        }

        [Theory]
        [InlineData(Core.e_hmap_blur_type.HMAP_BLURTYPE_GAUSSIAN, 0.16210f)]
        [InlineData(Core.e_hmap_blur_type.HMAP_BLURTYPE_BOX, 1.0f / 25)]
        [InlineData(Core.e_hmap_blur_type.HMAP_BLURTYPE_BARTLETT, 1.0f / 9)]
        public void heightmap_post_blur_spreads_a_point_by_its_kernel(
            Core.e_hmap_blur_type type, float centre)
        {
            // A single 1 at the centre of a 9×9 image shows the kernel itself. For size 5, the box
            // weight is 1/25. For Bartlett, the weights 1, 2, 3, 2, 1 sum to 9, so the centre is
            // (3/9)² = 1/9.
            IntPtr point = make_photo(9, 9, (x, y) => new[] { x == 4 && y == 4 ? 1.0f : 0.0f, 0.0f, 0.0f });
            float[,,] px = pixels(heightmap(point, Core.e_hmap_channel.HMAPSRC_RCHANNEL,
                Core.CALCHMAPFROMPHOTO_FLAG_POSTBLUR, postblur_size: 5, postblur_type: type));
            Assert.Equal(centre, px[4, 4, 0], EPS);
            float total = 0.0f;
            foreach (float v in px)
                total += v;
            // A sum of 1 means the kernel is normalised and the 5×5 spread stays inside the 9×9
            // image; column 7 is three from the centre, beyond its reach, so it stays exactly 0.
            Assert.Equal(1.0f, total, EPS);
            Assert.Equal(0.0f, px[4, 7, 0]);
        }

        // ------------------------------------------------------------------
        // The normal map
        // ------------------------------------------------------------------

        private static float[] normal(float[,,] px, int x, int y)
        {
            // Takes (x, y) but indexes [y, x]. Each component is stored as 0.5 + 0.5·n, so 0.5
            // means zero.
            return new[] { px[y, x, 0], px[y, x, 1], px[y, x, 2] };
        }

        [Fact]
        public void normalmap_tilts_against_the_slope_and_inverts()
        {
            // Rising to the right: interior slope 2/8 per pixel, half of it at the clamped edge.
            IntPtr ramp_x = make_heightmap(8, 8, (x, y) => x / 8.0f);
            // Neighbours two pixels apart differ by 2/8 = 0.25, so the normal is (-0.25, 0, 1) /
            // √1.0625 and is stored as 0.5 - 0.125/√1.0625. At column 0 the clamped difference is
            // 1/8, giving 0.5 - 0.0625/√1.015625.
            float tilt = 0.125f / MathF.Sqrt(1.0625f);
            float z = 0.5f + 0.5f / MathF.Sqrt(1.0625f);
            float[,,] px = pixels(normalmap(ramp_x));
            Assert.Equal(new[] { 0.5f - tilt, 0.5f, z }, normal(px, 4, 4), new FloatComparer());
            Assert.Equal(0.5f - 0.0625f / MathF.Sqrt(1.015625f), px[4, 0, 0], EPS);
            Assert.Equal(0.5f + tilt, pixels(normalmap(ramp_x, inv_x: true))[4, 4, 0], EPS);

            // Rising down the image is falling in y, which points up the image.
            IntPtr ramp_y = make_heightmap(8, 8, (x, y) => y / 8.0f);
            Assert.Equal(new[] { 0.5f, 0.5f + tilt, z }, normal(pixels(normalmap(ramp_y)), 4, 4),
                new FloatComparer());
            Assert.Equal(0.5f - tilt, pixels(normalmap(ramp_y, inv_y: true))[4, 4, 1], EPS);
        }

        [Fact]
        public void normalmap_of_a_flat_map_or_zero_elevation_points_straight_up()
        {
            // (0.5, 0.5, 1.0) is the stored form of (0, 0, 1). Pixel (0, 7) is a corner, so
            // clamped edges must come out flat as well.
            float[] up = { 0.5f, 0.5f, 1.0f };
            IntPtr flat = make_heightmap(8, 8, (x, y) => 0.5f);
            Assert.Equal(up, normal(pixels(normalmap(flat, elevation: 5)), 0, 7), new FloatComparer());
            IntPtr ramp = make_heightmap(8, 8, (x, y) => x / 8.0f);
            Assert.Equal(up, normal(pixels(normalmap(ramp, elevation: 0)), 4, 4), new FloatComparer());
        }

        [Fact]
        public void normalmap_blur_sharpen_and_shape_gain_reshape_the_height()
        {
            // The step is at x = 32. Column 30 takes its central difference from columns 29 and
            // 31, both 0.25, so its X is exactly 0.5.
            IntPtr step = make_heightmap(64, 64, (x, y) => x < 32 ? 0.25f : 0.75f);
            // Two pixels from the edge the plain step is flat; blurred it slopes, sharpened it
            // overshoots the other way.
            Assert.Equal(0.5f, pixels(normalmap(step))[32, 30, 0]);
            Assert.True(pixels(normalmap(step, blur_size: 5))[32, 30, 0] < 0.5f);
            Assert.True(pixels(normalmap(step, sharpen: true))[32, 30, 0] > 0.5f);

            // A shape gain of 2 doubles a ramp's slope away from its edges.
            IntPtr ramp = make_heightmap(64, 64, (x, y) => x / 64.0f);
            // Neighbours differ by 2/64 = 1/32, doubled to 0.0625, so X = 0.5 - 0.5·0.0625/√(1 +
            // 0.0625²); the tolerance is looser at 1e-3.
            float doubled = 0.5f - 0.5f * 0.0625f / MathF.Sqrt(1.0f + 0.0625f * 0.0625f);
            Assert.Equal(doubled, pixels(normalmap(ramp, shape_gain: 2))[32, 32, 0], 1e-3f);
        }

        // ------------------------------------------------------------------
        // Saving
        // ------------------------------------------------------------------

        [Fact]
        public void saved_maps_load_back_with_their_channel_order()
        {
            IntPtr hmap = heightmap(load(data("rgb8.png")));
            string hpath = Path.Combine(tmpdir_, "height.png");
            StringBuilder err = new StringBuilder(1024);
            // An empty error string means success. The saved 8-bit PNG loads back as 3 channels
            // with the grey value in each, so it is compared to the float height after to_byte.
            Core.core_saveimage_png(err, err.Capacity, hpath, hmap);
            Assert.Equal("", err.ToString());
            float[,,] hmap_px = pixels(hmap);
            float[,,] loaded = pixels(load(hpath));
            Assert.Equal(to_byte(hmap_px[0, 0, 0]) / 255.0f, loaded[0, 0, 1], EPS);
            Assert.Equal(loaded[0, 0, 0], loaded[0, 0, 2]);

            IntPtr nmap = normalmap(make_heightmap(8, 8, (x, y) => (x + 2 * y) / 24.0f));
            string npath = Path.Combine(tmpdir_, "normal.png");
            // The channel arguments 2, 0, 1 are expected to store components Z, X and Y as R, G
            // and B. The height (x + 2y)/24 slopes along both axes, so all three components differ
            // and a swap would show.
            Core.core_saveimage_nmap_png(err, err.Capacity, npath, nmap, 2, 0, 1);
            Assert.Equal("", err.ToString());
            float[] n = normal(pixels(nmap), 3, 3);
            float[] saved = normal(pixels(load(npath)), 3, 3);
            Assert.Equal(new[] { to_byte(n[2]), to_byte(n[0]), to_byte(n[1]) },
                new[] { to_byte(saved[0]), to_byte(saved[1]), to_byte(saved[2]) });
        }

        [Fact]
        public void saving_reports_a_missing_image_and_an_unwritable_path()
        {
            string path = Path.Combine(tmpdir_, "out.png");
            StringBuilder err = new StringBuilder(1024);
            // The same builder is reused; a zero image must give an error and write no file.
            Core.core_saveimage_png(err, err.Capacity, path, IntPtr.Zero);
            Assert.NotEqual("", err.ToString());
            Core.core_saveimage_nmap_png(err, err.Capacity, path, IntPtr.Zero, 0, 1, 2);
            Assert.NotEqual("", err.ToString());
            Assert.False(File.Exists(path));

            IntPtr hmap = heightmap(load(data("rgb8.png")));
            string unwritable = Path.Combine(tmpdir_, "no such folder", "out.png");
            Core.core_saveimage_png(err, err.Capacity, unwritable, hmap);
            // Writing into a folder that doesn't exist must fail with a message that includes the
            // path.
            Assert.Contains(unwritable, err.ToString());

            // The message is cut to fit the buffer.
            StringBuilder small = new StringBuilder(8);
            Core.core_saveimage_png(small, 8, unwritable, hmap);
            // With a capacity of 8, the message is cut to 7 characters, one fewer than the size
            // passed.
            Assert.Equal(7, small.Length);
        }

        /// <summary>
        /// Compares floats within EPS for Assert.Equal on arrays. GetHashCode returns a constant
        /// because values that count as equal can have different bits.
        /// </summary>
        private class FloatComparer : IEqualityComparer<float>
        {
            public bool Equals(float a, float b) { return Math.Abs(a - b) < EPS; }
            public int GetHashCode(float v) { return 0; }
        }
    }
}
