/*
 * Wraps a job of type T together with a next run time, which starts as DateTime.MinValue, and a
 * failure counter. Equality and hashing use only the wrapped job, so wrappers with different
 * schedules or counters still compare equal.
 */
using System;

namespace ZalleTor.App.Base.Utility
{
    internal class GenericJob<T> : IEquatable<GenericJob<T>>
    {
        private T job;
        private DateTime nextRunTime;
        private int failedCount;

        public T Job
        {
            get { return job; }
            set { job = value; }
        }
        
        public DateTime NextRunTime
        {
            get { return nextRunTime; }
            set { nextRunTime = value; }
        }

        public int FailedCount
        {
            get { return failedCount; }
            set { failedCount = value; }
        }

        public GenericJob(T job)
        {
            this.job = job;
            nextRunTime = DateTime.MinValue;
        }

        public bool Equals(GenericJob<T> other)
        {
            if (other == null)
                return false;

            // The job must be non-null, because both Equals and GetHashCode call its members
            // directly.
            return this.job.Equals(other.job);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as GenericJob<T>);
        }

        public override int GetHashCode()
        {
            // Matches Equals, which also looks only at the job, so equal wrappers hash alike.
            return this.job.GetHashCode();
        }
    }
}
