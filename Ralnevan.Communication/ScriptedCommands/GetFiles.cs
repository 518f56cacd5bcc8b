/*
 * Runs the GetFilesByLs.lua script through ScriptCommandBase with path and flags as its arguments.
 */
using System;

using Ralnevan.Communication.Ports;


namespace Ralnevan.Communication.ScriptedCommands
{
    public class GetFiles : ScriptCommandBase
    {
		public GetFiles(String path, String flags)
            : base("GetFilesByLs.lua", new object[] { path, flags })
        { }
    }
}
