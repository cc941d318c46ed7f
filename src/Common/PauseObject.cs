using System.Threading;

namespace Common
{
    public class PauseObject
    {
        private bool pause;

        // set while not paused
        public ManualResetEvent Resume { get; } = new ManualResetEvent(true);

        public bool Pause
        {
            get { return pause; }
            set
            {
                pause = value;
                if (value)
                    Resume.Reset();
                else
                    Resume.Set();
            }
        }
    }
}
