/*
 * Runs the game's top-level flow as one shared state machine. Initialize loads the menus and fills
 * the map and circuit menus. After that, Update runs once per frame to advance whichever of the
 * eight States is current, and Draw picks the render call that matches it. A chosen MenuItem
 * carries paired Actions and Datas, which HandleMenuResults runs in order to store settings in
 * DataCollector, switch menus or change State. A race moves through LOADING, RACE_BEGINNING,
 * PLAYING, RACE_FINISHED and LEADERBOARD, then loads the next circuit track, goes to AWARDCEREMONY
 * or returns to MAIN_MENU, with StateChangeCountdown as one timer shared by the timed states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TalmeLix;

namespace KartRacing
{
    public class StateManager
    {
        private static StateManager me;
        /// <summary>
        /// The first call creates the instance and every later call returns that same object.
        /// </summary>
        public static StateManager Get()
        {
            if (me == null)
            {
                me = new StateManager();
            }
            return me;
        }

        /// <summary>
        /// Update and Draw each branch on this value, and exactly one branch runs per call.
        /// </summary>
        public enum States { PLAYING, MAIN_MENU, LOADING, PAUSED, RACE_BEGINNING, RACE_FINISHED, LEADERBOARD, AWARDCEREMONY  };
        public States State;

		public Menu CurrentMenu;

        /// <summary>
        /// Seconds left in the current timed phase. RACE_BEGINNING, RACE_FINISHED, LEADERBOARD and
        /// AWARDCEREMONY subtract frame time from it. Each transition sets it back to 5 (1 for the
        /// award ceremony) so the next phase starts fresh.
        /// </summary>
        public float StateChangeCountdown = 5.0f;
        /// <summary>
        /// Must run before Update. It loads menu content and MainMenu.xml, makes MainMenu current,
        /// and appends generated entries to MapMenu and CircuitMenu, whose GetMenu results are used
        /// without a null check.
        /// </summary>
        public void Initialize()
        {
            State = States.MAIN_MENU;
            MenuManager.Get().LoadContent(KartRacingGame.ContentMan, KartRacingGame.Graphics.GraphicsDevice);
            MenuManager.Get().SetPreferredViewport(RenderBridge.LowResWidth, RenderBridge.LowResHeight);
            MenuManager.Get().LoadMenus("Content\\Menu\\MainMenu.xml");

            CurrentMenu = MenuManager.Get().GetMenu("MainMenu");

            // TrackList and TrackNames are read with the same index x, so TrackNames needs at
            // least as many entries as TrackList.
            string[] maps = Simulator.Get().TrackList;
            int x=0;
            while (x < maps.Count())
            {
                // The item runs two actions in order. SetString stores CurrentMap from the data
                // "CurrentMap:" plus the track, then NewGame reads that setting, so the map is set
                // before the game starts.
                MenuItem map = new MenuItem(Simulator.Get().TrackNames[x], "SetString", "CurrentMap:" + maps[x]);
                // SelectY is the item's row in selection order; after the loop the Back item takes
                // the next row, x.
                map.SelectY = x;
                map.Actions.Add("NewGame");
                map.Datas.Add("");
                MenuManager.Get().GetMenu("MapMenu").AddItem(map);
                x++;    
            }
            MenuItem item1 = new MenuItem("Back", "Break", "");
            item1.SelectY = x;
            MenuManager.Get().GetMenu("MapMenu").AddItem(item1);
            // Both generated menus get the same -1/-2 sentinel rectangle before AutoSize is called
            // on them.
            MenuManager.Get().GetMenu("MapMenu").MenuRect.Width = -1;
            MenuManager.Get().GetMenu("MapMenu").MenuRect.Height = -1;
            MenuManager.Get().GetMenu("MapMenu").MenuRect.X = -2;
            MenuManager.Get().GetMenu("MapMenu").MenuRect.Y = -2;
            MenuManager.Get().GetMenu("MapMenu").AutoSize();


            // Circuit entries mirror the map entries but set CurrentCircuit, which NewGame loads
            // when the CircuitRace flag is on.
            List<string> circs = Circuit.Circuits;
            for(int i = 0;i < circs.Count;i++)
            {
                MenuItem item = new MenuItem(circs[i], "SetString", "CurrentCircuit:" + circs[i]);
                item.SelectY = i; 
                item.Actions.Add("NewGame");
                item.Datas.Add("");
                
                MenuManager.Get().GetMenu("CircuitMenu").AddItem(item);
            }
            item1 = new MenuItem("Back", "Break", "");
            item1.SelectY = circs.Count;
            MenuManager.Get().GetMenu("CircuitMenu").AddItem(item1);
            MenuManager.Get().GetMenu("CircuitMenu").MenuRect.Width = -1;
            MenuManager.Get().GetMenu("CircuitMenu").MenuRect.Height = -1;
            MenuManager.Get().GetMenu("CircuitMenu").MenuRect.X = -2;
            MenuManager.Get().GetMenu("CircuitMenu").MenuRect.Y = -2;
            MenuManager.Get().GetMenu("CircuitMenu").AutoSize();
        }

        /// <summary>
        /// Pad state kept between frames for the leaderboard's TalmeLix.Utilities button checks; it
        /// is passed by ref so those calls can update it.
        /// </summary>
        private TalmeLix.Utilities.PadState PrevState;
      
        /// <summary>
        /// A state change made in one branch takes effect on the next call. The sound manager is
        /// updated at the end whatever the state.
        /// </summary>
        public void Update()
        {
            if (State == States.MAIN_MENU)
            {
                // Returns the chosen item, or null when nothing was picked this frame.
                MenuItem response = CurrentMenu.Update(KartRacingGame.Time);

                if (response != null)
                {
                    HandleMenuResults(response, KartRacingGame.Time);
                }
            }
            else if (State == States.PLAYING)
            {
                // Start on any of the four pads, or Escape, pauses the game. There is no early
                // return, so the simulator still updates on this frame.
                if (GamePad.GetState(PlayerIndex.One).Buttons.Start == ButtonState.Pressed ||
                    GamePad.GetState(PlayerIndex.Two).Buttons.Start == ButtonState.Pressed ||
                    GamePad.GetState(PlayerIndex.Three).Buttons.Start == ButtonState.Pressed ||
                    GamePad.GetState(PlayerIndex.Four).Buttons.Start == ButtonState.Pressed ||
                    Keyboard.GetState().IsKeyDown(Keys.Escape))
                {
                    TalmeLix.SoundManager.Get().PlaySound("doubleblip");
                    State = States.PAUSED;
                }

                Simulator.Get().Update();
                // stillRacing starts true and any unfinished kart clears it, so it stays true only
                // when every kart has finished or the list is empty.
                bool stillRacing = true;
                foreach (Kart k in Simulator.Get().KartList)
                {
                    if (!k.IsFinishedRacing)
                    {
                        stillRacing = false;
                    }
                }
                if (stillRacing)
                {
                    State = StateManager.States.RACE_FINISHED;
                    TalmeLix.SoundManager.Get().PlayMusic("Opus22");

                }
            }
            else if (State == States.RACE_BEGINNING)
            {
                // Counts down the pre-race period, 5 seconds from the initial value; racing begins
                // once it drops below zero.
                StateChangeCountdown -= (float)KartRacingGame.Time.ElapsedGameTime.TotalSeconds;
                if (StateChangeCountdown < 0.0f)
                {
                    State = States.PLAYING;
                    StateChangeCountdown = 5.0f;
                    // The race clock restarts at 0 and each kart records that 0 as a LapTimes
                    // entry when the race begins.
                    Simulator.Get().RaceElapsed = 0;
                    foreach (Kart k in Simulator.Get().KartList)
                    {
                        k.LapTimes.Add(Simulator.Get().RaceElapsed);
                    }
                }
            }
            else if (State == States.RACE_FINISHED)
            {
                StateChangeCountdown -= (float)KartRacingGame.Time.ElapsedGameTime.TotalSeconds;
                if (StateChangeCountdown < 0.0f)
                {
                    foreach (Kart k in Simulator.Get().KartList)
                    {
                        // Points by rank: rank 1 gets 3, rank 2 gets 2, rank 3 gets 1, and
                        // Math.Max gives rank 4 or lower 0.
                        k.CircuitPoints += Math.Max(0, 4 - k.Rank);
                    }

                    int yOffset = 30, playerXOffset = 100, pointXOffset = 200;

                    Simulator.Get().ResetThings();

                    
                    // The leaderboard is rebuilt on every finish. Item 0 is taken before Clear so
                    // it survives as the header, then one row per player is added.
                    CurrentMenu = MenuManager.Get().GetMenu("LeaderboardMenu");
                    MenuItem header = CurrentMenu.GetItem(0);
                    CurrentMenu.Clear();

                    header.Y = -1;
                    header.X = -2;
                    CurrentMenu.AddItem(header);
                    // LapTimes[NumLaps] is read as each kart's race time; with the start entry at
                    // index 0, that is the entry NumLaps places after it.
                    int lastLap = Simulator.Get().CurrentTrack.NumLaps;
                    float time = 0;
                    string tempString = "";
                    MenuItem temp;
                    
                    // Rows are spaced 12 apart from Y 30, with name, time and points in columns at
                    // the default X, 100 and 200.
                    for (int i = 0; i < Simulator.Get().NumPlayers; i++)
                    {
                        temp = new MenuItem("Player " + (i + 1), "", "");
                        temp.Y = yOffset;
                        CurrentMenu.AddItem(temp);

                            time = Simulator.Get().KartList[i].LapTimes[lastLap];
                            // Formats seconds as minutes:seconds:milliseconds. For example, 61.5
                            // floors to 1 minute, 61.5 % 60 = 1.5 floors to 1 second, and 0.5 *
                            // 1000 = 500, giving 01:01:500.
                            tempString = string.Format("{0:00}:{1:00}:{2:000}", Math.Floor((double)time / 60),
                                     Math.Floor(time % 60), Math.Floor(((time % 60) - Math.Floor(time % 60)) * 1000));
                            temp = new MenuItem(tempString, "", "");
                            temp.Y = yOffset;
                            temp.X = playerXOffset;
                            CurrentMenu.AddItem(temp);

                            tempString = String.Format("{0}", Simulator.Get().KartList[i].CircuitPoints);
                            temp = new MenuItem(tempString, "", "");
                            temp.Y = yOffset;
                            temp.X = pointXOffset;
                            CurrentMenu.AddItem(temp);
                            yOffset += 12;
                    }

                    MenuItem item2 = new MenuItem("Ok", "", "");
                    item2.X = -2;
                    // Ok sits one row below the last player row.
                    item2.Y = yOffset + 12;
                    CurrentMenu.AddItem(item2);

                    CurrentMenu.MenuRect.Width = -1;
                    CurrentMenu.MenuRect.Height = -1;
                    CurrentMenu.MenuRect.X = -2;
                    CurrentMenu.MenuRect.Y = -2;

                    CurrentMenu.AutoSize();

                    State = States.LEADERBOARD;
                    StateChangeCountdown = 5.0f;
                    // Clears the stored pad state before the leaderboard starts reading buttons
                    // with it.
                    PrevState.Reset();
                }
            }
            else if (State == States.LEADERBOARD)
            {
                bool left, right, up, accelerateButtonPressed, turnLeftPressed,
                                        brakeButtonPressed, turnRightPressed, startPressed;
                left = right = up = accelerateButtonPressed = turnLeftPressed = brakeButtonPressed = turnRightPressed = startPressed = false;
                // Only pad 0 is read here, and either accelerate or start moves on.
                TalmeLix.Utilities.CheckButtons(0, out accelerateButtonPressed, out brakeButtonPressed, out turnLeftPressed, out turnRightPressed,
                                        ref PrevState);
                TalmeLix.Utilities.CheckExtraButtons(0, out startPressed, out left, out right, out up, ref PrevState);

                StateChangeCountdown -= (float)KartRacingGame.Time.ElapsedGameTime.TotalSeconds;
                if (accelerateButtonPressed || startPressed)
                {
                    // In a circuit race every kart is reset, then the circuit's nextTrack decides
                    // what follows. A non-empty name loads that track; an empty one ends the
                    // circuit with the award ceremony.
                    if (DataCollector.Get().GetBool("CircuitRace"))
                    {
                        foreach (Kart k in Simulator.Get().KartList)
                        {
                            k.Reset();
                        }
                        string nextTrack = Simulator.Get().CurrentCircuit.nextTrack;
                        if (nextTrack.Length > 0)
                        {
                            DataCollector.Get().SetValue("CurrentMap", nextTrack);
                            CurrentMenu = MenuManager.Get().GetMenu("LoadingMenu");
                            State = States.LOADING;
                            StateChangeCountdown = 5.0f;
                        }
                        else
                        {
                            State = States.AWARDCEREMONY;
                            StateChangeCountdown = 1.0f;
                            CurrentMenu = MenuManager.Get().GetMenu("AwardMenu");

                            // Finds the top three by CircuitPoints using insertion. Slots start at
                            // -1 so any kart with 0 or more points can enter. A kart takes the
                            // first slot it beats and the lower slots shift down. Strict > keeps
                            // the earlier kart ahead on ties. For example, points 3, 5, 3 give
                            // placings 1, 0, 2.
                            int[] placings = new int[3];
                            int[] score = new int[3];
                            for (int i = 0; i < 3; i++)
                            {
                                placings[i] = -1;
                                score[i] = -1;
                            }
                            for (int i = 0; i < Simulator.Get().KartList.Count; i++)
                            {
                                Kart k = Simulator.Get().KartList[i];
                                for (int o = 0; o < 3; o++)
                                {
                                    if (k.CircuitPoints > score[o])
                                    {
                                        for (int j = 2; j > o; j--)
                                        {
                                            score[j] = score[j - 1];
                                            placings[j] = placings[j - 1];
                                        }
                                        score[o] = k.CircuitPoints;
                                        placings[o] = i;
                                        break;
                                    }
                                }
                            }

                            // AutoSize runs before the three names are written below.
                            CurrentMenu.AutoSize();
                            // First to third place go into items 2, 4 and 6. A slot never filled
                            // keeps -1 and shows as Player 0.
                            for (int i = 1; i <= 3; i++)
                            {
                                MenuItem temp = CurrentMenu.GetItem(i * 2);
                                temp.Text = "Player " + (placings[i - 1] + 1);
                            }

                        }
                    }
                    else
                    {
                        // Single races return straight to the main menu.
                        State = States.MAIN_MENU;
                        TalmeLix.SoundManager.Get().PlayMusic("Opus24");
                        CurrentMenu = MenuManager.Get().GetMenu("MainMenu");
                        StateChangeCountdown = 5.0f;
                    }
                }
            }
            else if (State == States.PAUSED)
            {
                // PauseMenu is made current on every paused frame and is its own PreviousMenu. So
                // Break stays on it, and any other menu switch lasts only until the next frame;
                // leaving needs an action that changes State.
                CurrentMenu = MenuManager.Get().GetMenu("PauseMenu");
                CurrentMenu.PreviousMenu = CurrentMenu;
                MenuItem response = CurrentMenu.Update(KartRacingGame.Time);

                if (response != null)
                {
                    HandleMenuResults(response, KartRacingGame.Time);
                }
            }
            else if (State == States.LOADING)
            {
                // LOADING lasts one Update. The map named by CurrentMap is loaded from
                // Content/Tracks/, then the track music and the pre-race countdown start.
                Simulator.Get().LoadMap("Content/Tracks/" + DataCollector.Get().GetString("CurrentMap"));
                TalmeLix.SoundManager.Get().PlayMusic(Simulator.Get().CurrentTrack.Music);
                State = States.RACE_BEGINNING;
                RenderBridge.Get().Reset();
            }
            else if (State == States.AWARDCEREMONY)
            {
                StateChangeCountdown -= (float)KartRacingGame.Time.ElapsedGameTime.TotalSeconds;
                if (StateChangeCountdown < 0.0f)
                {
                    // After the 1-second delay, A on pad one or Enter returns to the main menu.
                    if (GamePad.GetState(PlayerIndex.One).Buttons.A == ButtonState.Pressed ||
                        Keyboard.GetState().IsKeyDown(Keys.Enter))
                    {
                        State = States.MAIN_MENU;
                        TalmeLix.SoundManager.Get().PlayMusic("Opus24");
                        StateChangeCountdown = 5.0f;
                        
                        CurrentMenu = MenuManager.Get().GetMenu("MainMenu");
                    }
                }
            }

            SoundManager.Get().Update(KartRacingGame.Time);
        }

        /// <summary>
        /// The four race states draw the race scene, the leaderboard and award screens reuse
        /// DrawMainMenu, and LOADING has its own screen.
        /// </summary>
        public void Draw()
        {
            if (State == States.MAIN_MENU)
            {
                RenderBridge.Get().DrawMainMenu();
            }
            else if (State == States.PLAYING)
            {
                RenderBridge.Get().Draw();
            }
            else if (State == States.RACE_BEGINNING)
            {
                RenderBridge.Get().Draw();
            }
            else if (State == States.PAUSED)
            {
                RenderBridge.Get().Draw();
            }
            else if (State == States.RACE_FINISHED)
            {
                RenderBridge.Get().Draw();
            }
            else if (State == States.LOADING)
            {
                RenderBridge.Get().DrawLoading();
            }
            else if (State == States.LEADERBOARD)
            {
                RenderBridge.Get().DrawMainMenu();
            }
            else if (State == States.AWARDCEREMONY)
            {
                RenderBridge.Get().DrawMainMenu();
            }
        }

        /// <summary>
        /// Runs the item's Actions in list order, pairing each with the Datas entry at the same
        /// index, so later actions see settings and menus changed by earlier ones. Unknown names,
        /// including the empty action of display-only items, do nothing.
        /// </summary>
        private void HandleMenuResults(MenuItem item, GameTime time)
        {
            for (int i = 0; i < item.Actions.Count; i++)
            {
                string action = item.Actions[i];
                string data = item.Datas[i];
                if (action == "NewMenu" || action == "SubMenu")
                {
                    // NewMenu and SubMenu behave the same: the new menu remembers the one it came
                    // from so Break can return to it.
                    Menu old = CurrentMenu;
                    CurrentMenu = MenuManager.Get().GetMenu(data);
                    CurrentMenu.PreviousMenu = old;
                    CurrentMenu.Reset();
                }
                else if (action == "MainMenu")
                {
                    State = States.MAIN_MENU;
                    CurrentMenu = MenuManager.Get().GetMenu("MainMenu");
                    CurrentMenu.Reset();
                }
                else if (action == "NewGame")
                {
                    // With CircuitRace on, the circuit's current track replaces CurrentMap. If no
                    // map is set, MapMenu opens instead, and a map item's own NewGame action then
                    // starts the race.
                    Simulator.InitData(DataCollector.Get());
                    if (DataCollector.Get().GetBool("CircuitRace"))
                    {
                        Simulator.Get().CurrentCircuit.Load(DataCollector.Get().GetString("CurrentCircuit"));
                        DataCollector.Get().SetValue("CurrentMap", Simulator.Get().CurrentCircuit.currentTrack);
                    }
                    if (DataCollector.Get().GetString("CurrentMap") != null)
                    {
                        Simulator.Get().SetupRacers();
                        State = States.LOADING;
                        CurrentMenu = MenuManager.Get().GetMenu("LoadingMenu");
                    }
                    else
                    {
                        Menu old = CurrentMenu;
                        CurrentMenu = MenuManager.Get().GetMenu("MapMenu");
                        CurrentMenu.PreviousMenu = old;
                        CurrentMenu.Reset();
                        State = States.MAIN_MENU;
                    }

                }
                else if (action == "MapSelect")
                {
                    Menu old = CurrentMenu;
                    Simulator.InitData(DataCollector.Get());
                    bool isCircuit = DataCollector.Get().GetBool("CircuitRace");
                    if (isCircuit)
                    {
                        CurrentMenu = MenuManager.Get().GetMenu("CircuitMenu");
                    }
                    else
                    {
                        CurrentMenu = MenuManager.Get().GetMenu("MapMenu");
                    }
                    CurrentMenu.PreviousMenu = old;
                }
                else if (action == "CyclePlayerType")
                {
                    // data holds a player row, and that row's type text sits at item row*2; for
                    // example, row 3 is item 6. The text cycles Human, Computer, None, and any
                    // other text becomes Human.
                    int y = int.Parse(data);
                    MenuItem temp = CurrentMenu.GetItem(y * 2);
                    if (temp.Text.Equals("Human"))
                    {
                        temp.Text = "Computer";
                    }
                    else if (temp.Text.Equals("Computer"))
                    {
                        temp.Text = "None";
                    }
                    else
                    {
                        temp.Text = "Human";
                    }
                }
                else if (action == "FinishPlayerSelect")
                {
                    // Reads rows 1 to 8 (items 2 to 16) and numbers only the rows that are not
                    // None, so players are stored without gaps. For example, Human, None, Computer
                    // with the rest None gives Player1=Human, Player2=Computer and NumberOfPlayers
                    // 2.
                    int  player = 0;
                    for (int y = 1; y <= 8; y++)
                    {
                        MenuItem temp = CurrentMenu.GetItem(y * 2);
                        if (temp.Text != "None")
                        {
                            player++;
                            DataCollector.Get().SetValue("Player" + player, temp.Text);
                        }
                    }
                    DataCollector.Get().SetValue("NumberOfPlayers", player);
                }
                else if (action == "UpdateKartParams")
                {
                    Kart.InitData(DataCollector.Get());
                }
                else if (action == "Quit")
                {
                    // Settings are saved before the game exits.
                    DataCollector.Get().SaveData();
                    KartRacingGame.Me.Exit();
                }
                else if (action == "Break")
                {
                    // Steps back one menu; a menu with no PreviousMenu stays where it is.
                    if (CurrentMenu.PreviousMenu != null)
                    {
                        CurrentMenu = CurrentMenu.PreviousMenu;
                    }
                }
                else if (action == "SetInt")
                {
                    // Data has the form "Field:value" and is split at the first colon, so the
                    // value may itself contain colons. With no colon, IndexOf returns -1 and
                    // Substring throws.
                    int ind = data.IndexOf(':');
                    string field = data.Substring(0, ind);
                    // A value that isn't an integer makes Convert.ToInt32 throw.
                    int val = Convert.ToInt32(data.Substring(ind + 1));
                    DataCollector.Get().SetValue(field, val);
                }
                else if(action == "SetBool")
                {
                    int ind = data.IndexOf(':');
                    string field = data.Substring(0, ind);
                    bool val = Convert.ToBoolean(data.Substring(ind + 1));
                    DataCollector.Get().SetValue(field, val);
                }
                else if (action == "SetString")
                {
                    int ind = data.IndexOf(':');
                    string field = data.Substring(0, ind);
                    string val = data.Substring(ind + 1);
                    DataCollector.Get().SetValue(field, val);
                }
                else if (action == "SetFloat")
                {
                    int ind = data.IndexOf(':');
                    string field = data.Substring(0, ind);
                    float val = Convert.ToSingle(data.Substring(ind + 1));
                    DataCollector.Get().SetValue(field, val);
                }
                else if (action == "PlayMusic")
                {
                    SoundManager.Get().PlayMusic(data);
                }
                else if (action == "UnPause")
                {
                    // Resumes racing; PLAYING checks the pause buttons again on the next frame.
                    State = States.PLAYING;
                }
            }
        }
    }
}
