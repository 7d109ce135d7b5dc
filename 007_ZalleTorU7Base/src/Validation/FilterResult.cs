/*
 * Pairs a property object with the list of values filtered for it, plus optional member names.
 * Nothing is checked or copied: the list reference is kept as given, and every value can be
 * replaced through its setter.
 */
using System.Collections;
using System.Collections.Generic;

namespace ZalleTor.U7.Base.Validation
{
    /// <summary>
    /// Filtered data for one property
    /// </summary>
    public class FilterResult
    {
        private object _property;
        private IList _filteredData;
        private string _displayMember;
        private string _valueMember;

        /// <summary>
        /// Leaves DisplayMember and ValueMember null; set them later or use the four-argument
        /// constructor.
        /// </summary>
        public FilterResult(object property, IList filteredData)
        {
            _property = property;
            _filteredData = filteredData;
        }

        public FilterResult(object property, IList filteredData, string displayMember, string valueMember)
        {
            _property = property;
            _filteredData = filteredData;
            _displayMember = displayMember;
            _valueMember = valueMember;
        }

        public object Property
        {
            get { return _property; }
            set { _property = value; }
        }

        public IList FilteredData
        {
            get { return _filteredData; }
            set { _filteredData = value; }
        }

        public string DisplayMember
        {
            get { return _displayMember; }
            set { _displayMember = value; }
        }

        public string ValueMember
        {
            get { return _valueMember; }
            set { _valueMember = value; }
        }
    }
}
