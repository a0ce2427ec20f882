using System.Collections.Generic;

namespace GarmeRo.Utils
{
    public static class UIUtil
    {
        /// <summary>
        /// The systems to install the agent on, in the order they were given.
        /// </summary>
        public static List<string> selectedList = new List<string>();
        public static bool isMSIDownload = false;
    }
}
