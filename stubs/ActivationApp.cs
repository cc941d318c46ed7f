// Stand-in for the licence check, which goes through the maker's licence server (not here).
// It always refuses: nothing is activated and there is no trial, and nothing can change that.
namespace CleanMyPC.Common
{
    public static class ActivationApp
    {
        public static bool IsActivated
        {
            get { return false; }
        }

        public static bool IsTrial()
        {
            return false;
        }
    }
}
