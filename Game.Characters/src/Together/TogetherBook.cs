/*
 * Holds the character's side of the shared-goal feature as stateless text. Each GoalKind maps to a
 * label and to a Track with her goal, ordered stages, a stage format and task templates. The other
 * methods build lines from a Random the caller passes in, so the caller owns seeding and
 * sequencing. Template and format filling is left to callers.
 */
using System;
using Game.Contracts;

namespace Game.Characters.Together
{
    /// <summary>
    /// Her side of working together: the goal track she picks for each kind
    /// of goal, and the lines she says as rounds go, when she is stuck or
    /// breaks through, when you come back, and around the deadline.
    /// </summary>
    internal static class TogetherBook
    {
        /// <summary>
        /// Stages are listed in order. stageFormat is a composite format taking {0} and {1}; the
        /// Work track writes its total of 6 into the format, matching its six stages. Tasks use a
        /// literal {s} token, and the fitness tasks have none.
        /// </summary>
        public sealed class Track
        {
            public string herGoal;
            public string[] stages;
            public string stageFormat;
            public string[] tasks;   // {s} = stage
        }

        /// <summary>
        /// Any GoalKind not listed gets the default label.
        /// </summary>
        public static string Label(GoalKind k) => k switch
        {
            GoalKind.Study => "备考",
            GoalKind.Write => "写东西",
            GoalKind.Language => "学语言",
            GoalKind.Skill => "学技能",
            GoalKind.Fitness => "健身",
            GoalKind.Work => "工作项目",
            _ => "不想说",
        };

        /// <summary>
        /// Builds a new Track on each call; kinds not listed get the default observation track.
        /// </summary>
        public static Track For(GoalKind k) => k switch
        {
            GoalKind.Study => new Track
            {
                herGoal = "驻站资格考核",
                stages = new[] { "轨道力学", "生命保障系统", "通讯与导航", "应急处理", "舱外活动", "机械臂操作", "模拟考", "总复习" },
                stageFormat = "第 {0} 章 · {1}",
                tasks = new[] { "{s}的习题", "整理{s}的笔记", "把{s}的错题过一遍", "背{s}的记忆卡片", "{s}的例题" },
            },
            GoalKind.Write => new Track
            {
                herGoal = "地球观测报告",
                stages = new[] { "列提纲", "整理观测数据", "写引言", "写正文第一部分", "写正文第二部分", "画图表", "改稿", "定稿" },
                stageFormat = "{1}",
                tasks = new[] { "{s}", "{s}，先写一小段", "把昨天写的读一遍，接着{s}" },
            },
            GoalKind.Language => new Track
            {
                herGoal = "跟你学同一门语言",
                stages = new[] { "第 1 课", "第 2 课", "第 3 课", "第 4 课", "第 5 课", "第 6 课", "第 7 课", "第 8 课", "第 9 课", "第 10 课" },
                stageFormat = "{1}",
                tasks = new[] { "{s}的单词", "{s}的听力", "{s}的跟读", "{s}的语法" },
            },
            GoalKind.Skill => new Track
            {
                herGoal = "练一门手艺",
                stages = new[] { "基础练习一", "基础练习二", "基础练习三", "第一个小作品", "进阶练习一", "进阶练习二", "完整作品", "打磨" },
                stageFormat = "{1}",
                tasks = new[] { "{s}", "{s}，慢一点练", "复习前面的，再练{s}" },
            },
            GoalKind.Fitness => new Track
            {
                herGoal = "驻站体能训练",
                stages = new[] { "第 1 周", "第 2 周", "第 3 周", "第 4 周", "第 5 周", "第 6 周", "第 7 周", "第 8 周" },
                stageFormat = "训练 {1}",
                tasks = new[] { "核心训练", "拉伸和柔韧", "有氧", "力量训练" },
            },
            GoalKind.Work => new Track
            {
                herGoal = "小站维护项目",
                stages = new[] { "检查线路", "换空气滤网", "校准天线", "检修推进器", "测试系统", "写维护记录" },
                stageFormat = "{0} / 6 · {1}",
                tasks = new[] { "{s}", "{s}的准备工作", "{s}，边查手册边做" },
            },
            _ => new Track
            {
                herGoal = "观测手账",
                stages = new[] { "云", "海", "夜里的城市灯", "极光", "山脉", "沙漠", "冰川", "风暴" },
                stageFormat = "这一页：{1}",
                tasks = new[] { "记{s}", "画{s}的速写", "给{s}写观察笔记" },
            },
        };

        public const string AskGoal = "对了……你最近在为什么努力？告诉我好不好，我也想跟你一起。";

        /// <summary>
        /// Uniform pick from the given lines. An empty list throws, because Next(0) returns 0.
        /// </summary>
        public static string Pick(Random r, params string[] lines) => lines[r.Next(lines.Length)];

        /// <summary>She'll work on hers. The line says what she's after and
        /// whether it shares your deadline.</summary>
        public static string GoalSet(Random r, string her, bool deadline)
        {
            // The deadline flag only switches wording, to lines saying both goals end the same
            // day.
            if (!deadline) return Pick(r, "那我也定一个：" + her + "。我们一起慢慢来。",
                                           "我的是" + her + "。有你一起，我会更认真的。");
            return Pick(r, "那我也给自己定一个：" + her + "。我们同一天截止哦。",
                           "好！我的是" + her + "，跟你同一天。一起加油。");
        }

        /// <summary>
        /// When stuck, the line names the stage and the task is not used.
        /// </summary>
        public static string RoundStart(Random r, string task, bool stuck, string stage)
            => stuck ? Pick(r, stage + "还是卡着……我再试试。", "再看一遍" + stage + "。这次一定。")
                     : Pick(r, "我这一轮：" + task + "。", task + "。开始吧。", "嗯，我这轮" + task + "。");

        /// <summary>Both outcomes of a round. Both done → one line for the
        /// pair.</summary>
        public static string Report(Random r, RoundResult you, RoundResult her)
        {
            // Both done gives one shared line. Otherwise the player's part comes first and hers
            // follows. Unknown results add nothing, and Trim covers the case where only one part
            // is set.
            if (you == RoundResult.Done && her == RoundResult.Done)
                return Pick(r, "我们都做完了！", "两个人都完成了，耶。", "都做完啦。休息一下吧。");
            string a = you switch
            {
                RoundResult.Done => Pick(r, "你做完了，真好。", "你那边完成了呀。"),
                RoundResult.Partial => Pick(r, "做了一部分也是往前走了。", "一点一点来就好。"),
                RoundResult.Failed => Pick(r, "没关系，有时候就是这样。", "嗯……下一轮再来。"),
                _ => "",
            };
            string b = her switch
            {
                RoundResult.Done => you == RoundResult.Failed ? "我这轮做完了，下一轮我陪你。"
                    : Pick(r, "我这轮也做完了。", "我的也完成了。"),
                RoundResult.Partial => Pick(r, "我只做了一半……下一轮补上。", "我这轮做了一部分。"),
                RoundResult.Failed => Pick(r, "我这轮没做完，比想的难。", "我……这轮没做完。老实说。"),
                _ => "",
            };
            return (a + b).Trim();
        }

        public static string Stuck(Random r, string stage)
            => Pick(r, stage + "……完全看不懂。", "卡住了，" + stage + "怎么都过不去。", "呜……" + stage + "好难。");

        /// <summary>
        /// The thanks line is appended only when withYou is true.
        /// </summary>
        public static string Breakthrough(Random r, string stage, bool withYou)
            => Pick(r, "啊！我懂了！" + stage + "原来是这样！", "终于过了" + stage + "这一关！")
               + (withYou ? Pick(r, "多亏你陪着我。", "一起做的时候果然不一样。") : "");

        /// <summary>
        /// The stuck flag picks grateful lines; otherwise the lines return encouragement.
        /// </summary>
        public static string Encouraged(Random r, bool stuck)
            => stuck ? Pick(r, "……嗯，谢谢你。我再试一次。", "被你一说，好像又有劲了。")
                     : Pick(r, "嘿嘿，你也加油！", "收到！一起加油。");

        public static string Greeting(Random r, TimeSpan away, string her)
        {
            // At 3 days or more the day count is truncated, so 3.9 days reads as 3 and her goal is
            // mentioned. From 1 to 3 days and under 1 day use shorter greetings.
            if (away.TotalDays >= 3) return $"好久不见……{(int)away.TotalDays} 天了呢。我自己也有在{her}哦。";
            if (away.TotalDays >= 1) return Pick(r, "你回来啦！", "啊，你来了！");
            return Pick(r, "你来啦。", "欢迎回来。");
        }

        /// <summary>Weekly recap of your focus hours and hers.</summary>
        public static string Weekly(Random r, float youHours, float herHours, int days)
        {
            // Under 0.1 hours reads as a busy week. The "0.#" format keeps at most one decimal, so
            // 3f shows as "3" and 1.5f as "1.5".
            string you = youHours >= 0.1f ? $"这周你专注了 {youHours:0.#} 小时，{days} 天有来。" : "这周你好像很忙呢。";
            string her = $"我学了 {herHours:0.#} 小时。";
            return you + her + Pick(r, "下周也一起吧。", "下周我们再一起加油。", "辛苦啦，周末好好休息。");
        }

        /// <summary>The day of the deadline.</summary>
        public static string DeadlineToday(Random r)
            => Pick(r, "就是今天了。我们……一起加油！", "今天截止。深呼吸，我们都准备好了。");

        /// <summary>
        /// The day count is printed as given.
        /// </summary>
        public static string DeadlineSoon(Random r, int days)
            => $"还有 {days} 天。一起冲吧。";

        /// <summary>The little medal she made and put on the shelf, whether
        /// or not the goal was passed.</summary>
        public static string KeepsakeLine(Random r, bool passed)
            => passed ? Pick(r, "我做了一枚小奖章，放在书桌上面的架子上了。金色的，是我们的。", "架子上多了一枚奖章——以后看到它，就会想起这段日子。")
                      : Pick(r, "我还是做了一枚小奖章，放在架子上。结果不重要，这段时间是真的。", "架子上那枚银色的奖章，是给这段一起努力的日子的。");

        /// <summary>
        /// Matches "pass", "fail" and "unknown"; any other outcome gets the change-of-direction
        /// line. herDone only matters on a pass.
        /// </summary>
        public static string Finished(Random r, string outcome, bool herDone) => outcome switch
        {
            "pass" => herDone ? "我也过了！我们都做到了！" : "太好了！！我还差一点，不过你过了我就超开心。",
            "fail" => "……辛苦了。这段时间你真的很努力，我都看着呢。",
            "unknown" => "等结果的时候，我们先好好休息一下吧。",
            _ => "嗯，换个方向也很好。下一个目标是什么？",
        };
    }
}
