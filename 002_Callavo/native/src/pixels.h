// Byte order of the host's 32- and 24-bit bitmaps (native.md §4, §11), shared by the UV editor
// rasteriser and the glTF texture encoder.
//
// Eto.Mac keeps Format32bppRgba bitmaps as R,G,B,A in memory (its TranslateArgbToData swaps the
// 0xAARRGGBB of Color.ToArgb()); Windows bitmaps keep B,G,R,A. The default is the macOS order;
// build with -DCALLAVO_PIXELS_BGRA for a host whose bitmaps are B,G,R,A.
#pragma once

#include <cstdint>

namespace bk {

#ifdef CALLAVO_PIXELS_BGRA
constexpr bool HostPixelsBgra = true;
#else
constexpr bool HostPixelsBgra = false;
#endif

// Byte offsets of red and blue in a host pixel (green is 1, alpha 3).
constexpr int HostRed = HostPixelsBgra ? 2 : 0;
constexpr int HostBlue = HostPixelsBgra ? 0 : 2;

}  // namespace bk
