/*
 * Main window of a WPF tool that stamps a text watermark onto batches of images with Magick.NET.
 * Files arrive through the file dialog, the folder dialog or drag-and-drop and are held in an
 * observable list. Selecting a row or changing any watermark control starts a cancellable
 * background render of a shrunken preview. Apply walks a snapshot of the list on a worker thread
 * and writes a "_wm" copy of each image. Code on worker threads reads the controls through the
 * Dispatcher, and the chosen language and theme are saved as small text files under the user's
 * AppData folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ImageMagick;
using ImageMagick.Drawing;
using WFColorDialog = System.Windows.Forms.ColorDialog;
using WFFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WFDialogResult = System.Windows.Forms.DialogResult;
using WPFColor = System.Windows.Media.Color;
using WPFColorConverter = System.Windows.Media.ColorConverter;

namespace ImageWatermarkWPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shown in the version label and compared with the remote version in CheckForUpdateAsync,
        /// so it must stay parseable by Version.TryParse or the update banner can never appear.
        /// </summary>
        private const string AppVersion = "1.2.8";
        /// <summary>
        /// Codes accepted from the saved language file; the Czech table is keyed "cz", not the ISO
        /// "cs", and LoadLanguage maps between the two.
        /// </summary>
        private static readonly string[] LangCodes = { "sk", "en", "cz", "de" };
        /// <summary>
        /// The language is kept in its own file beside settings.dat, so saving the theme never
        /// rewrites it.
        /// </summary>
        private string LangPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ImageWatermark", "lang.dat");

        /// <summary>
        /// Every language table is keyed by the same set of keys; a key missing from one table
        /// falls back through T to English.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> TR = new()
        {
            ["sk"] = new Dictionary<string, string>
            {
                ["add_images"]="Pridajte obrázky na začatie", ["apply"]="Aplikovať vodoznak", ["donate"]="♥  Podporte vývoj",
                ["subtitle"]="Pridaj textový alebo obrázkový vodoznak na fotky",
                ["update_msg"]="↑ Dostupná nová verzia v{0}  —", ["update_download"]="Stiahnuť ↗",
                ["section_watermark"]="VODOZNAK", ["lbl_text"]="Text", ["lbl_font_size"]="Veľkosť písma",
                ["lbl_color"]="Farba", ["lbl_opacity"]="Priehľadnosť %",
                ["section_position"]="POZÍCIA",
                ["section_output"]="VÝSTUP", ["lbl_format"]="Formát", ["lbl_output_folder"]="Výstupný priečinok",
                ["drop_hint"]="Presuňte sem obrázky alebo priečinok",
                ["file_types_hint"]="JPG · PNG · WebP · TIFF · HEIC",
                ["preview_hint"]="Vyberte obrázok pre náhľad vodoznaku",
                ["col_file"]="Súbor", ["col_size"]="Veľkosť", ["col_status"]="Stav",
                ["status_pending"]="Čaká", ["status_done"]="Hotovo", ["status_error"]="Chyba",
                ["btn_add_images"]="Pridať obrázky", ["btn_add_folder"]="Pridať priečinok", ["btn_clear"]="Vymazať",
                ["count_images_fmt"]="{0} obrázok(ov)",
                ["same_as_source"]="Rovnaký ako zdroj",
            },
            ["en"] = new Dictionary<string, string>
            {
                ["add_images"]="Add images to start", ["apply"]="Apply Watermark", ["donate"]="♥  Support development",
                ["subtitle"]="Add text or image watermark to photos in batch",
                ["update_msg"]="↑ New version v{0} available  —", ["update_download"]="Download ↗",
                ["section_watermark"]="WATERMARK", ["lbl_text"]="Text", ["lbl_font_size"]="Font Size",
                ["lbl_color"]="Color", ["lbl_opacity"]="Opacity %",
                ["section_position"]="POSITION",
                ["section_output"]="OUTPUT", ["lbl_format"]="Format", ["lbl_output_folder"]="Output Folder",
                ["drop_hint"]="Drop images or a folder here",
                ["file_types_hint"]="JPG · PNG · WebP · TIFF · HEIC",
                ["preview_hint"]="Select an image to preview watermark",
                ["col_file"]="File", ["col_size"]="Size", ["col_status"]="Status",
                ["status_pending"]="Pending", ["status_done"]="Done", ["status_error"]="Error",
                ["btn_add_images"]="Add Images", ["btn_add_folder"]="Add Folder", ["btn_clear"]="Clear",
                ["count_images_fmt"]="{0} image(s)",
                ["same_as_source"]="Same as source",
            },
            ["cz"] = new Dictionary<string, string>
            {
                ["add_images"]="Přidejte obrázky pro začátek", ["apply"]="Aplikovat vodoznak", ["donate"]="♥  Podpořte vývoj",
                ["subtitle"]="Přidej textový nebo obrázkový vodoznak k fotkám",
                ["update_msg"]="↑ Dostupná nová verze v{0}  —", ["update_download"]="Stáhnout ↗",
                ["section_watermark"]="VODOZNAK", ["lbl_text"]="Text", ["lbl_font_size"]="Velikost písma",
                ["lbl_color"]="Barva", ["lbl_opacity"]="Průhlednost %",
                ["section_position"]="POZICE",
                ["section_output"]="VÝSTUP", ["lbl_format"]="Formát", ["lbl_output_folder"]="Výstupní složka",
                ["drop_hint"]="Přetáhněte sem obrázky nebo složku",
                ["file_types_hint"]="JPG · PNG · WebP · TIFF · HEIC",
                ["preview_hint"]="Vyberte obrázek pro náhled vodoznaku",
                ["col_file"]="Soubor", ["col_size"]="Velikost", ["col_status"]="Stav",
                ["status_pending"]="Čeká", ["status_done"]="Hotovo", ["status_error"]="Chyba",
                ["btn_add_images"]="Přidat obrázky", ["btn_add_folder"]="Přidat složku", ["btn_clear"]="Vymazat",
                ["count_images_fmt"]="{0} obrázek(ů)",
                ["same_as_source"]="Stejné jako zdroj",
            },
            ["de"] = new Dictionary<string, string>
            {
                ["add_images"]="Bilder hinzufügen um zu starten", ["apply"]="Wasserzeichen anwenden", ["donate"]="♥  Entwicklung unterstützen",
                ["subtitle"]="Text- oder Bildwasserzeichen zu Fotos hinzufügen",
                ["update_msg"]="↑ Neue Version v{0} verfügbar  —", ["update_download"]="Herunterladen ↗",
                ["section_watermark"]="WASSERZEICHEN", ["lbl_text"]="Text", ["lbl_font_size"]="Schriftgröße",
                ["lbl_color"]="Farbe", ["lbl_opacity"]="Deckkraft %",
                ["section_position"]="POSITION",
                ["section_output"]="AUSGABE", ["lbl_format"]="Format", ["lbl_output_folder"]="Ausgabeordner",
                ["drop_hint"]="Bilder oder Ordner hierher ziehen",
                ["file_types_hint"]="JPG · PNG · WebP · TIFF · HEIC",
                ["preview_hint"]="Bild für Wasserzeichen-Vorschau auswählen",
                ["col_file"]="Datei", ["col_size"]="Größe", ["col_status"]="Status",
                ["status_pending"]="Ausstehend", ["status_done"]="Fertig", ["status_error"]="Fehler",
                ["btn_add_images"]="Bilder hinzufügen", ["btn_add_folder"]="Ordner hinzufügen", ["btn_clear"]="Löschen",
                ["count_images_fmt"]="{0} Bild(er)",
                ["same_as_source"]="Wie Quelle",
            },
        };

        /// <summary>
        /// Looks the key up in the current language, then in English, then returns the key itself,
        /// so with _lang "de" an unknown key "foo" comes back as "foo" and never throws.
        /// </summary>
        private string T(string key) => TR.TryGetValue(_lang, out var d) && d.TryGetValue(key, out var v) ? v : TR["en"].GetValueOrDefault(key, key);

        /// <summary>
        /// Overwritten in the constructor by LoadLanguage before any text is applied.
        /// </summary>
        private string _lang = "sk";
        /// <summary>
        /// Empty means each output goes into its source image's own folder; once a folder is picked
        /// there is no way back to empty.
        /// </summary>
        private string _outFolderOverride = "";
        /// <summary>
        /// Bound as the list's ItemsSource, so it is changed only on the UI thread; the batch works
        /// on a copy of it.
        /// </summary>
        private readonly ObservableCollection<WatermarkFileItem> _items = new();

        /// <summary>
        /// The order matters: the language is read before the controls exist, settings are read
        /// before ApplyTheme uses _isDark, and the theme is merged before ApplyLanguage reaches
        /// UpdateLangButtons, which needs the theme's ThemeSubtitle brush.
        /// </summary>
        public MainWindow()
        {
            _lang = LoadLanguage();
            InitializeComponent();
            // Points Magick.NET's scratch files at the user's temp folder.
            ImageMagick.MagickNET.SetTempDirectory(Path.GetTempPath());
            listImages.ItemsSource = _items;
            LoadSettings();
            ApplyTheme();
            ApplyLanguage();
            UpdateColorPreview();
            // Not awaited; CheckForUpdateAsync catches its own errors, so a failed check never
            // reaches the constructor.
            _ = CheckForUpdateAsync();
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            // Picking "All Files" skips the extension filter, unlike the folder and drop paths,
            // which only keep known extensions.
            var d = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Filter = "Images|*.jpg;*.jpeg;*.png;*.webp;*.tiff;*.tif;*.heic;*.bmp|All Files|*.*" };
            if (d.ShowDialog() == true) AddFiles(d.FileNames);
        }

        private void BtnAddFolder_Click(object sender, RoutedEventArgs e)
        {
            using var d = new WFFolderBrowserDialog { Description = "Select Folder with Images" };
            if (d.ShowDialog() != WFDialogResult.OK) return;
            var exts = new[] { ".jpg", ".jpeg", ".png", ".webp", ".tiff", ".tif", ".heic", ".bmp" };
            // Directory.GetFiles without options reads only the top level, so images in subfolders
            // are not added.
            var files = Directory.GetFiles(d.SelectedPath).Where(f => exts.Contains(Path.GetExtension(f).ToLowerInvariant())).ToArray();
            AddFiles(files);
        }

        private void AddFiles(string[] paths)
        {
            foreach (var path in paths)
            {
                // Duplicates are found by exact string equality of the full path, so the same file
                // can be added only once per spelling of its path.
                if (_items.Any(i => i.FullPath == path)) continue;
                var fi = new FileInfo(path);
                // FileInfo.Length reads the size from disk when the row is added; the label is not
                // refreshed if the file changes later.
                _items.Add(new WatermarkFileItem { FullPath = path, Name = Path.GetFileName(path), SizeDisplay = FormatSize(fi.Length), Status = T("status_pending"), StatusColor = "#6B7280" });
            }
            UpdateVisibility();
            UpdateCount();
            // Apply stays disabled while the list is empty.
            btnApply.IsEnabled = _items.Count > 0;
        }

        /// <summary>
        /// The count format comes from the current language, e.g. "{0} image(s)" with 3 rows gives
        /// "3 image(s)".
        /// </summary>
        private void UpdateCount()
            => lblCount.Text = string.Format(T("count_images_fmt"), _items.Count);

        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // A dropped folder is expanded to its top-level files only; dropped files pass through
            // unchanged, then both are filtered by extension.
            var paths = ((string[])e.Data.GetData(DataFormats.FileDrop)).SelectMany(p => Directory.Exists(p) ? Directory.GetFiles(p) : new[] { p });
            var exts = new[] { ".jpg", ".jpeg", ".png", ".webp", ".tiff", ".tif", ".heic", ".bmp" };
            AddFiles(paths.Where(f => exts.Contains(Path.GetExtension(f).ToLowerInvariant())).ToArray());
        }

        /// <summary>
        /// Marking the event handled keeps the Copy cursor for file drags and shows no-drop for
        /// anything else.
        /// </summary>
        private void Window_DragOver(object sender, DragEventArgs e) { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            _items.Clear();
            imgPreview.Source = null;
            lblPreviewHint.Visibility = Visibility.Visible;
            UpdateVisibility();
            btnApply.IsEnabled = false;
            UpdateCount();
        }

        private void UpdateVisibility()
        {
            dropZone.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            listImages.Visibility = _items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ── Watermark controls changed ─────────────────────────────────────────
        private void Wm_Changed(object sender, RoutedEventArgs e) => QueuePreviewUpdate();

        private void Wm_SliderChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider can raise this handler while the window is still being built, before the
            // labels exist, so each label is checked for null.
            if (lblFontSize != null) lblFontSize.Text = ((int)slFontSize.Value).ToString();
            if (lblOpacity != null) lblOpacity.Text = $"{(int)slOpacity.Value}%";
            QueuePreviewUpdate();
        }

        private void ColorHex_Changed(object sender, TextChangedEventArgs e)
        {
            UpdateColorPreview();
            QueuePreviewUpdate();
        }

        private void ClrPreview_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Accepts input with or without a leading '#', so "FF0000" and "#FF0000" are read the
            // same way.
            var hex = txtColor?.Text?.Trim() ?? "#FFFFFF";
            if (!hex.StartsWith("#")) hex = "#" + hex;
            System.Drawing.Color initial = System.Drawing.Color.White;
            // Text that cannot be parsed leaves the dialog starting on white; any alpha in the
            // text is dropped because only R, G and B are copied.
            try
            {
                var wpfColor = (WPFColor)WPFColorConverter.ConvertFromString(hex);
                initial = System.Drawing.Color.FromArgb(wpfColor.R, wpfColor.G, wpfColor.B);
            }
            catch
            {
            }
            using var dialog = new WFColorDialog { Color = initial, FullOpen = true };
            if (dialog.ShowDialog() != WFDialogResult.OK) return;
            // The picked color is written back as six hex digits, e.g. R=255, G=128, B=0 becomes
            // "#FF8000".
            txtColor.Text = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
        }

        private void UpdateColorPreview()
        {
            // Partly typed or invalid hex throws in the converter; the swatch then keeps its last
            // valid color.
            try
            {
                var hex = txtColor?.Text?.Trim() ?? "#FFFFFF";
                if (!hex.StartsWith("#")) hex = "#" + hex;
                var c = (WPFColor)WPFColorConverter.ConvertFromString(hex);
                clrPreview.Background = new System.Windows.Media.SolidColorBrush(c);
            }
            catch { }
        }

        // ── File selection & preview ───────────────────────────────────────────
        private void LstImages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a real row triggers a preview; clearing the selection leaves the last preview
            // showing.
            if (listImages.SelectedItem is WatermarkFileItem item) QueuePreviewUpdate(item.FullPath);
        }

        /// <summary>
        /// Holds the token of the newest preview request so each new request can cancel the one
        /// before it.
        /// </summary>
        private System.Threading.CancellationTokenSource? _previewCts;

        private void QueuePreviewUpdate(string? path = null)
        {
            // Controls change while the window is still being built, before the list exists, so
            // early calls are ignored.
            if (listImages == null) return;
            // Cancelling first means a slow render of older settings cannot replace a newer
            // preview.
            _previewCts?.Cancel();
            _previewCts = new System.Threading.CancellationTokenSource();
            // Control changes pass no path, so the currently selected row is used; with nothing
            // selected no render starts.
            if (path == null && listImages.SelectedItem is WatermarkFileItem item) path = item.FullPath;
            if (path == null) return;
            _ = UpdatePreviewAsync(path, _previewCts.Token);
        }

        private async Task UpdatePreviewAsync(string path, System.Threading.CancellationToken ct)
        {
            try
            {
                // The render runs on a pool thread so decoding large images does not block the UI;
                // RenderWatermark reads control values back through the Dispatcher.
                var bmp = await Task.Run(() => RenderWatermark(path, preview: true, ct), ct);
                // A render that finishes after a newer request has cancelled it is dropped here
                // instead of being shown.
                if (bmp == null || ct.IsCancellationRequested) return;
                imgPreview.Source = bmp;
                lblPreviewHint.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Maps the checked radio button to a position name; with none of the eight checked, Center
        /// is the result.
        /// </summary>
        private string GetPosition()
        {
            if (rbTL.IsChecked == true) return "TopLeft";
            if (rbTC.IsChecked == true) return "TopCenter";
            if (rbTR.IsChecked == true) return "TopRight";
            if (rbML.IsChecked == true) return "MiddleLeft";
            if (rbMR.IsChecked == true) return "MiddleRight";
            if (rbBL.IsChecked == true) return "BottomLeft";
            if (rbBC.IsChecked == true) return "BottomCenter";
            if (rbBR.IsChecked == true) return "BottomRight";
            return "Center";
        }

        // ── Watermark rendering ────────────────────────────────────────────────
        private BitmapSource? RenderWatermark(string inputPath, bool preview, System.Threading.CancellationToken ct)
        {
            // Checked before the costly decode and again after resizing, so a superseded preview
            // stops early.
            ct.ThrowIfCancellationRequested();
            using var img = new MagickImage(inputPath);
            // Rotates by the image's orientation tag before measuring, so fullWidth is the width
            // as displayed.
            img.AutoOrient();
            var fullWidth = img.Width;

            // The preview is fitted inside 600×400 keeping its aspect ratio, so a 3000×2000 photo
            // becomes 600×400.
            if (preview)
            {
                // Resize to thumbnail for fast preview
                img.Resize(new MagickGeometry(600, 400) { IgnoreAspectRatio = false });
            }

            ct.ThrowIfCancellationRequested();
            // Empty text falls back to the word "Watermark"; each value is read through the
            // Dispatcher because this method runs off the UI thread.
            string text    = Dispatcher.Invoke(() => string.IsNullOrEmpty(txtWmText?.Text) ? "Watermark" : txtWmText.Text);
            int    size    = (int)Dispatcher.Invoke(() => slFontSize?.Value ?? 24.0);
            double opacity = Dispatcher.Invoke(() => (slOpacity?.Value ?? 50.0) / 100.0);
            string colorHex = Dispatcher.Invoke(() => txtColor?.Text?.Trim() ?? "#FFFFFF");
            string pos      = Dispatcher.Invoke(GetPosition);

            MagickColor color = MagickColor.FromRgb(255, 255, 255);
            // Invalid hex leaves the color white instead of failing the render.
            try { if (!colorHex.StartsWith("#")) colorHex = "#" + colorHex; color = new MagickColor(colorHex); } catch { }

            // Any name other than the eight listed, including "Center", maps to centered gravity.
            Gravity gravity = pos switch
            {
                "TopLeft" => Gravity.Northwest,
                "TopCenter" => Gravity.North,
                "TopRight" => Gravity.Northeast,
                "MiddleLeft" => Gravity.West,
                "MiddleRight" => Gravity.East,
                "BottomLeft" => Gravity.Southwest,
                "BottomCenter" => Gravity.South,
                "BottomRight" => Gravity.Southeast,
                _ => Gravity.Center
            };

            // Draw watermark text onto a transparent layer then composite with opacity
            using var overlay = new MagickImage(MagickColors.Transparent, img.Width, img.Height);
            // With gravity set, the (0, 0) text offset is measured from the chosen anchor, so the
            // text sits flush against that edge or corner.
            new Drawables()
                .Font("Arial")
                // The preview is shrunk, so its text is scaled by the same ratio to match the output.
                .FontPointSize(preview ? size * (double)img.Width / fullWidth : size)
                .FillColor(color)
                .FillOpacity(new Percentage(opacity * 100.0))
                .Gravity(gravity)
                .Text(0, 0, text)
                .Draw(overlay);

            // The overlay has the same size as the image, so Over composites it at the origin with
            // nothing offset.
            img.Composite(overlay, CompositeOperator.Over);

            // The batch does not use this method, so the non-preview path only draws and returns
            // nothing.
            if (!preview) return null;

            // Convert to WPF BitmapSource
            var pixels = img.GetPixels().ToByteArray(PixelMapping.BGRA)!;
            // The stride is the width times 4 bytes, e.g. 600 × 4 = 2400 bytes per row.
            var bmp = BitmapSource.Create((int)img.Width, (int)img.Height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, pixels, (int)img.Width * 4);
            // Freezing lets a bitmap built on the pool thread be assigned to the Image control on
            // the UI thread.
            bmp.Freeze();
            return bmp;
        }

        // ── Apply Watermark (batch) ────────────────────────────────────────────
        private async void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            // _isBusy stops a second click from starting an overlapping batch while the button
            // state catches up.
            if (_isBusy || _items.Count == 0) return;
            _isBusy = true;
            btnApply.IsEnabled = false;
            pbProcess.Visibility = Visibility.Visible;

            // Only the exact texts "JPG" and "PNG" change the extension; any other entry,
            // including the translated "same as source" item, keeps each file's own extension.
            var format = (comboFormat.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Same as source";
            // The snapshot keeps the worker from walking the observable collection while the UI
            // might change it.
            var items = _items.ToList();
            // Both counters are changed only on the worker thread and read after the await, so
            // they need no locking.
            int done = 0, fail = 0;
            // Output paths written in this batch, so a later file with the same output name is
            // marked as an error instead of overwriting an earlier one.
            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            await Task.Run(() =>
            {
                foreach (var item in items)
                {
                    try
                    {
                        var outDir = string.IsNullOrEmpty(_outFolderOverride) ? Path.GetDirectoryName(item.FullPath)! : _outFolderOverride;
                        // A PNG source with "JPG" selected gets ".jpg", and Magick.NET picks the
                        // encoder from that extension when writing.
                        var ext = format switch { "JPG" => ".jpg", "PNG" => ".png", _ => Path.GetExtension(item.FullPath) };
                        // For example, C:\pics\cat.png with "JPG" and no output override becomes
                        // C:\pics\cat_wm.jpg.
                        var outPath = Path.Combine(outDir, Path.GetFileNameWithoutExtension(item.FullPath) + "_wm" + ext);
                        // Two sources such as a\cat.png and b\cat.png sent to the same override
                        // folder both map to cat_wm.png, so the second is marked as an error; the
                        // check covers only this batch's paths.
                        if (written.Contains(outPath)) throw new IOException("Output name already used in this batch: " + outPath);

                        using var img = new MagickImage(item.FullPath);
                        img.AutoOrient();

                        // Settings are read again for every file, so changing a control mid-batch
                        // affects the files still waiting.
                        string text     = Dispatcher.Invoke(() => string.IsNullOrEmpty(txtWmText?.Text) ? "Watermark" : txtWmText.Text);
                        int    fontSize = (int)Dispatcher.Invoke(() => slFontSize?.Value ?? 24.0);
                        double opacity  = Dispatcher.Invoke(() => (slOpacity?.Value ?? 50.0) / 100.0);
                        string colorHex = Dispatcher.Invoke(() => txtColor?.Text?.Trim() ?? "#FFFFFF");
                        string pos      = Dispatcher.Invoke(GetPosition);

                        MagickColor color = MagickColor.FromRgb(255, 255, 255);
                        // Same fallback as the preview: text that is not valid hex gives a white
                        // watermark.
                        try { color = new MagickColor(colorHex.StartsWith("#") ? colorHex : "#" + colorHex); } catch { }

                        Gravity gravity = pos switch
                        {
                            "TopLeft" => Gravity.Northwest,
                            "TopCenter" => Gravity.North,
                            "TopRight" => Gravity.Northeast,
                            "MiddleLeft" => Gravity.West,
                            "MiddleRight" => Gravity.East,
                            "BottomLeft" => Gravity.Southwest,
                            "BottomCenter" => Gravity.South,
                            "BottomRight" => Gravity.Southeast,
                            _ => Gravity.Center
                        };

                        using var overlay = new MagickImage(MagickColors.Transparent, img.Width, img.Height);
                        new Drawables()
                            .Font("Arial")
                            .FontPointSize(fontSize)
                            .FillColor(color)
                            .FillOpacity(new Percentage(opacity * 100.0))
                            .Gravity(gravity)
                            .Text(0, 0, text)
                            .Draw(overlay);

                        img.Composite(overlay, CompositeOperator.Over);
                        // A file already on disk at outPath from an earlier run is written over;
                        // only in-batch names are guarded.
                        img.Write(outPath);
                        // The path is recorded only after a successful write, so a failed file
                        // does not block a later one with the same name.
                        written.Add(outPath);

                        // Row status changes go through the Dispatcher because the rows are shown
                        // by the UI while this loop runs on a worker.
                        Dispatcher.Invoke(() => { item.Status = T("status_done"); item.StatusColor = "#22C55E"; });
                        done++;
                    }
                    catch (Exception)
                    {
                        // Any failure, from decoding, drawing, writing or the name clash above,
                        // marks just this row and the loop goes on.
                        Dispatcher.Invoke(() => { item.Status = T("status_error"); item.StatusColor = "#EF4444"; });
                        fail++;
                    }
                }
            });

            // After the await the code is back on the UI thread, so controls are touched directly
            // again.
            _isBusy = false;
            btnApply.IsEnabled = true;
            pbProcess.Visibility = Visibility.Collapsed;
            // This summary is in English whatever language is selected, e.g. "Done: 5 watermarked,
            // 2 failed".
            lblStatus.Text = $"Done: {done} watermarked" + (fail > 0 ? $", {fail} failed" : "");
        }

        // ── Output folder picker ───────────────────────────────────────────────
        private void BtnOutFolder_Click(object sender, MouseButtonEventArgs e)
        {
            using var d = new WFFolderBrowserDialog { Description = "Select Output Folder" };
            if (d.ShowDialog() == WFDialogResult.OK)
            {
                // Once chosen, this folder receives every output until the app restarts.
                _outFolderOverride = d.SelectedPath;
                lblOutFolder.Text = _outFolderOverride;
            }
        }

        // ── Language ───────────────────────────────────────────────────────────
        private void ApplyLanguage()
        {
            lblVersion.Text = "v" + AppVersion;
            lblStatus.Text = T("add_images");
            btnApply.Content = T("apply");
            btnDonate.Content = T("donate");
            tbSubtitle.Text = T("subtitle");
            tbSectionWatermark.Text = T("section_watermark");
            tbTextLabel.Text = T("lbl_text");
            tbFontSizeLabel.Text = T("lbl_font_size");
            tbColorLabel.Text = T("lbl_color");
            tbOpacityLabel.Text = T("lbl_opacity");
            tbSectionPosition.Text = T("section_position");
            tbSectionOutput.Text = T("section_output");
            tbFormatLabel.Text = T("lbl_format");
            tbOutputFolderLabel.Text = T("lbl_output_folder");
            tbDropHint.Text = T("drop_hint");
            tbFileTypesHint.Text = T("file_types_hint");
            lblPreviewHint.Text = T("preview_hint");
            colFile.Header = T("col_file"); colSize.Header = T("col_size"); colStatus.Header = T("col_status");
            btnAddImages.Content = T("btn_add_images");
            btnAddFolder.Content = T("btn_add_folder");
            btnClearList.Content = T("btn_clear");
            cbiSameAsSource.Content = T("same_as_source");
            // A chosen folder path is left as is; only the empty state shows the translated "same
            // as source" text.
            if (string.IsNullOrEmpty(_outFolderOverride)) lblOutFolder.Text = T("same_as_source");
            UpdateCount();
            // Re-translates the banner only when an update was found, even if the banner has since
            // been closed.
            if (_updateVersion != null)
            {
                lblBannerMsg.Text = string.Format(T("update_msg"), _updateVersion);
                lblBannerDownload.Text = T("update_download");
            }
            UpdateLangButtons();
        }

        private void UpdateLangButtons()
        {
            var primaryBg   = new SolidColorBrush(WPFColor.FromRgb(0xE1, 0x1D, 0x48));
            var primaryFg   = System.Windows.Media.Brushes.White;
            var primaryBdr  = new SolidColorBrush(WPFColor.FromRgb(0xE1, 0x1D, 0x48));
            // Unselected buttons take their text brush from the current theme, so this must run
            // again after every theme switch.
            var secondaryFg = (System.Windows.Media.Brush?)Application.Current.Resources["ThemeSubtitle"];
            var secondaryBg = System.Windows.Media.Brushes.Transparent;
            var secondaryBdr = new SolidColorBrush(WPFColor.FromArgb(80, 0xFD, 0xA4, 0xAF));
            var thickness   = new Thickness(1);
            // Each button is paired with its code by hand; a new language needs an entry here as
            // well as in TR and LangCodes.
            foreach (var (btn, lang) in new (Button, string)[]
                { (btnLangSK,"sk"), (btnLangEN,"en"), (btnLangCZ,"cz"), (btnLangDE,"de") })
            {
                bool sel = lang == _lang;
                btn.Background   = sel ? primaryBg  : secondaryBg;
                btn.Foreground   = sel ? primaryFg  : secondaryFg;
                btn.BorderBrush  = sel ? primaryBdr : secondaryBdr;
                btn.BorderThickness = thickness;
            }
        }

        private void SetLang(string lang)
        {
            _lang = lang;
            // Saved before the labels are redrawn; a failed save is ignored, so the choice then
            // lasts only for this session.
            SaveLanguage();
            ApplyLanguage();
        }
        private void BtnLang_Click(object sender, RoutedEventArgs e)
        {
            // The language code comes from each button's Tag, which must match a key in TR.
            if (sender is Button btn && btn.Tag is string tag) SetLang(tag);
        }

        private void BtnDonate_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute is needed so the address opens in the default browser; without it
            // .NET treats the string as a program path.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://ko-fi.com/evnevia") { UseShellExecute = true });
        }

        private void LblEvneviaLink_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://evnevia.example") { UseShellExecute = true });
        }

        private string LoadLanguage()
        {
            // A saved code is used only if it is one of LangCodes; a missing, unreadable or
            // unknown file falls through to the system language.
            try { if (File.Exists(LangPath)) { var c = File.ReadAllText(LangPath).Trim(); if (Array.IndexOf(LangCodes, c) >= 0) return c; } } catch { }
            var sys = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
            // System "cs" maps to "cz", "de" and "en" map to themselves, and every other language,
            // e.g. "fr", falls back to "sk".
            return sys == "de" ? "de" : sys == "cs" ? "cz" : sys == "en" ? "en" : "sk";
        }

        private void SaveLanguage()
        {
            // Creates the AppData folder first since WriteAllText does not create folders; any
            // failure is ignored.
            try { Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ImageWatermark")); File.WriteAllText(LangPath, _lang, System.Text.Encoding.UTF8); } catch { }
        }

        // ── Theme ──────────────────────────────────────────────────────────────
        private void BtnTheme_Click(object sender, RoutedEventArgs e)
        {
            // The flipped value is applied right away and then saved, so a failed save still
            // leaves the new theme showing.
            _isDark = !_isDark;
            ApplyTheme();
            SaveSettings();
        }

        private void ApplyTheme()
        {
            // Loads Themes/DarkTheme.xaml or Themes/LightTheme.xaml relative to the application.
            var dict = new System.Windows.ResourceDictionary
            {
                Source = new Uri("Themes/" + (_isDark ? "Dark" : "Light") + "Theme.xaml", UriKind.Relative)
            };
            // Clearing removes every merged dictionary, so the theme file must carry all shared
            // resources such as ThemeIcon and ThemeSubtitle.
            System.Windows.Application.Current.Resources.MergedDictionaries.Clear();
            System.Windows.Application.Current.Resources.MergedDictionaries.Add(dict);
            // The theme button's text is the theme's own ThemeIcon resource, so the icon follows
            // the active theme.
            btnTheme.Content = (string)System.Windows.Application.Current.Resources["ThemeIcon"];
            UpdateLangButtons();
        }

        // ── Settings ───────────────────────────────────────────────────────────
        private string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"ImageWatermark","settings.dat");

        private void LoadSettings()
        {
            try
            {
                if (!File.Exists(SettingsPath)) return;
                foreach (var l in File.ReadAllLines(SettingsPath))
                {
                    // Each line is key=value split on the first '=' only, so a value may itself
                    // contain '='; lines without '=' are skipped.
                    var p = l.Split('=', 2); if (p.Length < 2) continue;
                    // Only "dark" is read; a value of "1" means dark and anything else means
                    // light.
                    if (p[0] == "dark") _isDark = p[1] == "1";
                }
            } catch { }
        }

        private void SaveSettings()
        {
            try
            {
                var dir = Path.GetDirectoryName(SettingsPath)!;
                Directory.CreateDirectory(dir);
                // The whole file is rewritten with this one line, so any other keys in it are
                // lost.
                File.WriteAllLines(SettingsPath, new[] { "dark=" + (_isDark ? "1" : "0") });
            }
            catch { }
        }


        // ── Helpers ────────────────────────────────────────────────────────────
        private static string FormatSize(long bytes)
        {
            // For example, 1,500,000 bytes is under 1,073,741,824 but at least 1,048,576, giving
            // 1.43 and the text "1.4 MB".
            if (bytes >= 1_073_741_824) return $"{bytes / 1_073_741_824.0:F1} GB";
            if (bytes >= 1_048_576) return $"{bytes / 1_048_576.0:F1} MB";
            // Sizes below 1 MB show whole kilobytes, so 500 bytes rounds to "0 KB".
            return $"{bytes / 1024.0:F0} KB";
        }

        /// <summary>
        /// One shared client for every update check; the 8-second timeout keeps a slow server from
        /// leaving the task waiting long.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };
        private string? _updateVersion;
        /// <summary>
        /// Stops a second update result from showing the banner again until HideUpdateBanner clears
        /// it.
        /// </summary>
        private bool _bannerShown;
        private bool _isDark;
        /// <summary>
        /// Set only by BtnApply_Click on the UI thread for the length of a batch.
        /// </summary>
        private bool _isBusy;

        private async Task CheckForUpdateAsync()
        {
            try
            {
                var json = await _http.GetStringAsync("https://imagewatermark.evnevia.example/version.json");
                // Reads the "version" string with a regex instead of a JSON parser, so a reply
                // without that field simply ends the check.
                var m    = System.Text.RegularExpressions.Regex.Match(json, @"""version""\s*:\s*""([^""]+)""");
                if (!m.Success) return;
                var latest = m.Groups[1].Value.Trim();
                // Versions compare field by field, so "1.10.0" counts as newer than "1.2.8" even
                // though it sorts lower as text.
                if (Version.TryParse(latest, out var lv) && Version.TryParse(AppVersion, out var cv) && lv > cv)
                    Dispatcher.Invoke(() => ShowUpdateBanner(latest));
            } catch { /* offline or unreachable — fail silently */ }
        }

        private void ShowUpdateBanner(string version)
        {
            // A banner that is already showing keeps its first version.
            if (_bannerShown) return;
            _updateVersion = version;
            lblBannerMsg.Text      = string.Format(T("update_msg"), version);
            lblBannerDownload.Text = T("update_download");
            bannerPanel.Visibility = Visibility.Visible;
            _bannerShown = true;
        }

        private void HideUpdateBanner()
        {
            // Hiding keeps _updateVersion, so changing the language still re-translates the hidden
            // banner text.
            bannerPanel.Visibility = Visibility.Collapsed;
            _bannerShown = false;
        }

        private void BtnBannerClose_Click(object sender, RoutedEventArgs e)
        {
            HideUpdateBanner();
        }

        private void BannerDownload_Click(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://imagewatermark.evnevia.example") { UseShellExecute = true });
        }
    }
}
