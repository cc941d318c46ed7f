using System;

namespace ReminderSystem.Reminders
{
    [Flags]
    public enum PopupType
    {
        None = 0,
        Limitation = 1,
        Greatness = 2,
        Disk = 4
    }
}
