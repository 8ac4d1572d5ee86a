/*
 * A grid cell, or a cell pattern, for reinforcement-learning path planning over eight move
 * actions. The edge pruning in InitiateValues shows that action k moves by a fixed offset: 0:
 * x-1,y-1; 1: y-1; 2: x+1,y-1; 3: x-1; 4: x+1; 5: x-1,y+1; 6: y+1; 7: x+1,y+1. A cell's valid
 * actions come either from the grid edges (InitiateValues) or from neighbour obstacle flags
 * (FindObstacles, then SetValidActions). SetActionsByDirection then narrows them to the goal's
 * side, and it must run before any Q method, because those methods read _ValidActionsByDirection.
 * CopyTo builds pattern states from goal direction and obstacle flags, and Equals compares those
 * two things.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PathPlanning
{
    class MapState
    {
        #region declarations
        public int Reward;
        private Random rng;
        /// <summary>
        /// Neighbour order is read as action order: FindObstacles and SetValidActions turn position
        /// k into action k, and RLLGetMaxNeighbour treats positions 0, 2, 5 and 7 as diagonals.
        /// </summary>
        public List<MapState> _NeighbourList;

        public int VisitCount;
        public int XPosition;
        public int YPosition;
        public bool IsObstacle = false;
        public bool IsUpdated = false;
        public double VValue;
        /// <summary>
        /// One entry per action index 0 to 7; -500 (set by InitiateValues) or -1000 (set by CopyTo)
        /// marks a blocked action.
        /// </summary>
        public List<double> _QValues;
        public List<int> _ValidActionsAll;

        /// <summary>
        /// Subset of _ValidActionsAll for the current goal side; it is null until
        /// SetActionsByDirection runs.
        /// </summary>
        public List<int> _ValidActionsByDirection;
        public int GoalDirection;
        /// <summary>
        /// One 0/1 flag per neighbour, 1 where that neighbour is an obstacle.
        /// </summary>
        public List<int> _ObstaclesPositions;
        #endregion

        #region building state objects
        public MapState(int x, int y, int gridsize, Random r)
        {
            VisitCount = 0;
            rng = r;
            XPosition = x; YPosition = y;
            InitiateValues(gridsize, false);
        }

        /// <summary>
        /// With offgrid true this builds a border cell: an obstacle with a -10000 reward, already
        /// marked updated and with a huge visit count. With false, only VisitCount and rng are set,
        /// so _QValues and the action lists stay null until the caller fills them, as CopyTo does.
        /// </summary>
        public MapState(bool offgrid, Random r)
        {
            VisitCount = 0;
            if (offgrid)
            {
                VisitCount = 2000000000;
                IsUpdated = true;
                IsObstacle = true;
                Reward = -10000;
            }
            rng = r;
        }

        /// <summary>
        /// Resets VisitCount, Q values and valid actions; with QvaluesOnly true, VValue and
        /// IsUpdated are kept. Actions that would leave the grid are removed and keep a Q of -500,
        /// while the rest start at 0. Example: at (0,0) the x test removes 0, 3 and 5, and the y
        /// test removes 1 and 2 (0 is already gone, so Remove just returns false), leaving 4, 6 and
        /// 7.
        /// </summary>
        public void InitiateValues(int gridsize, bool QvaluesOnly)
        {
            VisitCount = 0;
            if (!QvaluesOnly)
            {
                VValue = 0.0;
                IsUpdated = false;
            }
            _QValues = new List<double>();
            _ValidActionsAll = new List<int>();

            for (int i = 0; i < 8; i++)
            {
                _QValues.Add(-500.0);
                _ValidActionsAll.Add(i);
            }
            if (XPosition == 0)
            {
                _ValidActionsAll.Remove(0);
                _ValidActionsAll.Remove(3);
                _ValidActionsAll.Remove(5);
            }
            if (XPosition == gridsize - 1)
            {
                _ValidActionsAll.Remove(2);
                _ValidActionsAll.Remove(4);
                _ValidActionsAll.Remove(7);
            }
            if (YPosition == 0)
            {
                _ValidActionsAll.Remove(0);
                _ValidActionsAll.Remove(1);
                _ValidActionsAll.Remove(2);
            }
            if (YPosition == gridsize - 1)
            {
                _ValidActionsAll.Remove(5);
                _ValidActionsAll.Remove(6);
                _ValidActionsAll.Remove(7);
            }
            foreach (var act in _ValidActionsAll)
            {
                _QValues[act] = 0.0;
            }
        }

        /// <summary>
        /// Keeps the valid actions within one step of the goal direction: direction d allows d and
        /// the two actions beside it on the compass ring, so 5 allows 6, 5 and 3. Direction 9
        /// allows every valid action, and 8 or any other value gives an empty list.
        /// </summary>
        public void SetActionsByDirection(int direction)
        {
            _ValidActionsByDirection = new List<int>();
            if (direction == 0)
            {
                if (_ValidActionsAll.Contains(3)) _ValidActionsByDirection.Add(3);
                if (_ValidActionsAll.Contains(0)) _ValidActionsByDirection.Add(0);
                if (_ValidActionsAll.Contains(1)) _ValidActionsByDirection.Add(1);
            }
            if (direction == 1)
            {
                if (_ValidActionsAll.Contains(0)) _ValidActionsByDirection.Add(0);
                if (_ValidActionsAll.Contains(1)) _ValidActionsByDirection.Add(1);
                if (_ValidActionsAll.Contains(2)) _ValidActionsByDirection.Add(2);
            }
            if (direction == 2)
            {
                if (_ValidActionsAll.Contains(1)) _ValidActionsByDirection.Add(1);
                if (_ValidActionsAll.Contains(2)) _ValidActionsByDirection.Add(2);
                if (_ValidActionsAll.Contains(4)) _ValidActionsByDirection.Add(4);
            }
            if (direction == 3)
            {
                if (_ValidActionsAll.Contains(5)) _ValidActionsByDirection.Add(5);
                if (_ValidActionsAll.Contains(3)) _ValidActionsByDirection.Add(3);
                if (_ValidActionsAll.Contains(0)) _ValidActionsByDirection.Add(0);
            }
            if (direction == 4)
            {
                if (_ValidActionsAll.Contains(2)) _ValidActionsByDirection.Add(2);
                if (_ValidActionsAll.Contains(4)) _ValidActionsByDirection.Add(4);
                if (_ValidActionsAll.Contains(7)) _ValidActionsByDirection.Add(7);
            }
            if (direction == 5)
            {
                if (_ValidActionsAll.Contains(6)) _ValidActionsByDirection.Add(6);
                if (_ValidActionsAll.Contains(5)) _ValidActionsByDirection.Add(5);
                if (_ValidActionsAll.Contains(3)) _ValidActionsByDirection.Add(3);
            }
            if (direction == 6)
            {
                if (_ValidActionsAll.Contains(7)) _ValidActionsByDirection.Add(7);
                if (_ValidActionsAll.Contains(6)) _ValidActionsByDirection.Add(6);
                if (_ValidActionsAll.Contains(5)) _ValidActionsByDirection.Add(5);
            }
            if (direction == 7)
            {
                if (_ValidActionsAll.Contains(4)) _ValidActionsByDirection.Add(4);
                if (_ValidActionsAll.Contains(7)) _ValidActionsByDirection.Add(7);
                if (_ValidActionsAll.Contains(6)) _ValidActionsByDirection.Add(6);
            }
            if (direction == 9)
            {
                _ValidActionsByDirection.InsertRange(0, _ValidActionsAll);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Uniform pick from the direction-filtered actions; with an empty list it returns 0.
        /// </summary>
        public int QGetRandomAction()
        {
            int selectedAction = 0;
            if (_ValidActionsByDirection.Count > 0) selectedAction = _ValidActionsByDirection[rng.Next(_ValidActionsByDirection.Count)];
            return selectedAction;
        }

        /// <summary>
        /// Actions outside the direction list are padded with -5000 so they cannot win. The method
        /// returns -1 when the best Q is exactly 0.0 and VisitCount is not negative, which tells
        /// the caller to choose at random; CopyTo's VisitCount of -1 skips this case. Ties go to
        /// the lowest index through IndexOf. Example: allowed {1,2,4} with Q 0.3, 0.7, 0.7 returns
        /// 2.
        /// </summary>
        public int QGetActionWithHighestQValue()
        {
            List<double> t = new List<double> { -5000, -5000, -5000, -5000, -5000, -5000, -5000, -5000 };
            foreach (int i in _ValidActionsByDirection)
            {
                t[i] = _QValues[i];
            }
            double selectedMaxValue = t.Max();
            if (selectedMaxValue == 0.0 && VisitCount >= 0) return -1; // random action selection if no state actions are updated

            return t.IndexOf(selectedMaxValue);
        }

        /// <summary>
        /// Max Q over the direction-filtered actions; an empty list, or a best value of exactly
        /// -5000, yields 0.0.
        /// </summary>
        public double QDirectionDependantQMax()
        {
            double t = -5000;
            foreach (int i in _ValidActionsByDirection)
            {
                if (_QValues[i] > t) t = _QValues[i];
            }
            if (t == -5000) return 0.0;
            return t;
        }

        /// <summary>
        /// Needs _NeighbourList to be set; a neighbour built by the off-grid constructor is an
        /// obstacle and so gives 1.
        /// </summary>
        public void FindObstacles()
        {
            _ObstaclesPositions = new List<int>();
            foreach (MapState state in _NeighbourList)
            {
                if (state.IsObstacle) _ObstaclesPositions.Add(1); else _ObstaclesPositions.Add(0);
            }
        }

        /// <summary>
        /// Action k is valid when flag k is 0, so this relies on flag order matching action
        /// numbering.
        /// </summary>
        public void SetValidActions()
        {
            _ValidActionsAll = new List<int>();
            int count = 0;
            foreach (int pos in _ObstaclesPositions)
            {
                if (pos == 0) _ValidActionsAll.Add(count);
                count++;
            }
        }

        /// <summary>
        /// dx and dy are the cell's offset from the goal, so a positive dx means the goal lies at
        /// smaller x, and the chosen direction is the action index that points at the goal.
        /// Example: cell (5,5) with goal (2,7) gives dx 3 and dy -2, so direction 5. At the goal
        /// itself no case matches and GoalDirection keeps its old value.
        /// </summary>
        public void SetBestDirectionToGoal(MapState goalState)
        {
            int dx = XPosition - goalState.XPosition;
            int dy = YPosition - goalState.YPosition;
            if (dx > 0 && dy > 0) GoalDirection = 0;
            if (dx == 0 && dy > 0) GoalDirection = 1;
            if (dx < 0 && dy > 0) GoalDirection = 2;
            if (dx > 0 && dy == 0) GoalDirection = 3;
            if (dx < 0 && dy == 0) GoalDirection = 4;
            if (dx > 0 && dy < 0) GoalDirection = 5;
            if (dx == 0 && dy < 0) GoalDirection = 6;
            if (dx < 0 && dy < 0) GoalDirection = 7;
        }

        /// <summary>
        /// This is an overload rather than an override, so calls through object.Equals, including
        /// default equality comparers, do not reach it. It returns true only when the goal
        /// directions match and exactly 8 obstacle flags match, so lists shorter than 8 never
        /// compare equal.
        /// </summary>
        public bool Equals(MapState other)
        {
            int count = 0;
            if (GoalDirection == other.GoalDirection)
            {
                for (int i = 0; i < _ObstaclesPositions.Count; i++)
                {
                    if (_ObstaclesPositions[i] == other._ObstaclesPositions[i]) count++;
                }
            }
            if (count == 8) return true; else return false;
        }

        // used to build new states from template state.
        public MapState CopyTo(int gridsize, Random r)
        {
            // The copy shares this state's _ObstaclesPositions list rather than cloning it, so
            // changing the flags on one changes both; the position fields stay 0.
            MapState n = new MapState(false, r);
            n.GoalDirection = this.GoalDirection;
            n._ObstaclesPositions = _ObstaclesPositions;
            n.SetValidActions();
            n._ValidActionsByDirection = new List<int>();
            // Direction 9 enables every free action, whatever GoalDirection is.
            n.SetActionsByDirection(9);
            n._QValues = new List<double>();
            for (int i = 0; i < 8; i++)
            {
                // Free actions start at 0 and blocked ones at -1000.
                if (_ObstaclesPositions[i] == 0) n._QValues.Add(0.0); else n._QValues.Add(-1000.0);
            }
            n.Reward = this.Reward;
            n.IsObstacle = this.IsObstacle;
            // -1 keeps QGetActionWithHighestQValue from returning its -1 random-choice signal for
            // this copy while VisitCount stays negative.
            n.VisitCount = -1;
            return n;
        }

        //used for RLL
        public double RLLGetMaxNeighbour(double diag)
        {
            // Starting at 0.0 floors the result, so all-negative neighbour values give 0.0.
            double max = 0.0;
            int counter = 0;
            foreach (MapState n in _NeighbourList)
            {
                double value = n.VValue;
                // Diagonal neighbours are scaled by diag. Example: with diag 0.7, V 10 at position
                // 0 and V 8 at position 1 give 7 and 8, so 8 is returned.
                if (counter == 0 || counter == 2 || counter == 5 || counter == 7) value = diag * value;
                if (value > max) max = value;
                counter++;
            }

            return max;
        }
        #endregion
    }
}
