/*
 * A singleton that holds the race state and advances it one frame at a time. Things never enter or
 * leave ThingList directly during a frame. Instead they are queued in ThingsToAddList and
 * ThingsToDeleteList and applied at the start of the next Update. After that, every thing updates,
 * every kart resolves and then commits, and ranks are recomputed. Initialize must run before
 * Update, SetupRacers and LoadMap, because it creates the lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.IO;

namespace KartRacing
{
    class Simulator
    {
        public static int MaxPlayers = 4;
        public int NumPlayers = 1;
        public int NumDrawablePlayers = 1;
        public static string MapFolder = "Content/Tracks/";

        public List<Kart> KartList;
        public List<BaseThing> ThingList;
        public List<BaseThing> ThingsToDeleteList;
        public List<BaseThing> ThingsToAddList;
        public Track CurrentTrack;
        public string[] TrackList;
        public string[] TrackNames;
        public Kart MainAIKart;
        public float RaceElapsed;
        public Circuit CurrentCircuit;

        static Simulator me = null;
        public static Simulator Get()
        {
            if (me == null)
            {
                me = new Simulator();
            }
            return me;
        }

        /// <summary>
        /// Reads MaxPlayers first so that it becomes the default player count. GetInt with a
        /// default also stores that value in the data collector, and at most 4 players are drawn.
        /// This method uses the instance field directly, so Get must have been called before it.
        /// </summary>
        public static void InitData(TalmeLix.DataCollector dC)
        {
            MaxPlayers = dC.GetInt("MaxPlayers", MaxPlayers);
            me.NumPlayers = dC.GetInt("NumberOfPlayers", MaxPlayers);
            me.NumDrawablePlayers = Math.Min(4, me.NumPlayers);
        }
        public void Initialize()
        {
            KartList = new List<Kart>();
            ThingList = new List<BaseThing>();
            ThingsToDeleteList = new List<BaseThing>();
            ThingsToAddList = new List<BaseThing>();

            ListTracks(ref TrackList, ref TrackNames);

            CurrentCircuit = new Circuit();
        }
        public void Update()
        {
            // Applying last frame's queued additions and removals before anything updates means a
            // thing queued for deletion gets no further Update.
            for (int i = 0; i < ThingsToAddList.Count; ++i)
            {
                ThingList.Add(ThingsToAddList[i]);
            }
            ThingsToAddList.Clear();

            for (int i = 0; i < ThingsToDeleteList.Count; ++i)
            {
                ThingList.Remove(ThingsToDeleteList[i]);
            }
            ThingsToDeleteList.Clear();

            for (int i = 0; i < ThingList.Count; ++i)
            {
                ThingList[i].Update();
            }

            // Resolve and Commit are separate passes, so no kart commits until every kart has
            // resolved.
            foreach (Kart kart in KartList)
            {
                kart.Resolve();
            }

            foreach (Kart kart in KartList)
            {
                kart.Commit();
            }

            UpdateRanks();

            RaceElapsed += (float)KartRacingGame.Time.ElapsedGameTime.TotalSeconds;
        }

        /// <summary>
        /// Track.LoadInfo gets the full path before the folder part is stripped. For example,
        /// "Content/Tracks/oval.xml" yields its track name and is then stored as "oval.xml"; both
        /// arrays share indexes.
        /// </summary>
        public void ListTracks(ref string[] fileNames, ref string[] trackNames)
        {
            fileNames = Directory.GetFiles(MapFolder, "*.xml");
            trackNames = new string[fileNames.Length];

            for (int i = 0; i < fileNames.Count<string>(); ++i)
            {
                trackNames[i] = Track.LoadInfo( fileNames[i] );
                fileNames[i] = fileNames[i].Substring(fileNames[i].LastIndexOf('/') + 1);
            }
        }

        /// <summary>
        /// Queues every thing whose Type is not "Kart" and removes it at once, leaving only karts
        /// in ThingList. Any deletions already pending are removed and cleared as well.
        /// </summary>
        public void ResetThings()
        {
            for (int i = 0; i < ThingList.Count; ++i)
            {
                string type = ThingList[i].Type;
                if (type != "Kart")
                {
                    ThingsToDeleteList.Add(ThingList[i]);
                }
            }
            foreach (BaseThing thing in ThingsToDeleteList)
            {
                ThingList.Remove(thing);
            }
            ThingsToDeleteList.Clear();
        }
        /// <summary>
        /// Player settings are read from the keys "Player1" to "PlayerN". Human karts get control
        /// indexes counted among humans only, so with Player1 Computer and Player2 Human, the human
        /// uses index 0. Any other setting yields an AI kart without parameters.
        /// </summary>
        public void SetupRacers()
        {
            KartList.Clear();
            ThingList.Clear();

            int id = 0;
            for (int i = 0; i < NumPlayers; ++i)
            {
                Kart aKart;
                string player = TalmeLix.DataCollector.Get().GetString("Player" + (i+1).ToString());

                if (player == "Human")
                {
                    aKart = new Kart();
                    aKart.ControlIndex = id;
                    id++;
                }
                else if (player == "Computer")
                {
                    aKart = new AIKart();
                    ((AIKart)aKart).SetAIParams(i - NumPlayers);
                }
                else
                {
                    aKart = new AIKart();
                }

                KartList.Add(aKart);
                ThingList.Add(aKart);
            }
        }
        public void LoadMap(string filename)
        {
            CurrentTrack = new Track();
            CurrentTrack.Load(filename);

            // Sorts kart indexes by CircuitPoints, highest first, by inserting into arrays preset
            // to -1; rearrange then maps each kart to its grid slot. With points 5, 9 and 2, ids
            // becomes [1, 0, 2], so kart 1 starts in slot 0. Ties keep the earlier kart ahead.
            int[] points = new int[NumPlayers];
            int[] ids = new int[NumPlayers];
            int[] rearrange = new int[NumPlayers];
            for (int i = 0; i < NumPlayers; ++i)
            {
                ids[i] = -1;
                points[i] = -1;
                rearrange[i] = -1;
            }
            for (int i = 0; i < Simulator.Get().KartList.Count; ++i)
            {
                Kart k = Simulator.Get().KartList[i];
                for (int j = 0; j < NumPlayers; ++j)
                {
                    if (k.CircuitPoints > points[j])
                    {
                        for (int l = NumPlayers - 1; l > j; --l)
                        {
                            points[l] = points[l - 1];
                            ids[l] = ids[l - 1];
                        }
                        points[j] = k.CircuitPoints;
                        ids[j] = i;
                        break;
                    }
                }
            }
            for (int i = 0; i < KartList.Count; ++i)
            {
                rearrange[ids[i]] = i;
            }
            for (int i = 0; i < KartList.Count; ++i)
            {
                KartList[i].Position = CurrentTrack.GetStartingPos(rearrange[i]);
                KartList[i].Rotation = CurrentTrack.GetStartingRotation(rearrange[i]);
                KartList[i].VisualRotation = KartList[i].Rotation;
                KartList[i].InitPositionBuffer();
                KartList[i].Trailer.SetStartingPos(KartList[i]);
                KartList[i].InitMapData();
            }
            RenderBridge.Get().LoadMap();
        }
        /// <summary>
        /// A repeated selection: each pass picks the unranked kart with the highest lap, breaking
        /// ties by the smallest distance to finish, so N karts take N passes. A kart that has
        /// finished racing keeps the rank it already had.
        /// </summary>
        public void UpdateRanks()
        {
            int greatestLap;
            float lowestDistance;

            List<Kart> KartsRanked = new List<Kart>();
            Kart bestKart = null;
            while (KartsRanked.Count != KartList.Count)
            {
                greatestLap = -99;
                lowestDistance = Track.UnreachableDistance;

                float distance;
                foreach (Kart k in KartList)
                {
                    if (!KartsRanked.Contains(k))
                    {
                        distance = k.GetDistanceToFinish();
                        // Zero distance past the finish line is treated as far away rather than as
                        // the leader.
                        if (distance == 0 && Simulator.Get().CurrentTrack.PassedFinishLine(k.Position))
                        {
                            distance = 999; // Should be a large amount greater than any distance.
                        }

                        if (k.Lap > greatestLap ||
                            (k.Lap == greatestLap && distance < lowestDistance))
                        {
                            bestKart = k;
                            greatestLap = k.Lap;
                            lowestDistance = distance;
                        }
                    }
                }
                KartsRanked.Add(bestKart);
                if (!bestKart.IsFinishedRacing)
                {
                    bestKart.Rank = KartsRanked.Count;
                }
            }
        }
        /// <summary>
        /// A fixed value that does not depend on karts or track.
        /// </summary>
        public float GetTopSpeed()
        {
            return 20;
        }

    }
}
