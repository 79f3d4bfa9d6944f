// Stand-in for the ProRender engine's systems (LANLETRA.ProRender.Engine.Core): the model keeps the shapes it is
// given, the layers hold the frame buffers that a pass fills, the core and camera systems record their settings.
using System;
using System.Collections.Generic;
using LANLETRA.ProRender.Engine.Cameras;
using LANLETRA.ProRender.Engine.FrameBuffers;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Engine.Core
{
    public class RprSystems
    {
        internal RprSystems(RprRenderer renderer)
        {
            Cameras = new RprCameraSystem();
            Model = new RprModelSystem();
            Layers = new RprLayersSystem(renderer);
            Core = new RprCoreSystem();
        }

        public RprCameraSystem Cameras { get; }
        public RprModelSystem Model { get; }
        public RprLayersSystem Layers { get; }
        public RprCoreSystem Core { get; }
    }

    public class RprCoreSystem
    {
        internal RprCoreSystem()
        {
        }

        public bool IsInteractive { get; private set; }

        public void SetInteractive(bool interactive)
        {
            IsInteractive = interactive;
        }
    }

    public class RprModelSystem
    {
        public class Shape
        {
            internal Shape(string name, string baseName, MeshData mesh)
            {
                Name = name;
                BaseName = baseName;
                Mesh = mesh;
            }

            public string Name { get; }

            // The base shape's name for an instance, else null.
            public string BaseName { get; }

            // An instance answers with its base shape's mesh.
            public MeshData Mesh { get; internal set; }

            public bool Visible { get; internal set; } = true;
            public bool VisibleInPrimaryRays { get; internal set; } = true;
            public bool VisibleInSecondaryRays { get; internal set; } = true;

            public IReadOnlyDictionary<int, MaterialData> Materials => MaterialsByIndex;
            public MaterialData Material
            {
                get
                {
                    MaterialData material;
                    MaterialsByIndex.TryGetValue(0, out material);
                    return material;
                }
            }

            public Matrix Transform { get; internal set; }
            public ProjectorData? Projector { get; internal set; }
            public MotionData Motion { get; internal set; }
            public bool Displacable { get; internal set; }
            public float Approx { get; internal set; }

            internal Dictionary<int, MaterialData> MaterialsByIndex { get; } = new Dictionary<int, MaterialData>();
        }

        private readonly Dictionary<string, Shape> _shapes = new Dictionary<string, Shape>();

        internal RprModelSystem()
        {
        }

        public IReadOnlyDictionary<string, Shape> Shapes => _shapes;

        // Null when there is no shape of that name.
        public Shape GetShape(string name)
        {
            Shape shape;
            _shapes.TryGetValue(name, out shape);
            return shape;
        }

        public void AddMesh(MeshData data)
        {
            switch (data.Type)
            {
                case MeshDataType.Create:
                    _shapes[data.Name] = new Shape(data.Name, null, data);
                    SetInstancesMesh(data.Name, data);
                    break;

                case MeshDataType.Update:
                    var shape = GetShape(data.Name);
                    if (shape == null)
                    {
                        _shapes[data.Name] = new Shape(data.Name, null, data);
                    }
                    else
                    {
                        shape.Mesh = data;
                    }
                    SetInstancesMesh(data.Name, data);
                    break;

                case MeshDataType.Instance:
                    var baseShape = GetShape(data.BaseId);
                    _shapes[data.Name] = new Shape(data.Name, data.BaseId, baseShape?.Mesh);
                    break;
            }
        }

        public void DeleteShapeGroup(string name)
        {
            _shapes.Remove(name);
        }

        public void SetShapeGroupVisibility(string name, bool visible)
        {
            Apply(name, s => s.Visible = visible);
        }

        public void SetShapeGroupVisibility(string name, bool visible, bool visibleInPrimaryRays, bool visibleInSecondaryRays)
        {
            Apply(name, s =>
            {
                s.Visible = visible;
                s.VisibleInPrimaryRays = visibleInPrimaryRays;
                s.VisibleInSecondaryRays = visibleInSecondaryRays;
            });
        }

        public void SetShapeGroupTransform(string name, Matrix transform, ProjectorData? projector)
        {
            Apply(name, s =>
            {
                s.Transform = transform;
                s.Projector = projector;
            });
        }

        public void SetShapeGroupMotion(string name, MotionData motion)
        {
            Apply(name, s => s.Motion = motion);
        }

        public void SetShapeMaterial(string name, int index, MaterialData material)
        {
            Apply(name, s => s.MaterialsByIndex[index] = material);
        }

        public void SetShapeGroupDisplacability(string name, bool displacable)
        {
            Apply(name, s => s.Displacable = displacable);
        }

        public void SetShapeGroupApprox(string name, float maxEdgeLength)
        {
            Apply(name, s => s.Approx = maxEdgeLength);
        }

        // Changes the named shape; nothing when there is none.
        private void Apply(string name, Action<Shape> change)
        {
            var shape = GetShape(name);
            if (shape != null)
            {
                change(shape);
            }
        }

        private void SetInstancesMesh(string baseName, MeshData mesh)
        {
            foreach (var shape in _shapes.Values)
            {
                if (shape.BaseName == baseName)
                {
                    shape.Mesh = mesh;
                }
            }
        }
    }

    public class RprLayersSystem
    {
        private readonly object _lock = new object();
        private readonly RprRenderer _renderer;
        private readonly List<RprFrameBuffers> _layers = new List<RprFrameBuffers>();

        internal RprLayersSystem(RprRenderer renderer)
        {
            _renderer = renderer;
            _layers.Add(new RprFrameBuffers(renderer));
        }

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _layers.Count;
                }
            }
        }

        // The second layer (the other eye in stereo) is empty until the next pass.
        public void ActivateSecondLayer()
        {
            lock (_lock)
            {
                if (_layers.Count == 1)
                {
                    var layer = new RprFrameBuffers(_renderer);
                    layer.Resize(_renderer.Scene);
                    _layers.Add(layer);
                }
            }
        }

        public void DeactivateSecondLayer()
        {
            lock (_lock)
            {
                if (_layers.Count == 2)
                {
                    _layers.RemoveAt(1);
                }
            }
        }

        public void Acquire(Action<IList<RprFrameBuffers>> callback)
        {
            lock (_lock)
            {
                callback(_layers.AsReadOnly());
            }
        }

        internal void Resize(SceneData scene)
        {
            lock (_lock)
            {
                foreach (var layer in _layers)
                {
                    layer.Resize(scene);
                }
            }
        }

        internal void Draw(SceneData scene, float r, float g, float b)
        {
            lock (_lock)
            {
                foreach (var layer in _layers)
                {
                    layer.Draw(scene, r, g, b);
                }
            }
        }
    }
}
