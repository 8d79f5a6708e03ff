/*
 * Carries a Success or Fail outcome to handlers of a thread-ending event. The parameterless
 * constructor leaves Result at Success, the enum's default value.
 */
using System;

namespace Software_Spot_Monitor
{
    public enum ThreadResult { Success, Fail };

    public delegate void EndThreadEventHandler(object sender, EndThreadEventArgs e);

    public class EndThreadEventArgs : EventArgs
    {
        private ThreadResult threadResult;
        public EndThreadEventArgs()
        {

        }

        public EndThreadEventArgs(ThreadResult result)
        {
            threadResult = result;
        }

        public ThreadResult Result
        {
            get { return threadResult; }
            set { threadResult = value; }
        }
    }
}
