// Licence and system entry points (native.md §3). No call here passes a licence check:
// bkCheckLicense always refuses, and bkCheckValidLicense only records the date it is given.
#include "callavo.h"

#include <unistd.h>

#include <algorithm>
#include <array>
#include <cstring>
#include <fstream>
#include <mutex>

namespace {

std::mutex s_systemMutex;
std::string s_osVersion, s_hostVersion;
int32_t s_releaseYear = 0, s_releaseMonth = 0, s_releaseDay = 0;

// Copies text into a caller buffer of max bytes, NUL included (truncating).
void copyOut(const std::string& text, char* out, int32_t max)
{
    const size_t n = std::min(text.size(), size_t(max) - 1);
    std::memcpy(out, text.data(), n);
    out[n] = '\0';
}

std::string sha1Hex(const std::string& text)
{
    uint32_t h[5] = {0x67452301u, 0xEFCDAB89u, 0x98BADCFEu, 0x10325476u, 0xC3D2E1F0u};
    std::string msg = text + '\x80';
    while (msg.size() % 64 != 56)
        msg += '\0';
    const uint64_t bits = uint64_t(text.size()) * 8;
    for (int i = 7; i >= 0; --i)
        msg += char((bits >> (8 * i)) & 0xFF);
    auto rol = [](uint32_t v, int s) { return (v << s) | (v >> (32 - s)); };
    for (size_t block = 0; block < msg.size(); block += 64) {
        uint32_t w[80];
        for (int i = 0; i < 16; ++i)
            w[i] = uint32_t(uint8_t(msg[block + 4 * i])) << 24 | uint32_t(uint8_t(msg[block + 4 * i + 1])) << 16
                 | uint32_t(uint8_t(msg[block + 4 * i + 2])) << 8 | uint32_t(uint8_t(msg[block + 4 * i + 3]));
        for (int i = 16; i < 80; ++i)
            w[i] = rol(w[i - 3] ^ w[i - 8] ^ w[i - 14] ^ w[i - 16], 1);
        uint32_t a = h[0], b = h[1], c = h[2], d = h[3], e = h[4];
        for (int i = 0; i < 80; ++i) {
            uint32_t f, k;
            if (i < 20)      { f = (b & c) | (~b & d);          k = 0x5A827999u; }
            else if (i < 40) { f = b ^ c ^ d;                   k = 0x6ED9EBA1u; }
            else if (i < 60) { f = (b & c) | (b & d) | (c & d); k = 0x8F1BBCDCu; }
            else             { f = b ^ c ^ d;                   k = 0xCA62C1D6u; }
            const uint32_t t = rol(a, 5) + f + e + k + w[i];
            e = d; d = c; c = rol(b, 30); b = a; a = t;
        }
        h[0] += a; h[1] += b; h[2] += c; h[3] += d; h[4] += e;
    }
    static const char* digits = "0123456789abcdef";
    std::string hex;
    for (uint32_t v : h)
        for (int s = 28; s >= 0; s -= 4)
            hex += digits[(v >> s) & 0xF];
    return hex;
}

// The machine's identity: the systemd/D-Bus machine id, else the host name.
std::string machineIdentity()
{
    for (const char* path : {"/etc/machine-id", "/var/lib/dbus/machine-id"}) {
        std::ifstream in(path);
        std::string id;
        if (in >> id && !id.empty())
            return id;
    }
    std::array<char, 256> host{};
    if (gethostname(host.data(), host.size() - 1) == 0 && host[0] != '\0')
        return host.data();
    return std::string();
}

// A 40-character hex id, stable per machine; empty when the machine has no identity.
std::string hardwareId()
{
    const std::string identity = machineIdentity();
    return identity.empty() ? std::string() : sha1Hex("callavo-hwid:" + identity);
}

}  // namespace

BK_EXPORT int32_t bkSetOsVersion(const char* osVersion, const char* rhVersion)
{
    std::lock_guard<std::mutex> lock(s_systemMutex);
    s_osVersion = osVersion ? osVersion : "";
    s_hostVersion = rhVersion ? rhVersion : "";
    return bk::Success;
}

BK_EXPORT int32_t bkHardwareId(char* outHwid, int32_t maxsize)
{
    return bk::guarded("bkHardwareId", [&]() -> int32_t {
        if (!outHwid || maxsize <= 0)
            return bk::fail(bk::WrongArgument, "bkHardwareId: no output buffer");
        outHwid[0] = '\0';
        const std::string id = hardwareId();
        if (id.empty())
            return bk::fail(bk::Error, "bkHardwareId: this machine has no machine id or host name");
        if (size_t(maxsize) <= id.size())
            return bk::fail(bk::WrongSize, "bkHardwareId: buffer of " + std::to_string(maxsize) + " bytes is too small");
        copyOut(id, outHwid, maxsize);
        return bk::Success;
    });
}

BK_EXPORT int32_t bkCheckValidLicense(int32_t year, int32_t month, int32_t day)
{
    if (year < 1 || month < 1 || month > 12 || day < 1 || day > 31)
        return bk::fail(bk::WrongArgument, "bkCheckValidLicense: invalid date");
    std::lock_guard<std::mutex> lock(s_systemMutex);
    s_releaseYear = year;
    s_releaseMonth = month;
    s_releaseDay = day;
    return bk::Success;
}

BK_EXPORT int32_t bkCheckLicense(const char* licenseFile, const char* cacheFile, const char* feature, int32_t isEval,
                                 char* hwid, int32_t maxstrsize)
{
    (void)licenseFile, (void)cacheFile, (void)feature, (void)isEval;
    return bk::guarded("bkCheckLicense", [&]() -> int32_t {
        if (hwid && maxstrsize > 0)
            copyOut(hardwareId(), hwid, maxstrsize);
        return bk::fail(bk::Unlicensed, "no valid licence");
    });
}

BK_EXPORT int32_t bkReadLastError(char* errorLog, int32_t maxSize)
{
    if (!errorLog || maxSize <= 0)
        return bk::WrongArgument;
    copyOut(bk::lastError(), errorLog, maxSize);
    return bk::Success;
}
