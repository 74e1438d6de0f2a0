/*
 * Adds a Paint.NET effect that rewrites each pixel's alpha from the clipboard image while keeping
 * the pixel's color. OnCreatePropertyCollection and OnCreateConfigUI define six settings.
 * OnSetRenderInfo copies them into the private Amount properties and calls PreRender to fetch the
 * clipboard surface. OnRender then passes each rectangle to Render, which maps every pixel through
 * the placement offset and zoom into the clipboard image, reduces the sample to one byte, and
 * combines that byte with the existing alpha. clipboardSurface is shared state released in
 * OnDispose, and a help dialog shows compressed RTF from an embedded resource.
 */
#region Using Directives

using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PaintDotNet.Rendering;
using PaintDotNet.UnaryPixelOps;
using PaintDotNet.Clipboard;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;

#endregion

namespace PasteAlphaEffect
{
    [PluginSupportInfo(typeof(PluginSupportInfo), DisplayName = "Paste Alpha")]
    public partial class PasteAlphaEffectPlugin
        : PropertyBasedEffect
    {
        #region Win32 stuff
        // Used to give access to MessageBox resources
        // http://www.pinvoke.net/default.aspx/user32.LoadString
        // LoadString - Loads a string resource from the executable file associated with a specified module, copies the string into a buffer, and appends a terminating null character.
        // HMODULE does the same thing as IntPtr (See http://msdn.microsoft.com/en-us/library/aa384203(VS.85).aspx)
        // http://msdn.microsoft.com/en-us/library/windows/desktop/ms647486(v=vs.85).aspx

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int LoadString(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax);

        /// <summary>
        /// Looks up a string resource by numeric id in an already loaded module. If the module
        /// handle is zero or LoadString copies no characters, it returns defaultText, and it also
        /// does so when the native call cannot be bound.
        /// </summary>
        private static string LoadLocalizedString(string libraryName, uint ident, string defaultText)
        {
            try
            {
                IntPtr libraryHandle = GetModuleHandle(libraryName);
                StringBuilder text = new StringBuilder(1024);
                // LoadString returns the number of characters copied, so 0 means the id was not
                // found. The buffer capacity of 1024 caps the length of the text that is read.
                if (libraryHandle != IntPtr.Zero && LoadString(libraryHandle, ident, text, text.Capacity) > 0)
                {
                    return text.ToString();
                }
            }
            catch (TypeLoadException)
            {
                // Not Windows: no such library (DllNotFoundException) or entry point.
            }

            return defaultText;
        }
        #endregion

        public static string StaticName
        {
            get
            {
                return "Paste Alpha";
            }
        }

        public static Image StaticIcon
        {
            get
            {
                // Builds a new Bitmap from the embedded resource named relative to this type's
                // namespace on every access. Each caller therefore gets its own image.
                return new Bitmap(typeof(PasteAlphaEffectPlugin), "PasteAlpha.png");
            }
        }

        public static string SubmenuName
        {
            get
            {
                return "Object";
            }
        }

        /// <summary>
        /// The Configurable flag makes the host open the settings dialog built by OnCreateConfigUI
        /// before rendering.
        /// </summary>
        public PasteAlphaEffectPlugin()
            : base(StaticName, StaticIcon, SubmenuName, new EffectOptions { Flags = EffectFlags.Configurable })
        {
        }

        #region Help Box
        private RichTextBox rtb_HelpBox;
        private Button btn_HelpBoxOKButton;

        /// <summary>
        /// Opens the clicked link through the host's shell service. It then moves focus back to the
        /// OK button, so Enter or Esc still closes the dialog.
        /// </summary>
        private void rtb_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            Services.GetService<PaintDotNet.AppModel.IShellService>().LaunchUrl(null, e.LinkText);
            btn_HelpBoxOKButton.Focus();
        }

        /// <summary>
        /// Reverses a payload laid out as Base64 of a 4-byte length followed by a GZip stream, and
        /// returns the text as UTF-8. For example, a decoded array of 104 bytes gives a length from
        /// bytes 0 to 3, and the remaining 100 bytes are inflated.
        /// </summary>
        public static string DecompressString(string compressedText)
        {
            byte[] texttoDecompress = Convert.FromBase64String(compressedText);
            using (MemoryStream mStreamCompressed = new MemoryStream())
            {
                // BitConverter reads the length prefix in the machine's byte order. The buffer is
                // sized from this value, so a wrong prefix truncates the text or pads it with zero
                // bytes.
                int originalSize = BitConverter.ToInt32(texttoDecompress, 0);
                mStreamCompressed.Write(texttoDecompress, 4, texttoDecompress.Length - 4);
                byte[] buffer = new byte[originalSize];
                Span<byte> span = buffer;
                // Write leaves the position at the end of the stream. Without this rewind, the
                // GZipStream would see no data and the buffer would stay all zeros.
                mStreamCompressed.Position = 0;
                using (GZipStream decompressionStream = new GZipStream(mStreamCompressed, CompressionMode.Decompress))
                {
                    int totalRead = 0;
                    // A single Read may return fewer bytes than requested, so the loop continues
                    // until the buffer is full or the stream reports end of data with 0.
                    while (totalRead < span.Length)
                    {
                        int read = decompressionStream.Read(span.Slice(totalRead));
                        if (read == 0)
                            break;

                        totalRead += read;
                    }
                }
                return Encoding.UTF8.GetString(buffer);
            }
        }

        /// <summary>
        /// Reads the embedded resource named by helpContent, decompresses it into RTF, and shows it
        /// in a modal, resizable form. The OK button and the text box are stored in fields so
        /// rtb_LinkClicked can refocus the button.
        /// </summary>
        private void OnWindowHelpButtonClicked(IWin32Window owner, string helpContent)
        {
            // get assembly to allow reading of embedded text file
            Assembly _assembly = Assembly.GetExecutingAssembly();

            string rtfstring = "";

            // If no resource has that name, GetManifestResourceStream returns null and the
            // StreamReader constructor throws ArgumentNullException.
            using (Stream stream = _assembly.GetManifestResourceStream(helpContent))
            using (StreamReader reader = new StreamReader(stream))
            {
                rtfstring = reader.ReadToEnd();
            }

            // create a holder form
            using (Form f = new Form())
            {
                // Layout is suspended while the controls are sized and anchored, and ResumeLayout
                // applies it once at the end.
                f.SuspendLayout();
                // pin to setup autosides and get rid of squished text
                f.AutoScaleDimensions = new SizeF(96F, 96F);
                f.AutoScaleMode = AutoScaleMode.Dpi;
                f.Text = StaticName + " - " + LoadLocalizedString("user32.dll", 808, "Help");
                f.AutoSize = false;
                // The client area is 564 by 392. The text box takes the top 350 pixels, and the
                // button at (472, 359) with size 84 by 24 ends at x 556 and y 383, leaving an 8 to
                // 9 pixel margin.
                f.ClientSize = new Size(564, 392);
                // pin a minimum size in case user shrinks it some
                f.MinimumSize = new Size(330, 282);
                f.FormBorderStyle = FormBorderStyle.Sizable;
                f.ShowInTaskbar = false;
                f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterParent;
                // use icon from plugin
                if (StaticIcon != null)
                    f.Icon = Icon.FromHandle(((Bitmap)StaticIcon).GetHicon());
                else
                    f.ShowIcon = false;

                // create and put a "OK" button on our dialog
                // Anchoring this to the bottom right corner of the dialog
                btn_HelpBoxOKButton = new Button();
                btn_HelpBoxOKButton.AutoSize = true;
                btn_HelpBoxOKButton.Text = LoadLocalizedString("user32.dll", 800, "OK");
                // Giving the button a DialogResult makes a click close ShowDialog without a
                // handler. Cancel also maps it to the Esc key.
                btn_HelpBoxOKButton.DialogResult = DialogResult.Cancel;
                btn_HelpBoxOKButton.Size = new Size(84, 24);
                btn_HelpBoxOKButton.Location = new Point(472, 359);
                btn_HelpBoxOKButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                f.Controls.Add(btn_HelpBoxOKButton);

                // fill up the main RichTextBox and style it so it looks nice
                // Anchoring this to all sides of the dialog
                rtb_HelpBox = new RichTextBox();
                rtb_HelpBox.Size = new Size(564, 350);
                rtb_HelpBox.Location = new Point(0, 0);
                rtb_HelpBox.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;
                rtb_HelpBox.DetectUrls = true;
                rtb_HelpBox.WordWrap = true;
                rtb_HelpBox.ScrollBars = RichTextBoxScrollBars.ForcedVertical;
                rtb_HelpBox.BorderStyle = BorderStyle.None;
                // Keeps the control's current font face and sets only the size to 10 points.
                rtb_HelpBox.Font = new Font(rtb_HelpBox.SelectionFont.Name, 10);
                rtb_HelpBox.LinkClicked += rtb_LinkClicked;
                rtb_HelpBox.ReadOnly = false;  // cannot set rtf while readonly
                rtb_HelpBox.Rtf = DecompressString(rtfstring);
                rtb_HelpBox.ReadOnly = true;
                f.Controls.Add(rtb_HelpBox);
                f.ResumeLayout();
                // display the dialogue modal
                f.ShowDialog();
            }
        }
        #endregion

        /// <summary>
        /// The order of the members matters: Render compares the selected index as a byte, where 0
        /// replaces, 1 takes the minimum and 2 multiplies.
        /// </summary>
        public enum Amount1Options
        {
            Amount1Option1,
            Amount1Option2,
            Amount1Option3,
        }

        /// <summary>
        /// In Render, index 0 takes the gray level (red after desaturation) and index 1 takes the
        /// clipboard alpha.
        /// </summary>
        public enum Amount2Options
        {
            Amount2Option1,
            Amount2Option2,
        }

        /// <summary>
        /// Keys that link each property to its control and to its token value in OnSetRenderInfo.
        /// </summary>
        public enum PropertyNames
        {
            Amount1,
            Amount2,
            Amount3,
            Amount4,
            Amount5,
            Amount6,
        }

        protected override PropertyCollection OnCreatePropertyCollection()
        {
            List<Property> props = new List<Property>();

            props.Add(StaticListChoiceProperty.CreateForEnum<Amount1Options>(PropertyNames.Amount1, 0, false));
            props.Add(StaticListChoiceProperty.CreateForEnum<Amount2Options>(PropertyNames.Amount2, 0, false));
            // Placement on each axis runs from -2 to 2. Render maps it to an offset of (value + 1)
            // / 2 clipboard widths or heights, so the default -1 gives 0 and 1 gives one full
            // width.
            props.Add(new DoubleVectorProperty(PropertyNames.Amount3, Pair.Create(-1.0, -1.0), Pair.Create(-2.0, -2.0), Pair.Create(2.0, 2.0)));
            // Zoom runs from 0.01 to 10. Render divides sample coordinates by it, so 2 makes the
            // clipboard image appear twice as large.
            props.Add(new DoubleProperty(PropertyNames.Amount4, 1.0, 0.01, 10.0));
            props.Add(new BooleanProperty(PropertyNames.Amount5, false));
            props.Add(new BooleanProperty(PropertyNames.Amount6, false));

            return new PropertyCollection(props);
        }

        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            Rectangle selBounds = this.EnvironmentParameters.SelectionBounds;
            // Uses the selected area of the source image as the backdrop of the placement picker.
            ImageResource visualResource = ImageResource.FromImage(EnvironmentParameters.SourceSurface.CreateAliasedBitmap(selBounds));

            ControlInfo configUI = CreateDefaultConfigUI(props);

            // The empty display names hide the labels, so the dropdown texts read as one sentence,
            // as in "Replace current alpha with" "Alpha channel from clipboard".
            configUI.SetPropertyControlValue(PropertyNames.Amount1, ControlInfoPropertyNames.DisplayName, "");
            PropertyControlInfo Amount1Control = configUI.FindControlForPropertyName(PropertyNames.Amount1);
            Amount1Control.SetValueDisplayName(Amount1Options.Amount1Option1, "Replace current alpha with");
            Amount1Control.SetValueDisplayName(Amount1Options.Amount1Option2, "Minimum of current alpha and");
            Amount1Control.SetValueDisplayName(Amount1Options.Amount1Option3, "Multiply current alpha with");

            configUI.SetPropertyControlValue(PropertyNames.Amount2, ControlInfoPropertyNames.DisplayName, "");
            PropertyControlInfo Amount2Control = configUI.FindControlForPropertyName(PropertyNames.Amount2);
            Amount2Control.SetValueDisplayName(Amount2Options.Amount2Option1, "Shades of gray from clipboard");
            Amount2Control.SetValueDisplayName(Amount2Options.Amount2Option2, "Alpha channel from clipboard");

            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.DisplayName, "Placement");

            // Step sizes for the placement picker, matching its -2 to 2 range on each axis.
            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.SliderSmallChangeX, 0.05);
            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.SliderLargeChangeX, 0.25);
            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.UpDownIncrementX, 0.01);
            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.SliderSmallChangeY, 0.05);
            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.SliderLargeChangeY, 0.25);
            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.UpDownIncrementY, 0.01);
            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.DecimalPlaces, 3);
            configUI.SetPropertyControlValue(PropertyNames.Amount3, ControlInfoPropertyNames.StaticImageUnderlay, visualResource);

            configUI.SetPropertyControlValue(PropertyNames.Amount4, ControlInfoPropertyNames.DisplayName, "Zoom");
            configUI.SetPropertyControlValue(PropertyNames.Amount4, ControlInfoPropertyNames.SliderLargeChange, 0.25);
            configUI.SetPropertyControlValue(PropertyNames.Amount4, ControlInfoPropertyNames.SliderSmallChange, 0.05);
            configUI.SetPropertyControlValue(PropertyNames.Amount4, ControlInfoPropertyNames.UpDownIncrement, 0.01);
            configUI.SetPropertyControlValue(PropertyNames.Amount4, ControlInfoPropertyNames.DecimalPlaces, 3);

            configUI.SetPropertyControlValue(PropertyNames.Amount5, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.Amount5, ControlInfoPropertyNames.Description, "Nearest neighbor sampling");

            configUI.SetPropertyControlValue(PropertyNames.Amount6, ControlInfoPropertyNames.DisplayName, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.Amount6, ControlInfoPropertyNames.Description, "Invert calculation");

            return configUI;
        }

        protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
            // Change the effect's window title
            props[ControlInfoPropertyNames.WindowTitle].Value = "ElvoZa's Paste Alpha v5.2";

            // Add help button to effect UI
            props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.CustomViaCallback;
            // The manifest resource name that OnWindowHelpButtonClicked reads when it receives it
            // as helpContent.
            props[ControlInfoPropertyNames.WindowHelpContent].Value = "PasteAlphaEffect.PasteAlpha.rtz";

            base.OnCustomizeConfigUIWindowProperties(props);
        }

        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken token, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            // The choice value is boxed as its enum, so it is unboxed to int and then narrowed to
            // the byte indexes that Render compares.
            Amount1 = (byte)(int)token.GetProperty<StaticListChoiceProperty>(PropertyNames.Amount1).Value;
            Amount2 = (byte)(int)token.GetProperty<StaticListChoiceProperty>(PropertyNames.Amount2).Value;
            Amount3 = token.GetProperty<DoubleVectorProperty>(PropertyNames.Amount3).Value;
            Amount4 = token.GetProperty<DoubleProperty>(PropertyNames.Amount4).Value;
            Amount5 = token.GetProperty<BooleanProperty>(PropertyNames.Amount5).Value;
            Amount6 = token.GetProperty<BooleanProperty>(PropertyNames.Amount6).Value;
            // Fetches the clipboard image before base.OnSetRenderInfo runs, so every Render call
            // for these settings samples the same surface.
            PreRender(dstArgs.Surface, srcArgs.Surface);
            base.OnSetRenderInfo(token, dstArgs, srcArgs);
        }

        private byte Amount1
        {
            get; set;
        }

        private byte Amount2
        {
            get; set;
        }

        /// <summary>
        /// The defaults match the property defaults, giving no offset and 1:1 scale.
        /// </summary>
        private Pair<double, double> Amount3 { get; set; } = Pair.Create(-1.0, -1.0);
        private double Amount4 { get; set; } = 1.0;
        private bool Amount5 { get; set; }
        private bool Amount6 { get; set; }

        /// <summary>
        /// Both operators are created once per effect instance and reused for every pixel.
        /// </summary>
        UnaryPixelOps.Desaturate desaturateOp = new UnaryPixelOps.Desaturate();
        BinaryPixelOp multiplyOp = LayerBlendModeUtil.CreateCompositionOp(LayerBlendMode.Multiply, 255);

        protected override void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            // Returns at once when there are no rectangles to render.
            if (length == 0) return;
            for (int i = startIndex; i < startIndex + length; ++i)
            {
                Render(DstArgs.Surface, SrcArgs.Surface, rois[i]);
            }
        }

        /// <summary>
        /// Holds the clipboard surface across Render calls. It stays null when the clipboard has no
        /// image, and OnDispose releases it.
        /// </summary>
        Surface clipboardSurface = null;

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Setting the field to null after Dispose keeps any later Render from using the
                // disposed surface.
                clipboardSurface?.Dispose();
                clipboardSurface = null;
            }

            base.OnDispose(disposing);
        }

        private void PreRender(Surface dst, Surface src)
        {
            // Replaces any earlier surface each time settings are applied. TryGetSurface yields
            // null when no image is available.
            clipboardSurface = Services.GetService<PaintDotNet.AppModel.IClipboardService>().TryGetSurface();
        }

        unsafe private void Render(Surface dst, Surface src, Rectangle rect)
        {
            ColorBgra currentPixel;
            ColorBgra clipPixel;

            ColorBgra dBack = ColorBgra.White;
            ColorBgra dCover = ColorBgra.White;

            // Retrieve image? from clipboard.
            if (clipboardSurface == null)
                clipboardSurface = Services.GetService<PaintDotNet.AppModel.IClipboardService>().TryGetSurface();

            // Canceled?
            if (IsCancelRequested) return;

            // Fall back if the clipboard doesn't contain an image.
            if (clipboardSurface == null)
            {
                // With no clipboard image, the rectangle is copied unchanged, so the effect leaves
                // the layer as it was.
                dst.CopySurface(src, rect.Location, rect);
                return;
            }

            // Uses the inverse so that larger zoom values enlarge the image. Zoom 2 gives 0.5,
            // which samples clipboard coordinate 50 for position 100.
            double zoom = 1.0 / Amount4;

            // Loop through each row, we want to iterate by row and then column for better cache coherency.

            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                if (IsCancelRequested) return;

                // Get a point on this row where the source layer and the
                // destination surface intersect intersect.
                ColorBgra* srcPtr = src.GetPointPointerUnchecked(rect.Left, y);
                // A pointer is taken per row because rows are not assumed to be adjacent in
                // memory. Within a row, the pointers step one pixel at a time.
                ColorBgra* dstPtr = dst.GetPointPointerUnchecked(rect.Left, y);

                for (int x = rect.Left; x < rect.Right; x++)
                {
                    currentPixel = *srcPtr;
                    clipPixel = ColorBgra.White;

                    if (IsCancelRequested) return;

                    // The offset is added in clipboard pixels before zooming. With placement 0 on
                    // a 200-pixel-wide image and x = 10, posX = 0.5 * 200 + 10 = 110, and zoom 0.5
                    // makes sampleX 55.
                    float posX = (float)((Amount3.First + 1) / 2) * clipboardSurface.Width + x;
                    float posY = (float)((Amount3.Second + 1) / 2) * clipboardSurface.Height + y;

                    float sampleX, sampleY;

                    sampleX = posX * (float)zoom;
                    sampleY = posY * (float)zoom;

                    // Nearest neighbor sampling?

                    if (Amount5)
                    {
                        // Rounding to whole coordinates before the bilinear call gives a
                        // nearest-neighbor look, because samples then fall on pixel centers.
                        sampleX = (float)Math.Round(sampleX);
                        sampleY = (float)Math.Round(sampleY);
                    }

                    // Desaturating after sampling sets R, G and B to one gray level, so the red
                    // channel alone stands for brightness.
                    clipPixel = clipboardSurface.GetBilinearSampleWrapped(sampleX, sampleY);
                    clipPixel = desaturateOp.Apply(clipPixel);

                    // Modify alpha by clipboard image.

                    byte val = clipPixel.A;
                    // Index 0 of the source setting uses brightness, and any other index keeps the
                    // clipboard alpha read above.
                    if (Amount2 == 0) val = clipPixel.R; // Shades of gray from clipboard

                    if (Amount6) val = (byte)(255 - val); // Invert calculation

                    // Minimum: for example, a clipboard value of 200 over a current alpha of 120
                    // gives 120.
                    if (Amount1 == 1)  // Minimum of current alpha and
                    {
                        if (val > currentPixel.A) val = currentPixel.A;
                    }
                    else if (Amount1 == 2)  // Multiply current alpha with
                    {
                        // Multiply reuses the blend operator on the red channel alone, so the
                        // result is about val * alpha / 255. For example, 128 and 255 give 128,
                        // and only R of the result is read.
                        dBack.R = val;
                        dCover.R = currentPixel.A;
                        dBack = multiplyOp.Apply(dBack, dCover);
                        val = dBack.R;
                    }

                    *dstPtr = currentPixel.NewAlpha(val);

                    // The pointers advance together with x, so both stay on the pixel at (x, y).
                    srcPtr++;
                    dstPtr++;
                }
            }
        }
    }
}
