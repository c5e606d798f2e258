/*
 * Connects the WPF main window to a native image core reached through static Core calls. The
 * window forwards user actions here; this class updates its parameter fields, asks Core to build
 * images and hands the resulting bitmaps back to the window. Opening a photo loads a diffuse image
 * buffer, from which a height map and then a normal map are derived. Changing a height map
 * parameter rebuilds both maps, while changing a normal map parameter rebuilds only the normal
 * map. Native buffers are IntPtr handles owned by this class, released through Core.delete_imgbuf,
 * and each is converted row by row into a Bgr32 WriteableBitmap plus a 64 by 64 thumbnail. The
 * main_window property must be set before initial(), which calls Core.init(), and cleanup() frees
 * all buffers before Core.cleanup().
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ui
{
  // Communication between the main ui callbacks and the code
  public class MainController
  {
    /// <summary>
    /// Identifies the six map slots. selected_map_ holds one of them and decides which full-size
    /// bitmap update_preview_image sends to the window; only the diffuse, height and normal entries
    /// have bitmaps behind them here.
    /// </summary>
    public enum e_maptype
    {
      MAPTYPE_DIFFUSEMAP,
      MAPTYPE_HEIGHTMAP,
      MAPTYPE_NORMALMAP,
      MAPTYPE_SPECMAP,
      MAPTYPE_SHININESSMAP,
      MAPTYPE_AOMAP,
    };

    /// <summary>
    /// Actions routed by toolbar_action; only the open-photo entry does work, and every other entry
    /// shows a placeholder message.
    /// </summary>
    public enum e_toolbar_action_type
    {
      TOOLBARACTIONTYPE_OPENPHOTO,
      TOOLBARACTIONTYPE_OPENPHOTOSET,
      TOOLBARACTIONTYPE_OPENHEIGHTMAP,
      TOOLBARACTIONTYPE_OPENNORMALMAP,
      TOOLBARACTIONTYPE_SAVEPROJECT,
      TOOLBARACTIONTYPE_EXPORTIMAGES,
      TOOLBARACTIONTYPE_BATCHRENDER,
    };

    /// <summary>
    /// Presets map to fixed factors in changed_imageview_zoom_percent. ZOOMLEVEL_FREE marks a
    /// factor set by typed input or the mouse wheel, and that method rejects it.
    /// </summary>
    public enum e_zoom_level
    {
      ZOOMLEVEL_FREE,
      ZOOMLEVEL_25PERCENT,
      ZOOMLEVEL_50PERCENT,
      ZOOMLEVEL_75PERCENT,
      ZOOMLEVEL_100PERCENT,
      ZOOMLEVEL_150PERCENT,
      ZOOMLEVEL_200PERCENT,
    };

    public enum e_3dview_object_type
    {
      THREEDVIEW_OBJECTTYPE_SQUARE,
      THREEDVIEW_OBJECTTYPE_CYLINDER,
      THREEDVIEW_OBJECTTYPE_BOX,
    };

    /// <summary>
    /// Selects which light colour or intensity the 3D view handlers change.
    /// </summary>
    public enum e_illum_type
    {
      ILLUMTYPE_AMBIENT,
      ILLUMTYPE_DIFFUSE,
      ILLUMTYPE_SPECULAR,
    };

    /// <summary>
    /// At 96 DPI one WPF device-independent unit equals one pixel, so bitmaps appear at their pixel
    /// size before any zoom is applied.
    /// </summary>
    private const double DPI = 96.0;
    
    /// <summary>
    /// Set through the main_window property. Most public methods dereference it, so it must be set
    /// before initial() or any callback runs.
    /// </summary>
    private MainWindow main_window_ = null;

    /// <summary>
    /// Read by update_preview_image after each regeneration, so the preview keeps showing the map
    /// the user picked.
    /// </summary>
    private e_maptype selected_map_ = e_maptype.MAPTYPE_DIFFUSEMAP;
    private e_zoom_level zoom_level_ = e_zoom_level.ZOOMLEVEL_100PERCENT;
    /// <summary>
    /// Shared by the three zoom methods. Presets overwrite it, typed input sets it directly, and
    /// wheel steps add or subtract 0.1.
    /// </summary>
    private double zoom_scale_factor_ = 1.0;
    /// <summary>
    /// Carries the wheel delta left over between events until the total reaches a whole notch of
    /// 120 in either direction.
    /// </summary>
    private int wheeldelta_accum_ = 0;

    // Height map generation parameters

    // Selected Channel(s)
    private Core.e_hmap_channel hmap_channel_ =
      Core.e_hmap_channel.HMAPSRC_LUMINANCE;
    // Values before this are negative, values behind are positive.
    private float hmap_neutral_value_         = 0.5f;
    private bool  hmap_preequalize_           = false;
    // Invert red, green and blue value respectively
    private bool  hmap_invr_                  = false;
    private bool  hmap_invg_                  = false;
    private bool  hmap_invb_                  = false;
    // Pre blur.
    private bool  hmap_have_preblur_          = false;
    private int   hmap_preblur_size_          = 1;
    private Core.e_hmap_blur_type hmap_preblur_type_ =
      Core.e_hmap_blur_type.HMAP_BLURTYPE_GAUSSIAN;
    private int   hmap_preblur_threshold_     = 999;
    // Clip minimum/maximum level.
    private bool  hmap_have_clipmin_          = false;
    private bool  hmap_have_clipmax_          = false;
    /// <summary>
    /// Stored as 0..1 fractions. hmap_have_clipmin_ and hmap_have_clipmax_ are derived from these
    /// by the change handlers, and either flag turns on the core CLIP flag.
    /// </summary>
    private float hmap_clip_min_              = 0.0f;
    private float hmap_clip_max_              = 1.0f;
    // Amount of selective blur.
    Boolean hmap_apply_selectiveblur_         = false;
    int     hmap_selectiveblur_size_          = 1;
    float   hmap_selectiveblur_threshold_     = 0.5f;
    // Frequency weights.
    float hmap_hifreqweight_                  = 1.0f;
    float hmap_midfreqweight_                 = 1.0f;
    float hmap_lofreqweight_                  = 1.0f;
    // Post blur.
    private bool  hmap_have_postblur_         = false;
    /// <summary>
    /// The size is passed to the core even when hmap_have_postblur_ is false; only the flag decides
    /// whether the POSTBLUR bit is set.
    /// </summary>
    private int   hmap_postblur_size_         = 1;
    private Core.e_hmap_blur_type hmap_postblur_type_ =
      Core.e_hmap_blur_type.HMAP_BLURTYPE_GAUSSIAN;
    
    // Normal map generation parameters
    private bool  nmap_invx_                 = false;
    private bool  nmap_invy_                 = false;
    /// <summary>
    /// Stored in the integer form Core.calc_normalmap_from_heightmap takes; the change handlers
    /// round or truncate slider floats into these.
    /// </summary>
    private uint  nmap_elevation_            = 1;
    private uint  nmap_shapegain_            = 1;
    private uint  nmap_blur_size_            = 0;
    private Core.e_hmap_blur_type nmap_blur_type_ =
      Core.e_hmap_blur_type.HMAP_BLURTYPE_GAUSSIAN;
    private bool  nmap_sharpen_              = false;
    
    // Thumbnail images for maps
    static private int thumbnail_width = 64;
    /// <summary>
    /// create_thumbnail compares source sizes against these values to decide whether resampling is
    /// needed.
    /// </summary>
    static private int thumbnail_height = 64;
    
    /// <summary>
    /// These thumbnail objects are only assigned in the constructor and rewritten in place
    /// afterwards, so the references handed to the window stay valid and only their pixels change.
    /// </summary>
    private WriteableBitmap bmp_thumbnail_diffusemap_ = null;
    private WriteableBitmap bmp_thumbnail_hmap_       = null;
    private WriteableBitmap bmp_thumbnail_nmap_       = null;
    private WriteableBitmap bmp_thumbnail_specmap_    = null;
    private WriteableBitmap bmp_thumbnail_shininessmap_ = null;
    private WriteableBitmap bmp_thumbnail_aomap_      = null;

    /// <summary>
    /// A black 512 by 512 placeholder that initial() shows as the preview before any map exists.
    /// </summary>
    private WriteableBitmap bmp_textureview_ = null;
    
    // Full resolution map images
    private WriteableBitmap bmp_diffusemap_  = null;
    /// <summary>
    /// Both start as black 512 by 512 placeholders. Each successful regeneration replaces them with
    /// new objects sized to the core image, so the window must be given the new reference again.
    /// </summary>
    private WriteableBitmap bmp_hmap_        = null;
    private WriteableBitmap bmp_nmap_        = null;

    // Core images
    IntPtr imgbuf_diffusemap_ = IntPtr.Zero;
    /// <summary>
    /// IntPtr.Zero means no image. A non-zero handle is released with Core.delete_imgbuf before it
    /// is replaced and again in cleanup().
    /// </summary>
    IntPtr imgbuf_hmap_       = IntPtr.Zero;
    IntPtr imgbuf_nmap_       = IntPtr.Zero;

    
    /// <summary>
    /// Thumbnails, the preview and the height and normal maps start out as black bitmaps so the
    /// window has something to show before any photo is loaded.
    /// </summary>
    public MainController()
    {
      // Fill thumbnails with black
      bmp_thumbnail_diffusemap_ = new WriteableBitmap(
        thumbnail_width, thumbnail_height, DPI, DPI, PixelFormats.Bgr32, null);   
      fill_bmp(bmp_thumbnail_diffusemap_, 0, 0, 0);

      bmp_thumbnail_hmap_ = new WriteableBitmap(
        thumbnail_width, thumbnail_height, DPI, DPI, PixelFormats.Bgr32, null);
      fill_bmp(bmp_thumbnail_hmap_, 0, 0, 0);

      bmp_thumbnail_nmap_ = new WriteableBitmap(
        thumbnail_width, thumbnail_height, DPI, DPI, PixelFormats.Bgr32, null);
      fill_bmp(bmp_thumbnail_nmap_, 0, 0, 0);

      bmp_thumbnail_specmap_ = new WriteableBitmap(
        thumbnail_width, thumbnail_height, DPI, DPI, PixelFormats.Bgr32, null);
      fill_bmp(bmp_thumbnail_specmap_, 0, 0, 0);

      bmp_thumbnail_shininessmap_ = new WriteableBitmap(
        thumbnail_width, thumbnail_height, DPI, DPI, PixelFormats.Bgr32, null);
      fill_bmp(bmp_thumbnail_shininessmap_, 0, 0, 0);

      bmp_thumbnail_aomap_ = new WriteableBitmap(
        thumbnail_width, thumbnail_height, DPI, DPI, PixelFormats.Bgr32, null);
      fill_bmp(bmp_thumbnail_aomap_, 0, 0, 0);
      
      // The preview, height and normal placeholders are 512 by 512; the height and normal ones are
      // later replaced at the core image size.
      bmp_textureview_ = new WriteableBitmap(
        512, 512, DPI, DPI, PixelFormats.Bgr32, null);
      fill_bmp(bmp_textureview_, 0, 0, 0);

      bmp_hmap_ = new WriteableBitmap(
        512, 512, DPI, DPI, PixelFormats.Bgr32, null);
      fill_bmp(bmp_hmap_, 0, 0, 0);

      bmp_nmap_ = new WriteableBitmap(
        512, 512, DPI, DPI, PixelFormats.Bgr32, null);
      fill_bmp(bmp_nmap_, 0, 0, 0);
    }

    /// <summary>
    /// A write-only setter with no getter; the value must be in place before initial() or any other
    /// callback runs.
    /// </summary>
    public MainWindow main_window
    {
      set { this.main_window_ = value; }
    }

    // ------------------------------------------------------------------
    // Methods called from main ui.
    // ------------------------------------------------------------------

    public void initial()
    {
      // Core.init() runs before any other Core call. The rest of the method only hands the current
      // thumbnails, the preview placeholder and the default parameters to the window.
      Core.init();
      
      main_window_.set_map_thumbnail(
        e_maptype.MAPTYPE_DIFFUSEMAP, bmp_thumbnail_diffusemap_);
      main_window_.set_map_thumbnail(
        e_maptype.MAPTYPE_HEIGHTMAP, bmp_thumbnail_hmap_);
      main_window_.set_map_thumbnail(
        e_maptype.MAPTYPE_NORMALMAP, bmp_thumbnail_nmap_);
      main_window_.set_map_thumbnail(
        e_maptype.MAPTYPE_SPECMAP, bmp_thumbnail_specmap_);
      main_window_.set_map_thumbnail(
        e_maptype.MAPTYPE_SHININESSMAP, bmp_thumbnail_shininessmap_);
      main_window_.set_map_thumbnail(
        e_maptype.MAPTYPE_AOMAP, bmp_thumbnail_aomap_);
      
      main_window_.set_preview_image(bmp_textureview_);

      // Update UI to initial values
      main_window_.set_hmapgenprops_channel(hmap_channel_);
      main_window_.set_hmapgenprops_preequalize(hmap_preequalize_);
      main_window_.set_hmapgenprops_invr(hmap_invr_);
      main_window_.set_hmapgenprops_invg(hmap_invg_);
      main_window_.set_hmapgenprops_invb(hmap_invb_);
      main_window_.set_hmapgenprops_preblursize(hmap_preblur_size_);
      main_window_.set_hmapgenprops_preblurtype(hmap_preblur_type_);
      main_window_.set_hmapgenprops_preblurthreshold(hmap_preblur_threshold_);
      main_window_.set_hmapgenprops_postblursize(hmap_postblur_size_);
      main_window_.set_hmapgenprops_postblurtype(hmap_postblur_type_);
      // The selective blur controls start enabled or disabled to match hmap_apply_selectiveblur_,
      // which defaults to false.
      main_window_.endisable_hmapgenprops_selectiveblur_controls(
        hmap_apply_selectiveblur_);
    }
    
    /// <summary>
    /// Each handle is zeroed after release, so a repeated cleanup() or a later IntPtr.Zero check
    /// will not release it again. Core.cleanup() comes last, so every buffer is freed while the
    /// core is still active.
    /// </summary>
    public void cleanup()
    {
      // Release core images
      if(imgbuf_diffusemap_ != IntPtr.Zero)
      {
        Core.delete_imgbuf(imgbuf_diffusemap_);
        imgbuf_diffusemap_ = IntPtr.Zero;
      }
      if(imgbuf_hmap_ != IntPtr.Zero)
      {
        Core.delete_imgbuf(imgbuf_hmap_);
        imgbuf_hmap_ = IntPtr.Zero;
      }
      if(imgbuf_nmap_ != IntPtr.Zero)
      {
        Core.delete_imgbuf(imgbuf_nmap_);
        imgbuf_nmap_ = IntPtr.Zero;
      }

      Core.cleanup();
    }
    
    /// <summary>
    /// Opening a photo returns early and never reaches the message box. Each other listed action
    /// shows its placeholder text, and a value outside the listed cases shows an empty message.
    /// </summary>
    public void toolbar_action(e_toolbar_action_type type)
    {
      string msg_text = "";

      switch(type)
      {
      case e_toolbar_action_type.TOOLBARACTIONTYPE_OPENPHOTO:
        handle_openphoto();
        return;
      case e_toolbar_action_type.TOOLBARACTIONTYPE_OPENPHOTOSET:
        msg_text = "OpenPhotoSet: n.i.y";
        break;
      case e_toolbar_action_type.TOOLBARACTIONTYPE_OPENHEIGHTMAP:
        msg_text = "OpenHeightMap: n.i.y";
        break;
      case e_toolbar_action_type.TOOLBARACTIONTYPE_OPENNORMALMAP:
        msg_text = "OpenNormalMap: n.i.y";
        break;
      case e_toolbar_action_type.TOOLBARACTIONTYPE_SAVEPROJECT:
        msg_text = "SaveProject: n.i.y";
        break;
      case e_toolbar_action_type.TOOLBARACTIONTYPE_EXPORTIMAGES:
        msg_text = "ExportImages: n.i.y";
        break;
      case e_toolbar_action_type.TOOLBARACTIONTYPE_BATCHRENDER:
        msg_text = "BatchRender: n.i.y";
        break;
      }
      main_window_.show_messagebox(msg_text, "n.i.y");
    }

    /// <summary>
    /// The choice is stored first so later regenerations, through update_preview_image, keep
    /// showing the same map. Before a photo is opened, bmp_diffusemap_ is still null and is passed
    /// on as it is. The three maps without bitmaps only show a message and leave the preview
    /// unchanged. In every case the map selections are reset and the chosen one is highlighted.
    /// </summary>
    public void selected_map(e_maptype type)
    {
      selected_map_ = type;
      string msg_text = "";
      
      switch(type)
      {
      case e_maptype.MAPTYPE_DIFFUSEMAP:
        main_window_.set_preview_image(bmp_diffusemap_);
        break;
      case e_maptype.MAPTYPE_HEIGHTMAP:
        main_window_.set_preview_image(bmp_hmap_);
        break;
      case e_maptype.MAPTYPE_NORMALMAP:
        main_window_.set_preview_image(bmp_nmap_);
        break;
      case e_maptype.MAPTYPE_SPECMAP:
        msg_text = "SpecMap selected: n.i.y";
        main_window_.show_messagebox(msg_text, "n.i.y");
        break;
      case e_maptype.MAPTYPE_SHININESSMAP:
        msg_text = "ShininessMap selected: n.i.y";
        main_window_.show_messagebox(msg_text, "n.i.y");
        break;
      case e_maptype.MAPTYPE_AOMAP:
        msg_text = "AOMap selected: n.i.y";
        main_window_.show_messagebox(msg_text, "n.i.y");
        break;
      }

      // Highlight selected map
      main_window_.reset_mapselections();
      main_window_.set_mapselection(type);
    }

    /// <summary>
    /// ShowDialog returns a nullable bool; only an explicit true continues, and both null and false
    /// count as cancel.
    /// </summary>
    public void hmap_save_clicked()
    {
      // Show export dialog
      ExportImageDlg dlg = new ExportImageDlg();
      
      dlg.Owner = main_window_;
      dlg.set_title("Save height map");
      dlg.set_fileformat(ExportImageDlg.e_fileformat.PNG);

      Nullable<bool> dlgres = dlg.ShowDialog();
      if(!dlgres.HasValue)
        return;
      if(dlgres.Value != true)
        return;

      // Get user entered values
      string  filepath = dlg.entered_filepath();

      // The core writes any error text into this buffer, with its capacity of 1024 passed as the
      // limit. A non-empty result after the call is the only failure signal checked here.
      StringBuilder err_msg = new StringBuilder(1024);

      // Save!
      Core.core_saveimage_png(err_msg, err_msg.Capacity, filepath, imgbuf_hmap_);

      if(err_msg.Length > 0)
      {
        main_window_.show_messagebox(
          err_msg.ToString(), "Saving of height map failed");
      }
    }

    /// <summary>
    /// Uses the same dialog and error-buffer flow as hmap_save_clicked, plus a mapping for the
    /// three output channels.
    /// </summary>
    public void nmap_save_clicked()
    {
      // show export dialog
      ExportNormalMapDlg dlg = new ExportNormalMapDlg();
      
      dlg.Owner = main_window_;
      dlg.set_title("Save normal map");
      dlg.set_fileformat(ExportNormalMapDlg.e_fileformat.PNG);

      Nullable<bool> dlgres = dlg.ShowDialog();
      if(!dlgres.HasValue)
        return;
      if(dlgres.Value != true)
        return;

      // Get user entered values
      string  filepath = dlg.entered_filepath();
      // Each output colour channel is mapped to a component index: X gives 0, Y gives 1 and any
      // other choice gives 2. For example, R=Y, G=X and any third choice for B passes 1, 0 and 2
      // to Core.core_saveimage_nmap_png.
      int     chan_r   = 0; switch(dlg.entered_channelr()) {
        case ExportNormalMapDlg.e_channel.X: break;
        case ExportNormalMapDlg.e_channel.Y: chan_r = 1; break;
        default                            : chan_r = 2; break; }
      int     chan_g   = 0; switch(dlg.entered_channelg()) {
        case ExportNormalMapDlg.e_channel.X: break;
        case ExportNormalMapDlg.e_channel.Y: chan_g = 1; break;
        default                            : chan_g = 2; break; }
      int     chan_b   = 0; switch(dlg.entered_channelb()) {
        case ExportNormalMapDlg.e_channel.X: break;
        case ExportNormalMapDlg.e_channel.Y: chan_b = 1; break;
        default                            : chan_b = 2; break; }

      StringBuilder err_msg = new StringBuilder(1024);

      // Save!
      Core.core_saveimage_nmap_png(err_msg, err_msg.Capacity, filepath, imgbuf_nmap_,
        chan_r, chan_g, chan_b);

      if(err_msg.Length > 0)
      {
        main_window_.show_messagebox(
          err_msg.ToString(), "Saving of normal map failed");
      }
    }
    
    /// <summary>
    /// Maps a preset to its scale factor and stores both values. ZOOMLEVEL_FREE has no fixed
    /// factor, so it throws ArgumentException before any state changes. For example,
    /// ZOOMLEVEL_150PERCENT stores 1.5 and sends it to the preview.
    /// </summary>
    public void changed_imageview_zoom_percent(e_zoom_level zoom_level)
    {
      double zoom_factor = 1.0;
      switch(zoom_level)
      {
      case e_zoom_level.ZOOMLEVEL_FREE:
        throw new ArgumentException();
      case e_zoom_level.ZOOMLEVEL_25PERCENT:
        zoom_factor = 0.25;
        break;
      case e_zoom_level.ZOOMLEVEL_50PERCENT:
        zoom_factor = 0.5;
        break;
      case e_zoom_level.ZOOMLEVEL_75PERCENT:
        zoom_factor = 0.75;
        break;
      case e_zoom_level.ZOOMLEVEL_100PERCENT:
        zoom_factor = 1.0;
        break;
      case e_zoom_level.ZOOMLEVEL_150PERCENT:
        zoom_factor = 1.5;
        break;
      case e_zoom_level.ZOOMLEVEL_200PERCENT:
        zoom_factor = 2.0;
        break;
      }

      this.zoom_level_        = zoom_level;
      this.zoom_scale_factor_ = zoom_factor;
      
      main_window_.set_preview_zoom(zoom_factor);
    }
    
    /// <summary>
    /// Typed percentages are clamped to 1..1000 and divided by 100: 0 or -5 becomes 0.01, 250
    /// becomes 2.5 and 5000 becomes 10.0. The level switches to ZOOMLEVEL_FREE because the factor
    /// may match no preset.
    /// </summary>
    public void changed_imageview_zoom_percent_userinput(int percent)
    {
      if(percent > 1000) percent = 1000;
      if(percent <= 0) percent = 1;

      this.zoom_level_        = e_zoom_level.ZOOMLEVEL_FREE;
      this.zoom_scale_factor_ = percent/100.0;

      main_window_.set_preview_zoom(zoom_scale_factor_);
    }
    
    /// <summary>
    /// Wheel deltas accumulate until at least one whole notch of 120 is reached in either
    /// direction; smaller totals return without changing anything.
    /// </summary>
    public void changed_imageview_zoom_free(int wheeldelta)
    {
      wheeldelta_accum_ += wheeldelta;

      if(wheeldelta_accum_ < 120 && wheeldelta_accum_ >= 0)
        return;
      if(wheeldelta_accum_ > -120 && wheeldelta_accum_ < 0)
        return;

      // Number of whole wheel notches.
      bool negative = (wheeldelta_accum_ < 0);
      int abs_wheeldelta = (negative ? -wheeldelta_accum_ : wheeldelta_accum_);
      int wheel_notches = abs_wheeldelta/120;
      if(wheel_notches <= 0)
        return;

      // One call changes the factor by 0.1 only, however many notches were gathered, and then
      // removes all whole notches from the accumulator. For example, -130 gives one notch, lowers
      // the factor by 0.1 and leaves -10 for the next event; 360 raises the factor by 0.1 and
      // leaves 0.
      zoom_scale_factor_ += (negative ? -0.1 : 0.1);

      // Ignore negative descaling.
      if(zoom_scale_factor_ < 0.001)
      {
        // A factor stepped below 0.001, such as 0.05 - 0.1 = -0.05, is reset to 0.01 so the
        // preview scale stays positive.
        zoom_scale_factor_ = 0.01;
      }
      
      wheeldelta_accum_ -= (negative ? -wheel_notches : wheel_notches)*120;

      // Any wheel step leaves the preset levels, so the level is marked free.
      zoom_level_ = e_zoom_level.ZOOMLEVEL_FREE;
      
      main_window_.set_preview_zoom(zoom_scale_factor_);
    }

    public void changed_3Dview_object_type(e_3dview_object_type type)
    {
      main_window_.set_3Dview_object_type(type);
    }

    /// <summary>
    /// The dialog edits a copy passed by ref and returns false on cancel, which leaves the light
    /// unchanged.
    /// </summary>
    public void clicked_3dview_material_color(e_illum_type illum_type, Color32f current_color)
    {
      Color32f new_color = new Color32f(current_color.R, current_color.G, current_color.B);
      if(!main_window_.show_colorsel_dlg(ref new_color))
      {
        // Clicked 'cancel'
        return;
      }

      switch(illum_type)
      {
      case e_illum_type.ILLUMTYPE_AMBIENT:
        main_window_.set_3Dview_light_ambientcolor(new_color);
        break;
      case e_illum_type.ILLUMTYPE_DIFFUSE:
        main_window_.set_3Dview_light_diffusecolor(new_color);
        break;
      case e_illum_type.ILLUMTYPE_SPECULAR:
        main_window_.set_3Dview_light_specularcolor(new_color);
        break;
      }

      // The matching colour button is refreshed from illum_type alone, after the light has been
      // set.
      main_window_.update_button_matcolor(illum_type);
    }
    
    public void changed_3dview_material_intensity(e_illum_type illum_type, float intensity)
    {
      switch(illum_type)
      {
      case e_illum_type.ILLUMTYPE_AMBIENT:
        main_window_.set_3Dview_light_ambientintensity(intensity);
        break;
      case e_illum_type.ILLUMTYPE_DIFFUSE:
        main_window_.set_3Dview_light_diffuseintensity(intensity);
        break;
      case e_illum_type.ILLUMTYPE_SPECULAR:
        main_window_.set_3Dview_light_specularintensity(intensity);
        break;
      }
    }

    /// <summary>
    /// Follows the same copy-and-dialog pattern as clicked_3dview_material_color; on confirm, both
    /// the 3D view background and its button get the new colour.
    /// </summary>
    public void clicked_3dview_bg_col(Color32f current_color)
    {
      Color32f new_color = new Color32f(current_color.R, current_color.G, current_color.B);
      if(!main_window_.show_colorsel_dlg(ref new_color))
      {
        // Clicked 'cancel'
        return;
      }

      main_window_.set_3Dview_bgcol(new_color);
      main_window_.update_button_bgcol(new_color);
    }

    /// <summary>
    /// Each height map parameter handler stores its value and then rebuilds the height map and the
    /// normal map derived from it.
    /// </summary>
    public void changed_hmapgenprops_channels(Core.e_hmap_channel channel)
    {
      hmap_channel_ = channel;
      update_hmap_incl_deps();
    }

    public void changed_hmapgenprops_preequalize(bool normalize)
    {
      hmap_preequalize_ = normalize;
      update_hmap_incl_deps();
    }

    public void changed_hmapgenprops_invr(bool val)
    {
      hmap_invr_ = val;
      update_hmap_incl_deps();
    }

    public void changed_hmapgenprops_invg(bool val)
    {
      hmap_invg_ = val;
      update_hmap_incl_deps();
    }

    public void changed_hmapgenprops_invb(bool val)
    {
      hmap_invb_ = val;
      update_hmap_incl_deps();
    }

    /// <summary>
    /// The value is divided by 999, so 0 gives 0.0, 999 gives 1.0 and 499.5 gives 0.5.
    /// </summary>
    public void changed_hmapgenprops_neutralval(float val)
    {
      hmap_neutral_value_ = val/999.0f;
      update_hmap_incl_deps();
    }
    
    /// <summary>
    /// Clipping at the bottom is flagged only when the limit is not exactly 0. An input of 0 leaves
    /// it off, while 1 gives about 0.001 and turns it on.
    /// </summary>
    public void changed_hmapgenprops_clipmin(float val)
    {
      hmap_clip_min_ = val/999.0f;
      this.hmap_have_clipmin_ = (hmap_clip_min_ != 0.0f);
      update_hmap_incl_deps();
    }

    /// <summary>
    /// Clipping at the top counts only when the limit differs from 1.0. An input of 999 gives
    /// exactly 1.0f and leaves hmap_have_clipmax_ false.
    /// </summary>
    public void changed_hmapgenprops_clipmax(float val)
    {
      this.hmap_clip_max_ = val/999.0f;
      this.hmap_have_clipmax_ = (hmap_clip_max_ != 1.0f);
      update_hmap_incl_deps();
    }

    /// <summary>
    /// Besides storing the flag, this enables or disables the window's selective blur controls to
    /// match, then rebuilds the maps.
    /// </summary>
    public void changed_hmapgenprops_selectiveblur(bool val)
    {
      this.hmap_apply_selectiveblur_ = val;

      // Endisable corresponding widgets
      main_window_.endisable_hmapgenprops_selectiveblur_controls(val);

      update_hmap_incl_deps();
    }
    
    /// <summary>
    /// The float is truncated, so 3.9 gives a size of 3.
    /// </summary>
    public void changed_hmapgenprops_selectiveblursize(float val)
    {
      this.hmap_selectiveblur_size_ = (int)val;
      update_hmap_incl_deps();
    }
    
    public void changed_hmapgenprops_selectiveblurthreshold(float val)
    {
      this.hmap_selectiveblur_threshold_ = val/999.0f;
      update_hmap_incl_deps();
    }
    
    /// <summary>
    /// Each frequency weight is its input divided by 999; for example, 999 gives 1.0, the field's
    /// default.
    /// </summary>
    public void changed_hmapgenprops_hifreqweight(float val)
    {
      this.hmap_hifreqweight_ = val/999.0f;
      update_hmap_incl_deps();
    }

    public void changed_hmapgenprops_midfreqweight(float val)
    {
      this.hmap_midfreqweight_ = val/999.0f;
      update_hmap_incl_deps();
    }

    public void changed_hmapgenprops_lofreqweight(float val)
    {
      this.hmap_lofreqweight_ = val/999.0f;
      update_hmap_incl_deps();
    }

    /// <summary>
    /// Post blur is flagged only for sizes above 2. An input of 2.9 truncates to 2 and leaves it
    /// off, while 3.0 turns it on.
    /// </summary>
    public void changed_hmapgenprops_postblursize(float val)
    {
      this.hmap_postblur_size_ = (int)val;
      this.hmap_have_postblur_ = (this.hmap_postblur_size_ > 2);
      update_hmap_incl_deps();
    }

    public void changed_hmapgenprops_postblurtype(Core.e_hmap_blur_type type)
    {
      this.hmap_postblur_type_ = type;
      update_hmap_incl_deps();
    }

    /// <summary>
    /// Each normal map handler stores its value and rebuilds only the normal map from the current
    /// height map.
    /// </summary>
    public void changed_nmapgenprops_invx(bool invert)
    {
      this.nmap_invx_ = invert;
      update_nmap_incl_deps();
    }

    public void changed_nmapgenprops_invy(bool invert)
    {
      this.nmap_invy_ = invert;
      update_nmap_incl_deps();
    }

    /// <summary>
    /// The value is divided by 10 and rounded to nearest by adding 0.5 before truncation: 25 gives
    /// 3, 24 gives 2 and 4 gives 0.
    /// </summary>
    public void changed_nmapgenprops_elevation(float elevation)
    {
      this.nmap_elevation_ = (uint)(elevation/10.0f + 0.5f);
      update_nmap_incl_deps();
    }

    /// <summary>
    /// The value is truncated to an unsigned integer, so 2.7 gives 2.
    /// </summary>
    public void changed_nmapgenprops_shapegain(float shapegain)
    {
      this.nmap_shapegain_ = (uint)shapegain;
      update_nmap_incl_deps();
    }

    /// <summary>
    /// The value is doubled and rounded to nearest: 1.3 gives 3 (2.6 + 0.5 = 3.1), and 2.0 gives 4.
    /// </summary>
    public void changed_nmapgenprops_blursize(float blursize)
    {
      this.nmap_blur_size_ = (uint)(blursize*2.0f + 0.5f);
      update_nmap_incl_deps();
    }

    public void changed_nmapgenprops_blurtype(Core.e_hmap_blur_type type)
    {
      this.nmap_blur_type_ = type;
      update_nmap_incl_deps();
    }

    public void changed_nmapgenprops_sharpen(bool sharpen)
    {
      this.nmap_sharpen_ = sharpen;
      update_nmap_incl_deps();
    }

    /// <summary>
    /// Only the matching slider or button in the window is updated; no map is rebuilt.
    /// </summary>
    public void changed_preview3D_material_intensity(e_illum_type illum_type, float intensity)
    {
      main_window_.update_slider_matintensity(illum_type, intensity);
    }

    public void changed_preview3D_material_color(e_illum_type illum_type)
    {
      main_window_.update_button_matcolor(illum_type);
    }
    
    // ------------------------------------------------------------------
    // Private helper methods
    // ------------------------------------------------------------------

    // Fill bitmap with one color.
    private void fill_bmp(WriteableBitmap bmp, byte r, byte g, byte b)
    {
      // Assumes 4 bytes per pixel, matching the Bgr32 bitmaps made here. One row is built in blue,
      // green, red, 255 byte order and then written to every row. For a 64-pixel-wide thumbnail
      // the row is 256 bytes and is written 64 times.
      int width  = bmp.PixelWidth;
      int height = bmp.PixelHeight;

      byte[] linebuf = new byte[width*4];
      for(int x = 0; x < width; x++)
      {
        linebuf[4*x]     = b;
        linebuf[4*x + 1] = g;
        linebuf[4*x + 2] = r;
        linebuf[4*x + 3] = 255;
      }

      Int32Rect line_rect = new Int32Rect(0, 0, width, 1);
      for(int y = 0; y < height; y++)
      {
        bmp.WritePixels(line_rect, linebuf, width*4, 0, y);
      }
    }

    /// <summary>
    /// Re-sends the selected full-size bitmap to the window. This is needed after a rebuild because
    /// the height and normal bitmaps are replaced by new objects. The spec, shininess and AO slots
    /// have no bitmap, so the preview stays as it is for them.
    /// </summary>
    private void update_preview_image()
    {
      switch(this.selected_map_)
      {
      case e_maptype.MAPTYPE_DIFFUSEMAP:
        main_window_.set_preview_image(bmp_diffusemap_);
        break;
      case e_maptype.MAPTYPE_HEIGHTMAP:
        main_window_.set_preview_image(bmp_hmap_);
        break;
      case e_maptype.MAPTYPE_NORMALMAP:
        main_window_.set_preview_image(bmp_nmap_);
        break;
      case e_maptype.MAPTYPE_SPECMAP:
      case e_maptype.MAPTYPE_SHININESSMAP:
      case e_maptype.MAPTYPE_AOMAP:
        break;
      }
    }

    /// <summary>
    /// Rounds up to a power of two by decrementing, copying the highest set bit into every lower
    /// bit, then incrementing. For example, 100 becomes 99 (binary 1100011), then 127, then 128,
    /// while 64 stays 64. For 0, the decrement wraps to uint.MaxValue and the increment wraps back
    /// to 0.
    /// </summary>
    private uint next_poweroftwo(uint v)
    {
      v--;
      v |= v >> 1;
      v |= v >> 2;
      v |= v >> 4;
      v |= v >> 8;
      v |= v >> 16;
      v++;
      return v;
    }

    private void handle_openphoto()
    {
      string result =
        main_window_.show_openfiledlg(
          "", "Image files (*.png,*.jpg,*.jpeg)|*.png;*.jpg;*.jpeg|" +
          "PNG files (*.png)|*.png|" +
          "JPEG files (*.jpg,*.jpeg)|*.jpg;*.jpeg");

      // An empty path from the dialog means the user cancelled.
      if(result.Length == 0)
        return;

      IntPtr src_imgbuf = Core.load_image(result);

      if(src_imgbuf == System.IntPtr.Zero)
      {
        main_window_.show_messagebox(
          "Core.load_image() returned nullptr", "Error");
        return;
      }

      // The previous diffuse buffer is released only after the new one has loaded, so a failed
      // load keeps the current image and maps.
      if(imgbuf_diffusemap_ != System.IntPtr.Zero)
      {
        Core.delete_imgbuf(imgbuf_diffusemap_);
      }

      imgbuf_diffusemap_ = src_imgbuf;

      // The full-size bitmap is sized from the core image, because convert_imgbuf_b8g8r8x8 takes
      // its row count and width from the bitmap.
      uint width  = Core.imgbuf_w(imgbuf_diffusemap_);
      uint height = Core.imgbuf_h(imgbuf_diffusemap_);

      // Convert core image to full resolution WriteableBitmap
      bmp_diffusemap_ =
        new WriteableBitmap(
          (int)(width), (int)(height), DPI, DPI,
          PixelFormats.Bgr32, null);
      convert_imgbuf_b8g8r8x8(bmp_diffusemap_, imgbuf_diffusemap_);

      // Convert core image to thumbnail WriteableBitmap
      create_thumbnail(bmp_thumbnail_diffusemap_,
        imgbuf_diffusemap_, width, height);

      // Create heightmap
      update_hmap_incl_deps();

      // Show WriteableBitmap
      {
        // The rebuild above has already replaced the height and normal bitmaps, so the thumbnails,
        // the preview and the 3D textures are sent afterwards using the new references.
        main_window_.set_map_thumbnail(
          e_maptype.MAPTYPE_DIFFUSEMAP, bmp_thumbnail_diffusemap_);
        main_window_.set_map_thumbnail(
            e_maptype.MAPTYPE_HEIGHTMAP, bmp_thumbnail_hmap_);
        main_window_.set_map_thumbnail(
            e_maptype.MAPTYPE_NORMALMAP, bmp_thumbnail_nmap_);
        this.update_preview_image();

        main_window_.set_3Dview_texture(
          e_maptype.MAPTYPE_DIFFUSEMAP, bmp_diffusemap_);
        main_window_.set_3Dview_texture(
          e_maptype.MAPTYPE_NORMALMAP, bmp_nmap_);
      }
    }

    /// <summary>
    /// Called from update_hmap_incl_deps, which has already zeroed imgbuf_hmap_, so the release
    /// below runs only if this method is called with a live handle.
    /// </summary>
    private void diffusemap_to_heightmap()
    {
      // Release old height map
      if(imgbuf_hmap_ != IntPtr.Zero)
      {
        Core.delete_imgbuf(imgbuf_hmap_);
      }

      // Each enabled option adds its Core flag bit, and clip min and max share one CLIP bit. The
      // clip limits, blur settings and weights are passed on whatever the flags are.
      int flags = 0;
      flags |= (hmap_preequalize_
        ? Core.CALCHMAPFROMPHOTO_FLAG_PREEQUALIZE : 0);

      flags |= (hmap_invr_
        ? Core.CALCHMAPFROMPHOTO_FLAG_INVERT_R : 0);
      flags |= (hmap_invg_
        ? Core.CALCHMAPFROMPHOTO_FLAG_INVERT_G : 0);
      flags |= (hmap_invb_
        ? Core.CALCHMAPFROMPHOTO_FLAG_INVERT_B : 0);

      flags |= ((hmap_have_clipmin_ || hmap_have_clipmax_)
        ? Core.CALCHMAPFROMPHOTO_FLAG_CLIP : 0);

      flags |= (hmap_apply_selectiveblur_
        ? Core.CALCHMAPFROMPHOTO_FLAG_SELBLUR : 0);

      flags |= (hmap_have_postblur_
        ? Core.CALCHMAPFROMPHOTO_FLAG_POSTBLUR : 0);
      
      // Update height map
      imgbuf_hmap_ =
        Core.calc_heightmap_from_photo(imgbuf_diffusemap_,
          (uint)(this.hmap_channel_), flags,
          hmap_neutral_value_,
          hmap_clip_min_, hmap_clip_max_,
          hmap_selectiveblur_size_, hmap_selectiveblur_threshold_,
          hmap_hifreqweight_, hmap_midfreqweight_, hmap_lofreqweight_,
          hmap_postblur_size_, (uint)hmap_postblur_type_);

      // On core failure, imgbuf_hmap_ stays IntPtr.Zero and the existing bitmaps are blacked in
      // place at their current size; heightmap_to_normalmap then sees no height map.
      if(imgbuf_hmap_ == IntPtr.Zero)
      {
        // Error in core. Just put black height maps.
        fill_bmp(bmp_hmap_, 0, 0, 0);
        fill_bmp(bmp_thumbnail_hmap_, 0, 0, 0);
        return;
      }

      // Each success makes a new bitmap object at the core size, so callers must pass bmp_hmap_ to
      // the window again.
      uint width  = Core.imgbuf_w(imgbuf_hmap_);
      uint height = Core.imgbuf_h(imgbuf_hmap_);

      // Convert core image to full resolution WriteableBitmap
      bmp_hmap_ = new WriteableBitmap(
        (int)(width), (int)(height), DPI, DPI, PixelFormats.Bgr32, null);
      convert_imgbuf_b8g8r8x8(bmp_hmap_, imgbuf_hmap_);

      // Convert core image to thumbnail WriteableBitmap
      create_thumbnail(bmp_thumbnail_hmap_, imgbuf_hmap_, width, height);
    }

    /// <summary>
    /// When called through update_hmap_incl_deps or update_nmap_incl_deps, imgbuf_nmap_ has already
    /// been zeroed, so the release below does nothing there.
    /// </summary>
    private void heightmap_to_normalmap()
    {
      // Release old normal map
      if(imgbuf_nmap_ != IntPtr.Zero)
      {
        Core.delete_imgbuf(imgbuf_nmap_);
      }

      // Check if we have height map. If we don't set nmap to grey.
      if(imgbuf_hmap_ == IntPtr.Zero)
      {
        // Without a height map, both normal bitmaps are filled with grey (127 in each channel) in
        // place and keep their current size.
        fill_bmp(bmp_nmap_, 127, 127, 127);
        fill_bmp(bmp_thumbnail_nmap_, 127, 127, 127);
        return;
      }
      
      // Update normal map
      imgbuf_nmap_ =
        Core.calc_normalmap_from_heightmap(imgbuf_hmap_,
          nmap_invx_ ? 1 : 0, nmap_invy_ ? 1 : 0,
          nmap_elevation_, nmap_shapegain_,
          nmap_blur_size_,
          (uint)nmap_blur_type_, nmap_sharpen_ ? 1 : 0);

      // The call above passes the invert and sharpen switches as 0 or 1 and the blur type cast to
      // uint. A zero result is treated like a missing height map.
      if(imgbuf_nmap_ == IntPtr.Zero)
      {
        // Error in core. Just put grey normal maps.
        fill_bmp(bmp_nmap_, 127, 127, 127);
        fill_bmp(bmp_thumbnail_nmap_, 127, 127, 127);
        return;
      }

      uint width  = Core.imgbuf_w(imgbuf_nmap_);
      uint height = Core.imgbuf_h(imgbuf_nmap_);

      // Convert core image to full resolution WriteableBitmap
      bmp_nmap_ = new WriteableBitmap(
        (int)(width), (int)(height), DPI, DPI, PixelFormats.Bgr32, null);
      convert_imgbuf_b8g8r8x8(bmp_nmap_, imgbuf_nmap_);

      // Convert core image to thumbnail WriteableBitmap
      create_thumbnail(bmp_thumbnail_nmap_, imgbuf_nmap_, width, height);
    }
    
    /// <summary>
    /// A source already at thumbnail size is converted directly; any other size is resampled into a
    /// temporary buffer. Only a buffer obtained from Core.imgbuf_resample is released here, and the
    /// source handle stays with the caller. If resampling fails, the thumbnail is filled black
    /// instead.
    /// </summary>
    private void create_thumbnail(WriteableBitmap out_, IntPtr src,
      uint width, uint height)
    {
      IntPtr resampled_imgbuf = IntPtr.Zero;
      bool   delete_resampled = true;
      if(width != thumbnail_width || height != thumbnail_height)
      {
        resampled_imgbuf =
          Core.imgbuf_resample(
            src, (uint)thumbnail_width, (uint)thumbnail_height);
        if(resampled_imgbuf == IntPtr.Zero)
        {
          fill_bmp(out_, 0, 0, 0);
          delete_resampled = false;
        }
      }
      else
      {
        resampled_imgbuf = src;
        delete_resampled = false;
      }

      if(resampled_imgbuf != IntPtr.Zero)
        convert_imgbuf_b8g8r8x8(out_, resampled_imgbuf);

      if(delete_resampled)
        Core.delete_imgbuf(resampled_imgbuf);
    }

    /// <summary>
    /// Width and height come from the bitmap, so the bitmap must match the buffer's size. Callers
    /// build full-size bitmaps from imgbuf_w and imgbuf_h and pass thumbnail-sized buffers for
    /// thumbnails. One row buffer of width*4 bytes is reused: the core fills it for row y, and it
    /// is then copied into that row.
    /// </summary>
    private void convert_imgbuf_b8g8r8x8(WriteableBitmap bmp, IntPtr imgbuf)
    {
      int width  = bmp.PixelWidth;
      int height = bmp.PixelHeight;
      
      byte[] bitmapbuf = new byte[width*4];
      for(uint y = 0; y < height; y++)
      {
        Core.imgbuf_convertline_b8g8r8x8(bitmapbuf, imgbuf, y);
        bmp.WritePixels(new Int32Rect(0, 0, width, 1),
          bitmapbuf, width*4, 0, (int)y);
      }
    }

    /// <summary>
    /// Both handles are released and set to IntPtr.Zero first, so the release checks inside the two
    /// helpers find nothing to free and no buffer is deleted twice. The height map must be rebuilt
    /// before the normal map, which is computed from imgbuf_hmap_; the new bitmap references then
    /// go to the window and the 3D view.
    /// </summary>
    private void update_hmap_incl_deps()
    {
      // Release height map
      if(imgbuf_hmap_ != IntPtr.Zero)
      {
        Core.delete_imgbuf(imgbuf_hmap_);
      }
      imgbuf_hmap_ = IntPtr.Zero;

      // Release normal map
      if(imgbuf_nmap_ != IntPtr.Zero)
      {
        Core.delete_imgbuf(imgbuf_nmap_);
      }
      imgbuf_nmap_ = IntPtr.Zero;
      
      // Recalculate height map
      diffusemap_to_heightmap();

      // Recalculate normal map
      heightmap_to_normalmap();
      
      // Update thumbnails and preview images
      main_window_.set_map_thumbnail(e_maptype.MAPTYPE_HEIGHTMAP, bmp_thumbnail_hmap_);
      main_window_.set_map_thumbnail(e_maptype.MAPTYPE_NORMALMAP, bmp_thumbnail_nmap_);
      update_preview_image();

      // Update 3D view
      main_window_.set_3Dview_texture(
        e_maptype.MAPTYPE_NORMALMAP, bmp_nmap_);
    }
    
    /// <summary>
    /// Leaves the height map buffer untouched, so only the normal map is recomputed from it; the
    /// height bitmap and its thumbnail are not re-sent.
    /// </summary>
    private void update_nmap_incl_deps()
    {
      // Release normal map
      if(imgbuf_nmap_ != IntPtr.Zero)
      {
        Core.delete_imgbuf(imgbuf_nmap_);
      }
      imgbuf_nmap_ = IntPtr.Zero;

      // Recalculate normal map
      heightmap_to_normalmap();

      // Update thumbnails and preview images
      main_window_.set_map_thumbnail(e_maptype.MAPTYPE_NORMALMAP, bmp_thumbnail_nmap_);
      update_preview_image();

      // Update 3D view
      main_window_.set_3Dview_texture(
        e_maptype.MAPTYPE_NORMALMAP, bmp_nmap_);
    }
  };
}
