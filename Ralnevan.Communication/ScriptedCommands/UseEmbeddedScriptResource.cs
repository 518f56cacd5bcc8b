/*
 * Marker attribute without members; it can be applied to any target and is inherited by
 * subclasses.
 */
using System;

namespace Ralnevan.Communication.ScriptedCommands
{
    [AttributeUsage(AttributeTargets.All, Inherited = true)]
    internal class UseEmbeddedScriptResource : Attribute
    {
        public UseEmbeddedScriptResource(): base()
		{
		}
   }
}
