namespace CleanMyPC.Common.TrackingDataManager
{
    // the text of each heads the reminder's arguments
    public enum LastMatch { ChangesOnAutorun, ChangesOnBrowserStats }
}
