/*
 * Runs a build action through BuildHelper.LaunchBuildAction on a worker thread while the MSBuild
 * thread logs its output. The worker delivers each line through LineReceived, which queues it and
 * releases a semaphore; the main loop waits on the semaphore, drains the queue, parses each line
 * into an error, warning or note, and logs anything unparsed as plain text. The worker's finally
 * block sets done and releases once more so the loop wakes and exits. Cancel signals a named event
 * whose name is passed to the action.
 */
using System;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using ObraVik.MSBuild;
using Dravidor.Build.Tasks;
using System.Threading;
using ObraVik.Builder;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Dravidor.build.tasks.shared
{
    public class LaunchObraVik : Task, ICancelableTask, IBuildCallbacks
    {
        [Required]
        public string Action { get; set; }
        [Required]
        public string SettingsFile { get; set; }
        public string GeneratedMakefile { get; set; }
        [Required]
        public string TargetPath { get; set; }

        public string FastUpToDateCheckDatabaseFile { get; set; }

        Queue<string> _Output = new Queue<string>();
        /// <summary>
        /// Counts pending wake-ups, one per queued line plus one when the worker ends; it starts at
        /// zero so the main loop blocks until something happens.
        /// </summary>
        Semaphore _OutputSemaphore = new Semaphore(0, int.MaxValue);

        public override bool Execute()
        {
            bool haveErrors = false;
            try
            {
                using (BuildHelper bh = new BuildHelper(SettingsFile))
                {
                    // A new GUID makes the event name unique for each run; the same name is passed
                    // to LaunchBuildAction.
                    string cancelEventName = @"ObraVik_CancelEvent_" + Guid.NewGuid();
                    _CancelEvent = new EventWaitHandle(false, EventResetMode.ManualReset, cancelEventName);

                    Exception threadException = null;
                    bool done = false;

                    Thread thr = new Thread(() =>
                        {
                            try
                            {
                                BuildHelper.LaunchBuildAction(Action, SettingsFile, GeneratedMakefile, TargetPath, cancelEventName, this, true);
                            }
                            catch (Exception ex)
                            {
                                threadException = ex;
                            }
                            finally
                            {
                                done = true;
                                _OutputSemaphore.Release();
                            }
                        });

                    thr.Start();
                    do
                    {
                        // One wake-up may find several lines queued, or none if an earlier pass
                        // drained them already; the inner while loop handles both.
                        _OutputSemaphore.WaitOne();
                        lock (_Output)
                        {
                            while (_Output.Count > 0)
                            {
                                string line = _Output.Dequeue();

                                BuildHelper.ParsedBuildMessage parsedMsg = bh.TryParseOutputLine(ref line);
                                if (parsedMsg.Type == BuildHelper.BuildMessageType.Error)
                                    haveErrors = true;
                                if (!ObraVikTask.LogParsedMessage(Log, parsedMsg))
                                    Log.LogMessage(MessageImportance.High, line);
                            }
                        }
                    } while (!done);

                    // A worker exception is rethrown wrapped, so the catch below logs it and marks
                    // the database dirty.
                    if (threadException != null)
                        throw new System.Reflection.TargetInvocationException(threadException);
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(FastUpToDateCheckDatabaseFile))
                {
                    try
                    {
                        // On any failure the dependency database is marked dirty, and errors while
                        // doing so are ignored.
                        FenteRel.FastDependencyDatabase.MarkDirty(FastUpToDateCheckDatabaseFile, true, true);
                    }
                    catch { }
                }
                // A build failure whose errors already appeared in the parsed output is not logged
                // a second time.
                if (!(ex is BuildHelper.BuildFailedException && haveErrors))
                    SmartSwitchTask.LogErrorFromExceptionEx(Log, ex);
                return false;
            }
        }

        EventWaitHandle _CancelEvent;

        /// <summary>
        /// Does nothing until Execute has created the event.
        /// </summary>
        public void Cancel()
        {
            if (_CancelEvent != null)
                _CancelEvent.Set();
        }


        public void LineReceived(string line)
        {
            lock (_Output)
                _Output.Enqueue(line);
            _OutputSemaphore.Release();
        }
    }
}
