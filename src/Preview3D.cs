// Preview3D: the window's Windows Forms control for the 3D view.
// STAND-IN: the 3D renderer behind this control is not part of this program. OnPaint is a plain
// stand-in for it: it fills the control with the clear colour, draws the diffuse texture upright
// in a centred square, tinted by the ambient and diffuse light, and names the object type. There
// are no meshes, no normal mapping and no mouse handling.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace ui
{
    public class Preview3D : UserControl
    {
        private MainController controller_ = null;
        private MainController.e_3dview_object_type object_type_ =
            MainController.e_3dview_object_type.THREEDVIEW_OBJECTTYPE_SQUARE;
        private Bitmap diffusemap_ = null;
        private Bitmap normalmap_ = null;

        private float ambient_intensity_ = 0.2f;
        private float diffuse_intensity_ = 0.8f;
        private float specular_intensity_ = 0.5f;
        private Color32f ambient_color_ = new Color32f(1.0f, 1.0f, 1.0f);
        private Color32f diffuse_color_ = new Color32f(1.0f, 1.0f, 1.0f);
        private Color32f specular_color_ = new Color32f(1.0f, 1.0f, 1.0f);
        private Color32f clear_color_ = new Color32f(0.2f, 0.2f, 0.2f);

        public Preview3D()
        {
            ResizeRedraw = true;
        }

        public void set_controller(MainController controller)
        {
            controller_ = controller;
        }

        public float AmbientIntensity
        {
            get { return ambient_intensity_; }
            set { ambient_intensity_ = value; Invalidate(); }
        }

        public float DiffuseIntensity
        {
            get { return diffuse_intensity_; }
            set { diffuse_intensity_ = value; Invalidate(); }
        }

        public float SpecularIntensity
        {
            get { return specular_intensity_; }
            set { specular_intensity_ = value; Invalidate(); }
        }

        public Color32f AmbientColor
        {
            get { return ambient_color_; }
            set { ambient_color_ = value; Invalidate(); }
        }

        public Color32f DiffuseColor
        {
            get { return diffuse_color_; }
            set { diffuse_color_ = value; Invalidate(); }
        }

        public Color32f SpecularColor
        {
            get { return specular_color_; }
            set { specular_color_ = value; Invalidate(); }
        }

        public Color32f ClearColor
        {
            get { return clear_color_; }
            set { clear_color_ = value; Invalidate(); }
        }

        public void set_object_type(MainController.e_3dview_object_type type)
        {
            object_type_ = type;
            Invalidate();
        }

        /// <summary>
        /// The bitmap arrives flipped vertically (rows bottom-up, as a GL texture wants); the one
        /// held before for that map type is disposed.
        /// </summary>
        public void set_texture(MainController.e_maptype type, Bitmap bmp)
        {
            switch (type)
            {
                case MainController.e_maptype.MAPTYPE_DIFFUSEMAP:
                    if (diffusemap_ != null) diffusemap_.Dispose();
                    diffusemap_ = bmp;
                    break;
                case MainController.e_maptype.MAPTYPE_NORMALMAP:
                    if (normalmap_ != null) normalmap_.Dispose();
                    normalmap_ = bmp;
                    break;
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.Clear(to_color(clear_color_));

            if (diffusemap_ != null)
            {
                int size = Math.Min(ClientSize.Width, ClientSize.Height);
                int x = (ClientSize.Width - size) / 2;
                int y = (ClientSize.Height - size) / 2;
                // The texture's first row is the image's bottom row, so it goes to the bottom.
                Point[] dest = {
                    new Point(x, y + size), new Point(x + size, y + size), new Point(x, y) };

                Color32f light = ambient_intensity_ * ambient_color_
                    + diffuse_intensity_ * diffuse_color_;
                ColorMatrix tint = new ColorMatrix();
                tint.Matrix00 = light.R;
                tint.Matrix11 = light.G;
                tint.Matrix22 = light.B;
                using (ImageAttributes attr = new ImageAttributes())
                {
                    attr.SetColorMatrix(tint);
                    g.DrawImage(diffusemap_, dest,
                        new Rectangle(0, 0, diffusemap_.Width, diffusemap_.Height),
                        GraphicsUnit.Pixel, attr);
                }
            }

            g.DrawString(object_type_.ToString(), Font, Brushes.White, 2.0f, 2.0f);
        }

        private static Color to_color(Color32f col)
        {
            return Color.FromArgb(
                to_byte(col.R), to_byte(col.G), to_byte(col.B));
        }

        private static int to_byte(float v)
        {
            return (int)(Math.Max(0.0f, Math.Min(v, 1.0f)) * 255.0f + 0.5f);
        }
    }
}
