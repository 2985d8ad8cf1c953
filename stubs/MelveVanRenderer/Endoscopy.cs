// Plain stand-in for the MelveVanRenderer volume renderer: virtual endoscopy. A first-person
// camera inside the volume (voxel coordinates) looks at a target through a perspective frustum;
// each pixel's ray stops at the first voxel at or above the lower edge of the volume's window
// (the lumen wall) and is shaded grey by distance and surface gradient, BGRA.
using System;

namespace MelveVanRenderer
{
    public class FirstPersonCamera
    {
        /// <summary>Camera position and the point it looks at, in voxel coordinates (x, y, z).</summary>
        public double[] Position { get; set; } = { 0, 0, 0 };
        public double[] Target { get; set; } = { 0, 0, 1 };

        public double[] Forward()
        {
            double[] d = { Target[0] - Position[0], Target[1] - Position[1], Target[2] - Position[2] };
            double len = Math.Sqrt(VolumeRenderer.Dot(d, d));
            return len > 0 ? new[] { d[0] / len, d[1] / len, d[2] / len } : new double[] { 0, 0, 1 };
        }

        /// <summary>Moves position and target along the view direction.</summary>
        public void Move(double distance)
        {
            double[] f = Forward();
            for (int k = 0; k < 3; k++) { Position[k] += f[k] * distance; Target[k] += f[k] * distance; }
        }
    }

    public class Frustum
    {
        public double FieldOfView { get; set; } = 60;
        public double Near { get; set; } = 0.01;
        public double Aspect { get; set; } = 1;
        /// <summary>Unit view axes set by Update: right, down and forward.</summary>
        public double[] Right { get; private set; } = { 1, 0, 0 };
        public double[] Down { get; private set; } = { 0, 1, 0 };
        public double[] Forward { get; private set; } = { 0, 0, 1 };

        public void Update(FirstPersonCamera camera)
        {
            Forward = camera.Forward();
            // Head (+z) is up unless the camera looks along z; then anterior (-y) is.
            double[] up = Math.Abs(Forward[2]) > 0.9 ? new double[] { 0, -1, 0 } : new double[] { 0, 0, 1 };
            double[] right = VolumeRenderer.Cross(Forward, up);
            double len = Math.Sqrt(VolumeRenderer.Dot(right, right));
            Right = new[] { right[0] / len, right[1] / len, right[2] / len };
            Down = VolumeRenderer.Cross(Forward, Right);
        }
    }

    public class Endoscopy : IDisposable
    {
        private readonly FirstPersonCamera _camera = new FirstPersonCamera();
        private readonly Frustum _frustum = new Frustum();
        private Volume _volume;
        private int _width, _height;
        /// <summary>Voxels moved per unit of MoveUp/MoveDown time.</summary>
        public double Speed { get; set; } = 20;

        public void Create(Volume volume, uint width, uint height)
        {
            _volume = volume;
            _width = (int)width;
            _height = (int)height;
            _frustum.Aspect = (double)width / height;
            _camera.Position = new[] { volume.Width / 2.0, volume.Height / 2.0, volume.Depth / 2.0 };
            _camera.Target = new[] { volume.Width / 2.0, volume.Height / 2.0, volume.Depth / 2.0 + 1 };
            _frustum.Update(_camera);
        }

        /// <summary>Position (px, py, pz) and target (cx, cy, cz) in voxels, field of view in degrees, near distance in voxels.</summary>
        public void SetCameraAttributes(float px, float py, float pz, float cx, float cy, float cz, float fov, float near)
        {
            _camera.Position = new double[] { px, py, pz };
            _camera.Target = new double[] { cx, cy, cz };
            _frustum.FieldOfView = fov;
            _frustum.Near = near;
        }

        public void UpdateFrustumAttributes() => _frustum.Update(_camera);

        public void MoveUp(float deltaTime) => _camera.Move(deltaTime * Speed);

        public void MoveDown(float deltaTime) => _camera.Move(-deltaTime * Speed);

        /// <summary>BGRA view from the camera; black where a ray leaves the volume without a wall.</summary>
        public void GetImageData(ref byte[] imageData)
        {
            if (imageData == null || imageData.Length < _width * _height * 4) imageData = new byte[_width * _height * 4];
            Volume v = _volume;
            float wall = v.WindowLevel - v.WindowWidth / 2;
            double tan = Math.Tan(_frustum.FieldOfView * Math.PI / 360);
            double maxDist = Math.Sqrt(v.Width * v.Width + v.Height * v.Height + v.Depth * v.Depth);
            double[] p = _camera.Position, f = _frustum.Forward, r = _frustum.Right, d = _frustum.Down;
            for (int y = 0; y < _height; y++)
                for (int x = 0; x < _width; x++)
                {
                    double u = (2.0 * (x + 0.5) / _width - 1) * tan * _frustum.Aspect, w = (2.0 * (y + 0.5) / _height - 1) * tan;
                    double[] dir = { f[0] + u * r[0] + w * d[0], f[1] + u * r[1] + w * d[1], f[2] + u * r[2] + w * d[2] };
                    double len = Math.Sqrt(VolumeRenderer.Dot(dir, dir));
                    byte grey = 0;
                    // Steps of half a voxel from the near plane on.
                    for (double t = Math.Max(_frustum.Near, 0.01); t < maxDist; t += 0.5)
                    {
                        double sx = p[0] + dir[0] / len * t, sy = p[1] + dir[1] / len * t, sz = p[2] + dir[2] / len * t;
                        int i = v.IndexAt(sx * v.SpacingX, sy * v.SpacingY, sz * v.SpacingZ);
                        if (i < 0) break;
                        if (v.Value(i) < wall) continue;
                        double[] g = Ssd.Gradient(v, i);
                        double light = 0.3 + 0.7 * Math.Abs(VolumeRenderer.Dot(g, dir) / len);
                        grey = (byte)(255 * light * Math.Max(0.1, 1 - t / maxDist * 4));
                        break;
                    }
                    int o = (y * _width + x) * 4;
                    imageData[o] = imageData[o + 1] = imageData[o + 2] = grey;
                    imageData[o + 3] = 255;
                }
        }

        public void Dispose() => _volume = null;
    }
}
