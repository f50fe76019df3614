namespace Game.Contracts
{
    public enum GoalKind
    {
        Exam,
        Writing,
        Language,
        Skill,
        Fitness,
        Project,
        /// <summary>
        /// None is last, so it is not the zero value. default(GoalKind) is Exam.
        /// </summary>
        None
    }
}
