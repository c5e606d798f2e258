/*
 * Main window that serves as the view for MainController. Clicks, map selections, slider moves,
 * check boxes and combo boxes are forwarded to the controller, and the controller calls back
 * through the public set_, update_ and show_ methods to change what is displayed. The constructor
 * links window and controller, and OnInitialized asks the controller for its initial state, then
 * copies the 3D preview's material settings into the controls. The 3D preview is the Preview3D
 * child of preview3DHost, which receives light values, background colour and textures. Lookup
 * arrays translate between combo box positions and core enum values, and one-shot ignore flags
 * keep selections made in code from being sent back to the controller.
 */
using System;
using System.Windows;
using System.Windows.Controls; // for ComboBoxItem
using System.Windows.Controls.Primitives; // for TextBoxBase
using System.Windows.Media;
using System.Windows.Media.Media3D; // for 3D stuff
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Drawing.Imaging;

namespace ui {
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window {
		/// <summary>
		/// Builds the enum-to-index lookup tables, then loads the XAML. The controller is given
		/// this window before anything else, so it can already call back into the window during
		/// initialisation.
		/// </summary>
		public MainWindow(MainController controller) {
			controller_ = controller;
			controller_.main_window = this;

			// Reverse of idx2channels_: the array is sized by the enum count and indexed by enum
			// value, giving the combo box position. For example HMAPSRC_BCHANNEL maps to 2 and
			// HMAPSRC_LUMINANCE to 7. Any enum slot not assigned below stays 0.
			channels2idx_ = new int[(int)Core.e_hmap_channel.HMAPSRC_COUNT];
			{
				// The running counter gives each channel the next combo box position, so this
				// order must match both idx2channels_ and the item order in the XAML combo box.
				int i = 0;
				channels2idx_[(int)Core.e_hmap_channel.HMAPSRC_RCHANNEL] = 		i++;
				channels2idx_[(int)Core.e_hmap_channel.HMAPSRC_GCHANNEL] = 		i++;
				channels2idx_[(int)Core.e_hmap_channel.HMAPSRC_BCHANNEL] = 		i++;
				channels2idx_[(int)Core.e_hmap_channel.HMAPSRC_RGAVG] = 		i++;
				channels2idx_[(int)Core.e_hmap_channel.HMAPSRC_RBAVG] = 		i++;
				channels2idx_[(int)Core.e_hmap_channel.HMAPSRC_GBAVG] = 		i++;
				channels2idx_[(int)Core.e_hmap_channel.HMAPSRC_RGBAVG] = 		i++;
				channels2idx_[(int)Core.e_hmap_channel.HMAPSRC_LUMINANCE] = 	i++;
			}

			// Reverse of idx2blurtype_: GAUSSIAN maps to 0, BOX to 1 and BARTLETT to 2, matching
			// the order of the blur type combo box items.
			blurtype2idx_ = new int[(int)Core.e_hmap_blur_type.HMAP_BLURTYPE_COUNT];
			{
				int i = 0;
				blurtype2idx_[(int)Core.e_hmap_blur_type.HMAP_BLURTYPE_GAUSSIAN] =	i++;
				blurtype2idx_[(int)Core.e_hmap_blur_type.HMAP_BLURTYPE_BOX] = 		i++;
				blurtype2idx_[(int)Core.e_hmap_blur_type.HMAP_BLURTYPE_BARTLETT] =	i++;
			}
			
			// Both tables are filled before the XAML loads. OnInitialized runs while the component
			// is being loaded and calls controller_.initial(), and the channel and blur setters
			// that state update can reach read these tables.
			InitializeComponent();
		}

		/// <summary>
		/// From here on the gated handlers forward changes, because initialized_ is set first.
		/// Value changes raised while XAML was still setting the controls' start values were
		/// dropped by the same gate.
		/// </summary>
		protected override void OnInitialized(EventArgs e) {
			base.OnInitialized(e);
			//Initializing event occurred. This is called before any code attempts 
			//to access any UI object in the page.
			initialized_ = true;
			
			// set up default state of the controls
			controller_.initial();
			// the changing of these things will send out events and the controller will manage the state update
			Preview3D preview3d = (Preview3D)preview3DHost.Child;
			// The preview needs the controller before its own settings are read back into the
			// sliders and colour buttons below.
			preview3d.set_controller(controller_);

			// Slider values are taken from the preview, so the preview's defaults decide the
			// initial positions and not the XAML. Each assignment can raise the intensity-changed
			// handlers, which pass the same values back to the controller.
			update_slider_matintensity(MainController.e_illum_type.ILLUMTYPE_AMBIENT, preview3d.AmbientIntensity);
			update_slider_matintensity(MainController.e_illum_type.ILLUMTYPE_DIFFUSE, preview3d.DiffuseIntensity);
			update_slider_matintensity(MainController.e_illum_type.ILLUMTYPE_SPECULAR, preview3d.SpecularIntensity);

			update_button_matcolor(MainController.e_illum_type.ILLUMTYPE_AMBIENT);
			update_button_matcolor(MainController.e_illum_type.ILLUMTYPE_DIFFUSE);
			update_button_matcolor(MainController.e_illum_type.ILLUMTYPE_SPECULAR);

			update_button_bgcol(preview3d.ClearColor);

			// Both property panels start hidden and disabled, which matches the diffuse map that
			// is selected next.
			showhide_endisable_properties(scrollviewer_hmapprops, false);
			showhide_endisable_properties(scrollviewer_nmapprops, false);

			set_mapselection(MainController.e_maptype.MAPTYPE_DIFFUSEMAP);
		}

		//------------------------------------------------------------------------------
		// event handlers
		//------------------------------------------------------------------------------

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
			// Answering No cancels the close, so OnClosed and controller cleanup do not run.
			if (MessageBox.Show("Do you really want to exit the program?", "", MessageBoxButton.YesNo) ==
				MessageBoxResult.No) {
				e.Cancel = true;
			}
		}

		/// <summary>
		/// Cleanup runs only after the window has actually closed, that is, after Window_Closing
		/// allowed it.
		/// </summary>
		protected override void OnClosed(System.EventArgs e) {
			base.OnClosed(e);
			// do cleanup
			controller_.cleanup();
		}

		/// <summary>
		/// Converts a 0..1 float colour to an opaque 8-bit colour by rounding to the nearest step.
		/// For example 0.5 becomes (int)(127.5 + 0.5) = 128 and 1.0 becomes 255. The mask keeps
		/// only the low 8 bits, so 1.5 becomes 383 &amp; 255 = 127. Alpha is always 255.
		/// </summary>
		private System.Windows.Media.Color color32f_to_wincolor(Color32f col) {
			System.Windows.Media.Color ret_col = new System.Windows.Media.Color();
			ret_col.R = (byte)((int)(col.R * 255.0f + 0.5f) & 255);
			ret_col.G = (byte)((int)(col.G * 255.0f + 0.5f) & 255);
			ret_col.B = (byte)((int)(col.B * 255.0f + 0.5f) & 255);
			ret_col.A = 255;
			return ret_col;
		}

		/// <summary>
		/// Hidden, unlike Collapsed, keeps the panel's layout space. Disabling the panel as well
		/// stops its controls from taking input while it is not visible.
		/// </summary>
		private void showhide_endisable_properties(ScrollViewer sv, bool show_enable) {
			sv.Visibility = show_enable ? Visibility.Visible : Visibility.Hidden;
			sv.IsEnabled = show_enable;
		}

		//------------------------------------------------------------------------------
		// member functions
		//------------------------------------------------------------------------------

		public void show_messagebox(string message, string title) {
			MessageBox.Show(message, title);
		}

		/// <summary>
		/// Puts every map button back to the "background" brush from the application resources.
		/// Together with set_mapselection, this lets one button be highlighted at a time.
		/// </summary>
		public void reset_mapselections() {
			bt_selectDiffuseMap.Background = (Brush)System.Windows.Application.Current.Resources["background"];
			bt_selectHeightMap.Background = (Brush)System.Windows.Application.Current.Resources["background"];
			bt_selectNormalMap.Background = (Brush)System.Windows.Application.Current.Resources["background"];
			bt_selectSpecularityMap.Background = (Brush)System.Windows.Application.Current.Resources["background"];
			bt_selectShininessMap.Background = (Brush)System.Windows.Application.Current.Resources["background"];
			bt_selectAOMap.Background = (Brush)System.Windows.Application.Current.Resources["background"];
		}

		/// <summary>
		/// Paints only the chosen button with the "selected" resource brush and leaves the others
		/// untouched, so the earlier highlight stays unless reset_mapselections is called first. A
		/// type not listed here changes nothing.
		/// </summary>
		public void set_mapselection(MainController.e_maptype type) {
			Button selbutton = null;

			switch (type) {
			case MainController.e_maptype.MAPTYPE_DIFFUSEMAP:
				selbutton = bt_selectDiffuseMap; 
				break;
			case MainController.e_maptype.MAPTYPE_HEIGHTMAP:
				selbutton = bt_selectHeightMap; 
				break;
			case MainController.e_maptype.MAPTYPE_NORMALMAP:
				selbutton = bt_selectNormalMap; 
				break;
			case MainController.e_maptype.MAPTYPE_SPECMAP:
				selbutton = bt_selectSpecularityMap;
				break;
			case MainController.e_maptype.MAPTYPE_SHININESSMAP:
				selbutton = bt_selectShininessMap;
				break;
			case MainController.e_maptype.MAPTYPE_AOMAP:
				selbutton = bt_selectAOMap; 
				break;
			}
			if (selbutton != null) {
				selbutton.Background = (Brush)System.Windows.Application.Current.Resources["selected"];
			}
		}

		/// <summary>
		/// Sends the bitmap to the thumbnail Image that belongs to the given map type.
		/// </summary>
		public void set_map_thumbnail(MainController.e_maptype type, BitmapSource source) {
			Image tnview = null;

			switch (type) {
			case MainController.e_maptype.MAPTYPE_DIFFUSEMAP:
				tnview = img_thumbnail_diffusemap; break;
			case MainController.e_maptype.MAPTYPE_HEIGHTMAP:
				tnview = img_thumbnail_heightmap; break;
			case MainController.e_maptype.MAPTYPE_NORMALMAP:
				tnview = img_thumbnail_normalmap; break;
			case MainController.e_maptype.MAPTYPE_SPECMAP:
				tnview = img_thumbnail_specularitymap; break;
			case MainController.e_maptype.MAPTYPE_SHININESSMAP:
				tnview = img_thumbnail_shininessmap; break;
			case MainController.e_maptype.MAPTYPE_AOMAP:
				tnview = img_thumbnail_aomap; break;
			}
			tnview.Source = source;
		}

		public void set_preview_image(BitmapSource source) {
			img_textureview.Source = source;
		}

		/// <summary>
		/// A LayoutTransform is applied before layout, so the scaled size is what the surrounding
		/// containers measure. A factor of 2.0 therefore doubles the space the image takes up, not
		/// just its rendering.
		/// </summary>
		public void set_preview_zoom(double scale_factor) {
			img_textureview.LayoutTransform = new ScaleTransform(scale_factor, scale_factor);
		}

		/// <summary>
		/// The setters below each pass a value straight through to the hosted Preview3D. They do
		/// not update the matching slider or button; update_slider_matintensity,
		/// update_button_matcolor and update_button_bgcol do that.
		/// </summary>
		public void set_3Dview_object_type(MainController.e_3dview_object_type type) {
			((Preview3D)preview3DHost.Child).set_object_type(type);
		}

		public void set_3Dview_light_ambientintensity(float intensity) {
			((Preview3D)preview3DHost.Child).AmbientIntensity = intensity;
		}

		public void set_3Dview_light_diffuseintensity(float intensity) {
			((Preview3D)preview3DHost.Child).DiffuseIntensity = intensity;
		}

		public void set_3Dview_light_specularintensity(float intensity) {
			((Preview3D)preview3DHost.Child).SpecularIntensity = intensity;
		}

		public void set_3Dview_light_ambientcolor(Color32f color) {
			((Preview3D)preview3DHost.Child).AmbientColor = color;
		}

		public void set_3Dview_light_diffusecolor(Color32f color) {
			((Preview3D)preview3DHost.Child).DiffuseColor = color;
		}

		public void set_3Dview_light_specularcolor(Color32f color) {
			((Preview3D)preview3DHost.Child).SpecularColor = color;
		}

		public void set_3Dview_bgcol(Color32f color) {
			((Preview3D)preview3DHost.Child).ClearColor = color;
		}

		/// <summary>
		/// Copies the WPF bitmap into a 32bpp ARGB System.Drawing bitmap for the 3D preview, one
		/// row at a time in reverse order, so the result is flipped vertically.
		/// </summary>
		public void set_3Dview_texture(MainController.e_maptype type, WriteableBitmap wr_bmp) {
			//Copy pixel data from the WriteableBitmap to a System::Drawing::Bitmap
			//Create a new System::Drawing::Bitmap
			System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(wr_bmp.PixelWidth, wr_bmp.PixelHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			//Lock the bitmap so we can get to the native pixel values via CopyPixels
			System.Drawing.Imaging.BitmapData data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, bmp.PixelFormat);
			// data_start walks down the locked destination buffer one stride per row. Each
			// CopyPixels call writes exactly one row, so the buffer size and stride passed are
			// both data.Stride.
			System.IntPtr data_start = data.Scan0;
			System.Windows.Int32Rect rect = new System.Windows.Int32Rect(0, 0, data.Width, 1);
			for (int i = 0; i < wr_bmp.PixelHeight; ++i) {
				// The source row counts up from the bottom. With a height of 4, destination rows
				// 0, 1, 2, 3 receive source rows 3, 2, 1, 0.
				rect.Y = wr_bmp.PixelHeight - 1 - i;
				wr_bmp.CopyPixels(rect, data_start, data.Stride, data.Stride);
				data_start += data.Stride;
			}
			// The bits must be unlocked before the bitmap is handed to the preview.
			bmp.UnlockBits(data);

			((Preview3D)this.preview3DHost.Child).set_texture(type, bmp);
		}

		/// <summary>
		/// Opens the colour dialog as a modal child, seeded with the current colour. color_out is
		/// replaced and true returned only when the dialog result is true. On cancel or a null
		/// result the caller's colour is left as it was.
		/// </summary>
		public bool show_colorsel_dlg(ref Color32f color_out) {
			ColorSelDlg dlg = new ColorSelDlg();
			dlg.ChosenColor = color_out;
			dlg.Owner = this;
			bool? ret = dlg.ShowDialog();
			if (ret == null) {
				return false;
			}
			if (ret.Value == false) {
				return false;
			}
			color_out = dlg.ChosenColor;
			return true;
		}

		/// <summary>
		/// Moves one of the three material intensity sliders. Setting Value can raise the matching
		/// changed handler, which reports the value back to the controller. An unknown type changes
		/// nothing.
		/// </summary>
		public void update_slider_matintensity(MainController.e_illum_type type, float intensity) {
			Slider slider = null;
			switch (type) {
			case MainController.e_illum_type.ILLUMTYPE_AMBIENT:
				slider = slider_matintensity_ambient;
				break;
			case MainController.e_illum_type.ILLUMTYPE_DIFFUSE:
				slider = slider_matintensity_diffuse;
				break;
			case MainController.e_illum_type.ILLUMTYPE_SPECULAR:
				slider = slider_matintensity_specular;
				break;
			}
			if (slider != null) {
				slider.Value = intensity;
			}
		}

		/// <summary>
		/// Fills a colour button with the preview's current colour for that light, so the preview's
		/// colour must be set before this is called.
		/// </summary>
		public void update_button_matcolor(MainController.e_illum_type type) {
			Preview3D preview3d = (Preview3D)this.preview3DHost.Child;
			switch (type) {
			case MainController.e_illum_type.ILLUMTYPE_AMBIENT:
				this.bt_3dview_matcol_ambient.Background = new SolidColorBrush(color32f_to_wincolor(preview3d.AmbientColor));
				break;
			case MainController.e_illum_type.ILLUMTYPE_DIFFUSE:
				this.bt_3dview_matcol_diffuse.Background = new SolidColorBrush(color32f_to_wincolor(preview3d.DiffuseColor));
				break;
			case MainController.e_illum_type.ILLUMTYPE_SPECULAR:
				this.bt_3dview_matcol_specular.Background = new SolidColorBrush(color32f_to_wincolor(preview3d.SpecularColor));
				break;
			}
		}

		public void update_button_bgcol(Color32f color) {
			this.bt_3dview_bgcol.Background = new SolidColorBrush(color32f_to_wincolor(color));
		}

		/// <summary>
		/// Shows a modal open-file dialog. The empty string means the user cancelled, and a chosen
		/// file returns its full path.
		/// </summary>
		public string show_openfiledlg(string def_ext, string filter) {
			// Configure OpenFileDialog box
			Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
			dlg.DefaultExt = def_ext;
			dlg.Filter = filter;
			
			// Show open file dialog box
			bool? result = dlg.ShowDialog(this);
			if (result == null) {
				return "";
			}
			if (result == false) {
				return "";
			}
			return dlg.FileName;
		}

		//------------------------------------------------------------------------------
		// state update
		//------------------------------------------------------------------------------
		public void set_hmapgenprops_channel(Core.e_hmap_channel ch) {
			// Any value above LUMINANCE is treated as LUMINANCE, so the lookup stays inside the
			// range this window maps.
			if (ch > Core.e_hmap_channel.HMAPSRC_LUMINANCE) {
				ch = Core.e_hmap_channel.HMAPSRC_LUMINANCE;
			}
			int idx = channels2idx_[(int)ch];
			// The ignore flag is raised only when the index really changes, because only then does
			// the combo box raise SelectionChanged, which clears the flag. If it were set for an
			// unchanged index, it would stay set and swallow the user's next real selection.
			if (this.combobox_hmapgenprops_channels.SelectedIndex != idx) {
				ignore_combobox_hmapgenprops_channel_selected_event_ = true;
				this.combobox_hmapgenprops_channels.SelectedIndex = idx;
			}
		}

		public void set_hmapgenprops_preequalize(bool val) {
			this.checkbox_hmapgenprops_preequalize.IsChecked = val;
		}

		public void set_hmapgenprops_invr(bool val) {
			this.checkbox_hmapgenprops_invr.IsChecked = val;
		}

		public void set_hmapgenprops_invg(bool val) {
			this.checkbox_hmapgenprops_invg.IsChecked = val;
		}

		public void set_hmapgenprops_invb(bool val) {
			this.checkbox_hmapgenprops_invb.IsChecked = val;
		}

		/// <summary>
		/// Turns on or off the size and threshold sliders that belong to selective blur.
		/// </summary>
		public void endisable_hmapgenprops_selectiveblur_controls(bool enable) {
			this.slider_hmapgenprops_selectiveblursize.IsEnabled = enable;
			this.slider_hmapgenprops_selblurthreshold.IsEnabled = enable;
		}

		public void set_hmapgenprops_preblursize(float val) {
		}

		public void set_hmapgenprops_preblurtype(Core.e_hmap_blur_type type) {
			if (type > Core.e_hmap_blur_type.HMAP_BLURTYPE_BARTLETT) {
				type = Core.e_hmap_blur_type.HMAP_BLURTYPE_BARTLETT;
			}
		}

		public void set_hmapgenprops_preblurthreshold(float val) {
		}

		public void set_hmapgenprops_postblursize(float val) {
			// Setting the slider can raise hmapgenprops_changed_postblursize, which forwards the
			// value to the controller again once initialized_ is true.
			this.slider_hmapgenprops_postblursize.Value = val;
		}

		public void set_hmapgenprops_postblurtype(Core.e_hmap_blur_type type) {
			// Same clamp-and-lookup as the channel setter: out-of-range types become BARTLETT, and
			// the ignore flag is raised only when the selected index will actually change.
			if (type > Core.e_hmap_blur_type.HMAP_BLURTYPE_BARTLETT) {
				type = Core.e_hmap_blur_type.HMAP_BLURTYPE_BARTLETT;
			}
			int idx = blurtype2idx_[(int)type];
			if (this.combobox_hmapgenprops_postblurtype.SelectedIndex != idx) {
				ignore_combobox_hmapgenprops_postblurtype_selected_event_ = true;
				this.combobox_hmapgenprops_postblurtype.SelectedIndex = idx;
			}
		}

		//------------------------------------------------------------------------------
		// user ui handling
		//------------------------------------------------------------------------------

		private void OpenPhoto_Click(object sender, RoutedEventArgs e) {
			// The toolbar handlers send a single action code to the controller, which does the
			// file and export work.
			controller_.toolbar_action(MainController.e_toolbar_action_type.TOOLBARACTIONTYPE_OPENPHOTO);
		}

		private void OpenPhotoSet_Click(object sender, RoutedEventArgs e) {
			controller_.toolbar_action(MainController.e_toolbar_action_type.TOOLBARACTIONTYPE_OPENPHOTOSET);
		}

		private void OpenHeightmap_Click(object sender, RoutedEventArgs e) {
			controller_.toolbar_action(MainController.e_toolbar_action_type.TOOLBARACTIONTYPE_OPENHEIGHTMAP);
		}

		private void OpenNormalmap_Click(object sender, RoutedEventArgs e) {
			controller_.toolbar_action(MainController.e_toolbar_action_type.TOOLBARACTIONTYPE_OPENNORMALMAP);
		}

		private void SaveProject_Click(object sender, RoutedEventArgs e) {
			controller_.toolbar_action(MainController.e_toolbar_action_type.TOOLBARACTIONTYPE_SAVEPROJECT);
		}

		private void ExportImages_Click(object sender, RoutedEventArgs e) {
			controller_.toolbar_action(MainController.e_toolbar_action_type.TOOLBARACTIONTYPE_EXPORTIMAGES);
		}
	
		private void BatchRender_Click(object sender, RoutedEventArgs e) {
			controller_.toolbar_action(MainController.e_toolbar_action_type.TOOLBARACTIONTYPE_BATCHRENDER);
		}

		/// <summary>
		/// Shows the about box modally. Version and edition are set before initialize(), which
		/// presumably prepares the dialog's contents from them.
		/// </summary>
		private void About_Click(object sender, RoutedEventArgs e) {
			AboutDlg dlg = new AboutDlg();
			dlg.set_version("1.0");
			dlg.set_edition("Lite");
			dlg.Owner = this;
			dlg.initialize();

			dlg.ShowDialog();
		}

		/// <summary>
		/// Choosing the diffuse map hides both property panels, and the height and normal map
		/// choices show only their own panel. The specularity, shininess and AO choices leave the
		/// panels as they are.
		/// </summary>
		private void DiffuseMap_Selected(object sender, RoutedEventArgs e) {
			showhide_endisable_properties(scrollviewer_hmapprops, false);
			showhide_endisable_properties(scrollviewer_nmapprops, false);
			controller_.selected_map(MainController.e_maptype.MAPTYPE_DIFFUSEMAP);
		}

		private void HeightMap_Selected(object sender, RoutedEventArgs e) {
			showhide_endisable_properties(scrollviewer_nmapprops, false);
			showhide_endisable_properties(scrollviewer_hmapprops, true);
			controller_.selected_map(MainController.e_maptype.MAPTYPE_HEIGHTMAP);
		}

		private void hmap_ctxmenuitem_save_Click(object sender, RoutedEventArgs e) {
			controller_.hmap_save_clicked();
		}

		private void NormalMap_Selected(object sender, RoutedEventArgs e) {
			showhide_endisable_properties(scrollviewer_hmapprops, false);
			showhide_endisable_properties(scrollviewer_nmapprops, true);
			controller_.selected_map(MainController.e_maptype.MAPTYPE_NORMALMAP);
		}

		private void nmap_ctxmenuitem_save_Click(object sender, RoutedEventArgs e) {
			controller_.nmap_save_clicked();
		}

		private void SpecMap_Selected(object sender, RoutedEventArgs e) {
			controller_.selected_map(MainController.e_maptype.MAPTYPE_SPECMAP);
		}

		private void ShininessMap_Selected(object sender, RoutedEventArgs e) {
			controller_.selected_map(MainController.e_maptype.MAPTYPE_SHININESSMAP);
		}

		private void AOMap_Selected(object sender, RoutedEventArgs e) {
			controller_.selected_map(MainController.e_maptype.MAPTYPE_AOMAP);
		}

		/// <summary>
		/// Maps the preset zoom entries 0 to 5 onto 25, 50, 75, 100, 150 and 200 percent. Any other
		/// index, such as -1, keeps the 100 percent default. The text-change flag is raised first
		/// so the text update from this selection is not also parsed as typed input.
		/// </summary>
		private void changed_imageview_zoom_percent(object sender, RoutedEventArgs e) {
			this.ignore_textchanged_event_ = true; // ignore the TextChanged event to avoid recursive state change (this might not be needed)
			if (initialized_ == false) {
				return;
			}
			MainController.e_zoom_level zoom_level = MainController.e_zoom_level.ZOOMLEVEL_100PERCENT;
			ComboBox target = sender as ComboBox;
			
			switch (target.SelectedIndex) {
			case 0: zoom_level = MainController.e_zoom_level.ZOOMLEVEL_25PERCENT; break;
			case 1: zoom_level = MainController.e_zoom_level.ZOOMLEVEL_50PERCENT; break;
			case 2: zoom_level = MainController.e_zoom_level.ZOOMLEVEL_75PERCENT; break;
			case 3: zoom_level = MainController.e_zoom_level.ZOOMLEVEL_100PERCENT; break;
			case 4: zoom_level = MainController.e_zoom_level.ZOOMLEVEL_150PERCENT; break;
			case 5: zoom_level = MainController.e_zoom_level.ZOOMLEVEL_200PERCENT; break;
			}
			controller_.changed_imageview_zoom_percent(zoom_level);
		}

		/// <summary>
		/// Handles a zoom value typed by the user as a whole number of percent. "150" is passed on
		/// as 150, while text such as "150%" or "abc" fails int.Parse and is ignored, as are zero
		/// and negative numbers.
		/// </summary>
		private void imageview_zoom_textchanged(object sender, RoutedEventArgs e) {
			if (initialized_ == false) {
				return;
			}
			if (this.ignore_textchanged_event_ == true) { // see changed_imageview_zoom_percent
				this.ignore_textchanged_event_ = false;
				return;
			}
			int new_value = 0;
			ComboBox target = sender as ComboBox;
			String text_value = target.Text;
			try {
				new_value = int.Parse(text_value);
			} catch (Exception) {
				return;
			}
			if (new_value <= 0) {
				return;
			}
			controller_.changed_imageview_zoom_percent_userinput(new_value);
		}

		/// <summary>
		/// Passes the raw wheel delta to the controller, which works out the new zoom. Marking the
		/// event handled stops it reaching ancestor elements, so they do not also react to the same
		/// wheel turn.
		/// </summary>
		private void imageview_mousewheel(object sender, MouseWheelEventArgs e) {
			controller_.changed_imageview_zoom_free(e.Delta);
			e.Handled = true;
		}

		/// <summary>
		/// Combo box positions 0, 1 and 2 select square, cylinder and box. Any other index keeps
		/// square.
		/// </summary>
		private void changed_3dview_object_type(object sender, RoutedEventArgs e) {
			if (initialized_ == false) {
				return;
			}
			MainController.e_3dview_object_type val = MainController.e_3dview_object_type.THREEDVIEW_OBJECTTYPE_SQUARE;
			ComboBox target = sender as ComboBox;
			switch (target.SelectedIndex) {
			case 0: val = MainController.e_3dview_object_type.THREEDVIEW_OBJECTTYPE_SQUARE; break;
			case 1: val = MainController.e_3dview_object_type.THREEDVIEW_OBJECTTYPE_CYLINDER; break;
			case 2: val = MainController.e_3dview_object_type.THREEDVIEW_OBJECTTYPE_BOX; break;
			}
			controller_.changed_3Dview_object_type(val);
		}

		/// <summary>
		/// Passes the preview's current colour to the controller. The controller can then offer it
		/// as the starting colour, for example through show_colorsel_dlg, and apply the result.
		/// </summary>
		private void matcol_ambient_clicked(object sender, RoutedEventArgs e) {
			Preview3D preview3d = (Preview3D)preview3DHost.Child;
			Color32f color = preview3d.AmbientColor;
			controller_.clicked_3dview_material_color(MainController.e_illum_type.ILLUMTYPE_AMBIENT, color);
		}

		private void matcol_diffuse_clicked(object sender, RoutedEventArgs e) {
			Preview3D preview3d = (Preview3D)preview3DHost.Child;
			Color32f color = preview3d.DiffuseColor;
			controller_.clicked_3dview_material_color(MainController.e_illum_type.ILLUMTYPE_DIFFUSE, color);
		}

		private void matcol_specular_clicked(object sender, RoutedEventArgs e) {
			Preview3D preview3d = (Preview3D)preview3DHost.Child;
			Color32f color = preview3d.SpecularColor;
			controller_.clicked_3dview_material_color(MainController.e_illum_type.ILLUMTYPE_SPECULAR, color);
		}

		/// <summary>
		/// Slider values arrive as double and are narrowed to float for the controller.
		/// </summary>
		private void matintensity_ambient_changed(object sender, RoutedPropertyChangedEventArgs<double> e) {
			controller_.changed_3dview_material_intensity(MainController.e_illum_type.ILLUMTYPE_AMBIENT, (float)e.NewValue);
		}

		private void matintensity_diffuse_changed(object sender, RoutedPropertyChangedEventArgs<double> e) {
			controller_.changed_3dview_material_intensity(MainController.e_illum_type.ILLUMTYPE_DIFFUSE, (float)e.NewValue);
		}

		private void matintensity_specular_changed(object sender, RoutedPropertyChangedEventArgs<double> e) {
			controller_.changed_3dview_material_intensity(MainController.e_illum_type.ILLUMTYPE_SPECULAR, (float)e.NewValue);
		}

		private void bgcol_clicked(object sender, RoutedEventArgs e) {
			Preview3D preview3d = (Preview3D)preview3DHost.Child;
			controller_.clicked_3dview_bg_col(preview3d.ClearColor);
		}

		/// <summary>
		/// Consumes the one-shot flag raised by set_hmapgenprops_channel, so a selection made in
		/// code is not reported back. After that, the position is range-checked and translated to
		/// the core channel enum.
		/// </summary>
		private void changed_hmapgenprops_channels(object sender, RoutedEventArgs e) {
			if (ignore_combobox_hmapgenprops_channel_selected_event_ == true) {
				ignore_combobox_hmapgenprops_channel_selected_event_ = false;
				return; // do not cause recursive chain of events
			}
			ComboBox target = sender as ComboBox;
			int idx = target.SelectedIndex;
			if (idx < 0 || idx >= idx2channels_.Length) {
				return;
			}
			controller_.changed_hmapgenprops_channels(idx2channels_[idx]);
		}

		/// <summary>
		/// An indeterminate (null) IsChecked is reported as false, so the controller only ever
		/// receives a plain true or false. The other check box handlers follow the same rule.
		/// </summary>
		private void checkbox_hmapgenprops_preequalize_Click(object sender, RoutedEventArgs e) {
			CheckBox target = sender as CheckBox;
			bool? set = target.IsChecked;
			if (set != null) {
				controller_.changed_hmapgenprops_preequalize(set.Value);
			}
			else {
				controller_.changed_hmapgenprops_preequalize(false);
			}
		}

		private void checkbox_hmapgenprops_invr_Click(object sender, RoutedEventArgs e) {
			CheckBox target = sender as CheckBox;
			bool? set = target.IsChecked;
			if (set != null) {
				controller_.changed_hmapgenprops_invr(set.Value);
			}
			else {
				controller_.changed_hmapgenprops_invr(false);
			}
		}

		private void checkbox_hmapgenprops_invg_Click(object sender, RoutedEventArgs e) {
			CheckBox target = sender as CheckBox;
			bool? set = target.IsChecked;
			if (set != null) {
				controller_.changed_hmapgenprops_invg(set.Value);
			}
			else {
				controller_.changed_hmapgenprops_invg(false);
			}
		}

		private void checkbox_hmapgenprops_invb_Click(object sender, RoutedEventArgs e) {
			CheckBox target = sender as CheckBox;
			bool? set = target.IsChecked;
			if (set != null) {
				controller_.changed_hmapgenprops_invb(set.Value);
			}
			else {
				controller_.changed_hmapgenprops_invb(false);
			}
		}

		/// <summary>
		/// Slider handlers like this one are gated on initialized_, because XAML sets slider values
		/// during loading, before the controller is ready for them.
		/// </summary>
		private void hmapgenprops_neutralval_changed(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (initialized_ == false) {
				return;
			}
			controller_.changed_hmapgenprops_neutralval((float)e.NewValue);
		}

		private void hmapgenprops_preblursize_changed(object sender, RoutedPropertyChangedEventArgs<double> e) {
		}

		private void hmapgenprops_preblurtype_changed(object sender, RoutedEventArgs e) {
			if (ignore_combobox_hmapgenprops_preblurtype_selected_event_ == true) {
				ignore_combobox_hmapgenprops_preblurtype_selected_event_ = false;
				return; // ignore
			}
		}

		private void hmapgenprops_changed_preblurthreshold(object sender, RoutedPropertyChangedEventArgs<double> e) {
		}

		private void hmapgenprops_clipmin_changed(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (initialized_ == false) {
				return;
			}
			controller_.changed_hmapgenprops_clipmin((float)e.NewValue);
		}

		private void hmapgenprops_clipmax_changed(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (initialized_ == false) {
				return;
			}
			controller_.changed_hmapgenprops_clipmax((float)e.NewValue);
		}

		private void checkbox_hmapgenprops_selectiveblur_Click(object sender, RoutedEventArgs e) {
			CheckBox target = sender as CheckBox;
			bool? set = target.IsChecked;
			if (set != null) {
				controller_.changed_hmapgenprops_selectiveblur(set.Value);
			}
			else {
				controller_.changed_hmapgenprops_selectiveblur(false);
			}
		}

		private void hmapgenprops_changed_selectiveblursize(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (initialized_ == false) {
				return;
			}
			controller_.changed_hmapgenprops_selectiveblursize((float)e.NewValue);
		}

		private void hmapgenprops_changed_selblurthreshold(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (initialized_ == false) {
				return;
			}
			controller_.changed_hmapgenprops_selectiveblurthreshold((float)e.NewValue);
		}

		private void hmapgenprops_changed_hifreqweight(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (initialized_ == false) {
				return;
			}
			controller_.changed_hmapgenprops_hifreqweight((float)e.NewValue);
		}

		private void hmapgenprops_changed_midfreqweight(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (initialized_ == false) {
				return;
			}
			controller_.changed_hmapgenprops_midfreqweight((float)e.NewValue);
		}

		private void hmapgenprops_changed_lofreqweight(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (initialized_ == false) {
				return;
			}
			controller_.changed_hmapgenprops_lofreqweight((float)e.NewValue);
		}

		private void hmapgenprops_changed_postblursize(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (initialized_ == false) {
				return;
			}
			controller_.changed_hmapgenprops_postblursize((float)e.NewValue);
		}

		/// <summary>
		/// Order matters here: events before initialisation are dropped first. Then a pending
		/// ignore flag from set_hmapgenprops_postblurtype is consumed, and only then is the
		/// position translated through idx2blurtype_.
		/// </summary>
		private void hmapgenprops_changed_postblurtype(object sender, RoutedEventArgs e) {
			if (initialized_ == false) {
				return;
			}
			if (ignore_combobox_hmapgenprops_postblurtype_selected_event_ == true) {
				ignore_combobox_hmapgenprops_postblurtype_selected_event_ = false;
				return;
			}
			ComboBox target = sender as ComboBox;

			int idx = target.SelectedIndex;
			if (idx < 0 || idx >= idx2blurtype_.Length) {
				return;
			}
			controller_.changed_hmapgenprops_postblurtype(idx2blurtype_[idx]);
		}

		private void checkbox_nmapgenprops_invx_Click(object sender, RoutedEventArgs e) {
			if (initialized_ == false) {
				return;
			}
			CheckBox target = sender as CheckBox;
			bool? set = target.IsChecked;
			if (set != null) {
				controller_.changed_nmapgenprops_invx(set.Value);
			}
			else {
				controller_.changed_nmapgenprops_invx(false);
			}
		}

		private void checkbox_nmapgenprops_invy_Click(object sender, RoutedEventArgs e) {
			if (initialized_ == false) {
				return;
			}
			CheckBox target = sender as CheckBox;
			bool? set = target.IsChecked;
			if (set != null) {
				controller_.changed_nmapgenprops_invy(set.Value);
			}
			else {
				controller_.changed_nmapgenprops_invy(false);
			}
		}

		private void nmapgenprops_changed_elevation(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (initialized_ == false) {
				return;
			}
			controller_.changed_nmapgenprops_elevation((float)e.NewValue);
		}

		private void nmapgenprops_changed_shapegain(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (initialized_ == false) {
				return;
			}
			controller_.changed_nmapgenprops_shapegain((float)e.NewValue);
		}

		private void nmapgenprops_changed_blursize(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (initialized_ == false) {
				return;
			}
			controller_.changed_nmapgenprops_blursize((float)e.NewValue);
		}

		/// <summary>
		/// Follows the same pattern as the post-blur type handler, but it has its own ignore flag
		/// and reports to the normal map blur type in the controller.
		/// </summary>
		private void nmapgenprops_changed_blurtype(object sender, RoutedEventArgs e) {
			if (initialized_ == false) {
				return;
			}
			if (ignore_combobox_nmapgenprops_blurtype_selected_event_ == true) {
				ignore_combobox_nmapgenprops_blurtype_selected_event_ = false;
				return;
			}
			ComboBox target = sender as ComboBox;

			int idx = target.SelectedIndex;
			if (idx < 0 || idx >= idx2blurtype_.Length) {
				return;
			}
			controller_.changed_nmapgenprops_blurtype(idx2blurtype_[idx]);
		}

		private void checkbox_nmapgenprops_sharpen_Click(object sender, RoutedEventArgs e) {
			if (initialized_ == false) {
				return;
			}
			CheckBox target = sender as CheckBox;
			bool? set = target.IsChecked;
			if (set != null) {
				controller_.changed_nmapgenprops_sharpen(set.Value);
			}
			else {
				controller_.changed_nmapgenprops_sharpen(false);
			}
		}

		//------------------------------------------------------------------------------
		// member variables
		//------------------------------------------------------------------------------
		private bool				initialized_ = false;
		/// <summary>
		/// Set by changed_imageview_zoom_percent and cleared by the next text change, which it
		/// causes to be skipped.
		/// </summary>
		private bool				ignore_textchanged_event_ = false;
		/// <summary>
		/// Each flag is raised just before code changes a combo box selection and is cleared by
		/// that box's handler, which then returns without notifying the controller. This breaks the
		/// loop in which the controller sets the view and the view reports the change back.
		/// </summary>
		private bool				ignore_combobox_hmapgenprops_channel_selected_event_ = false;
		private bool				ignore_combobox_hmapgenprops_preblurtype_selected_event_ = false;
		private bool				ignore_combobox_hmapgenprops_postblurtype_selected_event_ = false;
		private bool				ignore_combobox_nmapgenprops_blurtype_selected_event_ = false;

		/// <summary>
		/// The position in this array is the combo box item index, so its order must match the XAML
		/// items and the counter order in the constructor.
		/// </summary>
		private static Core.e_hmap_channel[]	idx2channels_ = { // combobox UI index -> core enum value
			Core.e_hmap_channel.HMAPSRC_RCHANNEL,
			Core.e_hmap_channel.HMAPSRC_GCHANNEL,
			Core.e_hmap_channel.HMAPSRC_BCHANNEL,
			Core.e_hmap_channel.HMAPSRC_RGAVG,
			Core.e_hmap_channel.HMAPSRC_RBAVG,
			Core.e_hmap_channel.HMAPSRC_GBAVG,
			Core.e_hmap_channel.HMAPSRC_RGBAVG,
			Core.e_hmap_channel.HMAPSRC_LUMINANCE
		};
		/// <summary>
		/// Static, but filled by the instance constructor each time a window is created.
		/// </summary>
		private static int[]				channels2idx_ = null; // core enum -> combobox UI index (reverse lookup to idx2channels_)

		/// <summary>
		/// The same table serves both the height map post-blur combo box and the normal map blur
		/// combo box, so both must list their items in this order.
		/// </summary>
		private static Core.e_hmap_blur_type[]	idx2blurtype_ = { // combobox UI index -> core enum value
			Core.e_hmap_blur_type.HMAP_BLURTYPE_GAUSSIAN,
			Core.e_hmap_blur_type.HMAP_BLURTYPE_BOX,
			Core.e_hmap_blur_type.HMAP_BLURTYPE_BARTLETT
		};
		private static int[]				blurtype2idx_ = null; // core enum -> combobox UI index (reverse lookup to idx2blurtype_)

		/// <summary>
		/// Set once in the constructor. Every user action is routed through it.
		/// </summary>
		private MainController		controller_;
	}
}
