using System;

namespace ZalleTor.U7.Base.Localization
{
    /// <summary>
    /// Each localization text for one screen is in different structure. 
    /// This class means one concrete localization.
    /// </summary>
    /// <typeparam name="T">Enumeration of structure with text of one screen.</typeparam>
    public abstract class AbstractLocalizer<T>
    {
        /// <summary>
        /// One active instance per type argument T, shared by the whole process.
        /// </summary>
        private static AbstractLocalizer<T> active;
        public static AbstractLocalizer<T> Active
        {
            get
            {
                return active;
            }
            set
            {
                // Setting null is rejected, but the value stays null until the first assignment,
                // so reading Active before then returns null.
                if (value == null)
                {
                    throw new ArgumentNullException();
                }
                active = value;
            }
        }

        public abstract string GetLocalizedString(T stringId);
    }
}
