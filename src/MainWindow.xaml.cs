/*
 * Loads a save game into the game's single GnomanEmpire instance, shows and edits its difficulty
 * settings, runs map-wide edits on the loaded world and writes the result back. Every long job
 * shares the one BackgroundWorker _worker: a click handler attaches that job's DoWork and
 * RunWorkerCompleted handlers and starts it, and the job's completion handler detaches both,
 * updates _dirty, logs a line through Report and calls EnableState. The DoWork methods touch only
 * game objects and report progress, while controls are read on the UI thread before a job starts
 * or after it ends. _empire stays null until the first load completes, which keeps every editing
 * control disabled, and _dirty gates the Save button.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.IO;
using System;
using Microsoft.Win32;
using System.Reflection;
using System.Collections.Generic;

namespace GnomoriaSaveGameEditor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set to GnomanEmpire.Instance only after a load succeeds. Until then it is null, which
        /// EnableState uses to disable every editing control, and which the difficulty LostFocus
        /// and Toggled handlers check before they read DifficultySettings.
        /// </summary>
        private Game.GnomanEmpire _empire;
        /// <summary>
        /// True once the controls or the map differ from what was last loaded or saved. Load and
        /// save completion clear it, while edits only ever set it, so changing a value back does
        /// not clear it. Save is enabled only while it is true.
        /// </summary>
        private bool      _dirty = false;
        /// <summary>
        /// The one worker for every job. Handlers are attached per job and removed in that job's
        /// completion handler, so only one pair is attached at a time. EnableState disables the
        /// buttons that start jobs while IsBusy is true.
        /// </summary>
        private BackgroundWorker _worker = new BackgroundWorker();
        /// <summary>
        /// Music volume read once at startup; chkSound_Toggled restores it when sound is turned
        /// back on.
        /// </summary>
        private float volume;
        /// <summary>
        /// Counters of the smart hide: btnHideMap_Click resets them to zero, _worker_SmartHideMap2
        /// increments them on the worker thread, and its completion handler reports them.
        /// </summary>
        private int cellsToHide;
        private int cellsHidden;
        private int cellsChecked;
        /// <summary>
        /// Number of characters deleted by the last remove-enemies job. Its click handler resets it
        /// and its completion handler reads it.
        /// </summary>
        private int removed;
        /// <summary>
        /// What the load or save subworker threw. The outer worker throws it again, so that its
        /// Completed handler finds it in e.Error.
        /// </summary>
        private Exception subworkerError;

        public MainWindow()
        {
            InitializeComponent();

            // Initialize is non-public, so it is found and invoked by reflection on the Instance
            // singleton. The call comes before the reads of AudioManager and Graphics below and
            // before any load. GetMethod returns null if no such method exists, and the Invoke
            // call then throws NullReferenceException.
            MethodInfo initializeMethod = typeof(Game.GnomanEmpire).GetMethod("Initialize", BindingFlags.NonPublic | BindingFlags.Instance);
            initializeMethod.Invoke(Game.GnomanEmpire.Instance, null);

            // ReportProgress throws InvalidOperationException unless this is true. The
            // ProgressChanged handler is attached once here and serves every job, unlike DoWork
            // and RunWorkerCompleted, which change per job.
            _worker.WorkerReportsProgress = true;
            _worker.ProgressChanged += new ProgressChangedEventHandler(_worker_ProgressChanged);

            // Kept so that the music can be muted with 0 and later restored to this level.
            volume = Game.GnomanEmpire.Instance.AudioManager.MusicVolume;

            // ToggleFullScreen flips the current mode, so it is called only when the graphics are
            // in full screen; an unguarded call would switch full screen on.
            if (Game.GnomanEmpire.Instance.Graphics.IsFullScreen)
            {
                Game.GnomanEmpire.Instance.Graphics.ToggleFullScreen();
            }

            // With _empire null and the worker idle, only Open ends up enabled.
            EnableState();
        }

        /// <summary>
        /// Recomputes every control's IsEnabled from three facts: whether a save is loaded, whether
        /// it has unsaved changes and whether the worker is busy. Click handlers call it right
        /// after RunWorkerAsync, when IsBusy is already true, so all of these controls, Open
        /// included, stay disabled until the completion handler calls it again. Example: just after
        /// a load, _empire is set and _dirty is false, so everything but Save is enabled.
        /// </summary>
        private void EnableState()
        {
            btnOpen.IsEnabled = ! _worker.IsBusy;
            // Save needs a loaded game, an unsaved change and an idle worker.
            btnSave.IsEnabled = _empire != null && _dirty && !_worker.IsBusy;
            btnDebug.IsEnabled = btnNewWorld.IsEnabled = _empire != null && !_worker.IsBusy;
            //Toolbox

            btnConvertTrees.IsEnabled = btnConvertAnimals.IsEnabled = btnExpandOre.IsEnabled = btnRevealOre.IsEnabled = btnConvertOre.IsEnabled = btnRevealMap.IsEnabled = btnHideMap.IsEnabled = btnRemoveEnemies.IsEnabled = btnSeedGrass.IsEnabled = btnPeaceful.IsEnabled = btnEasy.IsEnabled = btnNormal.IsEnabled = btnHard.IsEnabled = btnSuddenDeath.IsEnabled = btnRemoveWater.IsEnabled = btnAddWater.IsEnabled= _empire != null && !_worker.IsBusy;

            cmbFromOre.IsEnabled = cmbToOre.IsEnabled = cmbFromAnimals.IsEnabled = cmbToAnimals.IsEnabled = cmbFromTrees.IsEnabled = cmbToTrees.IsEnabled = _empire != null && !_worker.IsBusy;

            chkIncOverTime.IsEnabled = chkBear.IsEnabled = chkBeetle.IsEnabled = chkBeetleCocoon.IsEnabled = chkBlueOgre.IsEnabled = chkGoblin.IsEnabled = chkGolem.IsEnabled = chkHoneyBadger.IsEnabled =
                 chkMant.IsEnabled = chkMonitorLizard.IsEnabled = chkOgre.IsEnabled = chkSkeleton.IsEnabled = chkSpider.IsEnabled = chkZombie.IsEnabled = chkSmartHide.IsEnabled = _empire != null && !_worker.IsBusy;

            txtAtkRate.IsEnabled = txtAtkSize.IsEnabled = txtEnemyStr.IsEnabled = txtFromLvl.IsEnabled = txtToLvl.IsEnabled = txtFloorValue.IsEnabled = _empire != null && !_worker.IsBusy;
        }

        /// <summary>
        /// Appends one Label per call to the log panel and scrolls it down. It creates a WPF
        /// element, so it must run on the UI thread. Before the first load, _empire is null and
        /// _dirty is false, so nothing is logged.
        /// </summary>
        private void Report(string str)
        {
            if (_empire != null || _dirty)
            {
                Label lbl = new Label();
                lbl.Content = str;
                stackPanelRecord.Children.Add(lbl);
                scrollViewer.ScrollToBottom();
            }
        }

        /// <summary>
        /// Raised on the UI thread, because each job is started from there, so it can set the bar
        /// directly. Every job ends by reporting 0, which empties the bar.
        /// </summary>
        private void _worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBar.Value = e.ProgressPercentage;
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            // EnableState at the end turns the button back on if the dialog is cancelled, because
            // the worker stays idle. After a file is chosen, the button stays off while the load
            // runs.
            btnOpen.IsEnabled = false;

            // ask
            var openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.DefaultExt = ".sav";
            openFileDialog.Filter = "Gnomoria Save Games (.sav)|*.sav";
            // The dialog starts in the Worlds folder below the game's save folder path.
            openFileDialog.InitialDirectory = Game.GnomanEmpire.SaveFolderPath("Worlds\\");

            // ShowDialog returns a nullable bool. Only true means a file was chosen; false or null
            // skips the load.
            Nullable<bool> result = openFileDialog.ShowDialog(this);
            if (result == true)
            {
                // Only the file name, without its folder, becomes the worker argument and is
                // passed on to LoadGame. The label shows the same name.
                string filename = System.IO.Path.GetFileName(openFileDialog.FileName);
                lblSaveGameFilename.Content = "Filename: " + filename;

                // load
                _worker.DoWork += new DoWorkEventHandler(_worker_LoadGame);
                // These handlers stay attached until _worker_LoadGameCompleted removes them,
                // whether the load succeeded or failed.
                _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_LoadGameCompleted);
                _worker.RunWorkerAsync(filename);
            }
            EnableState();
        }

        private void _worker_LoadGameCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A load that failed sets nothing from the game and reports no success.
            if (e.Error != null)
            {
                // Both handlers are removed on failure too, so that the next job started on
                // _worker does not run the load again.
                _worker.DoWork -= new DoWorkEventHandler(_worker_LoadGame);
                _worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_worker_LoadGameCompleted);
                MessageBox.Show(this, e.Error.Message, "Savegame not loaded");
                EnableState();
                return;
            }

            // Instance is the object that LoadGame was called on, so _empire now refers to the
            // loaded game. From here on, EnableState enables the editing controls.
            _empire = Game.GnomanEmpire.Instance;
            // Cleared because the controls are about to be filled from the loaded values.
            _dirty = false;

            // record
            string str = (_empire.IsSinglePlayer() ? "Single player" : "Multiplayer???");
            // The status text starts as single player or multiplayer and gains one suffix for each
            // of the demo-over and game-over flags.
            if (_empire.IsDemoOver())
                str += ", demo over";
            if (_empire.IsGameOver())
                str += ", game over";

            lblSaveGameTitle.Content = "Kingdom: " + _empire.World.AIDirector.PlayerFaction.Name + " (" + str + ")";

            lblSaveGameSeed.Content = "Seed: " + _empire.Map.WorldSeed.ToString();

            // In this switch and the next, values 1, 2 and 3 pick a label. Any other value leaves
            // the label with the text it already had, which may come from an earlier load.
            int MetalAmount= _empire.World.DifficultySettings.MetalAmount;
            switch(MetalAmount)
            {
                case 1:
                {
                    lblMetalAmount.Content = "Shallow";
                    break;
                }

                case 2:
                {
                    lblMetalAmount.Content = "Normal";
                    break;
                }

                case 3:
                {
                    lblMetalAmount.Content = "Deep";
                    break;
                }
            }

            int MetalDepth = _empire.World.DifficultySettings.MetalDepth;
            switch (MetalDepth)
            {
                case 1:
                {
                   lblMetalDepth.Content = "Scarce";
                   break;
                }

                case 2:
                {
                    lblMetalDepth.Content = "Normal";
                    break;
                }

                case 3:
                {
                    lblMetalDepth.Content = "Deep";
                    break;
                }
            }

            // This text matters beyond display. checkGameMode and btnSave_Click compare
            // lblGameMode against the preset names Peaceful, Easy, Normal, Hard and Sudden Death
            // to choose the Difficulty that is saved.
            lblGameMode.Content = _empire.World.DifficultySettings.DifficultyString();

            // The numbers are shown with ToString in the current culture, and float.Parse reads
            // them back in that same culture when saving.
            txtAtkRate.Text = _empire.World.DifficultySettings.AttackRate.ToString();

            txtAtkSize.Text = _empire.World.DifficultySettings.AttackSize.ToString();

            txtEnemyStr.Text = _empire.World.DifficultySettings.EnemyStrength.ToString();

            lblRawEnemyStr.Content = _empire.World.DifficultySettings.RawEnemyStrength.ToString();

            chkIncOverTime.IsChecked = _empire.World.DifficultySettings.IncreaseOverTime;

            // Each race box shows the stored allowance. A Toggled handler that fires while these
            // are set compares against the same stored value, finds no difference and leaves
            // _dirty false.
            chkBear.IsChecked = _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Bear);

            chkBeetle.IsChecked = _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Beetle);

            chkBeetleCocoon.IsChecked = _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.BeetleCocoon);

            chkBlueOgre.IsChecked = _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.BlueOgre);

            chkGoblin.IsChecked = _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Goblin);

            chkGolem.IsChecked = _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Golem);

            chkHoneyBadger.IsChecked = _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.HoneyBadger);

            chkMant.IsChecked = _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Mant);

            chkMonitorLizard.IsChecked = _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.MonitorLizard);

            chkOgre.IsChecked = _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Ogre);

            chkSkeleton.IsChecked = _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Skeleton);

            chkSpider.IsChecked = _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Spider);

            chkZombie.IsChecked = _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Zombie);

            // Detached so that the next job started on _worker runs only its own handlers.
            _worker.DoWork -= new DoWorkEventHandler(_worker_LoadGame);

            _worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_worker_LoadGameCompleted);

            // Logged only now, because Report writes nothing until _empire is set.
            Report("Savegame loaded.");

            EnableState();
            
        }

        /// <summary>
        /// Runs on _worker's thread. It starts a second BackgroundWorker for the load itself and,
        /// while that worker is busy, raises the bar by one percent every 250 ms, capped at 100.
        /// Example: a load lasting 10 seconds ends near 40%; a load lasting 30 seconds reaches 100
        /// after about 25 seconds and stays there.
        /// </summary>
        private void _worker_LoadGame(object sender, DoWorkEventArgs e)
        {
            // use this worker by spawning a subworker for the real deal
            BackgroundWorker tempWorkerLoadGame = new BackgroundWorker();
            // Cleared before the subworker starts, so an error from an earlier load or save is not
            // rethrown for this one.
            subworkerError = null;
            tempWorkerLoadGame.DoWork += new DoWorkEventHandler(tempWorkerLoadGame_DoWork);
            tempWorkerLoadGame.RunWorkerAsync(e.Argument);

            int progress = 0;
            // IsBusy is polled instead of waiting on an event. The loop ends only after the
            // subworker's DoWork has returned.
            while (tempWorkerLoadGame.IsBusy)
            {
                // crank up progress bar until subworker is done
                if (progress > 100)
                    progress = 100;
                // The cap is applied before the report, so ReportProgress never receives more than
                // 100.
                _worker.ReportProgress(progress);

                System.Threading.Thread.Sleep(250);
                progress++;
            }

            // The bar is emptied before a possible rethrow, so it is reset on failure too.
            _worker.ReportProgress(0);
            if (subworkerError != null)
                throw subworkerError;
        }

        /// <summary>
        /// Runs on a pool thread. Every exception is caught and stored. An exception left in this
        /// DoWork would reach only the subworker's own RunWorkerCompleted, which has no handler,
        /// and the outer loop would then finish as if the load had succeeded.
        /// </summary>
        private void tempWorkerLoadGame_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                Game.GnomanEmpire.Instance.LoadGame((string)e.Argument , false);
            }
            catch (Exception ex)
            {
                subworkerError = ex;
            }
            
        }


        /// <summary>
        /// Writes the controls into DifficultySettings, then saves on the worker. checkGameMode
        /// runs first, so lblGameMode names the preset matching the current boxes before the chain
        /// below turns that name into Difficulty. Example: 1.5, 1.25 and 1.25, with
        /// increase-over-time off and all races on, give Hard and GameMode.Hard. float.Parse throws
        /// FormatException on text that is not a number; the LostFocus handlers rewrite such text
        /// when a box loses focus.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            btnSave.IsEnabled = false;
            checkGameMode();

            _empire.World.DifficultySettings.AttackRate = float.Parse(txtAtkRate.Text);

            _empire.World.DifficultySettings.AttackSize = float.Parse(txtAtkSize.Text);

            _empire.World.DifficultySettings.EnemyStrength = float.Parse(txtEnemyStr.Text);

            // A null IsChecked counts as off for increase-over-time, but as allowed for each race
            // below.
            _empire.World.DifficultySettings.IncreaseOverTime = chkIncOverTime.IsChecked ?? false;

            _empire.World.DifficultySettings.AllowRace(GameLibrary.RaceID.Bear, chkBear.IsChecked ?? true);

            _empire.World.DifficultySettings.AllowRace(GameLibrary.RaceID.Beetle, chkBeetle.IsChecked ?? true);

            _empire.World.DifficultySettings.AllowRace(GameLibrary.RaceID.BeetleCocoon, chkBeetleCocoon.IsChecked ?? true);

            _empire.World.DifficultySettings.AllowRace(GameLibrary.RaceID.BlueOgre, chkBlueOgre.IsChecked ?? true);

            _empire.World.DifficultySettings.AllowRace(GameLibrary.RaceID.Goblin, chkGoblin.IsChecked ?? true);

            _empire.World.DifficultySettings.AllowRace(GameLibrary.RaceID.Golem, chkGolem.IsChecked ?? true);

            _empire.World.DifficultySettings.AllowRace(GameLibrary.RaceID.HoneyBadger, chkHoneyBadger.IsChecked ?? true);

            _empire.World.DifficultySettings.AllowRace(GameLibrary.RaceID.Mant, chkMant.IsChecked ?? true);

            _empire.World.DifficultySettings.AllowRace(GameLibrary.RaceID.MonitorLizard, chkMonitorLizard.IsChecked ?? true);

            _empire.World.DifficultySettings.AllowRace(GameLibrary.RaceID.Ogre, chkOgre.IsChecked ?? true);

            _empire.World.DifficultySettings.AllowRace(GameLibrary.RaceID.Skeleton, chkSkeleton.IsChecked ?? true);

            _empire.World.DifficultySettings.AllowRace(GameLibrary.RaceID.Spider, chkSpider.IsChecked ?? true);

            _empire.World.DifficultySettings.AllowRace(GameLibrary.RaceID.Zombie, chkZombie.IsChecked ?? true);

            // Only the five exact preset names select a preset. Any other label text, Custom
            // included, saves GameMode.Custom.
            if ((string)lblGameMode.Content == "Peaceful")
                _empire.World.DifficultySettings.Difficulty = Game.GameMode.Peaceful;
            else if ((string)lblGameMode.Content == "Easy")
                _empire.World.DifficultySettings.Difficulty = Game.GameMode.Easy;
            else if ((string)lblGameMode.Content == "Normal")
                _empire.World.DifficultySettings.Difficulty = Game.GameMode.Normal;
            else if ((string)lblGameMode.Content == "Hard")
                _empire.World.DifficultySettings.Difficulty = Game.GameMode.Hard;
            else if ((string)lblGameMode.Content == "Sudden Death")
                _empire.World.DifficultySettings.Difficulty = Game.GameMode.SuddenDeath;
            else
                _empire.World.DifficultySettings.Difficulty = Game.GameMode.Custom;
                
            // RunWorkerAsync is called without an argument, so the save job receives null in
            // e.Argument.
            _worker.DoWork += new DoWorkEventHandler(_worker_SaveGame);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_SaveGameCompleted);
            _worker.RunWorkerAsync();

            // The worker is busy now, so this disables Save and every tool until the save
            // completes.
            EnableState();
        }
                        
        private void _worker_SaveGameCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A save that failed keeps the changes unsaved and reports no success.
            if (e.Error != null)
            {
                _worker.DoWork -= new DoWorkEventHandler(_worker_SaveGame);
                _worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_worker_SaveGameCompleted);
                MessageBox.Show(this, e.Error.Message, "Savegame not saved");
                EnableState();
                return;
            }
            _worker.DoWork -= new DoWorkEventHandler(_worker_SaveGame);
            _worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_worker_SaveGameCompleted);
            // _dirty is cleared only here and after a load, which turns Save off until the next
            // edit.
            _dirty = false;

            // The log is emptied so that, after a save, it holds only the line below.
            stackPanelRecord.Children.Clear();

            Report("Savegame saved.");

            EnableState();
        }

        /// <summary>
        /// Same scheme as _worker_LoadGame: a subworker calls SaveGame on _empire while this thread
        /// raises the bar once per 250 ms, capped at 100.
        /// </summary>
        private void _worker_SaveGame(object sender, DoWorkEventArgs e)
        {
          

            // use this worker by spawning a subworker for the real deal
            BackgroundWorker tempWorkerSaveGame = new BackgroundWorker();
            subworkerError = null;
            tempWorkerSaveGame.DoWork += new DoWorkEventHandler(tempWorkerSaveGame_DoWork);
            // e.Argument is null here and is passed on unchanged; the save DoWork does not read
            // it.
            tempWorkerSaveGame.RunWorkerAsync(e.Argument);

            int progress = 0;
            while (tempWorkerSaveGame.IsBusy)
            {
                // crank up progress bar until subworker is done
                if (progress > 100)
                    progress = 100;
                _worker.ReportProgress(progress);

                System.Threading.Thread.Sleep(250);
                progress++;
            }

            _worker.ReportProgress(0);
            if (subworkerError != null)
                throw subworkerError;
        }

        /// <summary>
        /// Catches every exception for the same reason as tempWorkerLoadGame_DoWork: an uncaught
        /// error would stay inside the subworker, and the save would be reported as done.
        /// </summary>
        private void tempWorkerSaveGame_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                _empire.SaveGame(false);
            }
            catch (Exception ex)
            {
                subworkerError = ex;
            }
        }

        /// <summary>
        /// Runs on the UI thread, not on the worker. It logs reference numbers, the map size, world
        /// and faction names and each race's allowance, then spawns water at fixed points on level
        /// 27 through the entity manager.
        /// </summary>
        private void btnDebug_Click(object sender, RoutedEventArgs e)
        {
            Report("PlantID:");
            // These tree and material numbers are written out by hand. They match the name-to-ID
            // tables in _worker_ConvertTrees and _worker_ConvertOre, so a change in one place has
            // to be copied to the others.
            Report(string.Format("Apple Tree: {0}", 4));
            Report(string.Format("Birch Tree: {0}", 5));
            Report(string.Format("Pine Tree: {0}", 3));
            Report("RaceID:");
            // Race numbers are read from the RaceID enum itself, so they follow its values.
            Report(string.Format("Gnome: {0}", (int)GameLibrary.RaceID.Gnome));
            Report(string.Format("Alpaca: {0}", (int)GameLibrary.RaceID.Alpaca));
            Report(string.Format("Emu: {0}", (int)GameLibrary.RaceID.Emu));
            Report(string.Format("Yak: {0}", (int)GameLibrary.RaceID.Yak));
            Report("Matarial(ID):");
            Report(string.Format("Apple: {0}", 33));
            Report(string.Format("Birch: {0}", 17));
            Report(string.Format("Pine: {0}", 15));
            Report(string.Format("Coal: {0}", 18));
            Report(string.Format("Copper: {0}", 19));
            Report(string.Format("Tin: {0}", 21));
            Report(string.Format("Malachite: {0}", 20));
            Report(string.Format("Iron: {0}", 23));
            Report(string.Format("Lead: {0}", 25));
            Report(string.Format("Silver: {0}", 26));
            Report(string.Format("Gold: {0}", 27));
            Report(string.Format("Platinum: {0}", 29));
            Report("Empire info:");
            // Every map tool loops over MapDepth by MapHeight by MapWidth cells, so these three
            // values give the cell count behind their progress.
            Report(string.Format("Map MapDepth: {0}", _empire.Map.MapDepth));
            Report(string.Format("Map MapHeight: {0}", _empire.Map.MapHeight));
            Report(string.Format("Map MapWidth: {0}", _empire.Map.MapWidth));
            Report(string.Format("Map SurfaceLevel: {0}", _empire.Map.SurfaceLevel));
            Report(string.Format("CurrentWorld: {0}", _empire.CurrentWorld));
            Report(string.Format("NeutralFaction Name: {0}", _empire.World.AIDirector.NeutralFaction.Name));
            Report(string.Format("PlayerFaction Name: {0}", _empire.World.AIDirector.PlayerFaction.Name));
            Report(string.Format("Difficulty String: {0}", _empire.World.DifficultySettings.DifficultyString()));
            Report(string.Format("Is Race Allowed(Alpaca). {0}", _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Alpaca)));
            Report(string.Format("Is Race Allowed(Bear). {0}", _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Bear)));
            Report(string.Format("Is Race Allowed(Beetle). {0}", _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Beetle)));
            Report(string.Format("Is Race Allowed(BeetleCocoon). {0}", _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.BeetleCocoon)));
            Report(string.Format("Is Race Allowed(BlueOgre). {0}", _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.BlueOgre)));
            Report(string.Format("Is Race Allowed(Emu). {0}", _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Emu)));
            Report(string.Format("Is Race Allowed(Gnome). {0}", _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Gnome)));
            Report(string.Format("Is Race Allowed(GnomeMerchant). {0}", _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.GnomeMerchant)));
            Report(string.Format("Is Race Allowed(Goblin). {0}", _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Goblin)));
            Report(string.Format("Is Race Allowed(Golem). {0}", _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Golem)));
            Report(string.Format("Is Race Allowed(HoneyBadger). {0}", _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.HoneyBadger)));
            Report(string.Format("Is Race Allowed(Mant). {0}", _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Mant)));
            Report(string.Format("Is Race Allowed(MonitorLizard). {0}", _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.MonitorLizard)));
            Report(string.Format("Is Race Allowed(Ogre). {0}", _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Ogre)));
            Report(string.Format("Is Race Allowed(Skeleton). {0}", _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Skeleton)));
            Report(string.Format("Is Race Allowed(Spider). {0}", _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Spider)));
            Report(string.Format("Is Race Allowed(Yak). {0}", _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Yak)));
            Report(string.Format("Is Race Allowed(Zombie). {0}", _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Zombie)));

            // water sources on level 27 (x, y)
            float[,] waterSpots = new float[,]
            {
                { 9f, 9f }, { 45f, 9f }, { 9f, 45f }, { 82f, 9f }, { 9f, 82f }, { 118f, 9f }, { 9f, 118f },
                { 45f, 118f }, { 118f, 45f }, { 82f, 118f }, { 118f, 82f }, { 118f, 118f }, { 33f, 33f },
                { 54f, 27f }, { 27f, 54f }, { 48f, 48f }, { 73f, 27f }, { 27f, 73f }, { 79f, 48f },
                { 48f, 79f }, { 79f, 79f }, { 94f, 33f }, { 33f, 94f }, { 94f, 94f }, { 54f, 100f },
                { 100f, 54f }, { 73f, 100f }, { 100f, 73f }
            };

            // GetLength(0) is the row count, 28 points. Each row gives x then y, and z is fixed at
            // 27 for all of them. Most points come in mirrored pairs, such as (45, 9) and (9, 45).
            for (int i = 0; i < waterSpots.GetLength(0); i++)
            {
                // Uses the same Liquid constructor as _worker_AddWater, with the same position
                // form, 13, 1f and zero vector. Only the fifth argument differs: true here, false
                // there.
                Game.Liquid waterLiquid = new Game.Liquid(new Microsoft.Xna.Framework.Vector3(
                    waterSpots[i, 0],
                    waterSpots[i, 1],
                    27f), 13,
                    1f,
                    new Microsoft.Xna.Framework.Vector3(0f, 0f, 0f), true, false);

                _empire.EntityManager.SpawnEntityImmediate(waterLiquid);
            }
        }

        /// <summary>
        /// Presets are tested in the order Peaceful, Easy, Normal, Hard, Sudden Death. Peaceful and
        /// Normal both use 1, 1, 1 and differ only in the race checkboxes.
        /// </summary>
        private void checkGameMode()
        {
            // Without a loaded game, the label is left as it is. The boxes go through float.Parse,
            // which throws FormatException on text that is not a number.
            if (_empire != null)
            {
                // peaceful
                if (float.Parse(txtAtkRate.Text) == 1f && float.Parse(txtAtkSize.Text) == 1f && float.Parse(txtEnemyStr.Text) == 1f && !(bool)this.chkIncOverTime.IsChecked && !(bool)this.chkBear.IsChecked && !(bool)this.chkBeetle.IsChecked && !(bool)this.chkBeetleCocoon.IsChecked && !(bool)this.chkBlueOgre.IsChecked && !(bool)this.chkGoblin.IsChecked && !(bool)this.chkGolem.IsChecked && !(bool)this.chkHoneyBadger.IsChecked && !(bool)this.chkMant.IsChecked && !(bool)this.chkMonitorLizard.IsChecked && !(bool)this.chkOgre.IsChecked && !(bool)this.chkSkeleton.IsChecked && !(bool)this.chkSpider.IsChecked && !(bool)this.chkZombie.IsChecked)
                {
                    // The tests run in order, and the first match returns. Peaceful is tested
                    // before Normal: 1, 1, 1 with increase-over-time off and every race off is
                    // Peaceful. The same numbers with every race on fail here at the first race
                    // and match Normal below. Any mix of races on and off matches no preset.
                    this.lblGameMode.Content = "Peaceful";
                    Report("Game Mode is now Peaceful");
                    return;
                }

                // easy
                if (float.Parse(txtAtkRate.Text) == 1f && float.Parse(txtAtkSize.Text) == 0.75 && float.Parse(txtEnemyStr.Text) == 0.75  && !(bool)this.chkIncOverTime.IsChecked && (bool)this.chkBear.IsChecked && (bool)this.chkBeetle.IsChecked && (bool)this.chkBeetleCocoon.IsChecked && (bool)this.chkBlueOgre.IsChecked && (bool)this.chkGoblin.IsChecked && (bool)this.chkGolem.IsChecked && (bool)this.chkHoneyBadger.IsChecked && (bool)this.chkMant.IsChecked && (bool)this.chkMonitorLizard.IsChecked && (bool)this.chkOgre.IsChecked && (bool)this.chkSkeleton.IsChecked && (bool)this.chkSpider.IsChecked && (bool)this.chkZombie.IsChecked)
                { 
                    // 0.75, and the 1.25 and 1.5 used below, are exact in binary floating point,
                    // so comparing the parsed float with these double literals is exact: 0.75f ==
                    // 0.75 is true.
                    this.lblGameMode.Content = "Easy";
                    Report("Game Mode is now Easy");
                    return;
                }

                // normal
                if (float.Parse(txtAtkRate.Text) == 1f && float.Parse(txtAtkSize.Text) == 1f && float.Parse(txtEnemyStr.Text) == 1f && !(bool)this.chkIncOverTime.IsChecked && (bool)this.chkBear.IsChecked && (bool)this.chkBeetle.IsChecked && (bool)this.chkBeetleCocoon.IsChecked && (bool)this.chkBlueOgre.IsChecked && (bool)this.chkGoblin.IsChecked && (bool)this.chkGolem.IsChecked && (bool)this.chkHoneyBadger.IsChecked && (bool)this.chkMant.IsChecked && (bool)this.chkMonitorLizard.IsChecked && (bool)this.chkOgre.IsChecked && (bool)this.chkSkeleton.IsChecked && (bool)this.chkSpider.IsChecked && (bool)this.chkZombie.IsChecked)
                {
                    this.lblGameMode.Content = "Normal";
                    Report("Game Mode is now Normal");
                    return;
                }

                // hard
                if (float.Parse(txtAtkRate.Text) == 1.5 && float.Parse(txtAtkSize.Text) == 1.25 && float.Parse(txtEnemyStr.Text) == 1.25 && !(bool)this.chkIncOverTime.IsChecked && (bool)this.chkBear.IsChecked && (bool)this.chkBeetle.IsChecked && (bool)this.chkBeetleCocoon.IsChecked && (bool)this.chkBlueOgre.IsChecked && (bool)this.chkGoblin.IsChecked && (bool)this.chkGolem.IsChecked && (bool)this.chkHoneyBadger.IsChecked && (bool)this.chkMant.IsChecked && (bool)this.chkMonitorLizard.IsChecked && (bool)this.chkOgre.IsChecked && (bool)this.chkSkeleton.IsChecked && (bool)this.chkSpider.IsChecked && (bool)this.chkZombie.IsChecked)
                {
                    this.lblGameMode.Content = "Hard";
                    Report("Game Mode is now Hard");
                    return;
                }

                // sudden death
                if (float.Parse(txtAtkRate.Text) == 2 && float.Parse(txtAtkSize.Text) == 1f && float.Parse(txtEnemyStr.Text) == 1f && (bool)this.chkIncOverTime.IsChecked && (bool)this.chkBear.IsChecked && (bool)this.chkBeetle.IsChecked && (bool)this.chkBeetleCocoon.IsChecked && (bool)this.chkBlueOgre.IsChecked && (bool)this.chkGoblin.IsChecked && (bool)this.chkGolem.IsChecked && (bool)this.chkHoneyBadger.IsChecked && (bool)this.chkMant.IsChecked && (bool)this.chkMonitorLizard.IsChecked && (bool)this.chkOgre.IsChecked && (bool)this.chkSkeleton.IsChecked && (bool)this.chkSpider.IsChecked && (bool)this.chkZombie.IsChecked)
                {
                    // Sudden Death is the only preset that needs increase-over-time checked; all
                    // the others require it off.
                    this.lblGameMode.Content = "Sudden Death";
                    Report("Game Mode is now Sudden Death");
                    return;
                }
                // Custom
                if ((string)this.lblGameMode.Content != "Custom")
                {
                    Report(String.Format("Changing Game Mode {0}", (string)this.lblGameMode.Content));
                    this.lblGameMode.Content = "Custom";
                    Report("Game Mode is now Custom");
                    return;
                }

                this.lblGameMode.Content = "Custom";
                return;
            }
        }

        private void btnSeedGrass_Click(object sender, RoutedEventArgs e)
        {
            _dirty = true;
            btnSeedGrass.IsEnabled = false;
            _worker.DoWork += new DoWorkEventHandler(_worker_SeedGrass);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_SeedGrassCompleted);
            _worker.RunWorkerAsync();
            EnableState();
        }

        private void _worker_SeedGrassCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _worker.DoWork -= new DoWorkEventHandler(_worker_SeedGrass);
            _worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_worker_SeedGrassCompleted);
            _dirty = true;
            Report("No more dirt!");
            EnableState();
        }

        /// <summary>
        /// Makes two passes over every cell. The first pass only reads the map and stores a new
        /// Grass in grassCells for each qualifying cell, so the choice of cells depends only on the
        /// map before any spawn. The second pass spawns each stored Grass. The first pass drives
        /// the bar from 0 to 50 and the second from 50 to 100.
        /// </summary>
        private void _worker_SeedGrass(object sender, DoWorkEventArgs e)
        {
            // do the work here..
            Game.Map map = _empire.Map;

            // Total cell count, the divisor for both passes' percentages.
            long cnt = map.MapDepth * map.MapHeight * map.MapWidth;
            long done = 0;
            int progress = 0;

            // Indexed [z, y, x] like the loops; cells that were not chosen stay null.
            Game.Grass[,,] grassCells = new Game.Grass[map.MapDepth, map.MapHeight, map.MapWidth];

            for (int z = 0; z < map.MapDepth; z++)
            {
                for (int y = 0; y < map.MapHeight; y++)
                {
                    for (int x = 0; x < map.MapWidth; x++)
                    {
                        // A cell qualifies only with a floor whose Floor value is 2 and with no
                        // wall, stairs, ramp or embedded floor.
                        if (map.Levels[z][y][x].HasFloor() 
                            && !map.Levels[z][y][x].HasWall() 
                            && !map.Levels[z][y][x].HasStairs() 
                            && !map.Levels[z][y][x].HasRamp() 
                            && !map.Levels[z][y][x].HasEmbeddedFloor() 
                            && map.Levels[z][y][x].Floor == 2)
                        {
                            grassCells[z, y, x] = new Game.Grass(new Microsoft.Xna.Framework.Vector3(
                                (float)x, 
                                (float)y, 
                                (float)z));
                        }

                        done++;
                        // done / cnt is taken as a double and scaled to 50. Example: with 10 by
                        // 100 by 100 cells, cnt is 100000, and after 25000 cells percent is 12.
                        // The second pass adds 50, so 25000 cells into it give 62.
                        int percent = (int)((double)((double)done / cnt) * 50);  //  50% is the work loop
                        // Reporting only when the whole percent rises keeps the calls to about one
                        // per percent instead of one per cell.
                        if (percent > progress)
                        {
                            progress = percent;
                            _worker.ReportProgress(progress);
                        }
                    }
                }
            }

            // done restarts for the second pass, while progress keeps its first-pass value. The
            // +50 below keeps the new percentages at or above it.
            done = 0;
            for (int z = 0; z < map.MapDepth; z++)
            {
                for (int y = 0; y < map.MapHeight; y++)
                {
                    for (int x = 0; x < map.MapWidth; x++)
                    {
                        // Grass is spawned only for chosen cells whose Cell() is not null.
                        if (grassCells[z , y , x] != null 
                            && grassCells[z, y, x].Cell() != null)
                        {
                            _empire.EntityManager.SpawnEntityImmediate(grassCells[z, y, x]);
                        }

                        done++;
                        int percent = (int)((double)((double)done / cnt) * 50) + 50;  //  50% is the work loop
                        if (percent > progress)
                        {
                            progress = percent;
                            _worker.ReportProgress(progress);
                        }
                    }
                }
            }
         

            _worker.ReportProgress(0);
        }

        /// <summary>
        /// The counter is cleared before the job, so the log line reports this run only.
        /// </summary>
        private void btnRemoveEnemies_Click(object sender, RoutedEventArgs e)
        {
            _dirty = true;
            btnRemoveEnemies.IsEnabled = false;
            removed = 0;
            _worker.DoWork += new DoWorkEventHandler(_worker_RemoveEnemies);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_RemoveEnemiesCompleted);
            _worker.RunWorkerAsync();
            EnableState();
        }

        private void _worker_RemoveEnemiesCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _worker.DoWork -= new DoWorkEventHandler(_worker_RemoveEnemies);
            _worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_worker_RemoveEnemiesCompleted);
            _dirty = true;
            Report(String.Format("{0} enemies removed.",removed));
            EnableState();
        }

        /// <summary>
        /// Deletes, from every cell of every level, each character whose RaceID is not Alpaca, Emu,
        /// Gnome, GnomeMerchant or Yak; those five are kept. Any other race is removed whether or
        /// not it has a checkbox, and removed grows by one per deletion.
        /// </summary>
        private void _worker_RemoveEnemies(object sender, DoWorkEventArgs e)
        {
            // do the work here..
            Game.Map map = _empire.Map;

            long cnt = map.MapDepth * map.MapHeight * map.MapWidth;
            long done = 0;
            int progress = 0;
            for (int z = 0; z < map.MapDepth; z++)
	        {
		        for (int y = 0; y < map.MapHeight; y++)
		        {
			        for (int x = 0; x < map.MapWidth; x++)
			        {
                        // The loop walks a copy of the cell's Characters list, so deleting a
                        // character cannot change the list being enumerated; foreach over a List
                        // that changes throws InvalidOperationException.
                        foreach(Game.Character character in new List<Game.Character>(map.Levels[z][y][x].Characters))
                        {
                            if (character.RaceID != GameLibrary.RaceID.Alpaca 
                                && character.RaceID != GameLibrary.RaceID.Emu 
                                && character.RaceID != GameLibrary.RaceID.Gnome && 
                                character.RaceID != GameLibrary.RaceID.GnomeMerchant && 
                                character.RaceID != GameLibrary.RaceID.Yak)
                            {
                                _empire.EntityManager.DeleteEntityImmediate(character);
                                removed++;
                            }
                        }
                        done++;
                        // There is a single pass, so the whole 0 to 100 range is used: percent is
                        // done / cnt times 100, truncated.
                        int percent = (int)((double)((double)done / cnt) * 100);
                        if (percent > progress)
                        {
                                progress = percent;
                                _worker.ReportProgress(progress);
                        }
                    }
                }
            }
            _worker.ReportProgress(0);
        }
             

                        
                    
            
        /// <summary>
        /// The preset buttons change only the controls; DifficultySettings is written when Save
        /// runs. The values are the ones checkGameMode tests, so saving right after pressing
        /// Peaceful saves GameMode.Peaceful.
        /// </summary>
        private void btnPeaceful_Click(object sender, RoutedEventArgs e)
        {
            _dirty = true;
            txtAtkRate.Text = "1";
            txtAtkSize.Text = "1";
            txtEnemyStr.Text = "1";
            chkIncOverTime.IsChecked = false;
            setEnemies(false);
            chkZombie.IsChecked = false;
            EnableState();
        }

        private void btnEasy_Click(object sender, RoutedEventArgs e)
        {
            _dirty = true;
            txtAtkRate.Text = "1";
            // String.Format uses the current culture. Under a comma-decimal culture this writes
            // 0,75, which float.Parse in the same culture reads back as 0.75.
            txtAtkSize.Text = String.Format("{0}", 0.75f);
            txtEnemyStr.Text = String.Format("{0}", 0.75f);
            chkIncOverTime.IsChecked = false;
            setEnemies(true);
            chkZombie.IsChecked = true;
            EnableState();
        }

        private void btnNormal_Click(object sender, RoutedEventArgs e)
        {
            _dirty = true;
            txtAtkRate.Text = "1";
            txtAtkSize.Text = "1";
            txtEnemyStr.Text = "1";
            chkIncOverTime.IsChecked = false;
            setEnemies(true);
            chkZombie.IsChecked = true;
            EnableState();
        }

        private void btnHard_Click(object sender, RoutedEventArgs e)
        {
            _dirty = true;
            // Hard uses 1.5, 1.25 and 1.25 with all races on, matching the Hard test in
            // checkGameMode.
            txtAtkRate.Text = String.Format("{0}", 1.5f);
            txtAtkSize.Text = String.Format("{0}", 1.25f);
            txtEnemyStr.Text = String.Format("{0}", 1.25f);
            chkIncOverTime.IsChecked = false;
            setEnemies(true);
            chkZombie.IsChecked = true;
            EnableState();
        }

        private void btnSuddenDeath_Click(object sender, RoutedEventArgs e)
        {
            _dirty = true;
            // Sudden Death sets the attack rate to 2 and is the only preset that checks
            // increase-over-time.
            txtAtkRate.Text = "2";
            txtAtkSize.Text = "1";
            txtEnemyStr.Text = "1";
            chkIncOverTime.IsChecked = true;
            setEnemies(true);
            chkZombie.IsChecked = true;
            EnableState();
        }

        /// <summary>
        /// Sets all thirteen race checkboxes to one value. Peaceful passes false; Easy, Normal,
        /// Hard and Sudden Death pass true.
        /// </summary>
        private void setEnemies(bool on_off)
        {
            chkBear.IsChecked = on_off;
            chkBeetle.IsChecked = on_off;
            chkBeetleCocoon.IsChecked = on_off;
            chkBlueOgre.IsChecked = on_off;
            chkGoblin.IsChecked = on_off;
            chkGolem.IsChecked = on_off;
            chkHoneyBadger.IsChecked = on_off;
            chkMant.IsChecked = on_off;
            chkMonitorLizard.IsChecked = on_off;
            chkOgre.IsChecked = on_off;
            chkSkeleton.IsChecked = on_off;
            chkSpider.IsChecked = on_off;
            chkZombie.IsChecked = on_off;
        }
        

        private void txtAtkRate_LostFocus(object sender, RoutedEventArgs e)
        {
            // Runs only with a game loaded, because both the fallback and the change test read
            // DifficultySettings.
            if (_empire != null)
       	    {
                // The value is limited to the range 0.5 to 2. Example: 3 becomes "2" and 0.2
                // becomes "0.5". Text that is not a number goes back to the stored value.
                float value;
                if (!float.TryParse(txtAtkRate.Text, out value))
                {
                    // The stored value is written with ToString in the current culture, so the
                    // float.Parse calls below can read it back.
                    txtAtkRate.Text = _empire.World.DifficultySettings.AttackRate.ToString();
                }

                if (float.Parse(txtAtkRate.Text) > 2)
                {
                    txtAtkRate.Text = "2";         
                }
                         
                if (float.Parse(txtAtkRate.Text) < 0.5)
                {
                    txtAtkRate.Text = String.Format("{0}", 0.5f);
                }
                        
                // _dirty is only ever raised here. Typing 1.5 over a stored 1 sets it, and typing
                // 1 again later leaves it set.
                _dirty = _dirty || float.Parse(txtAtkRate.Text) != _empire.World.DifficultySettings.AttackRate;
                EnableState();

            }
        }

        private void txtAtkSize_LostFocus(object sender, RoutedEventArgs e)
        {
            // Same rules as txtAtkRate_LostFocus, applied to AttackSize: fall back to the stored
            // value, clamp to 0.5 through 2, then compare.
            if (_empire != null)
            {
                float value;
                if (!float.TryParse(txtAtkSize.Text, out value))
                {
                    txtAtkSize.Text = _empire.World.DifficultySettings.AttackSize.ToString();
                }

                if (float.Parse(txtAtkSize.Text) > 2)
                {
                    txtAtkSize.Text = "2";
                }

                if (float.Parse(txtAtkSize.Text) < 0.5)
                {
                    txtAtkSize.Text = String.Format("{0}", 0.5f);
                }
                
                _dirty = _dirty || float.Parse(txtAtkSize.Text) != _empire.World.DifficultySettings.AttackSize;
                EnableState();
            }
            
        }

        private void txtEnemyStr_LostFocus(object sender, RoutedEventArgs e)
        {
            // Same rules again, applied to EnemyStrength.
            if (_empire != null)
            {
                float value;
                if (!float.TryParse(txtEnemyStr.Text, out value))
                {
                    txtEnemyStr.Text = _empire.World.DifficultySettings.EnemyStrength.ToString();
                }

                if (float.Parse(txtEnemyStr.Text) > 2)
                {
                    txtEnemyStr.Text = "2";
                }

                if (float.Parse(txtEnemyStr.Text) < 0.5)
                {
                    txtEnemyStr.Text = String.Format("{0}", 0.5f);
                }
 
                _dirty = _dirty || float.Parse(txtEnemyStr.Text) != _empire.World.DifficultySettings.EnemyStrength;
                EnableState();
            }
        }

        private void chkIncOverTime_Toggled(object sender, RoutedEventArgs e)
        {
            if (_empire != null)
	        {
                // Sets _dirty when the box differs from the stored IncreaseOverTime. As with the
                // text boxes, unchecking back does not clear it.
                _dirty = _dirty || (bool)chkIncOverTime.IsChecked != _empire.World.DifficultySettings.IncreaseOverTime;
                EnableState();
            }
        }

        private void chkBear_Toggled(object sender, RoutedEventArgs e)
        {
            if (_empire != null)
            {
                // Every race handler below follows this rule, each comparing its own box with
                // IsRaceAllowed for its RaceID.
                _dirty = _dirty || (bool)chkBear.IsChecked != _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Bear);
                EnableState();
            }
        }

        private void chkBeetle_Toggled(object sender, RoutedEventArgs e)
        {
            if (_empire != null)
            {
                _dirty = _dirty || (bool)chkBeetle.IsChecked != _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Beetle);
                EnableState();
            }
        }

        private void chkBeetleCocoon_Toggled(object sender, RoutedEventArgs e)
        {
            if (_empire != null)
            {
                _dirty = _dirty || (bool)chkBeetleCocoon.IsChecked != _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.BeetleCocoon);
                EnableState();
            }                                                    
        }

        private void chkBlueOgre_Toggled(object sender, RoutedEventArgs e)
        {
            if (_empire != null)
            {
                _dirty = _dirty || (bool)chkBlueOgre.IsChecked != _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.BlueOgre);
                EnableState();
            }  
        }

        private void chkGoblin_Toggled(object sender, RoutedEventArgs e)
        {
            if (_empire != null)
            {
                _dirty = _dirty || (bool)chkGoblin.IsChecked != _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Goblin);
                EnableState();
            }  
        }

        private void chkGolem_Toggled(object sender, RoutedEventArgs e)
        {
            if (_empire != null)
       	    {
                _dirty = _dirty || (bool)chkGolem.IsChecked != _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Golem);
                EnableState();
            }  
        }

        private void chkHoneyBadger_Toggled(object sender, RoutedEventArgs e)
        {
            if (_empire != null)
            {
                _dirty = _dirty || (bool)chkHoneyBadger.IsChecked != _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.HoneyBadger);
                EnableState();
            }    
        }

        private void chkMant_Toggled(object sender, RoutedEventArgs e)
        {
            if (_empire != null)
            {
                _dirty = _dirty || (bool)chkMant.IsChecked != _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Mant);
                EnableState();
            }                                                            
        }

        private void chkMonitorLizard_Toggled(object sender, RoutedEventArgs e)
        {
            if (_empire != null)
            {
                _dirty = _dirty || (bool)chkMonitorLizard.IsChecked != _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.MonitorLizard);
                EnableState();
            }                                           
        }

        private void chkOgre_Toggled(object sender, RoutedEventArgs e)
        {
            if (_empire != null)
            {
                _dirty = _dirty || (bool)chkOgre.IsChecked != _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Ogre);
                EnableState();
            }                            
        }

        private void chkSkeleton_Toggled(object sender, RoutedEventArgs e)
        {
            if (_empire != null)
            {
                _dirty = _dirty || (bool)chkSkeleton.IsChecked != _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Skeleton);
                EnableState();
            } 
        }

        private void chkSpider_Toggled(object sender, RoutedEventArgs e)
        {
            if (_empire != null)
            {
                _dirty = _dirty || (bool)chkSpider.IsChecked != _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Spider);
                EnableState();
            }                                  
        }

        private void chkZombie_Toggled(object sender, RoutedEventArgs e)
        {
            if (_empire != null)
            {
                _dirty = _dirty || (bool)chkZombie.IsChecked != _empire.World.DifficultySettings.IsRaceAllowed(GameLibrary.RaceID.Zombie);
                EnableState();
            }
        }
      
        /// <summary>
        /// This click leaves _dirty unchanged; the completion handler sets it.
        /// </summary>
        private void btnRevealMap_Click(object sender, RoutedEventArgs e)
        {
            btnRevealMap.IsEnabled = false;
            _worker.DoWork += new DoWorkEventHandler(_worker_RevealMap);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_RevealMapCompleted);
            _worker.RunWorkerAsync();
            EnableState();
        }

        private void _worker_RevealMapCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _worker.DoWork -= new DoWorkEventHandler(_worker_RevealMap);
            _worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_worker_RevealMapCompleted);
            _dirty = true;
            Report(String.Format("Map revealed."));
            EnableState();
        }
        
       /// <summary>
       /// Sets IsVisible on every cell of every level; nothing else in the cells changes.
       /// </summary>
       private void _worker_RevealMap(object sender, DoWorkEventArgs e)
        {
            // do the work here..
            Game.Map map = _empire.Map;

            long cnt = map.MapDepth * map.MapHeight * map.MapWidth;
            long done = 0;
            int progress = 0;

            for (int z = 0; z < map.MapDepth; z++)
            {
                for (int y = 0; y < map.MapHeight; y++)
                {
                    for (int x = 0; x < map.MapWidth; x++)
                    {
                        map.Levels[z][y][x].IsVisible = true;

                            done++;
                            int percent = (int)((double)((double)done / cnt) * 100);
                            if (percent > progress)
                            {
                                progress = percent;
                                _worker.ReportProgress(progress);
                            }
                    }
                }
            }
            _worker.ReportProgress(0);
        }

       
        /// <summary>
        /// chkSmartHide chooses between hiding every cell and the two-job smart hide. Only the
        /// smart path resets the counters it reports.
        /// </summary>
        private void btnHideMap_Click(object sender, RoutedEventArgs e)
        {
            btnHideMap.IsEnabled = false;
            if((bool) chkSmartHide.IsChecked)
            {
                cellsHidden = 0;
                cellsToHide = 0;
                cellsChecked = 0;
                _worker.DoWork += new DoWorkEventHandler(_worker_SmartHideMap);
                _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_SmartHideMapCompleted);
                _worker.RunWorkerAsync();
            }
            else
            {
                _worker.DoWork += new DoWorkEventHandler(_worker_HideMap);
                _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_HideMapCompleted);
                _worker.RunWorkerAsync();
            }

            EnableState();
        }

        /// <summary>
        /// The first smart-hide job has finished, so the second is started on the same worker with
        /// its own handlers. RunWorkerAsync is allowed here because IsBusy is already false when
        /// RunWorkerCompleted is raised. EnableState is not called, so the controls stay disabled
        /// until the second job completes.
        /// </summary>
        private void _worker_SmartHideMapCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _worker.DoWork -= new DoWorkEventHandler(_worker_SmartHideMap);
            _worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_worker_SmartHideMapCompleted);
            // Runs on the UI thread between the two jobs, after every cell was hidden, starting
            // from position (0, 0, 0) with false. The visibility it leaves is the input of the
            // second job.
            _empire.Map.PropagateVisibility(new Microsoft.Xna.Framework.Vector3(0, 0, 0), false);
            _worker.DoWork += new DoWorkEventHandler(_worker_SmartHideMap2);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_SmartHideMap2Completed);
            _worker.RunWorkerAsync();
        }
        
        /// <summary>
        /// Hides every cell, exactly as _worker_HideMap does.
        /// </summary>
        private void _worker_SmartHideMap(object sender, DoWorkEventArgs e)
        {
            // do the work here..
            Game.Map map = _empire.Map;

            long cnt = map.MapDepth * map.MapHeight * map.MapWidth;
            long done = 0;
            int progress = 0;

            for (int z = 0; z < map.MapDepth; z++)
            {
                for (int y = 0; y < map.MapHeight; y++)
                {
                    for (int x = 0; x < map.MapWidth; x++)
                    {
                        map.Levels[z][y][x].IsVisible = false;
                        
                        done++;
                        int percent = (int)((double)((double)done / cnt) * 100);
                        if (percent > progress)
                        {
                            progress = percent;
                            _worker.ReportProgress(progress);
                        }
                    }
                }
            }

            _worker.ReportProgress(0);
        }

        private void _worker_SmartHideMap2Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            _worker.DoWork -= new DoWorkEventHandler(_worker_SmartHideMap2);
            _worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_worker_SmartHideMap2Completed);
            _dirty = true;
            Report(String.Format("{0} cells checked: {1} of {2} non visible Walls are now...invisible!!!", cellsChecked, cellsHidden, cellsToHide));
            EnableState();
        }

        /// <summary>
        /// Second smart-hide job. For each cell that is still visible, it looks at the up to eight
        /// neighbours on the same level and hides the cell again when every neighbour inside the
        /// map has a wall. The test reads HasWall, not IsVisible, so cells hidden earlier in the
        /// pass do not change later results.
        /// </summary>
        private void _worker_SmartHideMap2(object sender, DoWorkEventArgs e)
        {
            // do the work here..
            Game.Map map = _empire.Map;

            long cnt = map.MapDepth * map.MapHeight * map.MapWidth;
            long done = 0;
            int progress = 0;

            // One flag per cell; a cell's flag is written and read only while that cell is
            // visited.
            bool[, ,] walledIn = new bool[map.MapDepth, map.MapHeight, map.MapWidth];

            for (int z = 0; z < map.MapDepth; z++)
            {
                for (int y = 0; y < map.MapHeight; y++)
                {
                    for (int x = 0; x < map.MapWidth; x++)
                    {

                        // Only cells that stayed visible after PropagateVisibility are examined
                        // and counted in cellsChecked.
                        if (map.Levels[z][y][x].IsVisible)
                        {
                            cellsChecked++;

                            // The cell counts as walled in until a neighbour without a wall is
                            // found.
                            walledIn[z, y, x] = true;

                            //check 8 neighbors!
                            // North West
                            if (y != 0 && x != 0)
                            {
                                // weed non solid cells out
                                if (!map.Levels[z][y - 1][x - 1].HasWall())
                                {
                                    walledIn[z, y, x] = false;
                                }
                            }
                            // North
                            if (y != 0)
                            {
                                // weed non solid cells out
                                if (!map.Levels[z][y - 1][x].HasWall())
                                {
                                    walledIn[z, y, x] = false;
                                }
                            }
                            // North East
                            if (y != 0 && x + 1 != map.MapWidth)
                            {
                                // weed non solid cells out
                                if (!map.Levels[z][y - 1][x + 1].HasWall())
                                {
                                    walledIn[z, y, x] = false;
                                }
                            }
                            // West
                            if (x != 0)
                            {
                                // weed non solid cells out
                                if (!map.Levels[z][y ][x - 1].HasWall())
                                {
                                    walledIn[z, y, x] = false;
                                }
                            }
                            // East
                            if (x + 1 != map.MapWidth)
                            {
                                // weed non solid cells out
                                if (!map.Levels[z][y][x + 1].HasWall())
                                {
                                    walledIn[z, y, x] = false;
                                }
                            }
                            // South West
                            if (y + 1 != map.MapHeight && x != 0)
                            {
                                // weed non solid cells out
                                if (!map.Levels[z][y + 1][x - 1].HasWall())
                                {
                                    walledIn[z, y, x] = false;
                                }
                            }
                            // South
                            if (y + 1 != map.MapHeight)
                            {
                                // weed non solid cells out
                                if (!map.Levels[z][y + 1][x].HasWall())
                                {
                                    walledIn[z, y, x] = false;
                                }
                            }
                            // South East
                            if (y + 1 != map.MapHeight && x + 1 != map.MapWidth)
                            {
                                // weed non solid cells out
                                if (!map.Levels[z][y + 1][x + 1].HasWall())
                                {
                                    walledIn[z, y, x] = false;
                                }
                            }

                            // Neighbours outside the map are skipped rather than counted as open.
                            // A corner cell at x = 0, y = 0 checks only East, South and South
                            // East, and is hidden when those three have walls.
                            if (walledIn[z, y, x])
                            {
                                cellsToHide++;
                                map.Levels[z][y][x].IsVisible = false;

                                // cellsHidden counts only cells whose IsVisible reads false after
                                // the assignment, while cellsToHide counts every walled-in cell;
                                // the completion log shows both with cellsChecked.
                                if (!map.Levels[z][y][x].IsVisible)
                                    cellsHidden++;
                            }
                        }

                        done++;
                        int percent = (int)((double)((double)done / cnt) * 100);
                        if (percent > progress)
                        {
                            progress = percent;
                            _worker.ReportProgress(progress);
                        }
                    }
                }
            }

            _worker.ReportProgress(0);
        }


        private void _worker_HideMapCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _worker.DoWork -= new DoWorkEventHandler(_worker_HideMap);
            _worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_worker_HideMapCompleted);
            _dirty = true;
            Report(String.Format("Map hidden."));
            Report(String.Format("To boldly go where (almost) no gnome has gone bofore."));
            EnableState();
        }

        
        /// <summary>
        /// Sets IsVisible false on every cell; the bar runs from 0 to 100 in one pass.
        /// </summary>
        private void _worker_HideMap(object sender, DoWorkEventArgs e)
        {
            // do the work here..
            Game.Map map = _empire.Map;

            long cnt = map.MapDepth * map.MapHeight * map.MapWidth;
            long done = 0;
            int progress = 0;

            for (int z = 0; z < map.MapDepth; z++)
            {
                for (int y = 0; y < map.MapHeight; y++)
                {
                    for (int x = 0; x < map.MapWidth; x++)
                    {
                        map.Levels[z][y][x].IsVisible = false;

                        done++;
                        int percent = (int)((double)((double)done / cnt) * 100);
                        if (percent > progress)
                        {
                            progress = percent;
                            _worker.ReportProgress(progress);
                        }
                    }
                }
            }

            _worker.ReportProgress(0);
        }

        
        private void btnRevealOre_Click(object sender, RoutedEventArgs e)
        {
            btnRevealOre.IsEnabled = false;
            _worker.DoWork += new DoWorkEventHandler(_worker_RevealOre);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_RevealOreCompleted);
            _worker.RunWorkerAsync();
            EnableState();
        }

        private void _worker_RevealOreCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _worker.DoWork -= new DoWorkEventHandler(_worker_RevealOre);
            _worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_worker_RevealOreCompleted);
            _dirty = true;
            Report(String.Format("All ore revealed."));
            EnableState();
        }

       /// <summary>
       /// Only cells holding a Game.Mineral as embedded wall are made visible; all other cells keep
       /// their visibility.
       /// </summary>
       private void _worker_RevealOre(object sender, DoWorkEventArgs e)
        {
            // do the work here..
            Game.Map map = _empire.Map;

            long cnt = map.MapDepth * map.MapHeight * map.MapWidth;
            long done = 0;
            int progress = 0; 
            for (int z = 0; z < map.MapDepth; z++)
            {
                for (int y = 0; y < map.MapHeight; y++)
                {
                    for (int x = 0; x < map.MapWidth; x++)
                    {
                        if(map.Levels[z][y][x].HasEmbeddedWall() && map.Levels[z][y][x].EmbeddedWall is Game.Mineral)
                        {
                            map.Levels[z][y][x].IsVisible = true;
                        }

                        done++;
                        int percent = (int)((double)((double)done / cnt) * 100);
                        if (percent > progress)
                        {
                            progress = percent;
                            _worker.ReportProgress(progress);
                        }
                    }
                }
            }
            _worker.ReportProgress(0);
        }
       
              
        private void btnExpandOre_Click(object sender, RoutedEventArgs e)
        {
            btnExpandOre.IsEnabled = false;
            _worker.DoWork += new DoWorkEventHandler(_worker_ExpandOre);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_ExpandOreCompleted);
            _worker.RunWorkerAsync();
            EnableState();
        }

        private void _worker_ExpandOreCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _worker.DoWork -= new DoWorkEventHandler(_worker_ExpandOre);
            _worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_worker_ExpandOreCompleted);
            _dirty = true;
            Report(String.Format("Ore expanded one step."));
            EnableState();
        }

        /// <summary>
        /// Spreads each ore one step. The first pass finds every cell whose embedded wall is a
        /// Game.Mineral and plans a new Mineral of the same MaterialID in each same-level neighbour
        /// to the north, west, south and east. A neighbour qualifies only with a natural wall, no
        /// embedded wall and a Wall value of at least 4. The second pass spawns the plans. Because
        /// planning reads the map before any spawn, ore placed in this run does not spread again
        /// until the next click.
        /// </summary>
        private void _worker_ExpandOre(object sender, DoWorkEventArgs e)
        {
            // do the work here..
            Game.Map map = _empire.Map;

            long cnt = map.MapDepth * map.MapHeight * map.MapWidth;
            long done = 0;
            int progress = 0;

            // Holds one planned Mineral per cell, indexed [z, y, x], and a later source overwrites
            // an earlier plan for the same cell. Example: a target between a Copper source to its
            // west and an Iron source to its east gets Iron, because the east source is visited
            // later in the x loop.
            Game.Mineral[, ,] oreCells = new Game.Mineral[map.MapDepth, map.MapHeight, map.MapWidth];

            for (int z = 0; z < map.MapDepth; z++)
            {
                for (int y = 0; y < map.MapHeight; y++)
                {
                    for (int x = 0; x < map.MapWidth; x++)
                    {
                        if (map.Levels[z][y][x].EmbeddedWall is Game.Mineral)
                        {
                            Game.Mineral sourceore = map.Levels[z][y][x].EmbeddedWall as Game.Mineral;
                            if(null != sourceore)
                            {
                                // Each direction is checked only when the neighbour lies inside
                                // the map: y != 0 for north, x != 0 for west, and y + 1 or x + 1
                                // below the height or width for south and east.
                                if(y != 0)
                                {
                                // north
                                    if(!map.Levels[z][y-1][x].HasEmbeddedWall() && map.Levels[z][y-1][x].HasNaturalWall())
                                        if(map.Levels[z][y-1][x].Wall >= 4)
                                            oreCells[z,y-1,x] = new Game.Mineral(new Microsoft.Xna.Framework.Vector3(
                                            (float)x, 
                                            (float)(y-1), 
                                            (float)z), 
                                            sourceore.MaterialID);
                                }
                                if(x != 0)
                                {
                                // west
                                    if(!map.Levels[z][y][x-1].HasEmbeddedWall() && map.Levels[z][y][x-1].HasNaturalWall())
                                        if(map.Levels[z][y][x-1].Wall >= 4)
                                        oreCells[z,y,x-1] = new Game.Mineral(new Microsoft.Xna.Framework.Vector3(
                                            (float)(x-1), 
                                            (float)y, 
                                            (float)z), 
                                            sourceore.MaterialID);

                                }
                                if(y+1 != map.MapHeight)
                                {
                                // south
                                    if(!map.Levels[z][y+1][x].HasEmbeddedWall() && map.Levels[z][y+1][x].HasNaturalWall())
                                        if(map.Levels[z][y+1][x].Wall >= 4)
                                            oreCells[z,y+1,x] = new Game.Mineral(new Microsoft.Xna.Framework.Vector3(
                                            (float)x, 
                                            (float)(y+1), 
                                            (float)z), 
                                            sourceore.MaterialID);

                                }
                                if(x+1 != map.MapWidth)
                                {
                                // east
                                    if(!map.Levels[z][y][x+1].HasEmbeddedWall() && map.Levels[z][y][x+1].HasNaturalWall())
                                        if(map.Levels[z][y][x+1].Wall >= 4)
                                            oreCells[z,y,x+1] = new Game.Mineral(new Microsoft.Xna.Framework.Vector3(
                                            (float)(x+1), 
                                            (float)y, 
                                            (float)z), 
                                            sourceore.MaterialID);

                                }
                            }
                        }

                       
                        done++;
                        // As in _worker_SeedGrass, the planning pass fills the bar from 0 to 50
                        // and the spawning pass from 50 to 100.
                        int percent = (int)((double)((double)done / cnt) * 50);  //  50% is the work loop
                        if (percent > progress)
                        {
                            progress = percent;
                            _worker.ReportProgress(progress);
                        }
                    }
                }
            }


            done = 0;
            for (int z = 0; z < map.MapDepth; z++)
            {
                for (int y = 0; y < map.MapHeight; y++)
                {
                    for (int x = 0; x < map.MapWidth; x++)
                    {
                        // A plan is spawned only where Cell() is not null.
                        if (oreCells[z , y , x] != null 
                            && oreCells[z,y,x].Cell() != null)
                        {
                            _empire.EntityManager.SpawnEntityImmediate(oreCells[z, y, x]);
                        }

                        done++;
                        int percent = (int)((double)((double)done / cnt) * 50) + 50;  //  50% is the second work loop
                        if (percent > progress)
                        {
                            progress = percent;
                            _worker.ReportProgress(progress);
                        }
                    }
                }
            }
         

            _worker.ReportProgress(0);
        }

        private void txtFromLvl_LostFocus(object sender, RoutedEventArgs e)
        {
            // Level entries are limited to the range -99 to 0. Text that is not a whole number goes
            // back to the box's start value.
            int level;
            if (!int.TryParse(txtFromLvl.Text, out level))
            {
                txtFromLvl.Text = "0";
            }

            if (int.Parse(txtFromLvl.Text) > 0)
            {
                txtFromLvl.Text = "0";
            }

            if (int.Parse(txtFromLvl.Text) < -99)
            {
                txtFromLvl.Text = "-99";
            }
        }

        private void txtToLvl_LostFocus(object sender, RoutedEventArgs e)
        {
            int level;
            // Text that is not a whole number becomes -99 here, the low end of the range.
            if (!int.TryParse(txtToLvl.Text, out level))
            {
                txtToLvl.Text = "-99";
            }

            if (int.Parse(txtToLvl.Text) > 0)
            {
                txtToLvl.Text = "0";
            }

            if (int.Parse(txtToLvl.Text) < -99)
            {
                txtToLvl.Text = "-99";
            }
        }

        /// <summary>
        /// Reads levels and ore names on the UI thread and hands them to the worker as one
        /// semicolon-separated string, because WPF controls may be used only from their own thread.
        /// The From box ends up holding the higher level: a From of -10 and a To of -3 are swapped
        /// to -3 and -10, and the log line then shows 28 and 35, which is 25 minus each level.
        /// </summary>
        private void btnConvertOre_Click(object sender, RoutedEventArgs e)
        {
            btnConvertOre.IsEnabled = false;
            // int.Parse throws FormatException on text that is not a whole number. The LostFocus
            // handlers keep these boxes to whole numbers once they have lost focus.
            int lvlfrom = int.Parse(txtFromLvl.Text);
            int lvlto = int.Parse(txtToLvl.Text);
            if (lvlfrom < lvlto)
            {
                string swap = txtFromLvl.Text;
                txtFromLvl.Text = txtToLvl.Text;
                txtToLvl.Text = swap; 
            }


            Report(String.Format("von: {0} bis: {1}", (25-int.Parse(txtFromLvl.Text)), (25-int.Parse(txtToLvl.Text))));
 
            _worker.DoWork += new DoWorkEventHandler(_worker_ConvertOre);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_ConvertOreCompleted);

            // Each selected item is read as a ComboBoxItem, and its Content text is the ore name
            // that the worker maps to a material ID.
            string textFrom = ((ComboBoxItem)cmbFromOre.SelectedItem).Content.ToString();
            string textTo = ((ComboBoxItem)cmbToOre.SelectedItem).Content.ToString();

            // Example argument: Coal;Iron;-3;-10. The levels are sent as the box text after the
            // swap.
            _worker.RunWorkerAsync(textFrom+";"+textTo+";"+txtFromLvl.Text+";"+txtToLvl.Text);
            EnableState();
        }

        /// <summary>
        /// Reads the combo boxes and level boxes again for the log line. They still hold the values
        /// that were sent, because EnableState kept them disabled while the job ran.
        /// </summary>
        private void _worker_ConvertOreCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _worker.DoWork -= new DoWorkEventHandler(_worker_ConvertOre);
            _worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_worker_ConvertOreCompleted);
            _dirty = true;
            string textFrom = ((ComboBoxItem)cmbFromOre.SelectedItem).Content.ToString();
            string textTo = ((ComboBoxItem)cmbToOre.SelectedItem).Content.ToString();

            int from = int.Parse(txtFromLvl.Text);
            int to = int.Parse(txtToLvl.Text);

            Report(String.Format("Ore converted from {0} to {1} from level {2} to {3}.", textFrom, textTo, from, to));
            EnableState();
        }
        /// <summary>
        /// Splits the argument into ore names and levels. Every mineral of the first ore that lies
        /// in the level range is replaced with a new mineral of the second ore at the same
        /// position.
        /// </summary>
        private void _worker_ConvertOre(object sender, DoWorkEventArgs e)
        {
            string eArg = (string)e.Argument;

            string[] arguments = eArg.Split(';');
            string textFrom = arguments[0];
            string textTo = arguments[1];
            string from = arguments[2];
            string to = arguments[3];

            // These are the same material IDs that the Debug button lists.
            int fromMaterialID = 0;
            // A name without an entry below leaves its ID at 0.
            int toMaterialID = 0;
            if (textFrom == "Coal")
                fromMaterialID = 18;
            if (textFrom == "Copper")
                fromMaterialID = 19;
            if (textFrom == "Tin")
                fromMaterialID = 21;
            if (textFrom == "Malachite")
                fromMaterialID = 20;
            if (textFrom == "Iron")
                fromMaterialID = 23;
            if (textFrom == "Lead")
                fromMaterialID = 25;
            if (textFrom == "Silver")
                fromMaterialID = 26;
            if (textFrom == "Gold")
                fromMaterialID = 27;
            if (textFrom == "Platinum")
                fromMaterialID = 29;

            if (textTo == "Coal")
                toMaterialID = 18;
            if (textTo == "Copper")
                toMaterialID = 19;
            if (textTo == "Tin")
                toMaterialID = 21;
            if (textTo == "Malachite")
                toMaterialID = 20;
            if (textTo == "Iron")
                toMaterialID = 23;
            if (textTo == "Lead")
                toMaterialID = 25;
            if (textTo == "Silver")
                toMaterialID = 26;
            if (textTo == "Gold")
                toMaterialID = 27;
            if (textTo == "Platinum")
                toMaterialID = 29;
            
            Game.Map map = _empire.Map;

            // Both levels are at most 0, so 25 - lvlfrom and 25 - lvlto are at least 25. With From
            // -3 and To -10, z runs from 28 through 35.
            int lvlfrom = int.Parse(from);
            int lvlto = int.Parse(to);

            // do the work here..

            long cnt = map.MapDepth * map.MapHeight * map.MapWidth;
            long done = 0;
            int progress = 0;
            for (int z = 0; z < map.MapDepth; z++)
            {
                for (int y = 0; y < map.MapHeight; y++)
                {
                    for (int x = 0; x < map.MapWidth; x++)
                    {
                        // Level L is z 25 - L, as the click handler reports; "from" is the higher level.
                        if (map.Levels[z][y][x].HasEmbeddedWall() && map.Levels[z][y][x].EmbeddedWall is Game.Mineral
                            && ((Game.Mineral)map.Levels[z][y][x].EmbeddedWall).MaterialID == fromMaterialID
                            && z >= 25 - lvlfrom && z <= 25 - lvlto)
                        {
                                // The position is captured before the old mineral is deleted, so
                                // the replacement takes its place. Unlike the other tools, this
                                // one spawns the replacement with SpawnEntity rather than
                                // SpawnEntityImmediate.
                                var pos = map.Levels[z][y][x].EmbeddedWall.Position;
                                Game.Mineral newmineral = new Game.Mineral(pos, toMaterialID);

                                _empire.EntityManager.DeleteEntityImmediate(map.Levels[z][y][x].EmbeddedWall);


                                _empire.EntityManager.SpawnEntity(newmineral);
                        }

                        done++;
                        int percent = (int)((double)((double)done / cnt) * 100);
                        if (percent > progress)
                        {
                            progress = percent;
                            _worker.ReportProgress(progress);
                        }
                    }
                }
            }
            _worker.ReportProgress(0);
        }

        /// <summary>
        /// The tree names go to the worker in one string, as in btnConvertOre_Click; for example,
        /// Apple;Pine.
        /// </summary>
        private void btnConvertTrees_Click(object sender, RoutedEventArgs e)
        {
            btnConvertTrees.IsEnabled = false;
            _worker.DoWork += new DoWorkEventHandler(_worker_ConvertTrees);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_ConvertTreesCompleted);
            string textFrom = ((ComboBoxItem)cmbFromTrees.SelectedItem).Content.ToString();
            string textTo = ((ComboBoxItem)cmbToTrees.SelectedItem).Content.ToString();
            _worker.RunWorkerAsync(textFrom+";"+textTo);
            EnableState();
        }

        private void _worker_ConvertTreesCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _worker.DoWork -= new DoWorkEventHandler(_worker_ConvertTrees);
            _worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_worker_ConvertTreesCompleted);
            _dirty = true;
            string textFrom = ((ComboBoxItem)cmbFromTrees.SelectedItem).Content.ToString();
            string textTo = ((ComboBoxItem)cmbToTrees.SelectedItem).Content.ToString();
            Report(String.Format("Trees converted from {0} to {1}.", textFrom, textTo)); 
            EnableState();
        }
        /// <summary>
        /// Changes trees in place instead of replacing them. Each Tree whose Material equals the
        /// source ID gets two non-public fields set: one to the target material ID, and one to a
        /// flag that is true only when the target is Apple, ID 33.
        /// </summary>
        private void _worker_ConvertTrees(object sender, DoWorkEventArgs e)
        {
            int fromMaterialID=0;
            int toMaterialID=0;

            string eArg = (string)e.Argument;

            string[] arguments = eArg.Split(';');
            string textFrom = arguments[0];
            string textTo = arguments[1];

            if(textFrom == "Apple")
                fromMaterialID = 33;
            if(textFrom == "Birch")
                fromMaterialID = 17;
            if(textFrom == "Pine")
                fromMaterialID = 15;

            if(textTo == "Apple")
                toMaterialID = 33;
            if(textTo == "Birch")
                toMaterialID = 17;
            if(textTo == "Pine")
                toMaterialID = 15;
            
            int cnt=0;
            int done=0;
            int progress=0;

            // The entity manager's non-public entity dictionary and the two Tree fields are looked
            // up by name through reflection, so the names must match the field names exactly.
            // GetField returns null for a name it does not find, and the GetValue or SetValue call
            // on that null then throws NullReferenceException.
            FieldInfo entitiesInfo = typeof(Game.GameEntityManager).GetField("ceb031ddd44ad942449931ffd587e4056", BindingFlags.Instance | BindingFlags.NonPublic);
            Dictionary<uint, Game.GameEntity> entities= (Dictionary<uint, Game.GameEntity>)entitiesInfo.GetValue(_empire.EntityManager);
            FieldInfo materialIDInfo = typeof(Game.Tree).GetField("c316d2a7d426f30a469819830855eb50c", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo isAppleTreeInfo = typeof(Game.Tree).GetField("c4a19a2f291d2fa728bd9d768e5fd8910", BindingFlags.NonPublic | BindingFlags.Instance);
            // Progress here counts entities, not map cells. With no entities, the loop body never
            // runs.
            cnt = entities.Count;
            done = 0;
            progress = 0;
            // The live dictionary is enumerated directly. Inside the loop only field values change
            // and no entity is added or removed, unlike _worker_ConvertAnimals, which enumerates a
            // copy.
            foreach (Game.GameEntity entity in entities.Values)
	        {
                Game.Tree treeEntity = entity as Game.Tree;
                if (null != treeEntity)
                {
                    if (treeEntity.Material == fromMaterialID)
                    {
                        materialIDInfo.SetValue(treeEntity, toMaterialID);
                        // Any target other than Apple, including 0 from an unknown name, clears
                        // the flag.
                        if (toMaterialID == 33)
                            isAppleTreeInfo.SetValue(treeEntity, true);
                        else
                            isAppleTreeInfo.SetValue(treeEntity, false);
                    }
                }
                
                
                done++;
                int percent = (int)((double)((double)done / cnt) * 100);
                if (percent > progress)
                {
                    progress = percent;
                    _worker.ReportProgress(progress);
                }
            }
            _worker.ReportProgress(0);
        }
                        
       
                
        private void btnConvertAnimals_Click(object sender, RoutedEventArgs e)
        {
            btnConvertAnimals.IsEnabled = false;
            _worker.DoWork += new DoWorkEventHandler(_worker_ConvertAnimals);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_ConvertAnimalsCompleted);
            string textFrom = ((ComboBoxItem)cmbFromAnimals.SelectedItem).Content.ToString();
            string textTo = ((ComboBoxItem)cmbToAnimals.SelectedItem).Content.ToString();
            _worker.RunWorkerAsync(textFrom+";"+textTo);
            EnableState();
        }

        private void _worker_ConvertAnimalsCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _worker.DoWork -= new DoWorkEventHandler(_worker_ConvertAnimals);
            _worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_worker_ConvertAnimalsCompleted);
            _dirty = true;
            string textFrom = ((ComboBoxItem)cmbFromAnimals.SelectedItem).Content.ToString();
            string textTo = ((ComboBoxItem)cmbToAnimals.SelectedItem).Content.ToString();
            Report(String.Format("Animals converted from {0} to {1}.", textFrom, textTo));
            EnableState();
        }
        /// <summary>
        /// Converts animals by replacing them: each Character of the source race is replaced by a
        /// new Character of the target race, at the same position and in the same faction. A name
        /// that matches none of Alpaca, Emu and Yak leaves its race at (RaceID)0.
        /// </summary>
        private void _worker_ConvertAnimals(object sender, DoWorkEventArgs e)
        {
            GameLibrary.RaceID fromRace = 0;
            GameLibrary.RaceID toRace = 0;

            string eArg = (string)e.Argument;

            string[] arguments = eArg.Split(';');
            string textFrom = arguments[0];
            string textTo = arguments[1];

            if (textFrom == "Alpaca")
                fromRace = GameLibrary.RaceID.Alpaca;
            if (textFrom == "Emu")
                fromRace = GameLibrary.RaceID.Emu;
            if (textFrom == "Yak")
                fromRace = GameLibrary.RaceID.Yak;


            if (textTo == "Alpaca")
                toRace = GameLibrary.RaceID.Alpaca;
            if (textTo == "Emu")
                toRace = GameLibrary.RaceID.Emu;
            if (textTo == "Yak")
                toRace = GameLibrary.RaceID.Yak;

            int cnt = 0;
            int done = 0;
            int progress = 0;

            FieldInfo entitiesInfo = typeof(Game.GameEntityManager).GetField("ceb031ddd44ad942449931ffd587e4056", BindingFlags.Instance | BindingFlags.NonPublic);
            Dictionary<uint, Game.GameEntity> entities = (Dictionary<uint, Game.GameEntity>)entitiesInfo.GetValue(_empire.EntityManager);
            cnt = entities.Count;
            done = 0;
            progress = 0;
            // A copy of the values is enumerated, because entities are deleted and spawned inside
            // the loop, and changing a Dictionary during a foreach over it throws
            // InvalidOperationException. Replacements are not in the copy, so none is converted
            // again, even when source and target are the same race.
            foreach (Game.GameEntity entity in new List<Game.GameEntity>(entities.Values))
            {
                Game.Character characterEntity = entity as Game.Character;
                if (null != characterEntity)
                {
                    if (characterEntity.RaceID == fromRace)
                    {
                        // Built before the delete, while Position and FactionID can still be read
                        // from the old character; nothing else is carried over.
                        Game.Character replacement = new Game.Character(characterEntity.Position, toRace, characterEntity.FactionID);
                        // A pastured animal is taken off its pasture before it is deleted.
                        if (null != characterEntity.Pasture)
                        {
                            characterEntity.Pasture.UnpastureAnimal(characterEntity);
                        }
                        
                        _empire.EntityManager.DeleteEntityImmediate(characterEntity);
                        _empire.EntityManager.SpawnEntityImmediate(replacement);
                  }
                }

                done++;
                int percent = (int)((double)((double)done / cnt) * 100);
                if (percent > progress)
                {
                    progress = percent;
                    _worker.ReportProgress(progress);
                }
            }
            _worker.ReportProgress(0);
        }

        
//------- Begin Water level conversion
     #region water
       private void btnRemoveWater_Click(object sender, RoutedEventArgs e)
        {
            btnRemoveWater.IsEnabled = false;
            _worker.DoWork += new DoWorkEventHandler(_worker_RemoveWater);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_RemoveWaterCompleted);
            _worker.RunWorkerAsync();
            EnableState();
        }
        private void _worker_RemoveWaterCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _worker.DoWork -= new DoWorkEventHandler(_worker_RemoveWater);
            _worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_worker_RemoveWaterCompleted);
            _dirty = true;
            Report(String.Format("Water removed."));
            EnableState();
        }

        /// <summary>
        /// Removes the liquid from every cell holding a Game.Liquid, except on the last level. z
        /// &lt; MapDepth - 1 leaves z = MapDepth - 1 untouched, so with a depth of 128, levels 0
        /// through 126 are cleared.
        /// </summary>
        private void _worker_RemoveWater(object sender, DoWorkEventArgs e)
        {
            // do the work here..
            Game.Map map = _empire.Map;
            long cnt = map.MapDepth * map.MapHeight * map.MapWidth;
            long done = 0;
            int progress = 0;
            
            for (int z = 0; z < map.MapDepth; z++)
	        {
	            for (int y = 0; y < map.MapHeight; y++)
	            {
			        for (int x = 0; x < map.MapWidth; x++)
			        {
			            if(map.Levels[z][y][x].Liquid is Game.Liquid && z < map.MapDepth-1)
			            {
			                map.Levels[z][y][x].RemoveLiquid();
			            
			            }
			        
                        done++;
                        int percent = (int)((double)((double)done / cnt) * 100);
                        if (percent > progress)
                        {
                                progress = percent;
                                _worker.ReportProgress(progress);
                        }
			        }
			    }
            }
            _worker.ReportProgress(0);
        }


                   
 #endregion
//------- End Water level conversion
        private void chkSound_Toggled(object sender, RoutedEventArgs e)
        {
            // Works with or without a loaded game. Checked, the music returns to the volume read
            // at startup; unchecked, it is set to 0.
            if ((bool)chkSound.IsChecked )
            {
                Game.GnomanEmpire.Instance.AudioManager.SetMusicVolume(volume);
            }
            else
            {
                 Game.GnomanEmpire.Instance.AudioManager.SetMusicVolume(0);
            }
        }

        private void btnAddWater_Click(object sender, RoutedEventArgs e)
        {
            btnAddWater.IsEnabled = false;
            _worker.DoWork += new DoWorkEventHandler(_worker_AddWater);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_AddWaterCompleted);
            _worker.RunWorkerAsync();
            EnableState();
        }       
        private void _worker_AddWaterCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _worker.DoWork -= new DoWorkEventHandler(_worker_AddWater);
            _worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_worker_AddWaterCompleted);
            _dirty = true;
            Report(String.Format("Water added."));
            EnableState();
        }
        
        /// <summary>
        /// Spawns one water Liquid in each open cell of levels 26 and 27 only, so a map with 26 or
        /// fewer levels gets no water.
        /// </summary>
        private void _worker_AddWater(object sender, DoWorkEventArgs e)
        {
            // do the work here..
            Game.Map map = _empire.Map;
            long cnt = map.MapDepth * map.MapHeight * map.MapWidth;
            long done = 0;
            int progress = 0;
            for (int z = 0; z < map.MapDepth; z++)
	        {
	            for (int y = 0; y < map.MapHeight; y++)
	            {
			        for (int x = 0; x < map.MapWidth; x++)
			        {
			            // A cell qualifies with no wall, axle or stairs, and with either no floor
			            // or a natural one; a floor that is not natural excludes it. !HasFloor()
			            // || (HasFloor() && HasNaturalFloor()) gives the same result as
			            // !HasFloor() || HasNaturalFloor().
			            if((z == 26 || z == 27) 
			                && !map.Levels[z][y][x].HasWall() 
			                && !map.Levels[z][y][x].HasAxle() 
			                && !map.Levels[z][y][x].HasStairs() 
			                && (!map.Levels[z][y][x].HasFloor() || (map.Levels[z][y][x].HasFloor() 
			                    && map.Levels[z][y][x].HasNaturalFloor() ) ) )
			            {   
			                // Same constructor values as the water points in btnDebug_Click,
			                // except that the fifth argument is false here.
			                Game.Liquid waterLiquid = new Game.Liquid(new Microsoft.Xna.Framework.Vector3(
			                    (float)x, 
			                    (float)y, 
			                    (float)z), 13, 
			                    1f, 
			                    new Microsoft.Xna.Framework.Vector3(0f, 0f, 0f), false, false);
			                
			                _empire.EntityManager.SpawnEntityImmediate(waterLiquid);
			            }
			        
                        done++;
                        int percent = (int)((double)((double)done / cnt) * 100);
                        if (percent > progress)
                        {
                                progress = percent;
                                _worker.ReportProgress(progress);
                        }
			        }
			    }
            }
            _worker.ReportProgress(0);
        }
        private void btnNewWorld_Click(object sender, RoutedEventArgs e)
        {

            btnNewWorld.IsEnabled = false;
            _worker.DoWork += new DoWorkEventHandler(_worker_NewWorld);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_NewWorldCompleted);
            _worker.RunWorkerAsync();
            EnableState();
        }

        private void _worker_NewWorldCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _worker.DoWork -= new DoWorkEventHandler(_worker_NewWorld);
            _worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_worker_NewWorldCompleted);
            _dirty = true;
            Report(String.Format("World created."));
            EnableState();
        }

        /// <summary>
        /// Replaces the current map with a newly generated one on the worker thread. The options
        /// ask for Normal difficulty, a fixed kingdom name and a fixed seed, and DeleteMap runs
        /// before GenerateMap on the same Map object. No progress is reported until the final
        /// reset.
        /// </summary>
        private void _worker_NewWorld(object sender, DoWorkEventArgs e)
        {
            // generate new World with 256x256x128
            Game.Map map = _empire.Map;

            Game.CreateWorldOptions options = new Game.CreateWorldOptions();
            Game.DifficultySetting difficultySettings = new Game.DifficultySetting(Game.GameMode.Normal);

            difficultySettings.Difficulty = Game.GameMode.Normal;
            options.DifficultySettings = difficultySettings;

            // ResetTerrainDefaults runs after these three assignments, so any of them that it also
            // sets is overwritten.
            options.GroundFrequency = 0d;
            options.GroundHeight = 0d;
            options.GroundOctave = 0;
            options.ResetTerrainDefaults();
            options.KingdomName = "xXx ABC xXx";
            options.OffsetX = 0;
            options.OffsetY = 0;
            // The seed is a constant, so every run passes the same seed to GenerateMap.
            options.Seed = 19780705;
            options.SizeX = 256;
            options.SizeY = 256;
            options.SizeZ = 128;

            // The current map is deleted before generation, and the new world reaches disk only
            // through a later Save; the completion handler sets _dirty so that Save becomes
            // available.
            map.DeleteMap();
            map.GenerateMap(options);


            _worker.ReportProgress(0);
        }

    }
}
