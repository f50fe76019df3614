/*
 * Goal categories numbered Exam = 0 through None = 6; each alias reuses one of these values, so
 * ToString on a shared value may return any of its names.
 */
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
        None,

        // 各处调用用到的别名：数值与上面同义的那一项相同（存档里存的是 int）。
        Study = Exam,
        Write = Writing, Essay = Writing, Creation = Writing,
        Exercise = Fitness,
        Work = Project, Coding = Project,
        Empty = None, Free = None, Other = None, Common = None,
    }
}
