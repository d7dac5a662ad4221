/*
 * Loads a race track from an XML description and a palettized bitmap, then derives what racing and
 * AI steering need from that grid. Load runs a fixed chain: ReadTrackXML fills Data, Pallete and
 * RoadsArray; BuildFinishLine and ReadStartPositions place the finish line and set direction;
 * BuildDistanceToFinish floods a cost field out from the line using direction;
 * FindMaxDistanceToFinish and BuildAIMap then read that field. A cell's palette index in Data
 * selects its Road in RoadsArray, and most per-position queries clamp coordinates into the grid
 * before that lookup.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using TalmeLix;
using System;
using System.Xml;
using System.IO;

namespace KartRacing
{
	class Track
	{
		/// <summary>
		/// Palette index per cell, indexed [x, y]; the same index selects a colour in Pallete and a
		/// Road in RoadsArray.
		/// </summary>
		public int[,] Data;
		public int Width;
		public int Height;

		private Color[] Pallete= new Color[0];
		

		public string SkyFilename = "";
		public string GroundFilename = "";
		public string HighResImage = "";
		public string TrackName ="";

		/// <summary>
		/// Two endpoints, stretched and clamped into the grid by BuildFinishLine.
		/// </summary>
		private Vector2[] FinishLine=new Vector2[2];
		private Vector2[] playerstart= new Vector2[8];
		/// <summary>
		/// Start headings in whole degrees, all set to the same value.
		/// </summary>
		private float[] playerangle = new float[8];

		public string Music;
		public int NumLaps = 1;
		public string XmlFilepath = "";

		/// <summary>
		/// +1 or -1. Selects which side of the finish line counts as ahead in PassedFinishLine,
		/// CrossedFinishLine and the distance seeding; set by ReadStartPositions.
		/// </summary>
		private int direction = 1;
		public float MaxDistanceToFinish;
		public float[,] DistanceToFinish;

		private static int LookAheadForBestVector = 20;
		/// <summary>
		/// Sentinel for walls, holes and unvisited cells; it is compared by equality, so it must
		/// stay exactly this value.
		/// </summary>
		public static float UnreachableDistance = 99999f;
		public static int WaterDistancePenalty = 8;
		public static int WallDistancePenalty = 2;

		public Vector2[,] BestDirectionArray;


		private Road[] RoadsArray;

		public Texture2D DebugTrackTex;

		public void Update()
		{

		}
		
		/// <summary>
		/// Needs at least two cells painted with the road named "finishline", since FinishNodes[1]
		/// is read. With no such road, FinishLine keeps its zero endpoints.
		/// </summary>
		private void BuildFinishLine()
		{
			int finishLineIndex=-1;
			List<Vector2> FinishNodes=new List<Vector2>();
			for(int i=0;i<RoadsArray.Length;i++)
			{
				if(RoadsArray[i].Name =="finishline")
				{
					finishLineIndex=i;
					break;
				}
			}

			if(finishLineIndex==-1)
			{
				return;
			}
			

			//fill in finishnodes by searching the board for the finish line
			for(int x=0;x<Width;x++)
			{
				for (int y = 0; y < Height; y++)
				{
					if (Data[x, y] == finishLineIndex)
					{
						FinishNodes.Add(new Vector2(x, y));
					}
				}
			}

			//build an actual finish line out of those two values
			for (int i = 0; i < 2; i++)
			{
				// The scan is x-major, so the first two hits are neighbours along the line. For a
				// vertical line they share x, with FinishLine[0] the smaller y.
				this.FinishLine[i] = FinishNodes[i];
			}

			Vector2 Diff = this.FinishLine[0] - this.FinishLine[1];
			Diff.Normalize();

			// Stretches the segment past both cells. Example: cells (10,5) and (10,6) give Diff
			// (0,-1), so the endpoints become (10,4.5) and (10,7.5).
			this.FinishLine[1] -= Diff * 1.5f;
			this.FinishLine[0] += Diff * .5f;

			if (this.FinishLine[0].X < 0)
				this.FinishLine[0].X = 0;

			if (this.FinishLine[0].X >  Width )
				this.FinishLine[0].X = Width;

			if (this.FinishLine[1].X < 0)
				this.FinishLine[1].X = 0;

			if (this.FinishLine[1].X > Width )
				this.FinishLine[1].X = Width;
			
			if (this.FinishLine[0].Y < 0)
				this.FinishLine[0].Y = 0;

			if (this.FinishLine[0].Y >  Height )
				this.FinishLine[0].Y =  Height ;

			if (this.FinishLine[1].Y < 0)
				this.FinishLine[1].Y = 0;

			if (this.FinishLine[1].Y >  Height )
				this.FinishLine[1].Y =  Height;
				
		}

		/// <summary>
		/// Samples the cells just beside the line on both sides and keeps the largest reachable
		/// distance. These are the cells just past the line, which are reached only by going round
		/// the whole track. Example: endpoints (10,4.5) and (10,7.5) skip the X loop and read
		/// columns 9 and 11 at rows 4, 5 and 6.
		/// </summary>
		private void FindMaxDistanceToFinish()
		{
			Vector2 diagonal = FinishLine[1]- FinishLine[0];

			for (int i = 0; i < diagonal.X; i++)
			{
				float fDist = DistanceToFinish[(int)(FinishLine[0].X + i), (int)(FinishLine[0].Y - 1)];
				if (fDist > MaxDistanceToFinish && fDist < Track.UnreachableDistance)
					MaxDistanceToFinish = fDist;

				fDist = DistanceToFinish[(int)(FinishLine[0].X + i), (int)(FinishLine[0].Y + 1)];
				if (fDist > MaxDistanceToFinish && fDist < Track.UnreachableDistance)
					MaxDistanceToFinish = fDist;
			}

			for (int i = 0; i < diagonal.Y; i++)
			{
				float fDist = DistanceToFinish[(int)(FinishLine[0].X + 1), (int)(FinishLine[0].Y + i)];
				if (fDist > MaxDistanceToFinish && fDist < Track.UnreachableDistance)
					MaxDistanceToFinish = fDist;

				fDist = DistanceToFinish[(int)(FinishLine[0].X - 1), (int)(FinishLine[0].Y + i)];
				if (fDist > MaxDistanceToFinish && fDist < Track.UnreachableDistance)
					MaxDistanceToFinish = fDist;
			}

		}
		/// <summary>
		/// Twice the triangle area (shoelace formula) divided by the base length gives the
		/// perpendicular distance from Point to the infinite line through Point1 and Point2.
		/// </summary>
		private float DistancePoint2Line(Vector2 Point, ref Vector2 Point1, ref Vector2 Point2)
		{
			double area = Math.Abs((0.5) * (Point1.X * Point2.Y + Point2.X * Point.Y + Point.X * Point1.Y - Point2.X * Point1.Y - Point.X * Point2.Y - Point1.X * Point.Y));
			double dist = Math.Sqrt(Math.Pow(Point1.X - Point2.X, 2) + Math.Pow(Point1.Y - Point2.Y, 2));

			return (float)(area / dist * 2);
		}
		private void ReadStartPositions()
		{
			// If no road is named "StartingPosition", this stays 0, so cells of palette index 0
			// become the start nodes.
			int StartPosition = 0;
			List<Vector2> NodeList = new List<Vector2>();
			for (int i = 0; i < RoadsArray.Length; i++)
			{
				if (RoadsArray[i].Name == "StartingPosition")
				{
					StartPosition = i;
					break;
				}
			}


			for (int x = 0; x < Width; x++)
			{
				for (int y = 0; y < Height; y++)
				{
					if (Data[x, y] == StartPosition)
					{
						NodeList.Add(new Vector2(x, y));
					}
				}
			}

			float dTemp;
			Vector2 vTemp=Vector2.Zero;

			Vector2 Mid;
			Vector2.Add(ref FinishLine[0], ref FinishLine[1], out Mid);
			Mid= Vector2.Divide(Mid, 2);

			int j = 0;

			// Repeatedly takes the node nearest the finish line, so playerstart[0] is the closest;
			// at most 8 are kept.
			while (NodeList.Count > 0)
			{
				float d = 999;
				foreach (Vector2 node in NodeList)
				{
					dTemp = DistancePoint2Line(node, ref FinishLine[0], ref FinishLine[1]);
					if (dTemp < d)
					{
						d = dTemp;
						vTemp = node;
					}
				}

				playerstart[j++] = vTemp;
				NodeList.Remove(vTemp);

				if (j >= playerstart.Length)
					break;
			}


			Vector2 Normal = FinishLine[0] - FinishLine[1];
			Normal.Normalize();


			// Perpendicular to the finish line. It is flipped below so that it points from the
			// front start cell toward the line's midpoint, which is the race direction.
			Vector2 tangent = new Vector2(Normal.Y * -1f, Normal.X);

			Vector2 Dir = (Mid - playerstart[0]);
			Dir.Normalize();

			float r = Vector2.Dot(tangent, Dir);

			if (r < 0)
			{
				tangent *= -1;
				direction = -1;
			}

			r = (float)Math.Atan2(tangent.Y, tangent.X);
			for (int i = 0; i < playerangle.Length; i++)
				playerangle[i] = (int)MathHelper.ToDegrees(r);


				// Every kart in the simulator gets this heading, not only the first eight.
				foreach (Kart kart in Simulator.Get().KartList)
				{
					kart.Direction.X = tangent.X;
					kart.Direction.Y = tangent.Y;
				}
		}
		private void ReadTrackXML(string filename)
		{
			XmlTextReader reader = new XmlTextReader(filename);
			// With no resolver, external DTDs and entities are not fetched.
			reader.XmlResolver = null;
			string name=null;

			TrackType TrackType = null;
			XmlFilepath = filename;
			TrackName = filename;
			try
			{
				while (reader.Read())
				{
					if(reader.NodeType ==XmlNodeType.Element)
					{
						name = reader.Name;
					
					
						if (name == "trackimage")
						{
							reader.MoveToAttribute("filename");
						
							// The image path is relative to the XML file's folder. RoadsArray is
							// sized to the palette this produces.
							ReadTrackBmp(Path.Combine(Path.GetDirectoryName(filename),reader.Value));
							RoadsArray = new Road[Pallete.Length];
						}
					
						else if (name == "trackname")
						{
							reader.MoveToAttribute("name");
							TrackName = reader.Value;
						}
						//only single texture for now
						else if (name == "highresimage")
						{
							reader.MoveToAttribute("filename");
							HighResImage = reader.Value;
						}
						else if(name == "music")
						{
							reader.MoveToAttribute("name");
							this.Music = reader.Value;
						}
						else if(name == "laps")
						{
							reader.MoveToAttribute("num");
							NumLaps = int.Parse(reader.Value);
						}
						else if(name == "tracktype")
						{
							reader.MoveToAttribute("name");
							// The local shares the type's name; C# resolves the call to the static
							// TrackType.ReadXML.
							TrackType = TrackType.ReadXML(reader.Value);
						
							SkyFilename = TrackType.SkyFilename;
						}
						else if (name == "groundimage")
						{
							reader.MoveToAttribute("filename");
							GroundFilename = reader.Value;
						}
						else if (name == "track") { }
						else
						{
							Console.WriteLine("Track loading error (Unknown Xml name): " + name);
						}
					}
				}
			}
			finally
			{
				reader.Close();
			}


			// Needs both a tracktype and a trackimage element; without tracktype this dereferences
			// null.
			SetupRoadTypes(ref TrackType.RoadTypes);
		}
		/// <summary>
		/// Returns false only for a missing file; parse and load errors propagate as exceptions.
		/// </summary>
		public bool Load(String filename)
		{
			if (!File.Exists(filename))
				return false;

			ReadTrackXML(filename);

			BuildFinishLine();
			ReadStartPositions();

			BuildDistanceToFinish();
			FindMaxDistanceToFinish();

			BuildAIMap();

			return true;
		}
		public static string LoadInfo(String filename)
		{
			if (!File.Exists(filename))
				return "";

			XmlTextReader reader = new XmlTextReader(filename);
			reader.XmlResolver = null;
			while (reader.Read())
			{
				if (reader.NodeType == XmlNodeType.Element)
				{
					if (reader.Name == "trackname")
					{
						reader.MoveToAttribute("name");
						string trackName = reader.Value;
						reader.Close();
						return trackName;
					}
				}
			}
			reader.Close();

			// Without a trackname element, falls back to the text after the last '/'. Example:
			// "Content/Tracks/oval.xml" gives "oval.xml".
			return filename.Substring(filename.LastIndexOf('/') + 1);
		}
		public Color GetColor(int x, int y)
		{
			return Pallete[Data[x, y]];
		}

		private void ReadTrackBmp(string filename)
		{
			// A missing bitmap leaves Data and the empty initial palette untouched, so RoadsArray
			// ends up with length 0.
			if (!File.Exists(filename)) 
				return;


			Texture2D trackTex = Utilities.BitmapToTex2D(filename, KartRacingGame.Graphics.GraphicsDevice);
			Utilities.PalettizeBitmap(trackTex, ref Data, ref Pallete);

			Width = Data.GetLength(0);
			Height = Data.GetLength(1);
		}
		/// <summary>
		/// Palette entries with no matching road colour stay null in RoadsArray, and any lookup
		/// that lands on them throws.
		/// </summary>
		private void SetupRoadTypes(ref List<Road> roads)
		{
			//sort out the friction array
			for(int i=0;i<Pallete.Length;i++)
			{
				foreach(Road r in roads)
				{
					if(Pallete[i].Equals(r.mspaint_color))
					{
						RoadsArray[i] = r;
					}					
				}	
			}
		}
	
		public Vector2 GetStartingPos(int index)
		{
			return playerstart[index];
		}
		public float GetStartingRotation(int index)
		{
			return playerangle[index];
		}


		public float Friction(Vector2 vect)
		{
			// Off-map positions read the nearest edge cell, and fractional coordinates are
			// truncated to the containing cell.
			int X = (int)MathHelper.Clamp(vect.X, 0, Width - 1);
			int Y = (int)MathHelper.Clamp(vect.Y, 0, Height - 1);

			int i = Data[X, Y];
			return RoadsArray[i].Friction;
		}
		public float Drag(Vector2 vect)
		{
			int X = (int)MathHelper.Clamp(vect.X, 0, Width - 1);
			int Y = (int)MathHelper.Clamp(vect.Y, 0, Height - 1);


			int i = Data[X, Y];
			return RoadsArray[i].Drag;
		}

		public bool isPassable(Vector2 vect)
		{
			// Unlike the other queries, off-map positions are rejected here rather than clamped.
			// Any coordinate above Width - 1 fails, even inside the last cell.
			if (vect.X > Width - 1 || vect.X < 0 || vect.Y < 0 || vect.Y > Height - 1)
				return false;

			int X = (int)MathHelper.Clamp(vect.X, 0, Width - 1);
			int Y = (int)MathHelper.Clamp(vect.Y, 0, Height - 1);

			int i = Data[X, Y];
			if (RoadsArray[i].Impassible  )
				return false;

			return true;
		}
		public bool isDrivable(Vector2 vect)
		{
			int X = (int)MathHelper.Clamp(vect.X, 0, Width - 1);
			int Y = (int)MathHelper.Clamp(vect.Y, 0, Height - 1);

			int i = Data[X, Y];
			if(RoadsArray[i].Impassible || RoadsArray[i].Hole)
				return false;

			return true;
		}
		public bool isHole(Vector2 vect)
		{
			int X = (int)MathHelper.Clamp(vect.X, 0, Width - 1);
			int Y = (int)MathHelper.Clamp(vect.Y, 0, Height - 1);

			int i = Data[X, Y];
			return RoadsArray[i].Hole;
		}

		public string GetSkidSFX(Vector2 vect)
		{
			

			int X = (int)MathHelper.Clamp(vect.X, 0, Width - 1);
			int Y = (int)MathHelper.Clamp(vect.Y, 0, Height - 1);

			int i = Data[X, Y];
			return RoadsArray[i].sfx_skidding;

		}
		public string GetSkidFX(Vector2 vect)
		{


			int X = (int)MathHelper.Clamp(vect.X, 0, Width - 1);
			int Y = (int)MathHelper.Clamp(vect.Y, 0, Height - 1);

			int i = Data[X, Y];
			return RoadsArray[i].fx_skidding;

		}
		public string GetDriveSFX(Vector2 vect)
		{


			int X = (int)MathHelper.Clamp(vect.X, 0, Width - 1);
			int Y = (int)MathHelper.Clamp(vect.Y, 0, Height - 1);

			int i = Data[X, Y];
			return RoadsArray[i].sfx_driving;

		}
		public string GetDriveFX(Vector2 vect)
		{


			int X = (int)MathHelper.Clamp(vect.X, 0, Width - 1);
			int Y = (int)MathHelper.Clamp(vect.Y, 0, Height - 1);

			int i = Data[X, Y];
			return RoadsArray[i].fx_driving;

		}
		
		/// <summary>
		/// Splits position - FinishLine[0] into its part perpendicular to the line and takes its
		/// sign. Example: the line from (10,4.5) to (10,7.5) with direction 1 gives true at (12,5)
		/// and false at (8,5). That means true once the position is past the line along the race
		/// direction.
		/// </summary>
		public bool PassedFinishLine(Vector2 position)
		{
			Vector2 Diag = FinishLine[1] - FinishLine[0];
			Diag.Normalize();

			Vector2 lhs = (FinishLine[0] - position);
			Vector2 v = lhs - Vector2.Dot(lhs, Diag) * Diag;

			Vector2 Normal = new Vector2(Diag.Y * -1f, Diag.X);

			float val = Vector2.Dot(Normal, v);

			if ((direction == 1 && val > 0) || (direction == -1 && val < 0))
			{
				return true;
			}

			return false;
		}
		/// <summary>
		/// returns 1 for in order, -1 for out of order, 0 for hasn't crossed.  track direction normal to finishline
		/// </summary>
		public int CrossedFinishLine(Vector2 cartStart, Vector2 cartEnd)
		{
			// Zero-length moves return 0; D is also 0 for paths parallel to the line, and the
			// resulting infinite or NaN scalars fail the range test.
			if (cartStart == cartEnd)
				return 0;

			float D = (cartEnd.Y - cartStart.Y) * (FinishLine[1].X - FinishLine[0].X) - (cartEnd.X - cartStart.X) * (FinishLine[1].Y - FinishLine[0].Y);

			float scalar1 = ((cartEnd.X - cartStart.X) * (FinishLine[0].Y - cartStart.Y) - (cartEnd.Y - cartStart.Y) * (FinishLine[0].X - cartStart.X)) / D;
			float scalar2 = ((FinishLine[1].X - FinishLine[0].X) * (FinishLine[0].Y - cartStart.Y) - (FinishLine[1].Y - FinishLine[0].Y) * (FinishLine[0].X - cartStart.X)) / D;
			
			// scalar1 is the hit's position along the finish line and scalar2 its position along
			// the kart's path, so both must lie within [0,1]. D's sign gives the side: with the
			// vertical line above and a move of (2,0), D = -6, so direction 1 returns 1.
			if (scalar1 >= 0 && scalar1 <= 1 && scalar2 >= 0 && scalar2 <= 1)
			{
				if (direction == 1)
				{
					if (D < 0)
						return 1;
					else
						return -1;
				}
				else
				{
					if (D < 0)
						return -1;
					else
						return 1;
				}
				
			}
			return 0;
		}


		/// <summary>
		/// A Dijkstra-style flood that selects the next cell by scanning the whole grid, so the
		/// cost grows with the square of the cell count. Finish-line cells are fixed at 0 and never
		/// expanded, so costs spread only from the seeded row behind them.
		/// </summary>
		public void BuildDistanceToFinish()
		{
			int x = 0, y = 0;
			float currentMinDist = UnreachableDistance;
			bool[,] Finished = new bool[Width, Height];
			DistanceToFinish = new float[Width, Height];

			for (int i = 0; i < Width; i++)
			{
				for (int j = 0; j < Height; j++)
				{
					DistanceToFinish[i, j] = UnreachableDistance;
					Finished[i, j] = false;
				}
			}

			//INIT PART
			//the funny explanation for direction to make the finish line end in 0 and start in 1. needed for best vector
			Vector2 diagonal = FinishLine[1] - FinishLine[0];
			
			diagonal.Normalize();
			
			Vector2 marchingEnd = FinishLine[1] + diagonal;
			Vector2 marching = FinishLine[0];
			// Example: endpoints (10,4.5) and (10,7.5) stop once marching reaches (10,7.5), so the
			// cells at rows 4, 5 and 6 are marked.
			while (Vector2.Distance(marching, marchingEnd) > 1)
			{
				if (isPassable(marching))
					DistanceToFinish[(int)marching.X, (int)marching.Y] = 0.0f;
				else
					DistanceToFinish[(int)marching.X, (int)marching.Y] = UnreachableDistance;

				Finished[(int)marching.X, (int)marching.Y] = true;

				//do one more square for the next section
				Vector2 tangent = new Vector2(diagonal.Y * -1, diagonal.X);
				// After any flip this tangent points one cell back against the race direction, so
				// the flood grows backwards around the track. The cells just past the line end up
				// with the largest distances.
				if (direction == -1)
					tangent *= -1;

				if (isPassable(marching + tangent))
					DistanceToFinish[(int)(marching.X + tangent.X), (int)(marching.Y + tangent.Y)] = 1;

				marching += diagonal;
			}

			//ALGORITHM
			while (true)
			{

				currentMinDist = UnreachableDistance;

				for (int i = 0; i < Width; i++)
				{
					for (int j = 0; j < Height; j++)
					{
						if (!Finished[i, j] && DistanceToFinish[i, j] < currentMinDist)
						{
							x = i; y = j;
							currentMinDist = DistanceToFinish[i, j];
						}
					}
				}

				// Stops when no unfinished cell has a finite distance left.
				if (currentMinDist == UnreachableDistance)
					break;

				BuildDistanceToFinishAdjacent(ref currentMinDist, ref Finished, x - 1, y);
				BuildDistanceToFinishAdjacent(ref currentMinDist, ref Finished, x + 1, y);
				BuildDistanceToFinishAdjacent(ref currentMinDist, ref Finished, x, y - 1);
				BuildDistanceToFinishAdjacent(ref currentMinDist, ref Finished, x, y + 1);

				Finished[x, y] = true;
			}

			DebugTrackTex = new Texture2D(KartRacingGame.Graphics.GraphicsDevice, Width, Height);
			Color[] coloring = new Color[Width * Height];

			for (int i = 0; i < Width; i++)
			{
				for (int j = 0; j < Height; j++)
				{
					// Debug view: red repeats every 500 distance units, and unreachable cells are
					// white.
					coloring[i + j * Width] = new Color((DistanceToFinish[i, j] % 500f)/ 500f, 0, 0);
					if (DistanceToFinish[i , j ] == UnreachableDistance)
						coloring[i + j * Width] = Color.White;
				}
			}
			

			DebugTrackTex.SetData<Color>(coloring);
			
		}
		private void BuildDistanceToFinishAdjacent(ref float curDist, ref bool[,] finished, int locX, int locY)
		{ 
			//EDGE CASES
			if (locX < 0 || locX > Width - 1 || locY < 0 || locY > Height - 1)
				return;

			if (finished[locX, locY])
				return;

			// Walls and holes are set to the sentinel but not marked finished. The selection scan
			// skips them because their distance never drops below the sentinel.
			if (!isPassable(new Vector2(locX, locY)) || isHole(new Vector2(locX, locY)))
			{
				DistanceToFinish[locX, locY] = UnreachableDistance;
				return;
			}


			//BEHAVIOR
			float newDist = Drag(new Vector2(locX, locY));
			// Step cost is drag squared plus a quarter of the neighbour penalty. Example: drag 1
			// beside one wall gives 1 + 2/4 = 1.5.
			newDist *= newDist;
			
			newDist = curDist + newDist + NeighborPenalty(new Vector2(locX, locY))/4.0f;

			if (newDist < DistanceToFinish[locX, locY])
				DistanceToFinish[locX, locY] = newDist;
		}
		/// <summary>
		/// On each axis side, an adjacent hole adds 16, an adjacent wall adds 2, and a hole two
		/// cells away adds 8, with only the first match per side counting.
		/// </summary>
		private int NeighborPenalty(Vector2 position)
		{

			// isHole clamps off-map positions to the edge cell while isPassable rejects them, so
			// at the border an off-map side counts as a wall unless the edge cell itself is a
			// hole.
			int penalty= 0;

			if (isHole(position + Vector2.UnitX))
				penalty+=(WaterDistancePenalty*2);
			else if (!isPassable(position + Vector2.UnitX))
				penalty += WallDistancePenalty;
			else if (isHole(position + 2* Vector2.UnitX))
				penalty += WaterDistancePenalty;
			

				if (isHole(position - Vector2.UnitX))
					penalty += (WaterDistancePenalty *2);
				else if(!isPassable(position - Vector2.UnitX))
					penalty += WallDistancePenalty;
				else if (isHole(position - 2*Vector2.UnitX))
					penalty += WaterDistancePenalty;
			
			if (isHole(position + Vector2.UnitY))
				penalty += (WaterDistancePenalty *2);
			else if (!isPassable(position + Vector2.UnitY))
				penalty += WallDistancePenalty;
			else if (isHole(position + 2* Vector2.UnitY))
				penalty += WaterDistancePenalty;
			
			if (isHole(position - Vector2.UnitY))
				penalty += (WaterDistancePenalty * 2);
			else if (!isPassable(position - Vector2.UnitY))
				penalty += WallDistancePenalty;
			else if (isHole(position - 2*Vector2.UnitY))
				penalty += WaterDistancePenalty;
			

			return penalty;
		}


		public void BuildAIMap()
		{
			// Sizes and the cache path come from the simulator's CurrentTrack, not from this
			// instance's fields.
			Track Track = Simulator.Get().CurrentTrack;

			string AIFilename = Path.ChangeExtension(Track.XmlFilepath, "kartai");
			// A readable .kartai cache next to the track XML skips the per-cell search; otherwise
			// the result is built and written back to it.
			if (LoadAIData(AIFilename))
				return;


			BestDirectionArray = new Vector2[Track.Width, Track.Height];

			for (int i = 0; i < Track.Width; i++)
			{
				for (int j = 0; j < Track.Height; j++)
                {
                    BuildAIMapAtPosition(ref i, ref j);
					
				}
			}

            SaveAIData(AIFilename);
		}
		/// <summary>
		/// Scores 20-cell look-ahead vectors from the cell centre at angle steps of pi/16 and keeps
		/// the lowest. The sentinel is below Single.MaxValue, so the first sample always wins when
		/// every score ties, giving +X.
		/// </summary>
		private void BuildAIMapAtPosition(ref int Xpos, ref int Ypos)
		{
			Vector2 Vec = Vector2.UnitX * LookAheadForBestVector;
			Vector2 BestVec = Vector2.UnitX;
			float BestVal = Single.MaxValue;

			for (float i = 0; i < 2 * Math.PI; i += MathHelper.Pi / 16f)
			{
				float Val = 0f;

				Vector2 CellCenter = new Vector2(Xpos + 0.5f, Ypos + 0.5f);

				Val = WorkAtVector(ref CellCenter, ref Vec);
				if (Val < BestVal)
				{
					BestVec = Vec;
					BestVal = Val;
				}

				//rotate the vector by an amount
				Vec = Vector2.UnitX * LookAheadForBestVector;
				// A plain rotation by i. The vector scored on the next pass is the one rotated by
				// the previous i, so angle 0 is scored twice and the last step before 2*pi is never
				// scored.
				float c = (float)Math.Cos(i);
				float s = (float)Math.Sin(i);

				float newVecX = Vec.X * c - Vec.Y * s;
				float newVecY = Vec.X * s + Vec.Y * c;
				Vec.X = newVecX;
				Vec.Y = newVecY;
			}
			


			BestVec.Normalize();
			BestDirectionArray[Xpos, Ypos] = BestVec;
		}

		/// <summary>
		/// Returns the start point, the points where the segment pos to pos + vec crosses
		/// horizontal and vertical grid lines, and the end point. They are kept ordered along X in
		/// the direction of travel, so consecutive pairs bound runs through single cells.
		/// </summary>
		private void FindIntercepts(ref Vector2 pos, ref Vector2 vec, out List<Vector2> intercepts)
		{
			intercepts = new List<Vector2>();
			intercepts.Add(pos);

			Vector2 startBlock = Vector2.Zero;
			startBlock.X = pos.X - .5f;
			startBlock.Y = pos.Y - .5f;

			// y-intercept of the line y = (vec.Y / vec.X) x + M.
			float M = pos.Y - vec.Y * pos.X / vec.X;

			float a = 0;

			int max = (int)Math.Floor(Math.Abs(vec.Y)) + 1;
			for (int i = 1; i < max; i++)
			{
				a = startBlock.Y + (vec.Y / Math.Abs(vec.Y)) * i;

				float X = ((a - M) * vec.X) / vec.Y;
				
				intercepts.Add(new Vector2(X, a));
			}
			max = (int)Math.Floor(Math.Abs(vec.X)) + 1;
			for (int i = 1; i < max; i++)
			{
				a = startBlock.X + (vec.X / Math.Abs(vec.X)) * i;

				float Y = (a * vec.Y) / vec.X + M;

				Vector2 inter = new Vector2(a, Y);

				// Vertical-line crossings go in before the first point lying further along X.
				// Vector2.Zero marks that an insert happened, so the point is not also appended.
				if (!intercepts.Contains(inter))
				{
					for (int j = 0; j < intercepts.Count; j++)
					{
						if ((intercepts[j].X > inter.X && vec.X > 0) || (intercepts[j].X < inter.X && vec.X < 0))
						{
							intercepts.Insert(j, inter);
							inter = Vector2.Zero;
							break;
						}
					}

					if (inter != Vector2.Zero)
						intercepts.Add(inter);

				}
			}


			Vector2 last = pos + vec;
			if(!intercepts.Contains(last))
				intercepts.Add(last);
		}
		/// <summary>
		/// Lower scores are better. The score is the average distance-to-finish along the vector,
		/// weighted by segment length, plus a crossing bonus or penalty of one sentinel.
		/// </summary>
		private float WorkAtVector(ref Vector2 pos, ref Vector2 vec)
		{
			if (DistanceToFinish[(int)pos.X, (int)pos.Y] == UnreachableDistance)
				return UnreachableDistance;

			float penelty = 0.0f;

			List<Vector2> intercepts;
			FindIntercepts(ref pos,ref vec, out intercepts);
			
			
			
			//first find if we did it right
			Vector2 vecSlightlyBigger = vec * 1.1f;
			// Testing 1.1 times the vector also counts a line just beyond the look-ahead. A
			// backward crossing adds a full sentinel penalty, and a forward one subtracts a full
			// sentinel.
			if (CrossedFinishLine(pos, pos + vecSlightlyBigger) == -1)
			{
				penelty = UnreachableDistance;
			}
			else if (CrossedFinishLine(pos, pos + vecSlightlyBigger) == 1)
			{
				penelty = -UnreachableDistance;
			}

			Vector2 tempVec;
			float gotMinVal = 0.0f;
			float distanceToFinish =0.0f;
			float Length=0.0f;
			bool finished = false;
			Vector2 first;

			first = intercepts[0];

			float distSoFar=0;
			for (int i = 1; i < intercepts.Count; i++)
			{
				// A segment's midpoint lies inside a single cell, and that cell's distance is
				// charged for the segment's length.
				tempVec = (intercepts[i] + first) / 2;
				tempVec.X = Math.Max(Math.Min(tempVec.X, Width - 1), 0);
				tempVec.Y = Math.Max(Math.Min(tempVec.Y, Height - 1), 0);

				Length = Vector2.Distance(intercepts[i], first);
				
				distanceToFinish =DistanceToFinish[(int)(tempVec).X, (int)(tempVec).Y];
				#region Other part of tracing vector
				if (distanceToFinish == UnreachableDistance)
				{
					// Reaching a wall before any finish cell cancels the forward bonus. Reaching
					// one after finish cells when no crossing was detected adds the full penalty.
					if (!finished && penelty == -UnreachableDistance)
						penelty += UnreachableDistance;

					else if (finished && penelty == 0)
						penelty = UnreachableDistance;

					//cant trust this vector if it's shorter than a vector we already have cleared
					if (distSoFar == 0)
					{
						gotMinVal = UnreachableDistance;
						break;
					}
					else
					{
						// Scales the partial sum up to the full look-ahead length. Example: 40
						// gathered over 5 units becomes 40 * 20 / 5 = 160.
						gotMinVal = gotMinVal * LookAheadForBestVector / distSoFar;
						break;
					}
				}
				#endregion

				if (distanceToFinish == 0)
				{
					finished = true;
				}
				//find the max only once by having it only trigger over a finish line and only once.
				else if (finished && penelty == -UnreachableDistance)
				{
					// After a forward crossing, cells past the line hold near-maximal distances,
					// so subtracting the maximum makes them cheap.
					distanceToFinish -= MaxDistanceToFinish;
				}

				// Example: a 0.5-unit segment through a cell at distance 100 adds 100 * 0.5 / 20 =
				// 2.5.
				gotMinVal += distanceToFinish *Length/ LookAheadForBestVector;
				distSoFar += Length;

				first = intercepts[i];
				
			}
				


			//finished unreachable and not passed finish line
			if (penelty < 0 && !finished)
				penelty = 0;


			// A zero sum is treated as unusable and scores as unreachable.
			if (gotMinVal == 0)
				return UnreachableDistance;

			return gotMinVal + penelty;
		}

        /// <summary>
        /// The file layout is width, height, then for each cell in x-major order: its x, its y, and
        /// two floats. If any stored index is out of order, or the file is cut short, the load is
        /// rejected and the map is rebuilt.
        /// </summary>
        private bool LoadAIData(string filename)
        {
            if (!File.Exists(filename))
                return false;

            FileStream stream = new FileStream(filename, FileMode.Open);
            BinaryReader reader = new BinaryReader(stream);
            try
            {
                int width = reader.ReadInt32();
                int height = reader.ReadInt32();

                // Dimensions come from the file itself. On rejection, BuildAIMap allocates a fresh
                // array.
                BestDirectionArray = new Vector2[width, height];
                int index1 = 0;
                int index2 = 0;

                for (int i = 0; i < BestDirectionArray.GetLength(0); i++)
                {
                    for (int j = 0; j < BestDirectionArray.GetLength(1); j++)
                    {
                        index1 = reader.ReadInt32();
                        index2 = reader.ReadInt32();

                        if (index1 != i || index2 != j)
                        {
                            return false;
                        }

                        BestDirectionArray[i, j].X = reader.ReadSingle();
                        BestDirectionArray[i, j].Y = reader.ReadSingle();
                    }
                }
            }
            catch (EndOfStreamException)
            {
                // A file cut short is rejected too, so the map is rebuilt.
                return false;
            }
            finally
            {
                reader.Close();
                stream.Close();
            }

            return true;
        }
        private void SaveAIData(string filename)
        {
            
            // FileMode.Create replaces any existing cache. The write order matches what LoadAIData
            // checks, cell by cell in x-major order.
            FileStream stream = new FileStream(filename, FileMode.Create);
            BinaryWriter writer = new BinaryWriter(stream);
            try
            {
                writer.Write(BestDirectionArray.GetLength(0));
                writer.Write(BestDirectionArray.GetLength(1));
                for (int i = 0; i < BestDirectionArray.GetLength(0); i++)
                {
                    for (int j = 0; j < BestDirectionArray.GetLength(1); j++)
                    {
                        writer.Write(i);
                        writer.Write(j);

                        writer.Write(BestDirectionArray[i, j].X);
                        writer.Write(BestDirectionArray[i, j].Y);
                    }
                }
            }
            finally
            {
                writer.Close();
                stream.Close();
            }
        }
	}
}
