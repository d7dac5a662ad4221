/*
 * Reads Content/Circuit.xml and walks through the tracks of one chosen circuit. In that file, each
 * circuit element names a circuit and lists track elements with filename attributes. Load fills
 * the private track list for a circuit name and rewinds the position to zero. currentTrack reads
 * the track at that position, while nextTrack advances the position first. Circuits is a separate
 * static pass over the same file that collects every circuit name in document order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;

namespace KartRacing
{
    class Circuit
    {
        static string CircuitFilename = "Content/Circuit.xml";

        /// <summary>
        /// Track filenames of the loaded circuit, in file order; only Load rewrites this list.
        /// </summary>
        private List<string> TrackList = new List<string>();
        /// <summary>
        /// Index into TrackList. Only Load resets it, so nextTrack can push it past the end.
        /// </summary>
        private int currentTrackIter;
        /// <summary>
        /// Returns an empty string once the index is past the last track, so callers test for ""
        /// instead of catching an index error.
        /// </summary>
        public string currentTrack
        {
            get 
            {
                if (currentTrackIter < TrackList.Count)
                {
                    return TrackList[currentTrackIter];
                }
                else
                {
                    return ""; // No more tracks!
                }
            }
        }
        /// <summary>
        /// Advances before reading. After Load with tracks [A, B], the first call returns B and the
        /// second returns "" with the index at 2. A fresh Load is needed to start over.
        /// </summary>
        public string nextTrack
        {
            get
            {
                currentTrackIter++;
                if (currentTrackIter < TrackList.Count)
                {
                    return TrackList[currentTrackIter];
                }
                else
                {
                    return ""; // No more tracks!
                }
            }
        }

        /// <summary>
        /// Returns false without touching the current list when the file is missing. Otherwise it
        /// clears and rewinds, then collects track filenames from the first circuit whose name
        /// matches, stopping at that circuit's end tag. It also returns true when no circuit
        /// matched, leaving the list empty.
        /// </summary>
        public bool Load(string circuitname)
        {
            if (!File.Exists(CircuitFilename))
            {
                return false;
            }

            TrackList.Clear();
            currentTrackIter = 0;

            string intext;
            XmlTextReader reader = new XmlTextReader(CircuitFilename);
            // Stops the reader from fetching external resources referenced by the document.
            reader.XmlResolver = null;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    intext = reader.Name;
                    switch (intext)
                    {
                    case "circuit":
                        reader.MoveToAttribute("name");
                        if (reader.Value == circuitname)
                        {
                            // This inner loop shares the outer reader, so it consumes the matching
                            // circuit's children. Only track elements are used; other elements are
                            // skipped.
                            while (reader.Read())
                            {
                                if (reader.NodeType == XmlNodeType.Element)
                                {
                                    intext = reader.Name;
                                    switch (intext)
                                    {
                                    case "track":
                                        reader.MoveToAttribute("filename");
                                        TrackList.Add(reader.Value);
                                        break;
                                    }
                                }
                                else if (reader.NodeType == XmlNodeType.EndElement)
                                {
                                    intext = reader.Name;
                                    switch (intext)
                                    {
                                    case "circuit":
                                        reader.Close();
                                        return true;
                                    }
                                }
                            }
                        }
                        break;
                    }
                }
            }
            reader.Close();

            return true;
        }

        /// <summary>
        /// Re-reads the whole file on every access and returns a new list, which is empty when the
        /// file is missing.
        /// </summary>
        public static List<string> Circuits
        {
            get
            {
                List<string> Circuits = new List<string>();

                if (!File.Exists(CircuitFilename))
                {
                    return Circuits;
                }

                string intext;
                XmlTextReader reader = new XmlTextReader(CircuitFilename);
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        intext = reader.Name;
                        switch (intext)
                        {
                        case "circuit":
                            reader.MoveToAttribute("name");
                            Circuits.Add(reader.Value);
                            break;
                        }
                    }
                }
                reader.Close();

                return Circuits;
            }
        }

    }
}
