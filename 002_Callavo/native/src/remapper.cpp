// Remapper (native.md §12): carries points from a source surface mesh to a target mesh.
//
// Each point p is expressed on the source: its closest point q (triangle t, barycentrics b), and its
// height h = ±|p − q| along the source normal there (sign of (p − q)·n). It is then re-evaluated on
// the target as P'(b') + h·N'(b'):
//  * UvMap (10): the UV of q, Σ b_i·uv_i, is located in the target's UV layout (triangle t',
//    barycentrics b'). A UV outside the layout is snapped to the closest target triangle in UV when
//    it misses by at most `tolerance` (in UV units); farther, the point cannot be mapped.
//  * Skinning (11): same vertices (equal vertex counts): the source triangle's vertex indices and b
//    are evaluated on the target's vertices.
// With useBezierTris the target triangle is a cubic PN triangle built from its corner points and
// normals, with quadratic normals (Vlachos et al. 2001); otherwise it is flat, normals
// interpolated. Normals of both meshes are computed from their triangles (area-weighted, shared by
// vertices at the same position): the normals argument is accepted for the ABI only, since an
// empty array from a mesh without normals cannot be told from a full one.
#include "deform.h"

#include <cmath>

namespace {

constexpr int32_t SourceMesh = 1, TargetMesh = 2;
constexpr int32_t UvMap = 10, Skinning = 11;

struct StoredMesh {
    bool set = false;
    std::vector<float> verts, uvs;  // uvs empty when none were given
    std::vector<int32_t> tris;
    std::vector<bk::Vec3> normals;  // filled by prepare
    std::vector<float> uvPoints;    // uvs as xyz with z = 0, filled by prepare

    int32_t triCount() const { return int32_t(tris.size() / 3); }
    bk::TriMesh mesh() const { return {verts.data(), int32_t(verts.size() / 3), tris.data(), triCount()}; }
    bk::TriMesh uvMesh() const { return {uvPoints.data(), int32_t(uvPoints.size() / 3), tris.data(), triCount()}; }
    bk::Vec3 uv(int v) const { return bk::Vec3(uvs[2 * v], uvs[2 * v + 1], 0); }
};

struct Remapper {
    std::mutex mutex;
    StoredMesh source, target;
    bool prepared = false;
    // Views and trees of the prepared meshes (the trees keep a reference to the views).
    bk::TriMesh sourceView, targetUvView;
    std::unique_ptr<bk::Bvh> sourceTree, targetUvTree;
};

bk::IdTable<Remapper> s_remappers;

std::shared_ptr<Remapper> findRemapper(int32_t id, const char* name, int32_t& rc)
{
    auto remapper = s_remappers.find(id);
    rc = remapper ? int32_t(bk::Success)
                  : bk::fail(bk::InvalidId, std::string(name) + ": no remapper with id " + std::to_string(id));
    return remapper;
}

int32_t prepare(Remapper& r, const char* name)
{
    if (!r.source.set || !r.target.set)
        return bk::fail(bk::Incomplete, std::string(name) + ": the source or the target mesh is missing");
    for (StoredMesh* m : {&r.source, &r.target}) {
        m->normals = bk::vertexNormals(m->mesh());
        m->uvPoints.clear();
        for (size_t v = 0; v < m->uvs.size() / 2; ++v)
            m->uvPoints.insert(m->uvPoints.end(), {m->uvs[2 * v], m->uvs[2 * v + 1], 0.0f});
    }
    r.sourceView = r.source.mesh();
    r.sourceTree = std::make_unique<bk::Bvh>(r.sourceView);
    r.targetUvTree.reset();
    if (!r.target.uvs.empty()) {
        r.targetUvView = r.target.uvMesh();
        r.targetUvTree = std::make_unique<bk::Bvh>(r.targetUvView);
    }
    r.prepared = true;
    return bk::Success;
}

// A target triangle (corner points and unit normals) evaluated at barycentrics w.
struct Surface {
    bk::Vec3 point, normal;
};

Surface evaluate(const bk::Vec3 p[3], const bk::Vec3 n[3], const bk::Vec3& w, bool bezier)
{
    if (!bezier) {
        const bk::Vec3 normal = w[0] * n[0] + w[1] * n[1] + w[2] * n[2];
        return {w[0] * p[0] + w[1] * p[1] + w[2] * p[2],
                normal.squaredNorm() > 1e-30 ? bk::Vec3(normal.normalized()) : n[0]};
    }
    // Cubic PN triangle: edge control point b_ij sits a third of the way from corner i to corner j,
    // projected into the tangent plane of corner i; the centre is lifted by half the mean offset of
    // the six edge points from the corners.
    auto edgePoint = [&](int i, int j) { return (2 * p[i] + p[j] - (p[j] - p[i]).dot(n[i]) * n[i]) / 3; };
    const bk::Vec3 b210 = edgePoint(0, 1), b120 = edgePoint(1, 0), b021 = edgePoint(1, 2);
    const bk::Vec3 b012 = edgePoint(2, 1), b102 = edgePoint(2, 0), b201 = edgePoint(0, 2);
    const bk::Vec3 e = (b210 + b120 + b021 + b012 + b102 + b201) / 6, v = (p[0] + p[1] + p[2]) / 3;
    const bk::Vec3 b111 = e + (e - v) / 2;
    const double u = w[0], s = w[1], t = w[2];
    const bk::Vec3 point = u * u * u * p[0] + s * s * s * p[1] + t * t * t * p[2] + 3 * u * u * s * b210
                         + 3 * u * u * t * b201 + 3 * u * s * s * b120 + 3 * u * t * t * b102 + 3 * s * s * t * b021
                         + 3 * s * t * t * b012 + 6 * u * s * t * b111;
    // Quadratic normals: the mid-edge normal is the corners' sum reflected in the plane
    // perpendicular to the edge.
    auto midNormal = [&](int i, int j) -> bk::Vec3 {
        const bk::Vec3 d = p[j] - p[i], sum = n[i] + n[j];
        const double len2 = d.squaredNorm();
        const bk::Vec3 h = len2 > 0 ? bk::Vec3(sum - 2 * d.dot(sum) / len2 * d) : sum;
        return h.squaredNorm() > 1e-30 ? bk::Vec3(h.normalized()) : n[i];
    };
    const bk::Vec3 normal = u * u * n[0] + s * s * n[1] + t * t * n[2] + u * s * midNormal(0, 1)
                          + s * t * midNormal(1, 2) + u * t * midNormal(0, 2);
    return {point, normal.squaredNorm() > 1e-30 ? bk::Vec3(normal.normalized()) : n[0]};
}

// Maps p; false when it cannot be mapped (UV beyond the tolerance from the target layout).
bool mapPoint(const Remapper& r, bk::Vec3& p, double tolerance, bool bezier, int32_t strategy)
{
    const StoredMesh& src = r.source;
    int tri = -1;
    const bk::Vec3 q = r.sourceTree->closest(p, &tri);
    if (tri < 0)
        return false;
    const int32_t* sv = &src.tris[3 * tri];
    const bk::TriMesh sm = r.sourceView;
    const bk::Vec3 b = bk::barycentric(q, sm.vertex(sv[0]), sm.vertex(sv[1]), sm.vertex(sv[2]));
    bk::Vec3 normal = b[0] * src.normals[sv[0]] + b[1] * src.normals[sv[1]] + b[2] * src.normals[sv[2]];
    if (normal.squaredNorm() < 1e-30)
        normal = (sm.vertex(sv[1]) - sm.vertex(sv[0])).cross(sm.vertex(sv[2]) - sm.vertex(sv[0]));
    const bk::Vec3 away = p - q;
    const double height = away.dot(normal) < 0 ? -away.norm() : away.norm();

    const StoredMesh& tgt = r.target;
    const int32_t* tv = sv;
    bk::Vec3 w = b;
    if (strategy == UvMap) {
        const bk::Vec3 uv = b[0] * src.uv(sv[0]) + b[1] * src.uv(sv[1]) + b[2] * src.uv(sv[2]);
        int uvTri = -1;
        const bk::Vec3 hit = r.targetUvTree->closest(uv, &uvTri);
        if (uvTri < 0 || (hit - uv).norm() > tolerance + 1e-7)
            return false;
        tv = &tgt.tris[3 * uvTri];
        w = bk::barycentric(hit, tgt.uv(tv[0]), tgt.uv(tv[1]), tgt.uv(tv[2]));
    }
    const bk::TriMesh tm = tgt.mesh();
    const bk::Vec3 corners[3] = {tm.vertex(tv[0]), tm.vertex(tv[1]), tm.vertex(tv[2])};
    const bk::Vec3 normals[3] = {tgt.normals[tv[0]], tgt.normals[tv[1]], tgt.normals[tv[2]]};
    const Surface s = evaluate(corners, normals, w, bezier);
    p = s.point + height * s.normal;
    return p.allFinite();
}

// Checks the call's arguments and the remapper's readiness for a strategy (preparing if needed).
int32_t ready(Remapper& r, const char* name, double tolerance, int32_t strategy)
{
    if (strategy != UvMap && strategy != Skinning)
        return bk::fail(bk::WrongArgument, std::string(name) + ": unknown strategy " + std::to_string(strategy)
                                               + " (10 = UvMap, 11 = Skinning)");
    if (!(tolerance >= 0))
        return bk::fail(bk::WrongArgument, std::string(name) + ": tolerance must be a non-negative number");
    if (!r.prepared)
        if (const int32_t rc = prepare(r, name))
            return rc;
    if (strategy == Skinning && r.source.verts.size() != r.target.verts.size())
        return bk::fail(bk::WrongArgument, std::string(name) + ": Skinning needs source and target with the same "
                                               "vertices (" + std::to_string(r.source.verts.size() / 3) + " and "
                                               + std::to_string(r.target.verts.size() / 3) + ")");
    if (strategy == UvMap && (r.source.uvs.empty() || !r.targetUvTree))
        return bk::fail(bk::Incomplete, std::string(name) + ": UvMap needs texture coordinates on both meshes");
    return bk::Success;
}

}  // namespace

BK_EXPORT int32_t bkRemapperCreate(int32_t* outId)
{
    return bk::guarded("bkRemapperCreate", [&]() -> int32_t {
        if (!outId)
            return bk::fail(bk::WrongArgument, "bkRemapperCreate: no output id");
        *outId = s_remappers.add(std::make_shared<Remapper>());
        return int32_t(bk::Success);
    });
}

// meshkind 1 = source, 2 = target. The arrays are copied. uvcoods (2 per vertex) may be NULL for a
// mesh used only with Skinning; normals are not read (see the top of the file).
BK_EXPORT int32_t bkRemapperSetMesh(int32_t remapperid, int32_t meshkind, const float* vertices, const float* normals,
                                    const float* uvcoods, const int32_t* triangles, int32_t vertcount, int32_t tricount)
{
    (void)normals;
    return bk::guarded("bkRemapperSetMesh", [&]() -> int32_t {
        int32_t rc;
        const auto r = findRemapper(remapperid, "bkRemapperSetMesh", rc);
        if (!r)
            return rc;
        if (meshkind != SourceMesh && meshkind != TargetMesh)
            return bk::fail(bk::WrongArgument, "bkRemapperSetMesh: mesh kind " + std::to_string(meshkind)
                                                   + " is neither 1 (source) nor 2 (target)");
        const bk::TriMesh mesh{vertices, vertcount, triangles, tricount};
        if (const int32_t mrc = bk::checkMesh("bkRemapperSetMesh", mesh))
            return mrc;
        if (uvcoods)
            for (int64_t i = 0; i < 2 * int64_t(vertcount); ++i)
                if (!std::isfinite(uvcoods[i]))
                    return bk::fail(bk::WrongArgument, "bkRemapperSetMesh: texture coordinate of vertex "
                                                           + std::to_string(i / 2) + " is not finite");
        std::lock_guard<std::mutex> lock(r->mutex);
        StoredMesh& m = meshkind == SourceMesh ? r->source : r->target;
        m.verts.assign(vertices, vertices + 3 * int64_t(vertcount));
        m.tris.assign(triangles, triangles + 3 * int64_t(tricount));
        if (uvcoods)
            m.uvs.assign(uvcoods, uvcoods + 2 * int64_t(vertcount));
        else
            m.uvs.clear();
        m.set = true;
        r->prepared = false;
        r->sourceTree.reset();
        r->targetUvTree.reset();
        return int32_t(bk::Success);
    });
}

// Computes normals and builds the source tree and the target's UV tree (4 if a mesh is missing).
// Apply and Single prepare by themselves when needed.
BK_EXPORT int32_t bkRemapperPrepare(int32_t remapperid)
{
    return bk::guarded("bkRemapperPrepare", [&]() -> int32_t {
        int32_t rc;
        const auto r = findRemapper(remapperid, "bkRemapperPrepare", rc);
        if (!r)
            return rc;
        std::lock_guard<std::mutex> lock(r->mutex);
        return prepare(*r, "bkRemapperPrepare");
    });
}

// Maps pointcount xyz triples in place. Points that cannot be mapped are left unchanged; the call
// succeeds when at least one point (or none was given) is mapped, else returns 3.
BK_EXPORT int32_t bkRemapperApply(int32_t remapperid, float* points, int32_t pointcount, double tolerance,
                                  int32_t useBezierTris, int32_t remapStrategy)
{
    return bk::guarded("bkRemapperApply", [&]() -> int32_t {
        int32_t rc;
        const auto r = findRemapper(remapperid, "bkRemapperApply", rc);
        if (!r)
            return rc;
        if (pointcount < 0 || (pointcount > 0 && !points))
            return bk::fail(bk::WrongArgument, "bkRemapperApply: bad point array");
        std::lock_guard<std::mutex> lock(r->mutex);
        if (const int32_t rrc = ready(*r, "bkRemapperApply", tolerance, remapStrategy))
            return rrc;
        int mapped = 0;
        for (int i = 0; i < pointcount; ++i) {
            float* f = points + 3 * i;
            bk::Vec3 p(f[0], f[1], f[2]);
            if (!p.allFinite() || !mapPoint(*r, p, tolerance, useBezierTris != 0, remapStrategy))
                continue;
            for (int k = 0; k < 3; ++k)
                f[k] = float(p[k]);
            ++mapped;
        }
        if (pointcount > 0 && mapped == 0)
            return bk::fail(bk::Nothing, "bkRemapperApply: none of the " + std::to_string(pointcount)
                                             + " points lies within the tolerance of the target's UV layout");
        return int32_t(bk::Success);
    });
}

// Maps one xyz triple in place; 3 (point unchanged) when it cannot be mapped.
BK_EXPORT int32_t bkRemapperSingle(int32_t remapperid, float* pt, double tolerance, int32_t useBezierTris,
                                   int32_t remapStrategy)
{
    return bk::guarded("bkRemapperSingle", [&]() -> int32_t {
        int32_t rc;
        const auto r = findRemapper(remapperid, "bkRemapperSingle", rc);
        if (!r)
            return rc;
        if (!pt)
            return bk::fail(bk::WrongArgument, "bkRemapperSingle: no point");
        std::lock_guard<std::mutex> lock(r->mutex);
        if (const int32_t rrc = ready(*r, "bkRemapperSingle", tolerance, remapStrategy))
            return rrc;
        bk::Vec3 p(pt[0], pt[1], pt[2]);
        if (!p.allFinite())
            return bk::fail(bk::WrongArgument, "bkRemapperSingle: point is not finite");
        if (!mapPoint(*r, p, tolerance, useBezierTris != 0, remapStrategy))
            return bk::fail(bk::Nothing, "bkRemapperSingle: the point's UV lies beyond the tolerance from the "
                                         "target's UV layout");
        for (int k = 0; k < 3; ++k)
            pt[k] = float(p[k]);
        return int32_t(bk::Success);
    });
}

// Frees the remapper; unknown ids (-1 after a failed create, or already destroyed) return 6.
BK_EXPORT int32_t bkRemapperDestroy(int32_t id)
{
    if (!s_remappers.remove(id))
        return bk::fail(bk::InvalidId, "bkRemapperDestroy: no remapper with id " + std::to_string(id));
    return bk::Success;
}
