// Lattice ("cage") deformer (native.md §10): free-form deformation (Sederberg & Parry 1986).
// The rest lattice is a regular nx × ny × nz grid on a box; a point's local coordinates (s,t,u) in
// the box weight the moved lattice points by the trivariate Bernstein polynomials of degree
// (nx−1, ny−1, nz−1). The rest lattice reproduces every point (linear precision), a translated
// lattice translates it. Points outside the box are extrapolated by the same polynomials.
// Lattice points are stored x-major: index (i·ny + j)·nz + k.
#include "deform.h"

#include <cmath>

namespace {

struct Cage {
    std::mutex mutex;
    int32_t slices[3] = {0, 0, 0};
    bool initialised = false, hasBox = false;
    bk::Vec3 min = bk::Vec3::Zero(), max = bk::Vec3::Zero();

    int64_t pointCount() const { return int64_t(slices[0]) * slices[1] * slices[2]; }
};

bk::IdTable<Cage> s_cages;

constexpr int32_t MaxPoints = 1 << 20;

std::shared_ptr<Cage> findCage(int32_t id, const char* name, int32_t& rc)
{
    auto cage = s_cages.find(id);
    rc = cage ? int32_t(bk::Success)
              : bk::fail(bk::InvalidId, std::string(name) + ": no cage with id " + std::to_string(id));
    return cage;
}

// Bernstein polynomials B_i^n(t), i = 0..n, for any real t.
void bernstein(int n, double t, std::vector<double>& out)
{
    out.assign(n + 1, 0.0);
    out[0] = 1.0;
    // de Casteljau-style build-up: B^m from B^(m−1).
    for (int m = 1; m <= n; ++m) {
        for (int i = m; i > 0; --i)
            out[i] = (1 - t) * out[i] + t * out[i - 1];
        out[0] *= 1 - t;
    }
}

}  // namespace

BK_EXPORT int32_t bkCageCreate(int32_t* cageId)
{
    return bk::guarded("bkCageCreate", [&]() -> int32_t {
        if (!cageId)
            return bk::fail(bk::WrongArgument, "bkCageCreate: no output id");
        *cageId = s_cages.add(std::make_shared<Cage>());
        return int32_t(bk::Success);
    });
}

// Lattice resolution: at least 2 points along each axis. Forgets any box set before.
BK_EXPORT int32_t bkCageInit(int32_t cageId, int32_t xSlice, int32_t ySlice, int32_t zSlice)
{
    return bk::guarded("bkCageInit", [&]() -> int32_t {
        int32_t rc;
        const auto cage = findCage(cageId, "bkCageInit", rc);
        if (!cage)
            return rc;
        if (xSlice < 2 || ySlice < 2 || zSlice < 2)
            return bk::fail(bk::WrongArgument, "bkCageInit: slice counts must be at least 2");
        if (int64_t(xSlice) * ySlice * zSlice > MaxPoints)
            return bk::fail(bk::WrongArgument, "bkCageInit: more than " + std::to_string(MaxPoints) + " lattice points");
        std::lock_guard<std::mutex> lock(cage->mutex);
        cage->slices[0] = xSlice;
        cage->slices[1] = ySlice;
        cage->slices[2] = zSlice;
        cage->initialised = true;
        cage->hasBox = false;
        return int32_t(bk::Success);
    });
}

// Stores the rest box bbCage = {minX, minY, minZ, maxX, maxY, maxZ} and writes its regular
// lattice, x-major, as N = nx·ny·nz xyz triples (maxCntrlPoints must be at least N).
BK_EXPORT int32_t bkCageSetVertices(int32_t cageId, const float* bbCage, float* outCtrlPoints, int32_t maxCntrlPoints)
{
    return bk::guarded("bkCageSetVertices", [&]() -> int32_t {
        int32_t rc;
        const auto cage = findCage(cageId, "bkCageSetVertices", rc);
        if (!cage)
            return rc;
        std::lock_guard<std::mutex> lock(cage->mutex);
        if (!cage->initialised)
            return bk::fail(bk::Incomplete, "bkCageSetVertices: bkCageInit has not succeeded");
        if (!bbCage || !outCtrlPoints)
            return bk::fail(bk::WrongArgument, "bkCageSetVertices: missing box or output array");
        const int64_t n = cage->pointCount();
        if (maxCntrlPoints < n)
            return bk::fail(bk::WrongSize, "bkCageSetVertices: room for " + std::to_string(maxCntrlPoints)
                                               + " points, the lattice has " + std::to_string(n));
        const bk::Vec3 lo(bbCage[0], bbCage[1], bbCage[2]), hi(bbCage[3], bbCage[4], bbCage[5]);
        if (!lo.allFinite() || !hi.allFinite())
            return bk::fail(bk::WrongArgument, "bkCageSetVertices: box is not finite");
        if ((hi - lo).minCoeff() < 0)
            return bk::fail(bk::Nothing, "bkCageSetVertices: the box is empty");
        cage->min = lo;
        cage->max = hi;
        cage->hasBox = true;
        const int nx = cage->slices[0], ny = cage->slices[1], nz = cage->slices[2];
        for (int i = 0; i < nx; ++i)
            for (int j = 0; j < ny; ++j)
                for (int k = 0; k < nz; ++k) {
                    const bk::Vec3 f(double(i) / (nx - 1), double(j) / (ny - 1), double(k) / (nz - 1));
                    const bk::Vec3 p = lo + f.cwiseProduct(hi - lo);
                    float* out = outCtrlPoints + 3 * ((int64_t(i) * ny + j) * nz + k);
                    for (int a = 0; a < 3; ++a)
                        out[a] = float(p[a]);
                }
        return int32_t(bk::Success);
    });
}

// Maps ctrlPointCount points through the lattice moved to newCagePts (cagePts must be N, x-major)
// into outDeformedPoints (room for maxDeformedPoint points, at least ctrlPointCount). A flat box
// axis (planar input) puts its points at the middle parameter, ½, and carries their offset from
// the box along that axis unchanged.
BK_EXPORT int32_t bkCageDeform(int32_t cageId, const float* ctrlPointPos, int32_t ctrlPointCount,
                               const float* newCagePts, int32_t cagePts, float* outDeformedPoints,
                               int32_t maxDeformedPoint)
{
    return bk::guarded("bkCageDeform", [&]() -> int32_t {
        int32_t rc;
        const auto cage = findCage(cageId, "bkCageDeform", rc);
        if (!cage)
            return rc;
        std::lock_guard<std::mutex> lock(cage->mutex);
        if (!cage->initialised || !cage->hasBox)
            return bk::fail(bk::Incomplete, "bkCageDeform: the cage has no lattice (bkCageInit, bkCageSetVertices)");
        const int64_t n = cage->pointCount();
        if (cagePts != n)
            return bk::fail(bk::WrongSize, "bkCageDeform: " + std::to_string(cagePts) + " cage points, the lattice has "
                                               + std::to_string(n));
        if (ctrlPointCount < 0)
            return bk::fail(bk::WrongArgument, "bkCageDeform: negative point count");
        if (maxDeformedPoint < ctrlPointCount)
            return bk::fail(bk::WrongSize, "bkCageDeform: room for " + std::to_string(maxDeformedPoint) + " points, "
                                               + std::to_string(ctrlPointCount) + " given");
        if (!newCagePts || (ctrlPointCount > 0 && (!ctrlPointPos || !outDeformedPoints)))
            return bk::fail(bk::WrongArgument, "bkCageDeform: missing point array");
        for (int64_t i = 0; i < 3 * n; ++i)
            if (!std::isfinite(newCagePts[i]))
                return bk::fail(bk::WrongArgument, "bkCageDeform: cage point " + std::to_string(i / 3) + " is not finite");

        const int nx = cage->slices[0], ny = cage->slices[1], nz = cage->slices[2];
        const bk::Vec3 extent = cage->max - cage->min;
        const double largest = extent.maxCoeff();
        bool flat[3];
        for (int a = 0; a < 3; ++a)
            flat[a] = !(extent[a] > 1e-6 * largest);
        std::vector<bk::Vec3> lattice(n);
        for (int64_t i = 0; i < n; ++i)
            lattice[i] = bk::Vec3(newCagePts[3 * i], newCagePts[3 * i + 1], newCagePts[3 * i + 2]);

        std::vector<double> bx, by, bz;
        for (int p = 0; p < ctrlPointCount; ++p) {
            const bk::Vec3 point(ctrlPointPos[3 * p], ctrlPointPos[3 * p + 1], ctrlPointPos[3 * p + 2]);
            if (!point.allFinite())
                return bk::fail(bk::WrongArgument, "bkCageDeform: point " + std::to_string(p) + " is not finite");
            bk::Vec3 param, carried = bk::Vec3::Zero();
            for (int a = 0; a < 3; ++a) {
                if (flat[a]) {
                    param[a] = 0.5;
                    carried[a] = point[a] - cage->min[a];
                } else {
                    param[a] = (point[a] - cage->min[a]) / extent[a];
                }
            }
            bernstein(nx - 1, param.x(), bx);
            bernstein(ny - 1, param.y(), by);
            bernstein(nz - 1, param.z(), bz);
            bk::Vec3 result = bk::Vec3::Zero();
            for (int i = 0; i < nx; ++i) {
                bk::Vec3 plane = bk::Vec3::Zero();
                for (int j = 0; j < ny; ++j) {
                    const bk::Vec3* row = &lattice[(int64_t(i) * ny + j) * nz];
                    bk::Vec3 line = bk::Vec3::Zero();
                    for (int k = 0; k < nz; ++k)
                        line += bz[k] * row[k];
                    plane += by[j] * line;
                }
                result += bx[i] * plane;
            }
            result += carried;
            for (int a = 0; a < 3; ++a)
                outDeformedPoints[3 * p + a] = float(result[a]);
        }
        return int32_t(bk::Success);
    });
}

// Frees the cage; unknown ids (-1 after a failed create, or already deleted) return 6.
BK_EXPORT int32_t bkCageDelete(int32_t cageId)
{
    if (!s_cages.remove(cageId))
        return bk::fail(bk::InvalidId, "bkCageDelete: no cage with id " + std::to_string(cageId));
    return bk::Success;
}
