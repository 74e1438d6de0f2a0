/*
 * Drives PasteAlphaEffectPlugin through the example host's public static methods, the way
 * PasteAlphaHost.exe does: CreateEffect with one-row surfaces built from packed pixel values,
 * SetValue for each setting, then Render and a read-back of the row. The tests cover the menu
 * entry and support info, the dialog's controls, defaults and bounds, how alpha is replaced,
 * capped or multiplied from the clipboard's gray or alpha, placement and zoom sampling, an empty
 * clipboard, a cancel, and the help window, which opens a real WinForms dialog answered from a
 * timer.
 */
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PasteAlphaEffect;
using PasteAlphaHost;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PasteAlpha.Tests
{
    public unsafe class PasteAlphaTests
    {
        /// <summary>
        /// One pixel per value in a single row; each value is written as the whole Bgra word, so on
        /// a little-endian machine 0xAARRGGBB reads as alpha, red, green, blue.
        /// </summary>
        private static Surface MakeSurface(params uint[] bgra)
        {
            Surface surface = new Surface(bgra.Length, 1);
            for (int i = 0; i < bgra.Length; i++)
            {
                surface.GetPointPointerUnchecked(i, 0)->Bgra = bgra[i];
            }

            return surface;
        }

        // Renders as the example host does, and returns each pixel of the result.
        private static uint[] Render(uint[] image, uint[] clipboard, params string[] settings)
        {
            // A null clipboard array gives an empty clipboard; settings go through the same bounds
            // checks as on the command line.
            using (Surface source = MakeSurface(image))
            using (Surface clip = clipboard == null ? null : MakeSurface(clipboard))
            using (PasteAlphaEffectPlugin effect = Program.CreateEffect(source, clip))
            {
                PropertyCollection props = effect.CreatePropertyCollection();
                foreach (string setting in settings)
                {
                    Program.SetValue(props, setting);
                }

                using (Surface result = Program.Render(effect, props))
                {
                    return image.Select((pixel, x) => result.GetPointPointerUnchecked(x, 0)->Bgra).ToArray();
                }
            }
        }

        [Fact]
        public void HostLoadsTheEffectWithItsMenuIconAndSupportInfo()
        {
            using (PasteAlphaEffectPlugin effect = Program.CreateEffect(null, null))
            {
                IPluginSupportInfo info = Program.GetSupportInfo(effect.GetType());
                Assert.Equal(new object[] { "Paste Alpha", "Object", new Size(16, 16), EffectFlags.Configurable }, new object[] { effect.Name, effect.SubMenuName, effect.Image.Size, effect.Options.Flags });
                Assert.Equal(new object[] { "Paste Alpha", "ElvoZa", "Copyright © ElvoZa", new Version(5, 2, 0, 0), new Uri("https://plugins.example/pdn") }, new object[] { info.DisplayName, info.Author, info.Copyright, info.Version, info.WebsiteUri });
            }
        }

        [Fact]
        public void DialogHasTheControlsWithTheirCaptionsDefaultsAndBounds()
        {
            using (Surface image = new Surface(3, 2))
            using (PasteAlphaEffectPlugin effect = Program.CreateEffect(image, null))
            {
                PropertyCollection props = effect.CreatePropertyCollection();
                ControlInfo configUI = effect.CreateConfigUI(props);
                PropertyCollection windowProps = effect.CreateWindowProperties();
                // Values in property order, Amount1 to Amount6: the placement pair prints as -1,
                // -1 and zoom as 1.
                Assert.Equal(new[] { "Amount1Option1", "Amount2Option1", "-1, -1", "1", "False", "False" }, props.Select(p => p.Value.ToString()));
                Assert.Equal(new[] { "", "", "Placement", "Zoom", "", "" }, configUI.Controls.Select(c => c.ControlProperties[ControlInfoPropertyNames.DisplayName]));
                Assert.Equal(new[] { "Nearest neighbor sampling", "Invert calculation" }, configUI.Controls.Skip(4).Select(c => c.ControlProperties[ControlInfoPropertyNames.Description]));
                Assert.Equal("Multiply current alpha with", configUI.Controls[0].GetValueDisplayName(PasteAlphaEffectPlugin.Amount1Options.Amount1Option3));
                Assert.Equal("Alpha channel from clipboard", configUI.Controls[1].GetValueDisplayName(PasteAlphaEffectPlugin.Amount2Options.Amount2Option2));
                Assert.Equal(new Size(3, 2), ((ImageResource)configUI.Controls[2].ControlProperties[ControlInfoPropertyNames.StaticImageUnderlay]).Image.Size);
                // Edge values pass and a step past them throws: placement (2, -2) is accepted but
                // a second coordinate of -2.01 is not, zoom 0.01 is accepted but 10.01 is not.
                Program.SetValue(props, "Amount3=2,-2");
                Program.SetValue(props, "Amount4=0.01");
                Assert.Throws<ArgumentOutOfRangeException>(() => Program.SetValue(props, "Amount3=0,-2.01"));
                Assert.Throws<ArgumentOutOfRangeException>(() => Program.SetValue(props, "Amount4=10.01"));
                Assert.Equal(new object[] { "ElvoZa's Paste Alpha v5.2", WindowHelpContentType.CustomViaCallback, "PasteAlphaEffect.PasteAlpha.rtz" }, windowProps.Select(p => p.Value));
            }
        }

        [Fact]
        public void RenderReplacesTheAlphaWithTheGrayOfTheClipboardAndKeepsTheColors()
        {
            // The clipboard's gray becomes the alpha and the image's colors stay: black gives
            // 0x00, 0x404040 gives 0x40, and 0x10C8C8C8 gives 0xC8 because its own alpha is not
            // used; the last image pixel was fully transparent and keeps its color 0xA0B0C0.
            Assert.Equal(new[] { 0x00102030u, 0xFF405060u, 0x40708090u, 0xC8A0B0C0u }, Render(new[] { 0xFF102030u, 0x80405060u, 0xFF708090u, 0x00A0B0C0u }, new[] { 0xFF000000u, 0xFFFFFFFFu, 0xFF404040u, 0x10C8C8C8u }));
        }

        [Fact]
        public void AlphaIsReplacedOrTheMinimumOrMultiplied()
        {
            uint[] image = { 0x64FFFFFF, 0xFAFFFFFF }, clipboard = { 0xFFC8C8C8, 0xFF323232 };
            // Image alphas 100 and 250, clipboard grays 200 and 50: replace gives 200 and 50,
            // minimum 100 and 50, multiply 100 × 200 / 255 = 78.4, so 0x4E, and 250 × 50 / 255 =
            // 49.0, so 0x31.
            Assert.Equal(new[] { 0xC8FFFFFFu, 0x32FFFFFFu }, Render(image, clipboard, "Amount1=Amount1Option1"));
            Assert.Equal(new[] { 0x64FFFFFFu, 0x32FFFFFFu }, Render(image, clipboard, "Amount1=Amount1Option2"));
            Assert.Equal(new[] { 0x4EFFFFFFu, 0x31FFFFFFu }, Render(image, clipboard, "Amount1=Amount1Option3"));
        }

        [Fact]
        public void ClipboardGivesItsGrayOrItsAlphaEitherInverted()
        {
            uint[] image = { 0xFF000000 }, clipboard = { 0x3CFF0000 };
            // Pure red at alpha 60: with weights 0.299, 0.587, 0.114 its gray is 76.2, rounded to
            // 76 = 0x4C, inverted 255 − 76 = 179 = 0xB3; its alpha 0x3C inverted is 255 − 60 = 195
            // = 0xC3.
            Assert.Equal(new[] { 0x4C000000u }, Render(image, clipboard, "Amount2=Amount2Option1"));
            Assert.Equal(new[] { 0xB3000000u }, Render(image, clipboard, "Amount2=Amount2Option1", "Amount6=true"));
            Assert.Equal(new[] { 0x3C000000u }, Render(image, clipboard, "Amount2=Amount2Option2"));
            Assert.Equal(new[] { 0xC3000000u }, Render(image, clipboard, "Amount2=Amount2Option2", "Amount6=true"));
        }

        // Placement (0, 0) moves x by half the clipboard's width, zoom 2 halves the step, and the clipboard repeats.
        [Fact]
        public void PlacementAndZoomSampleBilinearOrNearestNeighbor()
        {
            uint[] image = { 0, 0, 0, 0 }, clipboard = { 0xFF000000, 0xFFFFFFFF };
            // Black and white have grays 0 and 255; a bilinear sample halfway between them is
            // 127.5, which Math.Round takes to 128 = 0x80, while nearest neighbor gives only 0 or
            // 0xFF here.
            Assert.Equal(new[] { 0x80000000u, 0xFF000000u, 0x80000000u, 0u }, Render(image, clipboard, "Amount3=0,0", "Amount4=2"));
            Assert.Equal(new[] { 0u, 0xFF000000u, 0u, 0u }, Render(image, clipboard, "Amount3=0,0", "Amount4=2", "Amount5=true"));
        }

        [Fact]
        public void EmptyClipboardLeavesTheImageAsItWasAndCancelStopsTheRender()
        {
            // With nothing on the clipboard the pixels come back unchanged, even with multiply and
            // invert set.
            Assert.Equal(new[] { 0x80102030u, 0x00405060u }, Render(new[] { 0x80102030u, 0x00405060u }, null, "Amount1=Amount1Option3", "Amount6=true"));
            using (PasteAlphaEffectPlugin effect = Program.CreateEffect(MakeSurface(0xFF102030), MakeSurface(0xFF808080)))
            {
                effect.SignalCancelRequest();
                // A cancel requested before Render leaves the result at its starting zero.
                Assert.Equal(0u, Program.Render(effect, effect.CreatePropertyCollection()).GetPointPointerUnchecked(0, 0)->Bgra);
            }
        }

        // Needs an X display (xvfb-run).
        [Fact]
        public void HelpButtonOpensTheHelpWindowWhoseLinksGoToTheShell()
        {
            string[] shown = null;
            // The timer ticks on the message loop that runs while the help window is open: it
            // stops itself so it acts once, reads the newest open form, clicks a link through the
            // protected OnLinkClicked and presses OK.
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                Form form = Application.OpenForms[Application.OpenForms.Count - 1];
                RichTextBox help = form.Controls.OfType<RichTextBox>().Single();
                Button ok = form.Controls.OfType<Button>().Single();
                shown = new[] { form.Text, ok.Text, help.Text };
                typeof(RichTextBox).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(help, new object[] { new LinkClickedEventArgs("https://plugins.example/pdn") });
                ok.PerformClick();
            };
            // The shell service writes the link to the console, so Console.Out is swapped for a
            // StringWriter while help runs and restored afterwards.
            TextWriter console = Console.Out;
            StringWriter shell = new StringWriter();
            Console.SetOut(shell);
            using (PasteAlphaEffectPlugin effect = Program.CreateEffect(null, null))
            {
                timer.Start();
                Program.ShowHelp(effect);
            }

            Console.SetOut(console);

            Assert.Equal(new[] { "Paste Alpha - Help", "OK" }, shown.Take(2));
            Assert.StartsWith("Paste Alpha\nSets the alpha of the selection from the image on the clipboard.", shown[2]);
            Assert.Equal("LaunchUrl: https://plugins.example/pdn", shell.ToString().Trim());
        }
    }
}
