// Shared pieces of the deformers and the remapper (native.md §8–§10, §12): id tables for objects
// created natively, welding by position, cotangent edge weights, rotation fitting, vertex normals
// and barycentric coordinates.
#pragma once

#include "callavo.h"

#include <Eigen/SparseCore>

#include <array>
#include <cstdint>
#include <limits>
#include <memory>
#include <mutex>
#include <stdexcept>
#include <unordered_map>
#include <utility>
#include <vector>

namespace bk {

using SpMat = Eigen::SparseMatrix<double>;

// Objects created natively, addressed by non-negative int32 ids: one table per object type, ids
// handed out in increasing order and never reused. Entries are shared, so an object stays alive
// for a call that found it even if another thread removes it meanwhile; each object type carries
// its own mutex for its state.
template <class T> class IdTable {
public:
    int32_t add(std::shared_ptr<T> object)
    {
        std::lock_guard<std::mutex> lock(m_mutex);
        if (m_next == std::numeric_limits<int32_t>::max())
            throw std::runtime_error("no ids left");
        const int32_t id = m_next++;
        m_items.emplace(id, std::move(object));
        return id;
    }

    std::shared_ptr<T> find(int32_t id) const
    {
        std::lock_guard<std::mutex> lock(m_mutex);
        const auto it = m_items.find(id);
        return it == m_items.end() ? nullptr : it->second;
    }

    bool remove(int32_t id)
    {
        std::lock_guard<std::mutex> lock(m_mutex);
        return m_items.erase(id) > 0;
    }

private:
    mutable std::mutex m_mutex;
    int32_t m_next = 0;
    std::unordered_map<int32_t, std::shared_ptr<T>> m_items;
};

// Vertices with identical coordinates merged into one, as Rhino's topology vertices are, so that
// the seams of unwelded meshes (UV or normal splits) move together and do not act as boundaries.
struct Welding {
    std::vector<int> of;                  // welded id of each input vertex
    std::vector<Vec3> position;           // per welded vertex
    std::vector<std::vector<int>> copies; // input vertices of each welded vertex, ascending
    std::vector<std::array<int, 3>> tris; // triangles on welded ids, without collapsed ones
};
Welding weldByPosition(const TriMesh& mesh);

// Neighbours of each vertex with the cotangent weight ½(cot α + cot β) of their edge, measured on
// pos. The weights are kept positive (clamped to a small fraction of the mean weight) so that the
// systems built from them stay positive definite on poor triangles; a mesh with no usable angle
// gets uniform weights.
using Adjacency = std::vector<std::vector<std::pair<int, double>>>;
Adjacency cotangentAdjacency(const std::vector<Vec3>& pos, const std::vector<std::array<int, 3>>& tris);

// The rotation R maximising tr(R·S) for S = Σ w·e·e'ᵀ, i.e. minimising Σ w·|e' − R·e|² (a proper
// rotation: reflections are turned into the nearest rotation).
Eigen::Matrix3d fitRotation(const Eigen::Matrix3d& covariance);

// Area-weighted vertex normals, shared by vertices at the same position; unit length, +Z where a
// vertex has no area around it.
std::vector<Vec3> vertexNormals(const TriMesh& mesh);

// Barycentric coordinates of p (a point on triangle abc, up to round-off) with respect to a, b, c:
// non-negative and summing to 1. Degenerate triangles use the closest of their edges.
Vec3 barycentric(const Vec3& p, const Vec3& a, const Vec3& b, const Vec3& c);

}  // namespace bk
