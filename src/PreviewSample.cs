using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Hoveur.Core;
using Size = Hoveur.Core.Size;
using Rect = System.Windows.Rect;

namespace Hoveur.App
{
    /// <summary>The preview card, drawn rather than screen-captured, for the settings pane.</summary>
    public sealed class PreviewSample : FrameworkElement
    {
        /// <summary>The sample artwork, loaded once from the embedded resource.</summary>
        /// <remarks>
        /// Null when the embedded copy cannot be opened.
        /// </remarks>
        static readonly BitmapSource? Artwork = LoadArtwork();

        // Frozen, so OnRender does not allocate one per card per render.
        static readonly Brush Face = Frozen(new SolidColorBrush(Color.FromRgb(243, 243, 243)));
        static readonly Brush CardFill = Frozen(new SolidColorBrush(Colors.White));
        static readonly Brush CaptionBar = Frozen(new SolidColorBrush(Color.FromArgb(0x59, 0x00, 0x00, 0x00)));
        static readonly Brush PointerFill = Frozen(new SolidColorBrush(Color.FromRgb(0x1e, 0x1e, 0x1e)));
        static readonly Pen Edge = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(0x33, 0, 0, 0))), 1));
        static readonly Pen PointerEdge = Frozen(new Pen(Frozen(new SolidColorBrush(Colors.White)), 1));

        /// <summary>
        /// The sample starts at a 220-wide card with a caption until Show passes the real settings.
        /// </summary>
        Size cardSize = PreviewLayout.SizeForWidth(220);
        bool showsCaption = true;

        /// <summary>
        /// High-quality scaling keeps the shrunken artwork smooth at sketch size.
        /// </summary>
        public PreviewSample() => RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);

        static T Frozen<T>(T value) where T : Freezable
        {
            value.Freeze();
            return value;
        }

        static BitmapSource? LoadArtwork()
        {
            try
            {
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("hoveur.MarshmallowMascot.png");
                if (stream is null) return null;

                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole image before the stream is disposed at the end of this
                // block.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                // A frozen bitmap can be shared by every instance and drawn from any thread.
                image.Freeze();
                return image;
            }
            // No artwork means a placeholder, not a broken pane.
            catch (Exception ex) when (ex is IOException or NotSupportedException)
            {
                Diagnostics.Log($"[settings] no sample artwork: {ex.Message}");
                return null;
            }
        }

        /// <summary>The primary display's size, kept as reals so the axes are not collapsed to whole pixels.</summary>
        static Size Screen
        {
            get
            {
                double width = SystemParameters.PrimaryScreenWidth;
                double height = SystemParameters.PrimaryScreenHeight;
                // A screen size of zero would break the aspect ratio and scale, so 1920 by 1080
                // stands in.
                return width > 0 && height > 0 ? new Size(width, height) : new Size(1920, 1080);
            }
        }

        public void Show(Size card, bool showingCaption)
        {
            cardSize = card;
            showsCaption = showingCaption;
            InvalidateVisual();
        }

        // The height follows the primary screen's aspect ratio.
        protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
        {
            var screen = Screen;
            // An unconstrained width falls back to 420.
            double width = double.IsInfinity(availableSize.Width) ? 420 : availableSize.Width;
            // At 420 wide on a 1920×1080 screen the height is 236.25.
            return new System.Windows.Size(width, width * screen.Height / screen.Width);
        }

        protected override void OnRender(DrawingContext dc)
        {
            var bounds = new Rect(0, 0, ActualWidth, ActualHeight);
            if (bounds.Width <= 0 || bounds.Height <= 0) return;

            var screen = Screen;
            // Card sizes are in screen units; on a 420-wide sample of a 1920 screen the scale is
            // about 0.219.
            double scale = bounds.Width / screen.Width;

            // The screen as a rounded frame. The rule is inset by half a pixel to stay even.
            var frame = new Rect(0.5, 0.5, bounds.Width - 1, bounds.Height - 1);
            dc.DrawRoundedRectangle(Face, Edge, frame, 7, 7);

            var size = new Size(cardSize.Width * scale, cardSize.Height * scale);

            // The pointer sits at a fixed fraction of the screen.
            var pointer = new Point(bounds.Width * 0.34, bounds.Height * 0.32);

            const double cardOffset = 22;
            // The card stays 4 units from the right edge even when that puts it over the pointer.
            double x = Math.Min(pointer.X + cardOffset * scale, bounds.Width - size.Width - 4);

            // The card sits below the pointer, kept inside the screen.
            const double pointerGap = 18;
            double y = Math.Min(pointer.Y + pointerGap * scale, bounds.Height - size.Height - 4);
            var card = new Rect(x, y, size.Width, size.Height);

            // The corner radius scales with the card; the clip keeps the card within the frame.
            double radius = Math.Min(13.5 * scale, size.Height / 3);
            dc.PushClip(new RectangleGeometry(frame));
            dc.DrawRoundedRectangle(CardFill, Edge, card, radius, radius);

            var image = PreviewLayout.Image(cardSize, showsCaption);
            var picture = Place(image, card, scale);
            // Boxes of 2 units or less are skipped, since nothing visible would be drawn in them.
            if (picture.Width > 2 && picture.Height > 2) DrawImage(dc, picture);

            // A bar sketched where the caption sits when one is shown.
            if (showsCaption)
            {
                var caption = PreviewLayout.Caption(cardSize);
                // The bar takes the middle 60% of the caption's width and 30% of its height.
                var bar = Place(new Hoveur.Core.Rect(caption.X + caption.Width * 0.2, caption.Y + caption.Height * 0.35, caption.Width * 0.6, caption.Height * 0.3), card, scale);
                // A minimum of 1.5 keeps the bar visible at small scales.
                bar.Height = Math.Max(1.5, bar.Height);
                dc.DrawRoundedRectangle(CaptionBar, null, bar, bar.Height / 2, bar.Height / 2);
            }

            dc.Pop();   // the clip

            // The pointer itself, drawn last and not clipped.
            DrawPointer(dc, pointer);
        }

        /// <summary>A rectangle in the card's own coordinates, measured from its bottom, moved into the card.</summary>
        Rect Place(Hoveur.Core.Rect rect, Rect card, double scale)
            => new(card.X + rect.X * scale,
                card.Y + (cardSize.Height - rect.Y - rect.Height) * scale,
                rect.Width * scale,
                rect.Height * scale);

        /// <summary>The artwork, cropped to fill its box the way UniformToFill scaling would.</summary>
        static void DrawImage(DrawingContext dc, Rect box)
        {
            // Without artwork the card is left blank.
            if (Artwork is null || Artwork.Width <= 0 || Artwork.Height <= 0) return;

            double boxAspect = box.Width / box.Height;
            Rect drawn;
            // For 400×200 art in a 100×100 box, it is drawn 200 wide from X−50, and the clip trims
            // the sides.
            if (Artwork.Width / Artwork.Height > boxAspect)
            {
                // Wider than the box: scale to height, spill over the sides.
                double width = box.Height * Artwork.Width / Artwork.Height;
                drawn = new Rect(box.X - (width - box.Width) / 2, box.Y, width, box.Height);
            }
            else
            {
                double height = box.Width * Artwork.Height / Artwork.Width;
                drawn = new Rect(box.X, box.Y - (height - box.Height) / 2, box.Width, height);
            }

            dc.PushClip(new RectangleGeometry(box));
            dc.DrawImage(Artwork, drawn);
            dc.Pop();
        }

        /// <summary>The standard arrow pointer.</summary>
        static void DrawPointer(DrawingContext dc, Point point)
        {
            const double nib = 13;
            var shape = new StreamGeometry();
            using (var context = shape.Open())
            {
                context.BeginFigure(point, isFilled: true, isClosed: true);
                context.PolyLineTo(new[]
                {
                    new Point(point.X, point.Y + nib),
                    new Point(point.X + 3.4, point.Y + 9.6),
                    new Point(point.X + 6.0, point.Y + 14.6),
                    new Point(point.X + 8.4, point.Y + 13.4),
                    new Point(point.X + 5.8, point.Y + 8.6),
                    new Point(point.X + 10.0, point.Y + 8.4),
                }, isStroked: true, isSmoothJoin: false);
            }
            shape.Freeze();

            dc.DrawGeometry(PointerFill, PointerEdge, shape);
        }
    }
}
