/*
 * Nested helper types for Main's boss drawing. BossStudyCanvas turns layout coordinates into
 * scaled, rounded canvas draws, and can also log its art, line and ring calls into lists supplied
 * by the caller. With a null canvas it only logs and returns before drawing, so the same drawing
 * code can produce call traces without rendering. HtmlParityFrame bundles one frame's logs with
 * the boss, time and reduced flag, while the remaining types hold particle slots, refresh particle
 * visibility, time animations and supply a fixed random value.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Die.Core.Random;
using Die.Core.Run;
using Steamworks;
namespace Die.Game;

public partial class Main : Node2D
{
    private sealed record HtmlArtCall(string Key, float X, float Y, float W, float H, float Rotation, float Alpha, bool FlipX, float[] Crop, bool Stretch, float Reveal, float AnchorX, float AnchorY);
    private sealed record HtmlPrimitiveCall(string Op, float[] Values, float[][] Points, string Color, float Alpha, float Width);
    private sealed class BossStudyCanvas(Main owner, CanvasItem? canvas, float scale, bool reduced, bool referenceLayout = false, List<HtmlArtCall>? trace = null, List<HtmlPrimitiveCall>? primitives = null)
    {
        private Main _owner = owner; private CanvasItem? _canvas = canvas; private readonly List<HtmlArtCall>? _trace = trace;
        private readonly List<HtmlPrimitiveCall>? _primitives = primitives; public float Scale { get; } = scale; public bool Reduced { get; } = reduced;
        public bool ReferenceLayout { get; } = referenceLayout;
        /// <summary>
        /// Rounding happens in layout units before multiplying by Scale, so snapped positions stay
        /// consistent across scales.
        /// </summary>
        private Vector2 Point(float x, float y) => new Vector2(HtmlRound(x), HtmlRound(y)) * Scale;
        /// <summary>
        /// Parses the hex colour and replaces its alpha with the clamped value.
        /// </summary>
        private static Color Ink(string hex, float alpha) => new Color(new Color(hex), Math.Clamp(alpha, 0f, 1f));
        public void Art(string key, float x, float y, float w, float height, float rotation = 0f, float alpha = 1f, bool flipX = false, Rect2? crop = null, bool stretch = false, float reveal = 1f, float anchorX = .5f, float anchorY = .5f)
        {
            Rect2 source = crop ?? new Rect2(0, 0, 1, 1);
            // Logged before the early return, so calls with no canvas, zero alpha or zero size
            // still appear, with the crop stored as normalized x, y, width and height.
            _trace?.Add(new HtmlArtCall(key, x, y, w, height, rotation, Math.Clamp(alpha, 0f, 1f), flipX, [source.Position.X, source.Position.Y, source.Size.X, source.Size.Y], stretch, Math.Clamp(reveal, 0f, 1f), anchorX, anchorY));
            if (_canvas is null || alpha <= 0 || w <= 0 || height <= 0 || reveal <= 0) return;
            Texture2D texture = _owner.HtmlBossTexture(key);
            // The crop is in 0–1 texture space; e.g. crop (0.5, 0, 0.5, 1) on a 200x100 texture
            // selects pixels (100, 0) to (200, 100).
            var sourceRect = new Rect2(source.Position * texture.GetSize(), source.Size * texture.GetSize());
            // Fit scale that keeps aspect ratio; e.g. a 100x100 region in a 50x100 box gives 0.5
            // and draws 50x50 unless stretch is set.
            float scale = Math.Min(w / sourceRect.Size.X, height / sourceRect.Size.Y);
            float widthOut = stretch ? w : sourceRect.Size.X * scale;
            float heightOut = stretch ? height : sourceRect.Size.Y * scale;
            // Anchors place the rectangle relative to the transformed origin; 0.5, 0.5 centres it
            // there.
            Rect2 dest = new(HtmlRound(-widthOut * anchorX), HtmlRound(-heightOut * anchorY), HtmlRound(widthOut), HtmlRound(heightOut));
            float visibleHeight = HtmlRound(dest.Size.Y * Math.Clamp(reveal, 0f, 1f));
            if (visibleHeight <= 0 || dest.Size.Y <= 0) return;
            float visibleFraction = visibleHeight / dest.Size.Y;
            // Reveal trims the top and keeps the bottom: the source starts lower by the hidden
            // fraction, and the destination below moves down so the bottom edge stays fixed; e.g.
            // reveal 0.25 of an 80-high rect draws the lowest 20.
            sourceRect = new Rect2(sourceRect.Position + new Vector2(0, sourceRect.Size.Y * (1f - visibleFraction)), sourceRect.Size * new Vector2(1, visibleFraction));
            dest = new Rect2(dest.Position + new Vector2(0, dest.Size.Y - visibleHeight), new Vector2(dest.Size.X, visibleHeight));
            // Dest sizes are in layout units, and the transform applies Scale; a negative x scale
            // mirrors around the anchor point.
            _canvas.DrawSetTransform(Point(x, y), rotation, new Vector2(flipX ? -Scale : Scale, Scale));
            _canvas.DrawTextureRectRegion(texture, dest, sourceRect, new Color(1, 1, 1, Math.Clamp(alpha, 0f, 1f)), false, true);
            // Resets the transform so later draws on this canvas are not rotated or scaled.
            _canvas.DrawSetTransform(Vector2.Zero, 0, null);
            _owner._bossStudyDrawnAssets.Add(key);
        }
        /// <summary>
        /// Not logged; position and size are each rounded before scaling.
        /// </summary>
        public void Rect(float x, float y, float w, float height, string color, float alpha = 1f) { if (_canvas is null || alpha <= 0) return; _canvas.DrawRect(new Rect2(Point(x, y), new Vector2(HtmlRound(w), HtmlRound(height)) * Scale), Ink(color, alpha)); }
        /// <summary>
        /// Logs the raw layout points, then draws them with the width also multiplied by Scale.
        /// </summary>
        public void Line(Vector2[] points, string color, float width = 2f, float alpha = 1f) { _primitives?.Add(new HtmlPrimitiveCall("line", [], points.Select(p => new float[] { p.X, p.Y }).ToArray(), color, Math.Clamp(alpha, 0f, 1f), width)); if (_canvas is null || points.Length < 2 || alpha <= 0 || width <= 0) return; _canvas.DrawPolyline(points.Select(p => Point(p.X, p.Y)).ToArray(), Ink(color, alpha), width * Scale); }
        public void Poly(Vector2[] points, string color, float alpha = 1f, bool stroke = false, float width = 2f)
        {
            if ((_canvas is null && !stroke) || points.Length < 3 || alpha <= 0) return;
            // Outlines close the shape by repeating the first point and go through Line, so they
            // are logged even without a canvas; fills are not logged.
            if (stroke) { Line(points.Append(points[0]).ToArray(), color, width, alpha); return; }
            _canvas.DrawColoredPolygon(points.Select(p => Point(p.X, p.Y)).ToArray(), Ink(color, alpha));
        }
        /// <summary>
        /// Approximates an ellipse with 20 points, with the y radius multiplied by squash, then
        /// closes it.
        /// </summary>
        public void Ring(float x, float y, float r, string color, float alpha = 1f, float width = 2f, float squash = .35f)
        { _primitives?.Add(new HtmlPrimitiveCall("ring", [x, y, r, squash], [], color, Math.Clamp(alpha, 0f, 1f), width)); if (_canvas is null || alpha <= 0) return; Vector2[] p = Enumerable.Range(0, 20).Select(i => Point(x + MathF.Cos(i * MathF.PI / 10f) * r, y + MathF.Sin(i * MathF.PI / 10f) * r * squash)).ToArray(); _canvas.DrawPolyline(p.Append(p[0]).ToArray(), Ink(color, alpha), width * Scale); }
        public void Diamond(float x, float y, float r, string color, float alpha = 1, bool filled = false) => Poly([new(x, y - r), new(x + r, y), new(x, y + r), new(x - r, y)], color, alpha, !filled);
        /// <summary>
        /// Samples 25 points, with progress cutting the path short; the perpendicular bend uses the
        /// sine of t, so with full progress it peaks at the midpoint. The length floor avoids
        /// dividing by zero when from equals to.
        /// </summary>
        public void Path(Vector2 from, Vector2 to, float progress, string color, float width = 2f, float alpha = 1f, float bend = 0f)
        { Vector2 delta = to - from; float length = Math.Max(.0001f, delta.Length()); Line(Enumerable.Range(0, 25).Select(i => { float t = i / 24f * Math.Clamp(progress, 0f, 1f); float wave = MathF.Sin(t * MathF.PI) * bend; return from.Lerp(to, t) + new Vector2(-delta.Y, delta.X) / length * wave; }).ToArray(), color, width, alpha); }
        /// <summary>
        /// Draws only for ages 0–1.2, fading quadratically (age 0.6 gives alpha 0.25). Each
        /// particle's angle and size come from HtmlRand with index-based arguments, and age squared
        /// times 35 adds a downward drift.
        /// </summary>
        public void Burst(float x, float y, float age, string color, int count = 18, float radius = 80) { if (age < 0 || age > 1.2f) return; float alpha = MathF.Pow(1f - Math.Clamp(age / 1.2f, 0, 1), 2f); for (int i = 0; i < count; i++) { float angle = HtmlRand(i + 7) * MathF.PI * 2f, distance = radius * (.35f + HtmlRand(i + 19) * .65f) * HtmlEase(age / .7f); Rect(x + MathF.Cos(angle) * distance, y + MathF.Sin(angle) * distance * .65f + age * age * 35f, 2 + HtmlRand(i + 4) * 4, 2 + HtmlRand(i + 5) * 3, color, alpha); } }
    }
    private sealed class BossParticleSlot
    {
        public required Control Clip;
        public required GpuParticles2D Emitter;
        public BossFx Owner;
        public string TargetId = "";
        public float StartAge;
    }

    private sealed partial class BossParticleLayer(Main owner) : Node2D
    {
        /// <summary>
        /// Runs every frame so particle visibility follows the current boss state.
        /// </summary>
        public override void _Process(double delta)
            => owner.UpdateBossParticleVisibility();
    }

    private sealed record BossAnimation(string Variant, string Name, float Duration, float Windup, float Impact, float Hold);
    private sealed class BossSmokeRandom(int face) : IRandomSource
    {
        /// <summary>
        /// Returns the same value on every call; e.g. face 7 with Next(6) gives 1.
        /// </summary>
        public int Next(int exclusiveMax) => face % exclusiveMax;
    }
    private sealed record HtmlParityFrame(string boss, float time, bool reduced, List<HtmlArtCall> calls, List<HtmlPrimitiveCall> primitives);
}
