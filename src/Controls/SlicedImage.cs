using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;

namespace Launcher.Controls
{
    /// <summary>
    /// Stretches an image into a specified size without distorting its modeled corners.
    /// </summary>
    public class SlicedImage : Control
    {
        public static readonly StyledProperty<IImage> SourceProperty = AvaloniaProperty.Register<SlicedImage, IImage>(nameof(Source));
        public static readonly StyledProperty<int> CapWidthProperty = AvaloniaProperty.Register<SlicedImage, int>(nameof(CapWidth), 10);
        public static readonly StyledProperty<int> CenterWidthProperty = AvaloniaProperty.Register<SlicedImage, int>(nameof(CenterWidth));

        static SlicedImage()
        {
            AffectsRender<SlicedImage>(SourceProperty, CapWidthProperty, CenterWidthProperty);
            // The control only draws. Turning off hit testing lets pointer input reach whatever
            // lies beneath it.
            IsHitTestVisibleProperty.OverrideDefaultValue<SlicedImage>(false);
        }

        /// <summary>
        /// Gets or sets the source image to display.
        /// </summary>
        public IImage Source
        {
            get { return GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }
        /// <summary>
        /// Gets or sets the width of each of the end caps/stops.
        /// </summary>
        public int CapWidth
        {
            get { return GetValue(CapWidthProperty); }
            set { SetValue(CapWidthProperty, value); }
        }
        /// <summary>
        /// Gets or sets the width of the center element.
        /// The entire image (left to right) is stretched around and between these.
        /// </summary>
        public int CenterWidth
        {
            get { return GetValue(CenterWidthProperty); }
            set { SetValue(CenterWidthProperty, value); }
        }

        public SlicedImage()
        {
            RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.HighQuality);
        }

        public override void Render(DrawingContext context)
        {
            Bitmap? source = Source as Bitmap;
            Size bounds = Bounds.Size;
            if (source is null || source.PixelSize.Width <= 0 || source.PixelSize.Height <= 0 || bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }

            // The image is split into five sections: the left cap, a stretched section, the center, another stretched section and the right cap.
            // Each section's source width is known, along with a multiplier containing how much it needs to be scaled to fill the height.
            int naturalWidth = source.PixelSize.Width;
            // Caps are limited to half the image so that both caps fit. Negative settings become
            // zero, which skips drawing that section.
            int sourceEndWidth = Math.Max(0, Math.Min(CapWidth, naturalWidth/2));
            int sourceCenterWidth = Math.Max(0, Math.Min(CenterWidth, naturalWidth-2*sourceEndWidth));
            // Leftover width is split between the two stretched gaps; an odd leftover goes to the
            // right one. Example: width 101, caps 10, center 20 gives 30 left and 31 right.
            int sourceCenterIndentWidth = (naturalWidth-2*sourceEndWidth-sourceCenterWidth)/2;
            int sourceCenterIndentRemainderWidth = naturalWidth-2*sourceEndWidth-sourceCenterWidth-sourceCenterIndentWidth;

            int[] sourceWidths = new int[] { sourceEndWidth, sourceCenterIndentWidth, sourceCenterWidth, sourceCenterIndentRemainderWidth, sourceEndWidth };
            // Caps and center are scaled by height only, which keeps their proportions. Example: a
            // 40 px tall image in a 20 high control gives 0.5.
            double multiplier = bounds.Height / source.PixelSize.Height;
            double drawnCenterWidth = (2*sourceEndWidth+sourceCenterWidth)*multiplier;
            // When the control is narrower than caps plus center, the gaps become zero and the
            // fixed pieces may run past the right edge.
            double stretchedCenterWidth = Math.Max(0, (bounds.Width - drawnCenterWidth)/2);

            double[] drawnWidths = new double[] { sourceEndWidth*multiplier, stretchedCenterWidth, sourceCenterWidth*multiplier, stretchedCenterWidth, sourceEndWidth*multiplier };
            // Converts pixel offsets into the image's Size units. Source rectangles are given in
            // those units, not in pixels.
            double unitsPerPixel = Source.Size.Width / source.PixelSize.Width;

            // Content to fill needs to be snapped to the screen for which scale we're drawing.
            TopLevel? topLevel = TopLevel.GetTopLevel(this);
            double renderScaling = topLevel?.RenderScaling ?? 1;
            double sourceX = 0;
            double drawnX = 0;

            // Do the actual drawing.
            for (int i = 0; i < sourceWidths.Length; i++)
            {
                // Both edges of each section are rounded to device pixels. Neighbouring sections
                // then share an edge exactly, with no seam or overlap.
                double xOffset = Snap(drawnX, renderScaling);
                // The last section always ends exactly at the control's right edge, so rounding
                // can never leave a gap or overshoot there.
                double destRight = i == sourceWidths.Length-1 ? bounds.Width : Snap(drawnX+drawnWidths[i], renderScaling);
                // Empty source slices and sections that round down to zero width are skipped
                // rather than drawn.
                if (sourceWidths[i] > 0 && destRight > xOffset)
                {
                    Rect sourceRect = new Rect(sourceX*unitsPerPixel, 0, sourceWidths[i]*unitsPerPixel, Source.Size.Height);
                    Rect destRect = new Rect(xOffset, 0, destRight-xOffset, bounds.Height);
                    context.DrawImage(source, sourceRect, destRect);
                }

                sourceX += sourceWidths[i];
                drawnX += drawnWidths[i];
            }
        }

        private static double Snap(double value, double screenScale)
        {
            return Math.Round(value * screenScale) / screenScale;
        }
    }
}
