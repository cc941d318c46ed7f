namespace Common
{
    public delegate void Action();

    public delegate void Action<T1, T2>(T1 arg1, T2 arg2);

    public delegate void CleanFinishedAction(long cleanedSize, bool limitationDenied, bool securityDenied);

    public class Boxed<T>
    {
        public T Value;

        public Boxed(T value)
        {
            Value = value;
        }
    }

    public static class TrayArguments
    {
        public const string ShowActivationWindow = "-ShowActivationWindow";
    }
}
