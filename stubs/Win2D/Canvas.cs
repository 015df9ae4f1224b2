// Stand-in for Win2D's Microsoft.Graphics.Canvas and .Geometry (the Microsoft.Graphics.Win2D
// package is not served here). Only the members ComposerGlass calls; it draws nothing, so
// composition refuses the glass effect and ComposerGlass falls back to acrylic.
using System;
using System.Numerics;

namespace Microsoft.Graphics.Canvas
{
    public sealed class CanvasDevice
    {
        public static CanvasDevice GetSharedDevice() =>
            throw new NotSupportedException("Win2D is not part of this build.");
    }
}

namespace Microsoft.Graphics.Canvas.Geometry
{
    public enum CanvasGeometryCombine { Union, Exclude, Intersect, Xor }

    public sealed partial class CanvasGeometry : global::Windows.Graphics.IGeometrySource2D, IDisposable
    {
        public static CanvasGeometry CreateRectangle(CanvasDevice device, float x, float y, float w, float h) =>
            throw new NotSupportedException("Win2D is not part of this build.");

        public static CanvasGeometry CreateRoundedRectangle(CanvasDevice device, float x, float y, float w, float h,
            float radiusX, float radiusY) =>
            throw new NotSupportedException("Win2D is not part of this build.");

        public CanvasGeometry CombineWith(CanvasGeometry other, Matrix3x2 transform, CanvasGeometryCombine combine) =>
            throw new NotSupportedException("Win2D is not part of this build.");

        public void Dispose() { }
    }
}
