// ARAP deformer (native.md §8): as-rigid-as-possible surface modelling (Sorkine & Alexa 2007).
// The rest shape's cotangent-weighted one-ring edges are kept as rigid as the constraints allow:
// each Step fits one rotation per vertex to its current one-ring (local step), then solves the
// cotangent Laplacian system for the free vertices with those rotations (global step), factorised
// once by sparse Cholesky (LDLᵀ).
#include "deform.h"

#include <Eigen/SparseCholesky>

#include <algorithm>
#include <cmath>
#include <deque>

namespace {

struct ArapDeformer {
    std::mutex mutex;
    int32_t vertexCount = 0;
    std::vector<int> weldOf;            // welded id of each input vertex
    std::vector<bk::Vec3> rest, current; // per welded vertex
    bk::Adjacency adjacency;
    std::vector<char> held;    // held at its current position: a constraint, a pin or an isolated vertex
    std::vector<int> column;   // unknown index of each free vertex, -1 for held ones
    int freeCount = 0;
    // Components without constraints: one pinned vertex each during the solve, then the
    // component is moved back so that its centroid stays where it was.
    std::vector<std::vector<int>> floating;
    bool prepared = false;
    Eigen::SimplicialLDLT<bk::SpMat> solver;
};

bk::IdTable<ArapDeformer> s_araps;

int32_t prepare(ArapDeformer& arap, const char* name)
{
    std::vector<Eigen::Triplet<double>> entries;
    for (size_t i = 0; i < arap.rest.size(); ++i) {
        const int row = arap.column[i];
        if (row < 0)
            continue;
        double diagonal = 0;
        for (const auto& [j, w] : arap.adjacency[i]) {
            diagonal += w;
            if (arap.column[j] >= 0)
                entries.emplace_back(row, arap.column[j], -w);
        }
        entries.emplace_back(row, row, diagonal);
    }
    bk::SpMat laplacian(arap.freeCount, arap.freeCount);
    laplacian.setFromTriplets(entries.begin(), entries.end());
    if (arap.freeCount > 0) {
        arap.solver.compute(laplacian);
        if (arap.solver.info() != Eigen::Success)
            return bk::fail(bk::Error, std::string(name) + ": the Laplacian of the free vertices could not be factorised");
    }
    arap.prepared = true;
    return bk::Success;
}

}  // namespace

// Rest shape = vertices; the state starts at initialSolution (NULL: the rest shape) with the
// constraint vertices at their targets. Vertices at the same position are one vertex (the seams
// of unwelded meshes stay closed); several targets for one vertex are averaged.
BK_EXPORT int32_t bkArapDeformerCreate(const float* vertices, int32_t vertexCount, const int32_t* indices,
                                       int32_t triangleCount, const float* initialSolution, const float* constraintPos,
                                       const uint32_t* constraintIdx, int32_t constraintCount, int32_t* outArapId)
{
    return bk::guarded("bkArapDeformerCreate", [&]() -> int32_t {
        if (!outArapId)
            return bk::fail(bk::WrongArgument, "bkArapDeformerCreate: no output id");
        const bk::TriMesh mesh{vertices, vertexCount, indices, triangleCount};
        if (const int32_t rc = bk::checkMesh("bkArapDeformerCreate", mesh))
            return rc;
        if (constraintCount < 0 || (constraintCount > 0 && (!constraintPos || !constraintIdx)))
            return bk::fail(bk::WrongArgument, "bkArapDeformerCreate: bad constraint arrays");
        for (int c = 0; c < constraintCount; ++c) {
            if (constraintIdx[c] >= uint32_t(vertexCount))
                return bk::fail(bk::WrongArgument, "bkArapDeformerCreate: constraint " + std::to_string(c)
                                                       + " has vertex index " + std::to_string(constraintIdx[c])
                                                       + " out of range");
            for (int k = 0; k < 3; ++k)
                if (!std::isfinite(constraintPos[3 * c + k]))
                    return bk::fail(bk::WrongArgument, "bkArapDeformerCreate: constraint " + std::to_string(c)
                                                           + " is not finite");
        }
        if (initialSolution)
            for (int64_t i = 0; i < 3 * int64_t(vertexCount); ++i)
                if (!std::isfinite(initialSolution[i]))
                    return bk::fail(bk::WrongArgument, "bkArapDeformerCreate: initial solution vertex "
                                                           + std::to_string(i / 3) + " is not finite");

        auto arap = std::make_shared<ArapDeformer>();
        const bk::Welding welding = bk::weldByPosition(mesh);
        const int n = int(welding.position.size());
        arap->vertexCount = vertexCount;
        arap->weldOf = welding.of;
        arap->rest = welding.position;
        arap->adjacency = bk::cotangentAdjacency(arap->rest, welding.tris);
        arap->current = arap->rest;
        if (initialSolution)
            for (int i = 0; i < n; ++i) {
                bk::Vec3 sum = bk::Vec3::Zero();
                for (int v : welding.copies[i])
                    sum += bk::Vec3(initialSolution[3 * v], initialSolution[3 * v + 1], initialSolution[3 * v + 2]);
                arap->current[i] = sum / double(welding.copies[i].size());
            }
        arap->held.assign(n, 0);
        std::vector<bk::Vec3> targetSum(n, bk::Vec3::Zero());
        std::vector<int> targetCount(n, 0);
        for (int c = 0; c < constraintCount; ++c) {
            const int i = welding.of[constraintIdx[c]];
            targetSum[i] += bk::Vec3(constraintPos[3 * c], constraintPos[3 * c + 1], constraintPos[3 * c + 2]);
            ++targetCount[i];
        }
        for (int i = 0; i < n; ++i) {
            if (targetCount[i] > 0) {
                arap->current[i] = targetSum[i] / targetCount[i];
                arap->held[i] = 1;
            }
            if (arap->adjacency[i].empty())
                arap->held[i] = 1;  // in no triangle: keeps its position
        }
        // Components: each needs a held vertex, or it floats (pinned, then recentred).
        std::vector<char> seen(n, 0);
        for (int start = 0; start < n; ++start) {
            if (seen[start] || arap->adjacency[start].empty())
                continue;
            std::vector<int> component{start};
            seen[start] = 1;
            bool anchored = false;
            for (size_t q = 0; q < component.size(); ++q) {
                anchored = anchored || arap->held[component[q]];
                for (const auto& [j, w] : arap->adjacency[component[q]])
                    if (!seen[j])
                        seen[j] = 1, component.push_back(j);
            }
            if (!anchored) {
                arap->held[start] = 1;
                arap->floating.push_back(std::move(component));
            }
        }
        arap->column.assign(n, -1);
        for (int i = 0; i < n; ++i)
            if (!arap->held[i])
                arap->column[i] = arap->freeCount++;
        *outArapId = s_araps.add(arap);
        return int32_t(bk::Success);
    });
}

// Builds and factorises the Laplacian of the free vertices. Step prepares by itself if needed.
BK_EXPORT int32_t bkArapDeformerPrepare(int32_t arapId)
{
    return bk::guarded("bkArapDeformerPrepare", [&]() -> int32_t {
        const auto arap = s_araps.find(arapId);
        if (!arap)
            return bk::fail(bk::InvalidId, "bkArapDeformerPrepare: no ARAP deformer with id " + std::to_string(arapId));
        std::lock_guard<std::mutex> lock(arap->mutex);
        return prepare(*arap, "bkArapDeformerPrepare");
    });
}

// One local/global iteration from the deformer's own state; writes all vertexCount positions
// (constraint vertices at their targets) to verts. verts is output only: it must hold 3 floats
// per vertex of the mesh given to Create.
BK_EXPORT int32_t bkArapDeformerStep(int32_t arapId, float* verts)
{
    return bk::guarded("bkArapDeformerStep", [&]() -> int32_t {
        const auto arap = s_araps.find(arapId);
        if (!arap)
            return bk::fail(bk::InvalidId, "bkArapDeformerStep: no ARAP deformer with id " + std::to_string(arapId));
        if (!verts)
            return bk::fail(bk::WrongArgument, "bkArapDeformerStep: no vertex array");
        std::lock_guard<std::mutex> lock(arap->mutex);
        if (!arap->prepared)
            if (const int32_t rc = prepare(*arap, "bkArapDeformerStep"))
                return rc;
        const size_t n = arap->rest.size();
        const auto& rest = arap->rest;
        auto& current = arap->current;

        std::vector<bk::Vec3> centroids;
        for (const auto& component : arap->floating) {
            bk::Vec3 sum = bk::Vec3::Zero();
            for (int i : component)
                sum += current[i];
            centroids.push_back(sum / double(component.size()));
        }

        // Local step: the rotation of each one-ring from rest to current.
        std::vector<Eigen::Matrix3d> rotation(n, Eigen::Matrix3d::Identity());
        for (size_t i = 0; i < n; ++i) {
            if (arap->adjacency[i].empty())
                continue;
            Eigen::Matrix3d covariance = Eigen::Matrix3d::Zero();
            for (const auto& [j, w] : arap->adjacency[i])
                covariance += w * (rest[i] - rest[j]) * (current[i] - current[j]).transpose();
            rotation[i] = bk::fitRotation(covariance);
        }

        // Global step: L x = Σ_j w/2 (R_i + R_j)(p_i − p_j), held vertices moved to the right side.
        if (arap->freeCount > 0) {
            Eigen::Matrix<double, Eigen::Dynamic, 3> rhs(arap->freeCount, 3);
            for (size_t i = 0; i < n; ++i) {
                const int row = arap->column[i];
                if (row < 0)
                    continue;
                bk::Vec3 b = bk::Vec3::Zero();
                for (const auto& [j, w] : arap->adjacency[i]) {
                    b += 0.5 * w * (rotation[i] + rotation[j]) * (rest[i] - rest[j]);
                    if (arap->column[j] < 0)
                        b += w * current[j];
                }
                rhs.row(row) = b.transpose();
            }
            const Eigen::Matrix<double, Eigen::Dynamic, 3> x = arap->solver.solve(rhs);
            if (arap->solver.info() != Eigen::Success || !x.allFinite())
                return bk::fail(bk::Error, "bkArapDeformerStep: the global solve failed");
            for (size_t i = 0; i < n; ++i)
                if (arap->column[i] >= 0)
                    current[i] = x.row(arap->column[i]).transpose();
        }

        for (size_t c = 0; c < arap->floating.size(); ++c) {
            bk::Vec3 sum = bk::Vec3::Zero();
            for (int i : arap->floating[c])
                sum += current[i];
            const bk::Vec3 shift = centroids[c] - sum / double(arap->floating[c].size());
            for (int i : arap->floating[c])
                current[i] += shift;
        }

        for (int v = 0; v < arap->vertexCount; ++v)
            for (int k = 0; k < 3; ++k)
                verts[3 * v + k] = float(current[arap->weldOf[v]][k]);
        return int32_t(bk::Success);
    });
}

// Frees the deformer; unknown ids (-1 after a failed create, or already destroyed) return 6.
BK_EXPORT int32_t bkArapDeformerDestroy(int32_t arapId)
{
    if (!s_araps.remove(arapId))
        return bk::fail(bk::InvalidId, "bkArapDeformerDestroy: no ARAP deformer with id " + std::to_string(arapId));
    return bk::Success;
}
