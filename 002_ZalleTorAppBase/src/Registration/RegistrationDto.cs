/*
 * Registration record keyed by an immutable Id, with a device id, a change counter and computer
 * information. Equality compares all four values, while the hash code uses only Id, so objects
 * that are equal always hash alike.
 */
using System;

namespace ZalleTor.App.Base.Registration
{
    public class RegistrationDto : IEquatable<RegistrationDto>
    {
        private Guid id;
        private Guid? deviceId;
        private int changeCount;
        private ComputerInfo computerInfo;

        #region A. Constructors

        public RegistrationDto(Guid id)
        {
            this.id = id;
        }

        #endregion

        #region B. Properties

        public Guid Id
        {
            get { return id; }
        }

        public Guid? DeviceId
        {
            get { return deviceId; }
            set { deviceId = value; }
        }

        public int ChangeCount
        {
            get { return changeCount; }
            set { changeCount = value; }
        }

        public ComputerInfo ComputerInfo
        {
            get { return computerInfo; }
            set { computerInfo = value; }
        }

        #endregion

        #region D. Methods
        #endregion

        #region F. Interface implementations

        public override bool Equals(object obj)
        {
            // Any argument that is not a RegistrationDto becomes null through the as cast and so
            // compares unequal.
            return this.Equals(obj as RegistrationDto);
        }

        public bool Equals(RegistrationDto other)
        {
            if (other == null)
                return false;

            // deviceId is a Guid?, so two nulls compare equal. computerInfo matches when both
            // values are null, or when ComputerInfo's Equals accepts the other value; this is
            // checked first through object.Equals and then by calling Equals directly.
            return this.id.Equals(other.id) &&
                   this.deviceId.Equals(other.deviceId) &&
                   this.changeCount.Equals(other.changeCount) &&
                   (object.Equals(this.computerInfo, other.computerInfo) ||
                    this.computerInfo != null && this.computerInfo.Equals(other.computerInfo));
        }

        public override int GetHashCode()
        {
            // Only Id is hashed, so changing DeviceId, ChangeCount or ComputerInfo does not move
            // an item to another bucket of a hash-based collection.
            return this.id.GetHashCode();
        }

        #endregion
    }
}
