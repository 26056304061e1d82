/*
 * Keeps a first-in, first-out queue of actions and runs them by reading each action's Type and
 * casting it to the matching subclass, so that subclass's own Run method is called. The static
 * myList instance is shared by the whole process. Run takes actions off the front one at a time
 * and stops at the first failure. Whatever has not run is then discarded, so the queue is always
 * empty afterwards. CancelRun only sets each queued action's Cancelled flag; it leaves the queue
 * as it is.
 */
using System;
using System.Collections.Generic;
using Priridex.Actions;
using Priridex.Settings;
using Priridex.Logging;

namespace Priridex
{
    public class ActionList
    {
        /// <summary>
        /// Run's switch has a case for each non-zero value. UNKNOWN is the type the base Action
        /// constructor gives, so an action whose Type was never set falls to the default branch and
        /// stops the run with a failure.
        /// </summary>
        public enum ACTIONTYPE
        {
            UNKNOWN = 0,
            FILE_DOWNLOAD = 1,
            MEDIA_DOWNLOAD = 2,
            UPDATE_DOWNLOAD = 3,
            FILE_DELETE = 4,
            SYSTEM_CONFIG = 5
        }
        /// <summary>
        /// The head of the queue is always index 0; Add appends at the end and Run removes from the
        /// front.
        /// </summary>
        List<Actions.Action> myActions = new List<Actions.Action>();
        /// <summary>
        /// Process-wide list; InstallActions.RegisterInstall empties it before and after it reads a
        /// server response.
        /// </summary>
        public static ActionList myList = new ActionList();

        /// <summary>
        /// Duplicates and null are accepted; false is returned only when List.Add itself throws.
        /// </summary>
        public bool Add(Actions.Action newAction)
        {
            var addSuccessful = false;

            try
            {
                myActions.Add(newAction);
                addSuccessful = true;
            }
            catch (Exception exception)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Exception adding action to list : " + exception.Message);
            }

            return addSuccessful;
        }

        /// <summary>
        /// Returns false if any action fails, an exception occurs or an unknown type is met. For
        /// example, with three queued actions where the second fails: the first runs and is removed
        /// (count 1), the second runs, is removed and returns false, the loop exits, and Clear
        /// drops the third. The result is false with one success logged. On an empty queue the loop
        /// is skipped and true is returned.
        /// </summary>
        public bool Run()
        {
            bool processed = true;
            int processedCount = 0;

            try
            {
                LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Processing " +  myActions.Count + " actions");
                while (myActions.Count  > 0 && processed)
                {

                    // Action.Run is not virtual, so the cast is what selects the subclass method.
                    // If Type does not match the object's class, the cast throws
                    // InvalidCastException, which the outer catch turns into a failed run.
                    ActionList.ACTIONTYPE type = myActions[0].Type;
                    switch (type)
                    {
                        case ActionList.ACTIONTYPE.FILE_DOWNLOAD:
                            {
                                var download = (ActionDownload)myActions[0];
                                processed = download.Run();
                                break;
                            }
                        case ActionList.ACTIONTYPE.MEDIA_DOWNLOAD:
                            {
                                var media = (ActionMedia)myActions[0];
                                processed = media.Run();
                                break;
                            }

                        case ActionList.ACTIONTYPE.UPDATE_DOWNLOAD:
                            {
                                var update = (ActionUpdate)myActions[0];
                                processed = update.Run();
                                break;
                            }

                        case ActionList.ACTIONTYPE.FILE_DELETE:
                            {
                                var delete = (ActionDelete)myActions[0];
                                processed = delete.Run();
                                break;
                            }

                        case ActionList.ACTIONTYPE.SYSTEM_CONFIG:
                            {
                                var config = (ActionSetConfig)myActions[0];
                                processed = config.Run();
                                break;
                            }

                        default:
                            {
                                LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Action type unknown ("+ (int)type + ")");
                                processed = false;
                                break;
                            }
                    }

                    // The head is removed whether it succeeded or not, so a failed action is never
                    // retried.
                    myActions.RemoveAt(0);

                    if (processed)
                        ++processedCount;
                }
            }
            catch (Exception exception)
            {
                // An exception skips RemoveAt, so the failing action is still at the head; the
                // Clear below removes it with the rest.
                LogManager.Log(LoggingLevel.LOG_ERROR, "Exception running action list : " + exception.Message);
                processed = false;
            }

            // Discards every action that was not reached, so the next Add starts from an empty
            // queue.
            Clear();

            // Zero successes are logged only at the IMPORTANT level. One or more are logged at the
            // ALWAYS level.
            if (processedCount > 0)
                LogManager.Log(LoggingLevel.LOG_ALWAYS, "Processed " + processedCount + " actions successfully");
            else
                LogManager.Log(LoggingLevel.LOG_IMPORTANT, "Processed " + processedCount + " actions successfully");

            return processed;
        }

        /// <summary>
        /// Only sets flags. The queue keeps its contents, and ActionDelete.Run, for example,
        /// returns false once it sees the flag. Because Run treats that as a failure, it stops and
        /// clears the rest.
        /// </summary>
        public void CancelRun()
        {
            try
            {
                if (myActions.Count > 0)
                {
                    LogManager.Log(LoggingLevel.LOG_ALWAYS, "Cancelling " + myActions.Count + " outstanding actions");

                    for (int i = 0; i < myActions.Count; i++)
                        myActions[i].Cancel();
                }
            }
            catch (Exception exception)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Exception cancelling action : " + exception.Message);
            }
        }

        public void Clear()
        {
            myActions.Clear();
        }
    }
}
