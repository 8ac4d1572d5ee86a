/*
 * Checks the grid rules under the planners on a 4x4 PathPlanner. xUnit creates a new class
 * instance for each test, so each test starts from a fresh planner. Action indices 0 to 7 are the
 * eight neighbour offsets in row order, with y growing downward, as the last test shows. A
 * direction 0 to 7 keeps the allowed moves that face it, 9 keeps all eight and 8 keeps none.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PathPlanning.Tests
{
    /// <summary>
    /// The rules of MapState and PathPlanner that the planners rest on.
    /// </summary>
    public class PlannerRuleTests
    {
        private readonly PathPlanner planner = new PathPlanner(4);

        [Fact]
        public void EdgeCellsAllowOnlyMovesThatStayOnTheGrid()
        {
            MapState corner = planner._Map[0, 0];
            // Corner (0,0) allows only right (4), down-left... no: only right (4), down (6) and
            // down-right (7). The other actions hold Q value -500 and the allowed ones 0.
            Assert.Equal(new List<int> { 4, 6, 7 }, corner._ValidActionsAll);
            Assert.Equal(new List<double> { -500, -500, -500, -500, 0, -500, 0, 0 }, corner._QValues);
            // (3,1) is on the right edge, so actions 2, 4 and 7, which lead to x = 4, are left
            // out.
            Assert.Equal(new List<int> { 0, 1, 3, 5, 6 }, planner._Map[3, 1]._ValidActionsAll);
            Assert.Equal(8, planner._Map[1, 2]._ValidActionsAll.Count);
        }

        [Fact]
        public void DirectionKeepsTheThreeMovesFacingItThatAreAllowed()
        {
            MapState inner = planner._Map[1, 1];
            inner.SetActionsByDirection(0);
            // Direction 0 (up-left) keeps left, up-left and up, listed with the facing action in
            // the middle.
            Assert.Equal(new List<int> { 3, 0, 1 }, inner._ValidActionsByDirection);
            inner.SetActionsByDirection(9);
            Assert.Equal(Enumerable.Range(0, 8), inner._ValidActionsByDirection);
            inner.SetActionsByDirection(8);
            Assert.Empty(inner._ValidActionsByDirection);
            MapState corner = planner._Map[0, 0];
            corner.SetActionsByDirection(7);
            Assert.Equal(new List<int> { 4, 7, 6 }, corner._ValidActionsByDirection);
            corner.SetActionsByDirection(1);
            // Direction 1 points up from row 0, where actions 0, 1 and 2 are all off the grid.
            Assert.Empty(corner._ValidActionsByDirection);
        }

        [Fact]
        public void HighestQValueIsTakenOverTheDirectionListWithMinusOneForNoValue()
        {
            MapState inner = planner._Map[1, 1];
            inner.SetActionsByDirection(9);
            // Every value is 0 at this point, and the expected result is -1.
            Assert.Equal(-1, inner.QGetActionWithHighestQValue());
            inner._QValues[5] = 2;
            inner._QValues[3] = 2;
            // 3 and 5 tie at 2, and the expected 3 comes first in the list 0..7.
            Assert.Equal(3, inner.QGetActionWithHighestQValue());
            inner.SetActionsByDirection(1);
            inner._QValues[0] = 1;
            Assert.Equal(0, inner.QGetActionWithHighestQValue());

            inner.FindObstacles();
            inner._ObstaclesPositions[0] = 1;
            inner._ObstaclesPositions[1] = 1;
            MapState copy = inner.CopyTo(4, new System.Random());
            // With actions 0 and 1 flagged as obstacles, the copy is expected to choose 2, the
            // only remaining action of the direction-1 list.
            Assert.Equal(2, copy.QGetActionWithHighestQValue());
        }

        [Fact]
        public void BestDirectionPointsAtTheGoalAndStaysOnTheGoalItself()
        {
            MapState cell = planner._Map[2, 2];
            cell.SetBestDirectionToGoal(planner._Map[1, 1]);
            Assert.Equal(0, cell.GoalDirection);
            cell.SetBestDirectionToGoal(planner._Map[3, 2]);
            Assert.Equal(4, cell.GoalDirection);
            cell.SetBestDirectionToGoal(planner._Map[2, 3]);
            Assert.Equal(6, cell.GoalDirection);
            cell.SetBestDirectionToGoal(cell);
            // Pointing at the cell itself leaves the earlier direction, 6, unchanged.
            Assert.Equal(6, cell.GoalDirection);
        }

        [Fact]
        public void EqualsComparesGoalDirectionAndObstacleFlags()
        {
            MapState a = planner._Map[1, 1];
            MapState b = planner._Map[2, 2];
            a.FindObstacles();
            b.FindObstacles();
            Assert.True(a.Equals(b));
            planner._Map[3, 3].IsObstacle = true;
            // The flags are refreshed only by FindObstacles, so b must call it again before the
            // new obstacle at (3,3) counts.
            b.FindObstacles();
            Assert.False(a.Equals(b));
            planner._Map[3, 3].IsObstacle = false;
            b.FindObstacles();
            b.GoalDirection = 4;
            Assert.False(a.Equals(b));
        }

        [Fact]
        public void RLLMaxDiscountsDiagonalNeighboursBeforeComparing()
        {
            MapState cell = planner._Map[1, 1];
            planner._Map[1, 0].VValue = 50;
            planner._Map[2, 0].VValue = 50.3;
            // The diagonal (2,0) gives 50.3 × 0.99 = 49.797, which is less than the straight
            // neighbour's 50, so 50 wins.
            Assert.Equal(50, cell.RLLGetMaxNeighbour(0.99));
            planner._Map[2, 2].VValue = 60;
            // The diagonal (2,2) gives 60 × 0.99 = 59.4.
            Assert.Equal(59.4, cell.RLLGetMaxNeighbour(0.99), 6);
        }

        [Fact]
        public void ActionIndexIsTheNeighbourOffset()
        {
            int[,] offsets = { { -1, -1 }, { 0, -1 }, { 1, -1 }, { -1, 0 }, { 1, 0 }, { -1, 1 }, { 0, 1 }, { 1, 1 } };
            for (int i = 0; i < 8; i++)
                Assert.Same(planner._Map[1 + offsets[i, 0], 1 + offsets[i, 1]], planner._Map[1, 1]._NeighbourList[i]);
            // A neighbour off the grid is a cell marked as an obstacle with reward -10000.
            MapState offGrid = planner._Map[0, 0]._NeighbourList[0];
            Assert.True(offGrid.IsObstacle);
            Assert.Equal(-10000, offGrid.Reward);
        }
    }
}
