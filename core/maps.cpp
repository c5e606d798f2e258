// The height map from a photo and the normal map from a height map.
#include "imgbuf.h"

#include <cmath>
#include <cstdlib>
#include <vector>

// The values of Core.CALCHMAPFROMPHOTO_FLAG_*, Core.e_hmap_channel and Core.e_hmap_blur_type.
enum
{
  FLAG_PREEQUALIZE = 0x0001,
  FLAG_INVERT_R = 0x0002,
  FLAG_CLIP = 0x0010,
  FLAG_SELBLUR = 0x0020,
  FLAG_POSTBLUR = 0x0080,
};
enum { SRC_R, SRC_G, SRC_B, SRC_RGAVG, SRC_RBAVG, SRC_GBAVG, SRC_RGBAVG };
enum { BLUR_GAUSSIAN, BLUR_BOX, BLUR_BARTLETT };

// Blur widths of the frequency bands and of the shape gain: the image size divided by these.
static const uint32_t NARROW_BLUR_FRACTION = 32;
static const uint32_t WIDE_BLUR_FRACTION = 8;

template<class F> static void each_sample(imgbuf* buf, F f)
{
  for(uint32_t y = 0; y < buf->h; ++y)
  {
    float* p = buf->row(y);
    for(uint32_t i = 0; i < buf->w * buf->channels; ++i)
      p[i] = f(p[i]);
  }
}

// a = f(a, b) for each sample of two buffers of one size.
template<class F> static void combine(imgbuf* a, const imgbuf* b, F f)
{
  for(uint32_t y = 0; y < a->h; ++y)
  {
    float* p = a->row(y);
    const float* q = b->row(y);
    for(uint32_t i = 0; i < a->w * a->channels; ++i)
      p[i] = f(p[i], q[i]);
  }
}

static uint32_t clamp_index(int64_t i, uint32_t n)
{
  return (uint32_t)std::clamp<int64_t>(i, 0, (int64_t)n - 1);
}

// One pass of a normalised kernel along rows or columns, edges clamped.
static void convolve(imgbuf* buf, const std::vector<float>& kernel, bool vertical)
{
  imgbuf* src = clone_imgbuf(buf);
  const int r = (int)kernel.size() / 2;
  const uint32_t ch = buf->channels;
  for(uint32_t y = 0; y < buf->h; ++y)
  {
    float* out = buf->row(y);
    std::fill(out, out + buf->w * ch, 0.0f);
    for(int i = -r; i <= r; ++i)
    {
      const float k = kernel[i + r];
      if(vertical)
      {
        const float* in = src->row(clamp_index((int64_t)y + i, buf->h));
        for(uint32_t j = 0; j < buf->w * ch; ++j)
          out[j] += k * in[j];
      }
      else
      {
        const float* in = src->row(y);
        for(uint32_t x = 0; x < buf->w; ++x)
          for(uint32_t c = 0; c < ch; ++c)
            out[x * ch + c] += k * in[clamp_index((int64_t)x + i, buf->w) * ch + c];
      }
    }
  }
  delete_imgbuf(src);
}

// Separable Gaussian, box or Bartlett (triangle) blur of the given kernel width; a width of 1 or
// less leaves the image as is.
static void blur(imgbuf* buf, int64_t kernel_size, uint32_t type)
{
  if(kernel_size <= 1)
    return;
  const int r = (int)(kernel_size / 2);
  const float sigma = r / 2.0f;
  std::vector<float> kernel(2 * r + 1);
  float total = 0.0f;
  for(int i = -r; i <= r; ++i)
  {
    float& k = kernel[i + r];
    if(type == BLUR_BOX)
      k = 1.0f;
    else if(type == BLUR_BARTLETT)
      k = (float)(r + 1 - std::abs(i));
    else
      k = std::exp(-(float)(i * i) / (2.0f * sigma * sigma));
    total += k;
  }
  for(float& k : kernel)
    k /= total;
  convolve(buf, kernel, false);
  convolve(buf, kernel, true);
}

static imgbuf* blurred_copy(const imgbuf* buf, int64_t kernel_size, uint32_t type)
{
  imgbuf* out = clone_imgbuf(buf);
  blur(out, kernel_size, type);
  return out;
}

static float select_channel(const float* c, uint32_t ch)
{
  switch(ch)
  {
  case SRC_R: return c[0];
  case SRC_G: return c[1];
  case SRC_B: return c[2];
  case SRC_RGAVG: return (c[0] + c[1]) / 2.0f;
  case SRC_RBAVG: return (c[0] + c[2]) / 2.0f;
  case SRC_GBAVG: return (c[1] + c[2]) / 2.0f;
  case SRC_RGBAVG: return (c[0] + c[1] + c[2]) / 3.0f;
  default: return luminance(c, 3);
  }
}

// Each pixel becomes the mean of the pixels within size of it whose value differs from its own by
// at most threshold.
static void selective_blur(imgbuf* buf, int size, float threshold)
{
  imgbuf* src = clone_imgbuf(buf);
  for(uint32_t y = 0; y < buf->h; ++y)
    for(uint32_t x = 0; x < buf->w; ++x)
    {
      const float own = src->at(x, y, 0);
      const uint32_t x0 = clamp_index((int64_t)x - size, buf->w);
      const uint32_t x1 = clamp_index((int64_t)x + size, buf->w);
      const uint32_t y0 = clamp_index((int64_t)y - size, buf->h);
      const uint32_t y1 = clamp_index((int64_t)y + size, buf->h);
      float sum = 0.0f;
      int count = 0;
      for(uint32_t sy = y0; sy <= y1; ++sy)
        for(uint32_t sx = x0; sx <= x1; ++sx)
        {
          const float v = src->at(sx, sy, 0);
          if(std::fabs(v - own) <= threshold)
          {
            sum += v;
            ++count;
          }
        }
      buf->at(x, y, 0) = count ? sum / count : own;
    }
  delete_imgbuf(src);
}

CORE_API imgbuf* calc_heightmap_from_photo(const imgbuf* src, uint32_t ch, int flags,
  float neutral_value, float clip_min, float clip_max,
  int selblur_size, float selblur_threshold,
  float hifreq_weight, float midfreq_weight, float lofreq_weight,
  int postblur_size, uint32_t postblur_type)
{
  if(!src)
    return nullptr;
  imgbuf* v = new_imgbuf(src->w, src->h, 1);
  for(uint32_t y = 0; y < src->h; ++y)
    for(uint32_t x = 0; x < src->w; ++x)
    {
      float c[3];
      for(uint32_t i = 0; i < 3; ++i)
      {
        c[i] = src->at(x, y, std::min(i, src->channels - 1));
        if(flags & (FLAG_INVERT_R << i))
          c[i] = 1.0f - c[i];
      }
      v->at(x, y, 0) = select_channel(c, ch);
    }

  if(flags & FLAG_PREEQUALIZE)
  {
    float lo = 1.0f, hi = 0.0f;
    each_sample(v, [&](float s) { lo = std::min(lo, s); hi = std::max(hi, s); return s; });
    if(hi > lo)
      each_sample(v, [&](float s) { return (s - lo) / (hi - lo); });
  }

  each_sample(v, [&](float s) { return s - neutral_value + 0.5f; });

  if(flags & FLAG_CLIP)
    each_sample(v, [&](float s) {
      s = std::clamp(s, clip_min, clip_max);
      return clip_max > clip_min ? (s - clip_min) / (clip_max - clip_min) : s;
    });

  if(flags & FLAG_SELBLUR)
    selective_blur(v, selblur_size, selblur_threshold);

  // v = lo x low + mid x (narrow - low) + hi x (v - narrow), with low the wide blur of v.
  if(hifreq_weight != 1.0f || midfreq_weight != 1.0f || lofreq_weight != 1.0f)
  {
    const uint32_t size = std::max(v->w, v->h);
    imgbuf* narrow = blurred_copy(v, size / NARROW_BLUR_FRACTION, BLUR_GAUSSIAN);
    imgbuf* low = blurred_copy(v, size / WIDE_BLUR_FRACTION, BLUR_GAUSSIAN);
    combine(v, narrow, [&](float s, float n) {
      return hifreq_weight * s + (midfreq_weight - hifreq_weight) * n;
    });
    combine(v, low, [&](float s, float l) { return s + (lofreq_weight - midfreq_weight) * l; });
    delete_imgbuf(narrow);
    delete_imgbuf(low);
  }

  if(flags & FLAG_POSTBLUR)
    blur(v, postblur_size, postblur_type);

  each_sample(v, [](float s) { return std::clamp(s, 0.0f, 1.0f); });
  return v;
}

CORE_API imgbuf* calc_normalmap_from_heightmap(const imgbuf* src, int inv_x, int inv_y,
  uint32_t elevation, uint32_t shape_gain, uint32_t blur_kernel_size, uint32_t blur_type,
  int sharpen)
{
  if(!src)
    return nullptr;
  imgbuf* h = new_imgbuf(src->w, src->h, 1);
  for(uint32_t y = 0; y < src->h; ++y)
    for(uint32_t x = 0; x < src->w; ++x)
      h->at(x, y, 0) = src->at(x, y, 0);

  blur(h, blur_kernel_size, blur_type);

  if(sharpen)
  {
    imgbuf* smooth = blurred_copy(h, 3, BLUR_BOX);
    combine(h, smooth, [](float s, float b) { return s + (s - b); });
    delete_imgbuf(smooth);
  }

  // h = (h - L) + shape_gain x L, with L the wide blur of h.
  if(shape_gain != 1)
  {
    imgbuf* large = blurred_copy(h, std::max(h->w, h->h) / WIDE_BLUR_FRACTION, BLUR_GAUSSIAN);
    combine(h, large, [&](float s, float l) { return s + ((float)shape_gain - 1.0f) * l; });
    delete_imgbuf(large);
  }

  imgbuf* n = new_imgbuf(src->w, src->h, 3);
  for(uint32_t y = 0; y < h->h; ++y)
    for(uint32_t x = 0; x < h->w; ++x)
    {
      // x to the right, y up the image.
      const float dx = h->at(clamp_index((int64_t)x + 1, h->w), y, 0)
                     - h->at(clamp_index((int64_t)x - 1, h->w), y, 0);
      const float dy = h->at(x, clamp_index((int64_t)y - 1, h->h), 0)
                     - h->at(x, clamp_index((int64_t)y + 1, h->h), 0);
      float nx = -(float)elevation * dx;
      float ny = -(float)elevation * dy;
      const float len = std::sqrt(nx * nx + ny * ny + 1.0f);
      if(inv_x)
        nx = -nx;
      if(inv_y)
        ny = -ny;
      float* out = &n->at(x, y, 0);
      out[0] = nx / len * 0.5f + 0.5f;
      out[1] = ny / len * 0.5f + 0.5f;
      out[2] = 1.0f / len * 0.5f + 0.5f;
    }
  delete_imgbuf(h);
  return n;
}
