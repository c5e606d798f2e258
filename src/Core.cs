/*
 * Declares P/Invoke entry points into the native core.dll, plus the flag bits and enums passed to
 * its height-map and normal-map functions. Image buffers cross the boundary only as IntPtr
 * handles. load_image, imgbuf_resample, calc_luminance and the two calc_*map functions return one,
 * the imgbuf_* calls read or change one, and delete_imgbuf takes one. Managed code never sees the
 * buffer layout, so width, height, stride and element size must be queried through these accessors
 * before reading raw memory from imgbuf_buf or imgbuf_row.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace ui
{
    public class Core
    {
        /// <summary>
        /// Every import uses Cdecl, which has to match how the native functions are exported; a
        /// mismatch unbalances the stack on return.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void init();

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void cleanup();

        /// <summary>
        /// CharSet.Unicode marshals filepath as a UTF-16 string, so paths with non-ASCII characters
        /// reach the native side intact.
        /// </summary>
        [DllImport("core.dll", CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr load_image(string filepath);

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void delete_imgbuf(IntPtr imgbuf);

        /// <summary>
        /// The destination handle comes first and the source second.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void copy_imgbuf_content(IntPtr out_, IntPtr src);

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint imgbuf_channels(IntPtr imgbuf);

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint imgbuf_elem_size(IntPtr imgbuf);

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint imgbuf_w(IntPtr imgbuf);

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint imgbuf_h(IntPtr imgbuf);

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr imgbuf_buf(IntPtr imgbuf);

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr imgbuf_row(IntPtr imgbuf, uint row);

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint imgbuf_alignment(IntPtr imgbuf);

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint imgbuf_stride_in_bytes(IntPtr imgbuf);

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint imgbuf_stride_in_elems(IntPtr imgbuf);

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint imgbuf_buf_size(IntPtr imgbuf);

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void imgbuf_clear(IntPtr imgbuf);

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void imgbuf_set_channel(IntPtr imgbuf,
            uint channel, float val);

        /// <summary>
        /// Like calc_luminance and the map builders, this returns its result as an IntPtr handle,
        /// whereas calc_luminance_inplace returns void.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr imgbuf_resample(IntPtr src,
            uint w_dst, uint h_dst);

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void calc_luminance_inplace(IntPtr imgbuf);

        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr calc_luminance(IntPtr imgbuf);

        /// <summary>
        /// out_ is passed as a pointer to the array's first byte with no length, so the caller must
        /// size the array for a whole converted row.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void imgbuf_convertline_b8g8r8x8(byte[] out_,
            IntPtr imgbuf,  uint y);

        /// <summary>
        /// The StringBuilder is marshalled as a writable UTF-16 buffer. err_msg_out_size tells the
        /// native side how many characters it may write, so it must not exceed the builder's
        /// capacity.
        /// </summary>
        [DllImport("core.dll", CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern void core_saveimage_png(
            StringBuilder err_msg_out,
            int err_msg_out_size,
            string filepath,
            IntPtr imgbuf);

        [DllImport("core.dll", CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        internal static extern void core_saveimage_nmap_png(
            StringBuilder err_msg_out,
            int err_msg_out_size,
            string filepath,
            IntPtr imgbuf_nmap,
            int channelr, int channelg, int channelb);


        /// <summary>
        /// ch takes an e_hmap_channel value and postblur_type an e_hmap_blur_type value, both cast
        /// to uint; flags is built from the CALCHMAPFROMPHOTO_FLAG_* bits below.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr calc_heightmap_from_photo(
            IntPtr src,
            uint ch,
            int flags,
            float neutral_value,
            float clip_min, float clip_max,
            int selblur_size, float selblur_threshold,
            float hifreq_weight, float midfreq_weight,
            float lofreq_weight,
            int postblur_size,
            uint postblur_type
            );

        /// <summary>
        /// inv_x, inv_y and sharpen are passed as ints, and blur_type takes an e_hmap_blur_type
        /// value cast to uint.
        /// </summary>
        [DllImport("core.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr calc_normalmap_from_heightmap(
            IntPtr src,
            int inv_x,
            int inv_y,
            uint elevation,
            uint shape_gain,
            uint blur_kernel_size,
            uint blur_type, int sharpen);

        /// <summary>
        /// Each flag is a separate bit, combined with | into the flags argument; PREEQUALIZE | CLIP
        /// gives 0x0011.
        /// </summary>
        public static int CALCHMAPFROMPHOTO_FLAG_PREEQUALIZE =
            0x0001;
        public static int CALCHMAPFROMPHOTO_FLAG_INVERT_R =
            0x0002;
        public static int CALCHMAPFROMPHOTO_FLAG_INVERT_G =
            0x0004;
        public static int CALCHMAPFROMPHOTO_FLAG_INVERT_B =
            0x0008;
        public static int CALCHMAPFROMPHOTO_FLAG_CLIP =
            0x0010;
        public static int CALCHMAPFROMPHOTO_FLAG_SELBLUR =
            0x0020;
        public static int CALCHMAPFROMPHOTO_FLAG_POSTBLUR =
            0x0080;


        /// <summary>
        /// Sources are numbered 0 to 7 in declaration order. COUNT is 8, one past the last source,
        /// and MAX aliases LUMINANCE (7), so a valid source satisfies value &lt;= MAX.
        /// </summary>
        public enum e_hmap_channel
        {
            HMAPSRC_RCHANNEL,
            HMAPSRC_GCHANNEL,
            HMAPSRC_BCHANNEL,
            HMAPSRC_RGAVG,
            HMAPSRC_RBAVG,
            HMAPSRC_GBAVG,
            HMAPSRC_RGBAVG,
            HMAPSRC_LUMINANCE,
            HMAPSRC_COUNT,
            HMAPSRC_MAX = HMAPSRC_LUMINANCE,
        }

        /// <summary>
        /// Blur types are 0 to 2. COUNT is 3, and MAX aliases BARTLETT (2) as the largest valid
        /// value.
        /// </summary>
        public enum e_hmap_blur_type
        {
            HMAP_BLURTYPE_GAUSSIAN,
            HMAP_BLURTYPE_BOX,
            HMAP_BLURTYPE_BARTLETT,
            HMAP_BLURTYPE_COUNT,
            HMAP_BLURTYPE_MAX = HMAP_BLURTYPE_BARTLETT,
        }
    }
}
