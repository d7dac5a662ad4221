/*
 * Turns a level XML file into arguments for an external tiling tool. It reads the level's layout
 * image, optional high-res image and track type name. From the track type XML under ../TrackTypes/
 * it reads a tileset path. It checks that the layout, type and tileset files exist, then runs
 * bin/BitmapToTiles.exe and echoes its captured output.
 */
using System;
using System.Xml;
using System.IO;
using System.Diagnostics;
namespace TrackToTiles {
	class TrackToTiles {
		/// <summary>
		/// Filled by GetTrackParams; Valid becomes true only once the layout, type and tileset
		/// files have all been found, while HighResFilename is never checked and may stay null.
		/// </summary>
		struct TrackParams {
			public String LayoutFilename;
			public String TypeFilename;
			public String HighResFilename;
			public String TilesetFilename;
			public bool Valid;
		}
        private static void Main(string[] args)
        {
			if (args.Length != 1)
			{
				PrintUsage();
				return;
			}
			String levelFile = args[0];
			if (File.Exists(levelFile) == false)
			{
				PrintUsage();
				return;
			}
			// An invalid result has already printed its own error, so Main just exits without
			// printing usage.
			TrackParams trackParams = GetTrackParams(levelFile);
			if (trackParams.Valid == false) {
				return;
			}
			LaunchBitmapToTile(trackParams);
        }

        private static void PrintUsage()
        {
            Console.WriteLine("--------------------");
            Console.WriteLine("TRACKTOTILES USAGE");
            Console.WriteLine("--------------------");
            Console.WriteLine();
            Console.WriteLine("TrackToTiles [level]");
            Console.WriteLine();
            Console.WriteLine("level     -   filename of the xml file defining a level");
            Console.WriteLine();
        }

		private static TrackParams GetTrackParams(String trackFilename) {
			TrackParams trackParams = new TrackParams();
			trackParams.Valid = false;
			XmlTextReader trackReader = new XmlTextReader(trackFilename);
			// With no resolver, external DTDs and entities referenced by the XML are not fetched.
			trackReader.XmlResolver = null;
			// If an element appears more than once, the last occurrence overwrites earlier values;
			// an element without the expected attribute leaves its field null.
			while(trackReader.Read()) {
				if (trackReader.NodeType == XmlNodeType.Element) {
					if (trackReader.Name == "trackimage") {
						if (trackReader.MoveToAttribute("filename")) {
							trackParams.LayoutFilename = trackReader.Value;
						}
					}
					else if (trackReader.Name == "highresimage") {
						if (trackReader.MoveToAttribute("filename")) {
							trackParams.HighResFilename = trackReader.Value;
						}
					}
					else if (trackReader.Name == "tracktype") {
						if (trackReader.MoveToAttribute("name")) {
							// For example, a tracktype named "desert" maps to
							// "../TrackTypes/desert.xml", relative to the working directory.
							trackParams.TypeFilename = "../TrackTypes/" + trackReader.Value + ".xml";
						}
					}
				}
			}
			// File.Exists returns false for a null path, so a missing trackimage element also
			// lands here.
			if (File.Exists(trackParams.LayoutFilename) == false)
			{
				Console.WriteLine("ERROR: invalid trackimage provided");
				trackReader.Close();
				return trackParams;
			}
			if (File.Exists(trackParams.TypeFilename) == false)
			{
				Console.WriteLine("ERROR: invalid tracktype provided");
				trackReader.Close();
				return trackParams;
			}
			trackReader.Close();
			trackReader = new XmlTextReader(trackParams.TypeFilename);
			trackReader.XmlResolver = null;
			while (trackReader.Read()) {
				if (trackReader.NodeType == XmlNodeType.Element) {
					if (trackReader.Name == "TilesetFilename") {
						// ReadElementContentAsString moves the reader past the element; a value of
						// "grass.png" becomes "../TrackTypes/grass.png".
						trackParams.TilesetFilename = "../TrackTypes/" + trackReader.ReadElementContentAsString();
					}
				}
			}
			if (File.Exists(trackParams.TilesetFilename) == false)
			{
				Console.WriteLine("ERROR: invalid tileset provided");
				trackReader.Close();
				return trackParams;
			}
			trackReader.Close();
			trackParams.Valid = true;
			return trackParams;
		}

		private static String QuoteArgument(String value) {
			// A missing value becomes an empty token, so the three positions are still joined by
			// spaces.
			if (String.IsNullOrEmpty(value)) {
				return "";
			}
			return "\"" + value + "\"";
		}

		private static void LaunchBitmapToTile(TrackParams track) {
			String strCmdText;
			strCmdText = QuoteArgument(track.LayoutFilename) + " " + QuoteArgument(track.TilesetFilename) + " " + QuoteArgument(track.HighResFilename);

			Process p = new Process();
			p.StartInfo.UseShellExecute = false;
			p.StartInfo.RedirectStandardOutput = true;
			p.StartInfo.Arguments = strCmdText;
			p.StartInfo.FileName = Path.GetFullPath("bin/BitmapToTiles.exe");
			p.StartInfo.CreateNoWindow = true;

			p.Start();
			// Standard output is read to the end before WaitForExit, so a full pipe buffer cannot
			// block the child while this process waits.
			String output = p.StandardOutput.ReadToEnd();

			p.WaitForExit();

			Console.Write(output);
		}
    }
}
