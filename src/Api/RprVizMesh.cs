/*
 * Turns a managed triangle mesh into one hidden base shape in the renderer and registers named
 * instances that reference it. The first CreateInstance builds the base lazily: it packs
 * positions, normals, UVs and face indices into flat arrays, computes an average UV density as a
 * side result, and then drops the managed mesh. Each instance is counted, and DeleteInstance
 * lowers the count. Delete removes the base shape only once no instances remain. UpdateBaseMesh
 * resends new geometry as an update under the same name.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Maths;
using LANLETRA.ProRender.Visualize.Extensions;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using System;

namespace LANLETRA.ProRender.Visualize.Api
{
    public class RprVizMesh : RprVizItem
    {
        /// <summary>
        /// Number of live instances. CreateMeshInstance raises it, DeleteInstance lowers it even
        /// when the renderer is not initialized, and Delete checks it.
        /// </summary>
        private int _instanceCount;

        /// <summary>
        /// Average ratio of 3D edge length to UV edge length over the mesh, or 1 when no edge could
        /// be measured. Instances read it for metallic paint materials.
        /// </summary>
        public float UvDensity { get; private set; }

        private RprRenderer Renderer { get; }
        private TriangleMesh Mesh { get; set; }
        private bool HasBaseMesh { get; set; }

        public RprVizMesh(string name, TriangleMesh mesh, RprRenderer renderer, IEventAggregator events) : base(name, events)
        {
            Renderer = renderer;
            Mesh = mesh;
        }

        /// <summary>
        /// Returns false and keeps the base shape while instances still reference it. With a zero
        /// or negative count, it removes the shape group named after this mesh (only if the
        /// renderer is initialized) and returns true.
        /// </summary>
        public override bool Delete()
        {
            base.Delete();
            if (_instanceCount <= 0)
            {
                if (Renderer.IsInitialized)
                {
                    Renderer.Systems.Model.DeleteShapeGroup(Name);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The base must exist before an instance can point at it, so the first call builds it.
        /// CreateBase clears Mesh, and this flag keeps later calls from reaching CreateBase with a
        /// null mesh.
        /// </summary>
        public void CreateInstance(string name)
        {
            if (!HasBaseMesh)
            {
                CreateBase();
            }
            CreateMeshInstance(name);
        }

        public void DeleteInstance(string name)
        {
            if (Renderer.IsInitialized)
            {
                Renderer.Systems.Model.DeleteShapeGroup(name);
            }
            _instanceCount--;
        }

        /// <summary>
        /// The new mesh replaces the discarded one and is sent as an update of the existing shape,
        /// which also recomputes UvDensity.
        /// </summary>
        public void UpdateBaseMesh(TriangleMesh mesh)
        {
            Mesh = mesh;
            CreateBase(true);
        }

        /// <summary>
        /// This and UpdateApprox apply to the base shape group named by this mesh's Name, not to
        /// individual instances.
        /// </summary>
        public void UpdateDisplacability(bool displacable)
        {
            Renderer.Systems.Model.SetShapeGroupDisplacability(Name, displacable);
        }

        public void UpdateApprox(float maxEdgeLength)
        {
            Renderer.Systems.Model.SetShapeGroupApprox(Name, maxEdgeLength);
        }

        private void CreateBase(bool isUpdate = false)
        {
            // Throws when Mesh is null, which is the case after a base was already built unless
            // UpdateBaseMesh supplied a new mesh.
            if (Mesh == null) throw new ArgumentNullException(nameof(Mesh));

            // Convert positions, normals and uvs to float arrays
            int vertexCount = Mesh.Vertices?.Count ?? 0;
            int faceCount = Mesh.Faces?.Count ?? 0;
            int uvCount = Mesh.UVs?.Count ?? 0;

            // Data
            float[] positions = new float[vertexCount * 3];
            float[] normals;
            float[] uvs;
            int[] indices;

            // Transform vertices
            for (int i = 0; i < vertexCount; i++)
            {
                // Positions are interleaved with stride 3, so vertex 2 fills positions[6], [7] and
                // [8].
                int index = i * 3;
                positions[index] = Mesh.Vertices[i].x;
                positions[index + 1] = Mesh.Vertices[i].y;
                positions[index + 2] = Mesh.Vertices[i].z;
            }

            // Transform normals
            normals = new float[vertexCount * 3];
            for (int i = 0; i < vertexCount; i++)
            {
                int index = i * 3;
                // Normals are read per vertex, so the mesh must hold at least vertexCount normals.
                // Each one is normalized before it is sent.
                Float3 normal = Mesh.Normals[i];
                Float3 normalized = normal.Normalize();
                normals[index] = normalized.x;
                normals[index + 1] = normalized.y;
                normals[index + 2] = normalized.z;
            }

            // Transform uvs
            uvs = new float[uvCount * 2];
            for (int i = 0; i < uvCount; i++)
            {
                // UVs use stride 2, so uv 2 fills uvs[4] and uvs[5].
                int index = i * 2;
                uvs[index] = Mesh.UVs[i].x;
                uvs[index + 1] = Mesh.UVs[i].y;
            }

            // Transform faces
            indices = new int[faceCount * 3];
            UvDensity = 0;
            int uvDensityEdgeCount = 0;
            // Density is measured only when there is exactly one UV per vertex, because face
            // indices are then used to look up both positions and UVs. Otherwise UvDensity falls
            // back to 1.
            bool vertsUvsMatch = (uvCount == vertexCount);
            for (int i = 0; i < faceCount; i++)
            {
                var faceIndex = i * 3;
                int v0 = Mesh.Faces[i].x;
                int v1 = Mesh.Faces[i].y;
                int v2 = Mesh.Faces[i].z;

                // Each face index must be below vertexCount, because the density code reads
                // positions and uvs through it.
                indices[faceIndex] = v0;
                indices[faceIndex + 1] = v1;
                indices[faceIndex + 2] = v2;

                // Compute UV density for each face of the mesh
                if (vertsUvsMatch)
                {
                    float x0 = positions[v0 * 3];
                    float y0 = positions[v0 * 3 + 1];
                    float z0 = positions[v0 * 3 + 2];

                    float x1 = positions[v1 * 3];
                    float y1 = positions[v1 * 3 + 1];
                    float z1 = positions[v1 * 3 + 2];

                    float x2 = positions[v2 * 3];
                    float y2 = positions[v2 * 3 + 1];
                    float z2 = positions[v2 * 3 + 2];

                    float u0 = uvs[v0 * 2];
                    float v0_uv = uvs[v0 * 2 + 1];
                    float u1 = uvs[v1 * 2];
                    float v1_uv = uvs[v1 * 2 + 1];
                    float u2 = uvs[v2 * 2];
                    float v2_uv = uvs[v2 * 2 + 1];

                    Vector3 p0 = new Vector3(x0, y0, z0);
                    Vector3 p1 = new Vector3(x1, y1, z1);
                    Vector3 p2 = new Vector3(x2, y2, z2);
                    Vector2 uv0 = new Vector2(u0, v0_uv);
                    Vector2 uv1 = new Vector2(u1, v1_uv);
                    Vector2 uv2 = new Vector2(u2, v2_uv);

                    // Each face contributes its three edges, so an edge shared by two faces is
                    // counted twice.
                    float lenA = (p0 - p1).Length;
                    float lenB = (p0 - p2).Length;
                    float lenC = (p1 - p2).Length;

                    float uvLenA = (uv0 - uv1).Length;
                    float uvLenB = (uv0 - uv2).Length;
                    float uvLenC = (uv1 - uv2).Length;

                    // Edges with a near-zero length in 3D or UV space are skipped, which avoids
                    // dividing by zero on degenerate faces or collapsed UVs.
                    float EPSILON = 0.00001f;

                    if (lenA > EPSILON && uvLenA > EPSILON)
                    {
                        // Example: a 3D edge of length 2 mapped to a UV edge of length 0.5 adds 4.
                        UvDensity += lenA / uvLenA;
                        uvDensityEdgeCount++;
                    }
                    if (lenB > EPSILON && uvLenB > EPSILON)
                    {
                        UvDensity += lenB / uvLenB;
                        uvDensityEdgeCount++;
                    }
                    if (lenC > EPSILON && uvLenC > EPSILON)
                    {
                        UvDensity += lenC / uvLenC;
                        uvDensityEdgeCount++;
                    }
                }
            }

            // Averages over the counted edges: ratios 4, 4 and 2 give 10 / 3, about 3.33. With no
            // counted edges, including meshes whose UV count differs from the vertex count, the
            // density is 1.
            UvDensity = uvDensityEdgeCount > 0 ? UvDensity / uvDensityEdgeCount : 1;

            // Mesh data
            var data = new MeshData(0, 0, Name, Name, isUpdate ? MeshDataType.Update : MeshDataType.Create, null, false, positions, normals, uvs, indices, 0, vertexCount, faceCount, 2, null, null);

            // Create shared shape
            Renderer.Systems.Model.AddMesh(data);
            // The base shape is hidden right after creation. RprVizMeshInstance changes visibility
            // only for instance shapes, each under its own name.
            Renderer.Systems.Model.SetShapeGroupVisibility(Name, false);

            // The base mesh now exists, so further instances reuse it instead of creating it again
            HasBaseMesh = true;

            // Discard managed mesh data
            Mesh = null;
        }

        private void CreateMeshInstance(string name)
        {
            // An instance carries no geometry of its own: the arrays are null, and this mesh's
            // Name is passed as the base it refers to.
            var data = new MeshData(0, 0, name, name, MeshDataType.Instance, Name, false, null, null, null, null, 0, 0, 0, 0, null, null);

            Renderer.Systems.Model.AddMesh(data);
            // New instances start hidden until their owner sets their visibility.
            Renderer.Systems.Model.SetShapeGroupVisibility(name, false);

            // Counts the instance so that Delete keeps the base shape while this instance exists.
            _instanceCount++;
        }
    }
}
