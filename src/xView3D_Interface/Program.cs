/*
 * Entry point that runs xView3DDlg as the main form on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace xView3D_Interface
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new xView3DDlg());
        }
    }
}
