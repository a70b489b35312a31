/*
 * Shows an Internet Explorer explorer bar that lists captured page images as thumbnails and opens
 * the captured page when one is picked. The host browser drives the COM interfaces: SetSite hands
 * over the site and browser, GetBandInfo sizes the band, and the IInputObject methods and
 * OnEnter/OnLeave pass focus back and forth. On Load, the control sets the capture folder in dir
 * and fills jpgs with today's captures. updateVh then turns each .jpg and its same-named .IEVH
 * text file into a list item and a thumbnail. The date picker and the name filter each replace
 * jpgs and call updateVh again. Activating an item sends the browser to the URL stored in that
 * item's Tag.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Configuration.Install;
using System.ComponentModel;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace IEVHBAR
{
    /// <summary>
    /// Register writes this GUID as the CLSID key under HKCR, and ComVisible lets the browser
    /// create the class through COM.
    /// </summary>
    [Guid("86C53460-41E9-4297-8964-848E7EC36565"), ComVisible(true)]
    public class IEVHBAR : UserControl, IObjectWithSite, IDeskBand, IDockingWindow, IOleWindow, IInputObject
    {
        /// <summary>
        /// Set by SetSite and used by goVhItem to navigate, so it stays null until the browser has
        /// given a site.
        /// </summary>
        protected SHDocVw.WebBrowserClass Explorer = null;
        /// <summary>
        /// The site is kept so OnEnter and OnLeave can report focus changes to it.
        /// </summary>
        protected IInputObjectSite BandObjectSite = null;

        /// <summary>
        /// Raised from SetSite only after Explorer has been set, so handlers can use Explorer at
        /// that point.
        /// </summary>
        public event EventHandler ExplorerAttached;

        /// <summary>
        /// Returns an HRESULT, and GetSafeAppDataPath treats zero as success.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint SHGetKnownFolderPath([In] ref Guid rfid, uint dwFlags,
                                      IntPtr hToken, out StringBuilder path);

        public IEVHBAR()
        {
            InitializeComponent();
        }
        
        private IContainer components;

        /// <summary>
        /// Builds the child controls. The list view fills the band, and a small icon at the top
        /// left shows a vertical toolbar on hover. The date picker and the filter box start hidden
        /// and sit over the list. All event handlers are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IEVHBAR));

            this.vhImgs = new System.Windows.Forms.ImageList(this.components);
            this.vhView = new System.Windows.Forms.ListView();
            this.showCmd = new System.Windows.Forms.PictureBox();
            this.cmdBand = new System.Windows.Forms.ToolStrip();
            this.toolStripButton2 = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton3 = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButton4 = new System.Windows.Forms.ToolStripButton();
            this.cal = new System.Windows.Forms.DateTimePicker();
            this.sFilter = new System.Windows.Forms.TextBox();
        ((System.ComponentModel.ISupportInitialize)(this.showCmd)).BeginInit();
            this.cmdBand.SuspendLayout();
            this.SuspendLayout();

            this.vhImgs.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;
            this.vhImgs.ImageSize = new System.Drawing.Size(120, 90);
            this.vhImgs.TransparentColor = System.Drawing.Color.Transparent;
        
            this.vhView.Activation = System.Windows.Forms.ItemActivation.OneClick;
            this.vhView.BackColor = System.Drawing.Color.AliceBlue;
            this.vhView.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.vhView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.vhView.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.vhView.ForeColor = System.Drawing.Color.RoyalBlue;
            this.vhView.LargeImageList = this.vhImgs;
            this.vhView.Location = new System.Drawing.Point(0, 0);
            this.vhView.MultiSelect = false;
            this.vhView.Name = "vhView";
            this.vhView.ShowItemToolTips = true;
            this.vhView.Size = new System.Drawing.Size(266, 338);
            this.vhView.Sorting = System.Windows.Forms.SortOrder.Descending;
            this.vhView.TabIndex = 0;
            this.vhView.TileSize = new System.Drawing.Size(128, 128);
            this.vhView.UseCompatibleStateImageBehavior = false;
            this.vhView.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.vhView_MouseDoubleClick);
            this.vhView.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.vhView_KeyPress);
 
            this.showCmd.Image = global::IEVHBAR.Properties.Resources.Expand_large;
            this.showCmd.Location = new System.Drawing.Point(3, 3);
            this.showCmd.Name = "showCmd";
            this.showCmd.Size = new System.Drawing.Size(13, 13);
            this.showCmd.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.showCmd.TabIndex = 1;
            this.showCmd.TabStop = false;
            this.showCmd.MouseHover += new System.EventHandler(this.showCmd_MouseHover);

            this.cmdBand.BackColor = System.Drawing.Color.Transparent;
            this.cmdBand.Dock = System.Windows.Forms.DockStyle.None;
            this.cmdBand.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButton2,
            this.toolStripButton3,
            this.toolStripSeparator1,
            this.toolStripButton1,
            this.toolStripSeparator2,
            this.toolStripButton4});
            this.cmdBand.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.VerticalStackWithOverflow;
            this.cmdBand.Location = new System.Drawing.Point(2, 2);
            this.cmdBand.Name = "cmdBand";
            this.cmdBand.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.cmdBand.Size = new System.Drawing.Size(24, 115);
            this.cmdBand.TabIndex = 2;
            this.cmdBand.Text = "toolStrip1";
            this.cmdBand.MouseLeave += new System.EventHandler(this.cmdBand_MouseLeave);

            this.toolStripButton2.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton2.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton2.Image")));
            this.toolStripButton2.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton2.Name = "toolStripButton2";
            this.toolStripButton2.Size = new System.Drawing.Size(22, 20);
            this.toolStripButton2.Text = "toolStripButton2";
            this.toolStripButton2.ToolTipText = "By date";
            this.toolStripButton2.Click += new System.EventHandler(this.toolStripButton2_Click);

            this.toolStripButton3.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton3.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton3.Image")));
            this.toolStripButton3.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton3.Name = "toolStripButton3";
            this.toolStripButton3.Size = new System.Drawing.Size(22, 20);
            this.toolStripButton3.Text = "toolStripButton3";
            this.toolStripButton3.ToolTipText = "By host name";
            this.toolStripButton3.Click += new System.EventHandler(this.toolStripButton3_Click);

            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(22, 6);

            this.toolStripButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton1.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton1.Image")));
            this.toolStripButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton1.Name = "toolStripButton1";
            this.toolStripButton1.Size = new System.Drawing.Size(22, 20);
            this.toolStripButton1.Text = "toolStripButton1";
            this.toolStripButton1.ToolTipText = "Clear Visual History";
            this.toolStripButton1.Click += new System.EventHandler(this.toolStripButton1_Click);

            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(22, 6);

            this.toolStripButton4.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton4.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton4.Image")));
            this.toolStripButton4.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton4.Name = "toolStripButton4";
            this.toolStripButton4.Size = new System.Drawing.Size(22, 20);
            this.toolStripButton4.Text = "toolStripButton4";
            this.toolStripButton4.ToolTipText = "About...";
            this.toolStripButton4.Click += new System.EventHandler(this.toolStripButton4_Click);

            this.cal.CustomFormat = "yyyy/MM/dd";
            this.cal.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cal.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.cal.Location = new System.Drawing.Point(28, 12);
            this.cal.Name = "cal";
            this.cal.Size = new System.Drawing.Size(106, 21);
            this.cal.TabIndex = 3;
            this.cal.Visible = false;
            this.cal.ValueChanged += new System.EventHandler(this.cal_ValueChanged);
            this.cal.Enter += new System.EventHandler(this.cal_Enter);

            this.sFilter.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.sFilter.Location = new System.Drawing.Point(28, 36);
            this.sFilter.Name = "sFilter";
            this.sFilter.Size = new System.Drawing.Size(100, 21);
            this.sFilter.TabIndex = 4;
            this.sFilter.Visible = false;
            this.sFilter.KeyDown += new System.Windows.Forms.KeyEventHandler(this.sFilter_KeyDown);
            this.sFilter.Enter += new System.EventHandler(this.sFilter_Enter);
 
            this.BackColor = System.Drawing.Color.Transparent;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.Controls.Add(this.sFilter);
            this.Controls.Add(this.cal);
            this.Controls.Add(this.cmdBand);
            this.Controls.Add(this.showCmd);
            this.Controls.Add(this.vhView);
            this.Name = "IEVHBAR";
            this.Size = new System.Drawing.Size(266, 338);
            this.Load += new System.EventHandler(this.IEVHBAR_Load);
            ((System.ComponentModel.ISupportInitialize)(this.showCmd)).EndInit();
            this.cmdBand.ResumeLayout(false);
            this.cmdBand.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #region IDeskBand Members

        /// <summary>
        /// Fills only the fields whose DBIM flag the caller set in dwMask, leaving the others
        /// untouched. The minimum and actual size are 140 by 140, and the maximum is 512 by 512.
        /// </summary>
        public virtual void GetBandInfo(
            uint dwBandID,
            uint dwViewMode,
            ref DESKBANDINFO dbi)
        {
            if ((dbi.dwMask & DBIM.MINSIZE) != 0)
            {
                dbi.ptMinSize.X = 140;
                dbi.ptMinSize.Y = 140;
            }

            if ((dbi.dwMask & DBIM.MAXSIZE) != 0)
            {
                dbi.ptMaxSize.X = 512;
                dbi.ptMaxSize.Y = 512;
            }

            if ((dbi.dwMask & DBIM.INTEGRAL) != 0)
            {
                dbi.ptIntegral.X = -1;
                dbi.ptIntegral.Y = -1;
            }

            if ((dbi.dwMask & DBIM.ACTUAL) != 0)
            {
                dbi.ptActual.X = 140;
                dbi.ptActual.Y = 140;
            }

            if ((dbi.dwMask & DBIM.TITLE) != 0)
            {
                dbi.wszTitle = "Visual History";
            }

            if ((dbi.dwMask & DBIM.MODEFLAGS) != 0)
            {
                dbi.dwModeFlags = DBIMF.VARIABLEHEIGHT;
            }
        }

        public virtual void ShowDW(bool fShow)
        {
            if (fShow)
            {
                Show();
            }
            else
            {
                Hide();
            }
        }

        public virtual void CloseDW(uint dwReserved)
        {
            // Disposing the control also disposes its children and the components container, which
            // holds the image list.
            Dispose(true);
        }

        public virtual void ResizeBorderDW(IntPtr prcBorder, object punkToolbarSite, bool fReserved)
        {
            // Not implemented...
        }

        #endregion

        #region IOleWindow Members

        /// <summary>
        /// Reading Handle creates the window if it does not exist yet.
        /// </summary>
        public virtual void GetWindow(out IntPtr phwnd)
        {
            phwnd = Handle;
        }

        public virtual void ContextSensitiveHelp(bool fEnterMode)
        {
            // Not implemented...
        }
        #endregion

        #region IObjectWithSite Members

        public virtual void SetSite(object pUnkSite)
        {
            // SetSite(null), the browser's last call, lets go of the site and the browser.
            BandObjectSite = pUnkSite as IInputObjectSite;
            // Cleared first so that a null site or a site without IInputObjectSite leaves no
            // earlier browser behind.
            Explorer = null;
            if (BandObjectSite != null)
            {
                // The browser is the site's service SID_SWebBrowserApp, asked for as IID_IWebBrowserApp.
                Guid guid = new Guid("0002DF05-0000-0000-C000-000000000046");
                object browser;
                ((IServiceProvider)BandObjectSite).QueryService(ref guid, ref guid, out browser);
                // Internet Explorer hands a COM object, which is wrapped as WebBrowserClass.
                Explorer = browser as SHDocVw.WebBrowserClass ??
                    (SHDocVw.WebBrowserClass)Marshal.CreateWrapperOfType(browser, typeof(SHDocVw.WebBrowserClass));
                OnExplorerAttached(EventArgs.Empty);
            }
        }

        /// <summary>
        /// riid is ignored, and the stored site, or null, is always returned.
        /// </summary>
        public virtual void GetSite(ref Guid riid, out object ppvSite)
        {
            ppvSite = BandObjectSite;
        }

        #endregion

        #region IInputObject Members

        /// <summary>
        /// On activation the first child in tab order is selected, or with Shift the control before
        /// it, and then the band takes focus. A zero fActivate does nothing.
        /// </summary>
        public virtual void UIActivateIO(int fActivate, ref MSG Msg)
        {
            if (fActivate != 0)
            {
                var nextControl = GetNextControl(this, true);
                if (ModifierKeys == Keys.Shift)
                {
                    // Shift moves focus in the opposite direction
                    nextControl = GetNextControl(nextControl, false);
                }
                nextControl?.Select();

                Focus();
            }
        }

        public virtual int HasFocusIO()
        {
            // ContainsFocus is true when the band itself or any child control has focus.
            if (ContainsFocus)
            {
                return 0; //S_OK
            }
            else
            {
                return 1; //S_FALSE
            }
        }

        /// <summary>
        /// Only WM_KEYDOWN of Tab or F6 is handled here. Every other message returns S_FALSE, so
        /// the browser processes it.
        /// </summary>
        public virtual int TranslateAcceleratorIO(ref MSG msg)
        {
            if (msg.message == 0x100) // WM_KEYDOWN
            {
                if (msg.wParam == (IntPtr)Keys.Tab ||
                    msg.wParam == (IntPtr)Keys.F6)
                {
                    // Shift moves focus in the opposite direction
                    var forward = ModifierKeys != Keys.Shift;
                    // Arguments: tab stops only, nested controls included, no wrap. At the end of
                    // the tab order it fails instead of cycling back to the first control.
                    if (SelectNextControl(ActiveControl, forward, true, true, false))
                    {
                        return 0; //S_OK
                    }
                    else
                    {
                        //We did not find a control.  This means we've tabbed past the last one.
                        //S_FALSE gives the keystroke to the IE frame, which moves focus out of the band
                        return 1; //S_FALSE
                    }
                }
            }

            return 1; // S_FALSE
        }

        #endregion

        protected virtual void OnExplorerAttached(EventArgs ea)
        {
            if (ExplorerAttached != null)
                ExplorerAttached(this, ea);
        }

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);

            // Tells the site that the band now holds focus, with 1 for gained and 0 for lost, as
            // OnLeave uses.
            BandObjectSite.OnFocusChangeIS(this, 1);
        }

        protected override void OnLeave(EventArgs e)
        {
            base.OnLeave(e);

            // Focus has left the band and all its child controls, so release the focus of the explorer bar
            BandObjectSite.OnFocusChangeIS(this, 0);
        }

        #region COM Registration

        /// <summary>
        /// Runs at COM registration. Format "B" gives the GUID in braces, as in {86C53460-…}. It
        /// writes the bar's name and help text under the CLSID key, adds a category key and creates
        /// an entry under Explorer Bars in HKLM, so it needs write access to both hives.
        /// </summary>
        [System.Runtime.InteropServices.ComRegisterFunction]
        public static void Register(Type t)
        {
            String strGUID = t.GUID.ToString("B");

            // Add the IE Bar with a new Registry key.
            RegistryKey regIEBar = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey("CLSID\\" + strGUID);

            regIEBar.CreateSubKey("Instance\\InitPropertyBag");

            String menuText = "Visual History";
            String barHelpText = "Show browsing history by captured page image";
            regIEBar.SetValue(null, menuText);
            regIEBar.SetValue("MenuText", menuText);
            regIEBar.SetValue("HelpText", barHelpText);

            // Register the ImplementedCategories
            RegistryKey regCategories = regIEBar.CreateSubKey("Implemented Categories");
            regCategories.CreateSubKey("{00021493-0000-0000-C000-000000000046}");

            Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Internet Explorer\\Explorer Bars\\" + strGUID);
        }

        /// <summary>
        /// Removes the HKLM Explorer Bars entry and then the CLSID subtree. DeleteSubKeyTree throws
        /// if the key does not exist.
        /// </summary>
        [System.Runtime.InteropServices.ComUnregisterFunction]
        public static void Unregister(Type t)
        {
            String strGUID = t.GUID.ToString("B");

            // Remove the Explorer Bar key.
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Internet Explorer\\Explorer Bars\\" + strGUID);
            RegistryKey regIEBar = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey("CLSID");
            regIEBar.DeleteSubKeyTree(strGUID);
        }

        #endregion

        /// <summary>
        /// The order matters: dir must be set before genTodayList uses it, and jpgs must be filled
        /// before updateVh reads it. MaxDate keeps the picker from choosing a future day.
        /// </summary>
        private void IEVHBAR_Load(object sender, EventArgs e)
        {
            cmdBand.Visible = false;
            Application.EnableVisualStyles();
            // dir always ends with the platform's separator. Later code joins file names straight onto it.
            dir = Path.Combine(GetSafeAppDataPath(), "IEVH") + Path.DirectorySeparatorChar;
            if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
            genTodayList();
            updateVh();
            cal.MaxDate = DateTime.Now;
        }

        /// <summary>
        /// Below major version 6 it uses LocalApplicationData. Otherwise it asks the shell for the
        /// known folder and falls back to LocalApplicationData when the HRESULT is non-zero.
        /// </summary>
        public string GetSafeAppDataPath()
        {
            //Pre-Vista
            if (!IsVistaOrLater())
                return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            //Post-Vista
            Guid localAppDataLow = new Guid("A520A1A4-1780-4FF6-BD18-167343C5AF16");

            StringBuilder builder = new StringBuilder(260);
            var result = SHGetKnownFolderPath(ref localAppDataLow, 0, IntPtr.Zero, out builder);
            return result == 0 ? builder.ToString() : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        /// <summary>
        /// Needs an NT platform with major version 6 or higher: 6.1 gives true, 5.1 gives false.
        /// </summary>
        public bool IsVistaOrLater()
        {
            var operatingSystem = System.Environment.OSVersion;
            return operatingSystem.Platform == PlatformID.Win32NT &&
                   operatingSystem.Version.Major >= 6;
        }

        /// <summary>
        /// Matches every .jpg whose name begins with today's date in yyyyMMdd form.
        /// </summary>
        private void genTodayList()
        {
            jpgs = System.IO.Directory.GetFiles(dir,
                System.DateTime.Now.ToString("yyyyMMdd") + "*.jpg");
        }

        /// <summary>
        /// Rebuilds the list and the image list from jpgs. Each capture needs an .IEVH file with
        /// the same base name in dir: its first line is the title and its second is the URL. The
        /// name part before the first '-' must hold at least 14 digits in yyyyMMddHHmmss form.
        /// </summary>
        private void updateVh()
        {
            const string nameSeps = @"-";
            char[] sep = nameSeps.ToCharArray();
            int w, h, iw, ih;
            w = vhImgs.ImageSize.Width;
            h = vhImgs.ImageSize.Height;
            Bitmap bmpBkg = new Bitmap(w, h);
            Graphics gBkg = Graphics.FromImage(bmpBkg);
            SolidBrush sb = new SolidBrush(Color.AliceBlue);
            vhView.Items.Clear();
            vhImgs.Images.Clear();
            foreach (var jp in jpgs)
            {
                ListViewItem item = new ListViewItem();
                string fnWithoutExt = Path.GetFileNameWithoutExtension(jp);
                // A count of 2 splits only at the first '-', and only the part before it is used.
                string[] nm = fnWithoutExt.Split(sep, 2);
                // For example, the name "12345678901234-x" gives the text "1234/56/78 90:12:34".
                item.Text = $"{nm[0].Substring(0, 4)}/{nm[0].Substring(4, 2)}/{nm[0].Substring(6, 2)} {nm[0].Substring(8, 2)}:{nm[0].Substring(10, 2)}:{nm[0].Substring(12, 2)}";
                // This key matches the key passed to Images.Add below, which links the item to its
                // thumbnail.
                item.ImageKey = fnWithoutExt;
                TextReader tr = new StreamReader(dir + fnWithoutExt + ".IEVH");
                var t = tr.ReadLine();
                var u = tr.ReadLine();
                tr.Close();
                var s = u;
                // The tooltip shows at most the first 100 characters of the URL plus "...". Tag
                // keeps the full URL.
                if (s.Length > 100) s = s.Substring(0, 100) + "...";
                item.ToolTipText = $@"{t} ({s})";
                item.Tag = u;
                vhView.Items.Add(item);
                Bitmap bmpNail = new Bitmap(jp);
                // The image is scaled to fit the 120 by 90 box and centred. For 800 by 1200, 0.667
                // < 1.333, so ih = 90 and iw = 800*90/1200 = 60, drawn at x = 30. For 1024 by 768
                // the ratios are equal, so iw = 120 and ih = 90.
                if (((double)bmpNail.Width / bmpNail.Height) < ((double)w / h))
                {
                    ih = h;
                    iw = (bmpNail.Width * h) / bmpNail.Height;
                }
                else
                {
                    iw = w;
                    ih = (bmpNail.Height * w) / bmpNail.Width;
                }
                // The one background bitmap is redrawn for every file. Filling it first wipes the
                // previous thumbnail out of the margins. Each capture gets its own copy of it.
                gBkg.FillRectangle(sb, 0, 0, w, h);
                gBkg.DrawImage(bmpNail, (w - iw) / 2, (h - ih) / 2, iw, ih);
                // Releases the capture's file, so Clear can delete it.
                bmpNail.Dispose();
                vhImgs.Images.Add(fnWithoutExt, new Bitmap(bmpBkg));
            }
            sb.Dispose();
            gBkg.Dispose();
            bmpBkg.Dispose();

            // With no captures a single placeholder item is shown, and its Tag lets goVhItem
            // navigate when it is activated.
            if (vhView.Items.Count == 0)
            {
                vhView.Items.Add("No log avaliable");
                vhView.Items[0].Tag = "http://visualhistory-author.example";
            }
        }

        /// <summary>
        /// Navigates only when the double-click falls inside the selected item's bounds.
        /// </summary>
        private void vhView_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (vhView.SelectedItems.Count > 0)
            {
                var bnd = vhView.SelectedItems[0].Bounds;
                if (bnd.Contains(e.X, e.Y))
                    goVhItem();
            }
        }

        private void vhView_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Return on a selected item acts like a double-click.
            if (vhView.SelectedItems.Count > 0 && e.KeyChar == (char)Keys.Return)
                goVhItem();
        }

        /// <summary>
        /// Navigate2 receives the item's Tag as the URL and a Referer header. Empty strings stand
        /// for the flags, the target frame and the post data.
        /// </summary>
        private void goVhItem()
        {
            object url = vhView.SelectedItems[0].Tag;
            object emptyStr = "";
            object custHeader = "Referer:http://visualhistory-author.example";
            Explorer.Navigate2(ref url, ref emptyStr, ref emptyStr, ref emptyStr, ref custHeader);
        }

        /// <summary>
        /// The toolbar stays open while the date picker or the filter box is showing.
        /// </summary>
        private void cmdBand_MouseLeave(object sender, EventArgs e)
        {
            if (!cal.Visible && !sFilter.Visible)
                cmdBand.Visible = false;
        }

        private void showCmd_MouseHover(object sender, EventArgs e)
        {
            cmdBand.Visible = true;
        }

        /// <summary>
        /// Toggles the date picker and hides the filter box, so at most one of the two is visible.
        /// </summary>
        private void toolStripButton2_Click(object sender, EventArgs e)
        {
            cal.Visible = !cal.Visible;
            sFilter.Visible = false;
        }

        /// <summary>
        /// Replaces jpgs with the picked day's captures and redraws the list.
        /// </summary>
        private void cal_ValueChanged(object sender, EventArgs e)
        {
            jpgs = System.IO.Directory.GetFiles(dir,
                cal.Value.ToString("yyyyMMdd") + "*.jpg");
            updateVh();
        }

        private void toolStripButton3_Click(object sender, EventArgs e)
        {
            cal.Visible = false;
            sFilter.Visible = !sFilter.Visible;
        }

        private void sFilter_Enter(object sender, EventArgs e)
        {
            cal.Visible = false;
        }

        /// <summary>
        /// On Return, jpgs becomes every .jpg whose name contains the text anywhere. Empty text
        /// gives "**.jpg", which matches all captures. The toolbar and box are hidden before the
        /// list is rebuilt.
        /// </summary>
        private void sFilter_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                jpgs = System.IO.Directory.GetFiles(dir,
                    "*" + sFilter.Text + "*.jpg");
                cmdBand.Visible = false;
                sFilter.Visible = false;
                updateVh();
            }         
        }

        private void cal_Enter(object sender, EventArgs e)
        {
            sFilter.Visible = false;
        }

        /// <summary>
        /// On Yes, the whole capture folder is deleted, including the .IEVH files, and then
        /// recreated empty.
        /// </summary>
        private void toolStripButton1_Click(object sender, EventArgs e)
        {
            sFilter.Visible = false;
            cal.Visible = false;
            if (MessageBox.Show("Are you sure?",
                    "Clear Visual History logs",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) ==
                DialogResult.Yes)
            {
                System.IO.Directory.Delete(dir, true);
                System.IO.Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// Hides the date picker and the filter box, then shows the About message.
        /// </summary>
        private void toolStripButton4_Click(object sender, EventArgs e)
        {
            sFilter.Visible = false;
            cal.Visible = false;
            MessageBox.Show(
                "Visual History 1.0.4 by Jordan Reed\n\n" +
                "For software update, please visit my site:\n" +
                "http://visualhistory-author.example", "About",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private System.Windows.Forms.ImageList vhImgs;
        private System.Windows.Forms.ListView vhView;
        private System.Windows.Forms.PictureBox showCmd;
        private System.Windows.Forms.ToolStrip cmdBand;
        private System.Windows.Forms.ToolStripButton toolStripButton2;
        private System.Windows.Forms.DateTimePicker cal;
        private System.Windows.Forms.ToolStripButton toolStripButton3;
        private System.Windows.Forms.TextBox sFilter;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton toolStripButton1;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripButton toolStripButton4;

        /// <summary>
        /// The capture folder, ending in a separator and set in IEVHBAR_Load.
        /// </summary>
        private string dir;
        /// <summary>
        /// Full paths of the captures currently listed. genTodayList, cal_ValueChanged and
        /// sFilter_KeyDown replace it, and updateVh reads it.
        /// </summary>
        private string[] jpgs;
    }
}
