/*
 * Identifies a device by a GUID fixed at construction, with computer info that starts null and can
 * be set later.
 */
using System;

namespace ZalleTor.App.Base.Registration;

public class Device
{
    private Guid id;

    private ComputerInfo computerInfo;

    public Device(Guid id)
    {
        this.id = id;
    }

    public Guid Id
    {
        get { return this.id; }
    }

    public ComputerInfo ComputerInfo
    {
        get { return this.computerInfo; }
        set { this.computerInfo = value; }
    }

}
