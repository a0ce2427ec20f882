using System;
using System.Windows;

namespace GarmeRo.Utils
{
    public static class ButtonUtil
    {
        /// <summary>
        /// Shows a modal message box with the message and, under it, each result filed by
        /// ErrorWindowUtil under its title.
        /// </summary>
        public static void Create_Popup(string message, Window owner)
        {
            try
            {
                string text = message + Environment.NewLine + Environment.NewLine + ErrorWindowUtil.GetErrorMsgs();
                if (owner != null)
                {
                    MessageBox.Show(owner, text, "GarmeRo"); //NO I18N
                }
                else
                {
                    MessageBox.Show(text, "GarmeRo"); //NO I18N
                }
            }
            catch (Exception ex)
            {
                Util.LogPrint("Create_Popup::" + ex.ToString());
            }
        }
    }
}
