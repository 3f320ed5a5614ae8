// Last error store, mesh argument checks, closest point on a triangle and the triangle BVH.
#include "callavo.h"

#include <algorithm>
#include <cmath>
#include <limits>
#include <mutex>

namespace bk {

namespace {
std::mutex s_errorMutex;
std::string s_lastError;
}  // namespace

int32_t fail(int32_t code, const std::string& msg)
{
    std::lock_guard<std::mutex> lock(s_errorMutex);
    s_lastError = msg;
    return code;
}

std::string lastError()
{
    std::lock_guard<std::mutex> lock(s_errorMutex);
    return s_lastError;
}

int32_t checkMesh(const char* name, const TriMesh& m)
{
    const std::string prefix = std::string(name) + ": ";
    if (m.vertCount < 0 || m.triCount < 0)
        return fail(WrongArgument, prefix + "negative vertex or triangle count");
    if (m.vertCount == 0 || m.triCount == 0)
        return fail(Nothing, prefix + "empty mesh");
    if (!m.verts || !m.tris)
        return fail(WrongArgument, prefix + "missing vertex or triangle array");
    for (int64_t i = 0; i < 3 * int64_t(m.vertCount); ++i)
        if (!std::isfinite(m.verts[i]))
            return fail(WrongArgument, prefix + "vertex " + std::to_string(i / 3) + " is not finite");
    for (int64_t i = 0; i < 3 * int64_t(m.triCount); ++i)
        if (m.tris[i] < 0 || m.tris[i] >= m.vertCount)
            return fail(WrongArgument, prefix + "triangle " + std::to_string(i / 3) + " has vertex index "
                                           + std::to_string(m.tris[i]) + " out of range");
    return Success;
}

namespace {
Vec3 closestOnSegment(const Vec3& p, const Vec3& a, const Vec3& b)
{
    const Vec3 ab = b - a;
    const double len2 = ab.squaredNorm();
    const double t = len2 > 0 ? std::clamp((p - a).dot(ab) / len2, 0.0, 1.0) : 0.0;
    return a + t * ab;
}
}  // namespace

// Region tests on the barycentric coordinates (vertex, edge and face regions).
Vec3 closestOnTriangle(const Vec3& p, const Vec3& a, const Vec3& b, const Vec3& c)
{
    const Vec3 ab = b - a, ac = c - a;
    if (ab.cross(ac).squaredNorm() <= 1e-24 * ab.squaredNorm() * ac.squaredNorm()) {
        Vec3 best = closestOnSegment(p, a, b);
        for (const Vec3& q : {closestOnSegment(p, b, c), closestOnSegment(p, c, a)})
            if ((q - p).squaredNorm() < (best - p).squaredNorm())
                best = q;
        return best;
    }
    const Vec3 ap = p - a;
    const double d1 = ab.dot(ap), d2 = ac.dot(ap);
    if (d1 <= 0 && d2 <= 0)
        return a;
    const Vec3 bp = p - b;
    const double d3 = ab.dot(bp), d4 = ac.dot(bp);
    if (d3 >= 0 && d4 <= d3)
        return b;
    const double vc = d1 * d4 - d3 * d2;
    if (vc <= 0 && d1 >= 0 && d3 <= 0)
        return a + d1 / (d1 - d3) * ab;
    const Vec3 cp = p - c;
    const double d5 = ab.dot(cp), d6 = ac.dot(cp);
    if (d6 >= 0 && d5 <= d6)
        return c;
    const double vb = d5 * d2 - d1 * d6;
    if (vb <= 0 && d2 >= 0 && d6 <= 0)
        return a + d2 / (d2 - d6) * ac;
    const double va = d3 * d6 - d5 * d4;
    if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
        return b + (d4 - d3) / ((d4 - d3) + (d5 - d6)) * (c - b);
    const double denom = 1.0 / (va + vb + vc);
    return a + ab * (vb * denom) + ac * (vc * denom);
}

Bvh::Bvh(const TriMesh& mesh) : m_mesh(mesh), m_order(mesh.triCount), m_triBoxes(mesh.triCount)
{
    for (int t = 0; t < mesh.triCount; ++t) {
        m_order[t] = t;
        m_triBoxes[t].setEmpty();
        for (int k = 0; k < 3; ++k)
            m_triBoxes[t].extend(mesh.corner(t, k));
    }
    m_nodes.reserve(2 * size_t(mesh.triCount));
    build(0, mesh.triCount);
}

int Bvh::build(int first, int count)
{
    const int index = int(m_nodes.size());
    m_nodes.push_back(Node{Eigen::AlignedBox3d(), first, count});
    Eigen::AlignedBox3d box;
    box.setEmpty();
    for (int i = first; i < first + count; ++i)
        box.extend(m_triBoxes[m_order[i]]);
    m_nodes[index].box = box;
    if (count <= 4)
        return index;
    int axis;
    box.sizes().maxCoeff(&axis);
    const int half = count / 2;
    std::nth_element(m_order.begin() + first, m_order.begin() + first + half, m_order.begin() + first + count,
                     [&](int l, int r) { return m_triBoxes[l].center()[axis] < m_triBoxes[r].center()[axis]; });
    build(first, half);
    const int right = build(first + half, count - half);
    m_nodes[index].first = right;
    m_nodes[index].count = 0;
    return index;
}

Vec3 Bvh::closest(const Vec3& p, int* tri) const
{
    double best = std::numeric_limits<double>::infinity();
    Vec3 bestPoint = p;
    int bestTri = -1;
    std::vector<int> stack{0};
    while (!stack.empty()) {
        const Node& node = m_nodes[stack.back()];
        const int index = stack.back();
        stack.pop_back();
        if (node.box.squaredExteriorDistance(p) >= best)
            continue;
        if (node.count > 0) {
            for (int i = node.first; i < node.first + node.count; ++i) {
                const int t = m_order[i];
                const Vec3 q = closestOnTriangle(p, m_mesh.corner(t, 0), m_mesh.corner(t, 1), m_mesh.corner(t, 2));
                const double d = (q - p).squaredNorm();
                if (d < best) {
                    best = d;
                    bestPoint = q;
                    bestTri = t;
                }
            }
            continue;
        }
        // Visit the nearer child first (pushed last).
        const int left = index + 1, right = node.first;
        const bool leftNearer = m_nodes[left].box.squaredExteriorDistance(p) <= m_nodes[right].box.squaredExteriorDistance(p);
        stack.push_back(leftNearer ? right : left);
        stack.push_back(leftNearer ? left : right);
    }
    if (tri)
        *tri = bestTri;
    return bestPoint;
}

}  // namespace bk
