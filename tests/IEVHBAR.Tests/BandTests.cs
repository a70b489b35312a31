/*
 * Drives the band through the calls a browser host makes and checks what it shows, writes and
 * reports. Each test gets a fresh band, a recording site and a form. XDG_DATA_HOME points at a
 * random temporary folder, so captures live in its IEVH subfolder. Results are read from the
 * band's child controls by name, from the site's focus log, and from standard output, where the
 * browser object writes each navigation. Protected event methods are reached by reflection, and a
 * polling timer answers message boxes. Parallel runs are off because tests share the console, the
 * environment and the registry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IEVHBAR.Tests
{
    /// <summary>
    /// The band as its host joins it: sited, placed in a form so its Load runs, and driven through
    /// its controls, on captures made in a temporary data folder.
    /// </summary>
    public class BandTests : IDisposable
    {
        /// <summary>
        /// Keeps every fSetFocus value in the order it arrives, so a test can check the sequence of
        /// focus reports. Every QueryService call answers with a new browser object, whatever
        /// service or interface is asked for.
        /// </summary>
        class Site : IInputObjectSite, global::IEVHBAR.IServiceProvider
        {
            public readonly List<int> Focus = new List<int>();

            public void OnFocusChangeIS(object punkObj, int fSetFocus) => Focus.Add(fSetFocus);

            public void QueryService(ref Guid guidService, ref Guid riid, out object ppvObject) =>
                ppvObject = new SHDocVw.WebBrowserClass();
        }

        /// <summary>
        /// The registry tests look for the band under this class id, both in CLSID and under the
        /// explorer-bar key.
        /// </summary>
        const string Clsid = "{86C53460-41E9-4297-8964-848E7EC36565}";
        const string BarKey = @"SOFTWARE\Microsoft\Internet Explorer\Explorer Bars\" + Clsid;
        /// <summary>
        /// A random name gives each test its own data folder. Nothing creates it here, so Dispose
        /// deletes it only when the band or Capture made it.
        /// </summary>
        readonly string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string dir;
        /// <summary>
        /// Capture names begin with a yyyyMMdd stamp, so these two values choose which day's list a
        /// capture falls in.
        /// </summary>
        readonly string today = DateTime.Now.ToString("yyyyMMdd");
        readonly string yesterday = DateTime.Now.AddDays(-1).ToString("yyyyMMdd");
        readonly Site site = new Site();
        /// <summary>
        /// Standard output is swapped for this writer in the constructor, so the Navigate2 lines
        /// can be asserted.
        /// </summary>
        readonly StringWriter output = new StringWriter();
        readonly Form form = new Form();
        readonly IEVHBAR band = new IEVHBAR();

        public BandTests()
        {
            // Field initializers, the band's among them, run before this body, so the tests depend
            // on the data folder being looked up only once the band is shown.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            dir = Path.Combine(data, "IEVH");
            Console.SetOut(output);
        }

        public void Dispose()
        {
            // Disposing the form also disposes the band whenever Show added it to the form.
            form.Dispose();
            if (Directory.Exists(data)) Directory.Delete(data, true);
        }

        /// <summary>
        /// Writes one capture in the form the band reads: a JPEG of one flat colour at the given
        /// pixel size, and a .IEVH text file with the same base name, holding the title on its
        /// first line and the URL on its second. Names are yyyyMMddHHmmss, a dash, then the host.
        /// </summary>
        void Capture(string name, Color color, int width, int height, string url = "http://example.org/")
        {
            Directory.CreateDirectory(dir);
            using (var bmp = new Bitmap(width, height))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(color);
                bmp.Save(Path.Combine(dir, name + ".jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
            }
            File.WriteAllLines(Path.Combine(dir, name + ".IEVH"), new[] { "Title " + name, url });
        }

        void Show()
        {
            // The site is set first, as a host would, so it is in place when the form shows the
            // band and its Load runs; DoEvents lets pending window messages run before the test
            // continues.
            band.SetSite(site);
            form.Controls.Add(band);
            form.Show();
            Application.DoEvents();
        }

        /// <summary>
        /// Searches only the band's direct children by control name; a name that isn't found gives
        /// null.
        /// </summary>
        T Get<T>(string name) where T : Control => (T)band.Controls[name];

        /// <summary>
        /// The tests use buttons 1 to 4 of the cmdBand strip as Clear, by date, by host name and
        /// About.
        /// </summary>
        ToolStripItem Button(int n) => Get<ToolStrip>("cmdBand").Items["toolStripButton" + n];

        ListView View => Get<ListView>("vhView");

        /// <summary>
        /// Invokes a control's protected On... method, which raises the event as real input would.
        /// GetMethod with NonPublic also finds protected methods declared on base classes.
        /// </summary>
        static void Raise(Control control, string method, EventArgs e) =>
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(control, new object[] { e });

        /// <summary>
        /// A left double click at client point (x, y) of the list; the band decides from that point
        /// whether an item was hit.
        /// </summary>
        void DoubleClick(int x, int y) => Raise(View, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, x, y, 0));

        /// <summary>
        /// Runs open, answers the message box it shows, and returns the box's caption and text.
        /// </summary>
        static string Answer(DialogResult answer, Action open)
        {
            // The message box runs its own modal loop, so open() blocks until the box closes; only
            // a timer ticking inside that loop can find the box. Every 50 ms the timer looks for a
            // modal form, records its caption and its text from a private field, then sets
            // DialogResult to close it. If the field is absent the text part is empty, and if no
            // box ever appears the result is null.
            string seen = null;
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (box == null) return;
                timer.Stop();
                seen = box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(box);
                box.DialogResult = answer;
            };
            timer.Start();
            open();
            timer.Dispose();
            return seen;
        }

        #region Jobs

        [Fact]
        public void Register_writes_the_band_and_bar_keys()
        {
            // Register is called with the type, as regasm would call it; the test unregisters at
            // its end because the keys stay in the registry.
            IEVHBAR.Register(typeof(IEVHBAR));

            using (var key = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + Clsid))
            {
                Assert.Equal("Visual History", key.GetValue(null));
                Assert.Equal("Visual History", key.GetValue("MenuText"));
                Assert.NotNull(key.GetValue("HelpText"));
                Assert.NotNull(key.OpenSubKey(@"Instance\InitPropertyBag"));
                Assert.NotNull(key.OpenSubKey(@"Implemented Categories\{00021493-0000-0000-C000-000000000046}"));
            }
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(BarKey));
            IEVHBAR.Unregister(typeof(IEVHBAR));
        }

        [Fact]
        public void Unregister_removes_both_keys()
        {
            IEVHBAR.Register(typeof(IEVHBAR));
            IEVHBAR.Unregister(typeof(IEVHBAR));

            Assert.Null(Registry.ClassesRoot.OpenSubKey(@"CLSID\" + Clsid));
            Assert.Null(Registry.LocalMachine.OpenSubKey(BarKey));
        }

        [Fact]
        public void Hosting_sites_describes_shows_and_closes_the_band()
        {
            bool attached = false;
            band.ExplorerAttached += (s, e) => attached = true;
            Show();
            Assert.True(attached);
            // An empty riid is enough, since the band's GetSite is expected to return the site
            // object itself.
            Guid iid = Guid.Empty;
            band.GetSite(ref iid, out object got);
            Assert.Same(site, got);

            var dbi = new DESKBANDINFO { dwMask = DBIM.MINSIZE | DBIM.MAXSIZE | DBIM.INTEGRAL | DBIM.ACTUAL | DBIM.TITLE | DBIM.MODEFLAGS };
            band.GetBandInfo(0, 0, ref dbi);
            // Expected sizes in pairs: minimum 140x140, maximum 512x512, integral -1x-1 and actual
            // 140x140.
            Assert.Equal(new[] { 140, 140, 512, 512, -1, -1, 140, 140 },
                new[] { dbi.ptMinSize.X, dbi.ptMinSize.Y, dbi.ptMaxSize.X, dbi.ptMaxSize.Y, dbi.ptIntegral.X, dbi.ptIntegral.Y, dbi.ptActual.X, dbi.ptActual.Y });
            Assert.Equal("Visual History", dbi.wszTitle);
            Assert.Equal(DBIMF.VARIABLEHEIGHT, dbi.dwModeFlags);

            band.GetWindow(out IntPtr hwnd);
            Assert.Same(band, Control.FromHandle(hwnd));
            band.ShowDW(false);
            Assert.False(band.Visible);
            band.ShowDW(true);
            Assert.True(band.Visible);
            // CloseDW disposes the band, so no band call can follow it in this test.
            band.CloseDW(0);
            Assert.True(band.IsDisposed);
        }

        [Fact]
        public void Focus_and_Tab_move_through_the_band_and_tell_the_site()
        {
            var other = new TextBox();
            form.Controls.Add(other);
            Show();
            var msg = new MSG();

            band.UIActivateIO(1, ref msg);
            Application.DoEvents();
            // HasFocusIO answers 0 while focus is inside the band and 1 once focus has left it.
            Assert.Equal(0, band.HasFocusIO());
            Assert.True(View.Focused);

            // Button 3 shows the filter box, which gives Tab a control to move to from the list.
            Button(3).PerformClick();
            var tab = new MSG { message = 0x100, wParam = (IntPtr)Keys.Tab };
            Assert.Equal(0, band.TranslateAcceleratorIO(ref tab));
            Assert.True(Get<TextBox>("sFilter").Focused);
            // Past the last control the key goes on to the browser frame.
            Assert.Equal(1, band.TranslateAcceleratorIO(ref tab));

            other.Focus();
            Application.DoEvents();
            Assert.Equal(1, band.HasFocusIO());
            // The site heard focus arrive and then leave, in that order.
            Assert.Equal(new[] { 1, 0 }, site.Focus);
        }

        [Fact]
        public void Load_lists_todays_captures_newest_first_with_their_own_thumbnails()
        {
            Capture(today + "093000-www.example.org", Color.Red, 800, 1200);
            Capture(today + "101500-news.test", Color.Lime, 1600, 400);
            Capture(yesterday + "120000-old.test", Color.Blue, 100, 100);
            Show();

            // Captures are ordered by time, newest first, and yesterday's capture is left out of
            // today's list.
            var items = View.Items.Cast<ListViewItem>().ToArray();
            Assert.Equal(new[] { DateTime.Now.ToString("yyyy/MM/dd") + " 10:15:00", DateTime.Now.ToString("yyyy/MM/dd") + " 09:30:00" },
                items.Select(i => i.Text));
            Assert.Equal("Title " + today + "101500-news.test (http://example.org/)", items[0].ToolTipText);

            // 800x1200 fits as 60x90 at x = 30; 1600x400 as 120x30 at y = 30. The rest stays AliceBlue.
            var red = (Bitmap)View.LargeImageList.Images[items[1].ImageKey];
            var lime = (Bitmap)View.LargeImageList.Images[items[0].ImageKey];
            // The thumbnail tile is 120x90. (60, 45) is its centre, inside the picture, while (10,
            // 45) and (60, 10) fall in the AliceBlue margin, whose blue channel is high. JPEG loss
            // is why the checks use ranges, not exact colours.
            Assert.True(red.GetPixel(60, 45).R > 200 && red.GetPixel(60, 45).G < 60);
            Assert.True(red.GetPixel(10, 45).B > 200);
            Assert.True(lime.GetPixel(60, 45).G > 200 && lime.GetPixel(60, 45).R < 60);
            Assert.True(lime.GetPixel(60, 10).B > 200);
        }

        [Fact]
        public void Double_click_and_Enter_on_the_selected_item_open_its_URL()
        {
            Capture(today + "093000-www.example.org", Color.Red, 80, 60, "http://www.example.org/page");
            Show();
            var item = View.Items[0];
            item.Selected = true;

            DoubleClick(item.Bounds.X + 5, item.Bounds.Y + 5);
            // '\r' is Enter. Both Enter and the double click navigate, so two identical lines are
            // written, each carrying the band's Referer header.
            Raise(View, "OnKeyPress", new KeyPressEventArgs('\r'));

            var line = "Navigate2 http://www.example.org/page Referer:http://visualhistory-author.example";
            Assert.Equal(new[] { line, line }, output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void Hovering_the_icon_shows_the_buttons_and_leaving_hides_them_unless_a_box_is_open()
        {
            Show();
            var strip = Get<ToolStrip>("cmdBand");

            Raise(Get<PictureBox>("showCmd"), "OnMouseHover", EventArgs.Empty);
            Assert.True(strip.Visible);
            Raise(strip, "OnMouseLeave", EventArgs.Empty);
            Assert.False(strip.Visible);

            Raise(Get<PictureBox>("showCmd"), "OnMouseHover", EventArgs.Empty);
            // With the date picker (button 2) or the filter box (button 3) open, leaving the strip
            // keeps it visible.
            Button(2).PerformClick();
            Raise(strip, "OnMouseLeave", EventArgs.Empty);
            Assert.True(strip.Visible);
            Button(3).PerformClick();
            Raise(strip, "OnMouseLeave", EventArgs.Empty);
            Assert.True(strip.Visible);
        }

        [Fact]
        public void By_date_lists_the_picked_days_captures()
        {
            Capture(today + "093000-www.example.org", Color.Red, 80, 60);
            Capture(yesterday + "120000-old.test", Color.Blue, 80, 60);
            Show();
            var cal = Get<DateTimePicker>("cal");

            Button(2).PerformClick();
            Assert.True(cal.Visible);
            // The picker can't move past today.
            Assert.Equal(DateTime.Today, cal.MaxDate.Date);
            // Setting the value alone reloads the list with that day's captures.
            cal.Value = DateTime.Now.AddDays(-1);
            Assert.Equal(new[] { DateTime.Now.AddDays(-1).ToString("yyyy/MM/dd") + " 12:00:00" },
                View.Items.Cast<ListViewItem>().Select(i => i.Text));
            Button(2).PerformClick();
            Assert.False(cal.Visible);
        }

        [Fact]
        public void By_host_name_lists_the_matching_captures_and_hides_the_box()
        {
            Capture(today + "093000-www.example.org", Color.Red, 80, 60);
            Capture(yesterday + "120000-old.test", Color.Blue, 80, 60);
            Show();
            var filter = Get<TextBox>("sFilter");

            Raise(Get<PictureBox>("showCmd"), "OnMouseHover", EventArgs.Empty);
            Button(3).PerformClick();
            Assert.True(filter.Visible);
            filter.Text = "old";
            // Return runs the search and hides both the box and the strip; "old" matches only the
            // host old.test, even though that capture is from another day.
            Raise(filter, "OnKeyDown", new KeyEventArgs(Keys.Return));

            // ImageKey holds the capture's base name, which identifies it exactly.
            Assert.Equal(new[] { yesterday + "120000-old.test" }, View.Items.Cast<ListViewItem>().Select(i => i.ImageKey));
            Assert.False(filter.Visible);
            Assert.False(Get<ToolStrip>("cmdBand").Visible);
        }

        [Fact]
        public void Clear_answered_Yes_deletes_every_capture_and_recreates_the_folder()
        {
            Capture(today + "093000-www.example.org", Color.Red, 80, 60);
            Show();

            Assert.Equal("Clear Visual History logs: Are you sure?", Answer(DialogResult.Yes, () => Button(1).PerformClick()));
            Assert.True(Directory.Exists(dir));
            // Each capture's two files are gone, yet the folder exists again, ready for new
            // captures.
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void About_shows_the_version_the_author_and_the_site()
        {
            Show();

            var about = Answer(DialogResult.OK, () => Button(4).PerformClick());
            Assert.StartsWith("About: Visual History 1.0.4 by Jordan Reed", about);
            Assert.Contains("http://visualhistory-author.example", about);
        }

        #endregion

        #region Rules

        [Fact]
        public void GetBandInfo_fills_only_the_fields_whose_bit_is_set()
        {
            // Only ACTUAL and TITLE are asked for, so every other field must keep its zero.
            var dbi = new DESKBANDINFO { dwMask = DBIM.ACTUAL | DBIM.TITLE };
            band.GetBandInfo(0, 0, ref dbi);

            Assert.Equal(140, dbi.ptActual.X);
            Assert.Equal("Visual History", dbi.wszTitle);
            // Filled, these three would sum to 140 + 512 - 1 = 651; a sum of 0 shows none was
            // written.
            Assert.Equal(0, dbi.ptMinSize.X + dbi.ptMaxSize.X + dbi.ptIntegral.X);
            Assert.Equal((DBIMF)0, dbi.dwModeFlags);
        }

        [Fact]
        public void TranslateAcceleratorIO_leaves_other_keys_and_messages_to_the_browser()
        {
            Show();
            // 0x100 is WM_KEYDOWN and 0x101 WM_KEYUP. Neither a letter key-down nor a Tab key-up
            // is taken, so both come back as 1 for the browser.
            var key = new MSG { message = 0x100, wParam = (IntPtr)'A' };
            var keyUp = new MSG { message = 0x101, wParam = (IntPtr)Keys.Tab };

            Assert.Equal(1, band.TranslateAcceleratorIO(ref key));
            Assert.Equal(1, band.TranslateAcceleratorIO(ref keyUp));
        }

        [Fact]
        public void No_capture_creates_the_folder_and_gives_one_placeholder_that_opens_the_site()
        {
            Show();

            Assert.True(Directory.Exists(dir));
            // An empty folder yields a single placeholder item, and Enter on it navigates to the
            // band's site.
            Assert.Equal("No log avaliable", View.Items.Cast<ListViewItem>().Single().Text);
            View.Items[0].Selected = true;
            Raise(View, "OnKeyPress", new KeyPressEventArgs('\r'));
            // The trailing space marks where the URL ends and the headers begin in the written
            // line.
            Assert.Contains("Navigate2 http://visualhistory-author.example ", output.ToString());
        }

        [Fact]
        public void A_long_URL_is_cut_in_the_tooltip_and_kept_whole_for_navigation()
        {
            var url = "http://example.org/" + new string('a', 120);
            Capture(today + "093000-example.org", Color.Red, 80, 60, url);
            Show();
            View.Items[0].Selected = true;

            // The URL is 19 + 120 = 139 characters; the tooltip keeps the first 100 and adds
            // "...".
            Assert.EndsWith($"({url.Substring(0, 100)}...)", View.Items[0].ToolTipText);
            Raise(View, "OnKeyPress", new KeyPressEventArgs('\r'));
            // The URL followed by a space shows that the whole URL, not the cut one, was navigated
            // to.
            Assert.Contains(url + " ", output.ToString());
        }

        [Fact]
        public void A_double_click_beside_the_selected_item_opens_nothing()
        {
            Show();
            View.Items[0].Selected = true;

            // The point near the list's lower-right corner hits no item, so even the selected
            // placeholder opens nothing.
            DoubleClick(View.Width - 2, View.Height - 2);
            Assert.Empty(output.ToString());
        }

        [Fact]
        public void Clear_answered_No_keeps_the_captures()
        {
            Capture(today + "093000-www.example.org", Color.Red, 80, 60);
            Show();

            Answer(DialogResult.No, () => Button(1).PerformClick());
            // Both files of the one capture remain.
            Assert.Equal(2, Directory.GetFiles(dir).Length);
        }

        #endregion
    }
}
