// The image buffer behind each handle that src/Core.cs passes around: float samples, 1 or 3
// channels, rows padded to ALIGNMENT bytes.
#pragma once

#include <algorithm>
#include <cstddef>
#include <cstdint>

#ifdef _WIN32
#define CORE_API extern "C" __declspec(dllexport)
#else
#define CORE_API extern "C"
#endif

struct imgbuf
{
  static constexpr uint32_t ALIGNMENT = 16;

  uint32_t w, h, channels;
  uint32_t stride_elems;
  float* data;

  float* row(uint32_t y) const { return data + (size_t)y * stride_elems; }
  float& at(uint32_t x, uint32_t y, uint32_t c) const { return row(y)[x * channels + c]; }
};

imgbuf* new_imgbuf(uint32_t w, uint32_t h, uint32_t channels);
imgbuf* clone_imgbuf(const imgbuf* src);

// 0.299 R + 0.587 G + 0.114 B; a 1-channel pixel is its own luminance.
inline float luminance(const float* p, uint32_t channels)
{
  return channels < 3 ? p[0] : 0.299f * p[0] + 0.587f * p[1] + 0.114f * p[2];
}

// Clamped to 0..1 and rounded to 0..255.
inline uint8_t to_byte(float v)
{
  return (uint8_t)(std::clamp(v, 0.0f, 1.0f) * 255.0f + 0.5f);
}

CORE_API void delete_imgbuf(imgbuf* buf);
CORE_API void copy_imgbuf_content(imgbuf* out, const imgbuf* src);
