/*
 * Declares one remote call that saves named bytes, returning success plus an error message.
 */
namespace ZalleTor.App.ServerAPI.IAudit {
    public interface IIAuditFactory {
        bool SaveResult(string filename, byte[] data, out string errorMessage);
    }
}
