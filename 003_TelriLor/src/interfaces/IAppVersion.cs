/*
 * Contract reporting the app version as a string and its build as an integer.
 */
namespace TelriLor
{
    public interface IAppVersion
    {
        string GetVersion();
        int GetBuild();
    }
}
