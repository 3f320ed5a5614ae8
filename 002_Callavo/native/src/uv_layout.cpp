// UV island packing, "UDIM layout" (native.md §6): bkBeginUvLayout, one bkPushUvLayoutMesh per
// mesh, bkEndUvLayout. The islands of every pushed mesh are packed together into the unit tile
// [0,1]² (UDIM 1001) without overlap, and End writes the moved UVs back into the arrays that were
// pushed (UnwrapUtils.LayoutMeshes reads them from there).
//
// * An island is a connected set of faces in UV: faces sharing a vertex, or vertices with the
//   same UV (seams that only split normals stay in one island).
// * Islands keep their orientation and their relative scale, so all keep one texel density. The
//   layout keeps the scale it was given (uv·canvasSize stays in model units) when the islands fit;
//   otherwise all are scaled down by the one largest factor that lets them fit.
// * Islands are at least padding/imageSize apart, and half of that from the tile border.
// * Packing: skyline, bottom-left, islands' bounding boxes by decreasing height.
//
// The caller keeps the arrays pinned from Begin to End; End still checks that each array holds
// what was pushed before writing it (an array moved by a collector would hold other contents),
// and refuses the whole layout otherwise.
#include "callavo.h"

#include <algorithm>
#include <cmath>
#include <cstring>
#include <limits>
#include <mutex>
#include <numeric>
#include <unordered_map>

namespace {

struct Island {
    std::vector<int> vertices;
    double minU, minV, width, height;
};

struct PushedMesh {
    float* uv = nullptr;
    int32_t vertexCount = 0;
    std::vector<float> pushed;  // the UVs as pushed
    std::vector<Island> islands;
};

struct LayoutSession {
    std::mutex mutex;
    bool begun = false;
    int32_t meshCount = 0;
    int32_t pushCount = 0;
    std::string pushFailure;  // first failed push, if any
    uint32_t imageSize = 0, padding = 0;
    std::vector<PushedMesh> meshes;
} s_layout;

int findRoot(std::vector<int>& parent, int i)
{
    while (parent[i] != i)
        i = parent[i] = parent[parent[i]];
    return i;
}

std::vector<Island> findIslands(const float* uv, int vertexCount, const int32_t* tris, int triCount)
{
    std::vector<int> parent(vertexCount);
    std::iota(parent.begin(), parent.end(), 0);
    auto unite = [&](int a, int b) {
        a = findRoot(parent, a), b = findRoot(parent, b);
        if (a != b)
            parent[std::max(a, b)] = std::min(a, b);
    };
    std::vector<char> used(vertexCount, 0);
    for (int t = 0; t < triCount; ++t)
        for (int k = 0; k < 3; ++k) {
            used[tris[3 * t + k]] = 1;
            unite(tris[3 * t + k], tris[3 * t + (k + 1) % 3]);
        }
    std::unordered_map<uint64_t, int> byPosition;
    for (int v = 0; v < vertexCount; ++v) {
        if (!used[v])
            continue;
        float u = uv[2 * v], w = uv[2 * v + 1];
        u = u == 0 ? 0.0f : u, w = w == 0 ? 0.0f : w;  // -0 and +0 are one position
        uint32_t bu, bw;
        std::memcpy(&bu, &u, 4);
        std::memcpy(&bw, &w, 4);
        const auto it = byPosition.emplace(uint64_t(bu) << 32 | bw, v).first;
        unite(it->second, v);
    }
    std::vector<int> islandOf(vertexCount, -1);
    std::vector<Island> islands;
    for (int v = 0; v < vertexCount; ++v) {
        if (!used[v])
            continue;
        const int root = findRoot(parent, v);
        if (islandOf[root] < 0) {
            islandOf[root] = int(islands.size());
            islands.emplace_back();
        }
        islands[islandOf[root]].vertices.push_back(v);
    }
    for (Island& island : islands) {
        double minU = std::numeric_limits<double>::infinity(), minV = minU, maxU = -minU, maxV = -minU;
        for (int v : island.vertices) {
            minU = std::min(minU, double(uv[2 * v])), maxU = std::max(maxU, double(uv[2 * v]));
            minV = std::min(minV, double(uv[2 * v + 1])), maxV = std::max(maxV, double(uv[2 * v + 1]));
        }
        island.minU = minU, island.minV = minV, island.width = maxU - minU, island.height = maxV - minV;
    }
    return islands;
}

struct Box {
    double w, h;  // padded size
    double x = 0, y = 0;
};

// Skyline bottom-left packing of boxes (already sorted) into the unit square; false if one does
// not fit.
bool packSkyline(std::vector<Box>& boxes, const std::vector<size_t>& order)
{
    struct Segment {
        double x, y, w;
    };
    std::vector<Segment> sky{{0, 0, 1}};
    constexpr double Eps = 1e-12;
    for (size_t index : order) {
        Box& box = boxes[index];
        if (box.w > 1 + Eps || box.h > 1 + Eps)
            return false;
        double bestTop = std::numeric_limits<double>::infinity(), bestX = 0, bestY = 0;
        size_t bestSeg = sky.size();
        for (size_t i = 0; i < sky.size(); ++i) {
            const double x = sky[i].x;
            if (x + box.w > 1 + Eps)
                break;
            double y = 0;
            for (size_t j = i; j < sky.size() && sky[j].x < x + box.w - Eps; ++j)
                y = std::max(y, sky[j].y);
            const double top = y + box.h;
            if (top <= 1 + Eps && (top < bestTop - Eps || (std::abs(top - bestTop) <= Eps && x < bestX)))
                bestTop = top, bestX = x, bestY = y, bestSeg = i;
        }
        if (bestSeg == sky.size())
            return false;
        box.x = bestX, box.y = bestY;
        // Raise the skyline over [x, x + w).
        const double right = bestX + box.w;
        std::vector<Segment> next;
        next.reserve(sky.size() + 2);
        for (const Segment& s : sky)
            if (s.x < bestX - Eps)
                next.push_back({s.x, s.y, std::min(s.x + s.w, bestX) - s.x});
        next.push_back({bestX, bestTop, box.w});
        for (const Segment& s : sky)
            if (s.x + s.w > right + Eps)
                next.push_back({std::max(s.x, right), s.y, s.x + s.w - std::max(s.x, right)});
        // Merge neighbours at the same height.
        sky.clear();
        for (const Segment& s : next) {
            if (!sky.empty() && std::abs(sky.back().y - s.y) <= Eps)
                sky.back().w = s.x + s.w - sky.back().x;
            else
                sky.push_back(s);
        }
    }
    return true;
}

}  // namespace

// Starts a layout of meshCount meshes into an imageSize-pixel tile with padding pixels between
// islands; drops any unfinished earlier layout.
BK_EXPORT int32_t bkBeginUvLayout(int32_t meshCount, uint32_t imageSize, uint32_t padding)
{
    return bk::guarded("bkBeginUvLayout", [&]() -> int32_t {
        std::lock_guard<std::mutex> lock(s_layout.mutex);
        s_layout.begun = false;
        s_layout.meshes.clear();
        if (meshCount < 0)
            return bk::fail(bk::WrongArgument, "bkBeginUvLayout: negative mesh count");
        if (imageSize == 0)
            return bk::fail(bk::WrongArgument, "bkBeginUvLayout: image size is 0");
        if (uint64_t(padding) * 2 >= imageSize)
            return bk::fail(bk::WrongArgument, "bkBeginUvLayout: padding of " + std::to_string(padding)
                                                   + " pixels leaves no room in a " + std::to_string(imageSize)
                                                   + "-pixel image");
        s_layout.begun = true;
        s_layout.meshCount = meshCount;
        s_layout.pushCount = 0;
        s_layout.pushFailure.clear();
        s_layout.imageSize = imageSize;
        s_layout.padding = padding;
        s_layout.meshes.reserve(meshCount);
        return int32_t(bk::Success);
    });
}

// Adds one mesh: 2 floats per vertex (rewritten by End), 3 ints per triangle. A mesh without
// triangles has no island and keeps its UVs.
BK_EXPORT int32_t bkPushUvLayoutMesh(float* uvcoords, int32_t vertexCount, const int32_t* triangles,
                                     int32_t triangleCount)
{
    return bk::guarded("bkPushUvLayoutMesh", [&]() -> int32_t {
        std::lock_guard<std::mutex> lock(s_layout.mutex);
        if (!s_layout.begun)
            return bk::fail(bk::Incomplete, "bkPushUvLayoutMesh: no layout begun");
        if (s_layout.pushCount >= s_layout.meshCount)
            return bk::fail(bk::WrongSize, "bkPushUvLayoutMesh: more meshes pushed than the "
                                               + std::to_string(s_layout.meshCount) + " announced");
        const int index = s_layout.pushCount++;
        auto failPush = [&](int32_t code, const std::string& msg) {
            const std::string text = "bkPushUvLayoutMesh: mesh " + std::to_string(index) + ": " + msg;
            if (s_layout.pushFailure.empty())
                s_layout.pushFailure = text;
            return bk::fail(code, text);
        };
        if (vertexCount < 0 || triangleCount < 0)
            return failPush(bk::WrongArgument, "negative count");
        if ((vertexCount > 0 && !uvcoords) || (triangleCount > 0 && !triangles))
            return failPush(bk::WrongArgument, "missing UV or triangle array");
        for (int64_t i = 0; i < 2 * int64_t(vertexCount); ++i)
            if (!std::isfinite(uvcoords[i]))
                return failPush(bk::WrongArgument, "UV " + std::to_string(i / 2) + " is not finite");
        for (int64_t i = 0; i < 3 * int64_t(triangleCount); ++i)
            if (triangles[i] < 0 || triangles[i] >= vertexCount)
                return failPush(bk::WrongArgument, "triangle " + std::to_string(i / 3) + " has vertex index "
                                                       + std::to_string(triangles[i]) + " out of range");
        PushedMesh mesh;
        mesh.uv = uvcoords;
        mesh.vertexCount = vertexCount;
        mesh.pushed.assign(uvcoords, uvcoords + 2 * size_t(vertexCount));
        mesh.islands = findIslands(uvcoords, vertexCount, triangles, triangleCount);
        s_layout.meshes.push_back(std::move(mesh));
        return int32_t(bk::Success);
    });
}

// Packs every pushed island and writes the new UVs. Fails, writing nothing, when fewer meshes were
// pushed than announced, a push failed, or an array no longer holds what was pushed.
BK_EXPORT int32_t bkEndUvLayout(void)
{
    return bk::guarded("bkEndUvLayout", [&]() -> int32_t {
        std::lock_guard<std::mutex> lock(s_layout.mutex);
        if (!s_layout.begun)
            return bk::fail(bk::Incomplete, "bkEndUvLayout: no layout begun");
        s_layout.begun = false;
        std::vector<PushedMesh> meshes = std::move(s_layout.meshes);
        s_layout.meshes.clear();
        if (!s_layout.pushFailure.empty())
            return bk::fail(bk::Error, "bkEndUvLayout: nothing laid out, as a push failed (" + s_layout.pushFailure + ")");
        if (s_layout.pushCount != s_layout.meshCount)
            return bk::fail(bk::Error, "bkEndUvLayout: " + std::to_string(s_layout.pushCount) + " meshes pushed, "
                                           + std::to_string(s_layout.meshCount) + " announced");

        struct Ref {
            size_t mesh, island;
        };
        std::vector<Ref> refs;
        double maxSide = 0;
        for (size_t m = 0; m < meshes.size(); ++m)
            for (size_t i = 0; i < meshes[m].islands.size(); ++i) {
                refs.push_back({m, i});
                maxSide = std::max({maxSide, meshes[m].islands[i].width, meshes[m].islands[i].height});
            }
        if (refs.empty())
            return int32_t(bk::Success);

        const double pad = double(s_layout.padding) / double(s_layout.imageSize);
        std::vector<Box> boxes(refs.size());
        std::vector<size_t> order(refs.size());
        std::iota(order.begin(), order.end(), 0);
        auto tryScale = [&](double scale) {
            for (size_t k = 0; k < refs.size(); ++k) {
                const Island& island = meshes[refs[k].mesh].islands[refs[k].island];
                boxes[k] = Box{island.width * scale + pad, island.height * scale + pad};
            }
            std::sort(order.begin(), order.end(), [&](size_t a, size_t b) {
                return boxes[a].h != boxes[b].h ? boxes[a].h > boxes[b].h : boxes[a].w > boxes[b].w;
            });
            return packSkyline(boxes, order);
        };

        double scale = 1;
        if (!tryScale(1)) {
            // The largest common scale that fits: every island must fit alone, and their padded
            // areas together must not exceed the tile.
            double area = 0;
            for (const Ref& r : refs) {
                const Island& island = meshes[r.mesh].islands[r.island];
                area += island.width * island.height;
            }
            double hi = maxSide > 0 ? std::min(1.0, (1 - pad) / maxSide) : 1.0;
            if (area > 0)
                hi = std::min(hi, std::sqrt(1.0 / area));
            double lo = 0;
            for (int iteration = 0; iteration < 40 && hi - lo > 1e-6 * hi; ++iteration) {
                const double mid = (lo + hi) / 2;
                (tryScale(mid) ? lo : hi) = mid;
            }
            if (lo <= 0 || !tryScale(lo))
                return bk::fail(bk::Error, "bkEndUvLayout: the islands cannot be fitted into the tile with this padding");
            scale = lo;
        }

        // The arrays must still hold what was pushed.
        for (size_t m = 0; m < meshes.size(); ++m)
            if (meshes[m].vertexCount > 0
                && std::memcmp(meshes[m].uv, meshes[m].pushed.data(), meshes[m].pushed.size() * sizeof(float)) != 0)
                return bk::fail(bk::Error, "bkEndUvLayout: the UV array of mesh " + std::to_string(m)
                                               + " changed or moved after it was pushed; nothing written");

        for (size_t k = 0; k < refs.size(); ++k) {
            PushedMesh& mesh = meshes[refs[k].mesh];
            const Island& island = mesh.islands[refs[k].island];
            const double x = boxes[k].x + pad / 2, y = boxes[k].y + pad / 2;
            for (int v : island.vertices) {
                mesh.uv[2 * v] = float(x + (mesh.pushed[2 * v] - island.minU) * scale);
                mesh.uv[2 * v + 1] = float(y + (mesh.pushed[2 * v + 1] - island.minV) * scale);
            }
        }
        return int32_t(bk::Success);
    });
}
