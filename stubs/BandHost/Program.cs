// Stand-in for Internet Explorer, which can't be had here: it hosts the band in a frame window as the
// browser hosts an explorer bar. With "register" or "unregister" it does regasm's part instead.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using IEVHBAR;

namespace BandHost
{
    /// <summary>
    /// The band's site: it tells of focus changes on standard output and serves the browser stand-in.
    /// </summary>
    class Site : IInputObjectSite, IEVHBAR.IServiceProvider
    {
        public void OnFocusChangeIS(object punkObj, int fSetFocus)
        {
            Console.WriteLine($"OnFocusChangeIS {fSetFocus}");
        }

        public void QueryService(ref Guid guidService, ref Guid riid, out object ppvObject)
        {
            ppvObject = new SHDocVw.WebBrowserClass();
        }
    }

    /// <summary>
    /// While the band holds focus, each key-down goes to it first; one it handles goes no further.
    /// </summary>
    class KeyFilter : IMessageFilter
    {
        private readonly IEVHBAR.IEVHBAR band;

        public KeyFilter(IEVHBAR.IEVHBAR band)
        {
            this.band = band;
        }

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != 0x100 || band.IsDisposed || band.HasFocusIO() != 0) // WM_KEYDOWN
                return false;
            var msg = new MSG { hwnd = m.HWnd, message = (uint)m.Msg, wParam = m.WParam, lParam = m.LParam };
            return band.TranslateAcceleratorIO(ref msg) == 0;
        }
    }

    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Type bandType = typeof(IEVHBAR.IEVHBAR);
            if (args.Length > 0)
            {
                // regasm calls the method that carries the attribute, with the band's type.
                Type attribute = args[0] == "register" ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
                bandType.GetMethods().First(m => m.IsDefined(attribute, false)).Invoke(null, new object[] { bandType });
                return;
            }

            var band = new IEVHBAR.IEVHBAR();
            band.SetSite(new Site());
            var dbi = new DESKBANDINFO { dwMask = DBIM.MINSIZE | DBIM.MAXSIZE | DBIM.INTEGRAL | DBIM.ACTUAL | DBIM.TITLE | DBIM.MODEFLAGS };
            band.GetBandInfo(0, 0, ref dbi);
            IntPtr hwnd;
            band.GetWindow(out hwnd);
            Control window = Control.FromHandle(hwnd);
            window.Dock = DockStyle.Fill;
            var pane = new GroupBox { Dock = DockStyle.Left, Width = dbi.ptActual.X, Text = dbi.wszTitle };
            pane.Controls.Add(window);
            var frame = new Form { Text = "Band host", Width = 640, Height = 480 };
            frame.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true });
            frame.Controls.Add(pane);
            band.ShowDW(true);
            frame.Shown += (s, e) => { var msg = new MSG(); band.UIActivateIO(1, ref msg); };
            frame.FormClosed += (s, e) => { band.ShowDW(false); band.CloseDW(0); band.SetSite(null); };
            Application.AddMessageFilter(new KeyFilter(band));
            Application.Run(frame);
        }
    }
}
