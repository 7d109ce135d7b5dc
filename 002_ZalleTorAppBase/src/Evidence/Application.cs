/*
 * Empty serializable class with only a parameterless constructor and no state.
 */
using System;
using ZalleTor.App.Base.Utility;

namespace ZalleTor.App.Base.Evidence
{
    [Serializable]
    public class Application
    {
        public Application() 
        { }
    }
}
