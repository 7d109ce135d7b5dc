using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ZalleTor.App.Base.Package.Timing
{
    /// <summary>
    /// Kontejnér pro dny v týdnu.
    /// </summary>
    [Serializable]
    public class DaysOfWeek : List<DayOfWeek>, IEquatable<DaysOfWeek>
    {
        public DaysOfWeek()
        {
        }

        #region IEquatable<DaysOfWeek> Members

        /// <summary>
        /// This compares contents as sets with counts: {Mon,Mon,Tue} and {Mon,Tue,Tue} compare
        /// equal because each day is only checked with Contains.
        /// </summary>
        public bool Equals(DaysOfWeek other)
        {
            if (other == null)
            {
                return false;
            }

            // Pokud mají různý počet prvků, tak jsou sigurně nestejné
            if (this.Count != other.Count)
            {
                return false;
            }

            // Pokud je v kolekci jiný prvek, tak jsou nestejné
            foreach (DayOfWeek day in this)
            {
                if (other.Contains(day) == false)
                {
                    return false;
                }
            }

            // Není nalezen ani jeden rozdíl, takže jsou stejné
            return true;
        }

        #endregion
    }
}
