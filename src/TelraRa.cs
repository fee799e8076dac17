/*
 * Returns the executing assembly's version number as text, or an empty string if no assembly is
 * returned.
 */
using System;
using System.Windows.Forms;

namespace TelraRa
{
    public static class TelraRa
    {
        public static string Version()
        {
            System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
            if (a != null)
            {
                return a.GetName().Version.ToString();
            }
            return "";
        }
    }
}
