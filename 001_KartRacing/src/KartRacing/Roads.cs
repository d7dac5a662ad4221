/*
 * Holds per-surface road properties and the track types that group them, read from and written to
 * XML under Content/TrackTypes with XmlSerializer. A track loader reads a type by name and matches
 * each road's colour against the track bitmap's palette.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using System.IO;
using System.Xml.Serialization;

namespace KartRacing
{
	public class Road
	{
		public string Name;
		public float Friction;
		public float Drag;
		/// <summary>
		/// Compared by exact equality with the track bitmap's palette colours; when several roads
		/// share a colour, the last one in RoadTypes wins.
		/// </summary>
		public Color mspaint_color;
		public string sfx_skidding;
		public string fx_skidding;
		public string sfx_driving;
		public string fx_driving;
		public bool Impassible;
		public bool Hole;

	}
	public class TrackType
	{
		public string Name;
		public string SkyFilename;
		public string TilesetFilename;
		public List<Road> RoadTypes;

		public TrackType()
		{
			RoadTypes = new List<Road>();
		}
		public static TrackType ReadXML(string tracktype)
		{
			string path = Path.Combine("Content/TrackTypes", tracktype);
			path = Path.ChangeExtension(path, "xml");

			// If the file is missing, tarmac.xml is read instead, but Name below is still set to
			// the requested name.
			if (!File.Exists(path)) 
				path = Path.Combine("Content/TrackTypes", "tarmac.xml");

			XmlSerializer deserializer = new XmlSerializer(typeof(TrackType));
			TrackType loadFile;
			
		
			TextReader textReader = new StreamReader(path);
			loadFile = (TrackType)deserializer.Deserialize(textReader);
			textReader.Close();

			loadFile.Name = tracktype;
			return loadFile;
		}
		public void SaveXML( string tracktype)
		{
			this.Name = tracktype;

			//testtrack is for default data!
			Road test = new Road();
			// Each call appends this default road to RoadTypes before writing, so the saved list
			// always ends with it.
			test.Name = "testtrack";
			test.Friction = 1.000000000f;
			test.Hole = false;
			test.Impassible = false;
			test.sfx_driving = "none";
			test.sfx_skidding = "none";
			test.mspaint_color = Color.White;
			RoadTypes.Add(test);

			


			string path = Path.Combine("Content/TrackTypes", tracktype);
			path = Path.ChangeExtension(path, "xml");
			
			XmlSerializer serializer = new XmlSerializer(typeof(TrackType));
			TextWriter textWriter = new StreamWriter(path);
			serializer.Serialize(textWriter, this);
			textWriter.Close();
		}
	}
}
