/*
 * Imports the native pdf2imglib library's conversion API for PDF and XPS input, taken from a file
 * path or from memory. Every import uses the Cdecl convention with SetLastError set. Most calls
 * take as their first argument the IntPtr handle returned by pdf2img_new_conversion_with_password,
 * pdf2img_new_xps_conversion or pdf2img_new_memconversion. The nested enums supply the integer
 * codes the option setters pass by value. PDF2IMGInitParams is the block passed by reference to
 * pdf2img_init_ex.
 */
using System;
using System.Runtime.InteropServices;

internal class PlatformInvoke
{
    /// <summary>
    /// Shared by every DllImport below. The runtime resolves the library on the first call to any
    /// of these functions, not at type load. A missing library surfaces then as
    /// DllNotFoundException, and a missing export as EntryPointNotFoundException.
    /// </summary>
    public const string PDF2IMG_DLL_NAME = "pdf2imglib.dll";

    /// <summary>
    /// The struct is passed by ref, so the native side receives a pointer to a marshalled copy of
    /// it. SetLastError makes the runtime capture the OS error after the call, so
    /// Marshal.GetLastWin32Error can read it.
    /// </summary>
    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_init_ex(ref PDF2IMGInitParams pinitParams);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_term();

    /// <summary>
    /// Both strings are marshalled with the DllImport default CharSet, since none is given here.
    /// The returned IntPtr is the conversion handle that the calls below take as IC.
    /// </summary>
    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern IntPtr pdf2img_new_conversion_with_password(string inPDFPath, string password);

    /// <summary>
    /// Takes the same handle returned by the pdf2img_new_* functions.
    /// </summary>
    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_destroy_conversion(IntPtr IC);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern IntPtr pdf2img_new_xps_conversion(string inXPSPath);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_get_num_pages(IntPtr IC);

    /// <summary>
    /// Members without an explicit value count up from the previous one. EPSoutput is 0, TIFFoutput
    /// is 1, and so on up to GIFoutput at 7. These integers are passed unchanged as the enum's int
    /// underlying type.
    /// </summary>
    public enum OutputTypeCode
    {
        EPSoutput = 0,
        TIFFoutput,
        JPEGoutput,
        BMPoutput,
        PNGoutput,
        RAWoutput,
        PDFoutput,
        GIFoutput
    }

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_output_type(IntPtr IC, OutputTypeCode oCode);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_horiz_res(IntPtr IC, uint hRes);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_vert_res(IntPtr IC, uint vRes);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_size_pixels(IntPtr IC, uint hPixels, uint vPixels);

    /// <summary>
    /// These values are explicit and not consecutive: there is no member with value 2. Casting any
    /// other integer to this enum still compiles and is passed through unchanged.
    /// </summary>
    public enum ColorSpaceCode
    {
        Graycolor = 1,
        RGBcolor = 3,
        RGBAcolor = 4,
        CMYKcolor = 5,
        LABcolor = 6
    }

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_colorspace(IntPtr IC, ColorSpaceCode csCode);

    /// <summary>
    /// These four setters take a 32-bit int flag. The smoothing, colour-management, reverse,
    /// black-is-one, multipage, optimize-render and split-layer setters further down take a 16-bit
    /// ushort instead.
    /// </summary>
    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_setasprinted(IntPtr IC, int newVal);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_printannot(IntPtr IC, int newVal);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_enhance_thin_lines(IntPtr IC, int newVal);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_OPP(IntPtr IC, int newVal);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_bpc(IntPtr IC, uint bpc);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_quality(IntPtr IC, uint quality);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_max_band_memory(IntPtr IC, uint newVal);

    /// <summary>
    /// The page range is given as signed ints here, while pdf2img_convert_page and the page-size
    /// queries take a uint page number.
    /// </summary>
    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_check_for_missing_appearances(IntPtr IC, int firstPage, int lastPage);

    /// <summary>
    /// NOcompression is 0, and the others follow as 1 through 4.
    /// </summary>
    public enum CompressionCode
    {
        NOcompression = 0,
        LZWcompression,
        G3compression,
        G4compression,
        JPGcompression
    }

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_compression(IntPtr IC, CompressionCode cmCode);

    /// <summary>
    /// CROPbox is 0 and CUSTOMbox is 6.
    /// </summary>
    public enum PDFRegionCode
    {
        CROPbox = 0,
        MEDIAbox,
        ARTbox,
        TRIMbox,
        BLEEDbox,
        BOUNDINGbox,
        CUSTOMbox
    }

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_output_region(IntPtr IC, PDFRegionCode rCode);

    /// <summary>
    /// The four edges are passed as doubles in that order: left, top, right, bottom.
    /// </summary>
    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_custom_region(IntPtr IC, double left, double top, double right, double bottom);

    /// <summary>
    /// PerceptualIntent is 0, and useGStateIntent is 5.
    /// </summary>
    public enum RenderIntent
    {
        PerceptualIntent = 0,
        RelativeColorimetric,
        SaturationIntent,
        AbsoluteColorimetric,
        SourceProfileIntent,
        useGStateIntent
    }

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_render_intent(IntPtr IC, RenderIntent riCode);

    /// <summary>
    /// Starts at -1, so AutoResampler is 0 and BicubicResampler is 1. A default-initialised
    /// ResamplerCode is therefore AutoResampler, not NoResampler.
    /// </summary>
    public enum ResamplerCode
    {
        NoResampler = -1,
        AutoResampler,
        BicubicResampler
    }

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_resampler(IntPtr IC, ResamplerCode rsCode);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_smoothing(IntPtr IC, ushort Smoothing);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_colormanagement(IntPtr IC, ushort managecolors);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_reverse(IntPtr IC, ushort reverse);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_blackisone(IntPtr IC, ushort blackisone);

    /// <summary>
    /// The output path is marshalled as a string with the default CharSet.
    /// </summary>
    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_convert_page(IntPtr IC, uint pageNum, string outputPath);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_start_multipage(IntPtr IC, string imageName);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_end_multipage(IntPtr IC);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_multipage(IntPtr IC, ushort multipage);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_xps_save_pdf(IntPtr IC, string outputPath);

    /// <summary>
    /// memBuf is passed as a raw pointer with no marshalling. The caller must supply unmanaged or
    /// pinned memory of at least bufCapacity bytes that stays valid for the duration of the call.
    /// pdf2img_get_pagememsize returns an int, so it must be converted to uint before being passed
    /// as bufCapacity.
    /// </summary>
    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_get_pagemem(IntPtr IC, IntPtr memBuf, uint bufCapacity);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_get_pagememsize(IntPtr IC);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_release_pagemem(IntPtr IC);

    /// <summary>
    /// Only the pointer and the byte count cross the boundary. The PDF bytes must already sit in
    /// unmanaged or pinned memory when this is called.
    /// </summary>
    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern IntPtr pdf2img_new_memconversion(IntPtr inPDFMem, uint numBytes);

    /// <summary>
    /// Declared as returning IntPtr rather than string, so the marshaller neither converts nor
    /// frees the native buffer. The caller reads it, for example with Marshal.PtrToStringAnsi, and
    /// must not free it from managed code.
    /// </summary>
    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern IntPtr pdf2img_error_string(IntPtr IC);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_last_error(IntPtr IC);

    /// <summary>
    /// Also returns a raw pointer for the caller to read, with the same ownership as
    /// pdf2img_error_string.
    /// </summary>
    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern IntPtr pdf2img_get_extended_error(IntPtr IC);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_verify_options(IntPtr IC);

    /// <summary>
    /// The profile data is passed as a raw pointer plus a signed int size. As with the page buffer,
    /// the bytes must be in unmanaged or pinned memory for the duration of the call.
    /// </summary>
    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_input_color_profile_from_buffer(IntPtr IC, IntPtr data, int dataSize);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_input_color_profile_from_description(IntPtr IC, string description);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_input_color_profile_from_output_intent(IntPtr IC, string description);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_color_profile_from_buffer(IntPtr IC, IntPtr data, int dataSize);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_color_profile_from_description(IntPtr IC, string description);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_color_profile_from_output_intent(IntPtr IC, string description);

    /// <summary>
    /// The return value is a 32-bit float, unlike the int status codes returned by the setters.
    /// </summary>
    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern float pdf2img_get_page_width(IntPtr IC, uint pageNumber);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern float pdf2img_get_page_height(IntPtr IC, uint pageNumber);

    /// <summary>
    /// The four edges come back through out parameters, and the int return is separate from them.
    /// Because they are out, the marshaller copies the native values back after the call whatever
    /// that call returned.
    /// </summary>
    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_get_region_remove_white_margins(IntPtr iC, uint pageNum,
        out double left, out double top, out double right, out double bottom);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_optimizerender(IntPtr IC, ushort optimizeRender);

    /// <summary>
    /// Values are explicit: Rasterize is 0, RasterizeAndSplit is 1 and Split is 2.
    /// </summary>
    public enum PDFOutputType
    {
        Rasterize = 0,
        RasterizeAndSplit = 1,
        Split = 2
    }

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_pdf_output_type(IntPtr IC, PDFOutputType pdfOutputType);

    [DllImport(PDF2IMG_DLL_NAME, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern int pdf2img_set_split_layers(IntPtr IC, ushort splitByLayers);


    /// <summary>
    /// The struct has no StructLayout attribute, so it uses the C# default of sequential layout.
    /// The field order here therefore fixes the native field offsets.
    /// </summary>
    public struct PDF2IMGInitParams
    {
        /// <summary>
        /// The struct's size as a plain int. This code does not fill it in; it is whatever the
        /// caller stores before the call.
        /// </summary>
        public int size;
        /// <summary>
        /// A raw pointer to the font directory list. The caller allocates the list and keeps it
        /// alive across the pdf2img_init_ex call.
        /// </summary>
        public IntPtr fontDirList;
        /// <summary>
        /// The entry count for fontDirList, as an unsigned 32-bit value.
        /// </summary>
        public uint fontListLen;
        /// <summary>
        /// Marshalled as a single byte instead of the default 4-byte Win32 BOOL. Removing this
        /// attribute would change the struct's size and shift ignoreCurrentDirectory's offset.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool ignoreSysFonts;
        /// <summary>
        /// Also marshalled as one byte, keeping the two flags adjacent, as with ignoreSysFonts.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool ignoreCurrentDirectory;
    }
}
