using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Ralnevan.Communication.ScriptedCommands
{
    /// <summary>
    /// Loads an embedded Lua resource, removes comment and blank lines, and appends a call to the
    /// first function it declares using the given arguments.
    /// </summary>
    public abstract class ScriptCommandBase 
    {
        private string _script = null;

        public ScriptCommandBase(string scriptName, object[] args)
        {
            _script = GetScript(scriptName, args);
        }

        private string GetScript(string scriptName, object[] args)
        {
            string script = null;

            string[] names = ResourceUtil.SearchEmbeddedResourceName(scriptName, 1);
            // If no resource matches, the script stays null and ToString returns null.
            if (names.Length > 0)
            {
                string commandText = StripLines(ResourceUtil.GetTextEmbeddedResource(names[0]), @"^\w*--.*$");

                string funcName = null;
                string[] paramNames = null;

                // Only the first function declared with at least one parameter is used; a script
                // without one throws ArgumentException.
                Match m = Regex.Match(commandText, @"function\s+([\w\.]+)\s*\(([\w,\s]+)\)", RegexOptions.Multiline);
                if (m.Success)
                {
                    funcName = m.Groups[1].Value;
                    paramNames = SplitArgs(m.Groups[2].Value);

                    // The declared parameter names in paramNames are not used in the call, so the
                    // arguments are passed only by position.
                    script = string.Format("{0}\n{1}\n", commandText, CreateCall(funcName, paramNames, args));
                }
                else
                    throw new System.ArgumentException();
            }

            return script;
        }

        /// <summary>
        /// Strip lines from script by regexp pattern.
        /// First we try to strip a standalone line of comment, i.e., any line starting with '--'
        /// Then in a second pass we remove the remaining empty lines.
        /// </summary>
        private string StripLines(string script, string pattern) 
        {
            string eol = "\n";

            // Strip lines with regexp pattern matching
            script = Regex.Replace(script, pattern, "", RegexOptions.Multiline);

            // Strip away all remaining empty lines.
            return String.Join(eol, script.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private string[] SplitArgs(string argText)
        {
            return Regex.Split(argText, @"\s*,\s*", RegexOptions.Multiline);
        }

        private string CreateCall(string name, string[] argList, object[] args)
        {   // name(arg1, arg2, arg3)
            List<string> realArgs = new List<string>();

            // A null element in args throws NullReferenceException at GetType.
            foreach (object arg in args)
            {
                if (arg.GetType() == typeof(System.String))
                {
                    // Strings are inserted as they are, without quotes, so callers must supply Lua
                    // literals themselves, as Download does with '...'.
                    realArgs.Add(arg.ToString() ?? "");
                }
                else
                {
                    // Hopefully number
                    realArgs.Add(arg.ToString());
                }
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(name);
            sb.Append("(");
            sb.Append(string.Join(",", realArgs.ToArray()));
            sb.Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// The script to send to the LUA interpreter.
        /// </summary>
        public override string ToString()
        {   // Return a command that can be executed by LUA.
            return _script;
        }
    }
}
