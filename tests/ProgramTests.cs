/*
 * Tests that drive the ImgEng program through its real entry point, invoked by reflection, and
 * then check its exit code and its results. Results are either the images it writes, opened again
 * with Magick.NET, or the UTF-16 INI file named by the --def argument, which every run gets. Each
 * test builds its own inputs, including images made with the program's own create command. The
 * final test maps wrong uses to their distinct exit codes.
 */
using System.Reflection;
using System.Text;
using ImageMagick;
using IniParser;
using IniParser.Model;
using Xunit;

namespace ImgEng.Tests;

// Each test calls the program's own entry point with absolute paths in a fresh folder, on images it
// makes itself, as the host program would.
public class ProgramTests : IDisposable
{
    /// <summary>
    /// EntryPoint is the ImgEng Main method, which is static, so Invoke takes a null target and its
    /// single string array wrapped in an object array; the result is cast to int as the exit code.
    /// </summary>
    private static readonly MethodInfo Main = Assembly.Load("ImgEng").EntryPoint;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("imgeng").FullName;

    /// <summary>
    /// The delete is recursive and runs after each test, removing every image and INI file that
    /// test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    private string P(string name) => Path.Combine(dir, name);

    /// <summary>
    /// Prepends the INI path, so Run("--cmd", "info") passes ["--def", dir/x.ini, "--cmd", "info"];
    /// arguments must stay in name/value pairs.
    /// </summary>
    private int Run(params string[] args) =>
        (int)Main.Invoke(null, new object[] { new[] { "--def", P("x.ini") }.Concat(args).ToArray() });

    /// <summary>
    /// The file is read as UTF-16 (Encoding.Unicode), the same encoding the info test uses to
    /// pre-write it.
    /// </summary>
    private IniData Ini() => new FileIniDataParser().ReadFile(P("x.ini"), Encoding.Unicode);

    /// <summary>
    /// The pixel collection is disposed before the method returns, so callers only keep the
    /// returned colour.
    /// </summary>
    private static IMagickColor<byte> Pixel(MagickImage image, int x, int y)
    {
        using var pixels = image.GetPixels();
        return pixels.GetPixel(x, y).ToColor();
    }

    /// <summary>
    /// Compares red, green and blue as one tuple and ignores alpha, so a failure shows all three
    /// channels.
    /// </summary>
    private static void AssertRgb(IMagickColor<byte> color, byte r, byte g, byte b) => Assert.Equal((r, g, b), (color.R, color.G, color.B));

    // A blue 200x100 image with a yellow 40x20 block in its top-right corner.
    private string Marked()
    {
        using var image = new MagickImage(MagickColors.Blue, 200, 100);
        using var block = new MagickImage(MagickColors.Yellow, 40, 20);
        // The block is copied at x 160, so it fills columns 160–199 and rows 0–19, since 160 + 40
        // = 200. The crop and flip tests rely on this position.
        image.Composite(block, 160, 0, CompositeOperator.Copy);
        image.Write(P("marked.png"));
        return P("marked.png");
    }

    [Fact]
    public void Create_WritesRgbaPngOfSizeAndColour()
    {
        Assert.Equal(0, Run("--cmd", "create", "--src", P("a.png"), "--width", "64", "--height", "48", "--color", "Red"));

        using var image = new MagickImage(P("a.png"));
        Assert.Equal((64u, 48u), (image.Width, image.Height));
        // The created PNG must carry an alpha channel.
        Assert.True(image.HasAlpha);
        AssertRgb(Pixel(image, 10, 10), 255, 0, 0);
    }

    [Fact]
    public void Info_WritesExifArraysAndSize_KeepingWhatTheFileHolds()
    {
        using (var image = new MagickImage(MagickColors.Gray, 30, 20))
        {
            var profile = new ExifProfile();
            profile.SetValue(ExifTag.Make, "Acme");
            profile.SetValue(ExifTag.FreeOffsets, new uint[] { 10, 20 });
            profile.SetValue(ExifTag.SubjectArea, new ushort[] { 4, 4, 2 });
            image.SetProfile(profile);
            image.Write(P("e.jpg"));
        }
        // A section the program does not write is put in the INI first; the last assertion
        // requires the program to keep it when it adds its own sections.
        File.WriteAllText(P("x.ini"), "[host]\nkey = kept\n", Encoding.Unicode);

        Assert.Equal(0, Run("--cmd", "info", "--src", P("e.jpg")));

        var ini = Ini();
        Assert.Equal("Acme", ini["exif"]["Make"]);
        // Array-valued EXIF tags are expected as comma-joined values with no spaces.
        Assert.Equal("10,20", ini["exif"]["FreeOffsets"]);
        Assert.Equal("4,4,2", ini["exif"]["SubjectArea"]);
        Assert.Equal(("30", "20"), (ini["info"]["w"], ini["info"]["h"]));
        Assert.Equal("kept", ini["host"]["key"]);
    }

    [Fact]
    public void Convert_WritesTheFormatOfTheExtension()
    {
        Assert.Equal(0, Run("--cmd", "convert", "--src", Marked(), "--dst", P("c.jpg")));

        using var image = new MagickImage(P("c.jpg"));
        Assert.Equal(MagickFormat.Jpeg, image.Format);
        Assert.Equal((200u, 100u), (image.Width, image.Height));
    }

    [Fact]
    public void Combine_PlacesStretchesAndTilesTheOverlay()
    {
        // The background is made with the program's own create command, and its exit code is not
        // checked here.
        Run("--cmd", "create", "--src", P("bg.png"), "--width", "200", "--height", "100", "--color", "Blue");
        // A 40x20 overlay, red on its left half and yellow on its right half.
        using (var overlay = new MagickImage(MagickColors.Red, 40, 20))
        using (var right = new MagickImage(MagickColors.Yellow, 20, 20))
        {
            // The overlay's columns 0–19 are red and columns 20–39 are yellow.
            overlay.Composite(right, 20, 0, CompositeOperator.Copy);
            overlay.Write(P("ov.png"));
        }
        string[] Combine(string chow, string dst) => new[] { "--cmd", "combine", "--src", P("bg.png"), "--addImg", P("ov.png"), "--dst", P(dst), "--chow", chow };

        // With chow 3 the overlay sits unscaled in the top-right corner at x 160–199: red at x
        // 165, yellow at x 195, while x 150 and y 25 fall outside it and stay blue.
        Assert.Equal(0, Run(Combine("3", "upRight.png")));
        using (var image = new MagickImage(P("upRight.png")))
        {
            AssertRgb(Pixel(image, 165, 5), 255, 0, 0);
            AssertRgb(Pixel(image, 195, 5), 255, 255, 0);
            AssertRgb(Pixel(image, 150, 5), 0, 0, 255);
            AssertRgb(Pixel(image, 195, 25), 0, 0, 255);
        }

        // With chow 10 the overlay is stretched to 200x100, so red covers x 0–99 and yellow x
        // 100–199. At 50 transparency red over blue blends to about (128, 0, 128), and yellow over
        // blue to about (128, 128, 128); 120–135 allows for rounding.
        Assert.Equal(0, Run(Combine("10", "stretch.png").Concat(new[] { "--transp", "50" }).ToArray()));
        using (var image = new MagickImage(P("stretch.png")))
        {
            var left = Pixel(image, 30, 95);
            var right = Pixel(image, 150, 5);
            Assert.InRange(left.R, 120, 135);
            Assert.InRange(left.B, 120, 135);
            Assert.Equal(0, left.G);
            Assert.InRange(right.G, 120, 135);
            Assert.InRange(right.B, 120, 135);
        }

        // A two-frame source: the single overlay is made transparent on every frame, not just the first.
        using (var frames = new MagickImageCollection { new MagickImage(MagickColors.Blue, 200, 100), new MagickImage(MagickColors.Blue, 200, 100) })
            frames.Write(P("bg.tif"));
        // Each frame of the written TIFF is then checked at the same point.
        Assert.Equal(0, Run("--cmd", "combine", "--src", P("bg.tif"), "--addImg", P("ov.png"), "--dst", P("stretch.tif"), "--chow", "10", "--transp", "50"));
        using (var frames = new MagickImageCollection(P("stretch.tif")))
            Assert.All(frames, frame => Assert.InRange(Pixel((MagickImage)frame, 30, 95).B, 120, 135));

        // With chow 11 the 40x20 overlay repeats from the origin: x 30 lies in the yellow half of
        // the first tile, and x 50 gives 50 mod 40 = 10, in the red half; y 85 gives 85 mod 20 =
        // 5.
        Assert.Equal(0, Run(Combine("11", "tile.png")));
        using (var image = new MagickImage(P("tile.png")))
        {
            AssertRgb(Pixel(image, 30, 5), 255, 255, 0);
            AssertRgb(Pixel(image, 50, 85), 255, 0, 0);
        }
    }

    [Fact]
    public void Scale_TakesPixelsAndPercent()
    {
        // The width is a percentage of the source (50% of 200 = 100) and the height is in pixels,
        // so the aspect ratio is not kept.
        Assert.Equal(0, Run("--cmd", "scale", "--src", Marked(), "--dst", P("s.png"), "--width", "50%", "--height", "30"));

        using var image = new MagickImage(P("s.png"));
        Assert.Equal((100u, 30u), (image.Width, image.Height));
    }

    [Fact]
    public void WriteText_DrawsTheCaptionOnTwoLines()
    {
        Run("--cmd", "create", "--src", P("bg.png"), "--width", "200", "--height", "100", "--color", "Blue");

        // The test expects the marker inside the text to split the caption into two lines; the
        // named font must be installed on the machine.
        Assert.Equal(0, Run("--cmd", "writeText", "--src", P("bg.png"), "--dst", P("t.png"), "--text", "Hi<ent__>Hi",
            "--fontFamily", "DejaVu-Sans", "--fontSize", "30", "--color", "#FF0000", "--chow", "5"));

        using var image = new MagickImage(P("t.png"));
        using var pixels = image.GetPixels();
        // A row counts as red when any pixel has R > 200 and B < 60. At font size 30, a span of
        // more than 40 rows between the first and last such row needs two lines, and the blue
        // corner shows the background was not overwritten.
        var redRows = Enumerable.Range(0, 100).Where(y => Enumerable.Range(0, 200).Any(x => pixels.GetPixel(x, y).ToColor() is { R: > 200, B: < 60 })).ToList();
        Assert.NotEmpty(redRows);
        Assert.True(redRows.Last() - redRows.First() > 40, "the two lines should span more than one line's height");
        AssertRgb(Pixel(image, 0, 0), 0, 0, 255);
    }

    [Fact]
    public void Rotate_ExposesTransparentCorners()
    {
        Assert.Equal(0, Run("--cmd", "rotate", "--src", Marked(), "--dst", P("r.png"), "--angle", "30"));

        using var image = new MagickImage(P("r.png"));
        // A 30° turn enlarges the canvas to about 200·cos30 + 100·sin30 ≈ 223 by 200·sin30 +
        // 100·cos30 ≈ 187. Its corners are empty and transparent, while the centre is still blue,
        // away from the block.
        Assert.True(image.Width > 200 && image.Height > 100);
        Assert.Equal(0, Pixel(image, 0, 0).A);
        AssertRgb(Pixel(image, (int)image.Width / 2, (int)image.Height / 2), 0, 0, 255);
    }

    [Fact]
    public void FlipV_And_FlipH_MirrorTheImage()
    {
        string src = Marked();

        Assert.Equal(0, Run("--cmd", "flipV", "--src", src, "--dst", P("v.png")));
        Assert.Equal(0, Run("--cmd", "flipH", "--src", src, "--dst", P("h.png")));

        using var flippedV = new MagickImage(P("v.png"));
        // Flipping vertically moves the block to rows 80–99, and flipping horizontally moves it to
        // columns 0–39.
        AssertRgb(Pixel(flippedV, 195, 95), 255, 255, 0);
        AssertRgb(Pixel(flippedV, 195, 5), 0, 0, 255);
        using var flippedH = new MagickImage(P("h.png"));
        AssertRgb(Pixel(flippedH, 5, 5), 255, 255, 0);
        AssertRgb(Pixel(flippedH, 195, 5), 0, 0, 255);
    }

    [Theory]
    [InlineData("AUTOLEVEL")]
    [InlineData("AUTOGAMMA")]
    [InlineData("NORMALIZE")]
    public void Enhance_CorrectsALowContrastImage(string method)
    {
        // The left half is 0x64 and the right half 0x96; each method must change the left half's
        // red value.
        using (var image = new MagickImage(new MagickColor("#646464"), 100, 100))
        using (var light = new MagickImage(new MagickColor("#969696"), 50, 100))
        {
            image.Composite(light, 50, 0, CompositeOperator.Copy);
            image.Write(P("low.png"));
        }

        Assert.Equal(0, Run("--cmd", "enhance", "--src", P("low.png"), "--dst", P("e.png"), "--enhance", method));

        using var enhanced = new MagickImage(P("e.png"));
        Assert.NotEqual(0x64, Pixel(enhanced, 10, 10).R);
    }

    [Fact]
    public void Quality_WritesTheGivenJpegQuality()
    {
        Assert.Equal(0, Run("--cmd", "quality", "--src", Marked(), "--dst", P("q.jpg"), "--quality", "10"));

        using var image = new MagickImage(P("q.jpg"));
        // The JPEG must read back with the quality that was passed in.
        Assert.Equal(10u, image.Quality);
    }

    [Fact]
    public void Crop_CutsTheRegionAtTheOffset()
    {
        // The crop takes exactly the yellow block, so both of its corner pixels are yellow.
        Assert.Equal(0, Run("--cmd", "crop", "--src", Marked(), "--dst", P("c.png"), "--xPos", "160", "--yPos", "0", "--width", "40", "--height", "20"));

        using var image = new MagickImage(P("c.png"));
        Assert.Equal((40u, 20u), (image.Width, image.Height));
        AssertRgb(Pixel(image, 0, 0), 255, 255, 0);
        AssertRgb(Pixel(image, 39, 19), 255, 255, 0);
    }

    [Fact]
    public void WrongUse_GivesItsErrorCode()
    {
        string src = Marked();

        // An unknown command gives 1 and writes no INI file at all.
        Assert.Equal(1, Run("--cmd", "bogus", "--src", src));
        Assert.False(File.Exists(P("x.ini")));

        // Code 4 is given both for a missing source and for a chow value that cannot be converted
        // to a number.
        Assert.Equal(4, Run("--cmd", "info"));
        Assert.Equal(4, Run("--cmd", "combine", "--src", src, "--chow", "abc"));

        // A missing input file gives 2, and its name is reported in the msg key of the error
        // section.
        Assert.Equal(2, Run("--cmd", "info", "--src", P("missing.png")));
        Assert.Contains("missing.png", Ini()["error"]["msg"]);

        // Chow 0 gives 5, and no output file is written.
        Assert.Equal(5, Run("--cmd", "combine", "--src", src, "--addImg", src, "--dst", P("o.png"), "--chow", "0"));
        Assert.False(File.Exists(P("o.png")));

        // The scale test passes "50%" as --width, so width is taken as text. Here "abc" passes
        // option parsing and is rejected later with 3, not 4.
        Assert.Equal(3, Run("--cmd", "crop", "--src", src, "--dst", P("o.png"), "--width", "abc", "--height", "20"));
    }
}
