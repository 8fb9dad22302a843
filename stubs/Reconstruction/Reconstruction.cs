// Stand-in for the 3D reconstruction engine: shows its messages and builds nothing.
using System.IO;
using System.Windows.Forms;

namespace xView3D_Interface
{
    public static unsafe class Reconstruction
    {
        public static void MyMessage(string text)
        {
            MessageBox.Show(text);
        }

        // 0 when the parameter file exists and both frame pointers are set, negative otherwise
        public static int Build3DProject(ushort* natural, ushort* mirrored, string parameterFile, int sign)
        {
            if (!File.Exists(parameterFile))
                return -1;
            if (natural == null || mirrored == null)
                return -2;
            return 0;
        }
    }
}
