using System;
using System.Windows.Forms;
using NorbeRen.Properties;

namespace NORBEZA.Omega
{
    /// <summary>
    /// Static Common class for start button control
    /// </summary>
    public static class Common
    {
        public static void EnableStart(bool enabled)
        {
            // Acts only when called off the UI thread after the handle exists. The Invoke then
            // blocks until the form's thread runs the delegate.
            if (Globals.pForm != null && Globals.pForm.IsHandleCreated && Globals.pForm.InvokeRequired)
            {
                Globals.pForm.Invoke(new Action(() => {}));
            }
        }

    }
}
