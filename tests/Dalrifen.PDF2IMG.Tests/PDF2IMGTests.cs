/*
 * Tests drive the PDF2IMG engine end to end: each test licenses and builds an engine, loads a
 * sample document, renders pages into a temporary folder, then reads the files back with
 * ImageSharp to check size, format, pixels and metadata. Options are built by one helper and
 * assigned to the engine, which corrects or refuses them on assignment. Conditions the engine
 * would otherwise correct quietly are checked again after EnableThrowingExceptionsForWarnings is
 * set, where they surface as PDF2IMGWarningException.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Dalrifen.PDF2IMG;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.Formats.Tiff.Constants;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

// The engine is one per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// sample.pdf: page 1 has a 200 x 300 media box, a crop box of 10 20 190 280, a black rectangle at
/// 50..150 x 100..180 and a 50% gray one at 60..140 x 200..240; page 2 is 300 x 200 with a black
/// rectangle and a Square annotation without an appearance stream. encrypted.pdf is the same with the
/// user password "user"; sample.xps has one page.
/// </summary>
public class PDF2IMGTests : IDisposable
{
    /// <summary>
    /// Native export that sets the licence state read by the PDF2IMG constructor; with 0 the
    /// constructor throws a PDF2IMGException mentioning "not licensed".
    /// </summary>
    [DllImport("pdf2imglib.dll")]
    private static extern void pdf2img_standin_set_licensed(int licensed);

    /// <summary>
    /// xUnit builds a new class instance per test, so every test writes into its own uniquely named
    /// folder.
    /// </summary>
    private readonly string m_outputFolder = Directory.CreateTempSubdirectory("pdf2img").FullName;

    /// <summary>
    /// Recursive delete removes every rendered file along with the folder after each test.
    /// </summary>
    public void Dispose() => Directory.Delete(m_outputFolder, true);

    /// <summary>
    /// Sample documents and the ICC profile are expected in a data folder beside the test assembly.
    /// </summary>
    private static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    private string Output(string name) => Path.Combine(m_outputFolder, name);

    /// <summary>
    /// The licence state is process-wide and one test switches it off, so it is switched back on
    /// before every construction.
    /// </summary>
    private static PDF2IMG LicensedEngine()
    {
        pdf2img_standin_set_licensed(1);
        return new PDF2IMG();
    }

    /// <summary>
    /// At the default 72 dpi one pixel equals one point, so image sizes match page sizes in points,
    /// e.g. the 180 x 260 crop box of page 1 becomes 180 x 260 pixels.
    /// </summary>
    private static ImageConversionOptions Options(OutputType outputType, ColorSpace colorSpace = ColorSpace.RGB, uint resolution = 72) =>
        new ImageConversionOptions { OutputType = outputType, ColorSpace = colorSpace, HorizontalResolution = resolution, VerticalResolution = resolution };

    /// <summary>
    /// The threshold leaves room for anti-aliasing near white on the 8-bit luminance.
    /// </summary>
    private static bool IsWhite(L8 pixel) => pixel.PackedValue > 250;

    [Fact]
    public void Engine_RefusesToStartWithoutLicence_AndStartsAndStopsWithIt()
    {
        // With the licence off the constructor must fail; a licensed engine must then construct
        // and dispose without throwing.
        pdf2img_standin_set_licensed(0);
        var exception = Assert.Throws<PDF2IMGException>(() => new PDF2IMG());
        Assert.Contains("not licensed", exception.Message);

        LicensedEngine().Dispose();
    }

    [Fact]
    public void ImageConversionOptions_AreCorrectedOrRefused_AndReachTheEngineAfterALoad()
    {
        using var engine = LicensedEngine();
        // Each assignment corrects the options object in place: BMP drops CMYK for RGB, G3
        // compression forces 1-bit gray, and JPEG with RGBA becomes PNG.
        var bmp = Options(OutputType.BMP, ColorSpace.CMYK);
        var g3 = Options(OutputType.TIFF);
        g3.TIFFConversionOptions.Compression = TIFFCompression.G3;
        var rgba = Options(OutputType.JPEG, ColorSpace.RGBA);
        engine.ImageConversionOptions = bmp;
        engine.ImageConversionOptions = g3;
        engine.ImageConversionOptions = rgba;
        Assert.Equal(ColorSpace.RGB, bmp.ColorSpace);
        Assert.Equal((ColorSpace.Gray, 1u), (g3.ColorSpace, g3.BitsPerChannel));
        Assert.Equal(OutputType.PNG, rgba.OutputType);

        var invalid = Options(OutputType.TIFF);
        // An undefined compression value is refused outright rather than corrected.
        invalid.TIFFConversionOptions.Compression = (TIFFCompression)7;
        Assert.Throws<PDF2IMGException>(() => engine.ImageConversionOptions = invalid);
        engine.EnableThrowingExceptionsForWarnings = true;
        // Once warnings throw, the same CMYK to RGB correction is raised instead of applied.
        Assert.Throws<PDF2IMGWarningException>(() => engine.ImageConversionOptions = Options(OutputType.BMP, ColorSpace.CMYK));

        engine.LoadInput(Data("sample.pdf"));
        engine.ImageConversionOptions = Options(OutputType.JPEG);
        engine.ConvertPageToImage(1, Output("page.jpg"));
        // Options assigned after LoadInput still apply; the size is the crop box, 190 - 10 by 280
        // - 20, not the 200 x 300 media box.
        var info = Image.Identify(Output("page.jpg"), out var format);
        Assert.Equal("JPEG", format.Name);
        Assert.Equal((180, 260), (info.Width, info.Height));
    }

    [Fact]
    public void LoadInput_CountsPagesOfPdfXpsAndEncryptedPdf_AndRefusesWhatItCannotOpen()
    {
        using var engine = LicensedEngine();
        // The return value of LoadInput is the page count; the encrypted file opens only with its
        // user password.
        Assert.Equal(2u, engine.LoadInput(Data("sample.pdf")));
        Assert.Equal(1u, engine.LoadInput(Data("sample.xps")));
        Assert.Equal(2u, engine.LoadInput(Data("encrypted.pdf"), "user"));

        // Text under a .pdf name, a wrong password and a missing file each raise PDF2IMGException.
        File.WriteAllText(Output("text.pdf"), "no document");
        Assert.Throws<PDF2IMGException>(() => engine.LoadInput(Data("encrypted.pdf"), "wrong"));
        Assert.Throws<PDF2IMGException>(() => engine.LoadInput(Output("text.pdf")));
        Assert.Throws<PDF2IMGException>(() => engine.LoadInput(Output("missing.pdf")));
    }

    [Fact]
    public void ConvertPageToImage_WritesThePageAtTheSizeOfItsResolution()
    {
        using var engine = LicensedEngine();
        engine.ImageConversionOptions = Options(OutputType.PNG, resolution: 150);
        engine.LoadInput(Data("sample.pdf"));
        engine.ConvertPageToImage(1, Output("page.png"));

        using var image = Image.Load<Rgb24>(Output("page.png"));
        // At 150 dpi, 180 x 150 / 72 = 375 and 260 x 150 / 72 = 541.7, which gives 542. Pixel 208,
        // 312 is about 100, 150 points into the crop box, inside the black rectangle.
        Assert.Equal((375, 542), (image.Width, image.Height));
        Assert.Equal(new Rgb24(0, 0, 0), image[208, 312]);
    }

    [Fact]
    public void ConvertPageToImage_RefusesWithoutOptionsOrOutsideThePages()
    {
        using var engine = LicensedEngine();
        engine.LoadInput(Data("sample.pdf"));
        // Conversion fails while no options are assigned, and page 3 is outside the two pages.
        Assert.Throws<PDF2IMGException>(() => engine.ConvertPageToImage(1, Output("page.tif")));
        engine.ImageConversionOptions = Options(OutputType.TIFF);
        Assert.Throws<PDF2IMGException>(() => engine.ConvertPageToImage(3, Output("page.tif")));
    }

    [Fact]
    public void ConvertPageToImage_SendsJpegQualityTiffCompressionAndPixelSize()
    {
        using var engine = LicensedEngine();
        engine.LoadInput(Data("sample.pdf"));
        var jpeg = Options(OutputType.JPEG);
        jpeg.JPEGConversionOptions.Quality = 30;
        engine.ImageConversionOptions = jpeg;
        engine.ConvertPageToImage(1, Output("page.jpg"));
        using (var image = Image.Load(Output("page.jpg")))
        {
            // The quality read back is the value ImageSharp reports from the JPEG metadata.
            Assert.Equal(30, image.Metadata.GetJpegMetadata().Quality);
        }

        var tiff = Options(OutputType.TIFF, ColorSpace.Gray);
        tiff.BitsPerChannel = 1;
        tiff.TIFFConversionOptions.Compression = TIFFCompression.G4;
        // Only the width is fixed, so the height follows the crop box ratio: 260 x 90 / 180 = 130.
        tiff.OuputWidth = 90;
        engine.ImageConversionOptions = tiff;
        engine.ConvertPageToImage(1, Output("page.tif"));
        using (var image = Image.Load(Output("page.tif")))
        {
            Assert.Equal(TiffCompression.CcittGroup4Fax, image.Frames.RootFrame.Metadata.GetTiffMetadata().Compression);
            Assert.Equal((90, 130), (image.Width, image.Height));
        }
    }

    [Fact]
    public void ConvertPageToImage_UsesTheOutputProfileFromPathOrBuffer_KeptAfterARenderIntent()
    {
        using var engine = LicensedEngine();
        engine.LoadInput(Data("sample.pdf"));
        // The 50% gray rectangle is at pixel 90, 60; a linear gray output profile darkens it.
        byte GrayOfRectangle(OutputColorProfileOptions? profile)
        {
            var options = Options(OutputType.PNG, ColorSpace.Gray);
            // Null stands for no output profile at all.
            options.OutputColorProfileOptions = profile!;
            engine.ImageConversionOptions = options;
            engine.ConvertPageToImage(1, Output("page.png"));
            using var image = Image.Load<L8>(Output("page.png"));
            return image[90, 60].PackedValue;
        }

        // Without a profile the 50% gray stays near 128; the same linear profile from a path or a
        // buffer makes it darker, and setting RenderIntent after Path keeps the profile.
        Assert.InRange(GrayOfRectangle(null), 120, 135);
        var fromPath = new OutputColorProfileOptions { Path = Data("linear-gray.icc") };
        fromPath.RenderIntent = RenderIntent.Relative;
        Assert.InRange(GrayOfRectangle(fromPath), 40, 70);
        Assert.InRange(GrayOfRectangle(new OutputColorProfileOptions { Buffer = File.ReadAllBytes(Data("linear-gray.icc")) }), 40, 70);

        // A three-byte buffer is no valid profile and is refused.
        Assert.Throws<PDF2IMGException>(() => GrayOfRectangle(new OutputColorProfileOptions { Buffer = new byte[] { 1, 2, 3 } }));
    }

    [Fact]
    public void ConvertAllPagesToTIFFImage_WritesEveryPage_SwitchingToTiffOnlyWithWarningsOff()
    {
        using var engine = LicensedEngine();
        var options = Options(OutputType.PNG);
        // ImageSharp reads the frames of a TIFF only when they have one size.
        (options.OuputWidth, options.OutputHeight) = (100, 100);
        // The TIFF settings kept with PNG options reach the engine with the switch.
        options.TIFFConversionOptions.Compression = TIFFCompression.None;
        engine.ImageConversionOptions = options;
        engine.LoadInput(Data("sample.pdf"));
        // The options object itself is switched to TIFF, and the compression None it carried is
        // used for every frame, one per page.
        engine.ConvertAllPagesToTIFFImage(Output("all.tif"));
        Assert.Equal(OutputType.TIFF, options.OutputType);
        using (var image = Image.Load(Output("all.tif")))
        {
            Assert.Equal(2, image.Frames.Count);
            Assert.Equal(TiffCompression.None, image.Frames.RootFrame.Metadata.GetTiffMetadata().Compression);
        }

        engine.ImageConversionOptions = Options(OutputType.PNG);
        engine.EnableThrowingExceptionsForWarnings = true;
        // With warnings thrown the switch away from PNG is refused.
        Assert.Throws<PDF2IMGWarningException>(() => engine.ConvertAllPagesToTIFFImage(Output("refused.tif")));
    }

    [Fact]
    public void GetPageWidthAndHeight_GiveTheCropBoxInPoints()
    {
        using var engine = LicensedEngine();
        engine.LoadInput(Data("sample.pdf"));
        // Page 1 reports its crop box; page 2 reports 300 x 200. Pages are numbered from 1, so
        // both 0 and 3 are refused.
        Assert.Equal((180f, 260f), (engine.GetPageWidth(1), engine.GetPageHeight(1)));
        Assert.Equal((300f, 200f), (engine.GetPageWidth(2), engine.GetPageHeight(2)));
        Assert.Throws<PDF2IMGException>(() => engine.GetPageWidth(3));
        Assert.Throws<PDF2IMGException>(() => engine.GetPageHeight(0));
    }

    [Fact]
    public void GetPageBoxWithWhiteSpaceRemoved_FedBackAsCustomRegion_RendersTheMarksWithoutMargins()
    {
        using var engine = LicensedEngine();
        engine.LoadInput(Data("sample.pdf"));
        engine.GetPageBoxWithWhiteSpaceRemoved(1, out var left, out var top, out var right, out var bottom);
        // The box is in page points with y growing upward, so top 240 exceeds bottom 100; it spans
        // both rectangles, 50..150 by 100..240.
        Assert.Equal((50.0, 240.0, 150.0, 100.0), (left, top, right, bottom));

        var options = Options(OutputType.PNG, ColorSpace.Gray);
        options.RegionOfInterest = Region.CustomBox;
        (options.CustomRegionLeft, options.CustomRegionTop, options.CustomRegionRight, options.CustomRegionBottom) = (left, top, right, bottom);
        engine.ImageConversionOptions = options;
        engine.ConvertPageToImage(1, Output("marks.png"));
        using var image = Image.Load<L8>(Output("marks.png"));
        // At 72 dpi the region is 100 x 140 pixels; the gray rectangle sits in its top rows from x
        // 10, the black one fills its bottom rows, and pixel 5, 5 lies left of the gray.
        Assert.Equal((100, 140), (image.Width, image.Height));
        Assert.False(IsWhite(image[50, 0]));
        Assert.False(IsWhite(image[0, 139]));
        Assert.False(IsWhite(image[99, 139]));
        Assert.True(IsWhite(image[5, 5]));
    }

    [Fact]
    public void CheckForMissingAppearances_CountsPagesWithBareAnnotations_AndWarningsRefuseThem()
    {
        using var engine = LicensedEngine();
        engine.LoadInput(Data("sample.pdf"));
        // The arguments give a page range; only page 2 has an annotation without an appearance
        // stream.
        Assert.Equal(0u, engine.CheckForMissingAppearances(1, 1));
        Assert.Equal(1u, engine.CheckForMissingAppearances(1, 2));

        engine.EnableThrowingExceptionsForWarnings = true;
        engine.ImageConversionOptions = Options(OutputType.PNG);
        engine.ConvertPageToImage(1, Output("page1.png"));
        // With warnings thrown, page 1 still renders but page 2 is refused for that annotation.
        Assert.Throws<PDF2IMGWarningException>(() => engine.ConvertPageToImage(2, Output("page2.png")));
    }
}
