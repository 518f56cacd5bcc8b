/*
 * Prepares the GetFileInfo Lua script as a call on one path.
 */
namespace Ralnevan.Communication.ScriptedCommands
{
    class GetFileInfo : ScriptCommandBase
    {
        internal GetFileInfo(string path)
            : base("GetFileInfo.lua", new object[] { path })
        { 
        }
    }
}
