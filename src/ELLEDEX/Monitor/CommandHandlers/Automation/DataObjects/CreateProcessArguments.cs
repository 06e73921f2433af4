/*
 * Holds the settings for starting a process and converts them to a ProcessStartInfo. SessionId,
 * WinlogonSession, UiAccess and AllowProcessDuplicates are copied but play no part in that
 * conversion.
 */
using System.Diagnostics;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.DataObjects
{
   public class CreateProcessArguments
   {
      public CreateProcessArguments()
      {
      }

      /// <summary>
      /// Copies all eight properties one by one, so args must not be null.
      /// </summary>
      public CreateProcessArguments(CreateProcessArguments args)
      {
         FileName = args.FileName;
         SessionId = args.SessionId;
         WinlogonSession = args.WinlogonSession;
         WorkingDirectory = args.WorkingDirectory;
         Arguments = args.Arguments;
         UiAccess = args.UiAccess;
         AllowProcessDuplicates = args.AllowProcessDuplicates;
         HideWindow = args.HideWindow;
      }

      public string FileName { get; set; }
      public uint? SessionId { get; set; } = null;
      public bool WinlogonSession { get; set; } = false;
      public string WorkingDirectory { get; set; }
      public string Arguments { get; set; }
      public bool UiAccess { get; set; } = false;
      public bool AllowProcessDuplicates { get; set; } = true;
      public bool HideWindow { get; set; } = true;

      public ProcessStartInfo ToProcessStartInfo()
      {
         // HideWindow sets three flags at once. True gives a hidden window, no new window and
         // UseShellExecute false. False gives a normal window launched through the shell.
         return new ProcessStartInfo()
         {
            FileName = FileName,
            Arguments = Arguments,
            WorkingDirectory = WorkingDirectory,
            WindowStyle = HideWindow ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
            UseShellExecute = !HideWindow,
            CreateNoWindow = HideWindow
         };
      }
   }
}
