namespace ZalleTor.App.Base.Recurrence
{
    /// <summary>
    /// Informace o vzoru roční opakovaní.
    /// </summary>
    public class YearlyRecurrenceInfo : BaseRecurrenceInfo
    {
        /// <summary>
        /// The interval defaults to 1, so a fresh instance repeats every cycle rather than having a
        /// zero interval.
        /// </summary>
        private int occureEvery = 1;
        private int occureOnDay;
        private int occureOnMonth;
        private MonthWeekDayPosition monthWeekDay;
        private MonthlyWeekDayType weekDayType;
        /// <summary>
        /// Chooses whether OccureOnDay and OccureOnMonth apply or MonthWeekDay and WeekDayType do.
        /// </summary>
        private OccurenceType occurenceType;

        /// <summary>
        /// Počet cyklů.
        /// </summary>
        public int OccureEvery { get => occureEvery; set => occureEvery = value; }

        /// <summary>
        /// Den v měsíci.
        /// </summary>
        public int OccureOnDay { get => occureOnDay; set => occureOnDay = value; }

        /// <summary>
        /// Měsíc v roce.
        /// </summary>
        public int OccureOnMonth { get => occureOnMonth; set => occureOnMonth = value; }

        /// <summary>
        /// Pořadí dne v měsící (Například 3 páté úterý).
        /// </summary>
        public MonthWeekDayPosition MonthWeekDay { get => monthWeekDay; set => monthWeekDay = value; }

        /// <summary>
        /// Den v týdnu.
        /// </summary>
        public MonthlyWeekDayType WeekDayType { get => weekDayType; set => weekDayType = value; }

        /// <summary>
        /// Typ výskytu. 1. Den konkrétního měsíce. 2. nebo 3. den.
        /// </summary>
        public OccurenceType OccurenceType { get => occurenceType; set => occurenceType = value; }
    }
}
