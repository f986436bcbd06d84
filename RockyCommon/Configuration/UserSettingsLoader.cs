/*
 * Declares the UserSettingsLoader class, which has no members.
 */
namespace RockyCommon.Configuration
{
    public class UserSettingsLoader
    {
    }
}
