/*
 * Lists day kinds: any day, weekday, weekend day, or a named weekday.
 */
namespace ZalleTor.App.Base.Recurrence
{
	public enum MonthlyWeekDayType{

		Day,

		Weekday,

		WeekendDay,

		Sunday,

		Monday,

		Tuesday,

		Wednesday,

		Thursday,

		Friday,

		Saturday
	}
}
