using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.Contracts
{
    // ---------------------------------------------------------- events

    // The one significant news item: her opening message arrived and is waiting to be read.
    // Carries the text only; the definitive copy is on the stored message and opens the
    // conversation when she taps the notification.
    public struct MessageArrived
    {
        public string id;
        public string text;
        public bool ai;
    }

    // `option` is the index chosen, -1 when she dismissed the question unanswered; the id
    // separates the handlers so a scenario reads only its own replies.
    public struct MessageReplied
    {
        public string id;
        /// <summary>
        /// The same string as MessageView.kind and as the `kind` given to Ask, so a listener
        /// filters on it before reading `option`.
        /// </summary>
        public string kind;
        public int option;
    }

    // ---------------------------------------------------------- the time-managing timer (Pomodoro)

    public enum PomodoroPhase
    {
        Idle, Focus, ShortBreak, LongBreak,
        // Names the other parts use for the same phases.
        Off = Idle, Break = ShortBreak, Short = ShortBreak, Long = LongBreak,
    }
    // `completed` is the number of focus rounds finished in the current task, which drives the
    // long break; `finishedNaturally` separates the bell from a Skip so a scenario can praise
    // the first and shrug at the second.
    public struct PomodoroChanged
    {
        public PomodoroPhase phase;
        public PomodoroPhase previous;
        public int completed;
        public bool finishedNaturally;
        public float focusedSeconds;     // this round, nonzero only on the Focus to break edge
    }

    public interface IPomodoro
    {
        PomodoroPhase Phase { get; }
        bool Paused { get; }
        float Remaining { get; }     // seconds left in the current phase
        float Length { get; }        // length of the current phase, for the pie
        int Completed { get; }
        /// <summary>
        /// These lengths are in minutes, while Remaining counts seconds, so a 25-minute focus phase
        /// spans 1500 seconds of Remaining.
        /// </summary>
        float FocusMinutes { get; }
        float ShortBreakMinutes { get; }
        float LongBreakMinutes { get; }
        int RoundsPerLongBreak { get; }
        // What she wants to do next, set by voice or hand; shown on the pause, logged at the
        // end.
        string Task { get; set; }
        void StartFocus();
        void StartBreak(bool longBreak);
        void Pause();
        void Resume();
        void Skip();
        void Stop();
    }

    // The focus rounds finished, per day and in total.
    public interface IFocusLog
    {
        float MinutesOn(System.DateTime date);
        int RoundsOn(System.DateTime date);
        float MinutesBetween(System.DateTime from, System.DateTime to);
        float TotalMinutes { get; }
        int TotalRounds { get; }
        int ActiveDays { get; }
        int Streak { get; }
    }

    // ---------------------------------------------------------- her day and what she does with it
    [Serializable]
    public struct ScheduleItem
    {
        public float from;       // hours on the 24h clock, quarter hours
        /// <summary>
        /// Same scale as `from`: 7.25 is 7:15 and 22.75 is 22:45, each a multiple of 0.25.
        /// </summary>
        public float to;
        public string label;
        // Tells the two schedule runners apart: "rest" for her daily rhythm, "lesson" for the one
        // SchoolLife lays over it. `state` is the LifeState value the activity runs in. Both only
        // appended to the JSON when set, so a rhythm that leaves them empty is byte-for-byte the
        // same file and means what it meant before.
        public string id;
        public int state;
    }

    public interface ILifeStatus
    {
        // What she is doing now, in her words, none once she has left the place.
        string ActivityLabel { get; }
        bool Asleep { get; }
        /// <summary>
        /// A return of -1 means there is no reading. Test for it before treating the value as
        /// 0..100, or an untracked need will look nearly empty.
        /// </summary>
        float NeedValue(string id);      // 0..100 for a Sims need id, -1 when untracked
        string NeedLabel(string id);
        void GetSchedule(List<ScheduleItem> into);
        int HistoryCount { get; }        // yesterday at 0, back to HistoryRetention - 1
        /// <summary>
        /// `daysAgo` 0 is yesterday, not today; today's plan comes from GetSchedule. With a
        /// HistoryCount of 3, the valid values are 0, 1 and 2.
        /// </summary>
        string GetHistory(int daysAgo, List<ScheduleItem> into);

        // The scenario asking to believe it for a while: `activityId` selects the schedule entry
        // she is then said to be doing, `reason` only labels the HUD.
        void Request(string activityId, string reason);
        // The hours the activity being asked for runs (its schedule entry), so a scenario can
        // work out how long she has until she switches, without reading the schedule itself.
        float ActivityStartHour { get; }
        /// <summary>
        /// Uses the same hour scale as ScheduleItem. With the clock at 14.5 and an end hour of
        /// 16.0, she has 1.5 hours, or 90 minutes, left.
        /// </summary>
        float ActivityEndHour { get; }
    }

    // ---------------------------------------------------------- messages

    public struct MessageView
    {
        public string id;
        public bool fromYou;
        public string text;
        public string day;      // "Today" / "Yesterday"
        public string time;     // "8:05 AM"
        public string photo;    // project-relative path to a shared picture, "" for none
        public string[] replies;// options offered with her message
        /// <summary>
        /// Indexes `replies` once answered, so its value then lies in 0..replies.Length - 1.
        /// </summary>
        public int replied;     // the one she chose, -1 while unanswered
        // Her half of a reaction: an asset path to a GIF she can also animate, otherwise the text
        // she reacts with. Display only, never a condition elsewhere, so a scenario that reads
        // `replied` is untouched by it.
        public string sticker;
        // Which end of the pair runs this message, the same string MessageReplied carries, so the
        // log is the whole of a runner's state. Empty for the core messenger's own kinds. Display
        // only, never a condition.
        public string kind;
    }

    public interface IMessages
    {
        int Count { get; }
        MessageView Get(int i);
        int Unread { get; }
        void MarkRead();
        // Choosing one of her suggestions: the reply is logged and MessageReplied fires, and she
        // responds with a message of her own. Text is the option shown on the message, so any
        // wording is fine as long as the listener reads  option. Returns false once answered.
        bool Reply(int i, int option);
        // Sending one of her reactions. `sticker` is an asset path like the ones she uses herself,
        // printed as the reply they are; empty prints the text, which closes a question with a
        // plain line the way the library's closings print nothing. MessageReplied fires with the
        // text option's index, -1 for those, and her own AI reply follows the usual way.
        bool ReplySticker(int i, string sticker);
        int DiaryCount { get; }          // 0 before sleep has written one
        DiaryView GetDiary(int i);       // 0 newest (last night), higher is earlier
        // Dev only: queue the first of a pair right now instead of waiting for the next sleep,
        // so a scenario can be walked without a fortnight of playtime. Returns without touching
        // anything when the gate is off or nothing of that kind is waiting to send.
        void DebugSend(string kind);
        // Sends a picture of her in her current outfit from the current pose. `flirty` picks the
        // wording, which the library derives from her right now (clothed or not).
        void SendSelfie(bool flirty);

        // Has she asked a question that is waiting on her? `kind` is the scenario asking.
        // `replies` are what the player can answer with in place: empty shows just the
        // line, one option shows the two buttons, more shows those options and nothing else. Hint
        // carries a clue under the line ("someone fell off the bed"). The answer arrives as
        // MessageReplied with `option` naming the button chosen, -1 when she dismisses it.
        string Ask(string kind, string text, string[] replies, string hint = null);
        // Say something to her without asking one: the line shows and stays, the player answers
        // back through Reply the way she opened, and the pair's AI reply follows. For moments
        // noted rather than managed by an inspector. Empty text is dropped (no message changes).
        void Tell(string kind, string text);
        /// <summary>
        /// Closes one question by its id. CloseAsks works on the `kind` given to Ask instead,
        /// closing every open question of that scenario at once.
        /// </summary>
        void CloseAsk(string id);
        void CloseAsks(string kind);
    }

    // ---------------------------------------------------------- the care webapp (SocialClient)
    public interface ISocial
    {
        int Version { get; }
        bool Online { get; }
        int Badge { get; }
        string Notice { get; }
        IReadOnlyList<Friend> Friends { get; }
        IReadOnlyList<Friend> Incoming { get; }
        IReadOnlyList<Friend> Outgoing { get; }
        IReadOnlyList<ChatLine> Lines(string friendId);
        bool Waiting(string friendId);
        void SetActive(bool active, string open);
        void Refresh();
        void Add(string code);
        void Respond(string friendId, bool accept);
        void Remove(string friendId);
        void Block(string friendId);
        void Report(string friendId, string reason);
        void Send(string friendId, string text);
        void ClearAi(string friendId);
    }

    // ---------------------------------------------------------- the subscription store

    public interface ISubscriptionStore
    {
        bool Ready { get; }
        string Price { get; }
        bool Busy { get; }
        string Status { get; }
        void Buy();
        void Restore();
        void Manage();
    }

    // ---------------------------------------------------------- navigation

    // `path` is filled with points in order and ends at `to`; the list is cleared first. False when
    // no route exists: either endpoint is off the navmesh, or the two sit in separate pieces of it.
    public interface INavigation
    {
        bool Route(UnityEngine.Vector3 from, UnityEngine.Vector3 to, List<UnityEngine.Vector3> path);
    }

    // ---------------------------------------------------------- the photo studio (PhotoStudio)

    // One request for the studio, keyed by the place's path.
    public struct PhotoRequested
    {
        public string path;
    }

    // Taken the moment the rig has settled, so the lens sees what she is looking at rather than
    // what the pose asked for.
    public struct PhotoShoot
    {
        public string path;
        public UnityEngine.Vector3 position;
        public UnityEngine.Quaternion rotation;
        public float fov;
        public string label;
    }

    // Poses her by pathway id: the move the self pose panel's Go to makes. False when nothing is loaded under `path` or the
    // id matched no place, so the caller keeps its own plan.
    public interface IPhotoPoser
    {
        bool Pose(string path);

        // Teleport, let the rig settle, and hand the camera over marked as the studio, so the player's own lens is the one used.
        System.Collections.IEnumerator Shoot(string poseId, bool send);
    }

    // ---------------------------------------------------------- the Poses group's own panel
    // The place to put her that lives on the point: the rest of her travel is voice's to give,
    // this is what the player reaches for without speaking.
    public interface IPoseStudio
    {
        int PlaceCount { get; }
        string PlaceId(int i);
        string PlaceLabel(int i);
        string CurrentPlace { get; }    // "" while nowhere
        bool Moving { get; }

        // Walk her home to a place by the same id.
        void GoTo(string placeId);

        int PoseCount { get; }
        string PoseId(int i);           // what Hold takes
        string PoseLabel(int i);
        bool PoseFlirty(int i);
        string Holding { get; }         // the pose name in force, "" for 'hold a pose'

        bool Hold(string id);
        void Release();

        bool Active { get; }            // her posed and held, independent of the panel
        string Status { get; }          // the line under the three
    }

    public enum PointKind { Stand, Sit, Lie }
    public struct OutfitChanged { public string id; }

    // -------------------------------------------------- the room's own sources

    public interface IRoomLights
    {
        float SunElevation { get; }   // degrees above the horizon
        bool IsDark { get; }
        bool LampOn { get; }
        void SetLamp(bool? on);      // the player's lamp toggle; null releases back to automatic
    }

    public enum Season { Spring, Summer, Autumn, Winter }
    public struct SeasonChanged { public Season season; public Season previous; }

    // --------------------------------------------------------------- supply chain
    // The client resolves one collection at a time: the active season, else the perpetual fallback.

    public interface ISupply
    {
        int Count { get; }
        string Id(int i);
        string Label(int i);
        string Blurb(int i);
        int Price(int i);                // whole dollars
        bool Owned(int i);
        bool InTransit(int i);
        /// <summary>
        /// A false result covers both the owned and the in-transit case; Owned and InTransit tell
        /// the two apart.
        /// </summary>
        bool Order(int i);               // false once owned or already on the way

        System.DateTime? NextArrival { get; }
        bool BoxWaiting { get; }

        // Dev only: land whatever has been ordered without waiting, so the flow can be walked.
        void DebugArriveNow();

        // Storage slots the current season laid out. Every slot of every season is a slot at all
        // times, so a count changing only ever means a new season took over the place.
        int SlotCount { get; }
        /// <summary>
        /// Slot methods take `s` in 0..SlotCount - 1, a range separate from the item index `i` in
        /// 0..Count - 1. Both are plain ints, so passing one for the other compiles and quietly
        /// reads the wrong entry.
        /// </summary>
        string SlotId(int s);
        string SlotLabel(int s);
        string SlotOriginal(int s);      // "" for slots added since a save was made
        /// <summary>
        /// Maps an item index to a slot index, so the result feeds SlotId(s) and Use(s, i). Check
        /// for -1 first, because that value is no slot at all.
        /// </summary>
        int SlotOf(int i);               // the index that fits there, -1 for what fits nothing
        int InUse(int s);                // copies of that index owned, 0 empty
        bool Use(int s, int i);
    }

    public struct SupplyChanged { public string what; public string item; }

    // The single seam between all three surfaces and whatever money means in the build.
    public interface ISupplyCredits
    {
        int Balance { get; }
        int TotalEarned { get; }
        void Earn(int amount, string reason);
        /// <summary>
        /// The caller checks the bool before granting anything paid for with it. Earn returns no
        /// such result.
        /// </summary>
        bool TrySpend(int amount, string reason);

        // Oldest first, capped at the log's retention.
        System.Collections.Generic.IReadOnlyList<CreditEntry> Recent { get; }
    }

    // --------------------------------------------------------------- the together app

    // The kinds the goal sheet can build. The enum crosses the trunk's own boundaries as a
    // string id, the same convention the needs and the schedule store use, so a scenario can
    // broaden the catalogue without a trunk build.
    /// <summary>
    /// The numbers are fixed. None is -1, matching the -1 used for an unanswered option, and Done,
    /// Partial and NotDone run 0, 1, 2, so casting to int keeps that order. RoundsTogether counts
    /// Done and Partial reports and leaves out NotDone.
    /// </summary>
    public enum RoundResult
    {
        None = -1, Done = 0, Partial = 1, NotDone = 2,
        // Other names for a round that was not done, and Missing for no report yet.
        Failed = NotDone, Missed = NotDone, Stuck = NotDone, Missing = None,
    }

    public struct TogetherChanged { public string what; }

    // The pair's shared goal and the round of work she is doing toward it, with the two small
    // businesses the app owns on top of its own window state: the per-goal focus tally, which
    // the FocusLog credits, and the morning goal ask with its three cooldown rungs.
    //
    // She posts her line herself at the same moments, both ends of every round and a run of the
    // same goal; the global cadence gate governs her business-producing messages, the Waypoints
    // group's context-gated replies among them. Applying a goal ends any round in flight (the saved scenarios own the
    // goal lifecycle); closing the window does not. A goal survives the app closing and the
    // device sleeping with her in the room.
    public interface ITogether
    {
        bool HasGoal { get; }
        GoalKind Kind { get; }           // None seals the sheet, which stops the clock too
        string YourGoal { get; }         // one sentence, the paraphrase confirmed on the sheet
        System.DateTime? Deadline { get; }
        int DaysLeft { get; }            // whole days left, 0 once past

        string HerGoal { get; }          // her own paraphrase, in her words
        float HerProgress { get; }       // 0..1, of the current stage for an ordered plan
        string HerStage { get; }         // '' for an open plan
        /// <summary>
        /// An open plan has a HerStageCount of 0, so test the count before treating HerStageIndex
        /// == HerStageCount as a finished plan.
        /// </summary>
        int HerStageIndex { get; }       // 0 based, equals StageCount for a finished plan
        int HerStageCount { get; }       // 0 for an open plan
        bool HerStuck { get; }
        float HerMood { get; }           // 0..1, her own read of how she is doing

        string HerRoundTask { get; }     // '' between rounds
        string YourRoundTask { get; }    // applied at Start, cleared by End or the task's own end
        bool AwaitingReport { get; }     // her round is over, your report is the next gesture

        // The two last reports, kept until the next round begins. Decisions of the planner, not
        // storage: a scenario may read them but the planner never reads a scenario back.
        RoundResult HerLastResult { get; }
        RoundResult YourLastResult { get; }

        // The pair's body of work: rounds both reported with any judgement but NotDone, and the
        // minutes those rounds ran. Competence-based progression reads these two, not the clock,
        // so vacation is visible work never turns into achievement. Stamp free time exists for
        // that and in no other way.
        int RoundsTogether { get; }
        float MinutesTogether { get; }

        // Starting a new goal seals the old one and deletes its background-task focus history:
        // a goal is a complete account of its own work. The result says whether the reward is
        // coming ('full' for an extended goal, 'satisfied' for a finished one).
        void SetGoal(GoalKind kind, string yourGoal, System.DateTime? deadline);
        void FinishGoal(string outcome);

        void Report(RoundResult you);
        bool Encourage();               // an applied goal waves her away; a supporting gesture off it

        string KindLabel(GoalKind kind);

        // The scenarios' hook into the tallies: the activity her focus starts must run the
        // task's work (FocusLog only). CountFocus settings are logged but count nothing.
        string FocusActivity { get; }
        float HerMinutesOn(System.DateTime date);

        // The sheet-opened gate over the morning ask's three cooldown rungs.
        bool ShouldAskGoal { get; }
        void PostponeAsk();              // tomorrow is the entire cooldown
    }

    // ---------------------------------------------------------- apparel

    public interface IWardrobe
    {
        int Count { get; }
        string Id(int i);
        string Label(int i);
        /// <summary>
        /// Check for -1, or for Auto, before passing this to Id or Label.
        /// </summary>
        int Current { get; }           // -1 while Auto is on
        bool Auto { get; }
        void Choose(int i);            // marks the choice made, so it holds across the clock

        // The legwear cycle, a slot of its own. Count is 0 when the face carries no
        // such shader; otherwise label 0 is "None" and choice -1 means the face's own legwear.
        int LegwearCount { get; }   // 3, soles and civvies to match ("I'll be barefoot")
        string LegwearLabel(int i);
        int LegwearChoice { get; }  // -1 while her own
        /// <summary>
        /// Takes -1 up to LegwearCount - 1. The values -1 and 0 differ: -1 keeps the face's own
        /// legwear, while 0 picks the entry labelled "None".
        /// </summary>
        void ChooseLegwear(int i);

        // Footwear, poured over by legwear: barefoot and shoes are
        // two values of one thing, the foot. Barefoot clears soles and ghosts of any legwear
        // choice until off the phone, when the choice comes back.
        bool Shoes { get; }
        void SetShoes(bool on);
        bool Barefoot { get; }
        void SetBarefoot(bool on);
    }

    // ---------------------------------------------------------- voice

    // Whether the player is speaking right now, and how loud.
    public static class VoiceActivity
    {
        /// <summary>
        /// Plain static fields, so there is one value for the whole process and any code can write
        /// it directly; a reader gets whatever was written last.
        /// </summary>
        public static bool Speaking;
        public static float Level;
    }
}
