/*
 * Lets an update step hand over installer bytes plus a temp folder for later running.
 */
namespace UpdateCommon.Interface
{
    public interface IScheduleInstaller
    {
        void ScheduleInstall(byte[] installerCode, string tempFolder);
    }
}
