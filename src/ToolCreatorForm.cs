/*
 * Adds or removes a Visual Studio toolbox tab of layout controls by driving Visual Studio 2005
 * and/or 2008 through COM automation on a background STA thread while this small borderless form
 * shows progress. start sets the heading from arg and launches run on the worker. run checks which
 * versions are registered by ProgID, waits until no devenv process runs, then calls ExecuteInstall
 * or ExecuteUninstall for each version found. Each of those starts an instance, adds a throwaway
 * project from a template in a temp folder, finds or creates the tab, clears it, then adds items
 * or deletes the tab, and quits the instance. The worker reports only through notifyText, which a
 * 20 ms UI timer copies to a label before closing the form once the worker stops.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using EnvDTE;
using EnvDTE80;

namespace ToolCreator {
    public class ToolCreatorForm : System.Windows.Forms.Form {
        /// <summary>
        /// Both lookup and creation in GetOrCreateTab use this name, and matching is exact,
        /// case-sensitive string equality.
        /// </summary>
        private const string tabName = "SmartLayouts";
        private PictureBox pictureBox1;
        private Label notifyLabel;
        private System.Threading.Thread worker;
        private System.Windows.Forms.Label label1;
        private SmartComponents.SmartLayout.SHLayoutControl shLayoutControl1;
        private SmartComponents.SmartLayout.SVLayoutControl svLayoutControl1;
        private System.Windows.Forms.Panel panel1;
        /// <summary>
        /// Written by the worker thread through notify and read by timer_Tick on the UI thread;
        /// only the latest value is shown, so messages set between two ticks replace each other.
        /// </summary>
        private string notifyText;

        public ToolCreatorForm() {
            InitializeComponent();
        }

        /// <summary>
        /// AddComponents turns each type into one toolbox item, in this order.
        /// </summary>
        private System.Type[] types = new System.Type[] {
			typeof(SmartComponents.SmartLayout.SHLayoutControl),
			typeof(SmartComponents.SmartLayout.SVLayoutControl),
			typeof(SmartComponents.SmartLayout.SGridLayoutControl),
			typeof(SmartComponents.SmartLayout.SHorizontalSpacer),
			typeof(SmartComponents.SmartLayout.SVerticalSpacer),
		};
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer timer;

        /// <summary>
        /// Compared exactly with "-install" and "-uninstall"; any other value makes run return
        /// after its checks without touching Visual Studio, and start keeps the designer heading.
        /// </summary>
        public string arg;

        /// <summary>
        /// Runs on the worker thread. It returns early if neither ProgID is registered or the user
        /// cancels the close prompt; when both versions exist, 2005 is processed before 2008.
        /// Exceptions reaching here are discarded, so the thread always ends and the timer can
        /// close the form.
        /// </summary>
        public void run() {
            try {
                bool vs2005 = VisualStudio2005Exist();
                bool vs2008= VisualStudio2008Exist();
                if(!vs2005 && !vs2008){
                    MessageBox.Show("Visual Studio 2005/2008 not found.");
                    return;
                }

                // True only when the user pressed Cancel; a false result means no devenv process
                // was found.
                if(CloseVisualStudio()){
                    return;
                }

                if (arg == "-install") {
                    if(vs2005){
                         ExecuteInstall(0);
                    }
                    if (vs2008) {
                        ExecuteInstall(1);
                    }
                } else if (arg == "-uninstall") {
                    if (vs2005) {
                        ExecuteUninstall(0);
                    }
                    if (vs2008) {
                        ExecuteUninstall(1);
                    }
                }
            } catch (Exception) {
                // swallow all exceptions
            }
        }

        /// <summary>
        /// Indexed by the vsVersion argument: 0 selects the 2005 ProgID and 1 the 2008 one.
        /// </summary>
        string[] VSProgID = new string[] { 
            "VisualStudio.DTE.8.0" ,
             "VisualStudio.DTE.9.0" 
        };

        /// <summary>
        /// Follows the same steps as ExecuteInstall up to clearing the tab, then deletes the tab
        /// itself. Because GetOrCreateTab adds a missing tab, a machine without the tab gets one
        /// created and then deleted. Nothing happens if the ProgID is not registered.
        /// </summary>
        private void ExecuteUninstall(int vsVersion) {
            Type vsType = Type.GetTypeFromProgID(VSProgID[vsVersion], false);

            if (vsType != null) {
                if (vsVersion == 0) {
                    notify("Creating instance of Visual studio 2005");
                } else if (vsVersion == 1) {
                    notify("Creating instance of Visual studio 2008");
                }
                // The as cast gives null instead of throwing when the created object is not a DTE,
                // which the check below handles.
                EnvDTE.DTE vs = Activator.CreateInstance(vsType) as DTE;
                if (vs == null) {
                    MessageBox.Show("Could not open visual studio 2005");
                    return;
                }
               
                //Call the MessageFilter object's Register method to prevent the automation
                // server (Visual Studio) from being busy when the client (this method)
                // makes a call to the Visual Studio object.
                MessageFilter.Register();

                // Fix for smart client : Create project in the temp folder
                // Only the temp file's name is used, so the empty file itself is deleted at once.
                string tempFile = Path.GetTempFileName();
                File.Delete(tempFile);
                string str = Path.GetFileNameWithoutExtension(tempFile);
                // Path.GetTempPath ends with a separator, so plain concatenation forms the path: a
                // temp file tmp1A2.tmp in the temp folder gives str tmp1A2 and a tempFolder named
                // tmp1A2 beside it.
                string tempFolder = string.Format("{0}{1}", Path.GetTempPath(), str);
                try {
                    Solution2 soln = vs.Solution as Solution2;
                    string templateFile = null;
                    try {
                        // The C# template is tried first; only a FileNotFoundException falls back
                        // to the Visual Basic one, and a second miss leaves templateFile null for
                        // the check below.
                        templateFile = soln.GetProjectTemplate("WindowsApplication.zip", "CSharp");
                    } catch (System.IO.FileNotFoundException) {
                        try {
                            templateFile = soln.GetProjectTemplate("WindowsApplication.zip", "VisualBasic");
                        } catch (System.IO.FileNotFoundException) {}
                    }
                    if (templateFile == null || templateFile == string.Empty) {
                        MessageBox.Show("Couldn't Succeed: template project is not found.");
                        // Returning from inside the try still runs the finally block, so the
                        // instance is still quit and the filter revoked.
                        return;
                    }
                    // With false as the last argument the project is added to the current solution
                    // without closing it first.
                    soln.AddFromTemplate(templateFile, tempFolder, "dummyproj", false);

                    // Get the Toolbox mess
                    Window tbWin = vs.Windows.Item(Constants.vsWindowKindToolbox);
                    // If the window's object is not a ToolBox this cast throws, and the outer
                    // catch reports it.
                    ToolBox tb = (ToolBox)tbWin.Object;
                    ToolBoxTabs tabs = tb.ToolBoxTabs;
                    ToolBoxTab myTab = GetOrCreateTab(tabs);
                    myTab.Activate();
                    // Remove existing SL toolbox items
                    DeleteTabItems(myTab);

		            // delete tab
                    myTab.Delete();
                } catch (Exception ex) {
                    MessageBox.Show("Could Not succeed: " + ex.Message + ". " + ex.StackTrace);
                } finally {
                    if (vsVersion == 0) {
                        notify("Quitting Visual Studio 2005...");
                    } else if (vsVersion == 1) {
                        notify("Quitting Visual Studio 2008...");
                    }
                    // Closing with false discards the temporary solution without saving; Quit then
                    // ends the instance and ReleaseComObject drops this process's reference to it.
                    vs.Solution.Close(false);
                    vs.Quit();
                    Marshal.ReleaseComObject(vs);

                    // Revoke the registration of our filter
                    MessageFilter.Revoke();
                }
            }
        }

        /// <summary>
        /// Leaves the tab holding exactly the items added by AddComponents, apart from the first
        /// item that DeleteTabItems keeps. Nothing happens if the ProgID is not registered.
        /// </summary>
        private void ExecuteInstall(int vsVersion) {
            Type vsType = Type.GetTypeFromProgID(VSProgID[vsVersion], false);

            if (vsType != null) {
                if (vsVersion == 0) {
                    notify("Creating instance of Visual studio 2005");
                } else if (vsVersion == 1) {
                    notify("Creating instance of Visual studio 2008");
                }
                EnvDTE.DTE vs= Activator.CreateInstance(vsType) as DTE;
                if (vs == null) {
                    MessageBox.Show("Could not open visual studio 2005");
                    return;
                }
               
                //Call the MessageFilter object's Register method to prevent the automation
                // server (Visual Studio) from being busy when the client (this method)
                // makes a call to the Visual Studio object.
                MessageFilter.Register();

                // Fix for smart client : Create project in the temp folder
                // Only the temp file's name is used, so the empty file itself is deleted at once.
                string tempFile = Path.GetTempFileName();
                File.Delete(tempFile);
                string str = Path.GetFileNameWithoutExtension(tempFile);
                string tempFolder = string.Format("{0}{1}", Path.GetTempPath(), str);
                try {
                    Solution2 soln = vs.Solution as Solution2;
                    string templateFile = null;
                    try {
                        templateFile = soln.GetProjectTemplate("WindowsApplication.zip", "CSharp");
                    } catch (System.IO.FileNotFoundException) {
                        try {
                            templateFile = soln.GetProjectTemplate("WindowsApplication.zip", "VisualBasic");
                        } catch (System.IO.FileNotFoundException) {}
                    }
                    if (templateFile == null || templateFile == string.Empty) {
                        MessageBox.Show("Couldn't Succeed: template project is not found.");
                        return;
                    }
                    soln.AddFromTemplate(templateFile, tempFolder, "dummyproj", false);

                    // Get the Toolbox mess
                    Window tbWin = vs.Windows.Item(Constants.vsWindowKindToolbox);
                    ToolBox tb = (ToolBox)tbWin.Object;
                    ToolBoxTabs tabs = tb.ToolBoxTabs;
                    // Activating the tab before changing its items keeps the order the uninstall
                    // path uses as well.
                    ToolBoxTab myTab = GetOrCreateTab(tabs);
                    myTab.Activate();
                    // Remove existing SL toolbox items
                    DeleteTabItems(myTab);

		            // Install our Toolbox Items
                    AddComponents(myTab);
                } catch (Exception ex) {
                    MessageBox.Show("Could Not succeed: " + ex.Message + ". " + ex.StackTrace);
                } finally {
                    if (vsVersion == 0) {
                        notify("Quitting Visual Studio 2005...");
                    } else if (vsVersion == 1) {
                        notify("Quitting Visual Studio 2008...");
                    }
                    vs.Solution.Close(false);
                    vs.Quit();
                    Marshal.ReleaseComObject(vs);

                    // Revoke the registration of our filter
                    MessageFilter.Revoke();
                }
            }
        }

        /// <summary>
        /// A failure on one type is reported through notify and the loop moves on, so other items
        /// are still added. The data string is the full type name, a comma and the assembly file
        /// path, for example SmartComponents.SmartLayout.SHLayoutControl followed by the DLL's
        /// location.
        /// </summary>
        private void AddComponents(ToolBoxTab slTab) {
            ToolBoxItems slTabItems = slTab.ToolBoxItems;
            string componentName;
            foreach (Type type in types) {
                componentName = type.Name;
                notify("Creating "+componentName + "...");
                try {
                    slTabItems.Add(type.Name, type.FullName+", "+type.Assembly.Location, vsToolBoxItemFormat.vsToolBoxItemFormatDotNETComponent);
                } catch (Exception ex) {
                    notify("Error creating "+componentName+": "+ex.Message);
                }
            }
        }

        /// <summary>
        /// Judged only by whether the ProgID is registered; no instance is started here.
        /// </summary>
        private bool VisualStudio2005Exist(){
            Type vsType = Type.GetTypeFromProgID(VSProgID[0], false);
            return (vsType != null);
        }

        private bool VisualStudio2008Exist() {
            Type vsType = Type.GetTypeFromProgID(VSProgID[1], false);
            return (vsType != null);
        }

        /// <summary>
        /// Returns the first tab whose name equals tabName; otherwise adds a new tab and reports
        /// that.
        /// </summary>
        private ToolBoxTab GetOrCreateTab(ToolBoxTabs tabs) {
            foreach (ToolBoxTab tab in tabs) {
                if (tab.Name == tabName) {
                    return tab;
                }
            }
            notify("Creating SmartLayouts tab...");
            return tabs.Add(tabName);
        }

        private void DeleteTabItems(ToolBoxTab tab) {
            ToolBoxItems slTabItems = tab.ToolBoxItems;
            // Delete the toolbox items
            try {
                // Toolbox item indexes start at 1, so this keeps deleting the second item until
                // one remains and the first is never deleted. With four items, item 2 is deleted
                // three times and Count ends at 1. Any exception ends the loop silently.
                while (slTabItems.Count > 1) {
                    notify("Deleting " + slTabItems.Item(2).Name + "...");
                    slTabItems.Item(2).Delete();
                }
            } catch (Exception) {
                // Sadly, Visual Studio doesn't support checking if a ToolBoxItem is not already removed
            }
        }

        /// <summary>
        /// Runs on the worker thread, so the modal Retry/Cancel box does not stop the UI timer. It
        /// repeats the prompt for as long as any devenv process exists.
        /// </summary>
        private bool CloseVisualStudio() {
            while (VisualStudioOpen()) {
                DialogResult result = MessageBox.Show("Visual studio is found to be running. Please close it and click Retry.", "Error",
                                                      MessageBoxButtons.RetryCancel, MessageBoxIcon.Hand);
                if (result == DialogResult.Cancel) {
                    return true;
                }
            }
            return false;
        }

        private bool VisualStudioOpen() {
            foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcesses()) {
                // Matching is by process name only, so a running instance of any Visual Studio
                // version counts.
                if (p.ProcessName == "devenv") {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Called from the worker thread; it only stores the text, and timer_Tick shows it on the
        /// next tick.
        /// </summary>
        private void notify(string str) {
            notifyText = str;
        }

        /// <summary>
        /// arg must be set before this call, since both the heading and run read it.
        /// </summary>
        internal void start() {
            if (arg == "-install") {
                label1.Text = "Creating Toolbox icons...";
            } else if (arg == "-uninstall") {
                label1.Text = "Removing Toolbox icons...";
            }
            worker = new System.Threading.Thread(new ThreadStart(run));
            // Fix for smart client : Cannot create project in non-STA thread
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
        }

        /// <summary>
        /// Fires every 20 ms on the UI thread. It reads worker, so start must have been called
        /// before the first tick.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e) {
            notifyLabel.Text = notifyText;
            // Closing from the tick keeps Close on the UI thread; Stopped is reached once run
            // returns, including after its discarded exceptions.
            if (worker.ThreadState == System.Threading.ThreadState.Stopped) {
                this.Close();
            }
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            // components owns the timer, so disposing it here also stops the ticks.
            if (disposing) {
                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ToolCreatorForm));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.notifyLabel = new System.Windows.Forms.Label();
            this.shLayoutControl1 = new SmartComponents.SmartLayout.SHLayoutControl();
            this.svLayoutControl1 = new SmartComponents.SmartLayout.SVLayoutControl();
            this.label1 = new System.Windows.Forms.Label();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.panel1 = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.shLayoutControl1)).BeginInit();
            this.shLayoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.svLayoutControl1)).BeginInit();
            this.svLayoutControl1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.shLayoutControl1.SetHorizontalSizePolicy(this.pictureBox1, SmartComponents.SmartLayout.SSizePolicy.Policy.ShrinkOrNothing);
            this.shLayoutControl1.SetHorizontalStretch(this.pictureBox1, 0);
            this.pictureBox1.Image = global::ToolCreator.Properties.Resources.toolbox;
            this.pictureBox1.Location = new System.Drawing.Point(4, 4);
            this.pictureBox1.MinimumSize = new System.Drawing.Size(20, 20);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(40, 40);
            this.shLayoutControl1.SetSizeHint(this.pictureBox1, new System.Drawing.Size(40, 40));
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            this.shLayoutControl1.SetVerticalSizePolicy(this.pictureBox1, SmartComponents.SmartLayout.SSizePolicy.Policy.ShrinkOrNothing);
            this.shLayoutControl1.SetVerticalStretch(this.pictureBox1, 0);
            // 
            // notifyLabel
            // 
            this.notifyLabel.AutoSize = true;
            this.notifyLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.svLayoutControl1.SetHorizontalSizePolicy(this.notifyLabel, SmartComponents.SmartLayout.SSizePolicy.Policy.Normal);
            this.svLayoutControl1.SetHorizontalStretch(this.notifyLabel, 0);
            this.notifyLabel.Location = new System.Drawing.Point(11, 23);
            this.notifyLabel.Margin = new System.Windows.Forms.Padding(10, 0, 3, 0);
            this.notifyLabel.Name = "notifyLabel";
            this.notifyLabel.Size = new System.Drawing.Size(261, 22);
            this.svLayoutControl1.SetSizeHint(this.notifyLabel, new System.Drawing.Size(75, 20));
            this.notifyLabel.TabIndex = 1;
            this.notifyLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.svLayoutControl1.SetVerticalSizePolicy(this.notifyLabel, SmartComponents.SmartLayout.SSizePolicy.Policy.Normal);
            this.svLayoutControl1.SetVerticalStretch(this.notifyLabel, 0);
            // 
            // shLayoutControl1
            // 
            this.shLayoutControl1.BackColor = System.Drawing.SystemColors.Control;
            this.shLayoutControl1.Controls.Add(this.pictureBox1);
            this.shLayoutControl1.Controls.Add(this.svLayoutControl1);
            this.shLayoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.shLayoutControl1.Location = new System.Drawing.Point(0, 0);
            this.shLayoutControl1.Margin = new System.Windows.Forms.Padding(3);
            this.shLayoutControl1.Name = "shLayoutControl1";
            this.shLayoutControl1.Size = new System.Drawing.Size(324, 48);
            this.shLayoutControl1.TabIndex = 2;
            this.shLayoutControl1.Text = "shLayoutControl1";
            // 
            // svLayoutControl1
            // 
            this.svLayoutControl1.Controls.Add(this.label1);
            this.svLayoutControl1.Controls.Add(this.notifyLabel);
            this.shLayoutControl1.SetHorizontalSizePolicy(this.svLayoutControl1, SmartComponents.SmartLayout.SSizePolicy.Policy.Normal);
            this.shLayoutControl1.SetHorizontalStretch(this.svLayoutControl1, 0);
            this.svLayoutControl1.Location = new System.Drawing.Point(47, 1);
            this.svLayoutControl1.Name = "svLayoutControl1";
            this.svLayoutControl1.Size = new System.Drawing.Size(276, 46);
            this.shLayoutControl1.SetSizeHint(this.svLayoutControl1, new System.Drawing.Size(189, 42));
            this.svLayoutControl1.TabIndex = 3;
            this.svLayoutControl1.Text = "svLayoutControl1";
            this.shLayoutControl1.SetVerticalSizePolicy(this.svLayoutControl1, SmartComponents.SmartLayout.SSizePolicy.Policy.Normal);
            this.shLayoutControl1.SetVerticalStretch(this.svLayoutControl1, 0);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.svLayoutControl1.SetHorizontalSizePolicy(this.label1, SmartComponents.SmartLayout.SSizePolicy.Policy.Normal);
            this.svLayoutControl1.SetHorizontalStretch(this.label1, 0);
            this.label1.Location = new System.Drawing.Point(11, 1);
            this.label1.Margin = new System.Windows.Forms.Padding(10, 0, 3, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(261, 22);
            this.svLayoutControl1.SetSizeHint(this.label1, new System.Drawing.Size(174, 20));
            this.label1.TabIndex = 2;
            this.label1.Text = "Registering toolbox icons...";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.svLayoutControl1.SetVerticalSizePolicy(this.label1, SmartComponents.SmartLayout.SSizePolicy.Policy.Normal);
            this.svLayoutControl1.SetVerticalStretch(this.label1, 0);
            // 
            // timer
            // 
            this.timer.Enabled = true;
            this.timer.Interval = 20;
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.shLayoutControl1);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.MinimumSize = new System.Drawing.Size(65, 50);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(326, 50);
            this.panel1.TabIndex = 3;
            // 
            // ToolCreatorForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(326, 50);
            this.ControlBox = false;
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimumSize = new System.Drawing.Size(65, 50);
            this.Name = "ToolCreatorForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "ToolCreator";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.shLayoutControl1)).EndInit();
            this.shLayoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.svLayoutControl1)).EndInit();
            this.svLayoutControl1.ResumeLayout(false);
            this.svLayoutControl1.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
