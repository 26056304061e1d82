using System;

namespace Priridex.Actions
{
    public class Action
    {
        #region Constructor

        public Action()
        {
            Type = ActionList.ACTIONTYPE.UNKNOWN;
            Cancelled = false;
            ResponseUrl = string.Empty;
        }

        #endregion

        #region Public Properties

        public string ResponseUrl { get; set; }
        /// <summary>
        /// Returns whether the processing of the base action was cancelled
        /// </summary>
        public bool Cancelled { get; private set; }
        /// <summary>
        /// get / set the type of action modeled by this Action
        /// </summary>
        public ActionList.ACTIONTYPE Type { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Cancel the action
        /// </summary>
        public void Cancel()
        {
            Cancelled = true;
        }
        public bool Run()
        {
            return !Cancelled;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Send returns to the server, when contact can be made or the number of attempts has expired
        /// </summary>
        protected bool SendConfirmation(int numTries, int secondsBeforeRetry)
        {
            var result = Comm.CommResult.UNKNOWN;

            // Zero or negative counts still make one send.
            numTries = Math.Max(numTries, 1);
            // The send runs in the iterator, so attempts equal numTries, with a wait only between
            // them. A Cancel during a wait still lets one more send go out before the loop stops.
            for (int numAttempts = 0; result != Comm.CommResult.SUCCESS && !Cancelled && numAttempts < numTries; 
                    numAttempts++, result = Comm.SendEmptyMessage(ResponseUrl, 0))
            {
                if (numAttempts > 0)
                    WaitBeforeRetry(secondsBeforeRetry);
            }

            // A send that succeeded still reports false once the action is cancelled.
            return (result == Comm.CommResult.SUCCESS && !Cancelled);
        }

        protected void WaitBeforeRetry(int seconds)
        {
            //sleep for the given number of seconds before trying again ...
            DateTime pause = DateTime.Now;
            // Polling in 150 ms steps lets Cancel cut the wait short. The wait can overrun by up
            // to one step, and zero or negative seconds return at once.
            TimeSpan sleepPeriod = new TimeSpan(0, 0, 0, 0, 150);
            while (!Cancelled && pause.AddSeconds(seconds).CompareTo(DateTime.Now) > 0)
                System.Threading.Thread.Sleep(sleepPeriod);
        }

        #endregion
    }
}
