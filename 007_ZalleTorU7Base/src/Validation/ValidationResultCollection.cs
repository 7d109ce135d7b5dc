/*
 * Maps each validated property object to one ValidationResult, guarded by a ReaderWriterLockSlim
 * so several threads can add errors and read at once. Adding a message finds or creates the
 * property's result, raises its error type only when the new one is higher, and appends the
 * message. Readers get copies of the map or list, but the ValidationResult objects in them are
 * shared.
 */
using System.Collections.Generic;
using System.Threading;

namespace ZalleTor.U7.Base.Validation
{
    /// <summary>
    /// Collection of validation errors
    /// </summary>
    public class ValidationResultCollection
    {
        #region Public Methods

        // add methods

        public void AddError(object property, string message)
        {
            // Without a type an error counts as Critical.
            this.AddError(property, message, ErrorTypeEnum.Critical);
        }
        public void AddError(object property, string message, ErrorTypeEnum errorType)
        {
            try
            {
                locker.EnterWriteLock();
                // Must run under the write lock, since it may insert into the dictionary; the
                // lookup and the insert happen as one step, so two threads adding errors for the
                // same property share one result.
                ValidationResult result = getSafeNoLock(property);
                // The ErrorType setter keeps the highest value seen, so adding a lower type after
                // a higher one leaves the higher.
                result.ErrorType = errorType;
                result.ErrorMesages.Add(message);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        public void AddError(object property, ValidationResult result)
        {
            try
            {
                locker.EnterWriteLock();
                // Replaces any existing result for the property, dropping its earlier messages.
                innerErrors[property] = result;
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        // other

        public int Count
        {
            get
            {
                try
                {
                    locker.EnterReadLock();
                    return innerErrors.Count;
                }
                finally
                {
                    locker.ExitReadLock();
                }
            }
        }
        public List<ValidationResult> Values
        {
            get
            {
                try
                {
                    locker.EnterReadLock();
                    return new List<ValidationResult>(innerErrors.Values);
                }
                finally
                {
                    locker.ExitReadLock();
                }
            }
        }
        public Dictionary<object, ValidationResult> Errors
        {
            get
            {
                try
                {
                    locker.EnterReadLock();
                    return new Dictionary<object, ValidationResult>(innerErrors);
                }
                finally
                {
                    locker.ExitReadLock();
                }
            }
        }
        public bool ContainsKey(object property)
        {
            try
            {
                locker.EnterReadLock();
                return innerErrors.ContainsKey(property);
            }
            finally
            {
                locker.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns null for an unknown property and, unlike GetSafe, adds nothing.
        /// </summary>
        public ValidationResult this[object property]
        {
            get { return TryGet(property); }
        }
        public ValidationResult TryGet(object property)
        {
            try
            {
                locker.EnterReadLock();
                ValidationResult result;
                innerErrors.TryGetValue(property, out result);
                return result;
            }
            finally
            {
                locker.ExitReadLock();
            }
        }

        public void Clear()
        {
            try
            {
                locker.EnterWriteLock();
                innerErrors.Clear();
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }
        public void Remove(object property)
        {
            try
            {
                locker.EnterWriteLock();
                innerErrors.Remove(property);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        #endregion

        #region Private/Protected Methods

        /// <summary>
        /// Keys compare by the property object's Equals and GetHashCode, so equal objects share one
        /// entry.
        /// </summary>
        private Dictionary<object, ValidationResult> innerErrors =
            new Dictionary<object, ValidationResult>();

        /// <summary>
        /// A ReaderWriterLockSlim does not allow recursion by default, so a method that holds this
        /// lock must not call another public member here; AddError therefore calls getSafeNoLock,
        /// as calling GetSafe there would throw LockRecursionException.
        /// </summary>
        private ReaderWriterLockSlim locker = new ReaderWriterLockSlim();

        public ValidationResult GetSafe(object property)
        {
            try
            {
                locker.EnterWriteLock();
                return getSafeNoLock(property);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }
        private ValidationResult getSafeNoLock(object property)
        {
            ValidationResult result = null;
            if (!innerErrors.TryGetValue(property, out result))
            {
                result = new ValidationResult(property);
                innerErrors[property] = result;
            }
            return result;
        }

        #endregion
    }
}
