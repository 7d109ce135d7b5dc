/*
 * Registration payload: the agent GUID can be changed after construction, while the computer info
 * is fixed by the constructor and read-only.
 */
using System;

namespace ZalleTor.App.Base.Registration;

[Serializable]
public class RegistrationRequest
{
    private Guid agentId;
    public Guid AgentId
    {
        get { return this.agentId; }
        set { this.agentId = value; }
    }

    private ComputerInfo computerInfo;
    public ComputerInfo ComputerInfo
    {
        get { return this.computerInfo; }
    }

    public RegistrationRequest(ComputerInfo computerInfo)
    {
        this.computerInfo = computerInfo;
    }
}
