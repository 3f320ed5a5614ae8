// libCallavoNative: shared declarations of the native library that Callavo P/Invokes.
// Every entry point is extern "C", cdecl, returns an int32 status (see Status) and stores a
// message for bkReadLastError when it fails.
#pragma once

#include <Eigen/Core>
#include <Eigen/Geometry>
#include <cstdint>
#include <string>
#include <vector>

#define BK_EXPORT extern "C" __attribute__((visibility("default")))

namespace bk {

// Return codes, as CallavoNative and CageDeformer define them.
enum Status : int32_t {
    Success = 0,
    Error = 1,
    WrongArgument = 2,
    Nothing = 3,
    Incomplete = 4,
    Unlicensed = 5,
    InvalidId = 6,
    WrongSize = 7
};

using Vec3 = Eigen::Vector3d;

// Stores msg as the last error and returns code.
int32_t fail(int32_t code, const std::string& msg);
std::string lastError();

// Runs body, turning an escaping exception into Error with its message.
template <class F> int32_t guarded(const char* name, F&& body)
{
    try {
        return body();
    } catch (const std::exception& e) {
        return fail(Error, std::string(name) + ": " + e.what());
    } catch (...) {
        return fail(Error, std::string(name) + ": unknown failure");
    }
}

// A triangle mesh as the callers pass it: 3 floats per vertex, 3 ints per triangle.
struct TriMesh {
    const float* verts = nullptr;
    int32_t vertCount = 0;
    const int32_t* tris = nullptr;
    int32_t triCount = 0;

    Vec3 vertex(int i) const { return Vec3(verts[3 * i], verts[3 * i + 1], verts[3 * i + 2]); }
    Vec3 corner(int t, int k) const { return vertex(tris[3 * t + k]); }
};

// Checks pointers, counts and indices; returns Success or the failing code (message stored).
int32_t checkMesh(const char* name, const TriMesh& m);

// Closest point on triangle abc to p (degenerate triangles fall back to their edges).
Vec3 closestOnTriangle(const Vec3& p, const Vec3& a, const Vec3& b, const Vec3& c);

// Axis-aligned bounding-box tree over the triangles of a mesh, for closest-point queries.
class Bvh {
public:
    explicit Bvh(const TriMesh& mesh);
    // Closest point of the mesh to p; tri receives the triangle it lies on.
    Vec3 closest(const Vec3& p, int* tri = nullptr) const;

private:
    struct Node {
        Eigen::AlignedBox3d box;
        int first, count;  // leaf: triangle range in m_order; inner: count == 0, first = right child
    };
    int build(int first, int count);

    const TriMesh& m_mesh;
    std::vector<int> m_order;
    std::vector<Node> m_nodes;
    std::vector<Eigen::AlignedBox3d> m_triBoxes;
};

}  // namespace bk
