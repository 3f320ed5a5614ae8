// Shared pieces of the deformers and the remapper: welding, cotangent weights, rotation fitting,
// vertex normals and barycentric coordinates.
#include "deform.h"

#include <Eigen/SVD>

#include <algorithm>
#include <cmath>
#include <map>
#include <tuple>

namespace bk {

Welding weldByPosition(const TriMesh& mesh)
{
    Welding w;
    w.of.resize(mesh.vertCount);
    std::map<std::array<float, 3>, int> ids;
    for (int v = 0; v < mesh.vertCount; ++v) {
        const std::array<float, 3> key{mesh.verts[3 * v], mesh.verts[3 * v + 1], mesh.verts[3 * v + 2]};
        const auto it = ids.emplace(key, int(w.position.size())).first;
        if (it->second == int(w.position.size())) {
            w.position.push_back(mesh.vertex(v));
            w.copies.emplace_back();
        }
        w.of[v] = it->second;
        w.copies[it->second].push_back(v);
    }
    w.tris.reserve(mesh.triCount);
    for (int t = 0; t < mesh.triCount; ++t) {
        const std::array<int, 3> tri{w.of[mesh.tris[3 * t]], w.of[mesh.tris[3 * t + 1]], w.of[mesh.tris[3 * t + 2]]};
        if (tri[0] != tri[1] && tri[1] != tri[2] && tri[2] != tri[0])
            w.tris.push_back(tri);
    }
    return w;
}

Adjacency cotangentAdjacency(const std::vector<Vec3>& pos, const std::vector<std::array<int, 3>>& tris)
{
    constexpr double MaxCot = 1e3;  // an angle of about 0.06°; slivers beyond it add no more stiffness
    std::vector<std::tuple<int, int, double>> halves;
    halves.reserve(3 * tris.size());
    for (const auto& tri : tris)
        for (int k = 0; k < 3; ++k) {
            const int i = tri[(k + 1) % 3], j = tri[(k + 2) % 3];
            const Vec3 u = pos[i] - pos[tri[k]], v = pos[j] - pos[tri[k]];
            const double sine = u.cross(v).norm(), cosine = u.dot(v);
            double cot = 0;  // a degenerate corner links its edge but adds no weight
            if (sine > 1e-12 * u.norm() * v.norm())
                cot = std::clamp(cosine / sine, -MaxCot, MaxCot);
            halves.emplace_back(std::min(i, j), std::max(i, j), 0.5 * cot);
        }
    std::sort(halves.begin(), halves.end());
    std::vector<std::tuple<int, int, double>> edges;
    for (const auto& h : halves) {
        if (!edges.empty() && std::get<0>(edges.back()) == std::get<0>(h) && std::get<1>(edges.back()) == std::get<1>(h))
            std::get<2>(edges.back()) += std::get<2>(h);
        else
            edges.push_back(h);
    }
    double sum = 0;
    size_t positive = 0;
    for (const auto& e : edges)
        if (std::get<2>(e) > 0)
            sum += std::get<2>(e), ++positive;
    const double floor = positive > 0 ? 1e-3 * sum / double(positive) : 0.0;
    Adjacency adjacency(pos.size());
    for (const auto& [i, j, weight] : edges) {
        const double w = floor > 0 ? std::max(weight, floor) : 1.0;
        adjacency[i].emplace_back(j, w);
        adjacency[j].emplace_back(i, w);
    }
    return adjacency;
}

Eigen::Matrix3d fitRotation(const Eigen::Matrix3d& covariance)
{
    if (!(covariance.cwiseAbs().maxCoeff() > 0))
        return Eigen::Matrix3d::Identity();
    const Eigen::JacobiSVD<Eigen::Matrix3d> svd(covariance, Eigen::ComputeFullU | Eigen::ComputeFullV);
    Eigen::Matrix3d v = svd.matrixV();
    const Eigen::Matrix3d& u = svd.matrixU();
    if ((v * u.transpose()).determinant() < 0)
        v.col(2) = -v.col(2);  // singular values come sorted, so column 2 is the weakest direction
    return v * u.transpose();
}

std::vector<Vec3> vertexNormals(const TriMesh& mesh)
{
    const Welding w = weldByPosition(mesh);
    std::vector<Vec3> welded(w.position.size(), Vec3::Zero());
    for (const auto& tri : w.tris) {
        const Vec3 n = (w.position[tri[1]] - w.position[tri[0]]).cross(w.position[tri[2]] - w.position[tri[0]]);
        for (int k = 0; k < 3; ++k)
            welded[tri[k]] += n;
    }
    std::vector<Vec3> normals(mesh.vertCount);
    for (int v = 0; v < mesh.vertCount; ++v) {
        const Vec3& n = welded[w.of[v]];
        normals[v] = n.squaredNorm() > 1e-40 ? Vec3(n.normalized()) : Vec3(Vec3::UnitZ());
    }
    return normals;
}

namespace {

// Weights of the closest point to p on segment ab, as (weight of a, weight of b).
std::pair<double, double> segmentWeights(const Vec3& p, const Vec3& a, const Vec3& b)
{
    const Vec3 ab = b - a;
    const double len2 = ab.squaredNorm();
    const double t = len2 > 0 ? std::clamp((p - a).dot(ab) / len2, 0.0, 1.0) : 0.0;
    return {1 - t, t};
}

}  // namespace

Vec3 barycentric(const Vec3& p, const Vec3& a, const Vec3& b, const Vec3& c)
{
    const Vec3 e0 = b - a, e1 = c - a, ep = p - a;
    const double d00 = e0.dot(e0), d01 = e0.dot(e1), d11 = e1.dot(e1);
    const double denom = d00 * d11 - d01 * d01;
    Vec3 w;
    if (denom > 1e-12 * d00 * d11 && denom > 0) {
        const double d20 = ep.dot(e0), d21 = ep.dot(e1);
        w.y() = (d11 * d20 - d01 * d21) / denom;
        w.z() = (d00 * d21 - d01 * d20) / denom;
        w.x() = 1 - w.y() - w.z();
    } else {
        // Degenerate: the closest point of the three edges.
        const auto [ab0, ab1] = segmentWeights(p, a, b);
        const auto [bc0, bc1] = segmentWeights(p, b, c);
        const auto [ca0, ca1] = segmentWeights(p, c, a);
        const Vec3 candidates[3] = {Vec3(ab0, ab1, 0), Vec3(0, bc0, bc1), Vec3(ca1, 0, ca0)};
        double best = std::numeric_limits<double>::infinity();
        w = candidates[0];
        for (const Vec3& cand : candidates) {
            const double d = (cand.x() * a + cand.y() * b + cand.z() * c - p).squaredNorm();
            if (d < best)
                best = d, w = cand;
        }
    }
    w = w.cwiseMax(0.0);
    const double sum = w.sum();
    return sum > 0 ? Vec3(w / sum) : Vec3(1, 0, 0);
}

}  // namespace bk
