namespace QUAVIRA.Launcher;

// Scaling that is allowed to filter, for art.
internal static class ImageOps
{
    // Area-averaged when the output is smaller than the source, bilinear when it is the same size or larger.
    // Either way the edges are antialiased, which is the point.
    public static Image Resized(Image source, double sx, double sy, double sw, double sh, int width, int height)
    {
        // A size below 1 becomes 1, so the buffer is never empty and the scale never divides by
        // zero.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        var pixels = new uint[width * height];
        var scaleX = sw / width;
        var scaleY = sh / height;
        for (var dy = 0; dy < height; dy++)
        {
            var ty = sy + dy * scaleY;
            for (var dx = 0; dx < width; dx++)
            {
                var tx = sx + dx * scaleX;
                // Bilinear is used only when neither axis shrinks; shrinking either axis switches
                // to averaging. The sample point is the output pixel's centre in source
                // pixel-centre terms: enlarging 4 to 8 pixels gives scaleX 0.5, so dx 0 samples at
                // -0.25, which is clamped to 0.
                pixels[dy * width + dx] = scaleX <= 1 && scaleY <= 1
                    ? Sample(source, tx + scaleX / 2 - 0.5, ty + scaleY / 2 - 0.5)
                    : Average(source, tx, ty, tx + scaleX, ty + scaleY);
            }
        }

        return new Image(width, height, pixels);
    }

    private static uint Average(Image s, double x0, double y0, double x1, double y1)
    {
        var sx0 = Math.Clamp((int)x0, 0, s.Width - 1);
        var sy0 = Math.Clamp((int)y0, 0, s.Height - 1);
        // Ceiling takes in partly covered pixels, and the lower bound of sx0 + 1 keeps at least
        // one pixel, so count is never zero. Every pixel counts equally, however little of it is
        // covered.
        var sx1 = Math.Clamp((int)Math.Ceiling(x1), sx0 + 1, s.Width);
        var sy1 = Math.Clamp((int)Math.Ceiling(y1), sy0 + 1, s.Height);
        double a = 0, r = 0, g = 0, b = 0, count = 0;
        for (var y = sy0; y < sy1; y++)
        for (var x = sx0; x < sx1; x++)
        {
            var pixel = s.At(x, y);
            var alpha = pixel >> 24;
            a += alpha;
            // Colour is weighted by alpha and later divided by the total alpha, so a transparent
            // pixel's colour never bleeds into an antialiased edge.
            r += ((pixel >> 16) & 0xff) * alpha;
            g += ((pixel >> 8) & 0xff) * alpha;
            b += (pixel & 0xff) * alpha;
            count++;
        }

        // A region with no alpha at all comes out fully transparent; otherwise alpha is the plain
        // average.
        return a <= 0 ? 0 : Pack(a / count, r / a, g / a, b / a);
    }

    private static uint Sample(Image s, double fx, double fy)
    {
        // Clamping, together with x1 and y1, repeats the last row and column rather than reading
        // past the image.
        fx = Math.Clamp(fx, 0, s.Width - 1);
        fy = Math.Clamp(fy, 0, s.Height - 1);
        var x = (int)fx;
        var y = (int)fy;
        var x1 = Math.Min(x + 1, s.Width - 1);
        var y1 = Math.Min(y + 1, s.Height - 1);
        var wx = fx - x;
        var wy = fy - y;
        double a = 0, r = 0, g = 0, b = 0;
        void Add(uint p, double w)
        {
            var alpha = (p >> 24) * w;
            a += alpha;
            r += ((p >> 16) & 0xff) * alpha;
            g += ((p >> 8) & 0xff) * alpha;
            b += (p & 0xff) * alpha;
        }

        Add(s.At(x, y), (1 - wx) * (1 - wy));
        Add(s.At(x1, y), wx * (1 - wy));
        Add(s.At(x, y1), (1 - wx) * wy);
        Add(s.At(x1, y1), wx * wy);
        // The four weights sum to 1, so a is already the blended alpha.
        return a <= 0 ? 0 : Pack(a, r / a, g / a, b / a);
    }

    // straight alpha in, straight alpha out.
    private static uint Pack(double a, double r, double g, double b)
        => (uint)Math.Clamp(Math.Round(a), 0, 255) << 24
           | (uint)Math.Clamp(Math.Round(r), 0, 255) << 16
           | (uint)Math.Clamp(Math.Round(g), 0, 255) << 8
           | (uint)Math.Clamp(Math.Round(b), 0, 255);

    // A PNG drawn into a rectangle, resampled only when the rectangle is not the PNG's own size.
    public static void Draw(Canvas canvas, Image image, Rect target, double opacity = 1)
    {
        if (target.Width <= 0 || target.Height <= 0) return;
        // A rectangle of the image's own size draws the pixels untouched.
        var drawn = target.Width == image.Width && target.Height == image.Height
            ? image
            : Resized(image, 0, 0, image.Width, image.Height, target.Width, target.Height);
        canvas.Image(drawn, target, opacity);
    }

    public static Image Mirrored(Image image, bool horizontal, bool vertical)
    {
        var pixels = new uint[image.Width * image.Height];
        for (var y = 0; y < image.Height; y++)
        for (var x = 0; x < image.Width; x++)
            pixels[y * image.Width + x] = image.At(horizontal ? image.Width - 1 - x : x,
                vertical ? image.Height - 1 - y : y);
        return new Image(image.Width, image.Height, pixels);
    }

    // Nine-slice: four corners at their natural size, the four edges and the middle stretched to fill. The slice
    // is what keeps a drawn border from smearing when the rectangle it is stretched across is not the PNG's size.
    // The borders scale with the given scale; if they do not fit the target, they shrink together in proportion,
    // so the nine regions never overlap.
    public static void NineSlice(Canvas canvas, Image image, Rect target, (int Left, int Top, int Right, int Bottom) slice, double scale)
    {
        // The smaller fit of the two axes is used for all four borders, so they keep their
        // proportions. For example, Left + Right = 20 at scale 2 needs 40 pixels; a 30-pixel
        // target gives fit 0.75 and 15-pixel sides. Max(1.0, ...) keeps zero-width slices from
        // dividing by zero.
        var fit = Math.Min(1.0, Math.Min(target.Width / Math.Max(1.0, (slice.Left + slice.Right) * scale),
            target.Height / Math.Max(1.0, (slice.Top + slice.Bottom) * scale)));
        var left = (int)Math.Round(slice.Left * scale * fit);
        var right = (int)Math.Round(slice.Right * scale * fit);
        var top = (int)Math.Round(slice.Top * scale * fit);
        var bottom = (int)Math.Round(slice.Bottom * scale * fit);
        // Source bounds use the unscaled slice; only the destination bounds are scaled.
        int[] srcCols = [0, slice.Left, image.Width - slice.Right, image.Width];
        int[] srcRows = [0, slice.Top, image.Height - slice.Bottom, image.Height];
        int[] dstCols = [target.X, target.X + left, target.Right - right, target.Right];
        int[] dstRows = [target.Y, target.Y + top, target.Bottom - bottom, target.Bottom];
        for (var row = 0; row < 3; row++)
        for (var col = 0; col < 3; col++)
        {
            var w = dstCols[col + 1] - dstCols[col];
            var h = dstRows[row + 1] - dstRows[row];
            // Empty regions are skipped, such as a middle squeezed to nothing by the borders or a
            // slice as wide as the image.
            if (w <= 0 || h <= 0 || srcCols[col + 1] <= srcCols[col] || srcRows[row + 1] <= srcRows[row]) continue;
            canvas.Image(Resized(image, srcCols[col], srcRows[row],
                    srcCols[col + 1] - srcCols[col], srcRows[row + 1] - srcRows[row], w, h),
                new Rect(dstCols[col], dstRows[row], w, h), 1);
        }
    }

    // The image as three vertical slabs of the given widths: a bar's left and right caps, the middle left to
    // stretch. The caps scale with the image's height, so a cap's height can never stretch while its width
    // does -- a wide bar cannot turn a cap into a sliver -- and when the target is narrower than the two caps
    // they shrink together (the same fit NineSlice uses); the middle then takes nothing.
    public static void ThreeSlice(Canvas canvas, Image image, Rect target, int left, int right)
    {
        // For example, a 20-pixel-high image in a 40-pixel target gives capScale 2, so an 8-pixel
        // cap is drawn 16 pixels wide.
        var capScale = (double)target.Height / image.Height;
        var fit = Math.Min(1.0, target.Width / Math.Max(1.0, (left + right) * capScale));
        var leftWidth = (int)Math.Round(left * capScale * fit);
        var rightWidth = (int)Math.Round(right * capScale * fit);
        if (leftWidth > 0)
            canvas.Image(Resized(image, 0, 0, left, image.Height, leftWidth, target.Height),
                new Rect(target.X, target.Y, leftWidth, target.Height), 1);
        if (rightWidth > 0)
            canvas.Image(Resized(image, image.Width - right, 0, right, image.Height, rightWidth, target.Height),
                new Rect(target.Right - rightWidth, target.Y, rightWidth, target.Height), 1);
        var middleWidth = target.Width - leftWidth - rightWidth;
        // The middle is drawn only when the source has columns between the caps.
        if (middleWidth > 0 && image.Width - left - right > 0)
            canvas.Image(Resized(image, left, 0, image.Width - left - right, image.Height, middleWidth, target.Height),
                new Rect(target.X + leftWidth, target.Y, middleWidth, target.Height), 1);
    }

    // Ends as wide as the image is high (at most half its width), scaled with the target's height, and a
    // stretched middle. The ends take at most half the target each, so the middle then takes nothing.
    public static void ThreeSlice(Canvas canvas, Image image, Rect target)
    {
        // For example, a 30 by 20 image gives ends of min(20, 15) = 15 source pixels; in a target
        // 40 pixels high they become 30 wide, limited to half the target's width.
        var end = Math.Min(image.Height, image.Width / 2);
        var endWidth = Math.Min(target.Width / 2, (int)Math.Round((double)end * target.Height / image.Height));
        canvas.Image(Resized(image, 0, 0, end, image.Height, endWidth, target.Height),
            new Rect(target.X, target.Y, endWidth, target.Height), 1);
        canvas.Image(Resized(image, image.Width - end, 0, end, image.Height, endWidth, target.Height),
            new Rect(target.Right - endWidth, target.Y, endWidth, target.Height), 1);
        var middleWidth = target.Width - 2 * endWidth;
        if (middleWidth <= 0) return;
        canvas.Image(Resized(image, end, 0, image.Width - 2 * end, image.Height, middleWidth, target.Height),
            new Rect(target.X + endWidth, target.Y, middleWidth, target.Height), 1);
    }
}
