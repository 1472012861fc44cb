/*
 * Shows the setting files of one application, chosen from a fixed set, from both the per-user
 * roaming data folder and the all-users common data folder. The user can replace them by dropping
 * files, drag them out, open their folders or a command prompt there, or delete them. The load
 * handler builds lookup tables and four file system watchers; their events run on the UI thread
 * and call UpdateApplicationInfo and UpdateSettingFileInfo to rebuild the combo box and the list.
 * UpdateSettingFileInfo fills mListViewFileInfos in the same order as the list rows, so every
 * handler maps a selected index straight to a full path. Copy and delete run on background tasks
 * that reach the UI through Invoke, disable the controls while busy, stop while the application's
 * processes run, and repeat each file operation through Retry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SettingFileUtility
{
    /// <summary>
    /// メインフォーム
    /// </summary>
    public partial class FormMain : Form
    {
        /// <summary>
        /// ｎ＋１回目以降の実行前のソフト内リトライ待ち時間
        /// [単位: ミリ秒]
        /// </summary>
        private const int RETRY_WAIT_TIME = 200;

        /// <summary>
        /// ソフト内リトライの最大試行回数
        /// </summary>
        private const int RETRY_MAX_COUNT = 15;

        /// <summary>
        /// リトライの全体時間
        /// [単位: ミリ秒]
        /// </summary>
        private const int RETRY_MAX_TIMEOUT = 3000;

        /// <summary>
        /// 対象外ファイル名表示件数 (以上)
        /// </summary>
        private const int NONE_TARGET_FILENAME_MAX_COUNT = 5;

        /// <summary>
        /// 会社名
        /// </summary>
        private readonly string mCompanyName = "BelvoRo";

        /// <summary>
        /// アプリケーション名リスト
        /// </summary>
        private readonly List<string> mApplicationNames = new List<string>()
        {
            "eDocFinder",
            "eDocArrangement2",
            "eDocStamper2",
            "eDocMonitor2",
            "eDocArrangement",
            "eDocStamper",
            "eDocMonitor",
            "eDocViewer",
        };

        /// <summary>
        /// 設定ファイル情報 [キー: アプリケーション名]
        /// </summary>
        private readonly Dictionary<string, List<SettingFileInfo>> mSettingFileInfos = new Dictionary<string, List<SettingFileInfo>>()
        {
            ["eDocFinder"] = new List<SettingFileInfo>()
            {
                new SettingFileInfo{ FileName = "eDocFinder.db", AllUsers = false, Required = true },
                new SettingFileInfo{ FileName = "eDocFinderLicense.db", AllUsers = false, Required = true },
            },

            ["eDocArrangement2"] = new List<SettingFileInfo>()
            {
                new SettingFileInfo{ FileName = "eDocArrangement2Common.db", AllUsers = true, Required = true },
                new SettingFileInfo{ FileName = "eDocArrangement2.db", AllUsers = true, Required = false },
                new SettingFileInfo{ FileName = "eDocArrangement2Schedule.db", AllUsers = true, Required = false },
                new SettingFileInfo{ FileName = "eDocArrangement2.db", AllUsers = false, Required = true },
                new SettingFileInfo{ FileName = "eDocArrangement2Schedule.db", AllUsers = false, Required = true },
                new SettingFileInfo{ FileName = "eDocArrangement2Plugin.db", AllUsers = false, Required = true },
                new SettingFileInfo{ FileName = "eDocArrangement2Info.db", AllUsers = false, Required = true },
            },

            ["eDocStamper2"] = new List<SettingFileInfo>()
            {
                new SettingFileInfo{ FileName = "eDocStamper2.db", AllUsers = false, Required = true },
                new SettingFileInfo{ FileName = "eDocStamper2Plugin.db", AllUsers = false, Required = true },
            },

            ["eDocMonitor2"] = new List<SettingFileInfo>()
            {
                new SettingFileInfo{ FileName = "eDocMonitor2.db", AllUsers = false, Required = true },
            },

            ["eDocArrangement"] = new List<SettingFileInfo>()
            {
                new SettingFileInfo{ FileName = "eDocArrangement.ini", AllUsers = true, Required = false },
                new SettingFileInfo{ FileName = "eDocArrangement.ini", AllUsers = false, Required = true },
                new SettingFileInfo{ FileName = "eDocArrangementPlugin.ini", AllUsers = false, Required = true },
            },

            ["eDocStamper"] = new List<SettingFileInfo>()
            {
                new SettingFileInfo{ FileName = "eDocStamper.ini", AllUsers = false, Required = true },
                new SettingFileInfo{ FileName = "eDocStamperPlugin.ini", AllUsers = false, Required = true },
            },

            ["eDocMonitor"] = new List<SettingFileInfo>()
            {
                new SettingFileInfo{ FileName = "eDocMonitor.ini", AllUsers = false, Required = true },
            },

            ["eDocViewer"] = new List<SettingFileInfo>()
            {
                new SettingFileInfo{ FileName = "eDocViewer.ini", AllUsers = false, Required = true },
                new SettingFileInfo{ FileName = "eDocViewerPlugin.ini", AllUsers = false, Required = true },
            },
        };

        /// <summary>
        /// プロセス情報 [キー: アプリケーション名]
        /// </summary>
        private readonly Dictionary<string, List<string>> mProcessInfos = new Dictionary<string, List<string>>
        {
            ["eDocFinder"] = new List<string> { "eDocFinder" },
            ["eDocArrangement2"] = new List<string> { "eDocArrangement2", "eDocArrangement2Service", },
            ["eDocStamper2"] = new List<string> { "eDocStamper2" },
            ["eDocMonitor2"] = new List<string> { "eDocMonitor2" },
            ["eDocArrangement"] = new List<string> { "eDocArrangement", "eDocArrangementService", },
            ["eDocStamper"] = new List<string> { "eDocStamper" },
            ["eDocMonitor"] = new List<string> { "eDocMonitor" },
            ["eDocViewer"] = new List<string> { "eDocViewer" },
        };

        /// <summary>
        /// ユーザーアプリケーションデータ
        /// </summary>
        private string mUserApplicationData;

        /// <summary>
        /// 全ユーザー共通アプリケーションデータ
        /// </summary>
        private string mCommonApplicationData;

        /// <summary>
        /// [キー: 区分,  値: ファイルシステムウォッチャー]
        /// </summary>
        private Dictionary<WatcherType, FileSystemWatcher> mWatchers;

        /// <summary>
        /// 対比用設定ファイル名
        /// [キー: アプリケーション名,  値: 対比用設定ファイル名リスト]
        /// </summary>
        private Dictionary<string, Dictionary<string, int>> mForCompareSettingFileNames;

        /// <summary>
        /// 設定ファイル情報リスト
        /// </summary>
        private List<SettingFileInfo> mListViewFileInfos = new List<SettingFileInfo>();

        /// <summary>
        /// 選択されていたアプリケーション名
        /// </summary>
        private string mSelectedApplicationNameBefore;

        /// <summary>
        /// 関連コントロール管理クラス
        /// </summary>
        private ManageVariously mManageApplicationNameCombobox;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FormMain()
        {
            // Only creates the controls and wires their events; the lookup tables, watchers and
            // list columns are all set up later, in FormMain_Load.
            InitializeComponent();
        }

        /// <summary>
        /// リトライ
        /// </summary>
        /// <param name="targetMethod"> リトライ処理の匿名メソッド </param>
        /// <returns> true ... リトライ成功 </returns>
        public static bool Retry(Func<bool> targetMethod)
        {
            // Uses no cancel check and the default total of 3000 ms. A call whose target keeps
            // failing therefore takes close to three seconds before it returns false.
            return Retry(
                targetMethod,
                null,
                RETRY_MAX_TIMEOUT);
        }

        /// <summary>
        /// リトライ
        /// </summary>
        /// <param name="targetMethod"> リトライ処理の匿名メソッド </param>
        /// <param name="retryTimeoutMilliSeconds"> リトライ タイムアウト[単位: ミリ秒] </param>
        /// <returns> true ... リトライ成功 </returns>
        public static bool Retry(
            Func<bool> targetMethod,
            int retryTimeoutMilliSeconds)
        {
            // Same as the default overload but with a caller-chosen total time; a negative value
            // keeps retrying until the target succeeds, because the cancel check never fires.
            return Retry(
                targetMethod,
                null,
                retryTimeoutMilliSeconds);
        }

        /// <summary>
        /// リトライ
        /// </summary>
        /// <param name="targetMethod"> リトライ処理の匿名メソッド </param>
        /// <param name="cancelMethod"> キャンセル判定処理の匿名メソッド。 true が返ると処理を終了する。 </param>
        /// <param name="retryTimeoutMilliSeconds"> リトライ タイムアウト[単位: ミリ秒] </param>
        /// <returns> true ... リトライ成功 </returns>
        public static bool Retry(
            Func<bool> targetMethod,
            Func<bool> cancelMethod,
            int retryTimeoutMilliSeconds)
        {
            // A null cancel check is replaced by one that never cancels, so the loop below can
            // call it without a null test.
            if (cancelMethod == null)
            {
                cancelMethod = () =>
                {
                    return false;
                };
            }

            var ret = false;
            var isCanceled = false;

            // The loop stops starting new attempts once RETRY_WAIT_TIME before the limit, because
            // every later attempt is preceded by that sleep. With 3000 ms the cut-off is 2800 ms;
            // with 100 ms it clamps to 0, which allows only the first attempt.
            var waitTime = retryTimeoutMilliSeconds;
            waitTime -= RETRY_WAIT_TIME;
            if (waitTime < 0)
            {
                waitTime = 0;
            }

            var retryCount = 0;
            Stopwatch stopwatch = Stopwatch.StartNew();
            // The first pass always runs, whatever the timeout. After that, a negative timeout
            // loops without limit, and any other value keeps trying while the elapsed time is
            // below the cut-off computed above.
            while (retryCount == 0 || (retryTimeoutMilliSeconds < 0 || stopwatch.ElapsedMilliseconds < waitTime))
            {
                // Every attempt after the first waits 200 ms, so with the default timeout there
                // are at most about fifteen attempts in the 2800 ms window.
                if (0 < retryCount)
                {
                    Thread.Sleep(RETRY_WAIT_TIME);
                }

                // A true result ends the loop at once; there is no sleep after a success.
                ret = targetMethod();
                if (ret)
                {
                    break;
                }

                // The cancel check runs only after a failed attempt, so a target that succeeds on
                // the first try never consults it.
                isCanceled = cancelMethod();
                if (isCanceled)
                {
                    break;
                }

                // retryCount only marks that the first pass is over; it stops at 1, so it cannot
                // grow or overflow however long a negative timeout loops.
                if (retryCount < 1)
                {
                    ++retryCount;
                }
            }

            // On plain failure the call is padded to roughly the full timeout, so a failing Retry
            // takes a steady amount of time. Success and cancel return without this wait.
            if (!(ret || isCanceled))
            {
                if (0 < retryTimeoutMilliSeconds)
                {
                    // Worked example: timeout 3000 ms, last attempt ending at 2850 ms elapsed,
                    // gives 3000 - 2850 - 1 = 149 ms of extra sleep. If the attempts already used
                    // the whole time, the value is zero or negative and no sleep happens.
                    var residueWaitTime = retryTimeoutMilliSeconds - stopwatch.ElapsedMilliseconds;
                    --residueWaitTime;
                    if (0 < residueWaitTime)
                    {
                        Thread.Sleep((int)residueWaitTime);
                    }
                }
            }

            stopwatch.Stop();
            // The result is that of the last attempt, so a cancelled run also returns false.
            return ret;
        }

        /// <summary>
        /// メインフォーム読込イベント
        /// </summary>
        /// <param name="sender"> イベントのソース </param>
        /// <param name="e"> イベントのパラメータ </param>
        private void FormMain_Load(object sender, EventArgs e)
        {
            // Every listed application must have entries in both the setting file table and the
            // process table. The first one that does not shows a warning and ends the check, but
            // loading goes on either way.
            foreach (var applicationName in mApplicationNames)
            {
                if (!mSettingFileInfos.ContainsKey(applicationName) ||
                    !mProcessInfos.ContainsKey(applicationName))
                {
                    MessageBoxEx.Show(
                        this, 
                        "アプリケーション名、設定ファイル情報、プロセス情報が正しい状態ではない。",
                        "設定ファイルユーティリティ",
                        MessageBoxButtons.OK, 
                        MessageBoxIcon.Exclamation, 
                        MessageBoxDefaultButton.Button1);
                    break;
                }
            }

            // These two roots prefix every path the form builds: the roaming folder for per-user
            // files, the common folder for all-users files.
            mUserApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            mCommonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            // Created before any code below can reset the combo box's DataSource, because the
            // selection-change handler reads IsManaging on it.
            mManageApplicationNameCombobox = new ManageVariously();

            mWatchers = new Dictionary<WatcherType, FileSystemWatcher>();

            // For each application, the table maps lower-cased setting file names to how often
            // they appear in its table. A name listed once for all users and once for the current
            // user counts 2. The drop handler uses this table to accept or reject dropped names
            // without regard to case.
            mForCompareSettingFileNames = new Dictionary<string, Dictionary<string, int>>();
            foreach (var applicationName in mApplicationNames)
            {
                if (!mSettingFileInfos.ContainsKey(applicationName))
                {
                    continue;
                }

                var forCompareFileNames = mForCompareSettingFileNames[applicationName] = new Dictionary<string, int>();

                foreach (var settingInfo in mSettingFileInfos[applicationName])
                {
                    var forCompareFileName = settingInfo.FileName.ToLower();
                    if (forCompareFileNames.ContainsKey(forCompareFileName))
                    {
                        ++forCompareFileNames[forCompareFileName];
                    }
                    else
                    {
                        forCompareFileNames[forCompareFileName] = 1;
                    }
                }
            }

            // Exactly four columns are added here. SelectedApplicationName returns null until they
            // exist, and UpdateSettingFileInfo's minimum width list has one entry per column.
            listViewSettingFile.Columns.AddRange(new ColumnHeader[]
            {
                new ColumnHeader { Text = "ユーザー" },
                new ColumnHeader { Text = "ファイル名" },
                new ColumnHeader { Text = "更新日時" },
                new ColumnHeader { Text = "サイズ", TextAlign = HorizontalAlignment.Right },
            });
            listViewSettingFile.View = View.Details;
            listViewSettingFile.FullRowSelect = true;

            // Bound to the recursive watcher on the company folder under the per-user root; it
            // only rebuilds the file list.
            Action<object, EventArgs> userSettingFile_Changed = (_sender, _e) =>
            {
                this.UpdateSettingFileInfo();
            };
            // Runs when the per-user root changes. It rebuilds the application list, then starts
            // or stops the recursive watcher on the company folder, depending on whether that
            // folder now exists.
            Action<object, EventArgs> userApplicationData_Changed = (_sender, _e) =>
            {
                this.UpdateApplicationInfo();

                var checkPath = Path.Combine(new string[]
                {
                    mUserApplicationData,
                    mCompanyName,
                });
                if (Directory.Exists(checkPath))
                {
                    // A watcher that already exists is kept, so repeated root events never stack a
                    // second watcher or double its handlers.
                    if (!mWatchers.ContainsKey(WatcherType.UserSettingFile))
                    {
                        var watcher = new FileSystemWatcher();
                        watcher.Path = checkPath;
                        // The company folder holds one folder per application, so the setting
                        // files sit one level down and only a recursive watch sees their changes.
                        watcher.IncludeSubdirectories = true;
                        watcher.NotifyFilter =
                            NotifyFilters.FileName |
                            NotifyFilters.DirectoryName |
                            NotifyFilters.LastWrite |
                            NotifyFilters.LastAccess;
                        // An empty filter watches every file name.
                        watcher.Filter = "";
                        // With the form as synchronizing object, events are raised on the UI
                        // thread, so the handlers can touch the combo box and the list directly.
                        watcher.SynchronizingObject = this;
                        watcher.Changed += userSettingFile_Changed.Invoke;
                        watcher.Created += userSettingFile_Changed.Invoke;
                        watcher.Deleted += userSettingFile_Changed.Invoke;
                        watcher.Renamed += (__sender, __e) =>
                        {
                            userSettingFile_Changed.Invoke(__sender, __e);
                        };

                        // The watcher is stored under its key before it is enabled, so the
                        // ContainsKey test above finds it on the next event.
                        mWatchers[WatcherType.UserSettingFile] = watcher;
                        mWatchers[WatcherType.UserSettingFile].EnableRaisingEvents = true;
                    }
                }
                else
                {
                    // When the company folder has gone, its watcher is stopped, disposed and
                    // removed, so a new one can be created once the folder appears again.
                    if (mWatchers.ContainsKey(WatcherType.UserSettingFile))
                    {
                        mWatchers[WatcherType.UserSettingFile].EnableRaisingEvents = false;
                        mWatchers[WatcherType.UserSettingFile].Dispose();
                        mWatchers.Remove(WatcherType.UserSettingFile);
                    }
                }
            };
            // Runs once with null arguments to fill the combo box and create the company-folder
            // watcher before any file system event arrives.
            userApplicationData_Changed.Invoke(null, null);

            // All-users counterpart of userSettingFile_Changed; it also only rebuilds the file
            // list.
            Action<object, EventArgs> commonSettingFile_Changed = (_sender, _e) =>
            {
                this.UpdateSettingFileInfo();
            };
            Action<object, EventArgs> commonApplicationData_Changed = (_sender, _e) =>
            {
                // UpdateApplicationInfo builds its list only from per-user folders, so a change in
                // the common tree reaches the screen mainly through the file list refresh.
                this.UpdateApplicationInfo();

                var checkPath = Path.Combine(new string[]
                {
                    mCommonApplicationData,
                    mCompanyName,
                });
                if (Directory.Exists(checkPath))
                {
                    if (!mWatchers.ContainsKey(WatcherType.CommonSettingFile))
                    {
                        var watcher = new FileSystemWatcher();
                        watcher.Path = checkPath;
                        watcher.IncludeSubdirectories = true;
                        watcher.NotifyFilter =
                            NotifyFilters.FileName |
                            NotifyFilters.DirectoryName |
                            NotifyFilters.LastWrite |
                            NotifyFilters.LastAccess;
                        watcher.Filter = "";
                        watcher.SynchronizingObject = this;
                        watcher.Changed += commonSettingFile_Changed.Invoke;
                        watcher.Created += commonSettingFile_Changed.Invoke;
                        watcher.Deleted += commonSettingFile_Changed.Invoke;
                        watcher.Renamed += (__sender, __e) =>
                        {
                            commonSettingFile_Changed.Invoke(__sender, __e);
                        };

                        mWatchers[WatcherType.CommonSettingFile] = watcher;
                        mWatchers[WatcherType.CommonSettingFile].EnableRaisingEvents = true;
                    }
                }
                else
                {
                    if (mWatchers.ContainsKey(WatcherType.CommonSettingFile))
                    {
                        mWatchers[WatcherType.CommonSettingFile].EnableRaisingEvents = false;
                        mWatchers[WatcherType.CommonSettingFile].Dispose();
                        mWatchers.Remove(WatcherType.CommonSettingFile);
                    }
                }
            };

            {
                // Watches the per-user root itself without recursion, so creating, removing or
                // renaming the company folder directly under it fires userApplicationData_Changed.
                // Changes deeper down belong to the company-folder watcher.
                var watcher = new FileSystemWatcher();
                watcher.Path = mUserApplicationData;
                watcher.NotifyFilter =
                    NotifyFilters.FileName |
                    NotifyFilters.DirectoryName |
                    NotifyFilters.LastWrite |
                    NotifyFilters.LastAccess;
                watcher.Filter = "";
                watcher.SynchronizingObject = this;
                watcher.Changed += userApplicationData_Changed.Invoke;
                watcher.Created += userApplicationData_Changed.Invoke;
                watcher.Deleted += userApplicationData_Changed.Invoke;
                watcher.Renamed += (__sender, __e) =>
                {
                    userApplicationData_Changed.Invoke(__sender, __e);
                };

                // Stored under its own key, so FormMain_FormClosed can stop it together with the
                // others.
                mWatchers[WatcherType.UserApplicationData] = watcher;
                mWatchers[WatcherType.UserApplicationData].EnableRaisingEvents = true;
            }

            {
                // The common side runs its initial pass here, after the per-user one. The
                // all-users watcher thus exists before the common root watcher below starts
                // raising events.
                commonApplicationData_Changed.Invoke(null, null);

                // Non-recursive watch on the common root, mirroring the per-user root watcher
                // above, but triggering commonApplicationData_Changed.
                var watcher = new FileSystemWatcher();
                watcher.Path = mCommonApplicationData;
                watcher.NotifyFilter =
                    NotifyFilters.FileName |
                    NotifyFilters.DirectoryName |
                    NotifyFilters.LastWrite |
                    NotifyFilters.LastAccess;
                watcher.Filter = "";
                watcher.SynchronizingObject = this;
                watcher.Changed += commonApplicationData_Changed.Invoke;
                watcher.Created += commonApplicationData_Changed.Invoke;
                watcher.Deleted += commonApplicationData_Changed.Invoke;
                watcher.Renamed += (__sender, __e) =>
                {
                    commonApplicationData_Changed.Invoke(__sender, __e);
                };

                mWatchers[WatcherType.CommonApplicationData] = watcher;
                mWatchers[WatcherType.CommonApplicationData].EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// メインフォーム終了イベント
        /// </summary>
        /// <param name="sender"> イベントのソース </param>
        /// <param name="e"> イベントのパラメータ </param>
        private void FormMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Stops every watcher still in the table, so no file system event reaches
            // UpdateApplicationInfo or UpdateSettingFileInfo while the form closes.
            foreach (var watcher in mWatchers.Values)
            {
                watcher.EnableRaisingEvents = false;
            }
        }

        /// <summary>
        /// アプリケーション選択変更イベント
        /// </summary>
        /// <param name="sender"> イベントのソース </param>
        /// <param name="e"> イベントのパラメータ </param>
        private void comboBoxApplication_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Skips the refresh while UpdateApplicationInfo is replacing the data source. That
            // method restores the selection and refreshes the list itself afterwards.
            if (mManageApplicationNameCombobox.IsManaging)
            {
                return;
            }

            // The list is rebuilt first, and the new choice is then remembered, so
            // UpdateApplicationInfo can select it again after it replaces the data source.
            this.UpdateSettingFileInfo();
            mSelectedApplicationNameBefore = (string)comboBoxApplication.SelectedItem;
        }

        /// <summary>
        /// 設定ファイル情報リストドラッグ進入イベント
        /// </summary>
        /// <param name="sender"> イベントのソース </param>
        /// <param name="e"> イベントのパラメータ </param>
        private void listViewSettingFile_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted; any other data leaves Effect at None, so the drop is
            // refused and DragDrop never runs for it.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }
            e.Effect = DragDropEffects.All;
        }

        /// <summary>
        /// 設定ファイル情報リストドロップイベント
        /// </summary>
        /// <param name="sender"> イベントのソース </param>
        /// <param name="e"> イベントのパラメータ </param>
        private void listViewSettingFile_DragDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }
            // Nothing is copied unless a known application is selected and both lookup tables have
            // an entry for it; all the later steps depend on them.
            var applicationName = this.SelectedApplicationName();
            if (string.IsNullOrWhiteSpace(applicationName) ||
                !mSettingFileInfos.ContainsKey(applicationName) ||
                !mForCompareSettingFileNames.ContainsKey(applicationName))
            {
                return;
            }
            // The dropped names and the rows are taken here too. The drop data is valid only
            // until this handler returns, and a refresh on the UI thread can rebuild the rows
            // while the background task walks them.
            var droppedFullFileNames = (string[])e.Data.GetData(DataFormats.FileDrop);
            var listViewFileInfos = mListViewFileInfos.ToList();

            // Prompts and copies, with up to about three seconds of retries per failing target,
            // run on a pool thread so the window keeps painting. Every UI access below goes
            // through Invoke.
            Task.Run(() =>
            {
                // The controls stay disabled for the whole task, and the finally block re-enables
                // them even after the early returns below.
                this.TaskStarted();
                try
                {
                    var dropFullFileNames = new List<string>();
                    var noneTargetFileNames = new List<string>();
                    // Each dropped path is sorted by its bare file name alone: names in the
                    // application's table are kept with their full path, all others are only
                    // collected for the warning.
                    foreach (var fullFileName in droppedFullFileNames)
                    {
                        var fileName = Path.GetFileName(fullFileName);
                        // Lower-casing matches the keys built in FormMain_Load, so "ABC.DB" and
                        // "abc.db" count as the same setting file.
                        if (mForCompareSettingFileNames[applicationName].ContainsKey(fileName.ToLower()))
                        {
                            dropFullFileNames.Add(fullFileName);
                        }
                        else
                        {
                            noneTargetFileNames.Add(fileName);
                        }
                    }

                    if (0 < noneTargetFileNames.Count)
                    {
                        // The warning lists at most five names. For example, seven rejected files
                        // show the first five followed by "..."; exactly five are all shown.
                        if (NONE_TARGET_FILENAME_MAX_COUNT < noneTargetFileNames.Count)
                        {
                            noneTargetFileNames = noneTargetFileNames.GetRange(0, NONE_TARGET_FILENAME_MAX_COUNT);
                            noneTargetFileNames.Add("...");
                        }
                        // Invoke blocks this task until the warning is dismissed, and the accepted
                        // files are then still processed.
                        this.Invoke(
                            new Action(() =>
                            {
                                MessageBoxEx.Show(
                                    this,
                                    $"{string.Join(", ", noneTargetFileNames.ToArray())} は {applicationName} の設定ファイルではありません。",
                                    "確認",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Exclamation,
                                    MessageBoxDefaultButton.Button1);
                            }));
                    }

                    // If every dropped file was rejected, the task ends here; the finally block
                    // still re-enables the controls.
                    if (dropFullFileNames.Count == 0)
                    {
                        return;
                    }

                    var isProcessRunning = false;
                    // IsProcessRunning reads the combo box and shows its own message, so it runs
                    // on the UI thread. A running process aborts the whole drop before any file is
                    // touched.
                    this.Invoke(
                        new Action(() =>
                        {
                            isProcessRunning = this.IsProcessRunning();
                        }));
                    if (isProcessRunning)
                    {
                        return;
                    }

                    // Each accepted file is handled on its own, with its own overwrite prompt and
                    // error report.
                    foreach (var dropFullFileName in dropFullFileNames)
                    {
                        Task.Delay(1).Wait();

                        var forCompareFileName = Path.GetFileName(dropFullFileName).ToLower();
                        var targetFileInfos = new List<SettingFileInfo>();
                        var fileExists = false;
                        // A dropped name can match two rows, the all-users copy and the per-user
                        // copy, and both become targets. Rows come from the snapshot taken before
                        // the task started.
                        foreach (var listViewFileInfo in listViewFileInfos)
                        {
                            if (Path.GetFileName(listViewFileInfo.FileName).ToLower() != forCompareFileName)
                            {
                                continue;
                            }

                            targetFileInfos.Add(listViewFileInfo);
                            // The overwrite prompt is needed if any target already exists; one
                            // existing copy is enough.
                            fileExists |= File.Exists(listViewFileInfo.FileName);
                        }

                        // A name that is in the table but has no row is skipped without notice.
                        // For example, an optional all-users file that is absent has no row, so a
                        // drop of that name updates only the per-user copy.
                        if (targetFileInfos.Count == 0)
                        {
                            continue;
                        }

                        // Targets that do not exist yet are created without a prompt; only an
                        // overwrite needs the user's consent.
                        var isCopy = true;
                        if (fileExists)
                        {
                            var targetFileName = Path.GetFileName(targetFileInfos[0].FileName);
                            // With two targets the question names both the all-users copy and the
                            // current user's copy, because one Yes overwrites both.
                            var overWriteMessage = 1 < targetFileInfos.Count
                                ? $"All Usersとユーザー {Environment.UserName} 両方の {targetFileName} を上書きしますか？"
                                : $"{targetFileName} を上書きしますか？";
                            // Starts at Cancel, so anything other than an explicit Yes below
                            // counts as a refusal.
                            var result = DialogResult.Cancel;
                            this.Invoke(
                                new Action(() =>
                                {
                                    result = MessageBoxEx.Show(
                                        this,
                                        overWriteMessage,
                                        "確認",
                                        MessageBoxButtons.YesNo,
                                        MessageBoxIcon.Exclamation,
                                        MessageBoxDefaultButton.Button2);
                                }));
                            // A No skips only this dropped file; the loop goes on with the next
                            // one.
                            if (result != DialogResult.Yes)
                            {
                                isCopy = false;
                            }
                        }

                        if (!isCopy)
                        {
                            continue;
                        }

                        // Failures are collected per dropped file, so one message lists every
                        // target path that could not be written.
                        var errorFileNames = new List<string>();
                        foreach (var fileInfo in targetFileInfos)
                        {
                            // Each target gets its own default Retry, so a locked file costs about
                            // three seconds before it is counted as failed.
                            var isOk = Retry(() =>
                            {
                                try
                                {
                                    // Overwrite is allowed because consent was asked above. Any
                                    // exception, such as a missing target folder or a locked file,
                                    // turns into a failed attempt.
                                    File.Copy(dropFullFileName, fileInfo.FileName, true);
                                }
                                catch
                                {
                                    return false;
                                }

                                return true;
                            });
                            if (!isOk)
                            {
                                errorFileNames.Add(fileInfo.FileName);
                            }
                        }

                        // The message lists the full target paths, one per line. The list itself
                        // refreshes through the watchers, not here.
                        if (0 < errorFileNames.Count)
                        {
                            this.Invoke(
                                new Action(() =>
                                {
                                    MessageBoxEx.Show(
                                        this,
                                        $"設定ファイルのコピーに失敗しました。\n\n" +
                                        $"{string.Join("\n", errorFileNames.ToArray())}\n\n" +
                                        $"※ 他のプロセスが設定ファイルを使用している、などが考えられます。",
                                        "確認",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Exclamation,
                                        MessageBoxDefaultButton.Button1);
                                }));
                        }
                    }
                }
                finally
                {
                    // Runs on every exit path of the task, including the early returns, so the
                    // controls never stay disabled.
                    this.TaskFinished();
                }
            });
        }

        /// <summary>
        /// 設定ファイル情報リストドラッグ開始イベント
        /// </summary>
        /// <param name="sender"> イベントのソース </param>
        /// <param name="e"> イベントのパラメータ </param>
        private void listViewSettingFile_ItemDrag(object sender, ItemDragEventArgs e)
        {
            // Drag-out needs a selection and a valid application; without them the drag simply
            // does not start.
            if (listViewSettingFile.SelectedItems.Count == 0)
            {
                return;
            }
            var applicationName = this.SelectedApplicationName();
            if (string.IsNullOrWhiteSpace(applicationName))
            {
                return;
            }
            var fullFileNames = new List<string>();
            // Selected indices map one to one onto mListViewFileInfos, which
            // UpdateSettingFileInfo fills in list order. Any index past its end is skipped.
            foreach (int selectedIndex in listViewSettingFile.SelectedIndices)
            {
                if (mListViewFileInfos.Count <= selectedIndex)
                {
                    continue;
                }
                fullFileNames.Add(mListViewFileInfos[selectedIndex].FileName);
            }
            if (0 < fullFileNames.Count)
            {
                // Offers the selected rows' full paths as a file drop, allowing only a copy. The
                // call blocks until the drop ends.
                listViewSettingFile.DoDragDrop(
                    new DataObject(DataFormats.FileDrop, fullFileNames.ToArray()),
                    DragDropEffects.Copy);
            }
        }

        /// <summary>
        /// 一覧項目のコンテキストメニュー表示直前イベント
        /// </summary>
        /// <param name="sender"> イベントのソース </param>
        /// <param name="e"> イベントのパラメータ </param>
        private void contextMenuStripListItem_Opening(object sender, CancelEventArgs e)
        {
            // The menu does not open at all without a selection or a valid application, so the
            // item handlers always see at least one selected row.
            if (listViewSettingFile.SelectedItems.Count == 0)
            {
                e.Cancel = true;
                return;
            }
            var applicationName = this.SelectedApplicationName();
            if (string.IsNullOrWhiteSpace(applicationName))
            {
                e.Cancel = true;
                return;
            }

            // Only rows whose file exists on disk are counted. Rows for required files that are
            // missing show "-" and cannot be deleted.
            var fileExistsCount = 0;
            foreach (int selectedIndex in listViewSettingFile.SelectedIndices)
            {
                if (mListViewFileInfos.Count <= selectedIndex ||
                    !File.Exists(mListViewFileInfos[selectedIndex].FileName))
                {
                    continue;
                }
                ++fileExistsCount;
            }
            // Only the delete item depends on the count; the open-folder and command-prompt items
            // stay enabled even when no selected file exists.
            toolStripMenuItemRemove.Enabled = 0 < fileExistsCount;
        }

        /// <summary>
        /// 設定ファイルのフォルダーを開くメニュー項目クリックイベント
        /// </summary>
        /// <param name="sender"> イベントのソース </param>
        /// <param name="e"> イベントのパラメータ </param>
        private void toolStripMenuItemOpen_Click(object sender, EventArgs e)
        {
            // Same guards as the context menu. They are repeated because the Delete shortcut key
            // can run this item without opening the menu.
            if (listViewSettingFile.SelectedItems.Count == 0)
            {
                return;
            }
            var applicationName = this.SelectedApplicationName();
            if (string.IsNullOrWhiteSpace(applicationName))
            {
                return;
            }

            // The folders are opened from a pool thread; the ListView itself is read only through
            // the Invoke below.
            Task.Run(() =>
            {
                var directories = new List<string>();
                var selectedIndices = new List<int>();
                // The selected indices are copied on the UI thread, because ListView collections
                // must not be read from the pool thread.
                this.Invoke(
                    new Action(() =>
                    {
                        foreach (var selectedIndex in listViewSettingFile.SelectedIndices)
                        {
                            selectedIndices.Add((int)selectedIndex);
                        }
                    }));

                // Indices past the end of mListViewFileInfos are skipped, in case the list was
                // rebuilt after the menu opened.
                foreach (var selectedIndex in selectedIndices)
                {
                    if (mListViewFileInfos.Count <= selectedIndex)
                    {
                        continue;
                    }

                    var settingFileInfo = mListViewFileInfos[selectedIndex];
                    var directory = Path.GetDirectoryName(settingFileInfo.FileName);
                    // Rows sharing a folder open it once. The all-users and per-user rows of one
                    // application lie in different folders, so selecting both opens two windows.
                    if (directories.Contains(directory))
                    {
                        continue;
                    }

                    directories.Add(directory);
                }

                if (directories.Count == 0)
                {
                    return;
                }

                foreach (var directory in directories)
                {
                    // Each folder path is passed as the process file name, so one process is
                    // started for each distinct folder.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = directory,
                    };
                    Process.Start(startInfo);
                }
            });
        }

        /// <summary>
        /// コマンドプロンプトを開くメニュー項目クリックイベント
        /// </summary>
        /// <param name="sender"> イベントのソース </param>
        /// <param name="e"> イベントのパラメータ </param>
        private void toolStripMenuItemCommandPrompt_Click(object sender, EventArgs e)
        {
            // Same guards and index handling as the open-folder item; only the started process
            // differs.
            if (listViewSettingFile.SelectedItems.Count == 0)
            {
                return;
            }
            var applicationName = this.SelectedApplicationName();
            if (string.IsNullOrWhiteSpace(applicationName))
            {
                return;
            }

            Task.Run(() =>
            {
                var directories = new List<string>();
                var selectedIndices = new List<int>();
                this.Invoke(
                    new Action(() =>
                    {
                        foreach (var selectedIndex in listViewSettingFile.SelectedIndices)
                        {
                            selectedIndices.Add((int)selectedIndex);
                        }
                    }));

                // Duplicate folders are dropped, so each folder gets one prompt window however
                // many of its files are selected.
                foreach (var selectedIndex in selectedIndices)
                {
                    if (mListViewFileInfos.Count <= selectedIndex)
                    {
                        continue;
                    }

                    var settingFileInfo = mListViewFileInfos[selectedIndex];
                    var directory = Path.GetDirectoryName(settingFileInfo.FileName);
                    if (directories.Contains(directory))
                    {
                        continue;
                    }

                    directories.Add(directory);
                }

                if (directories.Count == 0)
                {
                    return;
                }

                foreach (var directory in directories)
                {
                    // Starts cmd.exe through the shell with the working directory set to the
                    // folder, so the prompt opens already inside it.
                    var process = new Process
                    {
                        StartInfo =
                        {
                            FileName = "cmd.exe",
                            UseShellExecute = true,
                            WorkingDirectory = directory,
                        },
                    };
                    process.Start();
                }
            });
        }

        /// <summary>
        /// 設定ファイルを削除するメニュー項目クリックイベント
        /// </summary>
        /// <param name="sender"> イベントのソース </param>
        /// <param name="e"> イベントのパラメータ </param>
        private void toolStripMenuItemRemove_Click(object sender, EventArgs e)
        {
            // This handler also runs from the Delete shortcut key, so it repeats the selection and
            // application guards that the context menu's Opening handler applies.
            if (listViewSettingFile.SelectedItems.Count == 0)
            {
                return;
            }
            var applicationName = this.SelectedApplicationName();
            if (string.IsNullOrWhiteSpace(applicationName))
            {
                return;
            }

            Task.Run(() =>
            {
                // Disables the controls for the whole task; the finally block below re-enables
                // them on every exit path.
                this.TaskStarted();
                try
                {
                    var fileInfos = new List<SettingFileInfo>();
                    var selectedIndices = new List<int>();
                    this.Invoke(
                        new Action(() =>
                        {
                            foreach (var selectedIndex in listViewSettingFile.SelectedIndices)
                            {
                                selectedIndices.Add((int)selectedIndex);
                            }
                        }));

                    // Only existing files are kept, which matches how the Opening handler decides
                    // whether the delete item is enabled.
                    foreach (var selectedIndex in selectedIndices)
                    {
                        if (mListViewFileInfos.Count <= selectedIndex ||
                            !File.Exists(mListViewFileInfos[selectedIndex].FileName))
                        {
                            continue;
                        }

                        fileInfos.Add(mListViewFileInfos[selectedIndex]);
                    }

                    // If none of the selected files exist, the task ends without a prompt.
                    if (fileInfos.Count == 0)
                    {
                        return;
                    }

                    // The process check runs on the UI thread and shows its own message; a running
                    // process cancels the delete before the confirmation prompt.
                    var isProcessRunning = false;
                    this.Invoke(
                        new Action(() =>
                        {
                            isProcessRunning = this.IsProcessRunning();
                        }));
                    if (isProcessRunning)
                    {
                        return;
                    }

                    // Each line of the prompt names whose copy is meant: "All Users" for the
                    // common file, or the current Windows user name for the per-user file.
                    var userName = $"ユーザー {Environment.UserName}";
                    var showFileNames = new List<string>();
                    foreach (var fileInfo in fileInfos)
                    {
                        showFileNames.Add(
                            $"{(fileInfo.AllUsers ? "All Users" : userName)} の " +
                            $"{Path.GetFileName(fileInfo.FileName)}");
                    }

                    // One confirmation covers every file: the names one per line, then the
                    // question. The default button is No, so pressing Enter does not delete.
                    var removeMessage =
                        $"{string.Join("\n", showFileNames.ToArray())}\n\n" +
                        $"を削除します。よろしいですか？";
                    // Starts at Cancel, so only an explicit Yes lets the delete go ahead.
                    var result = DialogResult.Cancel;
                    this.Invoke(
                        new Action(() =>
                        {
                            result = MessageBoxEx.Show(
                                this,
                                removeMessage,
                                "確認",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Exclamation,
                                MessageBoxDefaultButton.Button2);
                        }));
                    if (result == DialogResult.Yes)
                    {
                        var errorFileNames = new List<string>();
                        foreach (var fileInfo in fileInfos)
                        {
                            // Each file gets its own default Retry, about three seconds, before it
                            // is reported. The remaining files are still tried after one fails.
                            var isOk = Retry(() =>
                            {
                                try
                                {
                                    // Any exception counts as a failed attempt; the files were
                                    // checked to exist before the prompt.
                                    File.Delete(fileInfo.FileName);
                                }
                                catch
                                {
                                    return false;
                                }

                                return true;
                            });
                            if (!isOk)
                            {
                                errorFileNames.Add(fileInfo.FileName);
                            }
                        }

                        // The failed full paths are listed one per line; the rows themselves are
                        // refreshed by the watchers.
                        if (0 < errorFileNames.Count)
                        {
                            this.Invoke(
                                new Action(() =>
                                {
                                    MessageBoxEx.Show(
                                        this,
                                        $"設定ファイルの削除に失敗しました。\n\n" +
                                        $"{string.Join("\n", errorFileNames.ToArray())}\n\n" +
                                        $"※ 他のプロセスが設定ファイルを使用している、などが考えられます。",
                                        "確認",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Exclamation,
                                        MessageBoxDefaultButton.Button1);
                                }));
                        }
                    }
                }
                finally
                {
                    this.TaskFinished();
                }
            });
        }

        /// <summary>
        /// アプリケーションが起動されている場合、メッセージ表示
        /// </summary>
        /// <returns> true ... 起動されている </returns>
        private bool IsProcessRunning()
        {
            // Must run on the UI thread: it reads the combo box through SelectedApplicationName
            // and shows a message box owned by the form. Without a known application it reports
            // false, so callers carry on.
            var applicationName = this.SelectedApplicationName();
            if (string.IsNullOrWhiteSpace(applicationName) ||
                !mSettingFileInfos.ContainsKey(applicationName) ||
                !mProcessInfos.ContainsKey(applicationName))
            {
                return false;
            }

            // Every process name listed for the application is counted. For example, an
            // application with a main program and a service counts both, and any non-zero total
            // blocks the operation.
            var count = 0;
            foreach (var processName in mProcessInfos[applicationName])
            {
                count += Process.GetProcessesByName(processName).Length;
            }

            if (0 < count)
            {
                // The extra advice to stop a service is added only when the application has at
                // least one all-users setting file in its table.
                var containsAllUsers = false;
                foreach (var settingFileInfo in mSettingFileInfos[applicationName])
                {
                    if (!settingFileInfo.AllUsers)
                    {
                        continue;
                    }

                    containsAllUsers = true;
                    break;
                }

                MessageBoxEx.Show(
                    this,
                    $"{applicationName} が起動しています。{applicationName} を終了してください。" +
                    (containsAllUsers ? "\n\n※ サービスをインストールして実行中の場合は、サービスを一時的に停止してください。" : ""),
                    "確認",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation,
                    MessageBoxDefaultButton.Button1);
                // True tells the caller to abort; the user has already seen why.
                return true;
            }

            return false;
        }

        /// <summary>
        /// アプリケーション選択されていなければ null 返却
        /// </summary>
        /// <returns> アプリケーション名 </returns>
        private string SelectedApplicationName()
        {
            // Before FormMain_Load adds the columns, no application counts as selected. This keeps
            // early events from building rows before the tables and paths are ready.
            if (listViewSettingFile.Columns.Count == 0)
            {
                return null;
            }

            // An empty combo box, or one with no selection, yields null.
            if (comboBoxApplication.SelectedIndex < 0)
            {
                return null;
            }

            // The data source is a list of strings with no value member, so SelectedValue is the
            // selected name itself.
            var applicationName = (string)comboBoxApplication.SelectedValue;
            // Only names from the fixed list pass, so callers can index the lookup tables with the
            // result.
            if (!mApplicationNames.Contains(applicationName))
            {
                return null;
            }
            return applicationName;
        }

        /// <summary>
        /// 設定ファイル情報取得
        /// </summary>
        /// <param name="applicationName"> アプリケーション名 </param>
        /// <param name="settingFileInfo"> 設定ファイル情報 </param>
        /// <returns> 設定ファイル情報 </returns>
        private SettingFileInfo GetSettingFileInfoReal(
            string applicationName,
            SettingFileInfo settingFileInfo)
        {
            // A blank application name, a null entry or a blank file name gives null, and
            // UpdateSettingFileInfo then skips that entry.
            if (string.IsNullOrWhiteSpace(applicationName) ||
                settingFileInfo == null ||
                string.IsNullOrWhiteSpace(settingFileInfo.FileName))
            {
                return null;
            }

            // The AllUsers flag alone picks the root: the common data folder for all-users
            // entries, the roaming data folder for the others. Under that root the path always
            // continues with the company folder, then the application folder, then the file name.
            if (settingFileInfo.AllUsers)
            {
                var fileName = Path.Combine(new string[]
                {
                    mCommonApplicationData,
                    mCompanyName,
                    applicationName,
                    settingFileInfo.FileName,
                });
                // Returns a new object, leaving the table entry unchanged. FileName now holds the
                // full path, FileInfo is null when the file is absent, and Required is not copied,
                // so callers read it from the original entry.
                return new SettingFileInfo
                {
                    FileName = fileName,
                    AllUsers = true,
                    FileInfo = File.Exists(fileName) ? new FileInfo(fileName) : null,
                };
            }

            {
                // Per-user case: the same layout as above, rooted at the roaming data folder.
                var fileName = Path.Combine(new string[]
                {
                    mUserApplicationData,
                    mCompanyName,
                    applicationName,
                    settingFileInfo.FileName,
                });
                return new SettingFileInfo
                {
                    FileName = fileName,
                    AllUsers = false,
                    FileInfo = File.Exists(fileName) ? new FileInfo(fileName) : null,
                };
            }
        }

        /// <summary>
        /// アプリケーション情報を更新
        /// </summary>
        private void UpdateApplicationInfo()
        {
            // An application is listed only when its folder exists under the per-user company
            // folder, in the order of the fixed name list. An application with only all-users
            // files is therefore not offered.
            var applicationNames = new List<string>();
            foreach (var applicationName in mApplicationNames)
            {
                // Only the per-user folder is tested, even when this method runs because the
                // common tree changed.
                if (!Directory.Exists(
                        Path.Combine(new string[]
                            {
                                mUserApplicationData,
                                mCompanyName,
                                applicationName,
                            })))
                {
                    continue;
                }

                applicationNames.Add(applicationName);
            }

            // If the combo box already holds the same names in the same order, nothing is reset.
            // This keeps the selection and list untouched on the frequent watcher events that
            // change nothing.
            if (comboBoxApplication.Items.Count == applicationNames.Count)
            {
                var count = 0;
                for (var i = 0; i < applicationNames.Count; ++i)
                {
                    if (comboBoxApplication.Items[i].ToString() == applicationNames[i])
                    {
                        ++count;
                    }
                }

                if (applicationNames.Count == count)
                {
                    return;
                }
            }

            // While the token is alive, IsManaging is true, so the SelectedIndexChanged events
            // fired by the new data source skip their own refresh. The single refresh happens at
            // the end of this method.
            using (mManageApplicationNameCombobox.StartManaging())
            {
                comboBoxApplication.DataSource = applicationNames;
            }
            // With no remembered selection, whatever the new data source selected, normally its
            // first name, becomes the remembered one; an empty list leaves it unset.
            if (string.IsNullOrWhiteSpace(mSelectedApplicationNameBefore))
            {
                if (comboBoxApplication.SelectedItem != null)
                {
                    mSelectedApplicationNameBefore = (string)comboBoxApplication.SelectedItem;
                }
            }
            else
            {
                // A remembered name that is still listed is selected again. For example, if the
                // user had chosen the third name and a new folder appears for another application,
                // the third name stays selected.
                if (0 <= comboBoxApplication.FindStringExact(mSelectedApplicationNameBefore))
                {
                    comboBoxApplication.SelectedItem = mSelectedApplicationNameBefore;
                }
                else
                {
                    // The remembered name has vanished, so the new default selection, or null for
                    // an empty list, takes its place.
                    mSelectedApplicationNameBefore = (string)comboBoxApplication.SelectedItem;
                }
            }

            // Drops are allowed only while at least one application is listed, since a drop needs
            // a selected application.
            listViewSettingFile.AllowDrop = (0 < applicationNames.Count);
            // Cleared here because UpdateSettingFileInfo leaves the list untouched when no
            // application is selected; without this, stale rows could remain.
            listViewSettingFile.Items.Clear();

            // Rebuilds the rows for whatever is now selected; it returns early if nothing is.
            this.UpdateSettingFileInfo();
        }

        /// <summary>
        /// 設定ファイル情報リストを更新
        /// </summary>
        private void UpdateSettingFileInfo()
        {
            // With no valid selection, the list is left as it was. UpdateApplicationInfo clears
            // it before calling this method.
            var applicationName = this.SelectedApplicationName();
            if (string.IsNullOrWhiteSpace(applicationName) ||
                !mSettingFileInfos.ContainsKey(applicationName))
            {
                return;
            }

            // Suspends drawing while every row is rebuilt and the columns are resized; EndUpdate
            // at the end resumes it.
            listViewSettingFile.BeginUpdate();

            var items = listViewSettingFile.Items;
            items.Clear();

            // mListViewFileInfos is rebuilt together with the rows, so index i in the ListView
            // always refers to element i here.
            mListViewFileInfos.Clear();

            // Entries are shown in the table's order, so the all-users rows come first where the
            // table lists them first.
            foreach (var settingFileInfo in mSettingFileInfos[applicationName])
            {
                var fileInfo = this.GetSettingFileInfoReal(applicationName, settingFileInfo);
                if (fileInfo == null)
                {
                    continue;
                }
                // An optional file is shown only when it exists, while a required one always gets
                // a row. A missing required file shows "-" for date and size, yet still has a full
                // path for copy targets and opening its folder.
                if (!settingFileInfo.Required &&
                    fileInfo.FileInfo == null)
                {
                    continue;
                }

                // MinValue works as a "no file" marker for both date and size; a real file never
                // has these values, so the "-" tests below are unambiguous.
                var lastWriteTime = DateTime.MinValue;
                var length = long.MinValue;
                if (fileInfo.FileInfo != null)
                {
                    lastWriteTime = fileInfo.FileInfo.LastWriteTime;
                    length = fileInfo.FileInfo.Length;
                }

                // The second column shows the bare name from the table, while the row's entry in
                // mListViewFileInfos keeps the full path. A 12345-byte file shows "12,345".
                items.Add(new ListViewItem(
                    new string[]
                    {
                    settingFileInfo.AllUsers ? "All Users" : Environment.UserName,
                    settingFileInfo.FileName,
                    lastWriteTime == DateTime.MinValue
                        ? "-"
                        : lastWriteTime.ToString("yyyy/MM/dd HH:mm:ss"),
                    length == long.MinValue
                        ? "-"
                        : length.ToString("#,0"),
                    }));
                // Added only when a row is added, which keeps the index match with the ListView
                // rows.
                mListViewFileInfos.Add(fileInfo);
            }

            // The columns are first sized to their content, then raised to a minimum width and
            // widened by a fixed margin.
            listViewSettingFile.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
            // One minimum per column, in the order the load handler adds them. For example, a date
            // column auto-sized to 60 px becomes 80 and then 88 with the margin.
            var columnWidths = new List<int> { 80, 100, 80, 80 };
            var columns = listViewSettingFile.Columns;
            for (var i = 0; i < columns.Count; ++i)
            {
                var minWidth = columnWidths[i];
                if (columns[i].Width < minWidth)
                {
                    columns[i].Width = minWidth;
                }
                // The 8-pixel margin is added on every rebuild to the freshly auto-sized width, so
                // widths do not grow from one refresh to the next.
                columns[i].Width = columns[i].Width + 8; // Margin
            }

            // Drawing resumes here; every exit after BeginUpdate passes this line.
            listViewSettingFile.EndUpdate();
        }

        /// <summary>
        /// 処理開始、コントロールを操作不可にする
        /// </summary>
        private void TaskStarted()
        {
            // Invoke lets the background tasks call this directly. It blocks until both controls
            // are disabled, so the user cannot change the selection or start another drag, drop or
            // menu action while the task uses them.
            this.Invoke(
                new Action(() =>
                {
                    comboBoxApplication.Enabled = false;
                    listViewSettingFile.Enabled = false;
                }));
        }

        /// <summary>
        /// 処理完了、コントロールを操作可能にする
        /// </summary>
        private void TaskFinished()
        {
            // Reverses TaskStarted; the tasks call it from a finally block, so the controls come
            // back even after an early return.
            this.Invoke(
                new Action(() =>
                {
                    listViewSettingFile.Enabled = true;
                    comboBoxApplication.Enabled = true;
                }));
        }

        /// <summary>
        /// ファイルシステムウォッチャー区分
        /// </summary>
        enum WatcherType
        {
            /// <summary>
            /// Keys of the form's watcher table: each root folder has one always-present watcher,
            /// and each company folder under a root has one that exists only while that folder
            /// does.
            /// </summary>
            UserApplicationData,
            UserSettingFile,
            CommonApplicationData,
            CommonSettingFile,
        }

        /// <summary>
        /// 設定ファイル情報
        /// </summary>
        private class SettingFileInfo
        {
            /// <summary> ファイル名 </summary>
            public string FileName { get; set; }

            /// <summary> 全ユーザー共通か </summary>
            public bool AllUsers { get; set; }

            /// <summary> 必須か (表示対象とする) </summary>
            public bool Required { get; set; }

            /// <summary> 登録された設定ファイル情報 </summary>
            public FileInfo FileInfo { get; set; }
        }

        /// <summary>
        /// 関連コントロール管理クラス
        /// </summary>
        protected class ManageVariously
        {
            /// <summary> 管理状態数のカウンター </summary>
            private readonly List<int> mCounter;

            /// <summary>
            /// コンストラクタ
            /// </summary>
            public ManageVariously()
            {
                // The count sits in a one-element list so every Token shares the same slot by
                // reference. Nested StartManaging calls then stack: two live tokens make it 2.
                mCounter = new List<int>() { 0 };
            }

            /// <summary> 管理状態か </summary>
            public bool IsManaging
            {
                get
                {
                    // True while at least one token from StartManaging has not yet been disposed.
                    return 0 < mCounter[0];
                }
            }

            /// <summary>
            /// 管理状態の開始
            /// </summary>
            public Token StartManaging()
            {
                // Each call raises the count by one; the caller must dispose the returned token,
                // normally with a using block, to lower it again.
                return new Token(mCounter);
            }

            /// <summary>
            /// 管理状態内
            /// </summary>
            public class Token
             : IDisposable
            {
                /// <summary> 管理状態数のカウンター </summary>
                private readonly List<int> mCounter;

                /// <summary> 破棄済みか </summary>
                private bool disposed;
                /// <summary> Dispose 用オブジェクト </summary>
                private readonly object thisForLock = new object();

                /// <summary>
                /// コンストラクタ
                /// </summary>
                public Token(List<int> counter)
                {
                    // Keeps a reference to the manager's list rather than a copy, so the increment
                    // below and the later decrement change the count the manager reads.
                    mCounter = counter;
                    ++mCounter[0];
                }

                /// <summary>
                /// 破棄 (IDisposable)
                /// </summary>
                public void Dispose()
                {
                    // The flag under the lock lets Dispose lower the count only once, however
                    // often it is called.
                    lock (thisForLock)
                    {
                        if (disposed)
                        {
                            return;
                        }

                        // GC.SuppressFinalize keeps the finalizer from running Dispose(false)
                        // later and lowering the count a second time.
                        this.Dispose(true);
                        GC.SuppressFinalize(this);
                        disposed = true;
                    }
                }

                /// <summary>
                /// 破棄
                /// </summary>
                protected virtual void Dispose(bool disposing)
                {
                    // Lowers the shared count but never below zero, so the count cannot turn
                    // negative.
                    if (0 < mCounter[0])
                    {
                        --mCounter[0];
                    }
                }

                /// <summary> デストラクタ </summary>
                ~Token()
                {
                    // A token that was never disposed lowers the count when the finalizer collects
                    // it, so IsManaging does not stay true forever.
                    this.Dispose(false);
                }
            }
        }
    }
}
