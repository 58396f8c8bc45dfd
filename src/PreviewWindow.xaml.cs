using System;
using System.Drawing;
using System.IO;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Hoveur.Core;

namespace Hoveur.App
{
    /// <summary>The preview window. Created once at startup and reused while the modifier is held.</summary>
    public partial class PreviewWindow : System.Windows.Window
    {
        /// <summary>The card size the preview is currently fitted to.</summary>
        Hoveur.Core.Size cardSize;
        bool showsCaption;

        /// <summary>Fetches remote pictures; the timeout is short, since the hover waits on it.</summary>
        static readonly System.Net.Http.HttpClient Web = new() { Timeout = TimeSpan.FromSeconds(3) };

        public PreviewWindow()
        {
            InitializeComponent();

            cardSize = SettingsStore.PreviewSize;
            showsCaption = SettingsStore.ShowCaption;
            Apply(cardSize, showsCaption);

            // Never take activation, or the point under test becomes the preview itself.
            SourceInitialized += (_, _) =>
                Win32.MakeNonActivating(new WindowInteropHelper(this).Handle);
        }

        /// <summary>Fits the preview to a card size and refits the picture within it.</summary>
        public void Apply(Hoveur.Core.Size size, bool caption)
        {
            cardSize = size;
            showsCaption = caption;

            Width = size.Width;
            Height = size.Height;

            var image = PreviewLayout.Image(size, caption);
            // The layout's Y counts from the bottom, so the top margin is what remains above the
            // image.
            Picture.Margin = new(image.X, size.Height - image.Y - image.Height, image.X, image.Y);
            Picture.MaxWidth = image.Width;
            Picture.MaxHeight = image.Height;

            // The bottom margin keeps the caption inside its bar.
            var captionBar = PreviewLayout.Caption(size);
            Caption.Margin = new(captionBar.X, 0, captionBar.X, captionBar.Y);
            Caption.MaxWidth = captionBar.Width;
            Caption.Visibility = caption ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            var message = PreviewLayout.Message(size);
            Message.MaxWidth = message.Width;
        }

        /// <summary>Shows the picture at a path, placed just beside the given screen point.</summary>
        /// <returns>True when the picture could be decoded and shown.</returns>
        public bool Show(string path, Point near)
        {
            var image = Decode(path);
            if (image is null) return false;

            Picture.Source = image;
            Message.Visibility = System.Windows.Visibility.Collapsed;
            Caption.Text = ImageReference.IsRemote(path) ? path : Path.GetFileName(path);

            Place(near);
            if (!IsVisible) Show();
            return true;
        }

        /// <summary>Decodes at no more than the card's width, so a large image never takes the loop with it.</summary>
        BitmapImage? Decode(string path)
        {
            try
            {
                var source = new Uri(path, UriKind.Absolute);
                var image = new BitmapImage();
                image.BeginInit();
                if (source.IsFile)
                {
                    image.UriSource = source;
                }
                else
                {
                    // A web address is fetched here: given as UriSource, it would download in the
                    // background, and Freeze would throw on a bitmap still downloading.
                    image.StreamSource = new MemoryStream(Web.GetByteArrayAsync(source).GetAwaiter().GetResult());
                }
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Decoding caps the pixel width and keeps the height in proportion.
                image.DecodePixelWidth = PreviewLayout.DecodePixels(cardSize);
                image.EndInit();
                // Freezing lets the bitmap be used after decoding with no further link to its
                // source.
                image.Freeze();
                return image;
            }
            // An undecodable or unreachable file means there is nothing to show.
            catch (Exception ex) when (ex is NotSupportedException or IOException or UriFormatException or ArgumentException
                or FileFormatException or System.Net.Http.HttpRequestException or OperationCanceledException)
            {
                Diagnostics.Log($"  [preview] {path} could not be decoded: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Places the window beside the pointer, turning around at a screen edge.
        /// </summary>
        void Place(Point pointer)
        {
            var screen = System.Windows.Forms.Screen.FromPoint(pointer).WorkingArea;
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            const double offset = 18;

            // Pointer and working-area values are device pixels; dividing by the DPI scale
            // converts them to the window's units.
            double right = pointer.X / dpi.DpiScaleX + offset;
            double below = pointer.Y / dpi.DpiScaleY + offset;
            double left = screen.Left / dpi.DpiScaleX;
            double top = screen.Top / dpi.DpiScaleY;
            double sRight = screen.Right / dpi.DpiScaleX;
            double sBottom = screen.Bottom / dpi.DpiScaleY;

            // The window flips to the pointer's other side when it would pass the right or bottom
            // edge.
            if (right + Width > sRight) right = pointer.X / dpi.DpiScaleX - Width - offset;
            if (below + Height > sBottom) below = pointer.Y / dpi.DpiScaleY - Height - offset;

            // A final clamp keeps it within the working area, with the top-left edge winning when
            // the window is larger than the area.
            Left = Math.Max(left, Math.Min(right, sRight - Width));
            Top = Math.Max(top, Math.Min(below, sBottom - Height));
        }

        /// <summary>A short line in place of a picture, so a preview that cannot appear still says something.</summary>
        public void ShowMessage(string text, Point near)
        {
            Picture.Source = null;
            Message.Text = text;
            Message.Visibility = System.Windows.Visibility.Visible;
            Caption.Text = string.Empty;

            Place(near);
            if (!IsVisible) Show();
        }

        /// <summary>Hides the window without closing it, so the next preview appears instantly.</summary>
        public void Hide()
        {
            // Hiding twice returns early, leaving a source already cleared untouched.
            if (!IsVisible) return;
            base.Hide();

            // Release the bitmap rather than holding it while invisible.
            Picture.Source = null;
        }
    }
}
