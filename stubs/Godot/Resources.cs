// Stand-in for the Godot engine's C# API (no renderer, no physics solver, no sound): resources,
// textures and images, particles, audio, and loading them from files.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;

namespace Godot;

public partial class Texture : Resource { }

/// <summary>A texture is only its size here; its image is blank.</summary>
public partial class Texture2D : Texture
{
    internal Vector2I Extent = new(1, 1);
    internal virtual Vector2I Dimensions => Extent;
    public int GetWidth() => Dimensions.X;
    public int GetHeight() => Dimensions.Y;
    public Vector2 GetSize() => Dimensions;
    public virtual Image GetImage() => Image.CreateEmpty(GetWidth(), GetHeight(), false, Image.Format.Rgba8);
}

public partial class ImageTexture : Texture2D
{
    Image _image;
    public static ImageTexture CreateFromImage(Image image) => new() { _image = image.Copy(), Extent = new(image.Width, image.Height) };
    public override Image GetImage() => _image?.Copy() ?? base.GetImage();
}

public partial class AtlasTexture : Texture2D
{
    public Texture2D Atlas { get; set; }
    public Rect2 Region { get; set; }
    public bool FilterClip { get; set; }
    internal override Vector2I Dimensions => Region.HasArea() ? new((int)Region.Size.X, (int)Region.Size.Y) : Atlas?.Dimensions ?? default;
}

public partial class ViewportTexture : Texture2D
{
    readonly Viewport _viewport;
    internal ViewportTexture(Viewport viewport) => _viewport = viewport;
    internal override Vector2I Dimensions => _viewport.ViewSize;
}

public partial class CurveTexture : Texture2D
{
    public CurveTexture() => Extent = new(256, 1);
    public Curve Curve { get; set; }
}

public partial class GradientTexture1D : Texture2D
{
    public GradientTexture1D() => Extent = new(256, 1);
    public Gradient Gradient { get; set; }
}

public partial class Curve : Resource
{
    public enum TangentMode : long { Free, Linear }
    readonly List<Vector2> _points = new();
    /// <summary>
    /// The tangents and tangent modes are ignored and only the positions are kept, sorted by X. The
    /// engine stores the tangents and modes with each point.
    /// </summary>
    public int AddPoint(Vector2 position, float leftTangent = 0, float rightTangent = 0, TangentMode leftMode = TangentMode.Free, TangentMode rightMode = TangentMode.Free)
    {
        int index = _points.FindIndex(point => point.X > position.X);
        if (index < 0) index = _points.Count;
        _points.Insert(index, position);
        return index;
    }
}

public partial class Gradient : Resource
{
    public float[] Offsets { get; set; } = { 0, 1 };
    public Color[] Colors { get; set; } = { new(0, 0, 0), new(1, 1, 1) };
}

public partial class Image : Resource
{
    public enum Format : long { L8, La8, R8, Rg8, Rgb8, Rgba8 }
    internal int Width, Height;
    byte[] _data = System.Array.Empty<byte>();

    /// <summary>
    /// The format and the mipmap flag are ignored, and every image holds 4 RGBA bytes a pixel. A
    /// 2×2 L8 image gives 16 bytes from GetData here, where the engine gives 4.
    /// </summary>
    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
        new() { Width = width, Height = height, _data = new byte[Math.Max(0, width * height * 4)] };
    internal Image Copy() => new() { Width = Width, Height = Height, _data = (byte[])_data.Clone() };
    public byte[] GetData() => (byte[])_data.Clone();
    public void Fill(Color color) { for (int index = 0; index < Width * Height; index++) Put(index, color); }
    /// <summary>
    /// A pixel outside the image is skipped without a message, where the engine reports an error.
    /// </summary>
    public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < Width && y < Height) Put(y * Width + x, color); }
    void Put(int pixel, Color color)
    {
        static byte Channel(float value) => (byte)Math.Clamp(MathF.Round(value * 255), 0, 255);
        _data[pixel * 4] = Channel(color.R); _data[pixel * 4 + 1] = Channel(color.G); _data[pixel * 4 + 2] = Channel(color.B); _data[pixel * 4 + 3] = Channel(color.A);
    }

    /// <summary>Writes the pixels as an RGBA PNG; the folder must exist, as with the engine.</summary>
    public Error SavePng(string path)
    {
        try
        {
            using var file = File.Create(ProjectSettings.GlobalizePath(path));
            file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, Width);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), Height);
            header[8] = 8; header[9] = 6; // 8 bits per channel, RGBA
            WriteChunk(file, "IHDR", header);
            using var pixels = new MemoryStream();
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, true))
                for (int row = 0; row < Height; row++) { zlib.WriteByte(0); zlib.Write(_data, row * Width * 4, Width * 4); }
            WriteChunk(file, "IDAT", pixels.ToArray());
            WriteChunk(file, "IEND", System.Array.Empty<byte>());
            return Error.Ok;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return Error.FileCantWrite; }
    }

    static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    static void WriteChunk(Stream stream, string type, byte[] data)
    {
        var bytes = new byte[8 + data.Length];
        BinaryPrimitives.WriteInt32BigEndian(bytes, data.Length);
        for (int index = 0; index < 4; index++) bytes[4 + index] = (byte)type[index];
        data.CopyTo(bytes, 8);
        uint crc = 0xFFFFFFFF;
        for (int index = 4; index < bytes.Length; index++) crc = CrcTable[(crc ^ bytes[index]) & 0xFF] ^ (crc >> 8);
        stream.Write(bytes);
        var tail = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(tail, ~crc);
        stream.Write(tail);
    }
}

public partial class Font : Resource
{
    /// <summary>No glyph tables without a renderer: every character counts as covered.</summary>
    public bool HasChar(long character) => true;
}
public partial class FontFile : Font { }
public partial class StyleBoxFlat : Resource { }
public partial class Environment : Resource { }

public static class ThemeDB
{
    public static Font FallbackFont { get; } = new FontFile();
}

public partial class Material : Resource { }

public partial class ParticleProcessMaterial : Material
{
    public enum EmissionShapeEnum : long { Point, Sphere, SphereSurface, Box, Points, DirectedPoints, Ring }
    public EmissionShapeEnum EmissionShape { get; set; }
    public bool ParticleFlagDisableZ { get; set; }
    public bool TurbulenceEnabled { get; set; }
    public float AngularVelocityMin { get; set; }
    public float AngularVelocityMax { get; set; }
    public float DampingMin { get; set; }
    public float DampingMax { get; set; }
    public float EmissionRingHeight { get; set; } = 1;
    public float EmissionRingInnerRadius { get; set; }
    public float EmissionRingRadius { get; set; } = 1;
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float RadialVelocityMin { get; set; }
    public float RadialVelocityMax { get; set; }
    public float ScaleMin { get; set; } = 1;
    public float ScaleMax { get; set; } = 1;
    public float Spread { get; set; } = 45;
    public Texture2D ColorRamp { get; set; }
    public Texture2D ScaleCurve { get; set; }
    public Vector3 Direction { get; set; } = new(1, 0, 0);
    public Vector3 EmissionBoxExtents { get; set; } = new(1, 1, 1);
    public Vector3 EmissionRingAxis { get; set; } = new(0, 0, 1);
    public Vector3 Gravity { get; set; } = new(0, -9.8f, 0);
}

/// <summary>Draws no particles, but keeps the timing: a one-shot burst stops Lifetime / SpeedScale seconds after it starts, then raises Finished.</summary>
public partial class GpuParticles2D : Node2D
{
    bool _emitting = true;
    double _left = double.PositiveInfinity;
    public int Amount { get; set; } = 8;
    public bool Emitting { get => _emitting; set { if (value && !_emitting) _left = double.PositiveInfinity; _emitting = value; } }
    public bool FractDelta { get; set; } = true;
    public bool Interpolate { get; set; } = true;
    public bool LocalCoords { get; set; }
    public bool OneShot { get; set; }
    public bool UseFixedSeed { get; set; }
    public double Lifetime { get; set; } = 1;
    public double SpeedScale { get; set; } = 1;
    public float Explosiveness { get; set; }
    public int FixedFps { get; set; } = 30;
    public uint Seed { get; set; }
    public Material ProcessMaterial { get; set; }
    public Rect2 VisibilityRect { get; set; } = new(-100, -100, 200, 200);
    public Texture2D Texture { get; set; }
    public event Action Finished;
    public void Restart() { _emitting = true; _left = Lifetime; }
    public void RequestParticlesProcess(float processTime) => Advance(processTime);
    internal override void InternalProcess(double delta) => Advance(delta * SpeedScale);
    void Advance(double seconds)
    {
        if (!OneShot) return;
        if (_emitting && double.IsInfinity(_left)) _left = Lifetime;
        if (double.IsInfinity(_left) || (_left -= seconds) > 0) return;
        _left = double.PositiveInfinity;
        _emitting = false;
        if (Finished != null) Loop.Guard(Finished);
        EmitSignal("finished");
    }
}

public partial class AudioStream : Resource
{
    /// <summary>Seconds of sound; zero when unknown (the player then plays until stopped).</summary>
    internal virtual double Length => 0;
    public double GetLength() => Length;
}

public partial class AudioStreamWav : AudioStream
{
    public enum FormatEnum : long { Format8Bits, Format16Bits, ImaAdpcm, Qoa }
    public byte[] Data { get; set; } = System.Array.Empty<byte>();
    public FormatEnum Format { get; set; }
    public int MixRate { get; set; } = 44100;
    internal bool Stereo;
    /// <summary>
    /// ImaAdpcm and Qoa streams give a length of 0 here, so a player never finishes them, while the
    /// engine computes their length. For a plain stream, 176400 bytes of 16-bit stereo at 44100
    /// give 176400 / (2·2·44100) = 1 second.
    /// </summary>
    internal override double Length => Format > FormatEnum.Format16Bits ? 0 : Data.Length / (double)((Format == FormatEnum.Format16Bits ? 2 : 1) * (Stereo ? 2 : 1) * Math.Max(1, MixRate));
}

/// <summary>Plays nothing; Playing stays true for the stream's length (scaled by PitchScale) unless paused or stopped.</summary>
public partial class AudioStreamPlayer : Node
{
    double _position;
    public float GetPlaybackPosition() => (float)_position;
    public AudioStream Stream { get; set; }
    public bool Playing { get; set; }
    public bool StreamPaused { get; set; }
    public float PitchScale { get; set; } = 1;
    public float VolumeDb { get; set; }
    public int MaxPolyphony { get; set; } = 1;
    long _clock = System.Diagnostics.Stopwatch.GetTimestamp();
    public void Play(float fromPosition = 0) { if (Stream == null) return; _position = fromPosition; _clock = System.Diagnostics.Stopwatch.GetTimestamp(); Playing = true; StreamPaused = false; }
    public void Stop() => Playing = false;
    // Sound plays in wall-clock time as on the engine's mixer: a frame that stalls longer than its
    // delta advances the stream by the time that really passed.
    internal override void InternalProcess(double delta)
    {
        long now = System.Diagnostics.Stopwatch.GetTimestamp(), then = _clock;
        _clock = now;
        if (!Playing || StreamPaused || Stream == null || Stream.Length <= 0) return;
        double elapsed = Math.Max(delta, (now - then) / (double)System.Diagnostics.Stopwatch.Frequency);
        if ((_position += elapsed * PitchScale) >= Stream.Length) { Playing = false; EmitSignal("finished"); }
    }
}

/// <summary>GD.Load: textures, sounds and fonts made from the files under res:// (a missing one is a blank placeholder).</summary>
internal static class ResourceFiles
{
    static readonly ConcurrentDictionary<string, Resource> Cache = new();

    /// <summary>
    /// A missing file gives a placeholder and a warning here, not null and an error as with the
    /// engine's GD.Load.
    /// </summary>
    internal static T Load<T>(string path) where T : class => Cache.GetOrAdd(path, _ => Create(path, typeof(T))) as T ?? Create(path, typeof(T)) as T;

    static Resource Create(string path, Type wanted)
    {
        string file = ProjectSettings.GlobalizePath(path);
        bool exists = File.Exists(file);
        Resource resource = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".png" or ".jpg" or ".jpeg" or ".webp" or ".svg" or ".bmp" => new Texture2D { Extent = exists ? ImageSize(file) : new(256, 256) },
            ".wav" => exists ? ReadWav(file) : new AudioStreamWav { Format = AudioStreamWav.FormatEnum.Format16Bits, MixRate = 22050, Data = new byte[4410] },
            ".ogg" or ".mp3" => new AudioStream(),
            ".ttf" or ".otf" or ".woff" or ".woff2" => new FontFile(),
            _ => !wanted.IsAbstract && typeof(Resource).IsAssignableFrom(wanted) && wanted.GetConstructor(Type.EmptyTypes) != null ? (Resource)Activator.CreateInstance(wanted) : null,
        };
        if (!exists) GD.PushWarning($"Resource file not found: {path}; using a blank placeholder.");
        if (resource != null) resource.ResourcePath = path;
        return resource;
    }

    // A PNG names its size in its IHDR chunk; other formats keep a placeholder size.
    static Vector2I ImageSize(string file)
    {
        var head = new byte[24];
        using (var stream = File.OpenRead(file)) stream.ReadAtLeast(head, head.Length, false);
        return head[1] == 'P' && head[2] == 'N' && head[3] == 'G'
            ? new(BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20))) : new(256, 256);
    }

    static AudioStreamWav ReadWav(string file)
    {
        var bytes = File.ReadAllBytes(file);
        var wav = new AudioStreamWav();
        for (int offset = 12; offset + 8 <= bytes.Length;)
        {
            string id = System.Text.Encoding.ASCII.GetString(bytes, offset, 4);
            int size = Math.Min(BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset + 4)), bytes.Length - offset - 8);
            if (id == "fmt " && size >= 16)
            {
                wav.Stereo = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(offset + 10)) == 2;
                wav.MixRate = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset + 12));
                wav.Format = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(offset + 22)) == 8 ? AudioStreamWav.FormatEnum.Format8Bits : AudioStreamWav.FormatEnum.Format16Bits;
            }
            else if (id == "data") wav.Data = bytes.AsSpan(offset + 8, Math.Max(0, size)).ToArray();
            offset += 8 + Math.Max(0, size) + (size & 1);
        }
        return wav;
    }
}
