using System;
using System.Windows.Forms;

namespace AVIMark
{
    public partial class FetchClient
    {
        /// <summary>
        /// Types the client ID handed in as sender into the program now in front and presses
        /// Enter, so that the client opens.
        /// </summary>
        private void t_Tick(object sender, EventArgs e)
        {
            SendKeys.SendWait(sender + "{ENTER}");
        }
    }
}
