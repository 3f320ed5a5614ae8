// ARAP unwrapper and angle-based flattening (native.md §7).
//
// The input is taken on its own vertex indices, without welding: the callers split meshes at
// unwelded edges (MeshUtils.ExplodeMesh), so split vertices are seams and their edges boundaries.
//
// * bkArapUnwrapper*: as-rigid-as-possible parameterisation (Liu, Zhang, Xu, Gotsman, Gortler
//   2008). Each triangle has an isometric 2D frame; a Step fits one rotation per triangle to its
//   current UV triangle (local step), then solves the cotangent Laplacian for the free vertices
//   (global step), factorised once by sparse Cholesky (LDLᵀ). Pins are hard constraints; a
//   component without pins holds one vertex. The initial map is a least-squares conformal map
//   (LSCM, Lévy et al. 2002), unless the caller asks to start from its own UVs.
//   UV units: flattened model units / canvasSize (pins are in UV units too).
// * bkAngleBasedFlattening: ABF (Sheffer & de Sturler 2001) solved by Newton steps on the angles
//   with the ABF++ Schur complement (Sheffer, Lévy, Mogilnitsky, Bogomyakov 2005), then the UVs
//   rebuilt from the angles by the angle form of LSCM. The scale is model units (the caller
//   rescales by texel density); each component starts at (0,0), counter-clockwise.
#include "deform.h"

#include <Eigen/SparseCholesky>

#include <algorithm>
#include <cmath>
#include <complex>
#include <map>
#include <numeric>
#include <sstream>

namespace {

constexpr double Pi = 3.14159265358979323846;
using Vec2 = Eigen::Vector2d;

// The usable triangles of an input on its own vertex indices, with their 3D corner angles and
// isometric 2D frames, and the vertex classification the solvers need.
struct Surface {
    int n = 0;
    std::vector<std::array<int, 3>> tris;
    std::vector<std::array<double, 3>> angle;  // 3D angle at each corner
    std::vector<std::array<Vec2, 3>> local;    // corner k of the triangle in its own plane
    std::vector<double> area;
    std::vector<char> used;       // in a usable triangle
    std::vector<char> boundary;   // on an edge of one triangle
    std::vector<char> irregular;  // on a non-manifold or inconsistently oriented edge
    std::vector<int> component;   // per vertex, -1 if unused
    int componentCount = 0;
    std::vector<char> componentClosed;
    double area3d = 0;
    // Vertices only in skipped (degenerate) triangles follow the others of those triangles.
    std::vector<std::vector<int>> passengers;
    int degenerate = 0, repeated = 0, nonManifoldEdges = 0, misorientedEdges = 0;

    std::string notes() const
    {
        std::ostringstream out;
        if (repeated)
            out << repeated << " triangle(s) with a repeated vertex ignored\n";
        if (degenerate)
            out << degenerate << " degenerate (zero-area) triangle(s) ignored\n";
        if (nonManifoldEdges)
            out << nonManifoldEdges << " non-manifold edge(s)\n";
        if (misorientedEdges)
            out << misorientedEdges << " edge(s) between triangles of opposite orientation\n";
        if (componentCount > 1)
            out << componentCount << " separate components\n";
        return out.str();
    }
};

int findRoot(std::vector<int>& parent, int i)
{
    while (parent[i] != i)
        i = parent[i] = parent[parent[i]];
    return i;
}

Surface buildSurface(const bk::TriMesh& mesh)
{
    Surface s;
    s.n = mesh.vertCount;
    s.used.assign(s.n, 0);
    s.boundary.assign(s.n, 0);
    s.irregular.assign(s.n, 0);
    s.component.assign(s.n, -1);
    s.passengers.resize(s.n);
    std::vector<std::array<int, 3>> skipped;
    for (int t = 0; t < mesh.triCount; ++t) {
        const std::array<int, 3> tri{mesh.tris[3 * t], mesh.tris[3 * t + 1], mesh.tris[3 * t + 2]};
        if (tri[0] == tri[1] || tri[1] == tri[2] || tri[2] == tri[0]) {
            ++s.repeated;
            continue;
        }
        const bk::Vec3 p[3] = {mesh.vertex(tri[0]), mesh.vertex(tri[1]), mesh.vertex(tri[2])};
        const bk::Vec3 e1 = p[1] - p[0], e2 = p[2] - p[0];
        const double twiceArea = e1.cross(e2).norm();
        const double longest = std::max({e1.squaredNorm(), e2.squaredNorm(), (p[2] - p[1]).squaredNorm()});
        if (!(twiceArea > 1e-10 * longest) || !(twiceArea > 0)) {
            ++s.degenerate;
            skipped.push_back(tri);
            continue;
        }
        std::array<double, 3> angles;
        for (int k = 0; k < 3; ++k) {
            const bk::Vec3 u = p[(k + 1) % 3] - p[k], v = p[(k + 2) % 3] - p[k];
            angles[k] = std::atan2(u.cross(v).norm(), u.dot(v));
        }
        const double l1 = e1.norm();
        s.tris.push_back(tri);
        s.angle.push_back(angles);
        s.local.push_back({Vec2(0, 0), Vec2(l1, 0), Vec2(e2.dot(e1) / l1, twiceArea / l1)});
        s.area.push_back(twiceArea / 2);
        s.area3d += twiceArea / 2;
        for (int v : tri)
            s.used[v] = 1;
    }
    for (const auto& tri : skipped)
        for (int k = 0; k < 3; ++k)
            if (!s.used[tri[k]])
                for (int j = 1; j < 3; ++j)
                    s.passengers[tri[k]].push_back(tri[(k + j) % 3]);

    // Edges: uses in each direction.
    std::map<std::pair<int, int>, std::pair<int, int>> edges;  // (min,max) → (uses min→max, uses max→min)
    for (const auto& tri : s.tris)
        for (int k = 0; k < 3; ++k) {
            const int a = tri[k], b = tri[(k + 1) % 3];
            auto& uses = edges[std::minmax(a, b)];
            (a < b ? uses.first : uses.second)++;
        }
    for (const auto& [edge, uses] : edges) {
        const int total = uses.first + uses.second;
        if (total == 1) {
            s.boundary[edge.first] = s.boundary[edge.second] = 1;
        } else if (total > 2) {
            ++s.nonManifoldEdges;
            s.irregular[edge.first] = s.irregular[edge.second] = 1;
        } else if (uses.first != 1) {
            ++s.misorientedEdges;
            s.irregular[edge.first] = s.irregular[edge.second] = 1;
        }
    }

    std::vector<int> parent(s.n);
    std::iota(parent.begin(), parent.end(), 0);
    for (const auto& tri : s.tris)
        for (int k = 1; k < 3; ++k) {
            const int a = findRoot(parent, tri[0]), b = findRoot(parent, tri[k]);
            if (a != b)
                parent[b] = a;
        }
    std::vector<int> id(s.n, -1);
    for (int v = 0; v < s.n; ++v) {
        if (!s.used[v])
            continue;
        const int root = findRoot(parent, v);
        if (id[root] < 0)
            id[root] = s.componentCount++;
        s.component[v] = id[root];
    }
    s.componentClosed.assign(s.componentCount, 1);
    for (int v = 0; v < s.n; ++v)
        if (s.used[v] && s.boundary[v])
            s.componentClosed[s.component[v]] = 0;
    return s;
}

// 2D positions making every triangle similar to the triangle of the given corner angles, in the
// least-squares sense (each corner k: z₂ − z₀ = (sin α₁ / sin α₂)·e^{iα₀}·(z₁ − z₀), the corners
// taken from k), with the fixed vertices held. uv must hold n entries; only used vertices change.
bool conformalSolve(const Surface& s, const std::vector<std::array<double, 3>>& angles, const std::vector<int>& fixed,
                    std::vector<Vec2>& uv)
{
    std::vector<int> column(s.n, -1);
    std::vector<char> isFixed(s.n, 0);
    for (int v : fixed)
        isFixed[v] = 1;
    int count = 0;
    for (int v = 0; v < s.n; ++v)
        if (s.used[v] && !isFixed[v])
            column[v] = count++;
    if (count == 0)
        return true;
    std::vector<Eigen::Triplet<double>> entries;
    entries.reserve(s.tris.size() * 3 * 2 * 36);
    Eigen::VectorXd rhs = Eigen::VectorXd::Zero(2 * count);
    for (size_t t = 0; t < s.tris.size(); ++t)
        for (int k = 0; k < 3; ++k) {
            const int k1 = (k + 1) % 3, k2 = (k + 2) % 3;
            const double ratio = std::sin(angles[t][k1]) / std::sin(angles[t][k2]);
            const std::complex<double> c = std::polar(ratio, angles[t][k]);
            const std::complex<double> coef[3] = {c - 1.0, -c, 1.0};
            const int vertex[3] = {s.tris[t][k], s.tris[t][k1], s.tris[t][k2]};
            // Real and imaginary rows: Re(q·z) = qr·x − qi·y, Im(q·z) = qi·x + qr·y.
            for (int part = 0; part < 2; ++part) {
                int cols[6];
                double values[6];
                double constant = 0;
                for (int j = 0; j < 3; ++j) {
                    const double qx = part == 0 ? coef[j].real() : coef[j].imag();
                    const double qy = part == 0 ? -coef[j].imag() : coef[j].real();
                    const int v = vertex[j];
                    if (column[v] < 0) {
                        constant += qx * uv[v].x() + qy * uv[v].y();
                        cols[2 * j] = cols[2 * j + 1] = -1;
                    } else {
                        cols[2 * j] = column[v], cols[2 * j + 1] = column[v] + count;
                    }
                    values[2 * j] = qx, values[2 * j + 1] = qy;
                }
                for (int a = 0; a < 6; ++a) {
                    if (cols[a] < 0)
                        continue;
                    rhs[cols[a]] -= values[a] * constant;
                    for (int b = 0; b < 6; ++b)
                        if (cols[b] >= 0)
                            entries.emplace_back(cols[a], cols[b], values[a] * values[b]);
                }
            }
        }
    bk::SpMat normal(2 * count, 2 * count);
    normal.setFromTriplets(entries.begin(), entries.end());
    Eigen::SimplicialLDLT<bk::SpMat> solver(normal);
    if (solver.info() != Eigen::Success)
        return false;
    const Eigen::VectorXd z = solver.solve(rhs);
    if (solver.info() != Eigen::Success || !z.allFinite())
        return false;
    for (int v = 0; v < s.n; ++v)
        if (column[v] >= 0)
            uv[v] = Vec2(z[column[v]], z[column[v] + count]);
    return true;
}

// Two far-apart vertices of a component (on its boundary when it has one), by 3D distance.
std::pair<int, int> farPair(const Surface& s, const bk::TriMesh& mesh, int component)
{
    std::vector<int> candidates;
    for (int v = 0; v < s.n; ++v)
        if (s.component[v] == component && s.boundary[v])
            candidates.push_back(v);
    if (candidates.empty())
        for (int v = 0; v < s.n; ++v)
            if (s.component[v] == component)
                candidates.push_back(v);
    auto farthest = [&](int from) {
        int best = from;
        double dist = -1;
        for (int v : candidates) {
            const double d = (mesh.vertex(v) - mesh.vertex(from)).squaredNorm();
            if (d > dist)
                dist = d, best = v;
        }
        return best;
    };
    const int a = farthest(candidates.front());
    return {a, farthest(a)};
}

double signedArea(const Surface& s, const std::vector<Vec2>& uv, size_t t)
{
    const Vec2 e1 = uv[s.tris[t][1]] - uv[s.tris[t][0]], e2 = uv[s.tris[t][2]] - uv[s.tris[t][0]];
    return 0.5 * (e1.x() * e2.y() - e1.y() * e2.x());
}

// Flattens the listed components from the angles, each with two far vertices held: counter-
// clockwise, scaled to its 3D area, then placed side by side from (0,0) along u.
bool flattenComponents(const Surface& s, const bk::TriMesh& mesh, const std::vector<std::array<double, 3>>& angles,
                       const std::vector<char>& selected, std::vector<Vec2>& uv)
{
    std::vector<int> fixed;
    for (int c = 0; c < s.componentCount; ++c) {
        if (!selected[c])
            continue;
        const auto [a, b] = farPair(s, mesh, c);
        uv[a] = Vec2(0, 0);
        uv[b] = Vec2((mesh.vertex(a) - mesh.vertex(b)).norm(), 0);
        fixed.push_back(a);
        fixed.push_back(b);
    }
    // Vertices of the other components are held where they are.
    for (int v = 0; v < s.n; ++v)
        if (s.used[v] && !selected[s.component[v]])
            fixed.push_back(v);
    if (!conformalSolve(s, angles, fixed, uv))
        return false;
    std::vector<double> uvArea(s.componentCount, 0), area3d(s.componentCount, 0);
    for (size_t t = 0; t < s.tris.size(); ++t) {
        const int c = s.component[s.tris[t][0]];
        uvArea[c] += signedArea(s, uv, t);
        area3d[c] += s.area[t];
    }
    double cursor = 0;
    for (int c = 0; c < s.componentCount; ++c) {
        if (!selected[c])
            continue;
        const double mirror = uvArea[c] < 0 ? -1.0 : 1.0;
        const double scale = std::abs(uvArea[c]) > 0 ? std::sqrt(area3d[c] / std::abs(uvArea[c])) : 1.0;
        Eigen::AlignedBox2d box;
        box.setEmpty();
        for (int v = 0; v < s.n; ++v)
            if (s.component[v] == c) {
                uv[v] = Vec2(mirror * uv[v].x() * scale, uv[v].y() * scale);
                box.extend(uv[v]);
            }
        const Vec2 shift = Vec2(cursor, 0) - box.min();
        for (int v = 0; v < s.n; ++v)
            if (s.component[v] == c)
                uv[v] += shift;
        cursor += box.sizes().x() + 0.05 * std::max(box.sizes().x(), box.sizes().y());
    }
    for (const Vec2& p : uv)
        if (!p.allFinite())
            return false;
    return true;
}

// UVs of the vertices that are only in skipped triangles: the mean of their triangles' others.
void placePassengers(const Surface& s, std::vector<Vec2>& uv)
{
    for (int v = 0; v < s.n; ++v) {
        if (s.used[v] || s.passengers[v].empty())
            continue;
        Vec2 sum = Vec2::Zero();
        int count = 0;
        for (int o : s.passengers[v])
            if (s.used[o])
                sum += uv[o], ++count;
        if (count > 0)
            uv[v] = sum / count;
    }
}

void copyOut(const std::string& text, char* out, int32_t max)
{
    const size_t n = std::min(text.size(), size_t(max) - 1);
    std::copy(text.begin(), text.begin() + n, out);
    out[n] = '\0';
}

struct ArapUnwrapper {
    std::mutex mutex;
    Surface surface;
    double canvas = 1;
    std::vector<Vec2> uv;  // model units, every vertex
    std::vector<char> pinned;
    std::vector<std::array<double, 3>> weight;  // cot of corner k, the weight of the edge opposite it
    std::vector<char> held;
    std::vector<int> column;
    int freeCount = 0;
    bool factorised = false;
    bool clampedWeights = false;
    Eigen::SimplicialLDLT<bk::SpMat> solver;
    std::string createNotes, stepNotes;
    int steps = 0;
};

bk::IdTable<ArapUnwrapper> s_unwrappers;

void computeWeights(ArapUnwrapper& arap, bool clamp)
{
    const Surface& s = arap.surface;
    arap.weight.resize(s.tris.size());
    double sum = 0;
    for (size_t t = 0; t < s.tris.size(); ++t)
        for (int k = 0; k < 3; ++k) {
            arap.weight[t][k] = 1.0 / std::tan(s.angle[t][k]);
            sum += std::abs(arap.weight[t][k]);
        }
    arap.clampedWeights = clamp;
    if (clamp) {
        const double floor = 1e-3 * sum / std::max<size_t>(1, 3 * s.tris.size());
        for (auto& w : arap.weight)
            for (double& x : w)
                x = std::clamp(x, floor, 1e3);
    }
}

// Held vertices: pins, unused vertices, and one vertex of each component without a pin.
void chooseHeld(ArapUnwrapper& arap)
{
    const Surface& s = arap.surface;
    arap.held.assign(s.n, 0);
    std::vector<char> anchored(s.componentCount, 0);
    for (int v = 0; v < s.n; ++v) {
        if (!s.used[v] || arap.pinned[v])
            arap.held[v] = 1;
        if (s.used[v] && arap.pinned[v])
            anchored[s.component[v]] = 1;
    }
    for (int v = 0; v < s.n; ++v)
        if (s.used[v] && !anchored[s.component[v]])
            arap.held[v] = anchored[s.component[v]] = 1;
    arap.column.assign(s.n, -1);
    arap.freeCount = 0;
    for (int v = 0; v < s.n; ++v)
        if (!arap.held[v])
            arap.column[v] = arap.freeCount++;
    arap.factorised = false;
}

// Factorises the Laplacian of the free vertices, falling back to clamped positive weights when
// the cotangent one is not positive definite (very poor triangles).
int32_t factorise(ArapUnwrapper& arap, const char* name)
{
    for (int attempt = 0; attempt < 2; ++attempt) {
        std::vector<Eigen::Triplet<double>> entries;
        const Surface& s = arap.surface;
        for (size_t t = 0; t < s.tris.size(); ++t)
            for (int k = 0; k < 3; ++k) {
                const int i = s.tris[t][(k + 1) % 3], j = s.tris[t][(k + 2) % 3];
                const double w = arap.weight[t][k];
                const int ci = arap.column[i], cj = arap.column[j];
                if (ci >= 0)
                    entries.emplace_back(ci, ci, w);
                if (cj >= 0)
                    entries.emplace_back(cj, cj, w);
                if (ci >= 0 && cj >= 0) {
                    entries.emplace_back(ci, cj, -w);
                    entries.emplace_back(cj, ci, -w);
                }
            }
        bk::SpMat laplacian(arap.freeCount, arap.freeCount);
        laplacian.setFromTriplets(entries.begin(), entries.end());
        if (arap.freeCount == 0) {
            arap.factorised = true;
            return bk::Success;
        }
        arap.solver.compute(laplacian);
        bool ok = arap.solver.info() == Eigen::Success;
        if (ok)
            for (int i = 0; i < arap.freeCount && ok; ++i)
                ok = arap.solver.vectorD()[i] > 0;
        if (ok) {
            arap.factorised = true;
            return bk::Success;
        }
        if (arap.clampedWeights)
            break;
        computeWeights(arap, true);
        arap.createNotes += "cotangent Laplacian not positive definite: using clamped weights\n";
    }
    return bk::fail(bk::Error, std::string(name) + ": the Laplacian of the free vertices could not be factorised");
}

void writeUvs(const ArapUnwrapper& arap, float* out)
{
    std::vector<Vec2> uv = arap.uv;
    placePassengers(arap.surface, uv);
    for (int v = 0; v < arap.surface.n; ++v) {
        out[2 * v] = float(uv[v].x() / arap.canvas);
        out[2 * v + 1] = float(uv[v].y() / arap.canvas);
    }
}

int32_t checkPins(const char* name, int n, const uint32_t* idx, const float* pos, int64_t count)
{
    if (count < 0)
        return bk::fail(bk::WrongArgument, std::string(name) + ": negative pin count");
    if (count > 0 && (!idx || !pos))
        return bk::fail(bk::WrongArgument, std::string(name) + ": missing pin indices or positions");
    for (int64_t p = 0; p < count; ++p) {
        if (idx[p] >= uint32_t(n))
            return bk::fail(bk::WrongArgument, std::string(name) + ": pin " + std::to_string(p) + " has vertex index "
                                                   + std::to_string(idx[p]) + " out of range");
        if (!std::isfinite(pos[2 * p]) || !std::isfinite(pos[2 * p + 1]))
            return bk::fail(bk::WrongArgument, std::string(name) + ": pin " + std::to_string(p) + " is not finite");
    }
    return bk::Success;
}

}  // namespace

// Creates an unwrapper. useReunwrap ≠ 0 starts from the UVs in outTextureCoords (an LSCM map is
// computed instead when they are degenerate); otherwise the LSCM map is the start. Either way the
// starting UVs, pins at their positions, are written to outTextureCoords (2 floats per vertex).
BK_EXPORT int32_t bkArapUnwrapperCreate(const float* vertices, int32_t vertexCount, const int32_t* triangles,
                                        int32_t triangleCount, const float* pinnedPosition, const uint32_t* pinnedVerts,
                                        int32_t pinnedCount, float* outTextureCoords, int32_t useReunwrap,
                                        float canvasSize, int32_t* outArapId)
{
    return bk::guarded("bkArapUnwrapperCreate", [&]() -> int32_t {
        const char* name = "bkArapUnwrapperCreate";
        if (!outArapId || !outTextureCoords)
            return bk::fail(bk::WrongArgument, "bkArapUnwrapperCreate: no output id or texture coordinate array");
        const bk::TriMesh mesh{vertices, vertexCount, triangles, triangleCount};
        if (const int32_t rc = bk::checkMesh(name, mesh))
            return rc;
        if (!std::isfinite(canvasSize) || canvasSize <= 0)
            return bk::fail(bk::WrongArgument, "bkArapUnwrapperCreate: canvas size must be positive");
        if (const int32_t rc = checkPins(name, vertexCount, pinnedVerts, pinnedPosition, pinnedCount))
            return rc;

        auto arap = std::make_shared<ArapUnwrapper>();
        arap->surface = buildSurface(mesh);
        const Surface& s = arap->surface;
        if (s.tris.empty())
            return bk::fail(bk::WrongArgument, "bkArapUnwrapperCreate: no triangle with an area");
        arap->canvas = canvasSize;
        arap->createNotes = s.notes();
        arap->uv.resize(s.n);
        bool startValid = useReunwrap != 0;
        for (int v = 0; v < s.n; ++v) {
            arap->uv[v] = Vec2(outTextureCoords[2 * v], outTextureCoords[2 * v + 1]) * arap->canvas;
            if (!arap->uv[v].allFinite())
                arap->uv[v].setZero(), startValid = startValid && !s.used[v];
        }
        arap->pinned.assign(s.n, 0);
        for (int p = 0; p < pinnedCount; ++p) {
            arap->pinned[pinnedVerts[p]] = 1;
            arap->uv[pinnedVerts[p]] = Vec2(pinnedPosition[2 * p], pinnedPosition[2 * p + 1]) * arap->canvas;
        }
        if (startValid) {
            double total = 0;
            for (size_t t = 0; t < s.tris.size(); ++t)
                total += std::abs(signedArea(s, arap->uv, t));
            startValid = total > 1e-9 * s.area3d;
            if (!startValid)
                arap->createNotes += "the given UVs have no area: started from a conformal map\n";
        }

        if (!startValid) {
            // Components with two pins at different places are solved with their pins held; the
            // others get two held vertices of their own, and then move onto their single pin.
            std::vector<std::vector<int>> pinsOf(s.componentCount);
            for (int v = 0; v < s.n; ++v)
                if (s.used[v] && arap->pinned[v])
                    pinsOf[s.component[v]].push_back(v);
            std::vector<char> automatic(s.componentCount, 1);
            std::vector<int> fixed;
            for (int c = 0; c < s.componentCount; ++c) {
                const auto& pins = pinsOf[c];
                bool spread = false;
                for (int p : pins)
                    spread = spread || (arap->uv[p] - arap->uv[pins.front()]).norm() > 1e-12 * arap->canvas;
                if (spread) {
                    automatic[c] = 0;
                    fixed.insert(fixed.end(), pins.begin(), pins.end());
                } else if (s.componentClosed[c]) {
                    return bk::fail(bk::Error, "bkArapUnwrapperCreate: a component is closed (no boundary): cut it "
                                               "open or give starting UVs");
                }
            }
            if (!fixed.empty()) {
                // The automatic components are held meanwhile (they have no pins of their own).
                for (int v = 0; v < s.n; ++v)
                    if (s.used[v] && automatic[s.component[v]])
                        fixed.push_back(v);
            }
            if (!fixed.empty() && !conformalSolve(s, s.angle, fixed, arap->uv))
                return bk::fail(bk::Error, "bkArapUnwrapperCreate: the conformal map of the pinned components failed");
            std::vector<Vec2> pinnedAt = arap->uv;
            if (!flattenComponents(s, mesh, s.angle, automatic, arap->uv))
                return bk::fail(bk::Error, "bkArapUnwrapperCreate: the conformal starting map failed");
            for (int c = 0; c < s.componentCount; ++c)
                if (automatic[c] && !pinsOf[c].empty()) {
                    const int p = pinsOf[c].front();
                    const Vec2 shift = pinnedAt[p] - arap->uv[p];
                    for (int v = 0; v < s.n; ++v)
                        if (s.component[v] == c)
                            arap->uv[v] += shift;
                }
        }

        computeWeights(*arap, false);
        chooseHeld(*arap);
        if (const int32_t rc = factorise(*arap, name))
            return rc;
        writeUvs(*arap, outTextureCoords);
        *outArapId = s_unwrappers.add(arap);
        return int32_t(bk::Success);
    });
}

// Replaces the pin set (count pins, 2 UV floats each); refactorises at the next Step when the set
// of pinned vertices changed.
BK_EXPORT int32_t bkArapUnwrapperChangePinPositions(int32_t arapId, const uint32_t* indexes, const float* positions,
                                                    uint32_t count)
{
    return bk::guarded("bkArapUnwrapperChangePinPositions", [&]() -> int32_t {
        const auto arap = s_unwrappers.find(arapId);
        if (!arap)
            return bk::fail(bk::InvalidId, "bkArapUnwrapperChangePinPositions: no ARAP unwrapper with id "
                                               + std::to_string(arapId));
        std::lock_guard<std::mutex> lock(arap->mutex);
        if (const int32_t rc = checkPins("bkArapUnwrapperChangePinPositions", arap->surface.n, indexes, positions, count))
            return rc;
        std::vector<char> pinned(arap->surface.n, 0);
        for (uint32_t p = 0; p < count; ++p)
            pinned[indexes[p]] = 1;
        for (uint32_t p = 0; p < count; ++p)
            arap->uv[indexes[p]] = Vec2(positions[2 * p], positions[2 * p + 1]) * arap->canvas;
        if (pinned != arap->pinned) {
            arap->pinned = std::move(pinned);
            chooseHeld(*arap);
        }
        return int32_t(bk::Success);
    });
}

// One local/global iteration; writes the UVs of all vertices (2 floats each) to step.
BK_EXPORT int32_t bkArapUnwrapperStep(int32_t arapId, float* step)
{
    return bk::guarded("bkArapUnwrapperStep", [&]() -> int32_t {
        const auto arap = s_unwrappers.find(arapId);
        if (!arap)
            return bk::fail(bk::InvalidId, "bkArapUnwrapperStep: no ARAP unwrapper with id " + std::to_string(arapId));
        if (!step)
            return bk::fail(bk::WrongArgument, "bkArapUnwrapperStep: no output array");
        std::lock_guard<std::mutex> lock(arap->mutex);
        if (!arap->factorised)
            if (const int32_t rc = factorise(*arap, "bkArapUnwrapperStep"))
                return rc;
        const Surface& s = arap->surface;
        auto& uv = arap->uv;

        // Local step: the rotation taking each triangle's frame closest to its UV triangle.
        std::vector<Eigen::Matrix2d> rotation(s.tris.size());
        for (size_t t = 0; t < s.tris.size(); ++t) {
            Eigen::Matrix2d cov = Eigen::Matrix2d::Zero();
            for (int k = 0; k < 3; ++k) {
                const int k1 = (k + 1) % 3, k2 = (k + 2) % 3;
                cov += arap->weight[t][k] * (s.local[t][k1] - s.local[t][k2])
                     * (uv[s.tris[t][k1]] - uv[s.tris[t][k2]]).transpose();
            }
            const double angle = std::atan2(cov(0, 1) - cov(1, 0), cov(0, 0) + cov(1, 1));
            rotation[t] << std::cos(angle), -std::sin(angle), std::sin(angle), std::cos(angle);
        }

        // Global step: L u = Σ w·R_t (x_i − x_j), held vertices on the right side.
        if (arap->freeCount > 0) {
            Eigen::MatrixX2d rhs = Eigen::MatrixX2d::Zero(arap->freeCount, 2);
            for (size_t t = 0; t < s.tris.size(); ++t)
                for (int k = 0; k < 3; ++k) {
                    const int k1 = (k + 1) % 3, k2 = (k + 2) % 3;
                    const int i = s.tris[t][k1], j = s.tris[t][k2];
                    const double w = arap->weight[t][k];
                    const Vec2 r = w * rotation[t] * (s.local[t][k1] - s.local[t][k2]);
                    const int ci = arap->column[i], cj = arap->column[j];
                    if (ci >= 0) {
                        rhs.row(ci) += r.transpose();
                        if (cj < 0)
                            rhs.row(ci) += w * uv[j].transpose();
                    }
                    if (cj >= 0) {
                        rhs.row(cj) -= r.transpose();
                        if (ci < 0)
                            rhs.row(cj) += w * uv[i].transpose();
                    }
                }
            const Eigen::MatrixX2d x = arap->solver.solve(rhs);
            if (arap->solver.info() != Eigen::Success || !x.allFinite())
                return bk::fail(bk::Error, "bkArapUnwrapperStep: the global solve failed");
            for (int v = 0; v < s.n; ++v)
                if (arap->column[v] >= 0)
                    uv[v] = x.row(arap->column[v]).transpose();
        }
        ++arap->steps;
        int flipped = 0;
        for (size_t t = 0; t < s.tris.size(); ++t)
            flipped += signedArea(s, uv, t) <= 0;
        arap->stepNotes = flipped ? std::to_string(flipped) + " flipped triangle(s) after step "
                                        + std::to_string(arap->steps) + "\n"
                                  : std::string();
        writeUvs(*arap, step);
        return int32_t(bk::Success);
    });
}

// Diagnostics of the input and of the last step ("" when there are none).
BK_EXPORT int32_t bkArapUnwrapperGetErrors(int32_t arapId, char* outErrors, int32_t maxErrorStringSize)
{
    return bk::guarded("bkArapUnwrapperGetErrors", [&]() -> int32_t {
        const auto arap = s_unwrappers.find(arapId);
        if (!arap)
            return bk::fail(bk::InvalidId, "bkArapUnwrapperGetErrors: no ARAP unwrapper with id " + std::to_string(arapId));
        if (!outErrors || maxErrorStringSize <= 0)
            return bk::fail(bk::WrongArgument, "bkArapUnwrapperGetErrors: no output buffer");
        std::lock_guard<std::mutex> lock(arap->mutex);
        copyOut(arap->createNotes + arap->stepNotes, outErrors, maxErrorStringSize);
        return int32_t(bk::Success);
    });
}

BK_EXPORT int32_t bkArapUnwrapperDestroy(int32_t arapId)
{
    if (!s_unwrappers.remove(arapId))
        return bk::fail(bk::InvalidId, "bkArapUnwrapperDestroy: no ARAP unwrapper with id " + std::to_string(arapId));
    return bk::Success;
}

// ABF: angles α near the 3D ones β (energy Σ (α − β)²/β², β at interior vertices scaled to sum
// 2π) under the validity constraints: each triangle sums to π; at each interior vertex the angles
// sum to 2π and the wheel condition Σ log sin α_next − log sin α_prev = 0 holds. At most
// inIterations Newton steps, then the UVs from the angles. Writes 2 floats per vertex.
BK_EXPORT int32_t bkAngleBasedFlattening(const float* vertices, int32_t vertexCount, const int32_t* triangles,
                                         int32_t triCount, int32_t inIterations, float* outUvs)
{
    return bk::guarded("bkAngleBasedFlattening", [&]() -> int32_t {
        const bk::TriMesh mesh{vertices, vertexCount, triangles, triCount};
        if (const int32_t rc = bk::checkMesh("bkAngleBasedFlattening", mesh))
            return rc;
        if (!outUvs)
            return bk::fail(bk::WrongArgument, "bkAngleBasedFlattening: no output array");
        const Surface s = buildSurface(mesh);
        if (s.tris.empty())
            return bk::fail(bk::WrongArgument, "bkAngleBasedFlattening: no triangle with an area");
        for (int c = 0; c < s.componentCount; ++c)
            if (s.componentClosed[c])
                return bk::fail(bk::Error, "bkAngleBasedFlattening: a component is closed (no boundary): cut it open first");
        const int triangleTotal = int(s.tris.size()), corners = 3 * triangleTotal;

        // Target angles β: the 3D ones (at least 1°), interior vertices scaled to 2π.
        constexpr double MinAngle = Pi / 180;
        std::vector<double> beta(corners);
        for (int t = 0; t < triangleTotal; ++t) {
            double sum = 0;
            for (int k = 0; k < 3; ++k)
                sum += beta[3 * t + k] = std::max(s.angle[t][k], MinAngle);
            for (int k = 0; k < 3; ++k)
                beta[3 * t + k] *= Pi / sum;
        }
        std::vector<int> interior(s.n, -1);
        int interiorCount = 0;
        for (int v = 0; v < s.n; ++v)
            if (s.used[v] && !s.boundary[v] && !s.irregular[v])
                interior[v] = interiorCount++;
        std::vector<double> around(s.n, 0);
        for (int t = 0; t < triangleTotal; ++t)
            for (int k = 0; k < 3; ++k)
                around[s.tris[t][k]] += beta[3 * t + k];
        for (int t = 0; t < triangleTotal; ++t)
            for (int k = 0; k < 3; ++k)
                if (interior[s.tris[t][k]] >= 0)
                    beta[3 * t + k] *= 2 * Pi / around[s.tris[t][k]];

        const int rows = triangleTotal + 2 * interiorCount;
        Eigen::VectorXd alpha = Eigen::Map<Eigen::VectorXd>(beta.data(), corners), lambda = Eigen::VectorXd::Zero(rows);
        Eigen::VectorXd weight(corners), target = alpha;
        for (int c = 0; c < corners; ++c)
            weight[c] = 1.0 / (beta[c] * beta[c]);
        const int iterations = std::clamp(inIterations, 0, 1000);
        for (int iteration = 0; iteration < iterations; ++iteration) {
            Eigen::VectorXd constraint(rows);
            std::vector<Eigen::Triplet<double>> entries;
            entries.reserve(size_t(corners) * 4);
            for (int t = 0; t < triangleTotal; ++t) {
                constraint[t] = alpha[3 * t] + alpha[3 * t + 1] + alpha[3 * t + 2] - Pi;
                for (int k = 0; k < 3; ++k)
                    entries.emplace_back(t, 3 * t + k, 1.0);
            }
            for (int i = 0; i < interiorCount; ++i)
                constraint[triangleTotal + i] = -2 * Pi, constraint[triangleTotal + interiorCount + i] = 0;
            for (int t = 0; t < triangleTotal; ++t)
                for (int k = 0; k < 3; ++k) {
                    const int c = 3 * t + k;
                    const int v = interior[s.tris[t][k]];
                    if (v >= 0) {
                        constraint[triangleTotal + v] += alpha[c];
                        entries.emplace_back(triangleTotal + v, c, 1.0);
                    }
                    // Corner k is "next" for the vertex before it and "prev" for the one after it.
                    const double logSin = std::log(std::sin(alpha[c])), cot = 1.0 / std::tan(alpha[c]);
                    const int before = interior[s.tris[t][(k + 2) % 3]], after = interior[s.tris[t][(k + 1) % 3]];
                    if (before >= 0) {
                        constraint[triangleTotal + interiorCount + before] += logSin;
                        entries.emplace_back(triangleTotal + interiorCount + before, c, cot);
                    }
                    if (after >= 0) {
                        constraint[triangleTotal + interiorCount + after] -= logSin;
                        entries.emplace_back(triangleTotal + interiorCount + after, c, -cot);
                    }
                }
            bk::SpMat jacobian(rows, corners);
            jacobian.setFromTriplets(entries.begin(), entries.end());
            const Eigen::VectorXd gradient = 2 * weight.cwiseProduct(alpha - target) + jacobian.transpose() * lambda;
            if (std::sqrt(gradient.squaredNorm() + constraint.squaredNorm()) < 1e-10)
                break;
            // Schur complement on the multipliers: (J H⁻¹ Jᵀ) dλ = c − J H⁻¹ g, H = diag(2w).
            const Eigen::VectorXd inverse = (2 * weight).cwiseInverse();
            bk::SpMat schur = jacobian * inverse.asDiagonal() * jacobian.transpose();
            for (int r = 0; r < rows; ++r)
                schur.coeffRef(r, r) += 1e-12;
            Eigen::SimplicialLDLT<bk::SpMat> solver(schur);
            if (solver.info() != Eigen::Success)
                break;
            const Eigen::VectorXd dLambda = solver.solve(constraint - jacobian * inverse.cwiseProduct(gradient));
            if (solver.info() != Eigen::Success || !dLambda.allFinite())
                break;
            const Eigen::VectorXd dAlpha = -inverse.cwiseProduct(gradient + jacobian.transpose() * dLambda);
            alpha = (alpha + dAlpha).cwiseMax(1e-7).cwiseMin(Pi - 1e-7);
            lambda += dLambda;
        }

        std::vector<std::array<double, 3>> angles(triangleTotal);
        for (int t = 0; t < triangleTotal; ++t)
            for (int k = 0; k < 3; ++k)
                angles[t][k] = alpha[3 * t + k];
        std::vector<Vec2> uv(s.n, Vec2::Zero());
        if (!flattenComponents(s, mesh, angles, std::vector<char>(s.componentCount, 1), uv))
            return bk::fail(bk::Error, "bkAngleBasedFlattening: the UVs could not be rebuilt from the angles");
        placePassengers(s, uv);
        for (int v = 0; v < s.n; ++v) {
            outUvs[2 * v] = float(uv[v].x());
            outUvs[2 * v + 1] = float(uv[v].y());
        }
        return int32_t(bk::Success);
    });
}
