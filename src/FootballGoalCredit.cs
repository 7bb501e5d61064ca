namespace chronicle {
    public static class FootballGoalCredit {
        // A goal in team 2's goal scores for team 1 and the other way round; any other team scores nobody. Pure rule.

        public static int ScoringTeam(int _goalOfTeam) => _goalOfTeam switch { 2 => 1, 1 => 2, _ => 0 };

        public static GoalCredit Decide(int _goalOfTeam, int _scorerTeam) {
            int scoringTeam = ScoringTeam(_goalOfTeam);
            // A goal for no team, or a scorer with no team (0), gives no credit.
            if(scoringTeam == 0 || _scorerTeam == 0) return GoalCredit.None;
            if(_scorerTeam == scoringTeam) return GoalCredit.Goal;
            // A scorer hitting their own team's goal counts as an own goal; other teams get None.
            if(_scorerTeam == _goalOfTeam) return GoalCredit.OwnGoal;
            return GoalCredit.None;
        }
    }
}
