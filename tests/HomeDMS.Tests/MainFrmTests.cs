/*
 * Drives MainFrm from code on the UI thread. Start builds a form, points its private _appDir and
 * _workingDir fields at the test output folder through reflection and shows it; menu items are
 * clicked with PerformClick. A modal dialog blocks the click that opens it, so Answer must be
 * queued before that click: a WinForms timer then finds the open modal form and answers it from
 * inside the dialog's message loop. The constructor deletes the working folder and the archive
 * file, so each test starts without either, while forms started within one test share the working
 * folder, which lets a later form see what an earlier one left there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DataLayer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HomeDMS.Tests
{
    /// <summary>
    /// Drives MainFrm through its menus; every dialog is answered by the test.
    /// </summary>
    public class MainFrmTests : IDisposable
    {
        // Under dotnet test the executable is the SDK's test host, so each form's folders are
        // pointed at the test output, where the build puts DMSDB.mdb.
        static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        static readonly string WorkDir = Path.Combine(AppDir, "wrk");
        static readonly string Archive = Path.Combine(AppDir, "a.dms");
        readonly List<MainFrm> _forms = new List<MainFrm>();

        public MainFrmTests()
        {
            // Removing the working folder matters because a new form reopens the working copy it
            // finds there, as the first test checks.
            if (Directory.Exists(WorkDir)) Directory.Delete(WorkDir, true);
            File.Delete(Archive);
        }

        public void Dispose()
        {
            _forms.ForEach(form => form.Close());
        }

        MainFrm Start()
        {
            MainFrm form = new MainFrm();
            // The fields are set between the constructor and Show, so whatever the form does with
            // these folders once shown uses the test paths.
            typeof(MainFrm).GetField("_appDir", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, new DirectoryInfo(AppDir));
            typeof(MainFrm).GetField("_workingDir", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, new DirectoryInfo(WorkDir));
            form.Show();
            _forms.Add(form);
            return form;
        }

        static T Get<T>(MainFrm form, string field)
        {
            // Both visibility flags let this find designer fields whether public or private; a
            // misspelled name gives a null field and so a NullReferenceException.
            return (T)typeof(MainFrm).GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(form);
        }

        static void Click(MainFrm form, string menuItem)
        {
            Get<ToolStripMenuItem>(form, menuItem).PerformClick();
        }

        static string[] Tree(MainFrm form)
        {
            // Only top-level nodes are read; the tests compare category names, which appear at
            // that level.
            return Get<TreeView>(form, "contentTree").Nodes.Cast<TreeNode>().Select(node => node.Text).ToArray();
        }

        /// <summary>
        /// Answers the next modal dialog once it is open.
        /// </summary>
        static void Answer(Action<Form> answer)
        {
            // A Windows Forms timer ticks on the UI thread, and the modal dialog's own message
            // loop keeps pumping those ticks while the click that opened it is blocked; each tick
            // checks every 20 ms until a dialog is open.
            Timer timer = new Timer { Interval = 20 };
            timer.Tick += (sender, e) =>
            {
                // Disposing the timer before answering means one Answer handles exactly one
                // dialog, so two dialogs in a row need two Answer calls.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal);
                if (dialog != null)
                {
                    timer.Dispose();
                    answer(dialog);
                }
            };
            timer.Start();
        }

        static void AddCategory(MainFrm form, string name)
        {
            Answer(dialog =>
            {
                // Single requires the category dialog to hold exactly one TextBox and throws
                // otherwise.
                dialog.Controls.OfType<TextBox>().Single().Text = name;
                dialog.AcceptButton.PerformClick();
            });
            Click(form, "newCatMnuItem");
        }

        /// <summary>
        /// Clicks a menu item whose file dialog is answered with the file name.
        /// </summary>
        static void ChooseFile(MainFrm form, string menuItem, string dialogField, string fileName)
        {
            // FileName is preset on the form's own dialog object, so accepting the dialog
            // unchanged picks this file.
            Get<FileDialog>(form, dialogField).FileName = fileName;
            Answer(dialog => dialog.AcceptButton.PerformClick());
            Click(form, menuItem);
        }

        MainFrm NewArchive(params string[] categories)
        {
            MainFrm form = Start();
            Click(form, "newFileMnuItem");
            foreach (string category in categories)
            {
                AddCategory(form, category);
            }
            return form;
        }

        [Fact]
        public void StartShowsTheMenusAndReopensTheWorkingCopyLeftByTheLastRun()
        {
            MainFrm first = Start();
            Assert.Equal("Document managment", first.Text);
            Assert.Equal(new[] { "&File", "&Document" }, Get<MenuStrip>(first, "mainMenu").Items.Cast<ToolStripItem>().Select(item => item.Text));
            Assert.Empty(Tree(first));
            Click(first, "newFileMnuItem");
            AddCategory(first, "Bills");
            first.Close();

            Assert.Equal(new[] { "Bills" }, Tree(Start()));
        }

        [Fact]
        public void NewStartsAnEmptyArchive()
        {
            MainFrm form = NewArchive("Bills");
            Click(form, "newFileMnuItem");
            Assert.Empty(Tree(form));
            form.Close();
            Assert.Empty(Tree(Start()));
        }

        [Fact]
        public void NewCategoryIsStoredAndShown()
        {
            MainFrm form = NewArchive("Bills", "Letters");
            Assert.Equal(new[] { "Bills", "Letters" }, Tree(form));
            Assert.Equal(new[] { "Bills", "Letters" }, Get<DBHelper>(form, "_dbhelper").GetCategories().Select(category => category.Name));
        }

        [Fact]
        public void EmptyOrCancelledCategoryNameAddsNothing()
        {
            // An empty name is accepted in the dialog and then a second attempt is cancelled;
            // neither may reach the tree or the database.
            MainFrm form = NewArchive("");
            Answer(dialog => dialog.CancelButton.PerformClick());
            Click(form, "newCatMnuItem");
            Assert.Empty(Tree(form));
            Assert.Empty(Get<DBHelper>(form, "_dbhelper").GetCategories());
        }

        [Fact]
        public void SaveAsThenOpenRestoresTheCategories()
        {
            MainFrm form = NewArchive("Bills", "Letters");
            ChooseFile(form, "saveFileAsMnuItem", "saveFileDialog", Archive);
            Click(form, "newFileMnuItem");

            ChooseFile(form, "openFileMnuItem", "openFileDialog", Archive);
            Assert.Equal(new[] { "Bills", "Letters" }, Tree(form));
        }

        [Fact]
        public void SaveAsksForANameOnceAndSavesAgainOverTheArchive()
        {
            MainFrm form = NewArchive("Bills");
            // Cancelling the first save dialog must write no file.
            Answer(dialog => dialog.CancelButton.PerformClick());
            Click(form, "saveFileMnuItem");
            Assert.False(File.Exists(Archive));

            ChooseFile(form, "saveFileMnuItem", "saveFileDialog", Archive);
            AddCategory(form, "Letters");
            // No Answer is queued for this Save, so if it opened the dialog again the click would
            // block; it must write over the chosen archive directly.
            Click(form, "saveFileMnuItem");
            Click(form, "newFileMnuItem");

            ChooseFile(form, "openFileMnuItem", "openFileDialog", Archive);
            Assert.Equal(new[] { "Bills", "Letters" }, Tree(form));

            // After New, Save asks again instead of writing the empty archive over the opened one.
            Click(form, "newFileMnuItem");
            // The cancelled Save must leave the archive as it was, which the reopen below checks
            // by finding both categories.
            Answer(dialog => dialog.CancelButton.PerformClick());
            Click(form, "saveFileMnuItem");
            ChooseFile(form, "openFileMnuItem", "openFileDialog", Archive);
            Assert.Equal(new[] { "Bills", "Letters" }, Tree(form));
        }

        [Fact]
        public void WithNoArchiveNewCategorySaveAndSaveAsOnlyShowAMessage()
        {
            MainFrm form = Start();
            List<string> messages = new List<string>();
            Action<Form> readMessage = message => { messages.Add(message.Text); message.Close(); };
            // Without New or Open there is no archive, so New Category shows a message, which is
            // read and closed.
            Answer(readMessage);
            Click(form, "newCatMnuItem");
            foreach (string menuItem in new[] { "saveFileMnuItem", "saveFileAsMnuItem" })
            {
                Get<FileDialog>(form, "saveFileDialog").FileName = Archive;
                // The message appears only after the save dialog is accepted, so the second Answer
                // is queued inside the first, just before the accept click that leads to it.
                Answer(dialog => { Answer(readMessage); dialog.AcceptButton.PerformClick(); });
                Click(form, menuItem);
            }
            Assert.Equal(new[] { "Error", "Error", "Error" }, messages);
            Assert.False(File.Exists(Archive));
            form.Close();
            // A new form must also find nothing to reopen, so none of the three commands wrote to
            // the working folder.
            Assert.Empty(Tree(Start()));
        }

        [Fact]
        public void NewDocumentAddsAPanelWithTheArchiveEachClick()
        {
            MainFrm form = NewArchive("Bills");
            Click(form, "newDocMnuItem");
            Click(form, "newDocMnuItem");
            // Each click adds a new DocumentControl to the right panel, and both must share the
            // form's DBHelper rather than opening the database again.
            DocumentControl[] panels = Get<SplitContainer>(form, "mainContainer").Panel2.Controls.OfType<DocumentControl>().ToArray();
            Assert.Equal(2, panels.Length);
            Assert.All(panels, panel => Assert.Same(Get<DBHelper>(form, "_dbhelper"), panel.DBHelper));
            // The first panel's only ComboBox lists the archive's categories, here just "Bills".
            Assert.Equal(new object[] { "Bills" }, panels[0].Controls.OfType<ComboBox>().Single().Items.Cast<object>());
        }

        [Fact]
        public void ExitClosesTheProgram()
        {
            MainFrm form = Start();
            // Application.Run starts the message loop and blocks until the form closes, so the
            // Exit click is sent from a timer tick once the loop runs.
            Timer timer = new Timer { Interval = 20 };
            timer.Tick += (sender, e) => { timer.Dispose(); Click(form, "exitMnuItem"); };
            timer.Start();
            Application.Run(form);
            // Run returning with the form disposed shows that Exit closed the main form and so
            // ended the loop.
            Assert.True(form.IsDisposed);
        }
    }
}
