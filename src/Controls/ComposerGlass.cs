/*
 * Gives a bordered composer pill a frosted background by trying three levels in turn. It first
 * tries composition visuals on the host that blur, saturate and tint whatever lies behind it, then
 * an AcrylicBrush on the pill, then a plain solid brush. Mode records which level is in force. The
 * glass visuals are built once and reused: later Apply calls only swap the effect brush, and each
 * host resize re-sizes the glass, clip, mask and shadow together. Falling back detaches the
 * visuals, so the host carries no stale layer.
 */
using System;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics.Effects;
using Windows.UI;
using CompositionBrush = Microsoft.UI.Composition.CompositionBrush;

namespace TorraRen.Controls;

internal sealed class ComposerGlass
{
    /// <summary>
    /// Holds "none" until Apply runs, then "glass", "acrylic" or "solid".
    /// </summary>
    public string Mode { get; private set; } = "none";

    public ComposerGlass(Border host, Border pill, float radius)
    {
        _host = host;
        _pill = pill;
        _radius = radius;
        _host.SizeChanged += (_, _) => Resize();
    }

    /// <summary>
    /// underlay goes on the pill beneath the glass, which lives on the host. If solidFallback is a
    /// SolidColorBrush, its colour also serves as the acrylic fallback colour; otherwise the tint
    /// is used.
    /// </summary>
    public void Apply(ElementTheme theme, Color tint, Brush underlay, Brush solidFallback)
    {
        // Below MinWindowsBuild the glass and acrylic paths are both skipped.
        if (Environment.OSVersion.Version.Build < MinWindowsBuild) { UseSolid(solidFallback); return; }

        try
        {
            BuildGlass(theme, tint);
            _pill.Background = underlay;
            Mode = "glass";
        }
        catch (Exception)
        {
            // A partly built tree is detached before acrylic is tried, so a failed glass build
            // leaves no visual on the host.
            TearDownGlass();
            try
            {
                // The tint's alpha moves into both opacities and the colour itself is made opaque.
                // For example, alpha 128 gives opacities of about 0.5.
                _pill.Background = new AcrylicBrush
                {
                    TintColor = Color.FromArgb(255, tint.R, tint.G, tint.B),
                    TintOpacity = tint.A / 255.0,
                    TintLuminosityOpacity = tint.A / 255.0,
                    FallbackColor = (solidFallback as SolidColorBrush)?.Color ?? tint,
                };
                Mode = "acrylic";
            }
            catch (Exception) { UseSolid(solidFallback); }
        }
    }

    public const float BlurAmount = 40f;
    public const float Saturation = 1.5f;

    private const float ShadowOffsetY = 4f;
    private const float ShadowBlur = 12f;
    private const float ShadowOpacity = 0.2f;

    private readonly Border _host;
    private readonly Border _pill;
    private readonly float _radius;
    private Compositor? _compositor;
    private ContainerVisual? _root;
    private SpriteVisual? _glass;
    private CompositionRoundedRectangleGeometry? _clipShape;
    private SpriteVisual? _shadowCaster;
    private ShapeVisual? _maskShape;
    private CompositionRoundedRectangleGeometry? _maskGeometry;
    private CompositionVisualSurface? _maskSurface;

    private void UseSolid(Brush solidFallback)
    {
        TearDownGlass();
        _pill.Background = solidFallback;
        Mode = "solid";
    }

    private void BuildGlass(ElementTheme theme, Color tint)
    {
        _compositor ??= ElementCompositionPreview.GetElementVisual(_host).Compositor;
        var c = _compositor;

        // _root being null is the marker for building the tree. TearDownGlass resets it, so the
        // next Apply rebuilds every visual.
        if (_root == null)
        {
            _root = c.CreateContainerVisual();
            _glass = c.CreateSpriteVisual();
            _clipShape = c.CreateRoundedRectangleGeometry();
            _clipShape.CornerRadius = new System.Numerics.Vector2(_radius);
            _glass.Clip = c.CreateGeometricClip(_clipShape);

            // The mask is a black rounded rectangle rendered through a visual surface. This lets
            // the drop shadow follow the pill's rounded outline instead of the sprite's square
            // bounds.
            _maskGeometry = c.CreateRoundedRectangleGeometry();
            _maskGeometry.CornerRadius = new System.Numerics.Vector2(_radius);
            var shape = c.CreateSpriteShape(_maskGeometry);
            shape.FillBrush = c.CreateColorBrush(Microsoft.UI.Colors.Black);
            _maskShape = c.CreateShapeVisual();
            _maskShape.Shapes.Add(shape);
            _maskSurface = c.CreateVisualSurface();
            _maskSurface.SourceVisual = _maskShape;

            var shadow = c.CreateDropShadow();
            shadow.Offset = new System.Numerics.Vector3(0, ShadowOffsetY, 0);
            shadow.BlurRadius = ShadowBlur;
            shadow.Opacity = ShadowOpacity;
            shadow.Color = Microsoft.UI.Colors.Black;
            shadow.Mask = c.CreateSurfaceBrush(_maskSurface);
            _shadowCaster = c.CreateSpriteVisual();
            _shadowCaster.Shadow = shadow;

            // The second InsertAtTop puts the shadow caster above the glass. Its OutsideClip keeps
            // it from covering the glass.
            _root.Children.InsertAtTop(_glass);
            _root.Children.InsertAtTop(_shadowCaster);
            ElementCompositionPreview.SetElementChildVisual(_host, _root);
        }

        // The brush is recreated on every Apply so theme and tint changes take effect. Resize then
        // fits everything to the host's current size.
        _glass!.Brush = CreateGlassBrush(c, theme, tint);
        Resize();
    }

    private static CompositionEffectBrush CreateGlassBrush(Compositor compositor, ElementTheme theme, Color tint)
    {
        var blur = new GaussianBlurEffect
        {
            Name = "Blur",
            BlurAmount = BlurAmount,
            BorderMode = EffectBorderMode.Hard,
            Optimization = EffectOptimization.Balanced,
            Source = new CompositionEffectSourceParameter("backdrop"),
        };
        var sat = new ColorMatrixEffect
        {
            Name = "Saturation",
            ColorMatrix = SaturationMatrix(Saturation),
            ClampOutput = true,
            Source = blur,
        };
        // The Light theme screens the tint over the blurred backdrop, which can only lighten it;
        // other themes use soft light.
        var tinted = new BlendEffect
        {
            Name = "Tint",
            Mode = theme == ElementTheme.Light ? BlendEffectMode.Screen : BlendEffectMode.SoftLight,
            Background = sat,
            Foreground = new ColorSourceEffect { Name = "TintColor", Color = tint },
        };
        var brush = compositor.CreateEffectFactory(tinted).CreateBrush();
        // "backdrop" must match the parameter name used as the blur's Source, or the brush has no
        // input.
        brush.SetSourceParameter("backdrop", compositor.CreateBackdropBrush());
        return brush;
    }

    /// <summary>
    /// Builds a luminance saturation matrix with Rec. 709 weights: each channel mixes (1 − s) of
    /// luminance with s of itself. With s = 1.5, inv is −0.5, so M11 = −0.106 + 1.5 = 1.394 and the
    /// other red-row terms are −0.106, pushing colours away from grey. Alpha passes through via
    /// M44, and no offset is added.
    /// </summary>
    private static Matrix5x4 SaturationMatrix(float s)
    {
        var inv = 1 - s;
        var r = inv * 0.2126f;
        var g = inv * 0.7152f;
        var b = inv * 0.0722f;
        return new Matrix5x4
        {
            M11 = r + s, M12 = r, M13 = r, M14 = 0,
            M21 = g, M22 = g + s, M23 = g, M24 = 0,
            M31 = b, M32 = b, M33 = b + s, M34 = 0,
            M41 = 0, M42 = 0, M43 = 0, M44 = 1,
            M51 = 0, M52 = 0, M53 = 0, M54 = 0,
        };
    }

    private void Resize()
    {
        // Does nothing before the glass is built or after teardown. Whenever _glass is set, the
        // other visuals were created with it.
        if (_glass == null) return;
        var size = new System.Numerics.Vector2((float)_host.ActualWidth, (float)_host.ActualHeight);
        _glass.Size = size;
        _clipShape!.Size = size;
        _shadowCaster!.Size = size;
        _maskShape!.Size = size;
        _maskGeometry!.Size = size;
        _maskSurface!.SourceSize = size;
        // The clip is rebuilt at each size because its hole must match the current rounded
        // rectangle.
        _shadowCaster.Clip = OutsideClip(size);
    }

    /// <summary>
    /// Keeps a 48-unit band around the pill and cuts out the rounded pill itself, so the shadow
    /// shows only outside its edge. A zero size, for example before layout, gives no clip.
    /// </summary>
    private CompositionGeometricClip? OutsideClip(System.Numerics.Vector2 size)
    {
        if (_compositor == null || size.X <= 0 || size.Y <= 0) return null;
        var device = CanvasDevice.GetSharedDevice();
        using var bleed = CanvasGeometry.CreateRectangle(device, -48, -48, size.X + 96, size.Y + 96);
        using var roundedRect = CanvasGeometry.CreateRoundedRectangle(device, 0, 0, size.X, size.Y, _radius, _radius);
        var punched = bleed.CombineWith(roundedRect, System.Numerics.Matrix3x2.Identity, CanvasGeometryCombine.Exclude);
        var path = _compositor.CreatePathGeometry(new CompositionPath(punched));
        return _compositor.CreateGeometricClip(path);
    }

    /// <summary>
    /// Only the child visual is detached and the visual fields nulled. The compositor and the two
    /// geometries stay referenced, but BuildGlass replaces them because _root is null.
    /// </summary>
    private void TearDownGlass()
    {
        if (_root == null) return;
        ElementCompositionPreview.SetElementChildVisual(_host, null);
        _root = null;
        _glass = null;
        _shadowCaster = null;
        _maskShape = null;
        _maskSurface = null;
    }

    private const int MinWindowsBuild = 17763;
}
