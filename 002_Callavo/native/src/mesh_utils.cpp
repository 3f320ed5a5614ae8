// Mesh utils (native.md §13): Gaussian curvature with its colour-map value, and marching cubes
// with the stored "last mesh" that bkReadLastMesh copies out.
#include "callavo.h"

#include <algorithm>
#include <array>
#include <cmath>
#include <deque>
#include <limits>
#include <map>
#include <mutex>
#include <unordered_map>

namespace {

constexpr double Pi = 3.14159265358979323846;

// Gives vertices with identical coordinates one id, so that seams of unwelded meshes (UV or
// normal splits) do not read as boundaries. Returns the id of each vertex and the welded positions.
std::vector<int> weldByPosition(const bk::TriMesh& m, std::vector<bk::Vec3>& positions)
{
    std::map<std::array<float, 3>, int> ids;
    std::vector<int> welded(m.vertCount);
    for (int v = 0; v < m.vertCount; ++v) {
        const std::array<float, 3> key{m.verts[3 * v], m.verts[3 * v + 1], m.verts[3 * v + 2]};
        const auto it = ids.emplace(key, int(positions.size())).first;
        if (it->second == int(positions.size()))
            positions.push_back(m.vertex(v));
        welded[v] = it->second;
    }
    return welded;
}

struct LastMesh {
    std::mutex mutex;
    bool stored = false;
    std::vector<float> vertices;
    std::vector<int32_t> triangles;
} s_lastMesh;

}  // namespace

// K = angle defect (2π − Σθ) over the mixed Voronoi area (Meyer et al. 2003) at interior vertices;
// boundary vertices take the mean of their neighbours' values, spreading inward-out. The colour map
// is 0.5 + 0.5·K/s clamped to [0,1], s the 95th percentile of |K|: above 0.5 where the surface is
// curved like a sphere (K > 0), below 0.5 where it is a saddle (K < 0), 0.5 where it is flat.
BK_EXPORT int32_t bkComputeGaussianCurvature(const float* vertices, int32_t vertCount, const int32_t* triangles,
                                             int32_t triangleCount, double* outGaussianCurvature,
                                             double* outNormalColormap)
{
    return bk::guarded("bkComputeGaussianCurvature", [&]() -> int32_t {
        const bk::TriMesh mesh{vertices, vertCount, triangles, triangleCount};
        if (const int32_t rc = bk::checkMesh("bkComputeGaussianCurvature", mesh))
            return rc;
        if (!outGaussianCurvature || !outNormalColormap)
            return bk::fail(bk::WrongArgument, "bkComputeGaussianCurvature: missing output array");
        std::vector<bk::Vec3> pos;
        const std::vector<int> welded = weldByPosition(mesh, pos);
        const int n = int(pos.size());
        std::vector<double> angleSum(n, 0.0), area(n, 0.0), curvature(n, 0.0);
        std::vector<std::vector<int>> neighbours(n);
        std::map<std::pair<int, int>, int> edgeUse;
        for (int t = 0; t < triangleCount; ++t) {
            const int w[3] = {welded[triangles[3 * t]], welded[triangles[3 * t + 1]], welded[triangles[3 * t + 2]]};
            if (w[0] == w[1] || w[1] == w[2] || w[2] == w[0])
                continue;
            const double triArea = 0.5 * (pos[w[1]] - pos[w[0]]).cross(pos[w[2]] - pos[w[0]]).norm();
            double angle[3];
            for (int k = 0; k < 3; ++k) {
                const bk::Vec3 u = pos[w[(k + 1) % 3]] - pos[w[k]], v = pos[w[(k + 2) % 3]] - pos[w[k]];
                angle[k] = std::atan2(u.cross(v).norm(), u.dot(v));
            }
            const int obtuse = int(std::find_if(angle, angle + 3, [](double x) { return x > Pi / 2; }) - angle);
            for (int k = 0; k < 3; ++k) {
                const int a = w[k], b = w[(k + 1) % 3];
                ++edgeUse[std::minmax(a, b)];
                neighbours[a].push_back(b);
                neighbours[b].push_back(a);
                if (triArea <= 0)
                    continue;
                angleSum[a] += angle[k];
                if (obtuse < 3) {
                    area[a] += obtuse == k ? triArea / 2 : triArea / 4;
                } else {
                    const int j = (k + 1) % 3, l = (k + 2) % 3;
                    area[a] += ((pos[w[j]] - pos[a]).squaredNorm() / std::tan(angle[l])
                              + (pos[w[l]] - pos[a]).squaredNorm() / std::tan(angle[j])) / 8;
                }
            }
        }
        // Interior: referenced, and every incident edge shared by exactly two triangles.
        std::vector<char> known(n, 0);
        for (int v = 0; v < n; ++v)
            known[v] = !neighbours[v].empty();
        for (const auto& [edge, uses] : edgeUse)
            if (uses != 2)
                known[edge.first] = known[edge.second] = 0;
        for (int v = 0; v < n; ++v)
            if (known[v])
                curvature[v] = area[v] > 0 ? (2 * Pi - angleSum[v]) / area[v] : 0.0;
        for (bool spread = true; spread;) {
            spread = false;
            std::vector<int> reached;
            for (int v = 0; v < n; ++v) {
                if (known[v] || neighbours[v].empty())
                    continue;
                double sum = 0;
                int count = 0;
                for (int u : neighbours[v])
                    if (known[u])
                        sum += curvature[u], ++count;
                if (count > 0)
                    curvature[v] = sum / count, reached.push_back(v);
            }
            for (int v : reached)
                known[v] = spread = true;
        }
        std::vector<double> magnitudes;
        for (int v = 0; v < n; ++v)
            if (curvature[v] != 0)
                magnitudes.push_back(std::abs(curvature[v]));
        double scale = 0;
        if (!magnitudes.empty()) {
            const auto at = magnitudes.begin() + (magnitudes.size() - 1) * 95 / 100;
            std::nth_element(magnitudes.begin(), at, magnitudes.end());
            scale = *at;
        }
        for (int v = 0; v < vertCount; ++v) {
            const double k = curvature[welded[v]];
            outGaussianCurvature[v] = k;
            outNormalColormap[v] = scale > 0 ? 0.5 + 0.5 * std::clamp(k / scale, -1.0, 1.0) : 0.5;
        }
        return int32_t(bk::Success);
    });
}

// The closed surface at distance r = half a voxel around the input, extracted by marching cubes.
// The grid has voxelSize cells along the longest bounding-box side (the caller passes a count) and
// a margin of two cells. Grid nodes farther than r from the mesh that are connected to the grid's
// border are outside; all others are inside, so sealed-off cavities are filled and an open mesh
// gets a thin closed shell. Each cell's polygons are traced on its faces (ambiguous faces decided
// by the face's mean value, the same from both cells), so neighbouring cells agree and the result
// is closed; its vertices are then moved onto the offset surface. Triangles face outward.
BK_EXPORT int32_t bkMarchingCube(const float* vertices, int32_t vertexCount, const int32_t* triangles,
                                 int32_t triCount, int32_t* outVertItemCount, int32_t* outTriItemCount,
                                 int32_t voxelSize)
{
    return bk::guarded("bkMarchingCube", [&]() -> int32_t {
        {
            std::lock_guard<std::mutex> lock(s_lastMesh.mutex);
            s_lastMesh.stored = false;
        }
        const bk::TriMesh mesh{vertices, vertexCount, triangles, triCount};
        if (const int32_t rc = bk::checkMesh("bkMarchingCube", mesh))
            return rc;
        if (!outVertItemCount || !outTriItemCount)
            return bk::fail(bk::WrongArgument, "bkMarchingCube: missing output count");
        constexpr int MaxCells = 400;
        if (voxelSize < 1 || voxelSize > MaxCells)
            return bk::fail(bk::WrongArgument, "bkMarchingCube: voxel count " + std::to_string(voxelSize)
                                                   + " is outside 1.." + std::to_string(MaxCells));
        Eigen::AlignedBox3d bounds;
        bounds.setEmpty();
        for (int v = 0; v < vertexCount; ++v)
            bounds.extend(mesh.vertex(v));
        const double side = bounds.sizes().maxCoeff();
        if (!(side > 0))
            return bk::fail(bk::Nothing, "bkMarchingCube: the mesh has no extent");

        const double h = side / voxelSize, r = 0.5 * h, band = 2 * h;
        constexpr int Margin = 2;
        const bk::Vec3 origin = bounds.min() - bk::Vec3::Constant(Margin * h);
        int dims[3];
        for (int a = 0; a < 3; ++a)
            dims[a] = int(std::ceil(bounds.sizes()[a] / h - 1e-9)) + 1 + 2 * Margin;
        const int64_t nodeCount = int64_t(dims[0]) * dims[1] * dims[2];
        auto node = [&](int i, int j, int k) { return (int64_t(k) * dims[1] + j) * dims[0] + i; };
        auto nodePos = [&](int64_t id) {
            return bk::Vec3(origin.x() + h * double(id % dims[0]), origin.y() + h * double(id / dims[0] % dims[1]),
                            origin.z() + h * double(id / (int64_t(dims[0]) * dims[1])));
        };

        // Distance to the mesh, exact within the band around each triangle, infinite beyond.
        std::vector<float> dist(nodeCount, std::numeric_limits<float>::infinity());
        for (int t = 0; t < triCount; ++t) {
            const bk::Vec3 a = mesh.corner(t, 0), b = mesh.corner(t, 1), c = mesh.corner(t, 2);
            int lo[3], hi[3];
            for (int d = 0; d < 3; ++d) {
                lo[d] = std::max(0, int(std::ceil((std::min({a[d], b[d], c[d]}) - band - origin[d]) / h)));
                hi[d] = std::min(dims[d] - 1, int(std::floor((std::max({a[d], b[d], c[d]}) + band - origin[d]) / h)));
            }
            for (int k = lo[2]; k <= hi[2]; ++k)
                for (int j = lo[1]; j <= hi[1]; ++j)
                    for (int i = lo[0]; i <= hi[0]; ++i) {
                        const int64_t id = node(i, j, k);
                        const bk::Vec3 p = nodePos(id);
                        dist[id] = std::min(dist[id], float((bk::closestOnTriangle(p, a, b, c) - p).norm()));
                    }
        }

        // Outside: farther than r and connected to the border (node 0 lies in the margin).
        std::vector<char> outside(nodeCount, 0);
        std::deque<int64_t> queue{0};
        outside[0] = 1;
        const int64_t steps[3] = {1, dims[0], int64_t(dims[0]) * dims[1]};
        while (!queue.empty()) {
            const int64_t id = queue.front();
            queue.pop_front();
            const int64_t coord[3] = {id % dims[0], id / dims[0] % dims[1], id / steps[2]};
            for (int a = 0; a < 3; ++a)
                for (int s = -1; s <= 1; s += 2) {
                    if (coord[a] + s < 0 || coord[a] + s >= dims[a])
                        continue;
                    const int64_t next = id + s * steps[a];
                    if (!outside[next] && dist[next] > r)
                        outside[next] = 1, queue.push_back(next);
                }
        }
        auto value = [&](int64_t id) { return outside[id] ? dist[id] - r : std::min(dist[id] - r, 0.0); };

        // Cube corner c sits at offset (c&1, c>>1&1, c>>2&1); faces list corners counter-clockwise
        // seen from outside the cube.
        static const int faces[6][4] = {{0, 4, 6, 2}, {1, 3, 7, 5}, {0, 1, 5, 4}, {2, 6, 7, 3}, {0, 2, 3, 1}, {4, 5, 7, 6}};
        std::vector<float> outVerts;
        std::vector<int32_t> outTris;
        std::unordered_map<int64_t, int> edgeVertex;
        for (int k = 0; k + 1 < dims[2]; ++k)
            for (int j = 0; j + 1 < dims[1]; ++j)
                for (int i = 0; i + 1 < dims[0]; ++i) {
                    int64_t corner[8];
                    int insideCount = 0;
                    bool in[8];
                    for (int c = 0; c < 8; ++c) {
                        corner[c] = node(i + (c & 1), j + (c >> 1 & 1), k + (c >> 2 & 1));
                        in[c] = !outside[corner[c]];
                        insideCount += in[c];
                    }
                    if (insideCount == 0 || insideCount == 8)
                        continue;
                    // Cube edge (a,b) has local id lo*3 + axis; next[] links an edge point where the
                    // polygon leaves a face's inside region to where it re-enters.
                    auto edgeId = [](int a, int b) { return std::min(a, b) * 3 + (a ^ b) / 2; };  // axis = (a^b)/2
                    int next[24];
                    std::fill(next, next + 24, -1);
                    for (const auto& f : faces) {
                        int crossings = 0;
                        double mean = 0;
                        for (int e = 0; e < 4; ++e)
                            crossings += in[f[e]] != in[f[(e + 1) % 4]], mean += value(corner[f[e]]) / 4;
                        const bool separate = crossings == 4 && mean > 0;
                        for (int e = 0; e < 4; ++e) {
                            if (!in[f[e]] || in[f[(e + 1) % 4]])
                                continue;  // not an exit edge
                            for (int s = 1; s < 4; ++s) {
                                const int m = separate ? (e + 4 - s) % 4 : (e + s) % 4;
                                if (!in[f[m]] && in[f[(m + 1) % 4]]) {
                                    next[edgeId(f[e], f[(e + 1) % 4])] = edgeId(f[m], f[(m + 1) % 4]);
                                    break;
                                }
                            }
                        }
                    }
                    auto vertexOn = [&](int local) {
                        const int lo = local / 3, hiCorner = lo | 1 << (local % 3);
                        const int64_t key = corner[lo] * 3 + local % 3;
                        const auto found = edgeVertex.find(key);
                        if (found != edgeVertex.end())
                            return found->second;
                        int64_t inNode = corner[lo], outNode = corner[hiCorner];
                        if (outside[inNode])
                            std::swap(inNode, outNode);
                        const double fin = value(inNode), fout = value(outNode);
                        const double t = std::clamp(fin / (fin - fout), 0.0, 1.0);
                        const bk::Vec3 p = nodePos(inNode) + t * (nodePos(outNode) - nodePos(inNode));
                        const int id = int(outVerts.size() / 3);
                        outVerts.insert(outVerts.end(), {float(p.x()), float(p.y()), float(p.z())});
                        edgeVertex.emplace(key, id);
                        return id;
                    };
                    bool visited[24] = {};
                    for (int start = 0; start < 24; ++start) {
                        if (next[start] < 0 || visited[start])
                            continue;
                        std::vector<int> loop;
                        for (int e = start; !visited[e]; e = next[e])
                            visited[e] = true, loop.push_back(vertexOn(e));
                        // The loop turns around the inside corners; reversed, triangles face outward.
                        for (size_t q = 1; q + 1 < loop.size(); ++q)
                            outTris.insert(outTris.end(), {loop[0], loop[q + 1], loop[q]});
                    }
                }
        if (outTris.empty())
            return bk::fail(bk::Nothing, "bkMarchingCube: no surface found");
        if (outVerts.size() > size_t(std::numeric_limits<int32_t>::max())
            || outTris.size() > size_t(std::numeric_limits<int32_t>::max()))
            return bk::fail(bk::WrongSize, "bkMarchingCube: result too large");

        // Move each vertex onto the offset surface, at distance r from its closest mesh point.
        const bk::Bvh bvh(mesh);
        for (size_t v = 0; v < outVerts.size(); v += 3) {
            const bk::Vec3 p(outVerts[v], outVerts[v + 1], outVerts[v + 2]);
            const bk::Vec3 c = bvh.closest(p), away = p - c;
            if (away.norm() > 1e-9 * h)
                for (int a = 0; a < 3; ++a)
                    outVerts[v + a] = float(c[a] + r * away[a] / away.norm());
        }

        std::lock_guard<std::mutex> lock(s_lastMesh.mutex);
        s_lastMesh.vertices = std::move(outVerts);
        s_lastMesh.triangles = std::move(outTris);
        s_lastMesh.stored = true;
        outVertItemCount[0] = int32_t(s_lastMesh.vertices.size());
        outTriItemCount[0] = int32_t(s_lastMesh.triangles.size());
        return int32_t(bk::Success);
    });
}

// Copies the mesh of the last successful bkMarchingCube: as many floats and ints as it reported.
BK_EXPORT int32_t bkReadLastMesh(float* vertices, int32_t* triangles)
{
    std::lock_guard<std::mutex> lock(s_lastMesh.mutex);
    if (!s_lastMesh.stored)
        return bk::fail(bk::Nothing, "bkReadLastMesh: no mesh stored (bkMarchingCube has not succeeded)");
    if (!vertices || !triangles)
        return bk::fail(bk::WrongArgument, "bkReadLastMesh: missing output array");
    std::copy(s_lastMesh.vertices.begin(), s_lastMesh.vertices.end(), vertices);
    std::copy(s_lastMesh.triangles.begin(), s_lastMesh.triangles.end(), triangles);
    return bk::Success;
}
