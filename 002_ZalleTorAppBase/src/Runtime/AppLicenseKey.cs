/*
 * Serializable license key data: a full-license flag, an identification string, two update ids,
 * optional package and agent limits, and customer details. Apart from the properties, only
 * ToString has logic; it formats all nine values into labelled lines.
 */
using System;

namespace ZalleTor.App.Base.Runtime
{
    [Serializable]
    public class AppLicenseKey
    {
        private bool isFull;
        private string identification;
        private Guid u7UpdateId;
        private Guid u7ClientUpdateId;
        /// <summary>
        /// The limits are nullable, so "no value" is a state distinct from zero. string.Format
        /// prints a null limit as an empty value.
        /// </summary>
        private int? packageLimit;
        private int? agentLimit;
        private int? agentActiveLimit;
        private string customer;
        private Guid customerId;

        public bool IsFull
        {
            get { return isFull; }
            set { isFull = value; }
        }

        public string Identification
        {
            get { return identification; }
            set { identification = value; }
        }

        public Guid U7UpdateId
        {
            get { return u7UpdateId; }
            set { u7UpdateId = value; }
        }
        public Guid U7ClientUpdateId
        {
            get { return u7ClientUpdateId; }
            set { u7ClientUpdateId = value; }
        }

        public int? PackageLimit
        {
            get { return packageLimit; }
            set { packageLimit = value; }
        }

        public int? AgentLimit
        {
            get { return agentLimit; }
            set { agentLimit = value; }
        }

        public int? AgentActiveLimit
        {
            get { return agentActiveLimit; }
            set { agentActiveLimit = value; }
        }

        public string Customer
        {
            get { return customer; }
            set { customer = value; }
        }

        public Guid CustomerId
        {
            get { return customerId; }
            set { customerId = value; }
        }

        public AppLicenseKey()
        { }

        public override string ToString()
        {
            // Placeholders {0} to {8} map to the args array by position. The line labelled
            // registrace therefore shows CustomerId and the next line shows Customer, so
            // reordering either the text or the array changes which label a value appears under.
            string result = "Licenční klíč:\r\n  plná uce = {0}\r\n  identifikace    = {1}\r\n  u7 update id    = {2}\r\n  u7 client id    = {3}\r\n  package limit   = {4}\r\n  agent limit     = {5}\r\n  active agent limit = {6}\r\n  registrace      = {7}\r\n  zákazník        = {8}";
            object[] args = new object[]
            {
                this.IsFull,
                this.Identification,
                this.U7UpdateId,
                this.U7ClientUpdateId,
                this.PackageLimit,
                this.AgentLimit,
                this.AgentActiveLimit,
                this.CustomerId,
                this.Customer
            };
            return string.Format(result, args);
        }
    }
}
