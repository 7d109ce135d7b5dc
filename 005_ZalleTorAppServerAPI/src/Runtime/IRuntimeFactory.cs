/*
 * Declares runtime calls: send an agent exception report, ask whether the version is full, and get
 * a nullable Guid.
 */
using System;

namespace ZalleTor.App.ServerAPI.Runtime {
    public interface IRuntimeFactory {
        void SendExceptionReportMessage(Guid agentId, string exceptionDetail, string comment, DateTime raisedTime, string machineName, string agentVersion);
        bool IsFullVersion();
        Guid? GetUSevenUpdateId();
    }
}
