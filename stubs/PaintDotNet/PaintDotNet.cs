// Stand-in for Paint.NET's plugin API: only the types and members that Paste Alpha calls, doing the real pixel work.
// Paint.NET itself is a Windows program that no registry serves; this is not it.
using PaintDotNet.AppModel;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PaintDotNet
{
    public interface IPluginSupportInfo
    {
        string Author { get; }
        string Copyright { get; }
        string DisplayName { get; }
        Version Version { get; }
        Uri WebsiteUri { get; }
    }

    public sealed class PluginSupportInfoAttribute : Attribute
    {
        public PluginSupportInfoAttribute(Type pluginSupportInfoProvider)
        {
            PluginSupportInfoProvider = pluginSupportInfoProvider;
        }

        public Type PluginSupportInfoProvider { get; }

        public string DisplayName { get; set; }
    }

    public static class ServiceProviderExtensions
    {
        public static T GetService<T>(this IServiceProvider serviceProvider)
        {
            return (T)serviceProvider.GetService(typeof(T));
        }
    }

    public static class Pair
    {
        public static Pair<T, U> Create<T, U>(T first, U second)
        {
            return new Pair<T, U>(first, second);
        }
    }

    public struct Pair<T, U>
    {
        public Pair(T first, U second)
        {
            First = first;
            Second = second;
        }

        public T First { get; }

        public U Second { get; }

        public override string ToString()
        {
            return First + ", " + Second;
        }
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct ColorBgra
    {
        [FieldOffset(0)] public byte B;
        [FieldOffset(1)] public byte G;
        [FieldOffset(2)] public byte R;
        [FieldOffset(3)] public byte A;
        [FieldOffset(0)] public uint Bgra;

        public static readonly ColorBgra White = new ColorBgra { Bgra = 0xFFFFFFFF };

        public ColorBgra NewAlpha(byte newA)
        {
            ColorBgra color = this;
            color.A = newA;
            return color;
        }
    }

    public sealed unsafe class Surface : IDisposable
    {
        private GCHandle pixels;

        public Surface(int width, int height)
        {
            Width = width;
            Height = height;
            pixels = GCHandle.Alloc(new ColorBgra[width * height], GCHandleType.Pinned);
        }

        public int Width { get; }

        public int Height { get; }

        public ColorBgra* GetPointPointerUnchecked(int x, int y)
        {
            return (ColorBgra*)pixels.AddrOfPinnedObject() + y * Width + x;
        }

        public void CopySurface(Surface source, Point dstOffset, Rectangle sourceRoi)
        {
            long rowBytes = sourceRoi.Width * sizeof(ColorBgra);
            for (int y = 0; y < sourceRoi.Height; y++)
            {
                Buffer.MemoryCopy(source.GetPointPointerUnchecked(sourceRoi.Left, sourceRoi.Top + y), GetPointPointerUnchecked(dstOffset.X, dstOffset.Y + y), rowBytes, rowBytes);
            }
        }

        // Bilinear between the four nearest pixels, wrapping around the edges.
        public ColorBgra GetBilinearSampleWrapped(float x, float y)
        {
            int left = (int)Math.Floor(x);
            int top = (int)Math.Floor(y);
            double fx = x - left;
            double fy = y - top;
            uint topLeft = GetPointWrapped(left, top), topRight = GetPointWrapped(left + 1, top);
            uint bottomLeft = GetPointWrapped(left, top + 1), bottomRight = GetPointWrapped(left + 1, top + 1);
            uint result = 0;
            for (int shift = 0; shift < 32; shift += 8)
            {
                double upper = ((topLeft >> shift) & 255) * (1 - fx) + ((topRight >> shift) & 255) * fx;
                double lower = ((bottomLeft >> shift) & 255) * (1 - fx) + ((bottomRight >> shift) & 255) * fx;
                result |= (uint)Math.Round(upper * (1 - fy) + lower * fy) << shift;
            }

            return new ColorBgra { Bgra = result };
        }

        private uint GetPointWrapped(int x, int y)
        {
            return GetPointPointerUnchecked((x % Width + Width) % Width, (y % Height + Height) % Height)->Bgra;
        }

        public Bitmap CreateAliasedBitmap(Rectangle bounds)
        {
            return new Bitmap(bounds.Width, bounds.Height, Width * sizeof(ColorBgra), PixelFormat.Format32bppArgb, (IntPtr)GetPointPointerUnchecked(bounds.X, bounds.Y));
        }

        public void Dispose()
        {
            pixels.Free();
        }
    }
}

namespace PaintDotNet.Rendering
{
    public enum LayerBlendMode
    {
        Multiply,
    }

    // Lays rhs over lhs with the multiply blend: their product where both cover, each color alone where only it does.
    public class BinaryPixelOp
    {
        private readonly int opacity;

        public BinaryPixelOp(int opacity)
        {
            this.opacity = opacity;
        }

        public ColorBgra Apply(ColorBgra lhs, ColorBgra rhs)
        {
            double bottom = lhs.A / 255.0, top = rhs.A * opacity / (255.0 * 255.0);
            double alpha = top + bottom * (1 - top);
            if (alpha == 0)
            {
                return default(ColorBgra);
            }

            uint result = (uint)Math.Round(alpha * 255) << 24;
            for (int shift = 0; shift < 24; shift += 8)
            {
                double b = ((lhs.Bgra >> shift) & 255) / 255.0, t = ((rhs.Bgra >> shift) & 255) / 255.0;
                double color = (bottom * (1 - top) * b + top * (1 - bottom) * t + bottom * top * b * t) / alpha;
                result |= (uint)Math.Round(color * 255) << shift;
            }

            return new ColorBgra { Bgra = result };
        }
    }

    public static class LayerBlendModeUtil
    {
        /// <summary>
        /// blendMode is ignored in this stub: every call gets the multiply op, while Paint.NET
        /// returns the op for the mode given.
        /// </summary>
        public static BinaryPixelOp CreateCompositionOp(LayerBlendMode blendMode, int opacity)
        {
            return new BinaryPixelOp(opacity);
        }
    }
}

namespace PaintDotNet.UnaryPixelOps
{
    public static class UnaryPixelOps
    {
        // Gray from the usual luma weights; alpha is kept.
        public class Desaturate
        {
            public ColorBgra Apply(ColorBgra color)
            {
                byte gray = (byte)Math.Round(0.299 * color.R + 0.587 * color.G + 0.114 * color.B);
                return new ColorBgra { B = gray, G = gray, R = gray, A = color.A };
            }
        }
    }
}

namespace PaintDotNet.AppModel
{
    public interface IClipboardService
    {
        Surface TryGetSurface();
    }

    public interface IShellService
    {
        void LaunchUrl(IWin32Window owner, string url);
    }

    // There is no browser here: the address is written to the console.
    public class ShellService : IShellService
    {
        public void LaunchUrl(IWin32Window owner, string url)
        {
            Console.WriteLine("LaunchUrl: " + url);
        }
    }
}

namespace PaintDotNet.Clipboard
{
    // Holds the image that the host put on it (null while it is empty) and hands out a copy.
    public class ClipboardService : IClipboardService
    {
        private readonly Surface surface;

        public ClipboardService(Surface surface)
        {
            this.surface = surface;
        }

        public Surface TryGetSurface()
        {
            if (surface == null)
            {
                return null;
            }

            Surface copy = new Surface(surface.Width, surface.Height);
            copy.CopySurface(surface, Point.Empty, new Rectangle(0, 0, surface.Width, surface.Height));
            return copy;
        }
    }
}
