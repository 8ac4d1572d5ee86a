/*
 * Every test builds a MainForm and calls its click and mouse handlers directly, then reads the
 * planner state the form holds. The constructor already runs NewMapClick with the default size 16,
 * so a fresh form has a 16x16 map with its start at (0,0) and its goal at the bottom right.
 * WallForm and Block set obstacles by writing straight into Planner._Map rather than through
 * ObstaclesClick, so the layouts are fixed, not random. AssertWalk is the common check for any
 * path a planner returns. Test parallelization is turned off for the whole assembly, so the tests
 * run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PathPlanning.Tests
{
    /// <summary>
    /// Each job of the window, run through the form's own handlers.
    /// </summary>
    public class MainFormTests
    {
        /// <summary>
        /// A form on a new empty map of the given size.
        /// </summary>
        private static MainForm NewForm(int size)
        {
            // The constructor has already built a 16x16 map, so the size must be set and
            // NewMapClick called again to rebuild the planner at the size asked for.
            var form = new MainForm();
            form.SizeBox.Value = size;
            form.NewMapClick(null, EventArgs.Empty);
            return form;
        }

        /// <summary>
        /// A 6x6 map with a wall at x = 3 that leaves one gap, at (3,0).
        /// </summary>
        private static MainForm WallForm()
        {
            // Cells (3,1) to (3,5) are blocked, with the start at (0,0) and the goal at (5,5), so
            // any path to the goal has to pass through (3,0).
            var form = NewForm(6);
            for (int y = 1; y < 6; y++)
                Block(form, 3, y);
            return form;
        }

        /// <summary>
        /// Makes a cell an obstacle with the default obstacle reward.
        /// </summary>
        private static void Block(MainForm form, int x, int y)
        {
            // The reward -100 is the default of ObstacleRewardBox, so a map that is exported and
            // read back by LoadMap gets the same obstacle rewards.
            form.Planner._Map[x, y].IsObstacle = true;
            form.Planner._Map[x, y].Reward = -100;
        }

        /// <summary>
        /// The path starts at the start, steps to neighbouring cells only, touches no obstacle, and
        /// its length counts 1 a straight step and 1.41 a diagonal one.
        /// </summary>
        private static void AssertWalk(MainForm form, List<MapState> path, double length)
        {
            Assert.Same(form.Planner.StartState, path[0]);
            // Checks the reference, not the contents: the handler must have passed this same list
            // to ShowPath.
            Assert.Same(path, form._ShownPath);
            double steps = 0;
            for (int i = 1; i < path.Count; i++)
            {
                int dx = Math.Abs(path[i].XPosition - path[i - 1].XPosition);
                int dy = Math.Abs(path[i].YPosition - path[i - 1].YPosition);
                // dx + dy > 0 rejects a step that stays in place, and dx, dy <= 1 rejects a jump
                // of more than one cell.
                Assert.True(dx <= 1 && dy <= 1 && dx + dy > 0);
                // For example, (0,0) to (1,1) gives dx + dy = 2 and adds 1.41, while (0,0) to
                // (1,0) adds 1.
                steps += dx + dy == 2 ? 1.41 : 1;
            }
            Assert.DoesNotContain(path, s => s.IsObstacle);
            // The comparison is to 6 decimal places, which absorbs rounding from adding up the
            // 1.41 steps.
            Assert.Equal(steps, length, 6);
        }

        [Fact]
        public void NewMapHasStartAndGoalInOppositeCorners()
        {
            var form = new MainForm();
            Assert.Equal(16, form.Planner._Map.GetLength(0));
            form.SizeBox.Value = 10;
            form.NewMapClick(null, EventArgs.Empty);
            Assert.Equal(10, form.Planner._Map.GetLength(1));
            Assert.Same(form.Planner._Map[0, 0], form.Planner.StartState);
            Assert.Same(form.Planner._Map[9, 9], form.Planner.GoalState);
            Assert.Equal(100, form.Planner.GoalState.Reward);
        }

        [Fact]
        public void MouseClicksMoveStartAndGoal()
        {
            var form = new MainForm();
            int cell = form.CellSize();
            MapState oldGoal = form.Planner.GoalState;
            // At the default size a cell is 480 / 16 = 30 pixels, so x = 61 gives 61 / 30 = 2. The
            // +1 keeps the click inside the cell rather than on its edge.
            form.MapMouseDown(null, new MouseEventArgs(MouseButtons.Left, 1, 2 * cell + 1, 3 * cell + 1, 0));
            form.MapMouseDown(null, new MouseEventArgs(MouseButtons.Right, 1, 4 * cell + 1, 5 * cell + 1, 0));
            Assert.Same(form.Planner._Map[2, 3], form.Planner.StartState);
            Assert.Same(form.Planner._Map[4, 5], form.Planner.GoalState);
            Assert.Equal(100, form.Planner.GoalState.Reward);
            // oldGoal is the default goal (15,15). SetGoal must set its reward back to 0 when the
            // goal moves.
            Assert.Equal(0, oldGoal.Reward);
        }

        [Fact]
        public void ObstaclesFillAboutAQuarterAndClearMapEmptiesThem()
        {
            var form = new MainForm();
            form.ObstaclesClick(null, EventArgs.Empty);
            List<MapState> obstacles = form.Planner._Map.Cast<MapState>().Where(s => s.IsObstacle).ToList();
            // The default fill is 25% of 256 cells, about 64, and the wide range leaves room for
            // the random placement.
            Assert.InRange(obstacles.Count, 20, 110);
            Assert.All(obstacles, s => Assert.Equal(-100, s.Reward));
            Assert.False(form.Planner.StartState.IsObstacle || form.Planner.GoalState.IsObstacle);

            form.ClearMapClick(null, EventArgs.Empty);
            Assert.DoesNotContain(form.Planner._Map.Cast<MapState>(), s => s.IsObstacle);
            Assert.Equal(100, form.Planner.GoalState.Reward);
        }

        [Fact]
        public void QLearningFindsAPathAroundTheWallAndResetValuesDropsIt()
        {
            var form = WallForm();
            // If QGetPath fails, ShowPath is not called, and the Assert.Same inside AssertWalk
            // fails.
            form.QLearningClick(null, EventArgs.Empty);
            List<MapState> path = form.Planner._QPath;
            AssertWalk(form, path, form.Planner.QPathLength);
            Assert.Same(form.Planner.GoalState, path.Last());

            form.ResetValuesClick(null, EventArgs.Empty);
            Assert.Empty(form._ShownPath);
            // The start (0,0) is a corner, where off-grid actions hold -500, so the max is 0 only
            // if the reset put every allowed action back to 0.
            Assert.Equal(0.0, form.Planner.StartState._QValues.Max());
        }

        [Fact]
        public void LazyQTrainingLeavesTheMapAsItWas()
        {
            var form = WallForm();
            // The path walk runs before the snapshot, so the visit counts compared afterwards are
            // the ones it left.
            form.LazyQPathClick(null, EventArgs.Empty);
            int[] visits = form.Planner._Map.Cast<MapState>().Select(s => s.VisitCount).ToArray();
            int[,] before = form.Planner.CreateSimpleMap();
            MapState start = form.Planner.StartState;
            MapState goal = form.Planner.GoalState;
            form.TrainLazyQClick(null, EventArgs.Empty);
            Assert.NotEmpty(form.Planner._LQPolicyList);
            Assert.Equal(before, form.Planner.CreateSimpleMap());
            Assert.Equal(visits, form.Planner._Map.Cast<MapState>().Select(s => s.VisitCount));
            Assert.Same(start, form.Planner.StartState);
            Assert.Same(goal, form.Planner.GoalState);
        }

        [Fact]
        public void LazyQPathRunsStraightOnAnOpenMapAndAvoidsAnObstacle()
        {
            var form = NewForm(8);
            form.LazyQPathClick(null, EventArgs.Empty);
            // With no obstacles, the lazy Q path from (0,0) to (7,7) is expected to be the plain
            // diagonal (i,i).
            Assert.Equal(Enumerable.Range(0, 8).Select(i => form.Planner._Map[i, i]), form.Planner._LQPath);
            // Seven diagonal steps: 7 × 1.41 = 9.87.
            Assert.Equal(7 * 1.41, form.Planner.LQPathLength, 6);

            // (4,4) lies on that diagonal, so the path has to change after retraining. Only a
            // valid walk is required, not that it reaches the goal.
            Block(form, 4, 4);
            form.TrainLazyQClick(null, EventArgs.Empty);
            form.LazyQPathClick(null, EventArgs.Empty);
            AssertWalk(form, form.Planner._LQPath, form.Planner.LQPathLength);
        }

        [Fact]
        public void RLLGoesThroughTheGap()
        {
            var form = WallForm();
            form.RLLClick(null, EventArgs.Empty);
            List<MapState> path = form.Planner._RLLPath;
            AssertWalk(form, path, form.Planner.RLLPathLength);
            // (3,0) is the only gap in the wall, so a path that ends at the goal must contain it.
            Assert.Contains(form.Planner._Map[3, 0], path);
            Assert.Same(form.Planner.GoalState, path.Last());
        }

        [Fact]
        public void ExportedMapImportsTheSameAndRLLAvoidsItsObstacles()
        {
            var form = WallForm();
            string file = Path.GetTempFileName();
            form.SaveMap(file);
            // Row y = 1 holds only the wall cell at x = 3, written as code 1 among free cells
            // written as 0.
            Assert.Equal("0 0 0 1 0 0", File.ReadAllLines(file)[1]);

            var imported = new MainForm();
            // LoadMap takes the map size from the number of lines, here 6.
            imported.LoadMap(file);
            File.Delete(file);
            Assert.Equal(form.Planner.CreateSimpleMap(), imported.Planner.CreateSimpleMap());
            imported.RLLClick(null, EventArgs.Empty);
            AssertWalk(imported, imported.Planner._RLLPath, imported.Planner.RLLPathLength);
            Assert.Same(imported.Planner.GoalState, imported.Planner._RLLPath.Last());
        }
    }
}
