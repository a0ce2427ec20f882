/*
 * Collects messages into a pending batch and, when a title is given, moves that batch into an
 * ordered list of titled batches, which GetErrorMsgs renders as indented text. All three methods
 * take the same lock, so adding, filing and reading never interleave. Messages still pending, not
 * yet filed by AddErrorMsgs, are left out of the text.
 */
using System;
using System.Collections.Generic;

namespace GarmeRo.Utils
{
    /// <summary>
    /// Gathers each step's result: messages are added from any thread, then filed under the title
    /// that the window shows next, so each system's result lands under its name.
    /// </summary>
    public static class ErrorWindowUtil
    {
        private static readonly object msgLock = new object();
        private static List<string> pendingMsgs = new List<string>();
        private static readonly List<KeyValuePair<string, List<string>>> filedMsgs = new List<KeyValuePair<string, List<string>>>();

        public static void AddErrorMsg(string message)
        {
            try
            {
                lock (msgLock)
                {
                    pendingMsgs.Add(message);
                }
            }
            catch (Exception ex)
            {
                Util.LogPrint("AddErrorMsg::" + ex.ToString());
            }
        }

        public static void AddErrorMsgs(string title)
        {
            try
            {
                lock (msgLock)
                {
                    // With nothing pending no entry is made, so a title without messages never
                    // appears.
                    if (pendingMsgs.Count > 0)
                    {
                        filedMsgs.Add(new KeyValuePair<string, List<string>>(title, pendingMsgs));
                        // The filed entry holds this very list, not a copy, so it is replaced
                        // rather than cleared; clearing would empty the batch just filed.
                        pendingMsgs = new List<string>();
                    }
                }
            }
            catch (Exception ex)
            {
                Util.LogPrint("AddErrorMsgs::" + ex.ToString());
            }
        }

        /// <summary>
        /// The filed messages as text, each title followed by its messages.
        /// </summary>
        public static string GetErrorMsgs()
        {
            string text = "";
            try
            {
                lock (msgLock)
                {
                    foreach (KeyValuePair<string, List<string>> entry in filedMsgs)
                    {
                        // For title A with messages x and y the text is "A:", "    x", "    y",
                        // each ending in a newline.
                        text += entry.Key + ":" + Environment.NewLine;
                        foreach (string message in entry.Value)
                        {
                            text += "    " + message + Environment.NewLine;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Util.LogPrint("GetErrorMsgs::" + ex.ToString());
            }
            return text;
        }
    }
}
