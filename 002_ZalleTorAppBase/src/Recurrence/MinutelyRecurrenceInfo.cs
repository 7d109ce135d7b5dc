/*
 * Minute-based recurrence settings that add only an interval count, which defaults to 1.
 */
namespace ZalleTor.App.Base.Recurrence;

public class MinutelyRecurrenceInfo : BaseRecurrenceInfo
{
    private int occureEvery = 1;
    public int OccureEvery
    {
        get { return occureEvery; }
        set { occureEvery = value; }
    }
}
