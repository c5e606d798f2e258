// Loading photos (PNG through libpng, JPEG through libjpeg) and saving maps as PNG.
#include "imgbuf.h"

#include <csetjmp>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <string>
#include <vector>

#include <png.h>
#include <jpeglib.h>

#ifndef _WIN32
static std::string to_utf8(const char16_t* s)
{
  std::string out;
  for(; *s; ++s)
  {
    uint32_t c = *s;
    if(c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
    {
      c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
      ++s;
    }
    if(c < 0x80)
      out += (char)c;
    else
    {
      static const unsigned char lead[] = {0, 0xC0, 0xE0, 0xF0};
      const int n = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
      out += (char)(lead[n] | (c >> (6 * n)));
      for(int i = n - 1; i >= 0; --i)
        out += (char)(0x80 | ((c >> (6 * i)) & 0x3F));
    }
  }
  return out;
}
#endif

static FILE* open_file(const char16_t* path, bool write)
{
#ifdef _WIN32
  return _wfopen(reinterpret_cast<const wchar_t*>(path), write ? L"wb" : L"rb");
#else
  return std::fopen(to_utf8(path).c_str(), write ? "wb" : "rb");
#endif
}

// Any PNG into 3 channels of 0..1: palette and low bit depths expanded, grey repeated, alpha
// dropped, 16-bit samples kept at full precision. A broken file gives NULL.
static imgbuf* load_png(FILE* f)
{
  png_structp png = png_create_read_struct(PNG_LIBPNG_VER_STRING, nullptr, nullptr, nullptr);
  png_infop info = png ? png_create_info_struct(png) : nullptr;
  imgbuf* volatile img = nullptr;
  png_bytep volatile pixels = nullptr;
  png_bytepp volatile rows = nullptr;
  if(!info || setjmp(png_jmpbuf(png)))
  {
    delete_imgbuf(img);
    img = nullptr;
  }
  else
  {
    png_init_io(png, f);
    png_read_info(png, info);
    png_set_expand(png);
    png_set_strip_alpha(png);
    png_set_gray_to_rgb(png);
    png_set_interlace_handling(png);
    png_read_update_info(png, info);

    const uint32_t w = png_get_image_width(png, info);
    const uint32_t h = png_get_image_height(png, info);
    const size_t rowbytes = png_get_rowbytes(png, info);
    const bool wide = png_get_bit_depth(png, info) == 16;
    pixels = static_cast<png_bytep>(std::malloc(rowbytes * h));
    rows = static_cast<png_bytepp>(std::malloc(sizeof(png_bytep) * h));
    if(!pixels || !rows)
      png_error(png, "out of memory");
    for(uint32_t y = 0; y < h; ++y)
      rows[y] = pixels + rowbytes * y;
    png_read_image(png, rows);
    png_read_end(png, nullptr);

    img = new_imgbuf(w, h, 3);
    for(uint32_t y = 0; y < h; ++y)
    {
      const png_bytep p = rows[y];
      float* out = img->row(y);
      for(uint32_t i = 0; i < w * 3; ++i)
        out[i] = wide ? ((p[2 * i] << 8) | p[2 * i + 1]) / 65535.0f : p[i] / 255.0f;
    }
  }
  png_destroy_read_struct(&png, &info, nullptr);
  std::free(pixels);
  std::free(rows);
  return img;
}

struct jpeg_failure
{
  jpeg_error_mgr mgr;
  std::jmp_buf jmp;
};

static void jpeg_fail(j_common_ptr cinfo)
{
  std::longjmp(reinterpret_cast<jpeg_failure*>(cinfo->err)->jmp, 1);
}

// Warnings about corrupt data count as failures too; trace messages are dropped.
static void jpeg_message(j_common_ptr cinfo, int level)
{
  if(level < 0)
    jpeg_fail(cinfo);
}

// A JPEG into 3 channels of 0..1, grey repeated. A broken file gives NULL.
static imgbuf* load_jpeg(FILE* f)
{
  jpeg_decompress_struct cinfo;
  jpeg_failure err;
  imgbuf* volatile img = nullptr;
  cinfo.err = jpeg_std_error(&err.mgr);
  err.mgr.error_exit = jpeg_fail;
  err.mgr.emit_message = jpeg_message;
  if(setjmp(err.jmp))
  {
    delete_imgbuf(img);
    img = nullptr;
  }
  else
  {
    jpeg_create_decompress(&cinfo);
    jpeg_stdio_src(&cinfo, f);
    jpeg_read_header(&cinfo, TRUE);
    if(cinfo.jpeg_color_space != JCS_GRAYSCALE)
      cinfo.out_color_space = JCS_RGB;
    jpeg_start_decompress(&cinfo);

    const int comps = cinfo.output_components;
    JSAMPARRAY line = (*cinfo.mem->alloc_sarray)(
      reinterpret_cast<j_common_ptr>(&cinfo), JPOOL_IMAGE, cinfo.output_width * comps, 1);
    img = new_imgbuf(cinfo.output_width, cinfo.output_height, 3);
    while(cinfo.output_scanline < cinfo.output_height)
    {
      float* out = img->row(cinfo.output_scanline);
      jpeg_read_scanlines(&cinfo, line, 1);
      for(uint32_t x = 0; x < cinfo.output_width; ++x)
        for(int c = 0; c < 3; ++c)
          out[3 * x + c] = line[0][x * comps + (comps == 1 ? 0 : c)] / 255.0f;
    }
    jpeg_finish_decompress(&cinfo);
  }
  jpeg_destroy_decompress(&cinfo);
  return img;
}

// A PNG or a JPEG, told by its signature; a missing file, another format or a broken file gives
// NULL.
CORE_API imgbuf* load_image(const char16_t* filepath)
{
  if(!filepath)
    return nullptr;
  FILE* f = open_file(filepath, false);
  if(!f)
    return nullptr;
  unsigned char sig[8] = {0};
  const size_t n = std::fread(sig, 1, sizeof(sig), f);
  std::rewind(f);
  imgbuf* img = nullptr;
  if(n == sizeof(sig) && png_sig_cmp(sig, 0, sizeof(sig)) == 0)
    img = load_png(f);
  else if(n >= 3 && sig[0] == 0xFF && sig[1] == 0xD8 && sig[2] == 0xFF)
    img = load_jpeg(f);
  std::fclose(f);
  return img;
}

// Writes msg into err, cut to err_size - 1 characters and NUL-terminated.
static void set_error(char16_t* err, int err_size, const std::u16string& msg)
{
  if(!err || err_size <= 0)
    return;
  const size_t n = std::min(msg.size(), (size_t)err_size - 1);
  std::copy(msg.begin(), msg.begin() + n, err);
  err[n] = 0;
}

// An 8-bit PNG of the given channels of buf, in that order: grey for one, RGB for three.
static void save_png(char16_t* err, int err_size, const char16_t* filepath, const imgbuf* buf,
  const std::vector<uint32_t>& order)
{
  set_error(err, err_size, u"");
  if(!buf)
  {
    set_error(err, err_size, u"There is no image to save yet.");
    return;
  }
  for(uint32_t c : order)
    if(c >= buf->channels)
    {
      set_error(err, err_size, u"The image has no such channel.");
      return;
    }
  const std::u16string path = filepath ? filepath : u"";

  const size_t n = order.size();
  std::vector<uint8_t> pixels((size_t)buf->w * buf->h * n);
  for(uint32_t y = 0; y < buf->h; ++y)
    for(uint32_t x = 0; x < buf->w; ++x)
      for(size_t c = 0; c < n; ++c)
        pixels[((size_t)y * buf->w + x) * n + c] = to_byte(buf->at(x, y, order[c]));

  png_image image;
  std::memset(&image, 0, sizeof(image));
  image.version = PNG_IMAGE_VERSION;
  image.width = buf->w;
  image.height = buf->h;
  image.format = n == 1 ? PNG_FORMAT_GRAY : PNG_FORMAT_RGB;
  FILE* f = open_file(path.c_str(), true);
  bool ok = f && png_image_write_to_stdio(&image, f, 0, pixels.data(), 0, nullptr);
  if(f && std::fclose(f) != 0)
    ok = false;
  png_image_free(&image);
  if(!ok)
    set_error(err, err_size, u"Cannot write the file " + path);
}

CORE_API void core_saveimage_png(char16_t* err_msg_out, int err_msg_out_size,
  const char16_t* filepath, const imgbuf* buf)
{
  save_png(err_msg_out, err_msg_out_size, filepath, buf,
    buf && buf->channels == 1 ? std::vector<uint32_t>{0} : std::vector<uint32_t>{0, 1, 2});
}

// Red, green and blue take the normal map's channels chr, chg and chb (0 X, 1 Y, 2 Z).
CORE_API void core_saveimage_nmap_png(char16_t* err_msg_out, int err_msg_out_size,
  const char16_t* filepath, const imgbuf* nmap, int chr, int chg, int chb)
{
  save_png(err_msg_out, err_msg_out_size, filepath, nmap,
    {(uint32_t)chr, (uint32_t)chg, (uint32_t)chb});
}
