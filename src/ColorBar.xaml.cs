/*
 * Draws a horizontal gradient between two colours and lets the user drag a position in 0..1 along
 * it. The gradient sits in a cached WriteableBitmap: the colour setters and resizes discard it,
 * and OnRender rebuilds it. The two triangle handles are drawn over it at pos_ on every render. A
 * left press captures the mouse, and the press, each captured move and the release convert x to
 * pos_ through dx_, request a repaint and report pos_ to the observer. dx_ is set only when the
 * gradient is rendered.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ui
{
    // RGBカラーバーコントロール．
    public partial class ColorBar : UserControl
    {
        // observer. カラーバーのポジション値が変わったとき呼ばれる
        public abstract class abs_observer_t
        {
            /// <summary>
            /// Called after every mouse-driven change with the new position; the Pos setter and
            /// set_colors do not call it.
            /// </summary>
            public abstract void value_changed(float value, object user_data);
        }

        private Color32f min_color_;
        private Color32f max_color_;
        private float pos_;
        /// <summary>
        /// Gates every InvalidateVisual call in this class; the constructor sets it true and
        /// nothing in the class clears it.
        /// </summary>
        private bool redraw_enabled_;
        private WriteableBitmap bmp_;
        /// <summary>
        /// Holds 1 / RenderSize.Width once the gradient has been rendered, and 0 before that. For
        /// example, a width of 200 gives 0.005, so mouse x 50 maps to pos 0.25.
        /// </summary>
        private float dx_; // WritableBitmapのx座標pixel値(0.0～1.0)

        private Pen pen_handle_white_;
        private Pen pen_handle_black_;

        private enum e_handle_pos
        {
            HANDLEPOS_TOP = 0,
            HANDLEPOS_BOTTOM
        }

        /// <summary>
        /// True only between a left press that obtained mouse capture and its release or loss of
        /// capture; moves and releases outside that span are ignored.
        /// </summary>
        private bool captured_;

        // observer_tの参照
        private abs_observer_t observer_;
        // observerに提供されるuser_data.
        private object observer_user_data_;

        public ColorBar()
        {
            InitializeComponent();
            min_color_ = new Color32f(0.0f, 0.0f, 0.0f);
            max_color_ = new Color32f(1.0f, 1.0f, 1.0f);
            pos_ = 0.5f;
            redraw_enabled_ = true;
            dx_ = 0.0f;
        }

        // Observerを設定する. ColorBarはObserverの実装する
        // value_changed関数を呼ぶ
        public void set_observer(abs_observer_t observer, object user_data)
        {
            observer_ = observer;
            observer_user_data_ = user_data;
        }

        // min color値を設定する
        public Color32f MinColor
        {
            set
            {
                min_color_ = value;
                // Dropping the bitmap makes the next OnRender rebuild the gradient with the new
                // end colour.
                bmp_ = null;
                if (redraw_enabled_)
                {
                    this.InvalidateVisual();
                }
            }

        }

        // max color値を設定する
        public Color32f MaxColor
        {
            set
            {
                max_color_ = value;
                bmp_ = null;
                if (redraw_enabled_)
                {
                    this.InvalidateVisual();
                }
            }

        }

        // 選択位置 0.0～1.0
        public float Pos
        {
            get
            {
                return pos_;
            }

            set
            {
                // Out-of-range values are pinned, so 1.3 becomes 1.0; unlike mouse input, this
                // path does not notify the observer.
                pos_ = clamp(value, 0.0f, 1.0f);
                if (redraw_enabled_)
                {
                    this.InvalidateVisual();
                }
            }
        }

        // 現在の色を得る
        public Color32f Color
        {
            get
            {
                // Interpolates at the current position; black to red at pos 0.25 gives (0.25, 0,
                // 0, 1).
                return calc_color(min_color_, max_color_, pos_);
            }
        }

        // min/max　Color値を設定する
        public void set_colors(Color32f min_color, Color32f max_color)
        {
            min_color_ = min_color;
            max_color_ = max_color;
            bmp_ = null;
            if (redraw_enabled_)
            {
                this.InvalidateVisual();
            }
        }

        // bmp_にWritableBitmapを生成する
        private void create_color_bmp()
        {
            // Width and height are rounded to whole pixels; the bitmap is dropped and rebuilt when
            // the control resizes or the colours change.
            int w = (int)(this.RenderSize.Width + 0.5);
            int h = (int)(this.RenderSize.Height + 0.5);
            // Bgr32 uses four bytes per pixel, matching the B, G, R, X row buffer filled in
            // render_colorbar_bmp.
            bmp_ = new WriteableBitmap(
                w, h, 96.0, 96.0,
                PixelFormats.Bgr32, null);
        }

        // 再描画処理
        protected override void OnRender(DrawingContext ctx)
        {
            base.OnRender(ctx);
            if (pen_handle_white_ == null)
            {
                pen_handle_white_ = new Pen(
                    new SolidColorBrush(Colors.White), 1.0);
                pen_handle_black_ = new Pen(
                    new SolidColorBrush(Colors.Black), 1.0);
            }

            // The bitmap is created lazily at render time, when RenderSize is known; before
            // layout the size would be zero.
            if (bmp_ == null)
            {
                create_color_bmp();
                render_colorbar_bmp();
            }

            // The bitmap is stretched over the full render size, which absorbs the half-pixel
            // rounding applied when it was created.
            Rect rc = new Rect(0.0, 0.0, this.RenderSize.Width,
                this.RenderSize.Height);
            ctx.DrawImage(bmp_, rc);
            {
                double w = this.RenderSize.Width;
                double x = pos_ * w + 0.5f;
                Point pt = new Point(x, this.RenderSize.Height);
                draw_handle(ctx,
                    pt, 5.0, 5.0, e_handle_pos.HANDLEPOS_BOTTOM,
                    pen_handle_black_);
                pt.Y = 0.0;
                draw_handle(ctx,
                    pt, 5.0, 5.0, e_handle_pos.HANDLEPOS_TOP,
                    pen_handle_white_);
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo info)
        {
            base.OnRenderSizeChanged(info);
            // At a new size the cached gradient no longer fits, so it is dropped for the next
            // render to rebuild.
            bmp_ = null;
        }

        // コントロールにハンドル(細い三角形)を描く
        // pt ... 三角形の底辺の中心座標
        private void draw_handle(DrawingContext ctx,
            Point pt,
            double handle_width,
            double handle_height,
            e_handle_pos handle_pos,
            Pen pen)
        {
            // Outlines a triangle from p1 (base left), p2 (apex) and p3 (base right). For example,
            // pt (100, 0), width and height 5 and TOP give (95, 0), (100, 5), (105, 0), an apex
            // pointing down into the bar.
            Point p1 = new Point(pt.X, pt.Y);
            p1.Offset(-handle_width, 0);
            Point p2 = new Point(
                pt.X,
                pt.Y + 
                ((handle_pos == e_handle_pos.HANDLEPOS_TOP) ? handle_height : -handle_height));
            ctx.DrawLine(pen, p1, p2);

            Point p3 = new Point(pt.X + handle_width, pt.Y);
            ctx.DrawLine(pen, p2, p3);
            ctx.DrawLine(pen, p3, p1);
        }

        // カラーバーのWritableBitmapデータを描く
        private void render_colorbar_bmp()
        {
            int w = bmp_.PixelWidth;
            int h = bmp_.PixelHeight;
            // Only one row is computed, since every row of a horizontal gradient is identical.
            Byte[] bmpline = new Byte[w * 4]; // BGR(X) format

            float rw = (float)(this.RenderSize.Width);
            // dx_ comes from the control width in device-independent units, not the bitmap width,
            // and update_pos shares it. A zero width leaves it 0 instead of dividing by zero.
            dx_ = almost_equal(rw, 0.0f) ? 0.0f : 1.0f / rw;

            // 1行目を描く
            for (int x = 0; x < w; ++x)
            {
                // t = x / width; with width 200, x 0 gives 0.0 and x 199 gives 0.995.
                float t = x * dx_;
                Color32f c = calc_color(min_color_, max_color_, t);

                // Each 0..1 component is scaled to 0..255 with round-half-up, so 0.5 gives 128;
                // the mask keeps only the low byte of the int.
                bmpline[x * 4 + 0] = (byte)((int)(c.B * 255.0f + 0.5f) & 0xFF);
                bmpline[x * 4 + 1] = (byte)((int)(c.G * 255.0f + 0.5f) & 0xFF);
                bmpline[x * 4 + 2] = (byte)((int)(c.R * 255.0f + 0.5f) & 0xFF);
                bmpline[x * 4 + 3] = 0xFF;
            }
            // The same one-row source rectangle is written at each y, with a stride of w * 4
            // bytes.
            Int32Rect rc = new Int32Rect(0, 0, w, 1);
            // コピー
            for (int y = 0; y < h; ++y)
            {
                bmp_.WritePixels(rc, bmpline, w * 4 , 0, y);
            }
        }


        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Point pt = e.GetPosition(this);
            // A press moves the position to the clicked point and notifies straight away, whether
            // or not capture succeeds; only the drag depends on capture.
            update_pos(pt.X);
            if (this.CaptureMouse())
            {
                captured_ = true;
            }
            fire_change_event();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!captured_)
            {
                return;
            }
            Point pt = e.GetPosition(this);
            update_pos(
                clamp(pt.X, 0.0, this.RenderSize.Width));
            fire_change_event();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (!captured_)
            {
                return;
            }
            Point pt = e.GetPosition(this);
            update_pos(
                clamp(pt.X, 0.0, this.RenderSize.Width));
            fire_change_event();
            // ReleaseMouseCapture raises LostMouseCapture, whose handler also clears captured_.
            this.ReleaseMouseCapture();
            captured_ = false;
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Capture can end without a button release, for example when another window takes it;
            // clearing the flag stops later moves from changing the position.
            captured_ = false;
        }


        //x座標[0.0, RenderSize.Width]からpos_の値[0.0f～1.0f]を計算
        private void update_pos(double x)
        {
            pos_ = (float)x * dx_;
        }

        // イベントを発行する
        private void fire_change_event()
        {
            // The repaint is requested before the observer runs, and pos_ is already updated when
            // the observer reads it.
            if (redraw_enabled_)
            {
                this.InvalidateVisual();
            }
            if (observer_ != null)
            {
                observer_.value_changed(pos_, observer_user_data_);
            }
        }


        // 色成分値とポジション値から色を補間計算する
        private static Color32f calc_color(Color32f col1, Color32f col2,
            float t)
        {
            // Linear blend of all four components, alpha included: t 0 returns col1's values and t
            // 1 returns col2's, each as a new object.
            return (1.0f - t) * col1 + t * col2;
        }

        private float clamp(float val, float min, float max)
        {
            return Math.Max(min, Math.Min(val, max));
        }

        private double clamp(double val, double min, double max)
        {
            return Math.Max(min, Math.Min(val, max));
        }

        private Boolean almost_equal(float value, float ref_value)
        {
            // float.Epsilon is the smallest positive float, so this accepts only values within one
            // denormal step of ref_value; here it guards the 1 / width division.
            return (value >= ref_value - float.Epsilon
                 && value <= ref_value + float.Epsilon);
        }

    }
}
