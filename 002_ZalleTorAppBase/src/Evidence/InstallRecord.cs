/*
 * Serializable record of one install operation on a package: the agent that ran it, an optional
 * device and user, the time, a numeric result, error text and the operation type. Equality
 * compares values and allows a small time tolerance. Hashing uses the package id alone, which
 * keeps it consistent with Equals.
 */
using System;

namespace ZalleTor.App.Base.Evidence
{
	[Serializable]
	public class InstallRecord : IEquatable<InstallRecord>
	{
		private Guid installRecordId;

		private Guid agentId;

		private DateTime time;

		private string errorDescription;

		private int result;

		private Guid packageId;

		private Guid? deviceId;

		private Guid? userId;

		private InstallRecordOperationEnum operationType;

		public Guid InstallRecordId
		{
			get
			{
				return this.installRecordId;
			}
			set
			{
				this.installRecordId = value;
			}
		}

		public Guid AgentId
		{
			get
			{
				return this.agentId;
			}
			set
			{
				this.agentId = value;
			}
		}

		public DateTime Time
		{
			get
			{
				return this.time;
			}
			set
			{
				this.time = value;
			}
		}

		public string ErrorDescription
		{
			get
			{
				return this.errorDescription;
			}
			set
			{
				this.errorDescription = value;
			}
		}

		public int Result
		{
			get
			{
				return this.result;
			}
			set
			{
				this.result = value;
			}
		}

		public Guid PackageId
		{
			get
			{
				return this.packageId;
			}
			set
			{
				this.packageId = value;
			}
		}

		public Guid? DeviceId
		{
			get
			{
				// Guid.Empty is reported as null, so a stored empty id and a stored null read the
				// same; the setter stores the value unchanged.
				if (this.deviceId.HasValue && this.deviceId.Value == Guid.Empty)
				{
					return null;
				}
				return this.deviceId;
			}
			set
			{
				this.deviceId = value;
			}
		}

		public Guid? UserId
		{
			get
			{
				// Same Guid.Empty-to-null mapping as DeviceId.
				if (this.userId.HasValue && this.userId.Value == Guid.Empty)
				{
					return null;
				}
				return this.userId;
			}
			set
			{
				this.userId = value;
			}
		}

		public InstallRecordOperationEnum OperationType
		{
			get
			{
				return this.operationType;
			}
			set
			{
				this.operationType = value;
			}
		}

		public override bool Equals(object obj)
		{
			return this.Equals(obj as InstallRecord);
		}

		public bool Equals(InstallRecord other)
		{
			if (other == null)
			{
				return false;
			}
			// Compares the backing fields rather than the properties, so a stored Guid.Empty
			// device or user id differs here from a stored null; errorDescription uses ordinal
			// string equality, and two nulls are equal.
			bool fieldsEqual = this.installRecordId == other.installRecordId && this.packageId == other.packageId && this.agentId == other.agentId && this.deviceId == other.deviceId && this.userId == other.userId && this.result == other.result && this.operationType == other.operationType && this.errorDescription == other.errorDescription;
			if (fieldsEqual)
			{
				// Times within 10 ms count as equal: 12:00:00.000 and 12:00:00.009 match, but
				// 12:00:00.010 does not. Because of this tolerance, Time is left out of
				// GetHashCode.
				TimeSpan timeSpan = this.time - other.time;
				return Math.Abs(timeSpan.TotalMilliseconds) < 10.0;
			}
			return fieldsEqual;
		}

		public override int GetHashCode()
		{
			return this.packageId.GetHashCode();
		}
	}
}
