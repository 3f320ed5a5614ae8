// Laplacian mesh deformer (native.md §9): Laplacian surface editing (Sorkine et al. 2004).
//
// Vertex sets, as the callers use them:
//  * the handle list: [0, boundaryBegin) moves with the handle; [boundaryBegin, end) stays at rest
//    (boundaryBegin -1: the whole list moves);
//  * the unconstrained list: the free region that is solved for;
//  * every other vertex is a static anchor at its rest position.
// The free vertices x minimise Σ_i |L(x)_i − R_i·δ_i|² over every vertex i whose Laplacian row
// involves a free vertex, with all other vertices held where they are: L is the cotangent
// Laplacian normalised per row (x_i minus the weighted mean of its neighbours), δ_i = L(rest)_i the
// rest Laplacian coordinates. The normal equations AᵀA are factorised once by sparse Cholesky
// (PrepareDeform); each move solves with R = I, then refines a few times with R_i fitted to each
// vertex's deformed one-ring, so that details turn with the surface (back-substitutions only).
// MoveHandle and MoveVertices are absolute with respect to the rest pose; TransformHandle moves the
// handle on from where the last move left it, as the command measures each gumball drag from the new shape.
#include "deform.h"

#include <Eigen/SparseCholesky>

#include <algorithm>
#include <cmath>

namespace {

enum Role : char { Anchor = 0, Free = 1, Moving = 2, Fixed = 3 };

constexpr int RotationRefinements = 3;
constexpr double RefinementTolerance = 1e-5;  // relative to the rest bounding-box diagonal

struct LaplacianMesh {
    std::mutex mutex;
    int32_t vertexCount = 0;
    std::vector<int> weldOf;
    std::vector<std::vector<int>> copies;
    std::vector<bk::Vec3> rest, current;  // per welded vertex
    bk::Adjacency adjacency;
    std::vector<double> weightSum;
    double size = 0;  // rest bounding-box diagonal

    bool selected = false, prepared = false;
    std::vector<int32_t> handleList, freeList;
    int32_t boundaryBegin = -1;
    std::vector<char> role;  // per welded vertex

    std::vector<int> column;  // unknown index of each free welded vertex, else -1
    int unknownCount = 0;
    std::vector<int> rows;    // welded vertices whose Laplacian row is in the least squares
    bk::SpMat system;         // rows × unknowns
    Eigen::SimplicialLDLT<bk::SpMat> solver;
    std::vector<bk::Vec3> delta;  // rest Laplacian coordinate of each row
};

bk::IdTable<LaplacianMesh> s_meshes;

std::shared_ptr<LaplacianMesh> findMesh(int32_t id, const char* name, int32_t& rc)
{
    auto mesh = s_meshes.find(id);
    rc = mesh ? int32_t(bk::Success)
              : bk::fail(bk::InvalidId, std::string(name) + ": no Laplacian mesh with id " + std::to_string(id));
    return mesh;
}

void clearSelection(LaplacianMesh& m)
{
    m.selected = m.prepared = false;
    m.handleList.clear();
    m.freeList.clear();
    m.boundaryBegin = -1;
    m.role.assign(m.rest.size(), Anchor);
    m.current = m.rest;
}

// Every held vertex back at rest; the moving ones are then set by the caller.
void resetTargets(LaplacianMesh& m)
{
    for (size_t i = 0; i < m.rest.size(); ++i)
        if (m.role[i] != Free)
            m.current[i] = m.rest[i];
}

int32_t prepare(LaplacianMesh& m)
{
    const int n = int(m.rest.size());
    m.column.assign(n, -1);
    m.unknownCount = 0;
    for (int i = 0; i < n; ++i)
        if (m.role[i] == Free)
            m.column[i] = m.unknownCount++;

    // Every connected part of the free region must touch a held vertex, or it could slide freely.
    std::vector<char> seen(n, 0);
    for (int start = 0; start < n; ++start) {
        if (m.role[start] != Free || seen[start])
            continue;
        std::vector<int> part{start};
        seen[start] = 1;
        bool held = false;
        for (size_t q = 0; q < part.size(); ++q)
            for (const auto& [j, w] : m.adjacency[part[q]]) {
                if (m.role[j] != Free)
                    held = true;
                else if (!seen[j])
                    seen[j] = 1, part.push_back(j);
            }
        if (!held)
            return bk::fail(bk::WrongArgument, "bkLaplacianMeshPrepareDeform: part of the unconstrained region (vertex "
                                                   + std::to_string(m.copies[start][0])
                                                   + ") touches no handle, fixed or static vertex");
    }

    m.rows.clear();
    for (int i = 0; i < n; ++i) {
        bool involved = m.role[i] == Free;
        for (const auto& [j, w] : m.adjacency[i])
            involved = involved || m.role[j] == Free;
        if (involved && !m.adjacency[i].empty())
            m.rows.push_back(i);
    }
    std::vector<Eigen::Triplet<double>> entries;
    m.delta.resize(m.rows.size());
    for (size_t r = 0; r < m.rows.size(); ++r) {
        const int i = m.rows[r];
        bk::Vec3 mean = bk::Vec3::Zero();
        if (m.column[i] >= 0)
            entries.emplace_back(int(r), m.column[i], 1.0);
        for (const auto& [j, w] : m.adjacency[i]) {
            mean += w / m.weightSum[i] * m.rest[j];
            if (m.column[j] >= 0)
                entries.emplace_back(int(r), m.column[j], -w / m.weightSum[i]);
        }
        m.delta[r] = m.rest[i] - mean;
    }
    m.system = bk::SpMat(int(m.rows.size()), m.unknownCount);
    m.system.setFromTriplets(entries.begin(), entries.end());
    if (m.unknownCount > 0) {
        const bk::SpMat normal = bk::SpMat(m.system.transpose()) * m.system;
        m.solver.compute(normal);
        if (m.solver.info() != Eigen::Success)
            return bk::fail(bk::Error, "bkLaplacianMeshPrepareDeform: the system could not be factorised");
    }
    resetTargets(m);
    m.prepared = true;
    return bk::Success;
}

// Solves the free vertices for the held positions now in m.current.
int32_t solve(LaplacianMesh& m, const char* name)
{
    if (m.unknownCount == 0)
        return bk::Success;
    const size_t rowCount = m.rows.size();
    Eigen::Matrix<double, Eigen::Dynamic, 3> rhs(rowCount, 3);
    for (int pass = 0; pass <= RotationRefinements; ++pass) {
        for (size_t r = 0; r < rowCount; ++r) {
            const int i = m.rows[r];
            bk::Vec3 target = m.delta[r];
            if (pass > 0) {
                Eigen::Matrix3d covariance = Eigen::Matrix3d::Zero();
                for (const auto& [j, w] : m.adjacency[i])
                    covariance += w * (m.rest[i] - m.rest[j]) * (m.current[i] - m.current[j]).transpose();
                target = bk::fitRotation(covariance) * target;
            }
            bk::Vec3 known = m.column[i] < 0 ? m.current[i] : bk::Vec3::Zero();
            for (const auto& [j, w] : m.adjacency[i])
                if (m.column[j] < 0)
                    known -= w / m.weightSum[i] * m.current[j];
            rhs.row(r) = (target - known).transpose();
        }
        const Eigen::Matrix<double, Eigen::Dynamic, 3> x = m.solver.solve(m.system.transpose() * rhs);
        if (m.solver.info() != Eigen::Success || !x.allFinite())
            return bk::fail(bk::Error, std::string(name) + ": the solve failed");
        double change = 0;
        for (size_t i = 0; i < m.rest.size(); ++i)
            if (m.column[i] >= 0) {
                const bk::Vec3 next = x.row(m.column[i]).transpose();
                change = std::max(change, (next - m.current[i]).norm());
                m.current[i] = next;
            }
        if (pass > 0 && change <= RefinementTolerance * m.size)
            break;  // the rotations no longer change the result
    }
    return bk::Success;
}

int32_t requirePrepared(const LaplacianMesh& m, const char* name)
{
    if (!m.prepared)
        return bk::fail(bk::Incomplete, std::string(name) + ": PrepareDeform has not succeeded");
    return bk::Success;
}

}  // namespace

// triangleCount is the number of ints in triangles (3 per triangle), as both callers pass it.
BK_EXPORT int32_t bkLaplacianMeshInit(const float* vertices, int32_t vertexCount, const int32_t* triangles,
                                      int32_t triangleCount, int32_t* meshId)
{
    return bk::guarded("bkLaplacianMeshInit", [&]() -> int32_t {
        if (!meshId)
            return bk::fail(bk::WrongArgument, "bkLaplacianMeshInit: no output id");
        if (triangleCount % 3 != 0)
            return bk::fail(bk::WrongArgument, "bkLaplacianMeshInit: the index count " + std::to_string(triangleCount)
                                                   + " is not a multiple of 3");
        const bk::TriMesh mesh{vertices, vertexCount, triangles, triangleCount / 3};
        if (const int32_t rc = bk::checkMesh("bkLaplacianMeshInit", mesh))
            return rc;
        auto m = std::make_shared<LaplacianMesh>();
        bk::Welding welding = bk::weldByPosition(mesh);
        m->vertexCount = vertexCount;
        m->weldOf = std::move(welding.of);
        m->copies = std::move(welding.copies);
        m->rest = std::move(welding.position);
        m->adjacency = bk::cotangentAdjacency(m->rest, welding.tris);
        m->weightSum.assign(m->rest.size(), 0.0);
        for (size_t i = 0; i < m->rest.size(); ++i)
            for (const auto& [j, w] : m->adjacency[i])
                m->weightSum[i] += w;
        Eigen::AlignedBox3d box;
        box.setEmpty();
        for (const bk::Vec3& p : m->rest)
            box.extend(p);
        m->size = box.diagonal().norm();
        clearSelection(*m);
        *meshId = s_meshes.add(m);
        return int32_t(bk::Success);
    });
}

// Handle mode: the handle is every vertex within handleRegionSize − 1 edge rings of handleVtxIdx;
// the unconstrained region the next unconstrainedRegionSize rings; the ring after it is fixed and
// closes the handle list (its start is the boundary index, -1 if the region reaches no further).
// Vertices at the same position count as one, and the lists name all of their copies.
BK_EXPORT int32_t bkLaplacianMeshSelectHandle(int32_t meshId, int32_t handleVtxIdx, int32_t handleRegionSize,
                                              int32_t unconstrainedRegionSize, int32_t* outHandleCount,
                                              int32_t* outUnconstrainedCount)
{
    return bk::guarded("bkLaplacianMeshSelectHandle", [&]() -> int32_t {
        int32_t rc;
        const auto m = findMesh(meshId, "bkLaplacianMeshSelectHandle", rc);
        if (!m)
            return rc;
        if (!outHandleCount || !outUnconstrainedCount)
            return bk::fail(bk::WrongArgument, "bkLaplacianMeshSelectHandle: missing output count");
        std::lock_guard<std::mutex> lock(m->mutex);
        if (handleVtxIdx < 0 || handleVtxIdx >= m->vertexCount)
            return bk::fail(bk::WrongArgument, "bkLaplacianMeshSelectHandle: handle vertex " + std::to_string(handleVtxIdx)
                                                   + " out of range");
        if (handleRegionSize < 1 || unconstrainedRegionSize < 0
            || int64_t(handleRegionSize) + unconstrainedRegionSize > std::numeric_limits<int32_t>::max())
            return bk::fail(bk::WrongArgument, "bkLaplacianMeshSelectHandle: region sizes must be at least 1 and 0");
        clearSelection(*m);
        const int n = int(m->rest.size()), last = handleRegionSize + unconstrainedRegionSize;
        std::vector<int> depth(n, -1), order{m->weldOf[handleVtxIdx]};
        depth[order[0]] = 0;
        for (size_t q = 0; q < order.size(); ++q) {
            const int i = order[q];
            if (depth[i] == last)
                continue;
            for (const auto& [j, w] : m->adjacency[i])
                if (depth[j] < 0)
                    depth[j] = depth[i] + 1, order.push_back(j);
        }
        std::vector<int32_t> fixedList;
        for (int i : order) {
            const Role role = depth[i] < handleRegionSize ? Moving : depth[i] < last ? Free : Fixed;
            m->role[i] = role;
            auto& list = role == Moving ? m->handleList : role == Free ? m->freeList : fixedList;
            list.insert(list.end(), m->copies[i].begin(), m->copies[i].end());
        }
        if (!fixedList.empty()) {
            m->boundaryBegin = int32_t(m->handleList.size());
            m->handleList.insert(m->handleList.end(), fixedList.begin(), fixedList.end());
        }
        m->selected = true;
        *outHandleCount = int32_t(m->handleList.size());
        *outUnconstrainedCount = int32_t(m->freeList.size());
        return int32_t(bk::Success);
    });
}

// Region mode: handleVertices = [moving handles…, fixed vertices…], the fixed part starting at
// boundaryBeginIndex (-1: none); unconstrinedVertices = the free region. VtxInfo returns these
// lists as given. A vertex named in both lists is held; one both moving and fixed is fixed.
BK_EXPORT int32_t bkLaplacianMeshSelectRegion(int32_t meshId, const int32_t* handleVertices, int32_t handleRegionSize,
                                              int32_t boundaryBeginIndex, const int32_t* unconstrinedVertices,
                                              int32_t unconstrainedRegionSize)
{
    return bk::guarded("bkLaplacianMeshSelectRegion", [&]() -> int32_t {
        int32_t rc;
        const auto m = findMesh(meshId, "bkLaplacianMeshSelectRegion", rc);
        if (!m)
            return rc;
        std::lock_guard<std::mutex> lock(m->mutex);
        clearSelection(*m);
        if (handleRegionSize <= 0 || unconstrainedRegionSize <= 0)
            return bk::fail(bk::WrongArgument, "bkLaplacianMeshSelectRegion: empty handle or unconstrained list");
        if (!handleVertices || !unconstrinedVertices)
            return bk::fail(bk::WrongArgument, "bkLaplacianMeshSelectRegion: missing vertex list");
        if (boundaryBeginIndex < -1 || boundaryBeginIndex > handleRegionSize)
            return bk::fail(bk::WrongArgument, "bkLaplacianMeshSelectRegion: boundary index "
                                                   + std::to_string(boundaryBeginIndex) + " outside -1.."
                                                   + std::to_string(handleRegionSize));
        for (const auto& [list, count] : {std::pair(handleVertices, handleRegionSize),
                                          std::pair(unconstrinedVertices, unconstrainedRegionSize)})
            for (int k = 0; k < count; ++k)
                if (list[k] < 0 || list[k] >= m->vertexCount)
                    return bk::fail(bk::WrongArgument, "bkLaplacianMeshSelectRegion: vertex index "
                                                           + std::to_string(list[k]) + " out of range");
        m->handleList.assign(handleVertices, handleVertices + handleRegionSize);
        m->freeList.assign(unconstrinedVertices, unconstrinedVertices + unconstrainedRegionSize);
        m->boundaryBegin = boundaryBeginIndex;
        for (int32_t v : m->freeList)
            m->role[m->weldOf[v]] = Free;
        const int32_t fixedFrom = boundaryBeginIndex < 0 ? handleRegionSize : boundaryBeginIndex;
        for (int k = 0; k < fixedFrom; ++k)
            m->role[m->weldOf[m->handleList[k]]] = Moving;
        for (int k = fixedFrom; k < handleRegionSize; ++k)
            m->role[m->weldOf[m->handleList[k]]] = Fixed;
        m->selected = true;
        return int32_t(bk::Success);
    });
}

// Copies the handle list (as many entries as SelectHandle reported or SelectRegion was given),
// the unconstrained list and the boundary index (-1: no fixed part).
BK_EXPORT int32_t bkLaplacianMeshVtxInfo(int32_t meshId, int32_t* handleIndices, int32_t* unconstrainedIndices,
                                         int32_t* boundaryBeginIndex)
{
    return bk::guarded("bkLaplacianMeshVtxInfo", [&]() -> int32_t {
        int32_t rc;
        const auto m = findMesh(meshId, "bkLaplacianMeshVtxInfo", rc);
        if (!m)
            return rc;
        std::lock_guard<std::mutex> lock(m->mutex);
        if (!m->selected)
            return bk::fail(bk::Incomplete, "bkLaplacianMeshVtxInfo: no handle or region selected");
        if (!boundaryBeginIndex || (!m->handleList.empty() && !handleIndices)
            || (!m->freeList.empty() && !unconstrainedIndices))
            return bk::fail(bk::WrongArgument, "bkLaplacianMeshVtxInfo: missing output array");
        std::copy(m->handleList.begin(), m->handleList.end(), handleIndices);
        std::copy(m->freeList.begin(), m->freeList.end(), unconstrainedIndices);
        *boundaryBeginIndex = m->boundaryBegin;
        return int32_t(bk::Success);
    });
}

// Builds and factorises the least-squares system of the selection; the mesh is at rest after it.
BK_EXPORT int32_t bkLaplacianMeshPrepareDeform(int32_t meshId)
{
    return bk::guarded("bkLaplacianMeshPrepareDeform", [&]() -> int32_t {
        int32_t rc;
        const auto m = findMesh(meshId, "bkLaplacianMeshPrepareDeform", rc);
        if (!m)
            return rc;
        std::lock_guard<std::mutex> lock(m->mutex);
        if (!m->selected)
            return bk::fail(bk::Incomplete, "bkLaplacianMeshPrepareDeform: no handle or region selected");
        m->prepared = false;
        return prepare(*m);
    });
}

// The moving handle vertices at rest + (dx, dy, dz); everything else held at rest; re-solves.
BK_EXPORT int32_t bkLaplacianMeshMoveHandle(int32_t meshId, float dx, float dy, float dz)
{
    return bk::guarded("bkLaplacianMeshMoveHandle", [&]() -> int32_t {
        int32_t rc;
        const auto m = findMesh(meshId, "bkLaplacianMeshMoveHandle", rc);
        if (!m)
            return rc;
        std::lock_guard<std::mutex> lock(m->mutex);
        if (const int32_t prc = requirePrepared(*m, "bkLaplacianMeshMoveHandle"))
            return prc;
        if (!std::isfinite(dx) || !std::isfinite(dy) || !std::isfinite(dz))
            return bk::fail(bk::WrongArgument, "bkLaplacianMeshMoveHandle: offset is not finite");
        resetTargets(*m);
        const bk::Vec3 d(dx, dy, dz);
        for (size_t i = 0; i < m->rest.size(); ++i)
            if (m->role[i] == Moving)
                m->current[i] = m->rest[i] + d;
        return solve(*m, "bkLaplacianMeshMoveHandle");
    });
}

// Absolute targets for the listed vertices, which must be handle-list vertices (moving or fixed);
// the other held vertices go back to rest; re-solves.
BK_EXPORT int32_t bkLaplacianMeshMoveVertices(int32_t meshId, const int32_t* indices, const float* xyz,
                                              int32_t numVertices)
{
    return bk::guarded("bkLaplacianMeshMoveVertices", [&]() -> int32_t {
        int32_t rc;
        const auto m = findMesh(meshId, "bkLaplacianMeshMoveVertices", rc);
        if (!m)
            return rc;
        std::lock_guard<std::mutex> lock(m->mutex);
        if (const int32_t prc = requirePrepared(*m, "bkLaplacianMeshMoveVertices"))
            return prc;
        if (numVertices < 0 || (numVertices > 0 && (!indices || !xyz)))
            return bk::fail(bk::WrongArgument, "bkLaplacianMeshMoveVertices: bad vertex arrays");
        for (int k = 0; k < numVertices; ++k) {
            if (indices[k] < 0 || indices[k] >= m->vertexCount)
                return bk::fail(bk::WrongArgument, "bkLaplacianMeshMoveVertices: vertex index "
                                                       + std::to_string(indices[k]) + " out of range");
            const char role = m->role[m->weldOf[indices[k]]];
            if (role != Moving && role != Fixed)
                return bk::fail(bk::WrongArgument, "bkLaplacianMeshMoveVertices: vertex " + std::to_string(indices[k])
                                                       + " is not in the handle list");
            if (!std::isfinite(xyz[3 * k]) || !std::isfinite(xyz[3 * k + 1]) || !std::isfinite(xyz[3 * k + 2]))
                return bk::fail(bk::WrongArgument, "bkLaplacianMeshMoveVertices: target " + std::to_string(k)
                                                       + " is not finite");
        }
        resetTargets(*m);
        std::vector<bk::Vec3> sum(m->rest.size(), bk::Vec3::Zero());
        std::vector<int> count(m->rest.size(), 0);
        for (int k = 0; k < numVertices; ++k) {
            const int i = m->weldOf[indices[k]];
            sum[i] += bk::Vec3(xyz[3 * k], xyz[3 * k + 1], xyz[3 * k + 2]);
            ++count[i];
        }
        for (size_t i = 0; i < m->rest.size(); ++i)
            if (count[i] > 0)
                m->current[i] = sum[i] / count[i];
        return solve(*m, "bkLaplacianMeshMoveVertices");
    });
}

// The moving handle vertices at T·(their last position), T the 3×4 row-major affine trfMatrix[row*4 + col]
// (translation at 3, 7, 11); everything else held at rest; re-solves.
BK_EXPORT int32_t bkLaplacianMeshTransformHandle(int32_t meshId, const float* trfMatrix)
{
    return bk::guarded("bkLaplacianMeshTransformHandle", [&]() -> int32_t {
        int32_t rc;
        const auto m = findMesh(meshId, "bkLaplacianMeshTransformHandle", rc);
        if (!m)
            return rc;
        std::lock_guard<std::mutex> lock(m->mutex);
        if (const int32_t prc = requirePrepared(*m, "bkLaplacianMeshTransformHandle"))
            return prc;
        if (!trfMatrix)
            return bk::fail(bk::WrongArgument, "bkLaplacianMeshTransformHandle: no matrix");
        Eigen::Matrix3d linear;
        bk::Vec3 translation;
        for (int row = 0; row < 3; ++row) {
            for (int col = 0; col < 3; ++col)
                linear(row, col) = trfMatrix[4 * row + col];
            translation[row] = trfMatrix[4 * row + 3];
        }
        if (!linear.allFinite() || !translation.allFinite())
            return bk::fail(bk::WrongArgument, "bkLaplacianMeshTransformHandle: matrix is not finite");
        for (size_t i = 0; i < m->rest.size(); ++i)
            if (m->role[i] == Moving)
                m->current[i] = linear * m->current[i] + translation;
            else if (m->role[i] != Free)
                m->current[i] = m->rest[i];
        return solve(*m, "bkLaplacianMeshTransformHandle");
    });
}

// Current positions of the requested vertices (rest positions before any move).
BK_EXPORT int32_t bkLaplacianMeshGetDeformedVertices(int32_t meshId, const int32_t* vtxIndices, int32_t vtxCount,
                                                     float* xyz)
{
    return bk::guarded("bkLaplacianMeshGetDeformedVertices", [&]() -> int32_t {
        int32_t rc;
        const auto m = findMesh(meshId, "bkLaplacianMeshGetDeformedVertices", rc);
        if (!m)
            return rc;
        if (vtxCount < 0 || (vtxCount > 0 && (!vtxIndices || !xyz)))
            return bk::fail(bk::WrongArgument, "bkLaplacianMeshGetDeformedVertices: bad arrays");
        std::lock_guard<std::mutex> lock(m->mutex);
        for (int k = 0; k < vtxCount; ++k)
            if (vtxIndices[k] < 0 || vtxIndices[k] >= m->vertexCount)
                return bk::fail(bk::WrongArgument, "bkLaplacianMeshGetDeformedVertices: vertex index "
                                                       + std::to_string(vtxIndices[k]) + " out of range");
        for (int k = 0; k < vtxCount; ++k) {
            const bk::Vec3& p = m->current[m->weldOf[vtxIndices[k]]];
            for (int a = 0; a < 3; ++a)
                xyz[3 * k + a] = float(p[a]);
        }
        return int32_t(bk::Success);
    });
}

BK_EXPORT int32_t bkLaplacianMeshDelete(int32_t meshId)
{
    if (!s_meshes.remove(meshId))
        return bk::fail(bk::InvalidId, "bkLaplacianMeshDelete: no Laplacian mesh with id " + std::to_string(meshId));
    return bk::Success;
}
