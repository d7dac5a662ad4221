/*
 * Builds a ribbon trail behind a kart from a ring of fixed-size chunks and tests circles against
 * it. Each chunk holds a strip of centre points plus two edge vertices per point. LoadContent
 * allocates the chunks along with the static index buffer, effect and vertex declaration that
 * every Trail shares. SetStartingPos seeds chunk 0 at the kart, and Update then runs each frame:
 * it moves a live tip and commits a point once the kart is more than SegmentLength from the last
 * one. When a chunk fills, the next chunk in the ring is reused, so the trail's length stays
 * bounded, while Pick checks the active chunks for a circle touching the trail.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TalmeLix;

namespace KartRacing
{
    class Trail
    {
        /// <summary>
        /// With these values a chunk holds 10 segments, 11 points and 22 vertices. Update compares
        /// distances against SegmentLengthSquared, which is kept as SegmentLength squared (2 × 2 =
        /// 4).
        /// </summary>
        public static int NumberOfChunks = 10;
        public static int SegmentsPerChunk = 10;
        public static float SegmentLength = 2.0f;
        public static float SegmentLengthSquared = 4.0f;
        /// <summary>
        /// These are static, so every Trail shares them and each LoadContent call overwrites them;
        /// TrailIndices holds 6 indices per segment.
        /// </summary>
        public static int[] TrailIndices = null;
        public static VertexDeclaration TrailDec = null;
        public static Effect TrailEffect = null;
        /// <summary>
        /// Points[k] is the kart centre at point k, and VertexData[2k] and VertexData[2k+1] are the
        /// right and left edges there. Min and Max bound the edge vertices in 2D so that Pick can
        /// skip the chunk. Current marks the chunk still being extended.
        /// </summary>
        public struct Chunk
        {
            public VertexPositionTexture[] VertexData;
            public Vector3[] Points;
            public Vector2 Min;
            public Vector2 Max;
            public bool Active;
            public bool Current;
        }
        public Chunk[] Chunks;
        /// <summary>
        /// This is the length held by the chunks other than the one being written, (10 - 1) × 10 ×
        /// 2 = 180 with the defaults; it is static and recomputed by every constructor.
        /// </summary>
        public static float MaxLength;
        /// <summary>
        /// Index of the last committed point in the current chunk; the live tip sits at
        /// Points[CurrentSegment + 1].
        /// </summary>
        public int CurrentSegment;
        public int CurrentChunk;
        public Trail()
        {
            MaxLength = (NumberOfChunks - 1) * SegmentsPerChunk * SegmentLength;
        }

        /// <summary>
        /// Must run before SetStartingPos, Update, Pick or Reset, since all of them index into
        /// Chunks.
        /// </summary>
        public void LoadContent()
        {
            Chunks = new Chunk[NumberOfChunks];
            for (int i = 0; i < NumberOfChunks; i++)
            {
                Chunks[i].VertexData = new VertexPositionTexture[(SegmentsPerChunk + 1) * 2];
                Array.Clear(Chunks[i].VertexData, 0, Chunks[i].VertexData.Length);
                Chunks[i].Points = new Vector3[SegmentsPerChunk + 1];
                Array.Clear(Chunks[i].Points, 0, Chunks[i].Points.Length);
                // Bounds start as (128, 128) to (0, 0) and are widened only by UpdateChunk as edge
                // vertices are written.
                Chunks[i].Min = Vector2.One * 128.0f;
                Chunks[i].Max = Vector2.Zero;
                Chunks[i].Active = false;
                Chunks[i].Current = false;
            }
            TrailIndices = new int[SegmentsPerChunk * 6];
            // Two triangles per segment join the edges of point i to those of point i + 1; for
            // segment 0 they are (0, 1, 3) and (0, 3, 2), that is right0-left0-left1 and
            // right0-left1-right1.
            for (int i = 0; i < SegmentsPerChunk; i++)
            {
                TrailIndices[i * 6] = i * 2;
                TrailIndices[i * 6 + 1] = i * 2 + 1;
                TrailIndices[i * 6 + 2] = i * 2 + 3;
                TrailIndices[i * 6 + 3] = i * 2;
                TrailIndices[i * 6 + 4] = i * 2 + 3;
                TrailIndices[i * 6 + 5] = i * 2 + 2;
            }

            TrailDec = new VertexDeclaration(KartRacingGame.Graphics.GraphicsDevice, VertexPositionTexture.VertexElements);
            TrailEffect = KartRacingGame.ContentMan.Load<Effect>("Effects\\Trail");
            Texture2D tex = Utilities.BitmapToTex2D("Content\\Trail.png", KartRacingGame.Graphics.GraphicsDevice);
            // The texture that Utilities.BitmapToTex2D returns for Content\Trail.png becomes the
            // effect's TrailTex parameter.
            TrailEffect.Parameters["TrailTex"].SetValue(tex);
        }

        /// <summary>
        /// Writes Points[0] to Points[2] and their edge vertices all at the kart, with u = 0. With
        /// CurrentSegment at 0, Update then measures from Points[0] and moves Points[1] as the live
        /// tip.
        /// </summary>
        public void SetStartingPos(Kart Owner)
        {
            // left and right are the ribbon edges, set Radius away on each side of the kart centre,
            // perpendicular to the facing.
            Vector3 forward = new Vector3(Owner.Direction.X, Owner.Direction.Y, 0.0f);
            Vector3 centre = new Vector3(Owner.Position.X, Owner.Position.Y, 0.0f);
            Vector3 left = new Vector3(centre.X + forward.Y * Owner.Radius, centre.Y - forward.X * Owner.Radius, 0.0f);
            Vector3 right = new Vector3(centre.X - forward.Y * Owner.Radius, centre.Y + forward.X * Owner.Radius, 0.0f);

            CurrentChunk = 0;
            CurrentSegment = 0;
            Chunks[CurrentChunk].Active = true;
            Chunks[CurrentChunk].Current = true;
            UpdateChunk(ref Chunks[CurrentChunk], -1, ref centre, ref left, ref right, 0.0f);
            UpdateChunk(ref Chunks[CurrentChunk], 0, ref centre, ref left, ref right, 0.0f);
            UpdateChunk(ref Chunks[CurrentChunk], 1, ref centre, ref left, ref right, 0.0f);
        }

        /// <summary>
        /// Call once per frame after SetStartingPos. The kart's position is always written to
        /// Points[CurrentSegment + 1], and once that lies more than SegmentLength from
        /// Points[CurrentSegment] it is committed and a new tip starts after it.
        /// </summary>
        public void Update(Kart Owner)
        {
            Vector3 forward = new Vector3();
            // The ribbon is laid across the direction of travel, and a stationary kart falls back
            // to its facing because a zero velocity cannot be normalised.
            if(Owner.Velocity.LengthSquared() == 0.0f){
                forward.X = Owner.Direction.X;
                forward.Y = Owner.Direction.Y;
                forward.Z = 0.0f;
            } else{
                forward.X = Owner.Velocity.X;
                forward.Y = Owner.Velocity.Y;
                forward.Z = 0.0f;
                forward.Normalize();
            }
            Vector3 centre = new Vector3(Owner.Position.X, Owner.Position.Y, 0.0f);
            Vector3 left = new Vector3(centre.X + forward.Y * Owner.Radius, centre.Y - forward.X * Owner.Radius, 0.0f);
            Vector3 right = new Vector3(centre.X - forward.Y * Owner.Radius, centre.Y + forward.X * Owner.Radius, 0.0f);

            float length = (centre - Chunks[CurrentChunk].Points[CurrentSegment]).LengthSquared();

            // Example: a committed point at (0, 0) with the kart at (1.5, 1.5) gives 4.5 > 4, so a
            // point is committed at the kart.
            if (length > SegmentLengthSquared)
            {
                UpdateChunk(ref Chunks[CurrentChunk], CurrentSegment, ref centre, ref left, ref right, Owner.Distance);
                CurrentSegment++;
                // After the tenth commit the index reaches 10, the chunk's last point. Resetting
                // it to 0 below keeps segment + 1 inside the 11-entry Points array for the final
                // UpdateChunk call.
                if (CurrentSegment >= SegmentsPerChunk)
                {
                    Chunks[CurrentChunk].Current = false;
                    // On wrap-around the oldest chunk is overwritten and becomes the new tip
                    // chunk, with its bounds started again.
                    CurrentChunk = (CurrentChunk + 1) % NumberOfChunks;
                    Chunks[CurrentChunk].Active = true;
                    Chunks[CurrentChunk].Min = Vector2.One * 128.0f;
                    Chunks[CurrentChunk].Max = Vector2.Zero;
                    // The new chunk's first point repeats the old chunk's last committed point, so
                    // the ribbon stays continuous across chunks. Its later entries keep values
                    // from the chunk's earlier use until they are rewritten.
                    Chunks[CurrentChunk].Points[0] = centre;
                    Chunks[CurrentChunk].VertexData[0].Position = right;
                    Chunks[CurrentChunk].VertexData[1].Position = left;
                    Chunks[CurrentChunk].VertexData[0].TextureCoordinate.X = Owner.Distance;
                    Chunks[CurrentChunk].VertexData[0].TextureCoordinate.Y = 1.0f;
                    Chunks[CurrentChunk].VertexData[1].TextureCoordinate.X = Owner.Distance;
                    Chunks[CurrentChunk].VertexData[1].TextureCoordinate.Y = 0.0f;
                    Chunks[CurrentChunk].Current = true;
                    CurrentSegment = 0;
                }
            }
            // Moves the live tip to the kart every frame, whether or not a point was just
            // committed.
            UpdateChunk(ref Chunks[CurrentChunk], CurrentSegment, ref centre, ref left, ref right, Owner.Distance);
        }

        /// <summary>
        /// Writes point segment + 1 (so -1 writes point 0) with its right edge at v = 1 and its
        /// left edge at v = 0, and u as the texture X. It then grows the bounds to include both
        /// edges; bounds only grow, so a moving tip can leave them wider than the final points.
        /// </summary>
        private void UpdateChunk(ref Chunk chunk, int segment, ref Vector3 pos, ref Vector3 left, ref Vector3 right, float u)
        {
            chunk.Points[segment + 1] = pos;
            chunk.VertexData[(segment + 1) * 2].Position = right;
            chunk.VertexData[(segment + 1) * 2 + 1].Position = left;
            chunk.VertexData[(segment + 1) * 2].TextureCoordinate.X = u;
            chunk.VertexData[(segment + 1) * 2].TextureCoordinate.Y = 1.0f;
            chunk.VertexData[(segment + 1) * 2 + 1].TextureCoordinate.X = u;
            chunk.VertexData[(segment + 1) * 2 + 1].TextureCoordinate.Y = 0.0f;

            chunk.Min.X = Math.Min(chunk.Min.X, Math.Min(right.X, left.X));
            chunk.Min.Y = Math.Min(chunk.Min.Y, Math.Min(right.Y, left.Y));
            chunk.Max.X = Math.Max(chunk.Max.X, Math.Max(right.X, left.X));
            chunk.Max.Y = Math.Max(chunk.Max.Y, Math.Max(right.Y, left.Y));
        }

        /// <summary>
        /// Returns true if a circle at origin touches any built segment of any active chunk; in
        /// the current chunk that is up to the live tip. The origin itself must lie inside a
        /// chunk's bounds, because the radius does not widen that test.
        /// </summary>
        public bool Pick(ref Vector2 origin, float radius)
        {
            for (int cIndex = 0; cIndex < Chunks.Length; cIndex++)
            {
                var chunk = Chunks[cIndex];
                if (!chunk.Active)
                    continue;

                if ((origin.X < chunk.Min.X) || (origin.Y < chunk.Min.Y) || (origin.X > chunk.Max.X) || (origin.Y > chunk.Max.Y))
                    continue;

                Vector2 p1 = new Vector2();
                Vector2 p2 = new Vector2();
                // A finished chunk has 10 segments, while the current one has CurrentSegment + 1,
                // the last ending at the live tip. Example: CurrentSegment 3 tests segments 0 to
                // 3, up to Points[4], and skips older data further on.
                int segments = chunk.Current ? CurrentSegment + 1 : chunk.Points.Length - 1;
                for (int i = 0; i < segments; i++)
                {
                    p1.X = chunk.Points[i].X;
                    p1.Y = chunk.Points[i].Y;
                    p2.X = chunk.Points[i + 1].X;
                    p2.Y = chunk.Points[i + 1].Y;
                    Vector2 orig = (origin - p1);
                    Vector2 lineSegment = (p2 - p1);

                    // Dividing by SegmentLength instead of the segment's real length makes linePos
                    // the distance along the segment only when it is exactly SegmentLength long.
                    // The clamp and closest point below assume the same. Example: p1 (0, 0), p2
                    // (2, 0), origin (1, 0.5) gives linePos 1, closest point (1, 0), squared
                    // distance 0.25.
                    float linePos = Vector2.Dot(orig, lineSegment) / SegmentLength;
                    float dist = float.MaxValue;
                    if (linePos > SegmentLength)
                        dist = (origin - p2).LengthSquared();
                    else if (linePos < 0.0f)
                        dist = (origin - p1).LengthSquared();
                    else
                        dist = (origin - (p1 + lineSegment * linePos / SegmentLength)).LengthSquared();

                    // Comparing squared values avoids a square root, and the first hit in array
                    // order, not age order, returns.
                    if (dist < (radius * radius))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gives every chunk fresh arrays and deactivates all of them, but leaves CurrentChunk and
        /// CurrentSegment; SetStartingPos must follow to reset those and reactivate chunk 0.
        /// </summary>
        internal void Reset()
        {
            for (int i = 0; i < NumberOfChunks; i++)
            {
                Chunks[i].VertexData = new VertexPositionTexture[(SegmentsPerChunk + 1) * 2];
                Array.Clear(Chunks[i].VertexData, 0, Chunks[i].VertexData.Length);
                Chunks[i].Points = new Vector3[SegmentsPerChunk + 1];
                Array.Clear(Chunks[i].Points, 0, Chunks[i].Points.Length);
                Chunks[i].Min = Vector2.One * 128.0f;
                Chunks[i].Max = Vector2.Zero;
                Chunks[i].Active = false;
                Chunks[i].Current = false;
            }
        }
    }
}
