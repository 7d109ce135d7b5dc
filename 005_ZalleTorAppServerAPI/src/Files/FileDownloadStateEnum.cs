/*
 * Byte-backed status codes that the Download methods return for each block request.
 */
namespace ZalleTor.App.ServerAPI.Files {
    public enum FileDownloadStateEnum:byte {
        Ok,
        FileNotFound,
        WaitFullQueue,
        FileChanged,
        InvalidSession
    }
}
