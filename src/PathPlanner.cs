/*
 * Plans a route across a square grid of MapState cells in three ways: tabular Q-learning, a lazy Q
 * policy learned on random 16×16 training maps and then reused, and a backward value sweep from
 * the goal followed by greedy climbing. The constructor gives every cell an eight-entry neighbour
 * list whose index is the action number, so actions 0, 2, 5 and 7 are the diagonals that every
 * path counts as 1.41. Each method has a training call (QLearning, LQCreatePolicyByTraining,
 * ReinforecementLearningLite) whose results its path call (QGetPath, LQGetPath, RLLGetPath) reads,
 * and the path calls need StartState and GoalState set. The step methods share ActualState,
 * nextState and chosenAction: Eps_Greedy writes the last two and callers read them afterward, and
 * the Time stopwatch is reused by every training routine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;

namespace PathPlanning
{
    class PathPlanner
    {
        /// <summary>
        /// Grid of cells indexed [x, y], as the neighbour lookup puts XPosition in the first index;
        /// training maps are separate arrays.
        /// </summary>
        public MapState[,] _Map;
        public MapState StartState;
        public MapState GoalState;     
        /// <summary>
        /// Cell the agent occupies now; step methods overwrite it each step and path methods leave
        /// it on the last cell reached.
        /// </summary>
        public MapState ActualState;       
        private int gridSize;  
        /// <summary>
        /// Cell the next step will enter; Eps_Greedy sets it, and null makes the next step start at
        /// StartState.
        /// </summary>
        private MapState nextState;
        /// <summary>
        /// Neighbour index picked by the last Eps_Greedy call, or GoalDirection in LQGetPath; path
        /// lengths read it on the following cell.
        /// </summary>
        private int chosenAction;
        public int EpisodeCount;
        public Stopwatch Time = new Stopwatch();
        /// <summary>
        /// Passed to SetActionsByDirection; while it is 9, every cell entered through Eps_Greedy
        /// also gets 9 instead of the direction of the move.
        /// </summary>
        public int StartDirection=9;
   
        /// <summary>
        /// One generator shared by obstacle placement, epsilon-greedy picks and every MapState
        /// created here.
        /// </summary>
        private Random r = new Random();
        public double Alpha = 0.6;
        /// <summary>
        /// Compared in whole percent against a draw of 0 to 100, so 0.35 gives a random move on 35
        /// of 101 outcomes.
        /// </summary>
        public double Epsilon = 0.35;
        public double Gamma = 0.9;
        public double QPathLength;
        public List<MapState> _QPath = new List<MapState>();
        /// <summary>
        /// Selects the reward in getReward (1: distance gained, 2: plus or minus 1, others 0) and
        /// sets GammaByVariant to 0.5 for variant 1 and Gamma otherwise.
        /// </summary>
        public int LQVariant = 1;
        private double GammaByVariant;
        /// <summary>
        /// Policy entries shared by all training scenarios and by LQGetPath; each is a CopyTo copy,
        /// found again through MapState.Equals rather than by grid position.
        /// </summary>
        public List<MapState> _LQPolicyList = new List<MapState>();
        public List<MapState> _LQPath= new List<MapState>();
        public double LQPathLength;
        /// <summary>
        /// Episodes per training scenario; it also scales the stop at 10 × LQEpisodes visits to one
        /// cell.
        /// </summary>
        public int LQEpisodes = 0;
        public Stopwatch LQPolicyLearningTime= new Stopwatch();     

        public List<MapState> _RLLPath = new List<MapState>();
        public double RLLPathLength = 0;
        /// <summary>
        /// FIFO work list for the value sweep: cells are taken from the front and appended at the
        /// back, so values spread outward from the goal in breadth-first order.
        /// </summary>
        List<MapState> _open = new List<MapState>();

        /// <summary>
        /// Builds every cell, then gives each one eight neighbours in row order (y offset −1 to 1,
        /// then x offset −1 to 1, centre skipped): 0, 2, 5 and 7 are diagonals, 1 and 6 change only
        /// y, and 3 and 4 change only x.
        /// </summary>
        public PathPlanner(int gridsize)
        {
            _Map = new MapState[gridsize, gridsize];
            gridSize = gridsize;

            for (int i = 0; i < gridSize; i++)
                for (int j = 0; j < gridSize; j++)
                    _Map[i, j] = new MapState(i, j,gridSize,r);
     
            foreach (MapState state in _Map)
            {
                state._NeighbourList = new List<MapState>();
                // One placeholder per cell fills all of that cell's off-grid slots, so every list
                // has exactly eight entries and any action number from 0 to 7 is a valid index.
                MapState nullstate = new MapState(true,r);
                int yn, xn;
                for (int yofset = -1; yofset <= 1; yofset++)
                {
                    for (int xofset = -1; xofset <= 1; xofset++)
                    {
                        if (!(xofset == 0 && yofset == 0)) //in neighbourlist of actual state, to example at 1 1 will be actual post
                        {
                            xn = state.XPosition + xofset;
                            yn = state.YPosition + yofset;

                            // Example: the corner cell (0, 0) gets the placeholder in slots 0, 1,
                            // 2, 3 and 5, and real neighbours only in slots 4, 6 and 7.
                            if (((xn >= 0 && xn < gridSize) && (yn >= 0 && yn < gridSize)))
                            {
                                state._NeighbourList.Add(_Map[xn, yn]); 
                            }
                            else
                                state._NeighbourList.Add(nullstate);                                                    
                        }
                    }
                }
            }
        }

       /// <summary>
       /// resets all acumulated function values to default
       /// </summary>
       /// <param name="map"></param>
       /// <param name="gridsize"></param>
        public void ResetFunctionValues(MapState[,] map, int gridsize)
        {

            // Path lists and lengths belong to the main grid, so they are cleared only when the
            // size matches it; a reset of a training map of another size leaves them as they are.
            if (gridsize == gridSize)
            {
                QPathLength = 0;
                _QPath = new List<MapState>();
                RLLPathLength = 0;
                _RLLPath = new List<MapState>();
                _LQPath = new List<MapState>();
            }
            // Puts a new MapState in nextState, so no cell from the previous run is carried over.
            nextState = new MapState(false,r);
            foreach (MapState state in map)
                state.InitiateValues(gridsize, false);
        }
        
        /// <summary>
        /// resets all map values to default
        /// </summary>
        /// <param name="map"></param>
        /// <param name="gridsize"></param>
        public void ResetStates(MapState[,] map, int gridsize)
        {
            ResetFunctionValues(map, gridsize);
            // Every cell except GoalState loses its obstacle flag and reward, so the goal keeps
            // its reward across resets.
            foreach (MapState state in map)
                if (state != GoalState)
                {
                    state.IsObstacle = false;
                    state.Reward = 0;
                }
        }

        /// <summary>
        /// puts new obstacles to map
        /// </summary>
        /// <param name="fillpercentage"></param>
        /// <param name="reward"></param>
        /// <param name="map"></param>
        /// <param name="gridsize"></param>
        public void GenerateObstacles(int fillpercentage, int reward, MapState[,] map, int gridsize)
        {
            ResetStates(map, gridsize);
            int percentage;
            foreach (MapState state in map)
            {
                // Start and goal are never made obstacles, which is why callers point those fields
                // at cells of this map before calling.
                if ((state != GoalState) && (state != StartState))
                {
                    // The draw runs from 0 to 100, so a cell becomes an obstacle with chance
                    // fillpercentage/101; 25 gives 25 of 101 outcomes, about 24.8%.
                    percentage = r.Next(0, 101);
                    if (percentage < fillpercentage)
                    {
                        state.IsObstacle = true;
                        state.Reward = reward;
                    }
                }
            }
        }

        /// <summary>
        /// creates map to be exported
        /// </summary>
        /// <returns></returns>
        public int[,] CreateSimpleMap()
        {
            int[,] simpleMap = new int[gridSize, gridSize];
            for (int i = 0; i < gridSize; i++)
                for (int j = 0; j < gridSize; j++)
                {
                    // Codes: 0 free, 1 obstacle, 2 start, 3 goal. An obstacle flag takes
                    // precedence over start or goal, and the [x, y] layout matches _Map so
                    // importMap can read it back.
                    if (_Map[j, i].IsObstacle) simpleMap[j, i] = 1;
                    else if (_Map[j, i] == StartState) simpleMap[j, i] = 2;
                    else if (_Map[j, i] == GoalState) simpleMap[j, i] = 3;
                    else simpleMap[j, i] = 0;
                }
            return simpleMap;
        }
       
        /// <summary>
        /// imports map
        /// </summary>
        /// <param name="simpleMap"></param>
        public void importMap(int[,] simpleMap)
        {
            // Only marks cells: a 0 leaves an existing obstacle in place, obstacle rewards are not
            // set, and with several 2s or 3s the last one in scan order (second index outer) wins.
            for (int i = 0; i < gridSize; i++)
                for (int j = 0; j < gridSize; j++)
                {
                    if (simpleMap[j, i] == 1) _Map[j, i].IsObstacle = true;
                    else if (simpleMap[j, i] == 2) StartState = _Map[j, i];
                    else if (simpleMap[j, i] == 3) GoalState = _Map[j, i];
                }
        }

        /// <summary>
        /// starts q learning method with given properties
        /// </summary>
        public void QLearning()
        {
            // Runs EpisodeCount episodes, at least one because the loop tests at the end. Each
            // episode starts at StartState because nextState is nulled, and it stops at the goal
            // or after gridSize² × 2 steps, for example 800 on a 20×20 grid.
            int episodeNumber = 0;

            Time.Reset();
            Time.Start();

            do
            {
                nextState = null;
                StartState.SetActionsByDirection(StartDirection);                               
                int step = 0;
                do
                {
                    step++;
                    QLearningStep();                      
                }
                while ((ActualState != GoalState) && (step < gridSize * gridSize * 2));
                // An episode stopped by the step cap adds one extra visit to its last cell, and
                // Eps_Greedy's fewest-visits fallback reads that count.
                if (ActualState != GoalState)
                    ActualState.VisitCount++;
                episodeNumber++;
            }
            while (episodeNumber < EpisodeCount);

            Time.Stop();
        }
        
        /// <summary>
        /// one step of q learning algorithm
        /// </summary>
        private void QLearningStep()
        {
            if (nextState == null)
                nextState = StartState;

            // The previous step's nextState becomes the current cell. The goal and cells with no
            // valid actions are entered but not learned from.
            ActualState = nextState;
            ActualState.VisitCount++;           

            if ((ActualState._ValidActionsByDirection.Count > 0) && (ActualState != GoalState))
            {
                Eps_Greedy(Epsilon, ActualState);

                // Q-learning update using the reward of the cell being entered and its best value
                // from QDirectionDependantQMax. Example with Alpha 0.6 and Gamma 0.9: Q 0, reward
                // 0 and next maximum 10 give 0 + 0.6 × (0 + 9 − 0) = 5.4.
                ActualState._QValues[chosenAction] = ActualState._QValues[chosenAction] + Alpha * (nextState.Reward + Gamma * nextState.QDirectionDependantQMax() - ActualState._QValues[chosenAction]);
  
                // A diagonal move loses 1% of its value, so 5.4 becomes 5.346, which tilts equal
                // choices toward straight moves.
                if (chosenAction == 0 || chosenAction == 2 || chosenAction == 5 || chosenAction == 7) ActualState._QValues[chosenAction] = 0.99 * ActualState._QValues[chosenAction];
              
                // A move into an obstacle, or into a dead end that is not the goal, is removed
                // from this cell's action lists for good, and the agent stays put, so the next
                // step starts here again.
                if (nextState.IsObstacle || (nextState._ValidActionsByDirection.Count == 0 && nextState != GoalState))
                {
                    ActualState._ValidActionsAll.Remove(chosenAction);
                    ActualState._ValidActionsByDirection.Remove(chosenAction);
                    nextState = ActualState;
                }
            }
        }

        /// <summary>
        ///identifies best actions from all generated q values
        /// </summary>
        public bool QGetPath()
        {
            QPathLength = 0;
            _QPath = new List<MapState>();

            StartState.SetActionsByDirection(StartDirection);
            nextState = StartState;

            // If no Q value at StartState is above zero, the method reports no path and does not
            // walk.
            if (nextState._QValues.Max() <= 0)
            {
                MessageBox.Show("Path is not found under these conditions");
                return false;
            }
            ActualState = nextState;
            // The walk ends on reaching GoalState, or, like a Q-learning episode, after
            // gridSize * gridSize * 2 steps, when the greedy moves go round in a loop. The length
            // for each cell uses chosenAction from the previous greedy pick.
            do
            {
                ActualState = nextState;
                _QPath.Add(ActualState);

                if (ActualState != StartState)
                {
                    // The start cell adds no length; each later cell adds 1.41 for a diagonal move
                    // and 1 for a straight one.
                    if (chosenAction == 0 || chosenAction == 2 || chosenAction == 5 || chosenAction == 7) QPathLength += 1.41;
                    else QPathLength++;
                }
                if (ActualState != GoalState)
                {                    
                    // Epsilon 0 makes the pick purely greedy, because no draw is below 0, and the
                    // pick sets nextState for the next pass.
                    Eps_Greedy(0, ActualState);                   
                }
            }
            while ((ActualState != GoalState) && (_QPath.Count < gridSize * gridSize * 2));
            if (ActualState != GoalState)
            {
                MessageBox.Show("Path is not found under these conditions");
                return false;
            }
            return true;
        }

        /// <summary>
        /// epsiln greedy method
        /// </summary>
        /// <param name="eps"></param>
        /// <param name="currentstate"></param>
        private bool Eps_Greedy(double eps, MapState currentstate)
        {            
            // Always returns true; the real results are chosenAction and nextState. Q values come
            // from currentstate, but the fallback scan and the move use ActualState, which lets
            // the lazy Q code pass a policy copy while moving on the map. The draw is compared
            // with eps in whole percent, so eps 0 never explores.
            int number = r.Next(0, 101);
            if (number < Convert.ToInt32(eps * 100))
                chosenAction = currentstate.QGetRandomAction();
            else
            {
                chosenAction = currentstate.QGetActionWithHighestQValue();

                // When the greedy pick returns −1, the valid action whose neighbour has the fewest
                // visits wins, and ties go to the later action because of <=.
                if (chosenAction == -1)
                {
                    if (currentstate.VisitCount >= 0)
                    {                    
                        // Starts above any int visit count, so the first valid action always
                        // qualifies.
                        long fewestVisits = 20000000000L;
                        for (int i = 0; i < ActualState._ValidActionsByDirection.Count(); i++)
                        {
                            if (ActualState._NeighbourList[ActualState._ValidActionsByDirection[i]].VisitCount <= fewestVisits)
                            {
                                fewestVisits = ActualState._NeighbourList[ActualState._ValidActionsByDirection[i]].VisitCount;
                                chosenAction = ActualState._ValidActionsByDirection[i];
                            }
                        }
                    }
                    else
                        chosenAction = currentstate.QGetRandomAction();
                }
            }

            nextState = ActualState._NeighbourList[chosenAction];

            // A neighbour whose Reward is −10000 is never entered, and the agent stays on
            // ActualState.
            if (nextState.Reward == -10000)
                nextState = ActualState;
  
            // The entered cell's action set is refreshed with 9 while StartDirection is 9, and
            // otherwise with the index of the move just made.
            if (StartDirection==9)
                nextState.SetActionsByDirection(StartDirection);
            else
                nextState.SetActionsByDirection(chosenAction);

            return true;
        }

        /// <summary>
        /// creates lazy q policy by end learning
        /// </summary>
        /// <returns></returns>
        public List<MapState> LQCreatePolicyByTraining(int scenarios)
        {
            // Training runs on its own 16×16 map with the same eight-neighbour layout, so the
            // obstacles on the main grid stay unchanged and only the shared policy list is
            // learned.
            int gridsize=16;
            MapState[,] map = new MapState[gridsize, gridsize];
            for (int i = 0; i < gridsize; i++)
                for (int j = 0; j < gridsize; j++)
                    map[i, j] = new MapState(i, j, gridsize, r);

            foreach (MapState state in map)
            {
                state._NeighbourList = new List<MapState>();
                MapState nullstate = new MapState(true, r);
                int yn, xn;
                for (int yofset = -1; yofset <= 1; yofset++)
                {
                    for (int xofset = -1; xofset <= 1; xofset++)
                    {
                        if (!(xofset == 0 && yofset == 0)) //in neighbourlist of actual state, to example at 1 1 will be actual post
                        {
                            xn = state.XPosition + xofset;
                            yn = state.YPosition + yofset;

                            if (((xn >= 0 && xn < gridsize) && (yn >= 0 && yn < gridsize)))
                            {
                                state._NeighbourList.Add(map[xn, yn]);
                            }
                            else
                                state._NeighbourList.Add(nullstate);
                        }
                    }
                }
            }

            int x1 = -1;
            int y1 = -1;
            int x2 = -1;
            int y2 = -1;


            // Start and goal are kept as coordinates, −1 when unset, because the fields are
            // pointed at training cells below and must be mapped back to _Map cells afterward.
            if (StartState != null)
            {
                x1 = StartState.XPosition;
                y1 = StartState.YPosition;
            }
            if (GoalState != null)
            {
                x2 = GoalState.XPosition;
                y2 = GoalState.YPosition;
            }

            _LQPolicyList = new List<MapState>();
            LQPolicyLearningTime.Reset();
            LQPolicyLearningTime.Start();

            // The goal is the centre cell (8, 8) in every scenario.
            GoalState = map[gridsize / 2, gridsize / 2];
            for (int i=0;i<scenarios;i++)
            {
                int x, y;
                // Rejection sampling keeps only x ≤ 2 or x ≥ 12 (16/5 − 1 = 2, 16 − 1 − 3 = 12),
                // and the same for y, so starts lie in a band along the edges, 7 of 16 values per
                // axis.
                do
                {
                    x = r.Next(0, gridsize);
                }
                while ((x>gridsize/5-1 && x<gridsize-1-gridsize/5));
                do
                {
                    y = r.Next(0, gridsize);
                }
                while ((y > gridsize / 5 - 1 && y < gridsize - 1 - gridsize / 5));

                StartState = map[x, y];
                // Each scenario gets a fresh obstacle layout of about 25% with reward −100, and
                // start and goal stay free. Its reset also reinitialises the training cells and
                // nextState.
                GenerateObstacles(25, -100, map, gridsize);

                LQTrainScenario(map);
            }
            LQPolicyLearningTime.Stop();

            StartState = null;
            GoalState = null;

            // A stored −1 never matches a cell, so a start or goal that was unset stays null.
            foreach(MapState state in _Map)
            {
                if (state.XPosition == x1 && state.YPosition == y1)
                    StartState = state;
                if (state.XPosition == x2 && state.YPosition == y2)
                    GoalState = state;
            }
            // Returns the shared list itself, so later LQGetPath calls keep changing the same
            // entries.
            return _LQPolicyList;
        }

        /// <summary>
        /// algorithm that learn policy to given scenario
        /// </summary>
        public void LQTrainScenario(MapState[,] map)
        {
            int episodeNumber = 0;

            // Visit counts restart at zero for each scenario because they limit how long an
            // episode runs.
            foreach (MapState state in map)
                state.VisitCount = 0;        

            if (LQVariant == 1)
                GammaByVariant = 0.5;
            else
                GammaByVariant = Gamma;


            // Time is reset on every call, so after multi-scenario training it holds only the last
            // scenario; LQPolicyLearningTime covers the whole run.
            Time.Reset();
            Time.Start();
            // Runs LQEpisodes episodes, at least one, from StartState. An episode ends at the
            // goal, on entering an obstacle, or once the current cell has 10 × LQEpisodes visits,
            // for example 500 with 50 episodes.
            do
            {
                nextState = null;
                do
                {
                    LQTrainStep();                  
                }
                while ((ActualState != GoalState) && (ActualState.IsObstacle == false) && ActualState.VisitCount < 10*LQEpisodes);
                episodeNumber++;
            }
            while (episodeNumber < LQEpisodes);

            Time.Stop();
        }

        /// <summary>
        /// gets one step in lazy q policy training
        /// </summary>
        public void LQTrainStep()
        {
            // Learning happens only where the neighbour toward the goal is an obstacle; elsewhere
            // the agent steps in GoalDirection and no Q value changes.
            int actualPositionInPolicy = -1;
            int nextPositionInPolicy = -1;

            if (nextState == null)
                nextState = StartState;

            ActualState = nextState;
            ActualState.VisitCount++;
            ActualState.SetBestDirectionToGoal(GoalState);

            if (ActualState._NeighbourList[ActualState.GoalDirection].IsObstacle == true)
            {
                // The policy entry supplies the Q values, while Eps_Greedy still moves across
                // ActualState's map neighbours.
                actualPositionInPolicy = findStateInQPolicyList(ActualState);

                Eps_Greedy(Epsilon, _LQPolicyList[actualPositionInPolicy]);

                nextState.SetBestDirectionToGoal(GoalState);

                nextPositionInPolicy = findStateInQPolicyList(nextState);

                // Same update rule as QLearningStep, applied between policy entries, with the
                // reward from getReward and GammaByVariant as the discount.
                _LQPolicyList[actualPositionInPolicy]._QValues[chosenAction] = _LQPolicyList[actualPositionInPolicy]._QValues[chosenAction] +
                    Alpha * (getReward(LQVariant) + GammaByVariant * _LQPolicyList[nextPositionInPolicy].QDirectionDependantQMax() - _LQPolicyList[actualPositionInPolicy]._QValues[chosenAction]);
            }
            else
            {
                nextState = ActualState._NeighbourList[ActualState.GoalDirection];
            }
        }
        /// <summary>
        /// gives the reward of the step just chosen, by variant
        /// </summary>
        /// <param name="variant"></param>
        /// <returns></returns>
        private double getReward(int variant)
        {
            // Euclidean distances of ActualState and nextState to the goal. Variant 1 example: a
            // move from (0, 0) to (1, 1) with the goal at (8, 8) gives 11.31 − 9.90 = 1.41, and a
            // move away gives a negative value.
            double distanceToGoalActual = Math.Sqrt(Math.Pow(ActualState.XPosition - GoalState.XPosition , 2) + Math.Pow(ActualState.YPosition - GoalState.YPosition , 2));
            double distanceToGoalNext = Math.Sqrt(Math.Pow(nextState.XPosition - GoalState.XPosition, 2) + Math.Pow(nextState.YPosition - GoalState.YPosition, 2));

            if (nextState.IsObstacle == false)
            {
                if (variant == 1)
                {
                    return distanceToGoalActual - distanceToGoalNext;
                }
                else if (variant == 2)
                {
                    // Variant 2 gives +1 for getting closer and −1 otherwise, but only when the
                    // next cell's _ObstaclesPositions entry in its goal direction is 0; otherwise
                    // it gives 0. Entering an obstacle gives −100 in every variant.
                    if (nextState._ObstaclesPositions[nextState.GoalDirection] == 0)
                    {
                        if (distanceToGoalActual - distanceToGoalNext > 0)
                            return 1;
                        else
                            return -1;
                    }
                    else
                        return 0;
                }
                else if (variant == 3)
                    return 0;
                else return 0;
            }
            else
                return -100;
        }

        /// <summary>
        /// controls, unit is in Q Policy
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        private int findStateInQPolicyList(MapState state)
        {
            // Refreshes the state's obstacle, action and goal-direction data before matching, so
            // both the Equals comparison and any stored copy see it as it is now; this also resets
            // the cell's own action set with 9.
            int position = -1;
            
            state.FindObstacles();
            state.SetValidActions();
            state.SetActionsByDirection(9);
            state.SetBestDirectionToGoal(GoalState);

            // The scan keeps the last match. With no match, a copy made with the planner's
            // gridSize is appended, so the returned index is always valid.
            for (int i = 0; i < _LQPolicyList.Count; i++)
                if (_LQPolicyList[i].Equals(state))
                {
                    position = i;                                                     
                }

            if (position == -1)
            {
                _LQPolicyList.Add(state.CopyTo(gridSize, r));
                position = _LQPolicyList.Count - 1;
            }
            return position;
        }

        /// <summary>
        /// gets path to map from lazy q policy
        /// </summary>
        public void LQGetPath()
        {
            // Walks from start with the learned policy and keeps training it on the way, so Q
            // values and visit counts change during the walk.
            int actualPositionInPolicy = -1;
            int nextPositionInPolicy = -1;

            if (LQVariant == 1)
                GammaByVariant = 0.5;
            else
                GammaByVariant = Gamma;

            LQPathLength = 0;
            _LQPath = new List<MapState>();          

            ActualState = StartState;           
            nextState = StartState;
            
            // Stops at the goal or when the next cell is already on the path; in the second case
            // the walk ends short of the goal with no message.
            while ((ActualState != GoalState)&&(!_LQPath.Contains(nextState)))   
            {             
                ActualState = nextState;
                ActualState.VisitCount++;
                ActualState.SetBestDirectionToGoal(GoalState);               

                if (ActualState._NeighbourList[ActualState.GoalDirection].IsObstacle == true)
                {
                    actualPositionInPolicy = findStateInQPolicyList(ActualState);

                    _LQPath.Add(ActualState);
                    if (ActualState != StartState)
                    {
                        if (chosenAction == 0 || chosenAction == 2 || chosenAction == 5 || chosenAction == 7) LQPathLength += 1.41;
                        else LQPathLength++;
                    }
                    
                    if (ActualState != GoalState) 
                    {
                        // Up to 10 times, a greedy pick that would return to a cell already on the
                        // path is penalised with reward −1 and picked again. Example with Alpha
                        // 0.6, GammaByVariant 0.5, Q 2 and next maximum 0: 2 + 0.6 × (−1 − 2) =
                        // 0.2, which may let another action win.
                        int retries = 0;
                        Eps_Greedy(0, _LQPolicyList[actualPositionInPolicy]);
                        while ((_LQPath.Contains(nextState))&&(retries<10))
                        {
                            nextPositionInPolicy = findStateInQPolicyList(nextState);

                            _LQPolicyList[actualPositionInPolicy]._QValues[chosenAction] = _LQPolicyList[actualPositionInPolicy]._QValues[chosenAction] +
                                 Alpha * (-1 + GammaByVariant * _LQPolicyList[nextPositionInPolicy].QDirectionDependantQMax() - _LQPolicyList[actualPositionInPolicy]._QValues[chosenAction]);
                            Eps_Greedy(0, _LQPolicyList[actualPositionInPolicy]);
                            retries++;
                        }
                        // Update for the move that is kept; looking up nextState here also sets
                        // its goal direction, which getReward reads in variant 2.
                        nextPositionInPolicy = findStateInQPolicyList(nextState);

                        _LQPolicyList[actualPositionInPolicy]._QValues[chosenAction] = _LQPolicyList[actualPositionInPolicy]._QValues[chosenAction] +
                            Alpha * (getReward(LQVariant) + GammaByVariant * _LQPolicyList[nextPositionInPolicy].QDirectionDependantQMax() - _LQPolicyList[actualPositionInPolicy]._QValues[chosenAction]);
                    }
                }
                else
                {
                    _LQPath.Add(ActualState);
                    if (ActualState != StartState)
                    {
                        if (chosenAction == 0 || chosenAction == 2 || chosenAction == 5 || chosenAction == 7) LQPathLength += 1.41;
                        else LQPathLength++;
                    }

                    // Stored so that the next cell's length counts this straight move toward the
                    // goal.
                    chosenAction = ActualState.GoalDirection;

                    if (ActualState != GoalState)
                    {
                        nextState = ActualState._NeighbourList[ActualState.GoalDirection];
                    }
                }               
            }           
        }

        /// <summary>
        /// initiate of rll
        /// </summary>
        public void ReinforecementLearningLite()
        {   
            // Every main-grid cell starts at V 0 and unmarked; the goal's V is its own Reward, and
            // the goal is the first entry of the work list.
            foreach (MapState state in _Map)
            {
                state.SetBestDirectionToGoal(GoalState);
                state.VValue = 0;
                state.IsUpdated = false;
            }
            Time.Reset();
            Time.Start();

            GoalState.VValue = GoalState.Reward;
            GoalState.IsUpdated = true;
            _open.Add(GoalState);

            // Breadth-first sweep: each cell gets a value once, the first time one of its
            // neighbours is expanded, and _open empties when no reachable unmarked cell is left.
            do
            {                               
                ActualState = _open[0];               
                EvaluateNeighbours();             
            }
            while (_open.Count > 0);

            Time.Stop();
        }

        /// <summary>
        /// algorithm of backup rule
        /// </summary>
        public void EvaluateNeighbours()
        {
            // ActualState is _open[0], so this drops the front of the queue.
            _open.Remove(ActualState);

            foreach (MapState state in ActualState._NeighbourList)
            {
                if (state.IsUpdated == false)
                {
                   // V is the cell's reward plus Gamma times RLLGetMaxNeighbour(0.99), using the
                   // neighbours' values as they stand at this moment.
                   state.VValue = state.Reward + Gamma * state.RLLGetMaxNeighbour(0.99);                   

                    state.IsUpdated = true;
                    // Obstacles get a value but are never expanded, so the sweep reaches cells
                    // behind them only by going around.
                    if (state.IsObstacle == false)
                        _open.Add(state);
                }
            }
        }

        /// <summary>
        /// gets path to goal from start
        /// </summary>
        public void RLLGetPath()
        {                        
            RLLPathLength = 0;
            _RLLPath = new List<MapState>();

            // The walk runs only when StartState has a positive V, and then climbs to the
            // neighbour with the largest V until it lands on GoalState.
            if (StartState.VValue > 0)
            {
                ActualState = StartState;
                _RLLPath.Add(ActualState);
                do
                {                                  
                    // RLLgetNextState sets nextState as a side effect, so it has to run before
                    // ActualState moves.
                    chosenAction = RLLgetNextState();              
                    ActualState = nextState;
                    _RLLPath.Add(ActualState);
                    
                    if (chosenAction == 0 || chosenAction == 2 || chosenAction == 5 || chosenAction == 7) RLLPathLength += 1.41;
                    else RLLPathLength++;
                }
                while (ActualState != GoalState);
            }
            else
                MessageBox.Show("Path doesn´t exists");            
        }

        /// <summary>
        /// finds nest state for rll by biggest v value
        /// </summary>
        /// <returns></returns>
        private int RLLgetNextState()
        {
            int i = 0;
            int p = 0;
            // Only values above 0 can be chosen, and ties go to the earlier neighbour because of
            // the strict >. If none is positive, index 0 is returned and nextState keeps its
            // previous value.
            double v = 0;          

            foreach (MapState state in ActualState._NeighbourList)
            {
                if (state.VValue > v)
                {
                    v = state.VValue;
                    nextState = state;
                    p = i;
                }
                i++;
            }
            return p;
        }
    }
}
