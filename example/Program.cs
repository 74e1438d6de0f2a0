// The example host: does Paint.NET's part for Paste Alpha through the stand-in in stubs/PaintDotNet.
using PaintDotNet;
using PaintDotNet.AppModel;
using PaintDotNet.Clipboard;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PasteAlphaEffect;
using System;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Reflection;

namespace PasteAlphaHost
{
    public static class Program
    {
        /// <summary>
        /// Either the single argument help, or IMAGE CLIPBOARD|- OUT followed by any number of
        /// Name=Value settings; returns 2 when fewer than three arguments are given, and bad files
        /// or settings end in an exception.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "help")
            {
                using (PasteAlphaEffectPlugin effect = CreateEffect(null, null))
                {
                    ShowHelp(effect);
                }

                return 0;
            }

            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: PasteAlphaHost.exe IMAGE CLIPBOARD|- OUT [Name=Value ...] | help");
                return 2;
            }

            // A clipboard argument of - leaves the clipboard null, which the clipboard service
            // reports as empty; using skips Dispose for null.
            using (Surface image = Load(args[0]))
            using (Surface clipboard = args[1] == "-" ? null : Load(args[1]))
            using (PasteAlphaEffectPlugin effect = CreateEffect(image, clipboard))
            {
                IPluginSupportInfo info = GetSupportInfo(effect.GetType());
                Console.WriteLine("Effects > {0} > {1} ({2}, icon {3})\n{4} {5} by {6}, {7}, {8}", effect.SubMenuName, effect.Name, effect.Options.Flags, effect.Image.Size, info.DisplayName, info.Version, info.Author, info.Copyright, info.WebsiteUri);
                // One collection is listed, changed by the settings and then rendered with; the
                // listing runs before the settings are applied, so it shows the defaults.
                PropertyCollection props = effect.CreatePropertyCollection();
                ControlInfo configUI = effect.CreateConfigUI(props);
                PropertyCollection windowProps = effect.CreateWindowProperties();
                Console.WriteLine("Dialog \"{0}\", Help: {1}", windowProps[ControlInfoPropertyNames.WindowTitle].Value, windowProps[ControlInfoPropertyNames.WindowHelpContent].Value);
                foreach (PropertyControlInfo control in configUI.Controls)
                {
                    object caption, underlay;
                    control.ControlProperties.TryGetValue(ControlInfoPropertyNames.Description, out caption);
                    // A Description, where the effect sets one, is the caption, else the
                    // DisplayName; bounds print empty for properties that set none.
                    Console.Write("  {0} \"{1}\" = {2} [{3} .. {4}]", control.Property.Name, caption ?? control.ControlProperties[ControlInfoPropertyNames.DisplayName], control.Property.Value, control.Property.MinValue, control.Property.MaxValue);
                    // Only list properties have choices; for the others the loop runs over an
                    // empty array.
                    foreach (object choice in (control.Property as StaticListChoiceProperty)?.ValueChoices ?? new object[0])
                    {
                        Console.Write("\n    {0}: {1}", choice, control.GetValueDisplayName(choice));
                    }

                    if (control.ControlProperties.TryGetValue(ControlInfoPropertyNames.StaticImageUnderlay, out underlay))
                    {
                        Console.Write(", underlay {0}", ((ImageResource)underlay).Image.Size);
                    }

                    Console.WriteLine();
                }

                // Applied left to right, so a later value for the same name wins; an unknown name
                // or an out-of-bounds value throws before any file is written.
                for (int i = 3; i < args.Length; i++)
                {
                    SetValue(props, args[i]);
                }

                // The bitmap shares the result's pixel memory, so it has to be disposed before the
                // result, as the nested usings do; it is saved as PNG whatever the extension.
                using (Surface result = Render(effect, props))
                using (Bitmap bitmap = result.CreateAliasedBitmap(new Rectangle(0, 0, result.Width, result.Height)))
                {
                    bitmap.Save(args[2], ImageFormat.Png);
                }
            }

            return 0;
        }

        /// <summary>
        /// UserInputBuffer makes LockBits convert the image to 32-bit ARGB straight into the
        /// surface: a stride of width times 4 matches its rows, and that format's byte order B, G,
        /// R, A matches ColorBgra.
        /// </summary>
        public static unsafe Surface Load(string path)
        {
            using (Bitmap bitmap = new Bitmap(path))
            {
                Surface surface = new Surface(bitmap.Width, bitmap.Height);
                BitmapData pixels = new BitmapData { Stride = surface.Width * 4, Scan0 = (IntPtr)surface.GetPointPointerUnchecked(0, 0) };
                bitmap.LockBits(new Rectangle(0, 0, surface.Width, surface.Height), ImageLockMode.ReadOnly | ImageLockMode.UserInputBuffer, PixelFormat.Format32bppArgb, pixels);
                bitmap.UnlockBits(pixels);
                return surface;
            }
        }

        // The image is the source layer and all of it the selection.
        public static PasteAlphaEffectPlugin CreateEffect(Surface image, Surface clipboard)
        {
            ServiceContainer services = new ServiceContainer();
            services.AddService(typeof(IClipboardService), new ClipboardService(clipboard));
            services.AddService(typeof(IShellService), new ShellService());
            PasteAlphaEffectPlugin effect = new PasteAlphaEffectPlugin { Services = services };
            // Without an image EnvironmentParameters stays null; such an effect serves for names,
            // dialog and help, but Render reads the source from it.
            if (image != null)
            {
                effect.EnvironmentParameters = new EffectEnvironmentParameters { SourceSurface = image, SelectionBounds = new Rectangle(0, 0, image.Width, image.Height) };
            }

            return effect;
        }

        public static IPluginSupportInfo GetSupportInfo(Type effectType)
        {
            // The effect type must carry PluginSupportInfoAttribute, else this throws; the
            // provider type it names is built with its parameterless constructor.
            return (IPluginSupportInfo)Activator.CreateInstance(effectType.GetCustomAttribute<PluginSupportInfoAttribute>().PluginSupportInfoProvider);
        }

        // Name=Value, through the property, so that its bounds hold.
        public static void SetValue(PropertyCollection props, string setting)
        {
            // A setting without = throws IndexOutOfRangeException, and text after a second = is
            // dropped.
            string[] parts = setting.Split('=');
            Property property = props[parts[0]];
            double[] values = property is DoubleVectorProperty ? Array.ConvertAll(parts[1].Split(','), value => double.Parse(value, CultureInfo.InvariantCulture)) : null;
            // The current value's type picks the parse: enums by member name
            // (Amount1=Amount1Option3), vectors as two comma-separated invariant-culture numbers
            // (Amount3=2,-2 gives the pair 2, -2), others such as true or 0.01 by
            // Convert.ChangeType; the Value setter then checks the bounds.
            property.Value = property.Value is Enum ? Enum.Parse(property.Value.GetType(), parts[1])
                : values != null ? Pair.Create(values[0], values[1])
                : Convert.ChangeType(parts[1], property.Value.GetType(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The result has the source's size and starts as all zero bytes, so pixels the effect does
        /// not write stay transparent black.
        /// </summary>
        public static Surface Render(PasteAlphaEffectPlugin effect, PropertyCollection props)
        {
            Surface source = effect.EnvironmentParameters.SourceSurface;
            Surface result = new Surface(source.Width, source.Height);
            // Render info has to be set before Render is called; the whole selection then goes in
            // as one rectangle.
            effect.SetRenderInfo(new PropertyBasedEffectConfigToken(props), new RenderArgs(result), new RenderArgs(source));
            effect.Render(new[] { effect.EnvironmentParameters.SelectionBounds });
            return result;
        }

        // Paint.NET's Help button: calls the effect back by name.
        public static void ShowHelp(PasteAlphaEffectPlugin effect)
        {
            // Does nothing unless the effect asks for CustomViaCallback help; then its non-public
            // OnWindowHelpButtonClicked is called by reflection with null and the help content.
            PropertyCollection windowProps = effect.CreateWindowProperties();
            if (windowProps[ControlInfoPropertyNames.WindowHelpContentType].Value.Equals(WindowHelpContentType.CustomViaCallback))
            {
                MethodInfo callback = effect.GetType().GetMethod("OnWindowHelpButtonClicked", BindingFlags.Instance | BindingFlags.NonPublic);
                callback.Invoke(effect, new object[] { null, windowProps[ControlInfoPropertyNames.WindowHelpContent].Value });
            }
        }
    }
}
