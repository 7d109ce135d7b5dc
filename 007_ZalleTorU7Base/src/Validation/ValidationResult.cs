using System;
using System.Collections.Generic;

namespace ZalleTor.U7.Base.Validation
{
    /// <summary>
    /// Every field is marked non-serialized, so a deserialized instance has a null message list and
    /// the lowest error type.
    /// </summary>
    [Serializable]
    public class ValidationResult
    {
        // constructors


        public ValidationResult(object property)
        {
            this.property = property;
        }

        // members

        [NonSerialized()]
        private object property;
        public object Property
        {
            get { return property; }
            set { property = value; }
        }

        [NonSerialized()]
        private List<string> errorMesages = new List<string>();
        /// <summary>
        /// List of all errors for this property
        /// </summary>
        public List<string> ErrorMesages
        {
            get { return errorMesages; }
        }

        [NonSerialized()]
        private ErrorTypeEnum errorType;
        /// <summary>
        /// Max error type of all errors for this property
        /// </summary>
        public ErrorTypeEnum ErrorType
        {
            get { return errorType; }
            set
            {
                // set max error type
                if (errorType < value)
                {
                    errorType = value;
                }
            }
        }
    }
}
