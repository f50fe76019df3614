/*
 * Holds the character's message text as static string pools and picks from them at random. Pick
 * chooses one entry from any array using a Random the caller supplies, and the other methods build
 * or select single lines for a language goal, hour and day milestones, and holiday ids. Many pool
 * entries contain brace placeholders such as {h}, {stage} or {dest}, which this class returns
 * unfilled, so the reader of a pool must substitute the values. Reply arrays sit beside reaction
 * arrays that hold one row of alternative lines per reply, in the same order. Nothing in the class
 * writes to these fields after they are initialized, so every result depends only on the Random
 * and the arguments passed in.
 */
using System;
using System.Collections.Generic;

namespace Game.Characters.Comms
{
    /// <summary>留言 / 对话的内容池。全部从这里取，方便以后改写、增补。
    /// 语气：昵称前不加「亲爱的」，用「你」；少感叹号；强调陪伴，不催促。
    /// 根据地点、情绪、任务走向变化，而不是纯随机。</summary>
    public static class MessageBook
    {
        /// <summary>
        /// Next(xs.Length) yields an index from 0 to Length-1, so three entries give 0, 1 or 2 with
        /// equal chance. An empty array makes Next(0) return 0, and indexing it throws
        /// IndexOutOfRangeException; a null array throws as soon as Length is read.
        /// </summary>
        public static string Pick(Random r, params string[] xs) { return xs[r.Next(xs.Length)]; }

        // ───── 短期目标的离别话：在她的目标用语言写 ─────
        // 目标是哪国话，晚安就用哪国话。只取常见几门；目标里没有就返回 null。
        public static string LanguageGoodnight(string goal)
        {
            // Swapping null for an empty string lets the Contains calls below run without a null
            // check; an empty goal then matches nothing and reaches the final return null.
            goal = goal ?? "";
            // The checks run in this order and the first match wins, so a goal that mentions both
            // Japanese and English gets the Japanese line.
            if (goal.Contains("日")) return "おやすみ。";
            // Only the "english" test lowercases the goal, so "English" and "ENGLISH" both match
            // here, while the Chinese checks compare the text exactly as given.
            if (goal.Contains("英") || goal.ToLowerInvariant().Contains("english") || goal.Contains("雅思") || goal.Contains("托福")) return "Good night.";
            if (goal.Contains("韩")) return "잘 자요.";
            if (goal.Contains("法")) return "Bonne nuit.";
            if (goal.Contains("德")) return "Gute Nacht.";
            if (goal.Contains("西班牙")) return "Buenas noches.";
            if (goal.Contains("俄")) return "Спокойной ночи.";
            if (goal.Contains("意大利")) return "Buona notte.";
            // Callers get null rather than an empty string when no known language appears in the
            // goal, so they must test for it before using the result.
            return null;
        }

        // ───── 里程碑 ─────
        public static string HoursMilestone(Random r, int h)
        {
            // The int is concatenated straight into each template, so h = 100 gives "100" inside
            // whichever of the three lines Pick returns; no range check is made, and zero or
            // negative values pass through unchanged.
            return Pick(r,
                "跟你说，你已经专注满 " + h + " 小时了！",
                h + " 小时！从第一次到现在，一点一点攒起来的。",
                "我算了一下：你一共专注了 " + h + " 小时。好厉害。");
        }

        /// <summary>
        /// Same construction as HoursMilestone, with d as the day count of the streak.
        /// </summary>
        public static string StreakMilestone(Random r, int d)
        {
            return Pick(r,
                "连续 " + d + " 天了，每天都看到终端亮起来。",
                "你已经连续专注 " + d + " 天了！",
                "第 " + d + " 天了。我也每天都在。");
        }

        // ───── 节日 ─────
        public static string HolidayLine(Random r, string id)
        {
            // Ids are matched exactly and with case, so "NewYear" or a padded " birthday" matches
            // no case; a null id also matches none.
            switch (id)
            {
                case "newyear": return Pick(r, "新年快乐！新的一年也一起努力吧。", "元旦快乐～今年也请多指教。");
                case "springeve": return Pick(r, "今天是除夕！我挂好灯笼了。年夜饭吃什么呀？", "除夕快乐～一起守岁吧。");
                case "spring": return Pick(r, "春节快乐！新年好～", "过年啦！祝你新的一年万事顺利。");
                case "lantern": return Pick(r, "元宵节快乐～今天要吃汤圆。", "元宵节！灯笼还挂着呢。");
                case "midautumn": return Pick(r, "中秋快乐！从这里看月亮特别清楚。", "中秋节～今晚的月亮好圆。你吃月饼了吗？");
                case "christmaseve": return Pick(r, "平安夜！小圣诞树的灯我一直开着。", "今天是平安夜～");
                case "christmas": return Pick(r, "圣诞快乐！", "Merry Christmas～今天也要开心。");
                case "birthday": return Pick(r, "生日快乐！！今天是你的生日，我一直记着呢。", "生日快乐～希望你今天一整天都很开心。");
            }
            // Reached for every id without a case, so the result is either one of that holiday's
            // two lines or null.
            return null;
        }

        // ========================================================
        //   留言：早安
        // ========================================================
        public static readonly string[] MorningOpen = { "早～", "早上好。", "醒啦？早安～", "早安！", "早呀。" };
        public static readonly string[] NoonOpen = { "你来啦。", "下午好～", "嗨，今天过得怎么样？", "你好呀，今天我这边很安静。" };

        /// <summary>
        /// {h} is left in the text for the caller to replace with the hour count.
        /// </summary>
        public static readonly string[] YesterdayFocusBig = { "昨天你专注了 {h} 小时，好厉害。", "昨天 {h} 小时！我都看到了。", "昨天你一共专注了 {h} 小时，辛苦啦。" };
        public static readonly string[] YesterdayFocusSmall = { "昨天你也专注了一会儿，我看到终端亮过。", "昨天你来过一下，我很开心。" };
        /// <summary>
        /// The third entry is empty, so one pick in three on average produces no text at all.
        /// </summary>
        public static readonly string[] YesterdayRest = { "昨天休息得好吗？", "昨天没见到你，休息一下也好。", "" };

        /// <summary>
        /// {stage} is a placeholder here and in the stuck, breakthrough and her-day pools below.
        /// </summary>
        public static readonly string[] PlanNormal = { "我今天打算把「{stage}」再往前推一点。", "今天我继续「{stage}」。", "今天的目标：「{stage}」多做一些。" };
        public static readonly string[] PlanStuck = { "「{stage}」那里我还没想通……今天再试试。", "还卡在「{stage}」，不过今天感觉会好一点。" };
        public static readonly string[] PlanNoGoal = { "今天我想把观测手账再写几页。", "今天打算整理一下小站的记录。", "今天想好好看看窗外。" };

        /// <summary>
        /// {date} and {n} are both placeholders; the second and third lines use only {n}.
        /// </summary>
        public static readonly string[] DeadlineLine = { "离 {date} 还有 {n} 天。", "还有 {n} 天，我们一起。", "倒计时 {n} 天。" };
        public static readonly string[] ViewLine = { "窗外是{dest}，今天也很好看。", "{season}天的地球从这里看过去很漂亮。", "这里是{dest}，安安静静的。" };

        /// <summary>
        /// Keys are dotted strings; "morning.tired" maps to an empty string, so a lookup can
        /// succeed and still yield no text. The indexer throws KeyNotFoundException for a missing
        /// key, while TryGetValue does not.
        /// </summary>
        public static readonly Dictionary<string, string> MorningAfterReply = new Dictionary<string, string>
        {
            ["night.together"] = "昨晚你说今天也一起，我记着呢。",
            ["night.tired"] = "昨天你辛苦了，今天慢慢来。",
            ["morning.tired"] = "",
        };
        /// <summary>
        /// A jagged array with a single row of three reply choices, unlike StuckReplies, which is a
        /// flat array.
        /// </summary>
        public static readonly string[][] MorningReplies = { new[] { "早安！", "今天一起加油", "我今天有点累" } };
        /// <summary>
        /// Three rows, one for each reply in MorningReplies[0] and in the same order, each holding
        /// two alternative reactions to pick from.
        /// </summary>
        public static readonly string[][] MorningReacts = {
            new[] { "嘿嘿，早安～", "早！今天也是好天气。" },
            new[] { "嗯！一起加油！", "好～我也准备开始了。" },
            new[] { "那今天别太勉强，累了就休息。我在这边陪着你。", "抱抱。做一点是一点就好。" },
        };

        // ========================================================
        //   留言：晚安
        // ========================================================
        public static readonly string[] NightOpen = { "我准备睡啦。", "今天就到这里吧～", "该睡觉了。", "晚上好，我要去睡了。" };
        public static readonly string[] TodayFocusBig = { "你今天专注了 {h} 小时，真的很棒。", "今天 {h} 小时，辛苦啦。", "今天你专注了 {h} 小时，我都看到了。" };
        public static readonly string[] TodayTogether = { "我们一起做了 {r} 轮。", "一起专注了 {r} 轮，感觉比一个人快。" };
        /// <summary>
        /// The middle entry is empty, so a pick may return nothing to show.
        /// </summary>
        public static readonly string[] TodayNoFocus = { "今天你休息了一天吧，也好。", "", "今天没见到你，希望你今天过得好。" };
        public static readonly string[] HerDay = { "我今天学了 {h} 小时，现在在「{stage}」。", "我这边今天推进了一些，到「{stage}」了。" };
        public static readonly string[] HerDayStuck = { "我还卡在「{stage}」，明天再想想。", "「{stage}」还是没想通，有点不甘心。" };
        public static readonly string[] HerDayLight = { "我今天没怎么学，在房间里晃来晃去。", "我今天比较懒，明天补上。" };

        /// <summary>
        /// Holds a "morning.together.rest" key beside "morning.together", giving separate lines for
        /// the two outcomes of the same morning promise.
        /// </summary>
        public static readonly Dictionary<string, string> NightAfterReply = new Dictionary<string, string>
        {
            ["morning.tired"] = "早上你说有点累，现在好些了吗？",
            ["morning.together"] = "早上说好一起加油，今天我们都做到了一些。",
            ["morning.together.rest"] = "早上说好一起加油，今天没赶上也没关系，明天我们再一起。",
        };
        public static readonly string[] NightClose = { "晚安。", "明天见～", "晚安，做个好梦。", "早点睡哦，晚安。" };
        /// <summary>
        /// Another single-row jagged array of three replies; NightReacts below has one row for each
        /// of them.
        /// </summary>
        public static readonly string[][] NightReplies = { new[] { "晚安", "今天辛苦了", "明天也一起" } };
        public static readonly string[][] NightReacts = {
            new[] { "晚安～", "嗯，晚安。" },
            new[] { "你也是，辛苦了。", "嘿嘿，你也辛苦啦。" },
            new[] { "好！明天见。", "约好了哦。" },
        };

        // ========================================================
        //   留言：她卡住了/想通了；她寄的东西；她的近况
        // ========================================================
        public static readonly string[] Stuck = { "我卡在「{stage}」了……怎么想都不对。", "呜，「{stage}」好难，卡住了。", "跟你说，我在「{stage}」这里卡住了。" };
        /// <summary>
        /// Three flat replies whose positions line up with the three rows of StuckReacts.
        /// </summary>
        public static readonly string[] StuckReplies = { "加油，你可以的", "要不要先休息一下", "我陪你专注一轮" };
        public static readonly string[][] StuckReacts = {
            new[] { "嗯……谢谢你。我再试试。", "被你这么一说，好像有点力气了。" },
            new[] { "好，我去泡杯茶，换换脑子。", "嗯，先休息一下。" },
            new[] { "真的吗！那我们一起，开始的时候我就坐下。", "好！你开始专注的时候，我也开始。" },
        };

        public static readonly string[] Breakthrough = { "想通了！「{stage}」那一段终于过了！", "我做出来了！！可以往「{stage}」走了。", "终于……过了。好开心。" };
        public static readonly string[] BreakthroughTogether = { "多亏你陪我。", "跟你一起专注的时候突然就明白了。" };
        public static readonly string[] BreakthroughReplies = { "太好了！", "我就知道你可以" };
        public static readonly string[][] BreakthroughReacts = {
            new[] { "嘿嘿～", "嗯！" },
            new[] { "你这么相信我，我会更努力的。", "嘿嘿，谢谢。" },
        };

        public static readonly string[] Unboxed = { "收到你寄的{item}了！已经放好啦。", "{item}到了～我很喜欢。", "你寄的{item}，我摆在房间里了，给你看。" };
        public static readonly string[] UnboxedReplies = { "喜欢就好", "放得很好看" };
        public static readonly string[][] UnboxedReacts = {
            new[] { "很喜欢！谢谢你。", "嗯！每天都看得到。" },
            new[] { "嘿嘿，我挑了好久位置。", "真的吗，那就放那里了。" },
        };

        public static readonly string[] Arrived = { "我们到{dest}了。给你拍了一张。", "窗外换成{dest}了，好壮观。", "{dest}！我在窗边看了好久。" };
        public static readonly string[] ArrivedReplies = { "好漂亮", "下次去哪里？" };
        public static readonly string[][] ArrivedReacts = {
            new[] { "对吧！", "嗯，真想让你也站在这里看。" },
            new[] { "你决定吧，我跟着你。", "嗯……想去更远的地方看看。" },
        };

        /// <summary>
        /// {you}, {her} and {days} must all be filled in; the second line uses only {you} and
        /// {her}.
        /// </summary>
        public static readonly string[] Weekly = { "这周你专注了 {you} 小时，我学了 {her} 小时，有 {days} 天我们都在努力。下周也一起吧。", "这一周：你 {you} 小时，我 {her} 小时。辛苦啦，下周继续。" };
        public static readonly string[] WeeklyReplies = { "下周继续", "这周有点松懈" };
        public static readonly string[][] WeeklyReacts = {
            new[] { "嗯！约好了。", "好～" },
            new[] { "没关系，每周都不一样嘛。下周我们一起慢慢来。", "我也有偷懒的时候，不要紧。" },
        };

        public static readonly string[] GoalSet = { "我把我们的截止日写到墙上的日历上了。", "目标定好了！我会努力跟上你的。", "从今天开始，我们一起。" };
        public static readonly string[] GoalSetReplies = { "一起加油", "拜托你了" };
        public static readonly string[][] GoalSetReacts = {
            new[] { "嗯！一起！", "加油加油～" },
            new[] { "交给我吧。也要好好照顾自己哦。", "嗯，我们都不要放弃。" },
        };

        /// <summary>
        /// No milestone text pool goes with these replies; HoursMilestone and StreakMilestone build
        /// those lines in code.
        /// </summary>
        public static readonly string[] MilestoneReplies = { "嘿嘿", "一起的功劳" };
        public static readonly string[][] MilestoneReacts = {
            new[] { "嘿嘿～", "我替你开心。" },
            new[] { "嗯，是我们俩的。", "那我也算一份啦。" },
        };

        // ========================================================
        //   留言：换季 / 节日 / 流星
        // ========================================================
        public static readonly string[][] SeasonLine = {
            new[] { "春天了，花瓶里的花开了。", "春天的地球颜色好嫩。", "最近天亮得越来越早了。" },
            new[] { "好热呀，电扇开着呢。", "夏天的白天好长，太阳很晚才落山。", "风铃一直在响。" },
            new[] { "秋天了，我摆了一盘柿子。", "天黑得早了一点。", "秋天的光暖暖的。" },
            new[] { "好冷，我裹着毯子。", "冬天天黑得好早。", "要不要喝点热的？我刚泡了一杯。" },
        };
        /// <summary>
        /// {season} appears more than once in the second line, so a substitution has to replace
        /// every occurrence, not just the first.
        /// </summary>
        public static readonly string[] SeasonChanged = { "{season}天到了。我把房间换了一点样子。", "换季了！{season}天，我把{season}天的东西摆出来了。" };
        public static readonly string[] SeasonReplies = { "好看", "我那边也换季了" };
        public static readonly string[][] SeasonReacts = {
            new[] { "嘿嘿，喜欢就好。", "嗯！" },
            new[] { "一起换季～", "那我们一起迎接新的季节。" },
        };

        public static readonly string[] HolidayReplies = { "节日快乐！", "谢谢你" };
        public static readonly string[][] HolidayReacts = {
            new[] { "嘿嘿，你也是！", "一起快乐～" },
            new[] { "不用谢～", "嗯！" },
        };

        // {name} = 流星群名字
        public static readonly string[] Meteor = { "今晚有{name}！从这里看，流星是在我们脚下燃烧的。", "跟你说，今晚是{name}，我准备在窗边多待一会儿。" };
        /// <summary>
        /// {name} is the meteor shower name, as in Meteor above.
        /// </summary>
        public static readonly string[] MeteorPeak = { "今晚是{name}最多的一晚！天黑以后看窗外下面。", "{name}今晚到极大了，我们一起看吧。" };
        public static readonly string[] MeteorReplies = { "一起看", "帮我许个愿" };
        public static readonly string[][] MeteorReacts = {
            new[] { "嗯！我留个位置给你。", "好～" },
            new[] { "好，我帮你许一个。不告诉你是什么。", "交给我吧。" },
        };

        public static readonly string[] DeadlineDayMorning = { "今天就是那天了。我们准备了这么久，去吧！我在这边等你的好消息。", "就是今天！深呼吸——你可以的。", "今天是截止日。我把我的那份也做完了，换你啦，加油！" };
        public static readonly string[] DeadlineDayNight = { "今天辛苦了。不管结果怎么样，这段时间你真的很努力。", "截止日过完了。今晚什么都别想，好好睡一觉。" };

        // 截止日之后的追问
        public static readonly string[] ResultAsk = { "{goal}的结果出来了吗？", "想问问你……{goal}怎么样了？", "{goal}，后来怎么样啦？" };
        /// <summary>
        /// Three replies matching the three rows of ResultReacts by position; the first two each
        /// pack two outcomes into one choice.
        /// </summary>
        public static readonly string[] ResultReplies = { "顺利完成 / 过了！", "没过 / 没做完", "结果还没出来" };
        /// <summary>
        /// Row 0 answers success, row 1 failure and row 2 a pending result, each with two
        /// alternatives.
        /// </summary>
        public static readonly string[][] ResultReacts = {
            new[] { "真的吗！！太好了！", "我就知道！" },
            new[] { "……没关系。你努力的样子我都看到了。", "嗯，抱抱。我们下次再来。" },
            new[] { "好，那我们一起等。", "等结果的时候，先好好休息吧。" },
        };

        // {when} = 相隔时间的说法，{text} = 填的话
        public static readonly string[] Anniversary = { "{when}的今天，{text}。时间过得好快。", "突然想起来——{when}的今天，{text}。", "你还记得吗？{when}的今天，{text}。" };
        /// <summary>
        /// A single row, so any reply to an anniversary line draws from these two reactions.
        /// </summary>
        public static readonly string[][] AnnivReacts = { new[] { "嘿嘿。", "嗯。" } };

        // ----- 她自己买的东西 -----
        public static readonly string[] Gift = { "今天出门买东西，顺便带了{item}回来！给你看。", "我自己买了{item}～放在房间里了，好看吗？", "看到{item}就走不动了……买回来啦。" };
        public static readonly string[] GiftReplies = { "好看！", "眼光不错" };
        public static readonly string[][] GiftReacts = {
            new[] { "嘿嘿，我也觉得。", "对吧！" },
            new[] { "被你夸了～", "那下次也交给我挑。" },
        };

        // 一起专注时的应援图
        // 回应：收到应援图后，挑一句回
        public static readonly Dictionary<string, string[]> StickerReacts = new Dictionary<string, string[]>
        {
            ["jiayou"] = new[] { "嗯！收到你的加油了。", "被你一加油，好像真的有力气了。", "你也加油！" },
            ["heart"] = new[] { "嘿嘿……", "比心收到～", "（脸红）谢谢。" },
            ["hug"] = new[] { "抱抱～", "好暖和。", "嗯，抱一下就好多了。" },
            ["yay"] = new[] { "好耶！", "嘿嘿，开心。", "一起开心！" },
            ["night"] = new[] { "晚安～", "你也早点睡。", "明天见。" },
            ["tea"] = new[] { "好，我去泡一杯。", "那我去倒杯热茶，休息一下。", "你也喝点水哦。" },
            ["pat"] = new[] { "唔……（被摸了）", "嘿嘿，再摸一下。", "头发会乱的啦。" },
            ["ok"] = new[] { "嗯嗯。", "好～", "知道啦。" },
        };
        /// <summary>
        /// Each of the four names is a key of both StickerReacts and StickerBack, so lookups with
        /// them find an entry. In StickerBack every value is itself a StickerReacts key, and "pat"
        /// returns "heart" or "hug" rather than "pat".
        /// </summary>
        public static readonly string[] EncourageStickers = { "jiayou", "hug", "pat", "heart" };

        // 回手：收到一张，还一张同一心情的。
        public static readonly Dictionary<string, string[]> StickerBack = new Dictionary<string, string[]>
        {
            ["jiayou"] = new[] { "jiayou", "yay" },
            ["heart"] = new[] { "heart", "hug" },
            ["hug"] = new[] { "hug", "heart" },
            ["yay"] = new[] { "yay", "heart" },
            ["night"] = new[] { "night" },
            ["tea"] = new[] { "tea", "ok" },
            ["pat"] = new[] { "heart", "hug" },
            ["ok"] = new[] { "ok" },
        };

        // ========================================================
        //   日记
        // ========================================================
        public static readonly string[] DiaryMood = { "今天心情很好。", "今天还不错。", "今天有点累。", "今天有点低落，不过明天会好的。" };
        public static readonly string[] DiaryTogetherLine = { "和你一起专注的时候效率好高，一个人做不到这么多。", "今天一起专注了 {r} 轮，终端亮起来的时候我就坐下。", "你今天也很努力，我不能输。" };
        /// <summary>
        /// The last entry is empty, so a diary entry built from this pool can lose the line.
        /// </summary>
        public static readonly string[] DiaryAloneLine = { "今天没有一起专注，我自己慢慢做。", "一个人的时候慢一点，不过也做了一些。", "" };
        /// <summary>
        /// Closing lines carry no placeholders, so they can be used as they are.
        /// </summary>
        public static readonly string[] DiaryClose = { "明天也要加油。", "睡了。", "就写到这里吧。", "晚安，地面上的你。" };
    }
}
