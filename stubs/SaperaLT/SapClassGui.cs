// Stand-in for the Sapera LT SDK's display and dialog classes (DALSA.SaperaLT.SapClassGui):
// a plain grey-level renderer, the wait dialog, the about box and, since Mono's X11 windows
// have no system menu, a context menu that posts WM_SYSCOMMAND as the system menu does.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DALSA.SaperaLT.SapClassBasic;

namespace DALSA.SaperaLT.SapClassGui
{
    public class SapView : IDisposable
    {
        public SapView(SapBuffer buffers)
        {
            Buffers = buffers;
        }

        internal SapBuffer Buffers { get; }
        internal float ScaleX { get; private set; } = 1;
        internal float ScaleY { get; private set; } = 1;
        internal ImageBox Box { get; set; }
        public bool Initialized { get; private set; }

        public bool Create()
        {
            Initialized = true;
            return true;
        }

        public bool SetScalingMode(float scaleX, float scaleY)
        {
            ScaleX = scaleX;
            ScaleY = scaleY;
            return true;
        }

        // Repaints the ImageBox that the view is attached to; may be called from any thread
        public bool Show()
        {
            ImageBox box = Box;
            if (box != null && box.IsHandleCreated)
                box.BeginInvoke(new MethodInvoker(box.Invalidate));
            return true;
        }

        public bool Destroy()
        {
            Initialized = false;
            return true;
        }

        public void Dispose()
        {
            Destroy();
        }
    }

    // Paints the view's current frame in grey levels at the view's scale
    public class ImageBox : Control
    {
        private SapView m_View;

        public ImageBox()
        {
            DoubleBuffered = true;
            BackColor = Color.Black;
        }

        public SapView View
        {
            get { return m_View; }
            set
            {
                if (m_View != null)
                    m_View.Box = null;
                m_View = value;
                if (m_View != null)
                    m_View.Box = this;
                Invalidate();
            }
        }

        public ToolStripItem PixelValueDisplay { get; set; }
        public bool SliderEnable { get; set; }
        public int SliderMaximum { get; set; }
        public int SliderMinimum { get; set; }
        public int SliderValue { get; set; }
        public bool SliderVisible { get; set; }
        public bool TrackerEnable { get; set; }

        public void OnSize()
        {
            Invalidate();
        }

        protected override unsafe void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            SapView view = m_View;
            if (view == null || view.Buffers == null || !view.Buffers.Initialized)
                return;

            SapBuffer buffers = view.Buffers;
            int width = Math.Max(1, (int)(buffers.Width * view.ScaleX));
            int height = Math.Max(1, (int)(buffers.Height * view.ScaleY));
            buffers.GetAddress(buffers.Index, out IntPtr address);
            ushort* frame = (ushort*)address;

            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                for (int y = 0; y < height; y++)
                {
                    byte* line = (byte*)data.Scan0 + y * data.Stride;
                    ushort* source = frame + (int)(y / view.ScaleY) * buffers.Width;
                    for (int x = 0; x < width; x++)
                    {
                        // 12-bit pixels to 8-bit grey
                        byte grey = (byte)Math.Min(255, source[(int)(x / view.ScaleX)] >> 4);
                        line[3 * x] = line[3 * x + 1] = line[3 * x + 2] = grey;
                    }
                }
                bitmap.UnlockBits(data);
                e.Graphics.DrawImageUnscaled(bitmap, 0, 0);
            }
        }
    }

    // Waits until the transfer stops grabbing (OK), or until its Abort button (Cancel)
    public class AbortDlg : Form
    {
        private readonly Timer m_Timer = new Timer();

        public AbortDlg(SapAcqDeviceToBuf transfer)
        {
            Text = "Waiting for the transfer";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(220, 60);
            Button abort = new Button { Text = "Abort", DialogResult = DialogResult.Cancel, Location = new Point(70, 18) };
            Controls.Add(abort);
            CancelButton = abort;

            m_Timer.Interval = 20;
            m_Timer.Tick += (sender, e) =>
            {
                if (!transfer.Grabbing)
                {
                    m_Timer.Stop();
                    DialogResult = DialogResult.OK;
                }
            };
            Load += (sender, e) => m_Timer.Start();
            FormClosed += (sender, e) => m_Timer.Dispose();
        }
    }

    public class AboutBox : Form
    {
        public AboutBox()
        {
            Text = "About";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(260, 90);
            Controls.Add(new Label { Text = "Sensor acquisition interface", AutoSize = true, Location = new Point(20, 20) });
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(90, 55) };
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }

    /// <summary>
    /// This stub only holds the two values; the SDK's BufferDlg is a dialog form where the user
    /// picks them.
    /// </summary>
    public class BufferDlg
    {
        public int Count { get; set; }
        public SapBuffer.MemoryType Type { get; set; }
    }

    // The items go into a context menu of the form; choosing one posts WM_SYSCOMMAND with its id
    public class SystemMenu
    {
        private const uint WM_SYSCOMMAND = 0x0112;
        private readonly Form m_Form;

        [DllImport("user32.dll")]
        private static extern int PostMessage(int hWnd, uint Msg, int wParam, int lParam);

        private SystemMenu(Form form)
        {
            m_Form = form;
            if (form.ContextMenu == null)
                form.ContextMenu = new ContextMenu();
        }

        public static SystemMenu FromForm(Form form)
        {
            return new SystemMenu(form);
        }

        public void AppendSeparator()
        {
            m_Form.ContextMenu.MenuItems.Add("-");
        }

        public void AppendMenu(int id, string text)
        {
            m_Form.ContextMenu.MenuItems.Add(text, (sender, e) => PostMessage((int)m_Form.Handle, WM_SYSCOMMAND, id, 0));
        }
    }
}
