// Stand-in for Win2D's Microsoft.Graphics.Canvas.Effects (the Microsoft.Graphics.Win2D package
// is not served here). Plain effect descriptions with only the members ComposerGlass sets; with
// no Direct2D behind them, Compositor.CreateEffectFactory refuses them and ComposerGlass falls
// back to acrylic.
using Windows.Graphics.Effects;
using Windows.UI;

namespace Microsoft.Graphics.Canvas.Effects
{
    public enum EffectBorderMode { Soft, Hard }
    public enum EffectOptimization { Speed, Balanced, Quality }
    public enum BlendEffectMode { Multiply, Screen, Darken, Lighten, SoftLight }

    public struct Matrix5x4
    {
        public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34,
            M41, M42, M43, M44, M51, M52, M53, M54;
    }

    public sealed partial class GaussianBlurEffect : IGraphicsEffect
    {
        public string Name { get; set; } = "";
        public float BlurAmount { get; set; }
        public EffectBorderMode BorderMode { get; set; }
        public EffectOptimization Optimization { get; set; }
        public IGraphicsEffectSource? Source { get; set; }
    }

    public sealed partial class ColorMatrixEffect : IGraphicsEffect
    {
        public string Name { get; set; } = "";
        public Matrix5x4 ColorMatrix { get; set; }
        public bool ClampOutput { get; set; }
        public IGraphicsEffectSource? Source { get; set; }
    }

    public sealed partial class BlendEffect : IGraphicsEffect
    {
        public string Name { get; set; } = "";
        public BlendEffectMode Mode { get; set; }
        public IGraphicsEffectSource? Background { get; set; }
        public IGraphicsEffectSource? Foreground { get; set; }
    }

    public sealed partial class ColorSourceEffect : IGraphicsEffect
    {
        public string Name { get; set; } = "";
        public Color Color { get; set; }
    }
}
