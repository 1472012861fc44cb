/*
 * Drives a real, shown FormMain through xUnit tests and checks what its list, combo box, message
 * boxes and the files on disk show afterwards. Each test redirects the per-user config root to a
 * fresh temp folder, writes setting files, then calls Show, which reaches private controls and
 * handlers by reflection. Background work is awaited through mFinishedTasks, which rises each time
 * the list becomes enabled again, together with Pump. Pump keeps the message loop running, answers
 * every message box with a fixed DialogResult and records its title and text in mMessages.
 * Parallel runs are disabled at assembly level because environment variables and the machine-wide
 * folder are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SettingFileUtility.Tests
{
    /// <summary>
    /// メインフォームのテスト (Xvfb 上に表示した FormMain とその処理を使う)
    /// </summary>
    public class FormMainTests : IDisposable
    {
        /// <summary> テスト用フォルダー (XDG_CONFIG_HOME、ドロップ元など) </summary>
        private readonly string mTemp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        /// <summary> ユーザーの会社フォルダー </summary>
        private readonly string mUserCompany;

        /// <summary> All Users の会社フォルダー </summary>
        private readonly string mCommonCompany;

        /// <summary> All Users の会社フォルダーがテスト前からあったか </summary>
        private readonly bool mCommonCompanyExisted;

        /// <summary> 表示したメッセージボックス (タイトル: 本文) </summary>
        private readonly List<string> mMessages = new List<string>();

        /// <summary> 起動したプロセス </summary>
        private readonly List<Process> mProcesses = new List<Process>();

        /// <summary> 終わった処理 (一覧が操作可能に戻った回数) </summary>
        private int mFinishedTasks;

        /// <summary> メインフォーム </summary>
        private FormMain mForm;

        /// <summary> 設定ファイル一覧 </summary>
        private ListView mList;

        /// <summary> アプリケーション選択 </summary>
        private ComboBox mCombo;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FormMainTests()
        {
            // The polling watcher of Mono, as the README starts the program, also reports folders
            // added below the company folder.
            Environment.SetEnvironmentVariable("MONO_MANAGED_WATCHER", "1");
            // Pointing XDG_CONFIG_HOME into the temp folder makes the per-user company folder the
            // form reads resolve to mUserCompany, so user files never touch the real profile.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(mTemp, "config"));
            mUserCompany = Path.Combine(mTemp, "config", "BelvoRo");
            // The All Users company folder is not redirected and lives in the real machine-wide
            // data folder, so tests write into a location that may outlive them.
            mCommonCompany = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "BelvoRo");
            // Remembered so Dispose removes the All Users company folder only when this test
            // created it and leaves one that already existed.
            mCommonCompanyExisted = Directory.Exists(mCommonCompany);
            // Only the config root is created; the company folder below it stays absent until
            // Write or Show makes it, which the no-folder test relies on.
            Directory.CreateDirectory(Path.Combine(mTemp, "config"));
        }

        /// <summary>
        /// 破棄
        /// </summary>
        public void Dispose()
        {
            // The sleep copies started by Run have their executables in mTemp, so they are killed
            // before that folder is deleted.
            this.StopProcesses();
            // mForm stays null in tests that never call Show, such as the Retry test.
            mForm?.Close();
            Directory.Delete(mTemp, true);
            if (!mCommonCompanyExisted && Directory.Exists(mCommonCompany))
            {
                Directory.Delete(mCommonCompany, true);
            }
        }

        [Fact]
        public void J1_ListsApplicationsWithUserFolderInOrder()
        {
            // This application has a folder only under All Users, and the expected combo items
            // show that it is not listed without a user folder.
            this.Write(mCommonCompany, "eDocFinder", "eDocFinderLicense.db", "x");

            this.Show("eDocViewer", "eDocArrangement2");

            // The names are passed in reverse order, so the expected items show the combo sorts
            // them rather than keeping disk or argument order.
            Assert.Equal(
                new[] { "eDocArrangement2", "eDocViewer" },
                mCombo.Items.Cast<string>().ToArray());
            Assert.Equal(0, mCombo.SelectedIndex);
            Assert.True(mList.AllowDrop);
        }

        [Fact]
        public void J1_NoFolderListsNothingAndRefusesDrops()
        {
            this.Show();

            Assert.Empty(mCombo.Items);
            Assert.False(mList.AllowDrop);
            Assert.Empty(mList.Items);
        }

        /// <summary>
        /// The All Users folder gets only an optional file and the user folder only one required
        /// file, so the rows show which missing files are still listed.
        /// </summary>
        [Fact]
        public void J2_ListsRequiredFilesAndExistingOptionalOnes()
        {
            var userFile = this.Write(mUserCompany, "eDocArrangement2", "eDocArrangement2.db", "abc");
            var optionalFile = this.Write(mCommonCompany, "eDocArrangement2", "eDocArrangement2Schedule.db", "1234");
            this.Show("eDocArrangement2", "eDocViewer");

            var user = Environment.UserName;
            // Each row is owner, file name, modified time and size in bytes, with "-" for both on
            // a missing file; "abc" gives 3 and "1234" gives 4, and the All Users Schedule row
            // appears only because that file exists.
            Assert.Equal(
                new[]
                {
                    "All Users|eDocArrangement2Common.db|-|-",
                    $"All Users|eDocArrangement2Schedule.db|{this.Time(optionalFile)}|4",
                    $"{user}|eDocArrangement2.db|{this.Time(userFile)}|3",
                    $"{user}|eDocArrangement2Schedule.db|-|-",
                    $"{user}|eDocArrangement2Plugin.db|-|-",
                    $"{user}|eDocArrangement2Info.db|-|-",
                },
                this.Rows());

            // Index 1 is the second name in sorted order, and changing the selection replaces
            // every row with that application's files.
            mCombo.SelectedIndex = 1;

            Assert.Equal(
                new[] { $"{user}|eDocViewer.ini|-|-", $"{user}|eDocViewerPlugin.ini|-|-" },
                this.Rows());
        }

        [Fact]
        public void J3_FollowsFilesAndApplicationFoldersOnDisk()
        {
            this.Show("eDocViewer");

            // The file is written after the form is shown, so only a change notification can put
            // the new size 5 into the first row.
            var file = this.Write(mUserCompany, "eDocViewer", "eDocViewer.ini", "12345");
            Assert.True(this.Pump(() => this.Rows()[0].EndsWith("|5"), DialogResult.OK));
            Assert.Equal($"{Environment.UserName}|eDocViewer.ini|{this.Time(file)}|5", this.Rows()[0]);

            // A new folder sorts before the existing name, so it lands at index 0 while the
            // selected item must stay the same application rather than the same index.
            Directory.CreateDirectory(Path.Combine(mUserCompany, "eDocFinder"));
            Assert.True(this.Pump(() => mCombo.Items.Count == 2, DialogResult.OK));
            Assert.Equal("eDocFinder", mCombo.Items[0]);
            Assert.Equal("eDocViewer", mCombo.SelectedItem);
        }

        [Fact]
        public void J4_DropCopiesMatchingFileOverEveryTargetAndNamesOthers()
        {
            var allUsersTarget = this.Write(mCommonCompany, "eDocArrangement2", "eDocArrangement2.db", "old");
            var userTarget = this.Write(mUserCompany, "eDocArrangement2", "eDocArrangement2.db", "old");
            this.Show("eDocArrangement2");
            // The dropped name differs from the target only in letter case, and it is still
            // copied, so matching ignores case.
            var source = this.Write(mTemp, "drop", "EDOCARRANGEMENT2.DB", "new");
            // These six paths are never created; only their names reach the message, which lists
            // five and then "...".
            var others = Enumerable.Range(1, 6).Select(i => Path.Combine(mTemp, $"other{i}.txt"));

            // Yes answers both boxes: the notice about foreign files and the question about
            // overwriting the file in both owners' folders.
            this.Drop(DialogResult.Yes, new[] { source }.Concat(others).ToArray());

            Assert.Equal(
                "確認: other1.txt, other2.txt, other3.txt, other4.txt, other5.txt, ... は eDocArrangement2 の設定ファイルではありません。",
                mMessages[0]);
            Assert.Contains("両方の eDocArrangement2.db を上書きしますか？", mMessages[1]);
            Assert.Equal(2, mMessages.Count);
            Assert.Equal("new", File.ReadAllText(allUsersTarget));
            Assert.Equal("new", File.ReadAllText(userTarget));
        }

        [Fact]
        public void J4_DropKeepsFilesOnNoWhileRunningAndReportsFailedCopy()
        {
            var target = this.Write(mUserCompany, "eDocArrangement2", "eDocArrangement2.db", "old");
            this.Show("eDocArrangement2");
            var source = this.Write(mTemp, "drop", "eDocArrangement2.db", "new");
            var blocked = this.Write(mTemp, "drop", "eDocArrangement2Common.db", "new");

            this.Drop(DialogResult.No, source);
            Assert.Equal("old", File.ReadAllText(target));

            // Starting a process named like the application makes the form treat it as running, so
            // even a Yes answer must leave the target unchanged.
            this.Run("eDocArrangement2");
            this.Drop(DialogResult.Yes, source);
            Assert.StartsWith("確認: eDocArrangement2 が起動しています。", mMessages.Last());
            Assert.Equal("old", File.ReadAllText(target));
            this.StopProcesses();

            // The All Users folder of eDocArrangement2 is missing, so its required file cannot be
            // copied.
            this.Drop(DialogResult.OK, blocked);
            Assert.StartsWith("確認: 設定ファイルのコピーに失敗しました。", mMessages.Last());
        }

        [Fact]
        public void J7_CommandPromptStartsOncePerFolder()
        {
            this.Write(mUserCompany, "eDocViewer", "eDocViewer.ini", "x");
            this.Show("eDocViewer");
            var record = Path.Combine(mTemp, "record");
            // The fake cmd.exe is a shell script that appends its working directory to the record
            // file, so each launch leaves one line.
            var cmd = this.Write(mTemp, "bin", "cmd.exe", $"#!/bin/sh\npwd >> '{record}'\n");
            Process.Start("chmod", $"+x {cmd}").WaitForExit();
            // Prepending the script's folder to PATH makes the form's command prompt launch find
            // this script before anything else named cmd.exe.
            Environment.SetEnvironmentVariable(
                "PATH",
                Path.GetDirectoryName(cmd) + ":" + Environment.GetEnvironmentVariable("PATH"));
            // Both rows belong to the same application folder, so the single expected record line
            // shows one launch per distinct folder, not per row.
            mList.Items[0].Selected = true;
            mList.Items[1].Selected = true;

            this.Field<ToolStripMenuItem>("toolStripMenuItemCommandPrompt").PerformClick();

            Assert.True(this.Pump(() => File.Exists(record), DialogResult.OK));
            // A condition that is never true just keeps the loop running for one second, giving a
            // second launch time to append before the record is read.
            this.Pump(() => false, DialogResult.OK, 1000);
            Assert.Equal(new[] { Path.Combine(mUserCompany, "eDocViewer") }, File.ReadAllLines(record));
        }

        [Fact]
        public void J8_DeleteOnlyExistingSelectedFilesAfterYes()
        {
            var file = this.Write(mUserCompany, "eDocViewer", "eDocViewer.ini", "x");
            this.Show("eDocViewer");
            var remove = this.Field<ToolStripMenuItem>("toolStripMenuItemRemove");

            // With nothing selected the context menu refuses to open; selecting only the row of a
            // missing file lets it open with Remove disabled.
            Assert.True(this.Opening().Cancel);
            mList.Items[1].Selected = true;
            Assert.False(this.Opening().Cancel);
            Assert.False(remove.Enabled);
            // Adding a row whose file exists to the selection enables Remove, and deletion then
            // covers only existing files among the selected rows.
            mList.Items[0].Selected = true;
            Assert.False(this.Opening().Cancel);
            Assert.True(remove.Enabled);

            this.Click(remove, DialogResult.No);
            Assert.True(File.Exists(file));
            Assert.Equal($"確認: ユーザー {Environment.UserName} の eDocViewer.ini\n\nを削除します。よろしいですか？", mMessages.Last());

            this.Run("eDocViewer");
            this.Click(remove, DialogResult.Yes);
            Assert.StartsWith("確認: eDocViewer が起動しています。", mMessages.Last());
            Assert.True(File.Exists(file));
            this.StopProcesses();

            this.Click(remove, DialogResult.Yes);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void J9_RetryStopsOnSuccessCancelOrTimeout()
        {
            var calls = 0;
            // With a timeout of -1 the action is retried until it succeeds, here on its third
            // call.
            Assert.True(FormMain.Retry(() => ++calls == 3, -1));
            Assert.Equal(3, calls);

            calls = 0;
            // A cancel check that returns true stops the retries after the first failed call even
            // though the 5000 ms limit is far off.
            Assert.False(FormMain.Retry(() => ++calls == 2, () => true, 5000));
            Assert.Equal(1, calls);

            calls = 0;
            var stopwatch = Stopwatch.StartNew();
            // Without a cancel check the 700 ms limit ends the attempts; elapsed time and call
            // count are checked as ranges because timing on a loaded machine varies.
            Assert.False(FormMain.Retry(() => ++calls == 100, null, 700));
            Assert.InRange(stopwatch.ElapsedMilliseconds, 690, 1500);
            Assert.InRange(calls, 2, 4);

            calls = 0;
            // A timeout of 0 still makes one attempt and then gives up.
            Assert.False(FormMain.Retry(() => ++calls == 2, 0));
            Assert.Equal(1, calls);
        }

        /// <summary>
        /// 設定ファイルを書く
        /// </summary>
        private string Write(string companyFolder, string applicationName, string fileName, string text)
        {
            var directory = Path.Combine(companyFolder, applicationName);
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, fileName);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// アプリケーションのユーザーフォルダーを作り、メインフォームを表示
        /// </summary>
        private void Show(params string[] applicationNames)
        {
            // User folders are created before the form is built, so they are present when the form
            // first lists applications.
            foreach (var applicationName in applicationNames)
            {
                Directory.CreateDirectory(Path.Combine(mUserCompany, applicationName));
            }
            mForm = new FormMain();
            mForm.Show();
            mList = this.Field<ListView>("listViewSettingFile");
            mCombo = this.Field<ComboBox>("comboBoxApplication");
            // The list is disabled while the form works in the background, so each switch back to
            // enabled counts one finished task for Drop and Click to wait on.
            mList.EnabledChanged += (sender, e) =>
            {
                mFinishedTasks += mList.Enabled ? 1 : 0;
            };
            // Lets the form handle its pending messages before a test reads the controls.
            Application.DoEvents();
        }

        /// <summary>
        /// アプリケーション名のプロセスを起動 (sleep のコピー)
        /// </summary>
        private void Run(string processName)
        {
            var path = Path.Combine(mTemp, processName);
            // A copy of sleep renamed to the application name gives a process with that name that
            // lives 60 seconds unless StopProcesses kills it.
            File.Copy("/bin/sleep", path);
            mProcesses.Add(Process.Start(path, "60"));
        }

        /// <summary>
        /// 起動したプロセスを終了
        /// </summary>
        private void StopProcesses()
        {
            foreach (var process in mProcesses)
            {
                // Waiting for exit after Kill ensures the process is gone before the next step
                // checks whether the application is running.
                process.Kill();
                process.WaitForExit();
            }
            mProcesses.Clear();
        }

        /// <summary>
        /// ファイルを一覧にドロップし、処理の終わりまで待つ
        /// </summary>
        private void Drop(DialogResult answer, params string[] fullFileNames)
        {
            // The target count is taken before the drop, so exactly one re-enable of the list
            // marks the end of this drop's work.
            var finished = mFinishedTasks + 1;
            var data = new DataObject(DataFormats.FileDrop, fullFileNames);
            this.Call(
                "listViewSettingFile_DragDrop",
                mList,
                new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.Copy));
            // The drop is over once its handler returns, so its data is gone, and a refresh on
            // this thread has cleared the rows when the copy looks for its targets. The refresh
            // fills them again at the end.
            data.SetData(DataFormats.FileDrop, new string[0]);
            this.Field<System.Collections.IList>("mListViewFileInfos").Clear();
            // Every message box opened during the copy gets the same answer until the list is
            // enabled again.
            Assert.True(this.Pump(() => mFinishedTasks == finished, answer));
            // Calling the selection handler directly fills the rows again after they were cleared
            // above.
            this.Call("comboBoxApplication_SelectedIndexChanged", mCombo, EventArgs.Empty);
        }

        /// <summary>
        /// メニュー項目を選び、処理の終わりまで待つ
        /// </summary>
        private void Click(ToolStripMenuItem item, DialogResult answer)
        {
            var finished = mFinishedTasks + 1;
            item.PerformClick();
            Assert.True(this.Pump(() => mFinishedTasks == finished, answer));
        }

        /// <summary>
        /// コンテキストメニュー表示直前の処理
        /// </summary>
        private CancelEventArgs Opening()
        {
            var e = new CancelEventArgs();
            // The handler is called with a null sender and a fresh event args, so the test reads
            // Cancel without opening a real menu.
            this.Call("contextMenuStripListItem_Opening", null, e);
            return e;
        }

        /// <summary>
        /// 条件が満たされるまでメッセージを処理し、開いたメッセージボックスには answer で答える
        /// </summary>
        private bool Pump(Func<bool> done, DialogResult answer, int timeout = 10000)
        {
            // A Forms timer ticks on the UI thread even inside a message box's own modal loop,
            // which is how an open box gets answered while Pump is blocked beneath it.
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        // Skipping the main form and forms whose answer is already set keeps each
                        // box from being recorded twice across ticks.
                        if (form == mForm || form.DialogResult != DialogResult.None)
                        {
                            continue;
                        }
                        // The message text is read from a private field of the box by reflection;
                        // if that field is absent the null-conditional gives null and only the
                        // title is recorded.
                        var text = form.GetType()
                            .GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)
                            ?.GetValue(form);
                        mMessages.Add($"{form.Text}: {text}");
                        // Setting DialogResult on a modal form ends its modal loop, which returns
                        // the answer to the code that showed it.
                        form.DialogResult = answer;
                    }
                };
                timer.Start();
                var stopwatch = Stopwatch.StartNew();
                // DoEvents runs timer ticks and form messages between checks, and the short sleep
                // keeps the loop from spinning.
                while (!done() && stopwatch.ElapsedMilliseconds < timeout)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
            }
            // The condition is checked once more after the loop, so Pump reports false only when
            // it still fails at the timeout.
            return done();
        }

        /// <summary>
        /// 一覧の行 (各列を | で区切る)
        /// </summary>
        private List<string> Rows()
        {
            // Joining every subitem with "|" turns each row into one string, so a test compares a
            // whole row at once.
            return mList.Items.Cast<ListViewItem>()
                .Select(item => string.Join(
                    "|",
                    item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(subItem => subItem.Text)))
                .ToList();
        }

        /// <summary>
        /// 一覧に表示される更新日時
        /// </summary>
        private string Time(string path)
        {
            // This format matches the time column of the list, so expected rows can include a
            // file's modified time.
            return File.GetLastWriteTime(path).ToString("yyyy/MM/dd HH:mm:ss");
        }

        /// <summary>
        /// フォームのイベントハンドラーを呼ぶ
        /// </summary>
        private void Call(string name, object sender, EventArgs e)
        {
            typeof(FormMain)
                .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(mForm, new object[] { sender, e });
        }

        /// <summary>
        /// フォームのフィールド
        /// </summary>
        private T Field<T>(string name)
        {
            return (T)typeof(FormMain)
                .GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(mForm);
        }
    }
}
