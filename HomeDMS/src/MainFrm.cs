/*
 * Keeps a document archive as a zip file with the .dms extension, and edits it through an
 * extracted working copy in a "wrk" folder beside the executable. New copies a template database
 * into that folder, and Open empties the folder and extracts the chosen archive into it. Save and
 * Save As zip the folder back to the current file name. Database access goes through one DBHelper
 * field, which is disposed and recreated around work on the files. The category tree is rebuilt
 * from that helper after Open, and on start-up when a working copy is left over.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DataLayer;
using Ionic.Zip;

namespace HomeDMS
{
    /// <summary>
    /// Main window. Works on an extracted copy of the archive in the "wrk" folder beside the
    /// executable, and zips that folder back into a .dms file on save.
    /// </summary>
    public class MainFrm : Form
    {
        private System.Windows.Forms.MenuStrip mainMenu;
        private System.Windows.Forms.SplitContainer mainContainer;
        private System.Windows.Forms.ToolStripMenuItem fileMnuItem;
        private System.Windows.Forms.ToolStripMenuItem newFileMnuItem;
        private System.Windows.Forms.ToolStripMenuItem openFileMnuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem exitMnuItem;
        private System.Windows.Forms.OpenFileDialog openFileDialog;
        private System.Windows.Forms.ContextMenuStrip mnuContent;
        private System.Windows.Forms.SaveFileDialog saveFileDialog;
        private System.Windows.Forms.TreeView contentTree;
        private System.Windows.Forms.ImageList contentImagesList;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem saveFileMnuItem;
        private System.Windows.Forms.ToolStripMenuItem saveFileAsMnuItem;
        private System.Windows.Forms.ToolStripMenuItem docMnuItem;
        public System.Windows.Forms.ToolStripMenuItem newCatMnuItem;
        private System.Windows.Forms.ToolStripMenuItem newDocMnuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripMenuItem newCntMnuItem;
        private System.Windows.Forms.ToolStripMenuItem renameCntMnuItem;
        private System.Windows.Forms.ToolStripMenuItem deleteToolStripMenuItem;

        /// <summary>
        /// Null until a new, opened or leftover working copy is loaded; createHelper replaces it.
        /// </summary>
        DBHelper _dbhelper;
        /// <summary>
        /// Full path of the .dms file that Save writes to; null for a new archive until Save or
        /// Save As sets it.
        /// </summary>
        String _openFileName;
        /// <summary>
        /// Paths below are built by joining this object's string form, which is the path it was
        /// created with, to a backslash and a file name.
        /// </summary>
        DirectoryInfo _workingDir;
        /// <summary>
        /// Folder of the running executable, where the DMSDB.mdb template is read from.
        /// </summary>
        DirectoryInfo _appDir;

        #region Dispose
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components holds only what InitializeComponent built with it, the context menu and
            // the image list; the database helper is released in MainFrm_FormClosed instead.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region InitializeComponent
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainFrm));
            this.mainMenu = new System.Windows.Forms.MenuStrip();
            this.fileMnuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.newFileMnuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openFileMnuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.saveFileMnuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveFileAsMnuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.exitMnuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.docMnuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.newCatMnuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.newDocMnuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.mainContainer = new System.Windows.Forms.SplitContainer();
            this.contentTree = new System.Windows.Forms.TreeView();
            this.mnuContent = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.newCntMnuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.renameCntMnuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contentImagesList = new System.Windows.Forms.ImageList(this.components);
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.mainMenu.SuspendLayout();
            this.mainContainer.Panel1.SuspendLayout();
            this.mainContainer.SuspendLayout();
            this.mnuContent.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainMenu
            // 
            this.mainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileMnuItem,
            this.docMnuItem});
            this.mainMenu.Location = new System.Drawing.Point(0, 0);
            this.mainMenu.Name = "mainMenu";
            this.mainMenu.Size = new System.Drawing.Size(804, 24);
            this.mainMenu.TabIndex = 1;
            this.mainMenu.Text = "menuStrip1";
            // 
            // fileMnuItem
            // 
            this.fileMnuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.newFileMnuItem,
            this.openFileMnuItem,
            this.toolStripSeparator2,
            this.saveFileMnuItem,
            this.saveFileAsMnuItem,
            this.toolStripSeparator1,
            this.exitMnuItem});
            this.fileMnuItem.Name = "fileMnuItem";
            this.fileMnuItem.Size = new System.Drawing.Size(35, 20);
            this.fileMnuItem.Text = "&File";
            // 
            // newFileMnuItem
            // 
            this.newFileMnuItem.Name = "newFileMnuItem";
            this.newFileMnuItem.Size = new System.Drawing.Size(113, 22);
            this.newFileMnuItem.Text = "&New";
            this.newFileMnuItem.Click += new System.EventHandler(this.newFileMnuItem_Click);
            // 
            // openFileMnuItem
            // 
            this.openFileMnuItem.Name = "openFileMnuItem";
            this.openFileMnuItem.Size = new System.Drawing.Size(113, 22);
            this.openFileMnuItem.Text = "&Open";
            this.openFileMnuItem.Click += new System.EventHandler(this.openFileMnuItem_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(110, 6);
            // 
            // saveFileMnuItem
            // 
            this.saveFileMnuItem.Name = "saveFileMnuItem";
            this.saveFileMnuItem.Size = new System.Drawing.Size(113, 22);
            this.saveFileMnuItem.Text = "&Save";
            this.saveFileMnuItem.Click += new System.EventHandler(this.saveFileMnuItem_Click);
            // 
            // saveFileAsMnuItem
            // 
            this.saveFileAsMnuItem.Name = "saveFileAsMnuItem";
            this.saveFileAsMnuItem.Size = new System.Drawing.Size(152, 22);
            this.saveFileAsMnuItem.Text = "Save &As";
            this.saveFileAsMnuItem.Click += new System.EventHandler(this.saveFileAsMnuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(110, 6);
            // 
            // exitMnuItem
            // 
            this.exitMnuItem.Name = "exitMnuItem";
            this.exitMnuItem.Size = new System.Drawing.Size(113, 22);
            this.exitMnuItem.Text = "&Exit";
            this.exitMnuItem.Click += new System.EventHandler(this.exitMnuItem_Click);
            // 
            // docMnuItem
            // 
            this.docMnuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.newCatMnuItem,
            this.newDocMnuItem,
            this.toolStripSeparator3});
            this.docMnuItem.Name = "docMnuItem";
            this.docMnuItem.Size = new System.Drawing.Size(67, 20);
            this.docMnuItem.Text = "&Document";
            // 
            // newCatMnuItem
            // 
            this.newCatMnuItem.Name = "newCatMnuItem";
            this.newCatMnuItem.Size = new System.Drawing.Size(146, 22);
            this.newCatMnuItem.Text = "New &Category";
            this.newCatMnuItem.Click += new System.EventHandler(this.newCatMnuItem_Click);
            // 
            // newDocMnuItem
            // 
            this.newDocMnuItem.Name = "newDocMnuItem";
            this.newDocMnuItem.Size = new System.Drawing.Size(152, 22);
            this.newDocMnuItem.Text = "New &Document";
            this.newDocMnuItem.Click += new System.EventHandler(this.newDocMnuItem_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(143, 6);
            // 
            // mainContainer
            // 
            this.mainContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainContainer.Location = new System.Drawing.Point(0, 24);
            this.mainContainer.Name = "mainContainer";
            // 
            // mainContainer.Panel1
            // 
            this.mainContainer.Panel1.Controls.Add(this.contentTree);
            this.mainContainer.Size = new System.Drawing.Size(804, 367);
            this.mainContainer.SplitterDistance = 161;
            this.mainContainer.TabIndex = 2;
            // 
            // contentTree
            // 
            this.contentTree.ContextMenuStrip = this.mnuContent;
            this.contentTree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.contentTree.ImageIndex = 0;
            this.contentTree.ImageList = this.contentImagesList;
            this.contentTree.Location = new System.Drawing.Point(0, 0);
            this.contentTree.Name = "contentTree";
            this.contentTree.SelectedImageIndex = 0;
            this.contentTree.Size = new System.Drawing.Size(161, 367);
            this.contentTree.TabIndex = 0;
            // 
            // mnuContent
            // 
            this.mnuContent.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.newCntMnuItem,
            this.renameCntMnuItem,
            this.deleteToolStripMenuItem});
            this.mnuContent.Name = "mnuContent";
            this.mnuContent.ShowImageMargin = false;
            this.mnuContent.Size = new System.Drawing.Size(89, 70);
            // 
            // newCntMnuItem
            // 
            this.newCntMnuItem.Name = "newCntMnuItem";
            this.newCntMnuItem.Size = new System.Drawing.Size(88, 22);
            this.newCntMnuItem.Text = "New";
            // 
            // renameCntMnuItem
            // 
            this.renameCntMnuItem.Name = "renameCntMnuItem";
            this.renameCntMnuItem.Size = new System.Drawing.Size(88, 22);
            this.renameCntMnuItem.Text = "Rename";
            // 
            // deleteToolStripMenuItem
            // 
            this.deleteToolStripMenuItem.Name = "deleteToolStripMenuItem";
            this.deleteToolStripMenuItem.Size = new System.Drawing.Size(88, 22);
            this.deleteToolStripMenuItem.Text = "Delete";
            // 
            // contentImagesList
            // 
            this.contentImagesList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("contentImagesList.ImageStream")));
            this.contentImagesList.TransparentColor = System.Drawing.Color.Transparent;
            this.contentImagesList.Images.SetKeyName(0, "OPENFOLD.ICO");
            this.contentImagesList.Images.SetKeyName(1, "CLSDFOLD.ICO");
            // 
            // saveFileDialog
            // 
            this.saveFileDialog.Filter = "DMS Files|*.dms";
            // 
            // MainFrm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(804, 391);
            this.Controls.Add(this.mainContainer);
            this.Controls.Add(this.mainMenu);
            this.Name = "MainFrm";
            this.Text = "Document managment";
            this.Load += new System.EventHandler(this.MainFrm_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainFrm_FormClosed);
            this.mainMenu.ResumeLayout(false);
            this.mainMenu.PerformLayout();
            this.mainContainer.Panel1.ResumeLayout(false);
            this.mainContainer.ResumeLayout(false);
            this.mnuContent.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// Passed to the context menu and image list so that Dispose releases them with the form.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public MainFrm()
        {
            // The constructor only works out paths; it creates no folder and opens no database,
            // which MainFrm_Load does.
            InitializeComponent();
            
            FileInfo info = new FileInfo(Application.ExecutablePath);
            _appDir = new DirectoryInfo(info.DirectoryName);
            // Holds wrkdb.mdb, the working database that every open, new and save goes through.
            _workingDir = new DirectoryInfo(info.DirectoryName + "\\wrk");

        }

        private void exitMnuItem_Click(object sender, EventArgs e)
        {
            // Application.Exit closes open forms, so MainFrm_FormClosed still runs and releases
            // the helper.
            Application.Exit();
        }


        private void newFileMnuItem_Click(object sender, EventArgs e)
        {
            // GetFiles below throws on a missing folder, so the folder is made to exist first.
            createWorkDirectory();
            
            // The folder must be empty before the copy, because CopyTo without overwrite throws if
            // wrkdb.mdb already exists.
            if (_workingDir.GetFiles().Length > 0)
            {
                // clearWorkDirectory also disposes the current helper before deleting, so the old
                // wrkdb.mdb is not in use.
                clearWorkDirectory();
            }
            // DMSDB.mdb beside the executable is the empty template every new archive starts from.
            FileInfo dbFile = new FileInfo(_appDir + @"\DMSDB.mdb");
            // Example: with the executable in C:\App, this copies C:\App\DMSDB.mdb to
            // C:\App\wrk\wrkdb.mdb.
            dbFile.CopyTo(_workingDir + "\\wrkdb.mdb");
            createHelper(_workingDir + "\\wrkdb.mdb");
            // A new archive has no file yet, so the next Save asks for a name.
            _openFileName = null;

            // The tree is emptied because the fresh template database has no categories added yet.
            if (contentTree.Nodes.Count > 0)
            {
                contentTree.Nodes.Clear();
            }
        }

        private void openFileMnuItem_Click(object sender, EventArgs e)
        {
            // The folder must exist for the clear and the extraction that follow.
            createWorkDirectory();
            openFileDialog.Filter = "DMS Files|*.dms";
            DialogResult result = openFileDialog.ShowDialog();
            // Cancelling leaves the current file name, helper and tree unchanged.
            if (result == DialogResult.OK)
            {


                // Remembered at once so that a later Save writes back to the same archive.
                _openFileName = openFileDialog.FileName;
                // Cleared before extracting so that files from the previous archive do not mix
                // with the new one.
                clearWorkDirectory();


                // With DotNetZip, a ZipFile built from an existing file reads that archive; the
                // using block closes it before the extracted database is opened.
                using (ZipFile zip = new ZipFile(openFileDialog.FileName))
                {
                    zip.ExtractAll(_workingDir.FullName);
                }

                // Expects wrkdb.mdb at the archive root, where saveToFile puts it.
                createHelper(_workingDir + "\\wrkdb.mdb");

                // Runs only after createHelper, because it reads categories through the new
                // helper.
                createCategoryTree();

            }
        }

        private void createWorkDirectory()
        {
            if (!_workingDir.Exists)
            {
                _workingDir.Create();
                // Refresh updates the Exists value cached on this DirectoryInfo, so later checks
                // see the new folder.
                _workingDir.Refresh();
            }
        }

        private void clearWorkDirectory()
        {
            // The helper is released before its files are deleted.
            if (_dbhelper != null)
            {
                _dbhelper.Dispose();
            }
            // Only files at the top of the folder are deleted; subfolders stay.
            foreach (var fileInfo in _workingDir.GetFiles())
            {
                fileInfo.Delete();
            }
        }


        /// <summary>
        /// Create db helper for work
        /// </summary>
        /// <param name="fileName">File name. Fill path</param>
        private void createHelper(string fileName)
        {
            // Only one helper is kept at a time, so the previous one is released before it is
            // replaced.
            if (_dbhelper != null)
            {
                _dbhelper.Dispose();
            }
            _dbhelper = new DBHelper(fileName);
        }


        /// <summary>
        /// This function destroy db connection.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainFrm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Only the helper is released; the working folder stays and is reopened by
            // MainFrm_Load on the next start.
            if (_dbhelper != null)
            {
                _dbhelper.Dispose();
            }
        }

        private void saveFileMnuItem_Click(object sender, EventArgs e)
        {
            // The first save of a new archive asks for a name. Cancelling saves nothing and keeps
            // the name empty.
            if (String.IsNullOrEmpty(_openFileName))
            {
                // The dialog's filter, set in InitializeComponent, lists only .dms files.
                DialogResult result = saveFileDialog.ShowDialog();
                if (result == DialogResult.OK)
                {
                    _openFileName = saveFileDialog.FileName;
                }
                else
                {
                    return;
                }
            }
            // The helper is released before zipping and recreated on the same working copy
            // afterwards, so the database file is not in use while it is archived. With no
            // archive created or opened there is no helper, and saveToFile says so.
            if (_dbhelper != null)
            {
                _dbhelper.Dispose();
            }
            saveToFile(_openFileName);
            if (_dbhelper != null)
            {
                createHelper(_workingDir + "\\wrkdb.mdb");
            }

        }

        /// <summary>
        /// Zips the whole working folder into fileName, or shows an error and writes nothing when
        /// the folder is missing or empty.
        /// </summary>
        private void saveToFile(string fileName)
        {
            // With DotNetZip, this loads the archive if the file exists and starts an empty one
            // otherwise; UpdateDirectory then adds or replaces entries for the folder's files.
            using (ZipFile zip = new ZipFile(fileName))
            {
                if (_workingDir.Exists && _workingDir.GetFiles().Length > 0)
                {
                    // An empty archive path puts the files at the root, matching the path the open
                    // handler reads.
                    zip.UpdateDirectory(_workingDir.FullName, string.Empty);
                    zip.Save();
                }
                else
                {
                    // No Save is called on this branch, so no archive file is written.
                    MessageBox.Show("No things to save!\nWorking directory is empty or not exists.\nCreate new file.", "Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void newCatMnuItem_Click(object sender, EventArgs e)
        {
            // Without a helper there is no database to insert into, so nothing is added.
            if (_dbhelper == null)
            {
                MessageBox.Show("No file is open!\nCreate new file or open one.", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            string catName = InputForm.ShowInput("Enter category name", "Question");
            // A null or empty name, as on cancel, adds nothing.
            if (!String.IsNullOrEmpty(catName))
            {
                // The category is written to the database first; the new node is added at the
                // root, without reloading the whole tree.
                _dbhelper.InsertNewCategory(catName);
                // Image 1 (closed folder) is shown normally, image 0 (open folder) when selected.
                TreeNode node = new TreeNode(catName, 1, 0);
                contentTree.Nodes.Add(node);
            }
        }

        private void MainFrm_Load(object sender, EventArgs e)
        {
            if (!_workingDir.Exists)
            {
                // The folder is created on first run so that GetFiles below does not throw.
                createWorkDirectory();
            }

            // A working copy left from the last session is reopened, so edits not yet saved to a
            // .dms file carry over.
            if (_workingDir.GetFiles().Length > 0)
            {
                // Any leftover files are taken to include wrkdb.mdb, the file the helper is opened
                // on.
                createHelper(_workingDir + "\\wrkdb.mdb");
                createCategoryTree();
            }
        }

        private void createCategoryTree()
        {
            // Needs a non-null helper; both callers run createHelper just before this.
            IList<Category> categories = _dbhelper.GetCategories();
            // Cleared first so that reloading does not duplicate nodes.
            contentTree.Nodes.Clear();
            foreach (var category in categories)
            {
                // Same image pair as a category added by hand, so loaded and new nodes look alike.
                TreeNode node = new TreeNode(category.Name, 1, 0);
                contentTree.Nodes.Add(node);
            }
        }

        private void saveFileAsMnuItem_Click(object sender, EventArgs e)
        {
            // Always asks for a name, even when one is already set; cancelling keeps the old name
            // and saves nothing.
            DialogResult result = saveFileDialog.ShowDialog();
            if (result == DialogResult.OK)
            {
                _openFileName = saveFileDialog.FileName;
                // Same release, zip and recreate steps as Save, so the database file is not in use
                // while it is archived.
                if (_dbhelper != null)
                {
                    _dbhelper.Dispose();
                }
                saveToFile(_openFileName);
                if (_dbhelper != null)
                {
                    createHelper(_workingDir + "\\wrkdb.mdb");
                }
            }

        }

        private void newDocMnuItem_Click(object sender, EventArgs e)
        {
            // Each click adds another panel; the existing ones stay in Panel2.
            DocumentControl control = new DocumentControl();
            control.DBHelper = _dbhelper;
            // With no Dock or Location set, each new control is placed at the top left of Panel2.
            mainContainer.Panel2.Controls.Add(control);
        }


    }
}
