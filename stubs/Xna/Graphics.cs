// Stand-in for XNA 3.1's graphics (Microsoft.Xna.Framework.Graphics), written from the game's
// calls. 2D drawing is handed to System.Drawing: textures and render targets are bitmaps, and
// SpriteBatch draws textures and strings onto the current render target or the back buffer. 3D
// primitives and shader effects are not drawn: render, sampler and effect state are plain holders.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// XNA 3.1's enums have more members than these, such as Additive blending, Immediate and
    /// FrontToBack sorting, and FlipVertically.
    /// </summary>
    public enum SpriteBlendMode { None, AlphaBlend }
    public enum SpriteSortMode { Deferred, BackToFront }
    public enum SaveStateMode { None, SaveState }
    public enum SpriteEffects { None, FlipHorizontally }
    public enum TextureFilter { None, Linear }
    public enum SurfaceFormat { Color }
    public enum PrimitiveType { TriangleList }
    public enum Blend { SourceAlpha, InverseSourceAlpha }

    /// <summary>
    /// A colour packed as 0xAARRGGBB. XmlSerializer writes and reads it as its R, G, B and A.
    /// </summary>
    public struct Color : IEquatable<Color>
    {
        [XmlIgnore]
        public uint PackedValue { get; set; }

        public Color(float r, float g, float b) : this()
        {
            PackedValue = 0xFF000000u | (ToByte(r) << 16) | (ToByte(g) << 8) | ToByte(b);
        }

        public byte R { get { return (byte)(PackedValue >> 16); } set { PackedValue = (PackedValue & 0xFF00FFFFu) | ((uint)value << 16); } }
        public byte G { get { return (byte)(PackedValue >> 8); } set { PackedValue = (PackedValue & 0xFFFF00FFu) | ((uint)value << 8); } }
        public byte B { get { return (byte)PackedValue; } set { PackedValue = (PackedValue & 0xFFFFFF00u) | value; } }
        public byte A { get { return (byte)(PackedValue >> 24); } set { PackedValue = (PackedValue & 0x00FFFFFFu) | ((uint)value << 24); } }

        public static Color White { get { return FromPacked(0xFFFFFFFF); } }
        public static Color Black { get { return FromPacked(0xFF000000); } }
        public static Color Gray { get { return FromPacked(0xFF808080); } }
        public static Color DarkGray { get { return FromPacked(0xFFA9A9A9); } }
        public static Color DarkBlue { get { return FromPacked(0xFF00008B); } }
        public static Color Red { get { return FromPacked(0xFFFF0000); } }

        public bool Equals(Color other) { return PackedValue == other.PackedValue; }
        public override bool Equals(object obj) { return obj is Color && Equals((Color)obj); }
        public override int GetHashCode() { return (int)PackedValue; }

        internal System.Drawing.Color ToDrawing() { return System.Drawing.Color.FromArgb((int)PackedValue); }

        private static uint ToByte(float value) { return (uint)Math.Round(Math.Max(0, Math.Min(1, value)) * 255); }
        private static Color FromPacked(uint packed)
        {
            Color c = new Color();
            c.PackedValue = packed;
            return c;
        }
    }

    public struct Viewport
    {
        public int Width;
        public int Height;
    }

    public class SamplerState
    {
        public TextureFilter MagFilter;
        public TextureFilter MinFilter;
        public TextureFilter MipFilter;
    }

    public class SamplerStateCollection
    {
        private readonly SamplerState[] states = { new SamplerState(), new SamplerState(), new SamplerState(), new SamplerState() };
        public SamplerState this[int index] { get { return states[index]; } }
    }

    public class RenderState
    {
        public bool AlphaTestEnable;
        public bool AlphaBlendEnable;
        public Blend SourceBlend;
        public Blend DestinationBlend;
    }

    public struct VertexElement
    {
    }

    public class VertexDeclaration
    {
        public VertexDeclaration(GraphicsDevice device, VertexElement[] elements) { }
    }

    public struct VertexPositionTexture
    {
        public Vector3 Position;
        public Vector2 TextureCoordinate;

        public VertexPositionTexture(Vector3 position, Vector2 textureCoordinate)
        {
            Position = position;
            TextureCoordinate = textureCoordinate;
        }

        /// <summary>
        /// These are two empty defaults, not XNA's position and texture-coordinate element
        /// descriptions, and VertexDeclaration ignores them.
        /// </summary>
        public static readonly VertexElement[] VertexElements = new VertexElement[2];
    }

    public class GraphicsDevice
    {
        internal readonly Bitmap BackBuffer;
        private RenderTarget2D renderTarget;

        public SamplerStateCollection SamplerStates { get; private set; }
        public RenderState RenderState { get; private set; }
        public VertexDeclaration VertexDeclaration { get; set; }

        internal GraphicsDevice(int width, int height)
        {
            BackBuffer = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            SamplerStates = new SamplerStateCollection();
            RenderState = new RenderState();
        }

        /// <summary>
        /// The bitmap that drawing goes to: the render target set last, or the back buffer.
        /// </summary>
        internal Bitmap Target { get { return renderTarget == null ? BackBuffer : renderTarget.Texture.Bitmap; } }

        public Viewport Viewport { get { return new Viewport { Width = Target.Width, Height = Target.Height }; } }

        /// <summary>
        /// renderTargetIndex is ignored, so there is only one target slot, where XNA keeps one per
        /// index; null goes back to the back buffer.
        /// </summary>
        public void SetRenderTarget(int renderTargetIndex, RenderTarget2D target) { renderTarget = target; }

        public void Clear(Color color)
        {
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(Target))
            {
                g.Clear(color.ToDrawing());
            }
        }

        /// <summary>
        /// 3D primitives are not drawn by this stand-in.
        /// </summary>
        public void DrawUserIndexedPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int numVertices,
            int[] indexData, int indexOffset, int primitiveCount)
        {
        }
    }

    public class Texture2D
    {
        internal readonly Bitmap Bitmap;

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height)
        {
            Bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        }
        internal Texture2D(Bitmap bitmap) { Bitmap = bitmap; }

        public int Width { get { return Bitmap.Width; } }
        public int Height { get { return Bitmap.Height; } }

        public void Dispose() { Bitmap.Dispose(); }

        /// <summary>
        /// Pixels in rows from the top left, each a Color.
        /// </summary>
        public void SetData<T>(T[] data) where T : struct
        {
            // Only Color arrays work here, where XNA takes any struct matching the texture's
            // format. XNA also checks the length; here an array shorter than Width * Height runs
            // past its end.
            Color[] colors = (Color[])(object)data;
            int[] packed = new int[Width * Height];
            for (int i = 0; i < packed.Length; i++)
            {
                packed[i] = (int)colors[i].PackedValue;
            }
            BitmapData bits = Bitmap.LockBits(new System.Drawing.Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(packed, 0, bits.Scan0, packed.Length);
            Bitmap.UnlockBits(bits);
        }

        public void GetData<T>(T[] data) where T : struct
        {
            // As in SetData, T must be Color and data must hold at least Width * Height entries;
            // XNA checks the length and accepts other element types.
            Color[] colors = (Color[])(object)data;
            int[] packed = new int[Width * Height];
            BitmapData bits = Bitmap.LockBits(new System.Drawing.Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(bits.Scan0, packed, 0, packed.Length);
            Bitmap.UnlockBits(bits);
            for (int i = 0; i < packed.Length; i++)
            {
                colors[i].PackedValue = (uint)packed[i];
            }
        }
    }

    public class RenderTarget2D
    {
        internal readonly Texture2D Texture;

        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, SurfaceFormat format)
        {
            // numberLevels and format are ignored: the target is always a single 32-bit ARGB
            // bitmap.
            Texture = new Texture2D(graphicsDevice, width, height);
        }

        public Texture2D GetTexture() { return Texture; }
    }

    public class SpriteFont
    {
        private static readonly System.Drawing.Graphics Measurer = System.Drawing.Graphics.FromImage(new Bitmap(1, 1));
        internal static readonly StringFormat Format = MakeFormat();
        internal readonly Font Font;

        internal SpriteFont(Font font) { Font = font; }

        public Vector2 MeasureString(string text)
        {
            SizeF size = Measurer.MeasureString(text, Font, PointF.Empty, Format);
            return new Vector2(size.Width, Math.Max(size.Height, Font.GetHeight(Measurer)));
        }

        private static StringFormat MakeFormat()
        {
            StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone();
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            return format;
        }
    }

    public class SpriteBatch
    {
        private readonly GraphicsDevice device;
        private System.Drawing.Graphics canvas;

        public SpriteBatch(GraphicsDevice graphicsDevice) { device = graphicsDevice; }

        public void Begin() { Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.None); }

        /// <summary>
        /// Sprites are drawn at once, in call order, onto the device's current target.
        /// </summary>
        public void Begin(SpriteBlendMode blendMode, SpriteSortMode sortMode, SaveStateMode stateMode)
        {
            // Unlike XNA, blendMode, sortMode and stateMode change nothing. BackToFront does not
            // sort by layerDepth, Deferred does not wait for End, SaveState restores no device
            // state, and every layerDepth argument below is ignored.
            canvas = System.Drawing.Graphics.FromImage(device.Target);
            canvas.InterpolationMode = InterpolationMode.NearestNeighbor;
            canvas.PixelOffsetMode = PixelOffsetMode.Half;
            canvas.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
        }

        public void End()
        {
            canvas.Dispose();
            canvas = null;
        }

        public void Draw(Texture2D texture, Vector2 position, Color color)
        {
            Draw(texture, position, null, color);
        }
        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color)
        {
            Rectangle source = sourceRectangle ?? new Rectangle(0, 0, texture.Width, texture.Height);
            Draw(texture, new Rectangle((int)position.X, (int)position.Y, source.Width, source.Height), source, color);
        }
        public void Draw(Texture2D texture, Rectangle destinationRectangle, Color color)
        {
            Draw(texture, destinationRectangle, null, color);
        }
        /// <summary>
        /// The source is scaled onto the destination through the canvas transform, since
        /// libgdiplus does not stretch an image whose size is kept on one axis.
        /// </summary>
        public void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color)
        {
            Rectangle source = sourceRectangle ?? new Rectangle(0, 0, texture.Width, texture.Height);
            if (destinationRectangle.Width == 0 || destinationRectangle.Height == 0 || source.Width == 0 || source.Height == 0)
            {
                return;
            }
            GraphicsState saved = canvas.Save();
            canvas.TranslateTransform(destinationRectangle.X, destinationRectangle.Y);
            canvas.ScaleTransform(destinationRectangle.Width / (float)source.Width, destinationRectangle.Height / (float)source.Height);
            using (ImageAttributes tint = Tint(color))
            {
                canvas.DrawImage(texture.Bitmap, new System.Drawing.Rectangle(0, 0, source.Width, source.Height),
                    source.X, source.Y, source.Width, source.Height, GraphicsUnit.Pixel, tint);
            }
            canvas.Restore(saved);
        }
        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation,
            Vector2 origin, float scale, SpriteEffects effects, float layerDepth)
        {
            Rectangle source = sourceRectangle ?? new Rectangle(0, 0, texture.Width, texture.Height);
            GraphicsState saved = Transform(position, rotation, origin, scale, effects);
            Draw(texture, new Rectangle(0, 0, source.Width, source.Height), source, color);
            canvas.Restore(saved);
        }

        public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color)
        {
            DrawString(spriteFont, text, position, color, 0, Vector2.Zero, 1, SpriteEffects.None, 0);
        }
        public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color, float rotation,
            Vector2 origin, float scale, SpriteEffects effects, float layerDepth)
        {
            GraphicsState saved = Transform(position, rotation, origin, scale, effects);
            using (SolidBrush brush = new SolidBrush(color.ToDrawing()))
            {
                canvas.DrawString(text, spriteFont.Font, brush, PointF.Empty, SpriteFont.Format);
            }
            canvas.Restore(saved);
        }

        /// <summary>
        /// Moves the origin point of what is drawn next to position, turned and scaled about it.
        /// </summary>
        private GraphicsState Transform(Vector2 position, float rotation, Vector2 origin, float scale, SpriteEffects effects)
        {
            GraphicsState saved = canvas.Save();
            canvas.TranslateTransform(position.X, position.Y);
            canvas.RotateTransform(MathHelper.ToDegrees(rotation));
            canvas.ScaleTransform(effects == SpriteEffects.FlipHorizontally ? -scale : scale, scale);
            canvas.TranslateTransform(-origin.X, -origin.Y);
            return saved;
        }

        private static ImageAttributes Tint(Color color)
        {
            ImageAttributes attributes = new ImageAttributes();
            if (!color.Equals(Color.White))
            {
                ColorMatrix matrix = new ColorMatrix();
                matrix.Matrix00 = color.R / 255f;
                matrix.Matrix11 = color.G / 255f;
                matrix.Matrix22 = color.B / 255f;
                matrix.Matrix33 = color.A / 255f;
                attributes.SetColorMatrix(matrix);
            }
            return attributes;
        }
    }

    public class EffectParameter
    {
        internal object Value;

        public void SetValue(object value) { Value = value; }
    }

    public class EffectParameterCollection
    {
        private readonly Dictionary<string, EffectParameter> parameters = new Dictionary<string, EffectParameter>();

        public EffectParameter this[string name]
        {
            get
            {
                // Any name is accepted and gets a new parameter on first use, whereas XNA gives
                // null for a name the effect does not declare.
                if (!parameters.ContainsKey(name))
                {
                    parameters[name] = new EffectParameter();
                }
                return parameters[name];
            }
        }
    }

    public class EffectPass
    {
        public void Begin() { }
        public void End() { }
    }

    public class EffectTechnique
    {
        public List<EffectPass> Passes = new List<EffectPass> { new EffectPass() };
    }

    public class EffectPool
    {
    }

    /// <summary>
    /// A holder of named parameters; no shader runs.
    /// </summary>
    public class Effect
    {
        public EffectParameterCollection Parameters { get; private set; }
        public EffectTechnique CurrentTechnique { get; private set; }

        internal Effect()
        {
            Parameters = new EffectParameterCollection();
            CurrentTechnique = new EffectTechnique();
        }

        public void Begin() { }
        public void End() { }
    }

    public class BasicEffect : Effect
    {
        public BasicEffect(GraphicsDevice device, EffectPool effectPool) { }

        public Vector3 AmbientLightColor { get; set; }
        public Vector3 DiffuseColor { get; set; }
        public Vector3 EmissiveColor { get; set; }
        public bool TextureEnabled { get; set; }
        public Texture2D Texture { get; set; }
        public Matrix World { get; set; }
        public Matrix View { get; set; }
        public Matrix Projection { get; set; }
    }
}
