/*
 * Declares session calls: Login returns a Guid and outputs the security token that Logout and Ping
 * take.
 */
using System;
using ZalleTor.App.Base.Registration;

namespace ZalleTor.App.ServerAPI.Registration {
    public interface IRegistrationFactory {
        Guid Login(RegistrationRequest request, out Guid securityToken);
        void Logout(Guid securityToken);
        void Ping(Guid securityToken);
    }
}
