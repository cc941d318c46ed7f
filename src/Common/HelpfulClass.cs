using System.Collections.Generic;
using System.Windows.Threading;

namespace Common
{
    public static class HelpfulClass
    {
        // the registry cleaner's result tree, set up by RegScannerMasterClass on its dispatcher thread
        public static RegistryCleanerNode RegistryCleaner { get; set; }
    }

    public class RegistryCleanerNode : DispatcherObject
    {
        public List<string> Error { get; } = new List<string>();
        public List<RegistryCleanerNode> Children { get; } = new List<RegistryCleanerNode>();
        public long Size { get; set; }
        public bool Delete { get; set; }

        public void ClearChildren(bool recursive)
        {
            if (recursive)
                Children.ForEach(child => child.ClearChildren(true));
            Children.Clear();
        }
    }
}
