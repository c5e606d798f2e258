// The image buffer and its accessors, resampling, luminance and display conversion.
#include "imgbuf.h"

#include <cstring>
#include <new>

static const std::align_val_t ALIGN{imgbuf::ALIGNMENT};

static size_t buf_size(const imgbuf* buf)
{
  return (size_t)buf->stride_elems * sizeof(float) * buf->h;
}

imgbuf* new_imgbuf(uint32_t w, uint32_t h, uint32_t channels)
{
  const uint32_t per_row = imgbuf::ALIGNMENT / sizeof(float);
  imgbuf* buf = new imgbuf{w, h, channels, (w * channels + per_row - 1) / per_row * per_row, nullptr};
  buf->data = static_cast<float*>(::operator new[](buf_size(buf), ALIGN));
  std::memset(buf->data, 0, buf_size(buf));
  return buf;
}

imgbuf* clone_imgbuf(const imgbuf* src)
{
  imgbuf* buf = new_imgbuf(src->w, src->h, src->channels);
  copy_imgbuf_content(buf, src);
  return buf;
}

CORE_API void init()
{
  // The core holds nothing for the program's life.
}

CORE_API void cleanup()
{
}

CORE_API void delete_imgbuf(imgbuf* buf)
{
  if(!buf)
    return;
  ::operator delete[](buf->data, ALIGN);
  delete buf;
}

CORE_API void copy_imgbuf_content(imgbuf* out, const imgbuf* src)
{
  if(out && src && out->w == src->w && out->h == src->h && out->channels == src->channels)
    std::memcpy(out->data, src->data, buf_size(src));
}

CORE_API uint32_t imgbuf_channels(const imgbuf* buf) { return buf->channels; }
CORE_API uint32_t imgbuf_elem_size(const imgbuf*) { return sizeof(float); }
CORE_API uint32_t imgbuf_w(const imgbuf* buf) { return buf->w; }
CORE_API uint32_t imgbuf_h(const imgbuf* buf) { return buf->h; }
CORE_API float* imgbuf_buf(const imgbuf* buf) { return buf->data; }
CORE_API float* imgbuf_row(const imgbuf* buf, uint32_t row) { return buf->row(row); }
CORE_API uint32_t imgbuf_alignment(const imgbuf*) { return imgbuf::ALIGNMENT; }
CORE_API uint32_t imgbuf_stride_in_bytes(const imgbuf* buf) { return buf->stride_elems * sizeof(float); }
CORE_API uint32_t imgbuf_stride_in_elems(const imgbuf* buf) { return buf->stride_elems; }
CORE_API uint32_t imgbuf_buf_size(const imgbuf* buf) { return (uint32_t)buf_size(buf); }

CORE_API void imgbuf_clear(imgbuf* buf)
{
  std::memset(buf->data, 0, buf_size(buf));
}

CORE_API void imgbuf_set_channel(imgbuf* buf, uint32_t channel, float val)
{
  if(channel >= buf->channels)
    return;
  for(uint32_t y = 0; y < buf->h; ++y)
    for(uint32_t x = 0; x < buf->w; ++x)
      buf->at(x, y, channel) = val;
}

// The source pixels [first, last) that destination pixel i covers along one axis: the area it
// covers when shrinking, the nearest pixel when enlarging.
static void source_span(uint32_t i, uint32_t n_src, uint32_t n_dst, uint32_t& first, uint32_t& last)
{
  if(n_dst >= n_src)
  {
    first = (uint32_t)((2 * (uint64_t)i + 1) * n_src / (2 * (uint64_t)n_dst));
    last = first + 1;
  }
  else
  {
    first = (uint32_t)((uint64_t)i * n_src / n_dst);
    last = (uint32_t)((uint64_t)(i + 1) * n_src / n_dst);
  }
}

CORE_API imgbuf* imgbuf_resample(const imgbuf* src, uint32_t w_dst, uint32_t h_dst)
{
  if(!src || src->w == 0 || src->h == 0)
    return nullptr;
  imgbuf* out = new_imgbuf(w_dst, h_dst, src->channels);
  for(uint32_t y = 0; y < h_dst; ++y)
  {
    uint32_t y0, y1;
    source_span(y, src->h, h_dst, y0, y1);
    for(uint32_t x = 0; x < w_dst; ++x)
    {
      uint32_t x0, x1;
      source_span(x, src->w, w_dst, x0, x1);
      float* dst = &out->at(x, y, 0);
      for(uint32_t sy = y0; sy < y1; ++sy)
        for(uint32_t sx = x0; sx < x1; ++sx)
          for(uint32_t c = 0; c < src->channels; ++c)
            dst[c] += src->at(sx, sy, c);
      for(uint32_t c = 0; c < src->channels; ++c)
        dst[c] /= (float)((x1 - x0) * (y1 - y0));
    }
  }
  return out;
}

CORE_API void calc_luminance_inplace(imgbuf* buf)
{
  for(uint32_t y = 0; y < buf->h; ++y)
    for(uint32_t x = 0; x < buf->w; ++x)
    {
      float* p = &buf->at(x, y, 0);
      std::fill(p, p + buf->channels, luminance(p, buf->channels));
    }
}

CORE_API imgbuf* calc_luminance(const imgbuf* buf)
{
  imgbuf* out = new_imgbuf(buf->w, buf->h, 1);
  for(uint32_t y = 0; y < buf->h; ++y)
    for(uint32_t x = 0; x < buf->w; ++x)
      out->at(x, y, 0) = luminance(&buf->at(x, y, 0), buf->channels);
  return out;
}

// Row y as B, G, R, 255 bytes; a 1-channel buffer gives grey.
CORE_API void imgbuf_convertline_b8g8r8x8(uint8_t* out, const imgbuf* buf, uint32_t y)
{
  for(uint32_t x = 0; x < buf->w; ++x)
  {
    const float* p = &buf->at(x, y, 0);
    const uint32_t last = buf->channels - 1;
    out[4 * x] = to_byte(p[std::min(2u, last)]);
    out[4 * x + 1] = to_byte(p[std::min(1u, last)]);
    out[4 * x + 2] = to_byte(p[0]);
    out[4 * x + 3] = 255;
  }
}
