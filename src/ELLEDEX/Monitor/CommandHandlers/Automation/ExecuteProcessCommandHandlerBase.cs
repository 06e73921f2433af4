/*
 * Runs a command's process in this process and returns its standard output. HandleLocally starts
 * the process built from the subclass's CreateProcessArguments, with standard output redirected as
 * UTF-8. A background task either reads the output or drains it, while the calling thread waits up
 * to ProcessTimeout. On timeout it cancels the reader and throws. Failures are logged and rethrown
 * at each level, so the same exception can be logged by both methods here and again by the base
 * Handle.
 */
using ELLEDEX.Monitor.CommandHandlers.Communication;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Automation;
using System;
using System.Diagnostics;
using ELLEDEX.Monitor.CommandHandlers.Automation.DataObjects;
using ELLEDEX.Monitor.CommandHandlers.Automation.Services;
using SystemWrapper.IO;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SystemInterface.Diagnostics;

namespace ELLEDEX.Monitor.CommandHandlers.Automation
{
   public abstract class ExecuteProcessCommandHandlerBase<T> : ExecuteAsUserEnabledCommandHandlerBase<T>
      where T : IExecuteAsUserEnabledCommandParameters, new()
   {
      /// <summary>
      /// ReadStandardOutput allocates a char buffer of this size, so the value bounds the returned
      /// output in chars (1,048,576), not bytes.
      /// </summary>
      protected const int OutputMaxLength = 1024 * 1024; //1MB
      private readonly IProcessService _processService;


      protected abstract CreateProcessArguments GetCreateProcessArgumentsForExecuteAsUser(T parameters);

      protected ExecuteProcessCommandHandlerBase(Request request, Guid id, IUserServer userServer, IRuntimeSettings runtimeSettings, IProcessService processService)
         : base(request, id, userServer, runtimeSettings)
      {
         _processService = processService;
      }

      protected ExecuteProcessCommandHandlerBase(Request request, Guid id, IRuntimeSettings runtimeSettings, IProcessService processService)
         : this(request, id, null, runtimeSettings, processService)
      {
      }

      /// <summary>
      /// One hour, which is 3,600,000 ms. Subclasses may override it.
      /// </summary>
      protected virtual int ProcessTimeout => (int) TimeSpan.FromHours(1).TotalMilliseconds;

      private ProcessStartInfo GetCreateProcessStartInfoForLocalUser(T parameters)
      {
         var args = GetCreateProcessArgumentsForExecuteAsUser(parameters);
         
         return args.ToProcessStartInfo();
      }

      protected virtual string GetStartLogMessage(T parameters)
      {
         return string.Format(ResourceStringDecoder.GetString(-735859707), parameters.ExecuteAsSystem);
      }

      /// <summary>
      /// Returns true once the process has exited within the timeout. Every failure is logged and
      /// rethrown, so this method never returns false.
      /// </summary>
      protected sealed override bool HandleLocally(T parameters, out string output)
      {
         try
         {
            output = StartProcessForLocalUser(parameters); //the process send back to the Service
            return true;
         }
         catch (Exception ex)
         {
            Log(GetErrorLogMessage(parameters, ex));
            throw;
         }
      }

      private string StartProcessForLocalUser(T parameters)
      {
         var cancellationTokenSource = new CancellationTokenSource();
         try
         {
            var startInfo = GetCreateProcessStartInfoForLocalUser(parameters);
            startInfo.StandardOutputEncoding = Encoding.UTF8;

            // Redirecting output requires UseShellExecute false. This line overrides the value
            // that ToProcessStartInfo derived from HideWindow, so a visible window is no longer
            // launched through the shell.
            startInfo.RedirectStandardOutput = true;
            startInfo.UseShellExecute = false;
            var process = _processService.CreateProcess();
            try
            {
               process.ProcessInstance.StartInfo = startInfo;
               process.Start();
               Log(GetStartLogMessage(parameters));

               // When output is not captured, the task drains it so the process cannot block on a
               // full pipe, and returns null instead of an empty string.
               Func<string> capture = parameters.CaptureOutput ? (Func<string>) (() => ReadStandardOutput(_processService.GetStandardOutput(process), cancellationTokenSource.Token)) : () => { _processService.GetStandardOutput(process).BaseStream.CopyTo(Stream.Null); return null; };
               // The task receives the token, so if cancellation happens before it is scheduled,
               // the capture delegate never runs.
               var captureAsync = Task<string>.Factory.StartNew(capture, cancellationTokenSource.Token);
               // After the capture task ends, the continuation waits for the process to exit and
               // logs any error from that wait. Nothing awaits the continuation itself.
               captureAsync.ContinueWith(s =>
               {
                  try
                  {
                     process.WaitForExit();
                  }
                  catch (Exception ex)
                  {
                     Log(ResourceStringDecoder.GetString(-735859262) + ex.Message);
                  }
               });

               // Waits at most ProcessTimeout. Cancelling makes ReadStandardOutput stop at its
               // next loop check, and the TimeoutException skips the exit-code log and the Result
               // read.
               if (!process.WaitForExit(ProcessTimeout))
               {
                  cancellationTokenSource.Cancel();
                  throw new TimeoutException(ResourceStringDecoder.GetString(-735859597));
               }
               Log(string.Format(ResourceStringDecoder.GetString(-735859620), process.ExitCode));
               // Blocks until the capture task ends. The result is the captured text, or null when
               // CaptureOutput is false.
               return captureAsync.Result;
            }
            finally
            {
               // Disposes the underlying Process on success and on failure. The token source is
               // disposed later, in the outer finally.
               process?.ProcessInstance?.Dispose();
            }
         }
         catch (Exception ex)
         {
            Log(ResourceStringDecoder.GetString(-735859525) + ex.Message);
            throw;
         }
         finally
         {
            cancellationTokenSource?.Dispose();
         }
      }

      private static string ReadStandardOutput(StreamReader stdOut, CancellationToken cancellation)
      {
         // Each full block overwrites this one buffer, so only the last block and the tail of the
         // one before it survive.
         var buffer = new char[OutputMaxLength];
         var completedCircle = false;
         // If cancellation ends the loop, the method falls through to string.Empty, even when full
         // blocks were already read.
         while (!stdOut.EndOfStream && !cancellation.IsCancellationRequested)
         {
            // ReadBlock returns fewer than OutputMaxLength chars only at end of stream. Example:
            // with 2,500,000 chars of output, two reads return 1,048,576 chars each and the third
            // returns 402,848. The result is then the last 1,048,576 chars of the output.
            var charsRead = stdOut.ReadBlock(buffer, 0, OutputMaxLength);
            // A short block, or a full one that the stream ends with, is the last. For example, if
            // the last read returns 100 chars after a full block, the result is buffer[100..]
            // followed by buffer[0..100].
            if (charsRead < OutputMaxLength || stdOut.EndOfStream)
            {
               string processOutput;
               if (completedCircle)
               {
                  //The output is longer than the buffer. 
                  // Put the end before the beginning, lose a bit of data in the middle but we want the end.
                  processOutput = new string(buffer, charsRead, OutputMaxLength - charsRead) +
                                  new string(buffer, 0, charsRead);
               }
               else
               {
                  // The output fit in the first block. This also covers a single block that
                  // exactly fills the buffer and ends the stream.
                  processOutput = new string(buffer, 0, charsRead);
               }

               // Removes one sequence and replaces two others throughout the text before it is
               // returned.
               return processOutput.Replace(ResourceStringDecoder.GetString(-735859484), string.Empty) 
                  .Replace(ResourceStringDecoder.GetString(-735859460), ResourceStringDecoder.GetString(-735859467))
                  .Replace(ResourceStringDecoder.GetString(-735859507), ResourceStringDecoder.GetString(-735859496));
            }
            // Reached only after a full block with more output still to read. It marks that the
            // buffer has wrapped, so the final short block gets stitched after the older tail.
            completedCircle = true;
         }
         // Empty string indicates nothing to return.
         return string.Empty;
      }
   }
}
