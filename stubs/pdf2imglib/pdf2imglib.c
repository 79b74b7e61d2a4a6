/*
 * Stand-in for the native engine pdf2imglib, which can't be had here. It is written from the calls that
 * the wrapper makes (src/PlatformInvoke.cs, src/Dalrifen/PDF2IMG) and exports just those, plus
 * pdf2img_standin_set_licensed for tests. It hands on to mupdf (PDF and XPS, rendering, PDF output),
 * libtiff, libjpeg, giflib and lcms2; BMP, RAW and EPS it writes itself. It answers as an engine with
 * no licence: pdf2img_init_ex returns -2 until a test's own call pdf2img_standin_set_licensed(1).
 */
#define _GNU_SOURCE
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <math.h>
#include <mupdf/fitz.h>
#include <mupdf/pdf.h>
#include <tiffio.h>
#include <jpeglib.h>
#include <gif_lib.h>
#include <lcms2.h>

#define EXPORT __attribute__((visibility("default")))

enum { EPS, TIF, JPG, BMP, PNG, RAW, PDF, GIF };        /* output types */
enum { GRAY = 1, RGB = 3, RGBA = 4, CMYK = 5, LAB = 6 }; /* colour spaces */
enum { CROP, MEDIA, ART, TRIM, BLEED, BOUNDING, CUSTOM }; /* regions */
enum { SPLIT = 2 };                                      /* PDF output type that copies the page */

typedef struct { int code; char text[512], extended[512]; } error_info;

typedef struct {
	int size;
	const void *font_dirs;
	unsigned font_dirs_length;
	unsigned char ignore_system_fonts, ignore_current_directory;
} init_params;

typedef struct {
	fz_document *doc;
	pdf_document *pdf;
	int pages;
	error_info error;
	int type, cs, as_printed, print_annots, thin_lines, opp, compression, region, intent, resampler, pdf_type;
	unsigned hres, vres, width, height, bpc, quality, band_memory;
	unsigned short smoothing, manage, reverse, black_is_one, multipage, optimize, split_layers;
	double left, top, right, bottom;
	cmsHPROFILE in_profile, out_profile;
	TIFF *tiff;
} conversion;

static fz_context *ctx;
static int inits, licensed;
static error_info engine_error;

EXPORT void pdf2img_standin_set_licensed(int value) { licensed = value; }

/* Keeps the error on the conversion, or on the engine when there is none, and returns -1. */
static int fail(conversion *c, const char *extended, const char *format, ...)
{
	error_info *e = c ? &c->error : &engine_error;
	va_list args;
	va_start(args, format);
	vsnprintf(e->text, sizeof e->text, format, args);
	va_end(args);
	snprintf(e->extended, sizeof e->extended, "%s", extended ? extended : "");
	return e->code = -1;
}

static int done(conversion *c)
{
	c->error = (error_info){ 0 };
	return 0;
}

EXPORT const char *pdf2img_error_string(conversion *c) { return c ? c->error.text : engine_error.text; }
EXPORT int pdf2img_last_error(conversion *c) { return c ? c->error.code : engine_error.code; }
EXPORT const char *pdf2img_get_extended_error(conversion *c) { return c ? c->error.extended : engine_error.extended; }

EXPORT int pdf2img_init_ex(init_params *params)
{
	if (!params || params->size != (int)sizeof *params)
		return fail(NULL, NULL, "pdf2img_init_ex: size %d is not the engine's %d", params ? params->size : 0, (int)sizeof *params);
	if (!licensed)
	{
		fail(NULL, NULL, "pdf2img_init_ex: no licence is installed");
		return engine_error.code = -2;
	}
	if (!ctx && (ctx = fz_new_context(NULL, NULL, FZ_STORE_DEFAULT)))
		fz_register_document_handlers(ctx);
	if (!ctx)
		return fail(NULL, NULL, "pdf2img_init_ex: cannot start the renderer");
	inits++;
	engine_error = (error_info){ 0 };
	return 0;
}

EXPORT int pdf2img_term(void)
{
	if (!inits)
		return fail(NULL, NULL, "pdf2img_term: the engine is not initialised");
	if (!--inits)
	{
		fz_drop_context(ctx);
		ctx = NULL;
	}
	return 0;
}

static conversion *open_document(const char *path, const char *magic, const char *password)
{
	conversion *c;
	fz_stream *stream = NULL;
	fz_var(stream);
	if (!ctx)
	{
		fail(NULL, NULL, "the engine is not initialised");
		return NULL;
	}
	c = calloc(1, sizeof *c);
	c->type = TIF, c->cs = RGB, c->hres = c->vres = 300, c->bpc = 8, c->quality = 75, c->compression = 1;
	c->smoothing = 7, c->manage = 1, c->thin_lines = 1, c->band_memory = 300000000;
	fz_try(ctx)
	{
		stream = fz_open_file(ctx, path);
		c->doc = fz_open_document_with_stream(ctx, magic, stream);
		c->pdf = pdf_document_from_fz_document(ctx, c->doc);
		if (c->pdf && pdf_needs_password(ctx, c->pdf) && !pdf_authenticate_password(ctx, c->pdf, password ? password : ""))
			fz_throw(ctx, FZ_ERROR_GENERIC, password ? "the password is wrong" : "the document needs a password");
		if ((c->pages = fz_count_pages(ctx, c->doc)) < 1)
			fz_throw(ctx, FZ_ERROR_GENERIC, "the document has no pages");
	}
	fz_always(ctx)
		fz_drop_stream(ctx, stream);
	fz_catch(ctx)
	{
		fail(NULL, fz_caught_message(ctx), "cannot open %s", path);
		fz_drop_document(ctx, c->doc);
		free(c);
		return NULL;
	}
	return c;
}

EXPORT conversion *pdf2img_new_conversion_with_password(const char *path, const char *password)
{
	return open_document(path, "application/pdf", password);
}

EXPORT conversion *pdf2img_new_xps_conversion(const char *path)
{
	return open_document(path, "application/vnd.ms-xpsdocument", NULL);
}

EXPORT int pdf2img_get_num_pages(conversion *c)
{
	return c ? c->pages : fail(NULL, NULL, "pdf2img_get_num_pages: no conversion");
}

EXPORT int pdf2img_destroy_conversion(conversion *c)
{
	if (!c)
		return fail(NULL, NULL, "pdf2img_destroy_conversion: no conversion");
	if (c->tiff)
		TIFFClose(c->tiff);
	if (c->in_profile)
		cmsCloseProfile(c->in_profile);
	if (c->out_profile)
		cmsCloseProfile(c->out_profile);
	fz_drop_document(ctx, c->doc);
	free(c);
	return 0;
}

static int bad_page(conversion *c, unsigned number, const char *function)
{
	return number < 1 || number > (unsigned)c->pages ? fail(c, NULL, "%s: page %u is not in 1..%d", function, number, c->pages) : 0;
}

EXPORT int pdf2img_release_pagemem(conversion *c)
{
	return c ? done(c) : fail(NULL, NULL, "pdf2img_release_pagemem: no conversion");
}

#define SETTER(name, type, field, valid) \
	EXPORT int pdf2img_##name(conversion *c, type v) \
	{ \
		if (!c) \
			return fail(NULL, NULL, "pdf2img_" #name ": no conversion"); \
		if (!(valid)) \
			return fail(c, NULL, "pdf2img_" #name ": %ld is not a valid value", (long)v); \
		c->field = v; \
		return done(c); \
	}

SETTER(set_output_type, int, type, v >= EPS && v <= GIF)
SETTER(set_horiz_res, unsigned, hres, v > 0)
SETTER(set_vert_res, unsigned, vres, v > 0)
SETTER(set_colorspace, int, cs, v == GRAY || (v >= RGB && v <= LAB))
SETTER(setasprinted, int, as_printed, v == 0 || v == 1)
SETTER(set_printannot, int, print_annots, v == 0 || v == 1)
SETTER(set_enhance_thin_lines, int, thin_lines, v == 0 || v == 1)
SETTER(set_OPP, int, opp, v == 0 || v == 1)
SETTER(set_bpc, unsigned, bpc, v == 1 || v == 8)
SETTER(set_quality, unsigned, quality, v >= 1 && v <= 100)
SETTER(set_max_band_memory, unsigned, band_memory, 1)
SETTER(set_compression, int, compression, v >= 0 && v <= 4)
SETTER(set_output_region, int, region, v >= CROP && v <= CUSTOM)
SETTER(set_render_intent, int, intent, v >= 0 && v <= 5)
SETTER(set_resampler, int, resampler, v >= -1 && v <= 1)
SETTER(set_smoothing, unsigned short, smoothing, v <= 7)
SETTER(set_colormanagement, unsigned short, manage, v <= 1)
SETTER(set_reverse, unsigned short, reverse, v <= 1)
SETTER(set_blackisone, unsigned short, black_is_one, v <= 1)
SETTER(set_multipage, unsigned short, multipage, v <= 1)
SETTER(set_optimizerender, unsigned short, optimize, v <= 1)
SETTER(set_pdf_output_type, int, pdf_type, v >= 0 && v <= SPLIT)
SETTER(set_split_layers, unsigned short, split_layers, v <= 1)

EXPORT int pdf2img_set_size_pixels(conversion *c, unsigned width, unsigned height)
{
	if (!c)
		return fail(NULL, NULL, "pdf2img_set_size_pixels: no conversion");
	c->width = width, c->height = height;
	return done(c);
}

EXPORT int pdf2img_set_custom_region(conversion *c, double left, double top, double right, double bottom)
{
	if (!c)
		return fail(NULL, NULL, "pdf2img_set_custom_region: no conversion");
	if (left == right || top == bottom)
		return fail(c, NULL, "pdf2img_set_custom_region: the region %g %g %g %g is empty", left, top, right, bottom);
	c->left = left, c->top = top, c->right = right, c->bottom = bottom;
	return done(c);
}

EXPORT int pdf2img_verify_options(conversion *c)
{
	const char *problem;
	if (!c)
		return fail(NULL, NULL, "pdf2img_verify_options: no conversion");
	problem = c->cs == LAB && c->type != TIF ? "L*a*b* output needs TIFF"
		: c->cs == CMYK && c->type != TIF && c->type != JPG ? "CMYK output needs TIFF or JPEG"
		: c->cs == RGBA && c->type != TIF && c->type != PNG ? "RGBA output needs TIFF or PNG"
		: c->bpc == 1 && (c->cs != GRAY || (c->type != TIF && c->type != BMP)) ? "1 bpc output needs gray TIFF or BMP"
		: c->type == TIF && (c->compression == 2 || c->compression == 3) && c->bpc != 1 ? "G3 and G4 compression need 1 bpc"
		: c->type == TIF && c->compression == 4 && (c->bpc != 8 || (c->cs != GRAY && c->cs != RGB)) ? "JPEG compression needs 8 bpc gray or RGB"
		: NULL;
	return problem ? fail(c, NULL, "pdf2img_verify_options: %s", problem) : done(c);
}

static cmsHPROFILE gray_profile(void)
{
	cmsToneCurve *curve = cmsBuildGamma(NULL, 2.2);
	cmsHPROFILE profile = cmsCreateGrayProfile(cmsD50_xyY(), curve);
	cmsFreeToneCurve(curve);
	return profile;
}

static cmsHPROFILE described_profile(const char *description)
{
	return strcasestr(description, "srgb") ? cmsCreate_sRGBProfile()
		: strcasestr(description, "gray") ? gray_profile()
		: strcasestr(description, "lab") ? cmsCreateLab4Profile(NULL) : NULL;
}

/* The profile of the entry of the PDF's /OutputIntents whose OutputConditionIdentifier is the name. */
static cmsHPROFILE output_intent_profile(conversion *c, const char *name)
{
	cmsHPROFILE profile = NULL;
	fz_buffer *buffer = NULL;
	fz_var(buffer);
	fz_var(profile);
	fz_try(ctx)
	{
		pdf_obj *intents = c->pdf ? pdf_dict_getp(ctx, pdf_trailer(ctx, c->pdf), "Root/OutputIntents") : NULL;
		unsigned char *data;
		size_t size;
		for (int i = 0; i < pdf_array_len(ctx, intents) && !buffer; i++)
		{
			pdf_obj *intent = pdf_array_get(ctx, intents, i);
			if (!strcmp(pdf_dict_get_text_string(ctx, intent, PDF_NAME(OutputConditionIdentifier)), name))
				buffer = pdf_load_stream(ctx, pdf_dict_get(ctx, intent, PDF_NAME(DestOutputProfile)));
		}
		if (buffer && (size = fz_buffer_storage(ctx, buffer, &data)) > 0)
			profile = cmsOpenProfileFromMem(data, size);
	}
	fz_always(ctx)
		fz_drop_buffer(ctx, buffer);
	fz_catch(ctx)
		profile = NULL;
	return profile;
}

static int set_profile(conversion *c, cmsHPROFILE *slot, cmsHPROFILE profile, const char *what, const char *source)
{
	if (!profile)
		return fail(c, NULL, "the %s from %s is not a usable ICC profile", what, source);
	if (*slot)
		cmsCloseProfile(*slot);
	*slot = profile;
	return done(c);
}

#define PROFILE_SETTERS(prefix, field, what) \
	EXPORT int pdf2img_set_##prefix##from_buffer(conversion *c, const void *data, int size) \
	{ \
		return c ? set_profile(c, &c->field, size > 0 ? cmsOpenProfileFromMem(data, size) : NULL, what, "the buffer") \
			: fail(NULL, NULL, "pdf2img_set_" #prefix "from_buffer: no conversion"); \
	} \
	EXPORT int pdf2img_set_##prefix##from_description(conversion *c, const char *description) \
	{ \
		return c ? set_profile(c, &c->field, described_profile(description), what, description) \
			: fail(NULL, NULL, "pdf2img_set_" #prefix "from_description: no conversion"); \
	} \
	EXPORT int pdf2img_set_##prefix##from_output_intent(conversion *c, const char *name) \
	{ \
		return c ? set_profile(c, &c->field, output_intent_profile(c, name), what, name) \
			: fail(NULL, NULL, "pdf2img_set_" #prefix "from_output_intent: no conversion"); \
	}

PROFILE_SETTERS(input_color_profile_, in_profile, "input profile")
PROFILE_SETTERS(color_profile_, out_profile, "output profile")

static int profile_space(cmsHPROFILE profile)
{
	cmsColorSpaceSignature space = cmsGetColorSpace(profile);
	return space == cmsSigGrayData ? GRAY : space == cmsSigCmykData ? CMYK : space == cmsSigLabData ? LAB : RGB;
}

static cmsUInt32Number lcms_format(int cs)
{
	return cs == GRAY ? TYPE_GRAY_8 : cs == CMYK ? TYPE_CMYK_8 : cs == LAB ? TYPE_Lab_8 : cs == RGBA ? TYPE_RGBA_8 : TYPE_RGB_8;
}

static fz_colorspace *colorspace(int cs)
{
	return cs == GRAY ? fz_device_gray(ctx) : cs == CMYK ? fz_device_cmyk(ctx) : cs == LAB ? fz_device_lab(ctx) : fz_device_rgb(ctx);
}

/* Maps PDF user space (y up) to the page space that mupdf renders in (y down). */
static fz_matrix page_ctm(fz_page *page)
{
	pdf_page *pdf = pdf_page_from_fz_page(ctx, page);
	fz_rect box;
	fz_matrix ctm;
	if (pdf)
	{
		pdf_page_transform(ctx, pdf, &box, &ctm);
		return ctm;
	}
	box = fz_bound_page(ctx, page);
	return fz_make_matrix(1, 0, 0, -1, 0, box.y0 + box.y1);
}

static void run(conversion *c, fz_page *page, fz_device *dev, fz_matrix ctm)
{
	pdf_page *pdf = pdf_page_from_fz_page(ctx, page);
	const char *usage = c->as_printed ? "Print" : "View";
	if (!pdf)
		fz_run_page(ctx, page, dev, ctm, NULL);
	else if (c->print_annots)
		pdf_run_page_with_usage(ctx, pdf, dev, ctm, usage, NULL);
	else
		pdf_run_page_contents_with_usage(ctx, pdf, dev, ctm, usage, NULL);
}

/* The region in page space; a missing box falls back to the crop box, and that to the media box. */
static fz_rect region(conversion *c, fz_page *page, int code)
{
	static const char *names[] = { "CropBox", "MediaBox", "ArtBox", "TrimBox", "BleedBox" };
	pdf_page *pdf = pdf_page_from_fz_page(ctx, page);
	pdf_obj *box;
	fz_rect bounds;
	if (code == CUSTOM)
		return fz_transform_rect(fz_make_rect(fmin(c->left, c->right), fmin(c->top, c->bottom), fmax(c->left, c->right), fmax(c->top, c->bottom)), page_ctm(page));
	if (code == BOUNDING)
	{
		fz_device *dev = fz_new_bbox_device(ctx, &bounds);
		fz_try(ctx)
		{
			run(c, page, dev, fz_identity);
			fz_close_device(ctx, dev);
		}
		fz_always(ctx)
			fz_drop_device(ctx, dev);
		fz_catch(ctx)
			fz_rethrow(ctx);
		return bounds;
	}
	if (!pdf)
		return fz_bound_page(ctx, page);
	box = pdf_dict_get_inheritable(ctx, pdf->obj, pdf_new_name(ctx, names[code]));
	if (!box && code > MEDIA)
		box = pdf_dict_get_inheritable(ctx, pdf->obj, PDF_NAME(CropBox));
	if (!box)
		box = pdf_dict_get_inheritable(ctx, pdf->obj, PDF_NAME(MediaBox));
	return fz_transform_rect(pdf_to_rect(ctx, box), page_ctm(page));
}

/* Converts from the input profile (sRGB or gray by default) into the output profile (L*a*b* by default). */
static fz_pixmap *manage_colours(conversion *c, fz_pixmap *pix)
{
	cmsHPROFILE in = c->in_profile ? c->in_profile : pix->n == 1 ? gray_profile() : cmsCreate_sRGBProfile();
	cmsHPROFILE out = c->out_profile ? c->out_profile : cmsCreateLab4Profile(NULL);
	int from = pix->n == 1 ? GRAY : pix->alpha ? RGBA : pix->n == 4 ? CMYK : RGB;
	int intent = c->intent < 4 ? c->intent : (int)cmsGetHeaderRenderingIntent(in);
	cmsHTRANSFORM transform = profile_space(out) != (c->cs == RGBA ? RGB : c->cs) ? NULL
		: cmsCreateTransform(in, lcms_format(from), out, lcms_format(c->cs), intent, pix->alpha ? cmsFLAGS_COPY_ALPHA : 0);
	fz_pixmap *result = NULL;
	if (in != c->in_profile)
		cmsCloseProfile(in);
	if (out != c->out_profile)
		cmsCloseProfile(out);
	if (transform)
	{
		result = fz_new_pixmap(ctx, colorspace(c->cs), pix->w, pix->h, NULL, pix->alpha);
		fz_set_pixmap_resolution(ctx, result, pix->xres, pix->yres);
		cmsDoTransform(transform, pix->samples, result->samples, pix->w * pix->h);
		cmsDeleteTransform(transform);
	}
	fz_drop_pixmap(ctx, pix);
	if (!result)
		fz_throw(ctx, FZ_ERROR_GENERIC, "the colour profiles cannot convert into the output colour space");
	return result;
}

static fz_pixmap *render(conversion *c, fz_page *page)
{
	fz_rect r = region(c, page, c->region);
	float w = r.x1 - r.x0, h = r.y1 - r.y0;
	float sx = c->width ? c->width / w : c->height ? c->height / h : c->hres / 72.0f;
	float sy = c->height ? c->height / h : c->width ? sx : c->vres / 72.0f;
	int managed = c->cs == LAB || (c->manage && c->out_profile);
	int from = !managed ? c->cs : c->in_profile ? profile_space(c->in_profile) : c->cs == GRAY ? GRAY : RGB;
	int pw = (int)(w * sx + 0.5f), ph = (int)(h * sy + 0.5f);
	fz_pixmap *pix;
	fz_device *dev;
	if (pw < 1 || ph < 1)
		fz_throw(ctx, FZ_ERROR_GENERIC, "the region to render is empty");
	pix = fz_new_pixmap(ctx, colorspace(from), pw, ph, NULL, c->cs == RGBA);
	fz_set_pixmap_resolution(ctx, pix, (int)(sx * 72 + 0.5f), (int)(sy * 72 + 0.5f));
	if (c->cs == RGBA)
		fz_clear_pixmap(ctx, pix);
	else
		fz_clear_pixmap_with_value(ctx, pix, 255);
	fz_set_text_aa_level(ctx, c->smoothing & 1 ? 8 : 0);
	fz_set_graphics_aa_level(ctx, c->smoothing & 2 ? 8 : 0);
	dev = fz_new_draw_device(ctx, fz_identity, pix);
	if (!(c->smoothing & 4))
		fz_enable_device_hints(ctx, dev, FZ_DONT_INTERPOLATE_IMAGES);
	fz_try(ctx)
	{
		run(c, page, dev, fz_concat(fz_translate(-r.x0, -r.y0), fz_scale(sx, sy)));
		fz_close_device(ctx, dev);
	}
	fz_always(ctx)
		fz_drop_device(ctx, dev);
	fz_catch(ctx)
	{
		fz_drop_pixmap(ctx, pix);
		fz_rethrow(ctx);
	}
	if (managed)
		pix = manage_colours(c, pix);
	if (c->reverse && c->cs == GRAY)
		fz_invert_pixmap(ctx, pix);
	return pix;
}

/* 1 bpc: gray thresholded at the middle; white_is_one sets the bit of white pixels, else of black ones. */
static void pack(const unsigned char *gray, int w, unsigned char *out, int white_is_one)
{
	memset(out, 0, (w + 7) / 8);
	for (int x = 0; x < w; x++)
		if ((gray[x] >= 128) == white_is_one)
			out[x / 8] |= 0x80 >> x % 8;
}

static void tiff_page(conversion *c, TIFF *tiff, fz_pixmap *p)
{
	static const int compressions[] = { COMPRESSION_NONE, COMPRESSION_LZW, COMPRESSION_CCITTFAX3, COMPRESSION_CCITTFAX4, COMPRESSION_JPEG };
	int one = c->bpc == 1, ok = 1;
	int photometric = c->cs == GRAY ? (one && !c->black_is_one ? PHOTOMETRIC_MINISWHITE : PHOTOMETRIC_MINISBLACK)
		: c->cs == CMYK ? PHOTOMETRIC_SEPARATED : c->cs == LAB ? PHOTOMETRIC_CIELAB : PHOTOMETRIC_RGB;
	unsigned short extra = EXTRASAMPLE_ASSOCALPHA;
	unsigned char *row = fz_malloc(ctx, p->stride);
	TIFFSetField(tiff, TIFFTAG_IMAGEWIDTH, p->w);
	TIFFSetField(tiff, TIFFTAG_IMAGELENGTH, p->h);
	TIFFSetField(tiff, TIFFTAG_BITSPERSAMPLE, one ? 1 : 8);
	TIFFSetField(tiff, TIFFTAG_SAMPLESPERPIXEL, p->n);
	TIFFSetField(tiff, TIFFTAG_PLANARCONFIG, PLANARCONFIG_CONTIG);
	TIFFSetField(tiff, TIFFTAG_PHOTOMETRIC, photometric);
	TIFFSetField(tiff, TIFFTAG_COMPRESSION, compressions[c->compression]);
	TIFFSetField(tiff, TIFFTAG_ROWSPERSTRIP, p->h);
	TIFFSetField(tiff, TIFFTAG_XRESOLUTION, (float)p->xres);
	TIFFSetField(tiff, TIFFTAG_YRESOLUTION, (float)p->yres);
	TIFFSetField(tiff, TIFFTAG_RESOLUTIONUNIT, RESUNIT_INCH);
	if (p->alpha)
		TIFFSetField(tiff, TIFFTAG_EXTRASAMPLES, 1, &extra);
	if (compressions[c->compression] == COMPRESSION_JPEG)
		TIFFSetField(tiff, TIFFTAG_JPEGQUALITY, c->quality);
	for (int y = 0; y < p->h && ok; y++)
	{
		unsigned char *samples = p->samples + y * p->stride;
		if (one)
			pack(samples, p->w, row, photometric == PHOTOMETRIC_MINISBLACK);
		else
			memcpy(row, samples, p->stride);
		for (int x = 0; c->cs == LAB && x < p->w; x++)
			row[3 * x + 1] ^= 0x80, row[3 * x + 2] ^= 0x80; /* a* and b* are signed in TIFF */
		ok = TIFFWriteScanline(tiff, row, y, 0) >= 0;
	}
	fz_free(ctx, row);
	if (!ok || !TIFFWriteDirectory(tiff))
		fz_throw(ctx, FZ_ERROR_GENERIC, "cannot write the TIFF page");
}

static void jpeg_error(j_common_ptr jpeg)
{
	char message[JMSG_LENGTH_MAX];
	jpeg->err->format_message(jpeg, message);
	jpeg_destroy(jpeg);
	fz_throw(ctx, FZ_ERROR_GENERIC, "%s", message);
}

static void write_jpeg(conversion *c, fz_pixmap *p, FILE *file)
{
	struct jpeg_compress_struct jpeg;
	struct jpeg_error_mgr error;
	jpeg.err = jpeg_std_error(&error);
	error.error_exit = jpeg_error;
	jpeg_create_compress(&jpeg);
	jpeg_stdio_dest(&jpeg, file);
	jpeg.image_width = p->w, jpeg.image_height = p->h, jpeg.input_components = p->n;
	jpeg.in_color_space = p->n == 1 ? JCS_GRAYSCALE : p->n == 4 ? JCS_CMYK : JCS_RGB;
	jpeg_set_defaults(&jpeg);
	jpeg_set_quality(&jpeg, c->quality, TRUE);
	jpeg.density_unit = 1, jpeg.X_density = p->xres, jpeg.Y_density = p->yres;
	jpeg_start_compress(&jpeg, TRUE);
	for (unsigned char *row = p->samples; jpeg.next_scanline < jpeg.image_height; row += p->stride)
		jpeg_write_scanlines(&jpeg, &row, 1);
	jpeg_finish_compress(&jpeg);
	jpeg_destroy_compress(&jpeg);
}

static void put(FILE *file, unsigned value, int bytes)
{
	for (; bytes > 0; bytes--, value >>= 8)
		fputc(value & 255, file);
}

/* 24-bit RGB, 8-bit gray or 1-bit, bottom row first. */
static void write_bmp(conversion *c, fz_pixmap *p, FILE *file)
{
	int bits = c->bpc == 1 ? 1 : p->n * 8, colours = bits == 24 ? 0 : 1 << bits, stride = (p->w * bits + 31) / 32 * 4;
	unsigned char *row = fz_calloc(ctx, stride, 1);
	fputs("BM", file);
	put(file, 54 + colours * 4 + stride * p->h, 4), put(file, 0, 4), put(file, 54 + colours * 4, 4);
	put(file, 40, 4), put(file, p->w, 4), put(file, p->h, 4), put(file, 1, 2), put(file, bits, 2);
	put(file, 0, 4), put(file, stride * p->h, 4), put(file, p->xres * 10000 / 254, 4), put(file, p->yres * 10000 / 254, 4);
	put(file, colours, 4), put(file, 0, 4);
	for (int i = 0; i < colours; i++)
		put(file, i * 255 / (colours - 1) * 0x010101, 4);
	for (int y = p->h - 1; y >= 0; y--)
	{
		unsigned char *samples = p->samples + y * p->stride;
		if (bits == 1)
			pack(samples, p->w, row, 1);
		for (int x = 0; bits > 1 && x < p->w * p->n; x++)
			row[x] = p->n == 3 ? samples[x / 3 * 3 + 2 - x % 3] : samples[x];
		fwrite(row, 1, stride, file);
	}
	fz_free(ctx, row);
}

/* 8-bit palette: a gray ramp for gray output, else the colours that giflib's quantiser picks. */
static void write_gif(fz_pixmap *p, const char *path)
{
	int error = 0, size = 256, n = p->w * p->h, ok;
	GifColorType palette[256];
	GifByteType *index = fz_malloc(ctx, n), *planes = fz_malloc(ctx, 3 * n);
	GifFileType *gif;
	ColorMapObject *map;
	for (int i = 0; i < 256; i++)
		palette[i].Red = palette[i].Green = palette[i].Blue = i;
	for (int i = 0; i < n; i++)
		for (int k = 0; k < 3 && p->n == 3; k++)
			planes[k * n + i] = p->samples[i * 3 + k];
	if (p->n == 1)
		memcpy(index, p->samples, n);
	else
		GifQuantizeBuffer(p->w, p->h, &size, planes, planes + n, planes + 2 * n, index, palette);
	map = GifMakeMapObject(256, palette);
	gif = EGifOpenFileName(path, false, &error);
	ok = gif && EGifPutScreenDesc(gif, p->w, p->h, 8, 0, map) == GIF_OK
		&& EGifPutImageDesc(gif, 0, 0, p->w, p->h, false, NULL) == GIF_OK && EGifPutLine(gif, index, n) == GIF_OK;
	if (gif)
		EGifCloseFile(gif, &error);
	GifFreeMapObject(map);
	fz_free(ctx, index);
	fz_free(ctx, planes);
	if (!ok)
		fz_throw(ctx, FZ_ERROR_GENERIC, "cannot write %s: %s", path, GifErrorString(error));
}

static void write_eps(fz_pixmap *p, FILE *file)
{
	float w = p->w * 72.0f / p->xres, h = p->h * 72.0f / p->yres;
	fprintf(file, "%%!PS-Adobe-3.0 EPSF-3.0\n%%%%BoundingBox: 0 0 %d %d\n%%%%EndComments\n", (int)ceilf(w), (int)ceilf(h));
	fprintf(file, "gsave\n%g %g scale\n%d %d 8 [%d 0 0 %d 0 %d]\n{currentfile %d string readhexstring pop}\n",
		w, h, p->w, p->h, p->w, -p->h, p->h, (int)p->stride);
	fprintf(file, p->n == 1 ? "image\n" : "false %d colorimage\n", p->n);
	for (int i = 0; i < p->stride * p->h; i++)
		fprintf(file, i % 32 == 31 ? "%02x\n" : "%02x", p->samples[i]);
	fputs("\ngrestore\nshowpage\n%%EOF\n", file);
}

/* Split copies a PDF page as it is (an XPS page as it draws); else the rendered image fills the page. */
static void write_pdf(conversion *c, fz_page *page, fz_pixmap *p, const char *path, int number)
{
	pdf_document *out = NULL;
	fz_document_writer *writer = NULL;
	fz_image *image = NULL;
	fz_rect box = p ? fz_make_rect(0, 0, p->w * 72.0f / p->xres, p->h * 72.0f / p->yres) : fz_bound_page(ctx, page);
	fz_var(out);
	fz_var(writer);
	fz_var(image);
	fz_try(ctx)
	{
		if (!p && c->pdf)
		{
			out = pdf_create_document(ctx);
			pdf_graft_page(ctx, out, -1, c->pdf, number - 1);
			pdf_save_document(ctx, out, path, NULL);
		}
		else
		{
			fz_device *dev;
			writer = fz_new_pdf_writer(ctx, path, NULL);
			dev = fz_begin_page(ctx, writer, box);
			if (p)
				fz_fill_image(ctx, dev, image = fz_new_image_from_pixmap(ctx, p, NULL), fz_scale(box.x1, box.y1), 1, fz_default_color_params);
			else
				run(c, page, dev, fz_identity);
			fz_end_page(ctx, writer);
			fz_close_document_writer(ctx, writer);
		}
	}
	fz_always(ctx)
	{
		pdf_drop_document(ctx, out);
		fz_drop_image(ctx, image);
		fz_drop_document_writer(ctx, writer);
	}
	fz_catch(ctx)
		fz_rethrow(ctx);
}

EXPORT int pdf2img_convert_page(conversion *c, unsigned number, const char *path)
{
	fz_page *page = NULL;
	fz_pixmap *pix = NULL;
	FILE *file = NULL;
	TIFF *tiff = NULL;
	fz_var(page);
	fz_var(pix);
	fz_var(file);
	fz_var(tiff);
	if (!c)
		return fail(NULL, NULL, "pdf2img_convert_page: no conversion");
	if (bad_page(c, number, "pdf2img_convert_page") || pdf2img_verify_options(c))
		return -1;
	if (c->multipage && !c->tiff)
		return fail(c, NULL, "pdf2img_convert_page: multi-page output is on but not started");
	fz_try(ctx)
	{
		page = fz_load_page(ctx, c->doc, number - 1);
		if (c->type != PDF || c->pdf_type != SPLIT)
			pix = render(c, page);
		if (c->multipage)
			tiff_page(c, c->tiff, pix);
		else if (c->type == TIF)
		{
			if (!(tiff = TIFFOpen(path, "w")))
				fz_throw(ctx, FZ_ERROR_GENERIC, "cannot open %s", path);
			tiff_page(c, tiff, pix);
		}
		else if (c->type == PNG)
			fz_save_pixmap_as_png(ctx, pix, path);
		else if (c->type == GIF)
			write_gif(pix, path);
		else if (c->type == PDF)
			write_pdf(c, page, pix, path, number);
		else
		{
			int closed;
			if (!(file = fopen(path, "wb")))
				fz_throw(ctx, FZ_ERROR_GENERIC, "cannot open %s", path);
			if (c->type == EPS)
				write_eps(pix, file);
			else if (c->type == JPG)
				write_jpeg(c, pix, file);
			else if (c->type == BMP)
				write_bmp(c, pix, file);
			else
				fwrite(pix->samples, pix->stride, pix->h, file);
			closed = fclose(file);
			file = NULL;
			if (closed)
				fz_throw(ctx, FZ_ERROR_GENERIC, "cannot write %s", path);
		}
	}
	fz_always(ctx)
	{
		if (file)
			fclose(file);
		if (tiff)
			TIFFClose(tiff);
		fz_drop_pixmap(ctx, pix);
		fz_drop_page(ctx, page);
	}
	fz_catch(ctx)
		return fail(c, fz_caught_message(ctx), "pdf2img_convert_page: cannot convert page %u", number);
	return done(c);
}

EXPORT int pdf2img_start_multipage(conversion *c, const char *path)
{
	if (!c)
		return fail(NULL, NULL, "pdf2img_start_multipage: no conversion");
	if (c->type != TIF)
		return fail(c, NULL, "pdf2img_start_multipage: multi-page output needs the TIFF output type");
	if (c->tiff || !(c->tiff = TIFFOpen(path, "w")))
		return fail(c, NULL, "pdf2img_start_multipage: cannot open %s", path);
	return done(c);
}

EXPORT int pdf2img_end_multipage(conversion *c)
{
	if (!c || !c->tiff)
		return fail(c, NULL, "pdf2img_end_multipage: no multi-page output is open");
	TIFFClose(c->tiff);
	c->tiff = NULL;
	return done(c);
}

static float page_size(conversion *c, unsigned number, int height)
{
	fz_page *page = NULL;
	fz_rect box = fz_empty_rect;
	fz_var(page);
	if (!c)
	{
		fail(NULL, NULL, "%s: no conversion", height ? "pdf2img_get_page_height" : "pdf2img_get_page_width");
		return -2;
	}
	if (bad_page(c, number, height ? "pdf2img_get_page_height" : "pdf2img_get_page_width"))
		return -1;
	fz_try(ctx)
	{
		page = fz_load_page(ctx, c->doc, number - 1);
		box = fz_bound_page(ctx, page);
	}
	fz_always(ctx)
		fz_drop_page(ctx, page);
	fz_catch(ctx)
		return fail(c, fz_caught_message(ctx), "cannot read page %u", number);
	done(c);
	return height ? box.y1 - box.y0 : box.x1 - box.x0;
}

EXPORT float pdf2img_get_page_width(conversion *c, unsigned number) { return page_size(c, number, 0); }
EXPORT float pdf2img_get_page_height(conversion *c, unsigned number) { return page_size(c, number, 1); }

EXPORT int pdf2img_check_for_missing_appearances(conversion *c, int first, int last)
{
	int count = 0;
	fz_var(count);
	if (!c)
		return fail(NULL, NULL, "pdf2img_check_for_missing_appearances: no conversion");
	if (first < 1 || first > last || last > c->pages)
		return fail(c, NULL, "pdf2img_check_for_missing_appearances: pages %d to %d are not a range of 1..%d", first, last, c->pages);
	fz_try(ctx)
		for (int number = first; c->pdf && number <= last; number++)
		{
			pdf_obj *annots = pdf_dict_get(ctx, pdf_lookup_page_obj(ctx, c->pdf, number - 1), PDF_NAME(Annots));
			int missing = 0;
			for (int i = 0; i < pdf_array_len(ctx, annots); i++)
			{
				pdf_obj *annot = pdf_array_get(ctx, annots, i), *type = pdf_dict_get(ctx, annot, PDF_NAME(Subtype));
				missing |= !pdf_name_eq(ctx, type, PDF_NAME(Link)) && !pdf_name_eq(ctx, type, PDF_NAME(Popup)) && !pdf_dict_get(ctx, annot, PDF_NAME(AP));
			}
			count += missing;
		}
	fz_catch(ctx)
		return fail(c, fz_caught_message(ctx), "pdf2img_check_for_missing_appearances: cannot read the annotations");
	done(c);
	return count;
}

/* The bounds of the non-white pixels of the crop box at 72 dpi in gray, in PDF user space (y up). */
EXPORT int pdf2img_get_region_remove_white_margins(conversion *c, unsigned number, double *left, double *top, double *right, double *bottom)
{
	conversion gray;
	fz_page *page = NULL;
	fz_pixmap *pix = NULL;
	fz_var(page);
	fz_var(pix);
	if (!c)
		return fail(NULL, NULL, "pdf2img_get_region_remove_white_margins: no conversion");
	if (bad_page(c, number, "pdf2img_get_region_remove_white_margins"))
		return -1;
	gray = *c;
	gray.region = CROP, gray.hres = gray.vres = 72, gray.width = gray.height = 0, gray.cs = GRAY, gray.manage = gray.reverse = 0;
	fz_try(ctx)
	{
		fz_rect crop, box;
		int x0, y0, x1 = 0, y1 = 0;
		page = fz_load_page(ctx, c->doc, number - 1);
		pix = render(&gray, page);
		crop = region(&gray, page, CROP);
		x0 = pix->w, y0 = pix->h;
		for (int y = 0; y < pix->h; y++)
			for (int x = 0; x < pix->w; x++)
				if (pix->samples[y * pix->stride + x] < 255)
					x0 = fz_mini(x0, x), y0 = fz_mini(y0, y), x1 = fz_maxi(x1, x + 1), y1 = fz_maxi(y1, y + 1);
		box = x0 < x1 ? fz_make_rect(crop.x0 + x0, crop.y0 + y0, crop.x0 + x1, crop.y0 + y1) : crop;
		box = fz_transform_rect(box, fz_invert_matrix(page_ctm(page)));
		*left = box.x0, *bottom = box.y0, *right = box.x1, *top = box.y1;
	}
	fz_always(ctx)
	{
		fz_drop_pixmap(ctx, pix);
		fz_drop_page(ctx, page);
	}
	fz_catch(ctx)
		return fail(c, fz_caught_message(ctx), "pdf2img_get_region_remove_white_margins: cannot render page %u", number);
	return done(c);
}
