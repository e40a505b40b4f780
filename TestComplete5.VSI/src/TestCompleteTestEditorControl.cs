/*
 * Editor control for a TestCompleteTest. A top panel shows the project path, buttons to pick,
 * refresh or open the project, and a choice of TestComplete or TestExecute as the runner. Below it
 * is a tree of the project's tests with a checkbox state image on each node. LoadTest copies the
 * test into the controls and builds the tree, and each node's Tag holds the TestsConfigurationItem
 * it shows, so toggling a checkbox writes straight into the test's configuration. User edits end
 * in HandleChange, which also enables Refresh and Edit only when the project file exists.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TestTools.Tips.TuipPackage;
using Microsoft.VisualStudio.TestTools.Common;
using Microsoft.VisualStudio.TestTools.Exceptions;
using System.IO;
using STUNDBLib;
using TCLIBRARY4Interop;

namespace TestComplete5.VSI.Tests
{
    /// <summary>
    /// Summary description for TestCompleteTestEditorControl.
    /// </summary>
    
    internal class TestCompleteTestEditorControl : TuipEditorControl
    {
        [DllImport("user32.dll" , EntryPoint="SwitchToThisWindow" , CallingConvention=CallingConvention.StdCall )] 
        private static extern void SwitchToThisWindow(int Handle, bool fAltTab);
        [DllImport("user32.dll" , EntryPoint="IsWindowVisible" , CallingConvention=CallingConvention.StdCall )] 
        private static extern bool IsWindowVisible(int Handle);
        [DllImport("user32.dll" , EntryPoint="SetForegroundWindow" , CallingConvention=CallingConvention.StdCall )] 
        private static extern bool SetForegroundWindow(int Handle);
        [DllImport("user32.dll" , EntryPoint="ShowWindowAsync" , CallingConvention=CallingConvention.StdCall )] 
        private static extern bool ShowWindowAsync(int Handle, int Cmd);

        /// <summary>
        /// Indexes into the state image list built in InitializeComponent, in the order the bitmaps
        /// are added there: checked, unchecked, grayed.
        /// </summary>
        private static int checkedImageIndex = 0;
        private static int uncheckedImageIndex = 1;
        private static int grayedImageIndex = 2;

		public TestCompleteTestEditorControl(Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider) : base(serviceProvider)
		{
			InitializeComponent();
		}

        /// <summary>
        /// The cast assumes the test passed in is a TestCompleteTest. The tree is built after the
        /// path and client are shown, and button state is set last.
        /// </summary>
        protected override void LoadTest(ITestElement test)
        {
            base.LoadTest(test);
            TestCompleteTest tcTest = test as TestCompleteTest;
            projectTextBox.Text = tcTest.TestCompleteProjectFile;
            // testExecuteRB is set to the inverse, so any client other than TestComplete shows as
            // TestExecute. When its state changes, its CheckedChanged handler writes ClientApp
            // back and calls HandleChange.
            testCompleteRB.Checked = tcTest.ClientApp == TCClientApp.TestComplete;
            testExecuteRB.Checked = !testCompleteRB.Checked;
            FillTestTreeView();
            HandleControlChange();
        }

        public override string FileExtension 
        {
            get { return TestCompleteConsts.TestFileExtension; }
        }

        public override string FilterName
        {
            get { return TestCompleteConsts.TestFileFilterName; }
        }

        protected override void HandleChange()
        {
            base.HandleChange ();
            // Runs after the base handling, so button state follows every change routed through
            // HandleChange.
            HandleControlChange();
        }

        internal TestCompleteTest CurrentEditingTest
        {
            get
            {
                return base.TestInEditing as TestCompleteTest;
            }
        }

        /// <summary>
        /// Refresh and Edit Project both need the project file on disk, so they are enabled or
        /// disabled together on the result of File.Exists.
        /// </summary>
        void HandleControlChange()
        {
            if (File.Exists(CurrentEditingTest.TestCompleteProjectFile))
            {
                refreshProjectButton.Enabled = true;
                editProjectButton.Enabled = true;
            }
            else
            {
                refreshProjectButton.Enabled = false;
                editProjectButton.Enabled = false;
            }
        }

        /// <summary>
        /// Sets Enabled on the node's item and, recursively, on every descendant, so checking or
        /// unchecking a parent applies to its whole subtree.
        /// </summary>
        void SetNodeActive(TreeListNode node, bool active)
        {
            TestsConfigurationItem configItem = GetConfigItem(node);
            configItem.Enabled = active;
            foreach (TreeListNode child in node.Nodes)
                SetNodeActive(child, active);
        }

        /// <summary>
        /// Depth-first search for any descendant whose item has the given Enabled value. If only a
        /// grandchild is disabled, passing false still returns true through the recursive call. A
        /// node without children returns false.
        /// </summary>
        bool HasChildNodeWithStatus(TreeListNode node, bool active)
        {
            TestsConfigurationItem configItem = null;
            foreach (TreeListNode child in node.Nodes)
            {
                configItem = GetConfigItem(child);
                if (configItem.Enabled == active || HasChildNodeWithStatus(child, active))
                    return true;
            }

            return false;
        }

        TestsConfigurationItem GetConfigItem(TreeListNode node)
        {
            return (node.Tag as TestsConfigurationItem);
        }
            
        /// <summary>
        /// Clears the tree and rebuilds it from the current configuration's top-level tests. The
        /// nested update modes are closed in finally blocks, so the tree leaves them even if
        /// AddTest throws.
        /// </summary>
        void FillTestTreeView()
        {
            testTreeView.BeginUpdate();
            try
            {
                testTreeView.BeginUnboundLoad();
                try
                {
                    testTreeView.Nodes.Clear();

                    for (int i = 0; i < CurrentEditingTest.Configuration.TestsCount; i++)
                    {
                        TestsConfigurationItem configItem = CurrentEditingTest.Configuration[i];
                        AddTest(null, configItem);
                    }
                }
                finally
                {
                    testTreeView.EndUnboundLoad();
                }
            }
            finally
            {
                testTreeView.EndUpdate();
            }
        }

        /// <summary>
        /// Appends a node under ownerNode, or at the root when ownerNode is null (parent id -1),
        /// and fills both columns. The item is stored in Tag for the event handlers. It then
        /// recurses into the item's children, so the tree mirrors the configuration's nesting.
        /// </summary>
        void AddTest(TreeListNode ownerNode, TestsConfigurationItem item)
        {
            TreeListNode curNode = testTreeView.AppendNode(null, (ownerNode != null) ? ownerNode.Id : -1);
            curNode.SetValue(testNameColumn, item.Name);
            curNode.SetValue(testDescriptionColumn, item.Description);
            curNode.Tag = item;
            for (int i = 0; i < item.TestsCount; i++)
            {
                AddTest(curNode, item[i]);
            }
        }

        private TreeList testTreeView;
        private TreeListColumn testNameColumn;
        private TreeListColumn testDescriptionColumn;
        private Panel panel1;
        private Label label1;
        private TextBox projectTextBox;
        private Button selectProjectButton;
        private Button refreshProjectButton;
        private Button editProjectButton;
        private RadioButton testCompleteRB;
        private RadioButton testExecuteRB;
        private GroupBox runWithGroupBox;

		/// <summary>
		/// Builds the layout by hand. The state image list is loaded from the assembly resources
		/// with fuchsia as the transparent colour, and each button's X position comes from the
		/// previous control's location and width, so the row packs left to right. Only
		/// testExecuteRB gets a CheckedChanged handler. Because both radio buttons sit in one group
		/// box, that event fires whenever the selection switches either way.
		/// </summary>
		private void InitializeComponent()
		{
            this.panel1 = new System.Windows.Forms.Panel();
            this.projectTextBox = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.selectProjectButton = new System.Windows.Forms.Button();
            this.refreshProjectButton = new System.Windows.Forms.Button();
            this.editProjectButton = new System.Windows.Forms.Button();
            this.testCompleteRB = new System.Windows.Forms.RadioButton();
            this.testExecuteRB = new System.Windows.Forms.RadioButton();
            this.runWithGroupBox = new System.Windows.Forms.GroupBox();
            this.testTreeView = new DevExpress.XtraTreeList.TreeList();
            this.testNameColumn = new DevExpress.XtraTreeList.Columns.TreeListColumn();
            this.testDescriptionColumn = new DevExpress.XtraTreeList.Columns.TreeListColumn();
            ((System.ComponentModel.ISupportInitialize)(this.testTreeView)).BeginInit();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // testTreeView
            // 
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager( "TestComplete5.VSI.Properties.Resources", System.Reflection.Assembly.GetExecutingAssembly());
            ImageList list = new ImageList();
            list.Images.Add((Bitmap)resources.GetObject("checked_bmp"));
            list.Images.Add((Bitmap)resources.GetObject("unchecked_bmp"));
            list.Images.Add((Bitmap)resources.GetObject("grayed_bmp"));
            list.TransparentColor = System.Drawing.Color.Fuchsia;
 
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.projectTextBox);
            this.panel1.Controls.Add(this.selectProjectButton);
            this.panel1.Controls.Add(this.refreshProjectButton);
            this.panel1.Controls.Add(this.editProjectButton);
            this.panel1.Controls.Add(this.runWithGroupBox);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(730, 83);
            this.panel1.TabIndex = 6;
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(7, 10);
            this.label1.Name = "label1";
            this.label1.TabIndex = 0;
            this.label1.Text = "TestComplete Project:";
            this.projectTextBox.Location = new System.Drawing.Point(7, label1.Location.Y + label1.Size.Height + 5);
            this.projectTextBox.Name = "projectTextBox";
            this.projectTextBox.Size = new System.Drawing.Size(241, 20);
            this.projectTextBox.TabIndex = 1;
            this.projectTextBox.ReadOnly = true;
            this.selectProjectButton.Location = new System.Drawing.Point(projectTextBox.Location.X + projectTextBox.Size.Width + 5, projectTextBox.Location.Y);
            this.selectProjectButton.Name = "selectProjectButton";
            this.selectProjectButton.Text = "...";
            this.selectProjectButton.Width = 35;
            this.selectProjectButton.TabIndex = 2;
            this.selectProjectButton.Click += new System.EventHandler(this.selectProjectButton_Click);
            this.refreshProjectButton.Location = new System.Drawing.Point(selectProjectButton.Location.X + selectProjectButton.Size.Width + 15, projectTextBox.Location.Y);
            this.refreshProjectButton.Name = "refreshProjectButton";
            this.refreshProjectButton.AutoSize = true;
            this.refreshProjectButton.TabIndex = 3;
            this.refreshProjectButton.Text = "Refresh";
            this.refreshProjectButton.Click += new System.EventHandler(this.refreshProjectButton_Click);
            this.editProjectButton.Location = new System.Drawing.Point(refreshProjectButton.Location.X + refreshProjectButton.Size.Width + 5, projectTextBox.Location.Y);
            this.editProjectButton.Name = "editProjectButton";
            this.editProjectButton.AutoSize = true;
            this.editProjectButton.Text = "Edit Project..";
            this.editProjectButton.TabIndex = 4;
            this.editProjectButton.Click += new System.EventHandler(this.editProjectButton_Click);
            // 
            // testCompleteRB
            // 
            this.testCompleteRB.AutoSize = true;
            this.testCompleteRB.Location = new System.Drawing.Point(16, 20);
            this.testCompleteRB.Name = "testCompleteRB";
            this.testCompleteRB.Size = new System.Drawing.Size(86, 17);
            this.testCompleteRB.TabIndex = 1;
            this.testCompleteRB.Checked = true;
            this.testCompleteRB.Text = "TestComplete";
            // 
            // testExecuteRB
            // 
            this.testExecuteRB.AutoSize = true;
            this.testExecuteRB.Location = new System.Drawing.Point(16, 44);
            this.testExecuteRB.Name = "testExecuteRB";
            this.testExecuteRB.Size = new System.Drawing.Size(81, 17);
            this.testExecuteRB.TabIndex = 2;
            this.testExecuteRB.Text = "TestExecute";
            this.testExecuteRB.CheckedChanged += new System.EventHandler(this.executorRB_CheckedChanged);
            // 
            // runWithGroupBox
            // 
            this.runWithGroupBox.Controls.Add(this.testExecuteRB);
            this.runWithGroupBox.Controls.Add(this.testCompleteRB);
            this.runWithGroupBox.Location = new System.Drawing.Point(editProjectButton.Location.X + editProjectButton.Size.Width+15, 4);
            this.runWithGroupBox.AutoSize = false;
            this.runWithGroupBox.Name = "runWithGroupBox";
            this.runWithGroupBox.Size = new System.Drawing.Size(150,70);
            this.runWithGroupBox.TabIndex = 3;
            this.runWithGroupBox.TabStop = false;
            this.runWithGroupBox.Text = "Execute With";
            // 
            // testTreeView
            // 
            this.testTreeView.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;
            this.testTreeView.Columns.AddRange(new DevExpress.XtraTreeList.Columns.TreeListColumn[] {
            this.testNameColumn,
            this.testDescriptionColumn});
            this.testTreeView.Location = new System.Drawing.Point(0, 84);
            this.testTreeView.Name = "testTreeList";
            this.testTreeView.Size = new System.Drawing.Size(500, 377);
            this.testTreeView.StateImageList = list;
            this.testTreeView.TabIndex = 4;
            this.testTreeView.Text = "testTreeList";
            this.testTreeView.MouseDown += new System.Windows.Forms.MouseEventHandler(testTreeList_MouseDown);
            this.testTreeView.GetStateImage += new GetStateImageEventHandler(testTreeList_GetStateImage);
            this.testTreeView.KeyDown += new System.Windows.Forms.KeyEventHandler(testTreeList_KeyDown);
            // 
            // testNameColumn
            // 
            this.testNameColumn.Caption = "Name";
            this.testNameColumn.FieldName = "Name";
            this.testNameColumn.Name = "testNameColumn";
            this.testNameColumn.Options = (ColumnOptions.CanMoved | ColumnOptions.CanSorted | ColumnOptions.CanFocused);
            this.testNameColumn.VisibleIndex = 0;
            // 
            // testDescriptionColumn
            // 
            this.testDescriptionColumn.Caption = "Description";
            this.testDescriptionColumn.FieldName = "Description";
            this.testDescriptionColumn.Name = "testDescriptionColumn";
            this.testDescriptionColumn.Options = (ColumnOptions.CanMoved | ColumnOptions.CanSorted | ColumnOptions.CanFocused);
            this.testDescriptionColumn.VisibleIndex = 1;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(5F, 13F);
            this.ClientSize = new System.Drawing.Size(500, 450);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.testTreeView);
            this.Name = "Form1";
            this.Text = "Form1";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.testTreeView)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

		}

        /// <summary>
        /// Starts in the folder of the current project when that file exists. The chosen file goes
        /// through UpdateConfig first. The text box, change notice and tree are updated only if its
        /// configuration could be read; otherwise the error is shown and the test keeps its old
        /// path and configuration.
        /// </summary>
        private void selectProjectButton_Click(object sender, System.EventArgs e)
        {
            using (OpenFileDialog openDialog = new OpenFileDialog())
            {
                if ( File.Exists(CurrentEditingTest.TestCompleteProjectFile) )
                    openDialog.InitialDirectory = Path.GetDirectoryName(CurrentEditingTest.TestCompleteProjectFile);

                openDialog.Filter = TestCompleteConsts.TestCompleteProjectFilter;
                openDialog.FilterIndex = 0 ;
                openDialog.RestoreDirectory = true ;
                openDialog.ValidateNames = true ;

                if (openDialog.ShowDialog() == DialogResult.OK )
                {
                    string errorText = "";
                    if ( CurrentEditingTest.UpdateConfig(openDialog.FileName, ref errorText) )
                    {
                        projectTextBox.Text = openDialog.FileName;
                        HandleChange();
                        FillTestTreeView();
                    }
                    else
                    {
                        MessageBox.Show(string.Format("Error: {0}", errorText));
                    }
                }
            }
        }

        /// <summary>
        /// Re-reads the current project's configuration, then signals the change and rebuilds the
        /// tree; on failure only a message is shown.
        /// </summary>
        private void refreshProjectButton_Click(object sender, System.EventArgs e)
        {
            string errorText = "";
            if (CurrentEditingTest.UpdateConfig(ref errorText))
            {
                HandleChange();
                FillTestTreeView();
            }
            else
            {
                MessageBox.Show(string.Format("Error: {0}", errorText));
            }
        }

        /// <summary>
        /// Chooses the checkbox image for each node. A disabled item shows unchecked. An enabled
        /// node with children shows grayed if any descendant at any depth is disabled, and checked
        /// otherwise. An enabled leaf shows checked.
        /// </summary>
        private void testTreeList_GetStateImage(object sender, GetStateImageEventArgs e)
        {
            TestsConfigurationItem configItem = GetConfigItem(e.Node);
            if (configItem.Enabled)
            {
                if (e.Node.Nodes.Count > 0)
                {
                    bool hasGrayedNode = HasChildNodeWithStatus(e.Node, false);
                    if (hasGrayedNode)
                        e.NodeImageIndex = grayedImageIndex;
                    else
                        e.NodeImageIndex = checkedImageIndex;
                }
                else
                    e.NodeImageIndex = checkedImageIndex;
            }
            else
                e.NodeImageIndex = uncheckedImageIndex;
        }

        private void testTreeList_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Space toggles the focused node using the same rule as clicking its checkbox; with no
            // focused node (an empty tree) it does nothing.
            if (e.KeyData == Keys.Space && testTreeView.FocusedNode != null)
            {
                testTreeView.BeginUpdate();
                try
                {
                    // The focused item's current Enabled value decides the new state, which
                    // SetNodeActive pushes to the whole subtree. HandleChange runs once, after the
                    // tree update is closed.
                    SetNodeActive(testTreeView.FocusedNode, !GetConfigItem(testTreeView.FocusedNode).Enabled);
                }
                finally
                {
                    testTreeView.EndUpdate();
                }
                
                HandleChange();
            }
        }

        /// <summary>
        /// Only a left click on a node's state image toggles it. The new state is the inverse of
        /// the clicked item's Enabled value and applies to its subtree, as the Space key does.
        /// </summary>
        private void testTreeList_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                TreeListHitInfo hitInfo = testTreeView.GetHitInfo(new System.Drawing.Point(e.X, e.Y));
                if (hitInfo.HitInfoType == HitInfoType.StateImage)
                {
                    testTreeView.BeginUpdate();
                    try
                    {
                        SetNodeActive(hitInfo.Node, !GetConfigItem(hitInfo.Node).Enabled);
                    }
                    finally
                    {
                        testTreeView.EndUpdate();
                    }

                    HandleChange();
                }
            }
        }

        /// <summary>
        /// Opens the project in TestComplete itself, whichever client the test is set to use, and
        /// brings its main window forward. Nothing happens if the project file is missing or the
        /// connector cannot initialize.
        /// </summary>
        private void editProjectButton_Click(object sender, System.EventArgs e)
        {
            if (File.Exists(CurrentEditingTest.TestCompleteProjectFile))
            {
                using (TestCompleteConnector tcConnector = new TestCompleteConnector(TCClientApp.TestComplete))
                {
                    if (tcConnector.Initialized)
                    {
                        tcConnector.NeedCallQuit = false;
                        tcConnector.ProjectSuiteManager.Open(CurrentEditingTest.TestCompleteProjectFile);
                        tcConnector.BaseManager.RunMode = TaqRunMode.qmNormal;

                        IaqUIShell shell = tcConnector.BaseManager.get_ManagersByString("{04FA5B4B-ED49-4678-A7CF-975F64D76058}") as IaqUIShell;

                        // If the product was hidden, it is made visible and the code polls every
                        // 500 ms until the shell's main window is visible. It then waits another
                        // second, brings the window to the foreground and maximizes it. If the
                        // product was already visible, it only switches to that window.
                        if (!tcConnector.ComManager.Visible)
                        {
                            tcConnector.ComManager.Visible = true;
                            if ((shell != null) && (shell.MainWindowHandle != 0))
                            {
                                if (!IsWindowVisible(shell.MainWindowHandle))
                                {
                                    while (!IsWindowVisible(shell.MainWindowHandle))
                                        System.Threading.Thread.Sleep(500);
                                }
                                System.Threading.Thread.Sleep(1000);
                                SetForegroundWindow(shell.MainWindowHandle);
                            }
                            // 3 is the Win32 SW_MAXIMIZE show command.
                            if (shell != null)
                                ShowWindowAsync(shell.MainWindowHandle, 3);
                        }
                        else if (shell != null)
                            SwitchToThisWindow(shell.MainWindowHandle, false);

                        // The shell was obtained here as a COM object, so its reference is
                        // released explicitly.
                        if (shell != null)
                        {
                            Marshal.ReleaseComObject(shell);
                            shell = null;
                        }
                    }
                    
                }
            }
        }

        /// <summary>
        /// testExecuteRB's event covers both buttons, since either choice changes its state. The
        /// selected client is written into the test and decides which product UpdateConfig connects
        /// to next time.
        /// </summary>
        private void executorRB_CheckedChanged(object sender, System.EventArgs e)
        {
            if (testCompleteRB.Checked)
                CurrentEditingTest.ClientApp = TCClientApp.TestComplete;
            else
                CurrentEditingTest.ClientApp = TCClientApp.TestExecute;

            HandleChange();
        }
	}
}
