/*
 * Marks a handler class with the Command it serves; the standard handler dictionary reads this
 * attribute's Command to key each handler type.
 */
using System;
using ELLEDEX.Monitor.Types;

namespace ELLEDEX.Monitor.CommandHandlers.Automation
{
   [AttributeUsage(AttributeTargets.Class)]
   public class CommandHandlerAttribute : Attribute
   {
      private readonly Command _command;

      public CommandHandlerAttribute(Command command)
      {
         _command = command;
      }

      public Command Command { get { return _command; } }
   }
}
