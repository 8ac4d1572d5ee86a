using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PathPlanning
{
    /// <summary>
    /// The main window: inputs and buttons on the left, the map on the right, one status line below.
    /// </summary>
    class MainForm : Form
    {
        public PathPlanner Planner;
        public int MapSize;
        public List<MapState> _ShownPath = new List<MapState>();
        public Panel MapPanel;
        public Label StatusLabel;
        public NumericUpDown SizeBox, FillBox, ObstacleRewardBox;
        public NumericUpDown EpisodesBox, AlphaBox, EpsilonBox, GammaBox;
        public NumericUpDown VariantBox, LQEpisodesBox, ScenariosBox;
        public ComboBox DirectionBox;
        private const int MapPixels = 480;

        public MainForm()
        {
            Text = "Path planning";
            ClientSize = new Size(MapPixels + 275, MapPixels + 40);
            var defaults = new PathPlanner(1);
            var column = new FlowLayoutPanel { Location = new Point(5, 5), Size = new Size(255, MapPixels) };
            SizeBox = AddInput(column, "Map size", 2, 100, 16, 0);
            FillBox = AddInput(column, "Fill %", 0, 100, 25, 0);
            ObstacleRewardBox = AddInput(column, "Obstacle reward", -1000, 0, -100, 0);
            AddButton(column, "New map", NewMapClick);
            AddButton(column, "Obstacles", ObstaclesClick);
            AddButton(column, "Clear map", ClearMapClick);
            AddButton(column, "Reset values", ResetValuesClick);
            EpisodesBox = AddInput(column, "Episodes", 1, 100000, 500, 0);
            AlphaBox = AddInput(column, "Alpha", 0, 1, (decimal)defaults.Alpha, 2);
            EpsilonBox = AddInput(column, "Epsilon", 0, 1, (decimal)defaults.Epsilon, 2);
            GammaBox = AddInput(column, "Gamma", 0, 1, (decimal)defaults.Gamma, 2);
            column.Controls.Add(new Label { Text = "Start direction", Size = new Size(130, 23), TextAlign = ContentAlignment.MiddleLeft });
            DirectionBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
            DirectionBox.Items.AddRange(new object[] { 0, 1, 2, 3, 4, 5, 6, 7, 9 });
            DirectionBox.SelectedItem = defaults.StartDirection;
            column.Controls.Add(DirectionBox);
            AddButton(column, "Q-learning", QLearningClick);
            AddButton(column, "RLL", RLLClick);
            VariantBox = AddInput(column, "Lazy Q variant", 1, 3, defaults.LQVariant, 0);
            LQEpisodesBox = AddInput(column, "Lazy Q episodes", 0, 10000, 20, 0);
            ScenariosBox = AddInput(column, "Scenarios", 1, 100000, 100, 0);
            AddButton(column, "Train lazy Q", TrainLazyQClick);
            AddButton(column, "Lazy Q path", LazyQPathClick);
            AddButton(column, "Export", ExportClick);
            AddButton(column, "Import", ImportClick);

            MapPanel = new Panel { Location = new Point(270, 5), Size = new Size(MapPixels + 1, MapPixels + 1) };
            MapPanel.Paint += MapPaint;
            MapPanel.MouseDown += MapMouseDown;
            StatusLabel = new Label { Location = new Point(5, MapPixels + 12), Size = new Size(MapPixels + 265, 23) };
            Controls.AddRange(new Control[] { column, MapPanel, StatusLabel });
            NewMapClick(this, EventArgs.Empty);
        }

        /// <summary>
        /// Adds a labelled number input to the input column.
        /// </summary>
        private NumericUpDown AddInput(Control column, string label, decimal min, decimal max, decimal value, int decimals)
        {
            column.Controls.Add(new Label { Text = label, Size = new Size(130, 23), TextAlign = ContentAlignment.MiddleLeft });
            var box = new NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = decimals, Increment = decimals > 0 ? 0.05m : 1, Value = value, Width = 90 };
            column.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Adds a button to the input column.
        /// </summary>
        private void AddButton(Control column, string text, EventHandler click)
        {
            var button = new Button { Text = text, Width = 115 };
            button.Click += click;
            column.Controls.Add(button);
        }

        /// <summary>
        /// Side of one cell on the map panel, in pixels.
        /// </summary>
        public int CellSize()
        {
            return MapPixels / MapSize;
        }

        /// <summary>
        /// Draws free cells white, obstacles black, the start green, the goal red and the last path blue.
        /// </summary>
        private void MapPaint(object sender, PaintEventArgs e)
        {
            int cell = CellSize();
            foreach (MapState state in Planner._Map)
            {
                Brush brush = state.IsObstacle ? Brushes.Black : Brushes.White;
                if (state == Planner.StartState) brush = Brushes.LimeGreen;
                if (state == Planner.GoalState) brush = Brushes.Red;
                var rectangle = new Rectangle(state.XPosition * cell, state.YPosition * cell, cell, cell);
                e.Graphics.FillRectangle(brush, rectangle);
                e.Graphics.DrawRectangle(Pens.Gray, rectangle);
            }
            if (_ShownPath.Count > 1)
            {
                using (var pen = new Pen(Color.Blue, 3))
                    e.Graphics.DrawLines(pen, _ShownPath.Select(s => new Point(s.XPosition * cell + cell / 2, s.YPosition * cell + cell / 2)).ToArray());
            }
        }

        /// <summary>
        /// Shows a path and a status line and redraws the map.
        /// </summary>
        private void ShowPath(List<MapState> path, string status)
        {
            _ShownPath = path;
            StatusLabel.Text = status;
            MapPanel.Invalidate();
        }

        /// <summary>
        /// Status line of a path: its length and number of cells.
        /// </summary>
        private string PathStatus(string method, double length, List<MapState> path)
        {
            return method + ": length " + length.ToString("0.##") + ", " + path.Count + " cells";
        }

        /// <summary>
        /// The goal carries reward 100, which RLL and Q-learning read; the old goal goes back to 0.
        /// </summary>
        private void SetGoal(MapState goal)
        {
            if (Planner.GoalState != null) Planner.GoalState.Reward = 0;
            Planner.GoalState = goal;
            goal.Reward = 100;
        }

        /// <summary>
        /// Copies the learning inputs into the planner.
        /// </summary>
        private void CopyInputs()
        {
            Planner.EpisodeCount = (int)EpisodesBox.Value;
            Planner.Alpha = (double)AlphaBox.Value;
            Planner.Epsilon = (double)EpsilonBox.Value;
            Planner.Gamma = (double)GammaBox.Value;
            Planner.StartDirection = (int)DirectionBox.SelectedItem;
            Planner.LQVariant = (int)VariantBox.Value;
            Planner.LQEpisodes = (int)LQEpisodesBox.Value;
        }

        /// <summary>
        /// A new empty map of the chosen size, the start top left and the goal bottom right.
        /// </summary>
        public void NewMapClick(object sender, EventArgs e)
        {
            MapSize = (int)SizeBox.Value;
            Planner = new PathPlanner(MapSize);
            Planner.StartState = Planner._Map[0, 0];
            SetGoal(Planner._Map[MapSize - 1, MapSize - 1]);
            ShowPath(new List<MapState>(), "New map " + MapSize + "x" + MapSize);
        }

        /// <summary>
        /// A left click on a cell makes it the start, a right click the goal.
        /// </summary>
        public void MapMouseDown(object sender, MouseEventArgs e)
        {
            int x = e.X / CellSize();
            int y = e.Y / CellSize();
            if (x >= MapSize || y >= MapSize) return;
            if (e.Button == MouseButtons.Left) Planner.StartState = Planner._Map[x, y];
            if (e.Button == MouseButtons.Right) SetGoal(Planner._Map[x, y]);
            MapPanel.Invalidate();
        }

        /// <summary>
        /// Places obstacles at random, about fill % of the cells, with the obstacle reward.
        /// </summary>
        public void ObstaclesClick(object sender, EventArgs e)
        {
            Planner.GenerateObstacles((int)FillBox.Value, (int)ObstacleRewardBox.Value, Planner._Map, MapSize);
            ShowPath(new List<MapState>(), "Obstacles placed");
        }

        /// <summary>
        /// Takes every obstacle away and forgets what was learnt.
        /// </summary>
        public void ClearMapClick(object sender, EventArgs e)
        {
            Planner.ResetStates(Planner._Map, MapSize);
            ShowPath(new List<MapState>(), "Map cleared");
        }

        /// <summary>
        /// Forgets what was learnt and the paths found.
        /// </summary>
        public void ResetValuesClick(object sender, EventArgs e)
        {
            Planner.ResetFunctionValues(Planner._Map, MapSize);
            ShowPath(new List<MapState>(), "Values reset");
        }

        /// <summary>
        /// Learns with Q-learning, going on from the values learnt so far, then walks the greedy path.
        /// </summary>
        public void QLearningClick(object sender, EventArgs e)
        {
            CopyInputs();
            Planner.QLearning();
            if (Planner.QGetPath())
                ShowPath(Planner._QPath, PathStatus("Q-learning", Planner.QPathLength, Planner._QPath) + ", " + Planner.Time.ElapsedMilliseconds + " ms");
        }

        /// <summary>
        /// Learns the lazy Q policy over random scenarios; the map stays as it was.
        /// </summary>
        public void TrainLazyQClick(object sender, EventArgs e)
        {
            CopyInputs();
            Planner.LQCreatePolicyByTraining((int)ScenariosBox.Value);
            StatusLabel.Text = "Lazy Q policy: " + Planner._LQPolicyList.Count + " entries, " + Planner.LQPolicyLearningTime.ElapsedMilliseconds + " ms";
        }

        /// <summary>
        /// Walks the map by the lazy Q policy.
        /// </summary>
        public void LazyQPathClick(object sender, EventArgs e)
        {
            CopyInputs();
            Planner.LQGetPath();
            ShowPath(Planner._LQPath, PathStatus("Lazy Q", Planner.LQPathLength, Planner._LQPath));
        }

        /// <summary>
        /// Backs values up from the goal, then follows the highest one from the start.
        /// </summary>
        public void RLLClick(object sender, EventArgs e)
        {
            CopyInputs();
            Planner.ReinforecementLearningLite();
            Planner.RLLGetPath();
            ShowPath(Planner._RLLPath, PathStatus("RLL", Planner.RLLPathLength, Planner._RLLPath) + ", " + Planner.Time.ElapsedMilliseconds + " ms");
        }

        /// <summary>
        /// Asks for a file and exports the map to it.
        /// </summary>
        public void ExportClick(object sender, EventArgs e)
        {
            using (var dialog = new SaveFileDialog { Filter = "Map files (*.txt)|*.txt|All files (*.*)|*.*" })
                if (dialog.ShowDialog(this) == DialogResult.OK) SaveMap(dialog.FileName);
        }

        /// <summary>
        /// Asks for a file and imports the map from it.
        /// </summary>
        public void ImportClick(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog { Filter = "Map files (*.txt)|*.txt|All files (*.*)|*.*" })
                if (dialog.ShowDialog(this) == DialogResult.OK) LoadMap(dialog.FileName);
        }

        /// <summary>
        /// Writes the codes of CreateSimpleMap: one line per row y, top first, the cells x separated by spaces.
        /// </summary>
        public void SaveMap(string path)
        {
            int[,] codes = Planner.CreateSimpleMap();
            File.WriteAllLines(path, Enumerable.Range(0, MapSize).Select(y => string.Join(" ", Enumerable.Range(0, MapSize).Select(x => codes[x, y]))));
            StatusLabel.Text = "Exported " + path;
        }

        /// <summary>
        /// Reads a map file back; obstacles get the obstacle reward and the goal reward 100.
        /// </summary>
        public void LoadMap(string path)
        {
            string[] lines = File.ReadAllLines(path);
            MapSize = lines.Length;
            int[,] codes = new int[MapSize, MapSize];
            for (int y = 0; y < MapSize; y++)
            {
                string[] cells = lines[y].Split(' ');
                for (int x = 0; x < MapSize; x++)
                    codes[x, y] = int.Parse(cells[x]);
            }
            Planner = new PathPlanner(MapSize);
            Planner.importMap(codes);
            foreach (MapState state in Planner._Map)
                if (state.IsObstacle) state.Reward = (int)ObstacleRewardBox.Value;
            SetGoal(Planner.GoalState);
            ShowPath(new List<MapState>(), "Imported " + path);
        }
    }
}
