using System;
using System.IO;
using Dalrifen.PDF2IMG;

// Converts every page of a PDF or XPS file into PNG images at 150 dpi.
// Usage: ConvertPages <input.pdf|input.xps> <output folder>
try
{
    using var converter = new PDF2IMG();
    converter.ImageConversionOptions = new ImageConversionOptions
    {
        OutputType = OutputType.PNG,
        HorizontalResolution = 150,
        VerticalResolution = 150
    };
    var pageCount = converter.LoadInput(args[0]);
    Console.WriteLine($"{args[0]}: {pageCount} pages");
    Directory.CreateDirectory(args[1]);
    for (uint page = 1; page <= pageCount; page++)
    {
        var outputPath = Path.Combine(args[1], $"page{page}.png");
        converter.ConvertPageToImage(page, outputPath);
        Console.WriteLine(outputPath);
    }
    return 0;
}
catch (PDF2IMGException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
