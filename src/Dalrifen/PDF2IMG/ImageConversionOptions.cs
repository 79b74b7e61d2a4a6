/*
 * Holds the settings for turning document pages into images: one ImageConversionOptions object
 * with nested TIFF, JPEG and colour-profile settings, plus the enums they use. PDF2IMG checks the
 * object and may correct some fields in place. It then passes each field to the native engine,
 * casting every enum to the engine's own code by its numeric value. Each colour-profile class
 * keeps only one profile source at a time, because setting any source clears the other three.
 */
using System;
using System.Numerics;
namespace Dalrifen.PDF2IMG
{
   #region Image Conversion Options
   
   public class TIFFConversionOptions {
      private bool blackIsOne;
      /// <summary>
      /// Sent as the engine's quality only when OutputType is TIFF. JPEG output uses
      /// JPEGConversionOptions.Quality instead.
      /// </summary>
      public uint JPGQuality { get; set; } = 75;
      /// <summary>
      /// Sent to the engine, as 1 or 0, only when OutputType is TIFF.
      /// </summary>
      public bool BlackIsOne { get => blackIsOne; set => blackIsOne = value; }
      /// <summary>
      /// Validation rejects values outside None to JPEG. It then forces 1 bpc Gray for G3 and G4,
      /// and 8 bpc RGB for JPEG, and it does this whatever the OutputType is.
      /// </summary>
      public TIFFCompression Compression { get; set; } = TIFFCompression.LZW;
   }

   public class OutputColorProfileOptions {
      private byte[]? buffer;
      private string path = String.Empty;
      private string? outputIntent = String.Empty;
      private string? description;
      /// <summary>
      /// Each setter clears the other three sources, so the last one set wins. For example, setting
      /// Buffer after Path empties Path, and the buffer bytes are the ones sent.
      /// </summary>
      public string Path  { get => path; set { path = value; buffer = null; outputIntent = String.Empty; description = String.Empty; } }
      public byte[] Buffer { get => buffer; set { buffer = value; path = String.Empty; outputIntent = String.Empty; description = String.Empty; } }
      public string? Description { get => description; set { description = value; path = String.Empty; buffer = null; outputIntent = String.Empty; } }
      public string? OutputIntent { get => outputIntent; set { outputIntent = value; description = String.Empty; path = String.Empty; buffer = null; } }
      /// <summary>
      /// Sent to the engine only when this object is attached as the output profile. A null
      /// OutputColorProfileOptions sends no render intent at all.
      /// </summary>
      public RenderIntent renderIntent;
      public RenderIntent RenderIntent { get => renderIntent; set => renderIntent = value; }
   }
        
   public class JPEGConversionOptions {
      /// <summary>
      /// Sent only when OutputType is JPEG.
      /// </summary>
      public uint Quality { get; set; } = 75;
   }

   /// <summary>
   /// Follows the same one-source rule as the output profile. It goes through the engine's
   /// input-profile calls and has no render intent.
   /// </summary>
   public class InputColorProfileOptions {
      private byte[]? buffer;
      private string? description;
      private string path = String.Empty;
      private string? outputIntent = String.Empty; 
      public string Path { get => path; set { path = value; buffer = null; outputIntent = String.Empty; description = String.Empty; } }
      public byte[] Buffer { get => buffer; set { buffer = value; path = String.Empty; outputIntent = String.Empty; description = String.Empty; } }
      public string? Description { get => description; set { description = value; path = String.Empty; buffer = null; outputIntent = String.Empty; } }
      public string? OutputIntent { get => outputIntent; set { outputIntent = value; path = String.Empty; buffer = null; description = String.Empty; } }
   }

   public class ImageConversionOptions
   {
      #region PageImageConversionOptions

      /// <summary>
      /// The defaults, set in the fields below, are TIFF, 8 bpc, 300 by 300 and RGB. Validation may
      /// rewrite OutputType, BitsPerChannel, ColorSpace and ResamplerUsed in this same object.
      /// </summary>
      public OutputType OutputType { get => outputType; set => outputType = value; }
      public uint BitsPerChannel { get => bitsPerChannel; set => bitsPerChannel = value; }
      public uint HorizontalResolution { get => horizontalResolution; set => horizontalResolution = value; }
      public uint VerticalResolution { get => verticalResolution; set => verticalResolution = value; }
      public ColorSpace ColorSpace { get => colorSpace; set => colorSpace = value; }
      public TIFFConversionOptions TIFFConversionOptions { get => tiffConversionOptions; set => tiffConversionOptions = value; }
      public JPEGConversionOptions JPEGConversionOptions { get => jpegConversionOptions; set => jpegConversionOptions = value; }

      #endregion

      private OutputType outputType = OutputType.TIFF;
      private uint bitsPerChannel = 8;
      private uint horizontalResolution = 300;
      private uint verticalResolution = 300;
      private ColorSpace colorSpace = ColorSpace.RGB;
      private TIFFConversionOptions tiffConversionOptions = new TIFFConversionOptions();
      private JPEGConversionOptions jpegConversionOptions = new JPEGConversionOptions();

      #region Extra Options
      private bool overPrintPreview = false;
      private Region regionOfInterest = Region.CropBox;
      /// <summary>
      /// Both profile objects start null, and while they are null no profile is sent.
      /// </summary>
      private OutputColorProfileOptions outputColorProfileOptions;
      private  InputColorProfileOptions inputColorProfileOptions;

      private bool useColorManagement = true;
      private bool enhanceThinLines = true;
      private ResamplerUsed resamplerUsed = ResamplerUsed.Auto;
      private Smoothing smoothing = Smoothing.All;
      private bool reverseGrayscale = false;
      private bool asPrinted = false;
      private bool printAnnotations = false;
      /// <summary>
      /// When width and height are both zero, no pixel size is sent. If either is nonzero, both are
      /// passed together, so a zero in the other one still reaches the engine.
      /// </summary>
      private uint ouputWidth = 0;
      private uint outputHeight = 0;
      /// <summary>
      /// Passed unchanged to the engine's maximum band memory setting.
      /// </summary>
      private uint thresholdForBandRasterization = 300000000;
      /// <summary>
      /// The four custom edges are sent only when RegionOfInterest is CustomBox.
      /// </summary>
      private double customRegionLeft;
      private double customRegionTop;
      private double customRegionRight;
      private double customRegionBottom;
      private bool optimizeRender;
      private PDFOutputType pdfOutputType = PDFOutputType.Rasterize;
      private bool splitByLayers = false;

      public bool OverPrintPreview { get => overPrintPreview; set => overPrintPreview = value; }
      public Region RegionOfInterest { get => regionOfInterest; set => regionOfInterest = value; }
      public OutputColorProfileOptions OutputColorProfileOptions { get => outputColorProfileOptions; set => outputColorProfileOptions = value; }
      public InputColorProfileOptions InputColorProfileOptions { get => inputColorProfileOptions; set => inputColorProfileOptions = value; }
      public bool UseColorManagement { get => useColorManagement; set => useColorManagement = value; }
      public bool EnhanceThinLines { get => enhanceThinLines; set => enhanceThinLines = value; }
      public ResamplerUsed ResamplerUsed { get => resamplerUsed; set => resamplerUsed = value; }
      public bool ReverseGrayscale { get => reverseGrayscale; set => reverseGrayscale = value; }
      public bool AsPrinted { get => asPrinted; set => asPrinted = value; }
      public bool PrintAnnotations { get => printAnnotations; set => printAnnotations = value; }
      public uint OuputWidth { get => ouputWidth; set => ouputWidth = value; }
      public uint OutputHeight { get => outputHeight; set => outputHeight = value; }
      public Smoothing Smoothing { get => smoothing; set => smoothing = value; }
      public uint ThresholdForBandRasterization { get => thresholdForBandRasterization; set => thresholdForBandRasterization = value; }
      public double CustomRegionLeft { get => customRegionLeft; set => customRegionLeft = value; }
      public double CustomRegionTop { get => customRegionTop; set => customRegionTop = value; }
      public double CustomRegionRight { get => customRegionRight; set => customRegionRight = value; }
      public double CustomRegionBottom { get => customRegionBottom; set => customRegionBottom = value; }
      public bool OptimizeRender { get => optimizeRender; set => optimizeRender = value; }
      public PDFOutputType PDFOutputType { get => pdfOutputType; set => pdfOutputType = value; }
      public bool SplitByLayers { get => splitByLayers; set => splitByLayers = value; }
      #endregion  
    }
    #endregion

    #region Sample Level Options

    /// <summary>
    /// The numeric value is what the engine receives. CropBox is 0 and the rest count up to
    /// CustomBox at 6, so reordering the members changes which box is requested.
    /// </summary>
    public enum Region
   {
      CropBox = 0,
      MediaBox,
      ArtBox,
      TrimBox,
      BleedBox,
      BoundingBox,
      CustomBox
   }

   /// <summary>
   /// Bit flags sent as a ushort: Text is 1, Art is 2 by counting on from Text, Image is 4, and All
   /// is 7, the union of the three.
   /// </summary>
   public enum Smoothing
   {
      None,
      Text = 1,
      Art,
      Image = 4,
      All = 7
   }

   public enum PDFOutputType
   {
      Rasterize,
      RasterizeAndSplit,
      Split
   }
   #endregion

   #region Enums
   /// <summary>
   /// Cast by value to the engine's output code, from EPS at 0 through GIF at 7, so the order of
   /// the members matters.
   /// </summary>
   public enum OutputType 
   {
		EPS, TIFF, JPEG, BMP, PNG, RAW, PDF, GIF
   }

   /// <summary>
   /// The range check in validation depends on None being the lowest value and JPEG the highest.
   /// </summary>
   public enum TIFFCompression
   {
		None, LZW, G3, G4, JPEG
   }



	/// <summary>
	/// The explicit numbers are passed to the engine unchanged.
	/// </summary>
	public enum ColorSpace
	{
		Gray = 1, RGB = 3, RGBA = 4, CMYK = 5, LAB = 6
	}

	/// <summary>
	/// Cast by position to the engine's render intent, from Perceptual at 0 to Profile at 4.
	/// </summary>
	public enum RenderIntent
   {
		Perceptual, 
      Relative, 
      Saturation, 
      Absolute, 
      Profile
   }

   /// <summary>
   /// None is set to -1 so that Auto stays 0 and Bicubic 1 when cast to the engine code.
   /// </summary>
   public enum ResamplerUsed
   {
      None = -1, 
      Auto, 
      Bicubic
   }

   #endregion 
}
