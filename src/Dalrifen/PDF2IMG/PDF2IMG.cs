/*
 * Wraps a native page-to-image engine around a single conversion handle. The constructor starts
 * the library. LoadInput opens a PDF, or an XPS file detected by its ZIP signature, records the
 * page count and sends any stored options. The ImageConversionOptions setter checks the options,
 * correcting them in place while warnings are off, and sends them at once if a document is open.
 * The conversion methods check the page and options, free the previous page's memory, set single-
 * or multi-page mode and call the engine. Engine failures are read back from the handle and thrown
 * as PDF2IMGException. Dispose frees the page memory, then the conversion, then shuts the library
 * down.
 */
using System;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
namespace Dalrifen.PDF2IMG
{
    public partial class PDF2IMG : IDisposable
    {

        #region Sample Level Import & Export(Abs sample)

        #region Abs Sample Wrapper private Methods/Variables

        /// <summary>
        /// When false, option combinations the engine cannot handle are corrected silently. When
        /// true, they throw PDF2IMGWarningException, and conversions first count pages with missing
        /// appearances.
        /// </summary>
        private bool m_enableThrowingExceptionsForWarnings = false;
 
        /// <summary>
        /// An int because the engine reports -1 for an error. LoadInput sets it, and
        /// ReleaseConversion resets it to 0.
        /// </summary>
        private int m_numPages;
        /// <summary>
        /// Null until the property is set. Every conversion method requires it.
        /// </summary>
        private ImageConversionOptions? m_imageConversionOptions;
        private bool m_isInMemory;
        /// <summary>
        /// Passed as a ushort to the engine's multipage switch.
        /// </summary>
        private const int MULTIPAGE_DISABLE = 0;
        private const int MULTIPAGE_ENABLE = 1;
        //Pinvoke Errors 
        private const int LICENSE_ERROR_RETURNCODE = -2;
        private const int SUCCESS_RETURNCODE = 0;
        private const int ERROR_RETURNCODE = -1;

        /// <summary>
        /// Returns true only when the file exists, has at least four bytes, and starts with the ZIP
        /// signature 'P', 'K', 3, 4. Any file with that start is opened as XPS. A missing file or a
        /// shorter one returns false.
        /// </summary>
        private bool isXPSFormat(string inputPath)
        {
            bool validity = false;
            if (!File.Exists(inputPath))
            {
                return validity;
            }
            // The whole file is read, although only its first four bytes are compared.
            var fileBytes = File.ReadAllBytes(inputPath);

            char[] zipHeader = { 'P', 'K', '\x0003', '\x0004' };

            // The length test is part of the loop condition, so a file shorter than four bytes
            // never enters the loop and validity stays false. The first byte that differs breaks
            // out with false.
            for (int i = 0; i < zipHeader.Length && fileBytes.Length >= zipHeader.Length; i++)
            {
                if (fileBytes[i] == zipHeader[i])
                {
                    validity = true;
                }
                else
                {
                    validity = false;
                    break;
                }

            }

            return validity;
        }

        /// <summary>
        /// Called with no argument, it only requires options and at least one loaded page.
        /// </summary>
        private void ValidateInputOptions(uint pageNumber = 1)
        {
            if (m_imageConversionOptions == null)
            {
                throw new PDF2IMGException("Image Conversion Options must be set.");
            }

            // Pages count from 1. m_numPages comes from LoadInput. Before any document is loaded it
            // is 0, so every page number fails this check.
            if (pageNumber == 0 || pageNumber > m_numPages)
            {
                throw new PDF2IMGException("Invalid page number specified");
            }
        }

        private void ValidateAppearances(uint firstPage, uint lastPage)
        {
            // The && short-circuits, so while warnings are off the engine is never asked to count
            // missing appearances.
            if (m_enableThrowingExceptionsForWarnings && CheckForMissingAppearances(firstPage, lastPage) > 0)
            {
                throw new PDF2IMGWarningException("A Page contains annotations or form fields that cannot be rendered.");
            }
        }

        /// <summary>
        /// Always throws. It reads the engine's error text, numeric code and extended text from the
        /// handle, and name tells which setting or step failed.
        /// </summary>
        private void RetrieveLastErrorInfoAndThenThrowException(string name)
        {
            var error_string_ptr= PlatformInvoke.pdf2img_error_string(m_imageConversionPtr);
            var error_code = PlatformInvoke.pdf2img_last_error(m_imageConversionPtr);
           var extended_error_ptr = PlatformInvoke.pdf2img_get_extended_error(m_imageConversionPtr);
            throw new PDF2IMGException($"Parameter: {name}, Last Error: {error_code} : {Marshal.PtrToStringAnsi(error_string_ptr)}, Extended Error: {Marshal.PtrToStringAnsi(extended_error_ptr)}");
        }

        /// <summary>
        /// The checks run once, from top to bottom, and each one either throws a warning or changes
        /// options in place. A later correction is not checked again by an earlier rule. Trace: GIF
        /// with LAB and 1 bpc becomes RGB at the LAB check, then 8 bpc at the 1 bpc check, because
        /// the colour space is no longer Gray.
        /// </summary>
        private void ValidateImageConversionOptions(ImageConversionOptions options)
        {
            //Checks for Bmp supports only rgb and gray 
            if (options.OutputType == OutputType.BMP)
            {
                if (options.ColorSpace == ColorSpace.CMYK || options.ColorSpace == ColorSpace.RGBA)
                {
                    if (m_enableThrowingExceptionsForWarnings)
                    {
                        throw new PDF2IMGWarningException("BMP only supports RGB and gray images.");
                    }
                    else
                    {
                        options.ColorSpace = ColorSpace.RGB;
                    }
                }
            }
            //checks for Gif supports only rgb and gray
            if (options.OutputType == OutputType.GIF)
            {
                if (options.ColorSpace == ColorSpace.CMYK || options.ColorSpace == ColorSpace.RGBA)
                {
                    if (m_enableThrowingExceptionsForWarnings)
                    {
                        throw new PDF2IMGWarningException("GIF only supports RGB and gray images.");
                    }
                    else
                    {
                        options.ColorSpace = ColorSpace.RGB;
                    }
                }
            }
            //checks for Raw supports only rgb and gray
            if (options.OutputType == OutputType.RAW)
            {
                if (options.ColorSpace == ColorSpace.CMYK || options.ColorSpace == ColorSpace.RGBA)
                {
                    if (m_enableThrowingExceptionsForWarnings)
                    {
                        throw new PDF2IMGWarningException("RAW only supports RGB and gray images.");
                    }
                    else
                    {
                        options.ColorSpace = ColorSpace.RGB;
                    }
                }
            }
            //Checks for LAB supports only tiff
            if (options.ColorSpace == ColorSpace.LAB && options.OutputType != OutputType.TIFF)
            {
                if (m_enableThrowingExceptionsForWarnings)
                {
                    throw new PDF2IMGWarningException("L*a*b* color model is only supported in TIFF conversions.");
                }
                else
                {
                    options.ColorSpace = ColorSpace.RGB;
                }
            }
            //Checks for CMYK supports only tiff and jpg
            if (options.ColorSpace == ColorSpace.CMYK && (options.OutputType != OutputType.TIFF && options.OutputType != OutputType.JPEG))
            {
                if (m_enableThrowingExceptionsForWarnings)
                {
                    throw new PDF2IMGWarningException("CMYK color model is only supported in TIFF or JPG conversions.");
                }
                else
                {
                    options.ColorSpace = ColorSpace.RGB;
                }
            }


            //Checks for 1 bpc supports grayscale tiff and bmp
            if (options.BitsPerChannel == 1 && (options.ColorSpace != ColorSpace.Gray || (options.OutputType != OutputType.TIFF && options.OutputType != OutputType.BMP)))
            {
                if (m_enableThrowingExceptionsForWarnings)
                {
                    throw new PDF2IMGWarningException("1 bpc output is only supported for grayscale TIFF or BMP images.");
                }
                else
                {
                    options.BitsPerChannel = 8;
                }
            }

            
            //check for tiff if it supports G3 G4 JPEG
            if (options.TIFFConversionOptions.Compression > TIFFCompression.JPEG || options.TIFFConversionOptions.Compression < TIFFCompression.None)
            {
                throw new PDF2IMGException("Invalid TIFF Compression specified.");
            }
            //checks for G3 and G4 supports only 1 bpc and gray
            if (options.TIFFConversionOptions.Compression == TIFFCompression.G3 || options.TIFFConversionOptions.Compression == TIFFCompression.G4)
            {
                if (options.BitsPerChannel != 1 || options.ColorSpace != ColorSpace.Gray)
                {
                    if (m_enableThrowingExceptionsForWarnings)
                    {
                        throw new PDF2IMGWarningException("For G3 or G4 compression, BitsPerChannel must be 1 and ColorSpace must be Gray.");
                    }
                    else
                    {
                        options.BitsPerChannel = 1;
                        options.ColorSpace = ColorSpace.Gray;
                    }

                }
            }
        
            //checks for JPEG supports only rgb and 8 bpc
            if (options.TIFFConversionOptions.Compression == TIFFCompression.JPEG)
            {
                if (options.ColorSpace != ColorSpace.RGB || options.BitsPerChannel != 8)
                {
                    if (m_enableThrowingExceptionsForWarnings)
                    {
                        throw new PDF2IMGWarningException("For JPEG compression, BitsPerChannel must be 8 and ColorSpace must be RGB.");
                    }
                    else
                    {
                        options.ColorSpace = ColorSpace.RGB;
                        options.BitsPerChannel = 8;
                    }

                }

                
            }

            //Checks for RGBA supports TIFF or PNG
            if (options.ColorSpace == ColorSpace.RGBA) 
                {
                    if (options.OutputType != OutputType.TIFF && options.OutputType != OutputType.PNG)
                    {
                        if (m_enableThrowingExceptionsForWarnings)
                        {
                            throw new PDF2IMGWarningException("RGBA colormodel is only supported in TIFF or PNG.");
                        }
                        else
                        {
                            options.OutputType = OutputType.PNG;
                        }

                    }

                }

            //Checks for Bicubic Resampler cannot not be used with 1 bpc
            if (options.BitsPerChannel == 1 && options.ResamplerUsed == ResamplerUsed.Bicubic)
            {
                if (m_enableThrowingExceptionsForWarnings)
                {
                    throw new PDF2IMGWarningException("The Bicubic Resampler cannot be used for 1 bpc output.");
                }
                else
                {
                    options.ResamplerUsed = ResamplerUsed.Auto;
                }
            }


            
        }

        /// <summary>
        /// Sends every option to the open handle in a fixed order. The first failure throws and
        /// leaves the earlier settings already applied. Callers call it only when both the options
        /// and the handle exist, and each enum is cast to the engine's code by its numeric value.
        /// </summary>
        private void SetNativeImageConversionOptions()
        {


            if (PlatformInvoke.pdf2img_set_output_type(m_imageConversionPtr, (PlatformInvoke.OutputTypeCode)m_imageConversionOptions.OutputType) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Output Type");
            }

            if (PlatformInvoke.pdf2img_set_horiz_res(m_imageConversionPtr, m_imageConversionOptions.HorizontalResolution) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Horizontal Resolution");
            }

            if (PlatformInvoke.pdf2img_set_vert_res(m_imageConversionPtr, m_imageConversionOptions.VerticalResolution) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Vertical Resolution");
            }

            // The error label names only the width, but the call carries both sizes.
            if (m_imageConversionOptions.OuputWidth != 0 || m_imageConversionOptions.OutputHeight != 0)
            {
                if (PlatformInvoke.pdf2img_set_size_pixels(m_imageConversionPtr, m_imageConversionOptions.OuputWidth, m_imageConversionOptions.OutputHeight) != SUCCESS_RETURNCODE)
                    {
                       RetrieveLastErrorInfoAndThenThrowException("Output Width");
                    }
            }

            if (PlatformInvoke.pdf2img_set_colorspace(m_imageConversionPtr, (PlatformInvoke.ColorSpaceCode)m_imageConversionOptions.ColorSpace) != SUCCESS_RETURNCODE)
            {
               RetrieveLastErrorInfoAndThenThrowException("Color Space");
            }

            if (PlatformInvoke.pdf2img_setasprinted(m_imageConversionPtr, m_imageConversionOptions.AsPrinted ? 1 : 0) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("As Printed");
            }

            if (PlatformInvoke.pdf2img_set_printannot(m_imageConversionPtr, m_imageConversionOptions.PrintAnnotations ? 1 : 0) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Print Annotations");
            }

            if (PlatformInvoke.pdf2img_set_enhance_thin_lines(m_imageConversionPtr, m_imageConversionOptions.EnhanceThinLines ? 1 : 0) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Enhance Thin Lines");
            }

            if (PlatformInvoke.pdf2img_set_OPP(m_imageConversionPtr, m_imageConversionOptions.OverPrintPreview ? 1 : 0) != SUCCESS_RETURNCODE)
            {
               RetrieveLastErrorInfoAndThenThrowException("OverPrint Preview");
            }

            if (PlatformInvoke.pdf2img_set_bpc(m_imageConversionPtr, m_imageConversionOptions.BitsPerChannel) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Bits Per Channel");
            }

            // The && short-circuits, so at most one quality call is made: JPEG output uses
            // JPEGConversionOptions.Quality, TIFF output uses the TIFF JPGQuality, and other types
            // send none.
            if ((m_imageConversionOptions.OutputType == OutputType.JPEG && PlatformInvoke.pdf2img_set_quality(m_imageConversionPtr, m_imageConversionOptions.JPEGConversionOptions.Quality) != SUCCESS_RETURNCODE) ||
               (m_imageConversionOptions.OutputType == OutputType.TIFF && PlatformInvoke.pdf2img_set_quality(m_imageConversionPtr, m_imageConversionOptions.TIFFConversionOptions.JPGQuality) != SUCCESS_RETURNCODE))
            {
                RetrieveLastErrorInfoAndThenThrowException("JPEG Quality");
            }

            if (PlatformInvoke.pdf2img_set_max_band_memory(m_imageConversionPtr, m_imageConversionOptions.ThresholdForBandRasterization) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Threshold for Band Rasterization");
            }

            // The colour profiles are sent before compression, region and render intent.
            SetInputColorProfileOptions();
            SetOutputColorProfileOptions();

            if ((m_imageConversionOptions.OutputType == OutputType.TIFF) && (PlatformInvoke.pdf2img_set_compression(m_imageConversionPtr, (PlatformInvoke.CompressionCode)m_imageConversionOptions.TIFFConversionOptions.Compression) != SUCCESS_RETURNCODE))
            {
                RetrieveLastErrorInfoAndThenThrowException("TIFF Compression");
            }


            if (PlatformInvoke.pdf2img_set_output_region(m_imageConversionPtr, (PlatformInvoke.PDFRegionCode)m_imageConversionOptions.RegionOfInterest) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Region of Interest");
            }

            
            // The custom edges are sent only after the region is set to CustomBox.
            if (m_imageConversionOptions.RegionOfInterest == Region.CustomBox && (PlatformInvoke.pdf2img_set_custom_region(m_imageConversionPtr, m_imageConversionOptions.CustomRegionLeft, m_imageConversionOptions.CustomRegionTop, m_imageConversionOptions.CustomRegionRight, m_imageConversionOptions.CustomRegionBottom) != SUCCESS_RETURNCODE))
            {
                RetrieveLastErrorInfoAndThenThrowException("Custom Region");
            }

            if (m_imageConversionOptions.OutputColorProfileOptions != null && (PlatformInvoke.pdf2img_set_render_intent(m_imageConversionPtr, (PlatformInvoke.RenderIntent)m_imageConversionOptions.OutputColorProfileOptions.RenderIntent) != SUCCESS_RETURNCODE))
            {
                RetrieveLastErrorInfoAndThenThrowException("Render Intent");
            }

            if (PlatformInvoke.pdf2img_set_resampler(m_imageConversionPtr, (PlatformInvoke.ResamplerCode)m_imageConversionOptions.ResamplerUsed) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Resampler used");
            }

            if (PlatformInvoke.pdf2img_set_smoothing(m_imageConversionPtr, (ushort)m_imageConversionOptions.Smoothing) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Smoothing");
            }

            if (PlatformInvoke.pdf2img_set_colormanagement(m_imageConversionPtr, (ushort)(m_imageConversionOptions.UseColorManagement ? 1 : 0)) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Use Color Management");
            }

            if (PlatformInvoke.pdf2img_set_reverse(m_imageConversionPtr, (ushort)(m_imageConversionOptions.ReverseGrayscale ? 1 : 0)) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Reverse Grayscale");
            }

            if (PlatformInvoke.pdf2img_set_optimizerender(m_imageConversionPtr, (ushort)(m_imageConversionOptions.OptimizeRender ? 1 : 0)) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Optimize Render");
            }

            if ((m_imageConversionOptions.OutputType == OutputType.TIFF) && (PlatformInvoke.pdf2img_set_blackisone(m_imageConversionPtr, (ushort)(m_imageConversionOptions.TIFFConversionOptions.BlackIsOne ? 1 : 0)) != SUCCESS_RETURNCODE))
            {
                RetrieveLastErrorInfoAndThenThrowException("TIFF Black Is One");
            }

            // The engine checks the combined settings here. PDF output type and layer splitting
            // are sent after this check.
            if (PlatformInvoke.pdf2img_verify_options(m_imageConversionPtr) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Verify options");
            }

            if (PlatformInvoke.pdf2img_set_pdf_output_type(m_imageConversionPtr, (PlatformInvoke.PDFOutputType)m_imageConversionOptions.PDFOutputType) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("PDF Output Type");
            }

            if (PlatformInvoke.pdf2img_set_split_layers(m_imageConversionPtr, (ushort)(m_imageConversionOptions.SplitByLayers ? 1 : 0)) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Split By Layers");
            }

        }

        /// <summary>
        /// The flag is sent as MULTIPAGE_ENABLE or MULTIPAGE_DISABLE, that is 1 or 0.
        /// </summary>
        private void EnableMultiPage(bool onOff)
        {
            if (PlatformInvoke.pdf2img_set_multipage(m_imageConversionPtr, (ushort)(onOff ? MULTIPAGE_ENABLE : MULTIPAGE_DISABLE)) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Multipage");
            }
        }

        /// <summary>
        /// Does nothing when no document is loaded, so Dispose and the conversion methods can call
        /// it at any time.
        /// </summary>
        private void ReleasePageMemory()
        {
            if (m_imageConversionPtr != nint.Zero && PlatformInvoke.pdf2img_release_pagemem(m_imageConversionPtr) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Release Page Memory");
            }
        }

        /// <summary>
        /// If the engine fails to destroy the handle, it throws before the fields are cleared, so
        /// the handle and page count stay as they were.
        /// </summary>
        private void ReleaseConversion()
        {
            if (m_imageConversionPtr == nint.Zero)
            {
                return;
            }
            if (PlatformInvoke.pdf2img_destroy_conversion(m_imageConversionPtr) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Release Conversion");
            }
            m_imageConversionPtr = nint.Zero;
            // A zero page count makes ValidateInputOptions reject every page until the next
            // successful LoadInput.
            m_numPages = 0;
        }

        /// <summary>
        /// Nothing is sent when no input profile object is attached.
        /// </summary>
        private void SetInputColorProfileOptions()
        {
            var profile = m_imageConversionOptions.InputColorProfileOptions;
            if (profile != null)
            {
                SetColorProfile("Input Color Profile", profile.Path, profile.Buffer, profile.Description, profile.OutputIntent,
                    PlatformInvoke.pdf2img_set_input_color_profile_from_buffer, PlatformInvoke.pdf2img_set_input_color_profile_from_description, PlatformInvoke.pdf2img_set_input_color_profile_from_output_intent);
            }
        }

        /// <summary>
        /// Uses the engine's output-profile calls, where the input side uses its input-profile
        /// calls.
        /// </summary>
        private void SetOutputColorProfileOptions()
        {
            var profile = m_imageConversionOptions.OutputColorProfileOptions;
            if (profile != null)
            {
                SetColorProfile("Output Color Profile", profile.Path, profile.Buffer, profile.Description, profile.OutputIntent,
                    PlatformInvoke.pdf2img_set_color_profile_from_buffer, PlatformInvoke.pdf2img_set_color_profile_from_description, PlatformInvoke.pdf2img_set_color_profile_from_output_intent);
            }
        }

        /// <summary>
        /// Sends the one profile source that is set: the file at path or the buffer as bytes, else the
        /// description, else the output intent. Nothing is sent when no source is set.
        /// </summary>
        private void SetColorProfile(string name, string path, byte[]? buffer, string? description, string? outputIntent,
            Func<nint, nint, int, int> fromBuffer, Func<nint, string, int> fromDescription, Func<nint, string, int> fromOutputIntent)
        {
            var returnCode = SUCCESS_RETURNCODE;
            if (!String.IsNullOrEmpty(path))
            {
                // The file's bytes replace any buffer argument, so a path takes the buffer route.
                buffer = File.ReadAllBytes(path);
            }
            if (buffer != null)
            {
                // Pinned so the garbage collector cannot move the array while the engine reads it
                // through the raw pointer.
                var pinnedBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try
                {
                    returnCode = fromBuffer(m_imageConversionPtr, pinnedBuffer.AddrOfPinnedObject(), buffer.Length);
                }
                finally
                {
                    // Freed in finally so the pin is released even if the native call throws.
                    pinnedBuffer.Free();
                }
            }
            else if (!String.IsNullOrEmpty(description))
            {
                returnCode = fromDescription(m_imageConversionPtr, description);
            }
            else if (!String.IsNullOrEmpty(outputIntent))
            {
                returnCode = fromOutputIntent(m_imageConversionPtr, outputIntent);
            }
            if (returnCode != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException(name);
            }
        }
        #endregion
        #region Wrapper Properties
        /// <summary>
        /// Read by the validation and conversion methods each time they run, so changing it affects
        /// the next call.
        /// </summary>
        public bool EnableThrowingExceptionsForWarnings { get => m_enableThrowingExceptionsForWarnings; set => m_enableThrowingExceptionsForWarnings = value; }

        /// <summary>
        /// The options are validated, and corrected in place while warnings are off, before they are
        /// kept. With a document loaded they reach the engine at once; otherwise LoadInput sends them.
        /// </summary>
        public ImageConversionOptions? ImageConversionOptions
        {
            get => m_imageConversionOptions;
            set
            {
                // A null value throws NullReferenceException here, before anything is stored. A
                // warning exception also leaves the previous options in place. With warnings off,
                // corrections change the caller's own object.
                ValidateImageConversionOptions(value);
                m_imageConversionOptions = value;
                if (m_imageConversionPtr != nint.Zero)
                {
                    SetNativeImageConversionOptions();
                }
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Zero while no document is open. LoadInput sets it, and ReleaseConversion sets it back to
        /// zero.
        /// </summary>
        private nint m_imageConversionPtr;

        /// <summary>
        /// Initialises the engine. An engine without a licence refuses to start.
        /// </summary>
        public PDF2IMG()
        {
            var initParams = new PlatformInvoke.PDF2IMGInitParams();
            // The engine receives the struct's own size in its size field.
            initParams.size = Marshal.SizeOf<PlatformInvoke.PDF2IMGInitParams>();
            var returnCode = PlatformInvoke.pdf2img_init_ex(ref initParams);
            if (returnCode == LICENSE_ERROR_RETURNCODE)
            {
                throw new PDF2IMGException("The PDF2IMG library is not licensed.");
            }
            if (returnCode != SUCCESS_RETURNCODE)
            {
                // No conversion handle exists yet, so the error details are read through a zero
                // handle.
                RetrieveLastErrorInfoAndThenThrowException("Initializing PDF2IMG Library");
            }
        }

        /// <summary>
        /// The steps run in order, and a throw from an earlier step skips the later ones, including
        /// library termination.
        /// </summary>
        public virtual void Dispose()
        {
            ReleasePageMemory();
            ReleaseConversion();
            if (PlatformInvoke.pdf2img_term() != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Terminating PDF2IMG Library");
            }
        }
        /// <summary>
        /// Any earlier document is released first. The password is passed only on the PDF path, and
        /// an XPS file opens without it. Returns the page count.
        /// </summary>
        public uint LoadInput(string inputPath, string? userPassword = null)
        {
            ReleaseConversion();
           
            if (isXPSFormat(inputPath))
            {
                m_imageConversionPtr = PlatformInvoke.pdf2img_new_xps_conversion(inputPath);
            }
            else
            {
                m_imageConversionPtr = PlatformInvoke.pdf2img_new_conversion_with_password(inputPath, userPassword);
            }

            
            
            // A nonzero handle with an error left on it also counts as a failed load. The handle
            // then stays stored while the page count is 0, so later conversions are rejected.
            if (m_imageConversionPtr == nint.Zero || PlatformInvoke.pdf2img_last_error(m_imageConversionPtr) != SUCCESS_RETURNCODE)
            {
                throw new PDF2IMGException("Error loading the document.");
            }

            m_numPages = PlatformInvoke.pdf2img_get_num_pages(m_imageConversionPtr);

            // Only -1 is treated as an error here.
            if (m_numPages == ERROR_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Number of Pages");
            }
            // Options set before loading are sent now, because the setter could not send them
            // without a handle.
            if (m_imageConversionOptions != null)
            {
                SetNativeImageConversionOptions();
            }

            return (uint)m_numPages;

        }

        /// <summary>
        /// Frees the previous page's memory and switches multipage off before writing a single page
        /// to outputPath.
        /// </summary>
        public void ConvertPageToImage(uint pageNumber, string outputPath)
        {
            ValidateInputOptions(pageNumber);
            // Counts missing appearances only while warnings are on.
            ValidateAppearances(pageNumber, pageNumber);

            ReleasePageMemory();
            EnableMultiPage(false);
            if (PlatformInvoke.pdf2img_convert_page(m_imageConversionPtr, pageNumber, outputPath) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException($"Converting Page: {pageNumber}");
            }
        }

        /// <summary>
        /// Writes every page, from 1 to the page count, into one TIFF at outputPath, between start
        /// and end multipage calls.
        /// </summary>
        public void ConvertAllPagesToTIFFImage(string outputPath)
        {
            ValidateInputOptions();
            ValidateAppearances(1, (uint)m_numPages);

            ReleasePageMemory();
            // With warnings off, the options object is switched to TIFF and sent again, so the engine
            // also gets the TIFF settings.
            if (m_imageConversionOptions.OutputType != OutputType.TIFF)
            {
                if (m_enableThrowingExceptionsForWarnings)
                {
                    throw new PDF2IMGWarningException("Output Type must be TIFF.");
                }
                // This changes the caller's options object for good, so later single-page
                // conversions also produce TIFF.
                m_imageConversionOptions.OutputType = OutputType.TIFF;
                SetNativeImageConversionOptions();
            }

            EnableMultiPage(true);

            if (PlatformInvoke.pdf2img_start_multipage(m_imageConversionPtr, outputPath) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Start Multipage");
            }

            try {
                // A failing page stops the loop, and the finally block still ends the multipage
                // file.
                for (uint pageNum = 1; pageNum <= m_numPages; pageNum++)
               {
                  if (PlatformInvoke.pdf2img_convert_page(m_imageConversionPtr, pageNum, outputPath) != SUCCESS_RETURNCODE)
                  {
                     RetrieveLastErrorInfoAndThenThrowException($"Converting Page: {pageNum}");
                  }
               }

            }
            finally
            {
                // If ending fails while a page error is already being thrown, this new exception
                // replaces the page error.
                if(PlatformInvoke.pdf2img_end_multipage(m_imageConversionPtr) != SUCCESS_RETURNCODE)
                {
                    RetrieveLastErrorInfoAndThenThrowException("End Multipage");
                }
            }
        }
        /// <summary>
        /// The page number is not checked here, so an invalid page is reported only by the engine's
        /// error details.
        /// </summary>
        public void GetPageBoxWithWhiteSpaceRemoved(uint pageNum, out double left, out double top, out double right, out double bottom)
        {
            if (PlatformInvoke.pdf2img_get_region_remove_white_margins(m_imageConversionPtr, pageNum, out left, out top, out right, out bottom) != SUCCESS_RETURNCODE)
            {
                RetrieveLastErrorInfoAndThenThrowException("Getting pagebox with whitespace removed");
            }
        }

        /* Function Checks for Form or Annotations without appearance streams 
         * 
         * 
         * Args: firstPage [In ] - First page in range
         *       lastPage [In ] - Lastpage in range
         *       
         * Returns :
         *       count of pages containing Form or Annotations without appearance streams.
         */
        public uint CheckForMissingAppearances(uint firstPage,uint lastPage)
        {
            // The page numbers are cast to int for the native call. A negative count means the
            // engine reported an error.
            var count = PlatformInvoke.pdf2img_check_for_missing_appearances(m_imageConversionPtr, (int)firstPage, (int)lastPage);

            if (count < 0)
            {
               RetrieveLastErrorInfoAndThenThrowException("Check for missing appearances");
            }

            return (uint)count;

        }
       
        /// <summary>
        /// The engine's -1 means an invalid page number and -2 an invalid conversion object, and
        /// each maps to its own error label. Any other value is returned unchanged.
        /// </summary>
        public float GetPageWidth(uint pageNumber) 
        {
            var getPageWidthReturnVal = PlatformInvoke.pdf2img_get_page_width(m_imageConversionPtr, pageNumber);
            if (getPageWidthReturnVal == ERROR_RETURNCODE)
            { RetrieveLastErrorInfoAndThenThrowException("Page number invalid"); }
            if (getPageWidthReturnVal == -2)
            { RetrieveLastErrorInfoAndThenThrowException("ImageConversion object invalid"); }
            return getPageWidthReturnVal;
        }

        /// <summary>
        /// Uses the same two error codes as GetPageWidth.
        /// </summary>
        public float GetPageHeight(uint pageNumber)
        {
            var getPageHeightReturnVal = PlatformInvoke.pdf2img_get_page_height(m_imageConversionPtr, pageNumber);
            if (getPageHeightReturnVal == ERROR_RETURNCODE)
            { RetrieveLastErrorInfoAndThenThrowException("Page number invalid"); }
            if (getPageHeightReturnVal == -2)
            { RetrieveLastErrorInfoAndThenThrowException("ImageConversion object invalid"); }
            return getPageHeightReturnVal;

        }

    }
}
