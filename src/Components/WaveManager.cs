/*
 * Keeps a SQLite cache of per-file waveform peaks and loudness, and fills it with background work.
 * GetWaveAsync queues models for one database worker. That worker hashes each file and loads the
 * cached row when the stored MD5 matches; otherwise it passes the model through its progress event
 * to one of four analyze workers. Each analyze worker decodes the file in blocks, keeps a min/max
 * pair per column and measures loudness, then queues its result back to the database worker to be
 * inserted or updated. While a worker is busy, models wait in temp lists that completion handlers
 * move into process lists. All commands share one command object and one transaction, so Open must
 * succeed before anything is queued, and Close prunes expired rows, commits and releases the
 * connection.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using FrameworkLibrary.Components;
using FrameworkLibrary.Models;
using Volt.Models;

namespace Volt.Components
{
    public static class WaveManager
    {
        public static class Config
        {
            /// <summary>
            /// Age in days after which OptimizeDatabase deletes a row, measured from its AddDate;
            /// with the default of 30, rows last written more than 30 days ago are removed on the
            /// next Close.
            /// </summary>
            public static int CacheClearDays { get; set; }

            static Config()
            {
                CacheClearDays = 30;
            }
        }

        #region private const

        /// <summary>
        /// Created inside MainWindow.Config.AppDataDirectory by Open.
        /// </summary>
        private const string DATABASE_FILE_NAME = "wavecache.db";
        /// <summary>
        /// Used in every statement; the CREATE text built from it in Open must match the stored
        /// schema text exactly, or Open tries to create the table again.
        /// </summary>
        private const string LIBRARY_TABLE_NAME = "WAVE_TABLE_1";
        /// <summary>
        /// Number of analyze workers made in the static constructor, so at most this many files are
        /// decoded at once; further models wait in _analyzeTempModels.
        /// </summary>
        private const int WORKER_COUNT = 4;

        #endregion


        #region private Field

        /// <summary>
        /// The connection, command and transaction are shared by every database step: each query
        /// overwrites CommandText and Parameters, and SQLite allows one transaction per connection.
        /// </summary>
        private static SQLiteConnection _sqlConnection = null;
        private static SQLiteCommand _sqlCommand = null;
        private static SQLiteTransaction _sqlTran = null;

        /// <summary>
        /// The single worker for cache work; each run handles either wave lookups
        /// (_waveProcessModels) or database writes (_addDatabaseProcessModels), with lookups taking
        /// priority.
        /// </summary>
        private static BackgroundWorker _databaseWorker = new BackgroundWorker();
        /// <summary>
        /// Batch read by the current lookup run; cleared in the completion handler.
        /// </summary>
        private static List<WaveModel> _waveProcessModels = new List<WaveModel>();
        /// <summary>
        /// Lookup requests that arrived while the database worker was busy; moved into
        /// _waveProcessModels when a run completes.
        /// </summary>
        private static List<WaveModel> _waveTempModels = new List<WaveModel>();
        /// <summary>
        /// Analyzed models waiting to be written; moved into _addDatabaseProcessModels only when no
        /// lookups are waiting.
        /// </summary>
        private static List<WaveModel> _addDatabaseTempModels = new List<WaveModel>();
        /// <summary>
        /// Batch written by the current write run.
        /// </summary>
        private static List<WaveModel> _addDatabaseProcessModels = new List<WaveModel>();

        private static List<BackgroundWorker> _analyzeWorkers = new List<BackgroundWorker>();
        /// <summary>
        /// Models waiting for a free analyze worker, taken first-in first-out as workers complete.
        /// </summary>
        private static List<WaveModel> _analyzeTempModels = new List<WaveModel>();

        #endregion


        /// <summary>
        /// Raised for a model whose file cannot be read by GetFileInfo, either from UpdateWave on
        /// the caller's thread or from the database worker's DoWork on its background thread.
        /// </summary>
        public delegate void FindInvalidFileHandler(WaveModel model);
        public static event FindInvalidFileHandler FindInvalidFile;

        /// <summary>
        /// True while the database worker or any analyze worker is running; Cancel polls this and
        /// OptimizeDatabase refuses to run while it is true.
        /// </summary>
        public static bool IsBusy
        {
            get
            {
                // If DatabaseWorker busy
                // or analyze worker busy
                // _analyzeWorkers = [ |*|, | |, | |, | | ] 에서 |*| 가 Busy
                if (_databaseWorker.IsBusy || _analyzeWorkers.Where(x => x.IsBusy).Any())
                    return true;

                else
                    return false;
            }
        }

        #region Constructor

        /// <summary>
        /// Creates the WORKER_COUNT analyze workers and wires every worker to its handlers once, so
        /// the handlers are shared and each one finds its models through event arguments and the
        /// static lists.
        /// </summary>
        static WaveManager()
        {
            for (int i = 0; i < WORKER_COUNT; i++)
            {
                BackgroundWorker newWorker = new BackgroundWorker();
                newWorker.WorkerReportsProgress = true;
                newWorker.WorkerSupportsCancellation = true;
                newWorker.DoWork += new DoWorkEventHandler(analyzeWorker_DoWork);
                newWorker.ProgressChanged += new ProgressChangedEventHandler(analyzeWorker_ProgressChanged);
                newWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(analyzeWorker_RunWorkerCompleted);

                _analyzeWorkers.Add(newWorker);
            }

            _databaseWorker.WorkerSupportsCancellation = true;
            _databaseWorker.WorkerReportsProgress = true;
            _databaseWorker.DoWork += new DoWorkEventHandler(_databaseWorker_DoWork);
            _databaseWorker.ProgressChanged += new ProgressChangedEventHandler(_databaseWorker_ProgressChanged);
            _databaseWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_databaseWorker_RunWorkerCompleted);
        }

        #endregion


        #region Method

        /// <summary>
        /// While true, the database worker's completion handler leaves the shared transaction open
        /// when it has nothing left to do, so a longer file scan is written in one transaction.
        /// </summary>
        static bool _isGettingFiles = false;
        public static void SetGettingFiles(bool isGettingFiles)
        {
            _isGettingFiles = isGettingFiles;
        }


        /// <summary>
        /// Queues one model for a cache lookup. StartTransaction needs the connection from Open;
        /// the model is either started right away or parked until the running batch completes.
        /// </summary>
        public static void GetWaveAsync(WaveModel model)
        {
            // Reuses the open transaction if there is one, so many calls add to a single commit.
            StartTransaction();

            // 1. databaseWorker가 바쁠때
            if (_databaseWorker.IsBusy)
            {
                // While the database worker is busy, the model waits in the temp list. The
                // database worker's completion handler picks it up.
                _waveTempModels.Add(model);
            }
            // 2. databaseWorker가 바쁘지 않을 때.
            else
            {
                _waveProcessModels.Add(model);
                _databaseWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Same as the single-model overload, for every model in the collection; the collection is
        /// copied with ToList before it is added.
        /// </summary>
        public static void GetWaveAsync(WaveModelCollection models)
        {
            StartTransaction();

            // 1. databaseWorker가 바쁠때
            if (_databaseWorker.IsBusy)
            {
                _waveTempModels.AddRange(models.ToList());
            }
            // 2. databaseWorker가 바쁘지 않을 때.
            else
            {
                _waveProcessModels.AddRange(models.ToList());
                _databaseWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Sends a model straight to analysis without the cache lookup. A file that is gone raises
        /// FindInvalidFile; otherwise the first idle analyze worker takes it, or it waits in
        /// _analyzeTempModels.
        /// </summary>
        public static void UpdateWave(WaveModel model)
        {
            // 1. 파일이 사라짐
            if (!model.GetFileInfo())
            {
                if (FindInvalidFile != null)
                    FindInvalidFile(model);
            }
            // 2. 파일이 존재함
            else
            {
                // Lazy query, so IsBusy is checked at the moment Any and First run.
                var freeWorkers = _analyzeWorkers.Where(x => x.IsBusy == false);


                // 2-1. 빈 Worker가 있으면
                if (freeWorkers.Any() == true)
                    freeWorkers.First().RunWorkerAsync(model);

                // 2-2. 빈 Worker가 없으면
                else
                    _analyzeTempModels.Add(model);
            }
        }

        /// <summary>
        /// CancelAsync only sets a flag that DoWork checks between models or decode blocks, so this
        /// waits for the workers to reach that check.
        /// </summary>
        public static void Cancel()
        {
            if (!IsBusy)
                return;

            _databaseWorker.CancelAsync();

            foreach (var worker in _analyzeWorkers)
                worker.CancelAsync();

            // 모두다 끝날때까지 기다림
            while (IsBusy)
            {
                // Blocks the caller, polling IsBusy every 100 ms and calling Utility.DoEvents
                // between polls until every worker has stopped.
                Utility.DoEvents();
                Thread.Sleep(100);
            }
        }

        #endregion


        #region SQL function

        /// <summary>
        /// Opens or creates the cache file and makes sure the table exists. Everything runs inside
        /// a transaction that is committed before returning; on any exception the message is shown
        /// and Close tears the state down.
        /// </summary>
        public static void Open()
        {
            // AppData Path 확인
            if (!Directory.Exists(MainWindow.Config.AppDataDirectory))
                Directory.CreateDirectory(MainWindow.Config.AppDataDirectory);

            // 라이브러리 파일생성
            string filepath = Path.Combine(MainWindow.Config.AppDataDirectory, DATABASE_FILE_NAME);

            try
            {
                _sqlConnection = new SQLiteConnection("Data Source=" + filepath);
                _sqlCommand = _sqlConnection.CreateCommand();
                _sqlConnection.Open();

                // Schema check and creation share one transaction, committed by EndTransaction
                // below.
                StartTransaction();

                #region 테이블이 없으면 테이블 생성

                // CREATE TABLE WAVE_TABLE_1 ( Filename STRING PRIMARY KEY, MD5 STRING, FileSize LONG, DateModified LONG, ChannelCount INT, Bit INT, SampleRate INT, Duration DOUBLE, SampleCount LONG, WaveLeftMaxs BINARY, WaveLeftMins BINARY, WaveRightMaxs BINARY, WaveRightMins BINARY, Loudness DOUBLE, AddDate LONG)
                string protoString = @"CREATE TABLE " + LIBRARY_TABLE_NAME + " ( "
                   + "Filename STRING PRIMARY KEY, "
                   + "MD5 STRING, "
                   + "FileSize LONG, "
                   + "DateModified LONG, "
                   + "ChannelCount INT, "
                   + "Bit INT, "
                   + "SampleRate INT, "
                   + "Duration DOUBLE, "
                   + "SampleCount LONG, "
                   + "WaveLeftMaxs BINARY, "
                   + "WaveLeftMins BINARY, "
                   + "WaveRightMaxs BINARY, "
                   + "WaveRightMins BINARY, "
                   + "Loudness DOUBLE, "
                   + "AddDate LONG)";


                // Set only when a sqlite_master row for the table carries a column equal to
                // protoString; sqlite_master keeps each table's CREATE text in its sql column.
                bool hasTable = false;

                _sqlCommand.CommandText = "SELECT * FROM sqlite_master WHERE type='table' AND name='" + LIBRARY_TABLE_NAME + "'";
                _sqlCommand.ExecuteNonQuery();

                using (var dataReader = _sqlCommand.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        for (int i = 0; i < dataReader.FieldCount; i++)
                        {
                            // Exact string comparison, so a table whose stored CREATE text differs
                            // in any character counts as missing.
                            if (dataReader[i].ToString() == protoString)
                            {
                                hasTable = true;
                                break;
                            }
                        }
                    }
                }

                // The table is created only when the check above found no matching CREATE text.
                if (!hasTable)
                {
                    _sqlCommand.CommandText = protoString;
                    _sqlCommand.ExecuteNonQuery();
                }
                #endregion

                EndTransaction();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                // Close also runs on failure, disposing whatever was created before the exception.
                Close();
            }
        }

        /// <summary>
        /// OptimizeDatabase has to run first, while the command and connection still exist; any
        /// pending transaction is then committed before the connection is closed.
        /// </summary>
        public static void Close()
        {
            OptimizeDatabase();

            if (_sqlCommand != null)
            {
                _sqlCommand.Dispose();
                _sqlCommand = null;
            }

            // Commits work still held by the shared transaction, such as lookups whose batch never
            // reached EndTransaction.
            if (_sqlTran != null)
            {
                _sqlTran.Commit();
                _sqlTran.Dispose();
                _sqlTran = null;
            }

            if (_sqlConnection != null)
            {
                _sqlConnection.Close();
                _sqlConnection.Dispose();
                _sqlConnection = null;
            }
        }

        /// <summary>
        /// Starts a transaction only when none is pending, so repeated calls share one; throws if
        /// Open has not created the connection.
        /// </summary>
        private static void StartTransaction()
        {
            if (_sqlTran == null)
                _sqlTran = _sqlConnection.BeginTransaction();
        }

        /// <summary>
        /// Commits and drops the reference; the next StartTransaction opens a fresh transaction.
        /// </summary>
        private static void EndTransaction()
        {
            if (_sqlTran != null)
            {
                _sqlTran.Commit();
                _sqlTran = null;
            }
        }

        /// <summary>
        /// Returns true when a cached row for the lowercased filename has the same MD5 as the
        /// model, after copying its stored fields into model.Sound and the wave buffers. On an MD5
        /// mismatch or no row, it returns false and the caller decides whether to analyze.
        /// </summary>
        private static bool GetFromDatabase(WaveModel model)
        {
            // Dispatcher.Invoke runs the lambda synchronously on the UI thread and blocks the
            // database worker until it returns, so the shared command is used from that thread
            // here.
            return (bool)Application.Current.Dispatcher.Invoke(new Func<bool>(() =>
            {
                if (_sqlCommand == null)
                    return true;


                try
                {
                    _sqlCommand.CommandText = "SELECT * FROM " + LIBRARY_TABLE_NAME
                        + " WHERE Filename = @filename LIMIT 1";
                    _sqlCommand.Parameters.Clear();
                    // Filenames are stored lowercased, so lookups differing only in case find the
                    // same row.
                    _sqlCommand.Parameters.Add(new SQLiteParameter("@filename", model.Sound.Filename.ToLower()));

                    using (var dataReader = _sqlCommand.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            // DB의 MD5와 비교해서 같으면
                            if (model.MD5 == dataReader[1].ToString())
                            {
                                // Column indexes follow the CREATE order: 1 MD5, 2 FileSize, 3
                                // DateModified as file time, 4 ChannelCount, 5 Bit, 6 SampleRate,
                                // 7 Duration, 8 SampleCount, 9 to 12 the wave byte arrays, 13
                                // Loudness.
                                model.Sound.FileSize = (long)dataReader[2];
                                model.Sound.DateModified = DateTime.FromFileTime((long)dataReader[3]);
                                model.Sound.ChannelCount = (int)dataReader[4];
                                model.Sound.Bit = (int)dataReader[5];
                                model.Sound.SampleRate = (int)dataReader[6];
                                model.Sound.Duration = (double)dataReader[7];
                                model.Sound.SampleCount = (long)dataReader[8];

                                model.Sound.IsValid = true;
                                model.SetWaveBuffer((byte[])dataReader[9], (byte[])dataReader[10], (byte[])dataReader[11], (byte[])dataReader[12]);
                                // Loudness is stored as DOUBLE and narrowed to float for the
                                // model.
                                model.SetLoudnessBase((float)(double)dataReader[13]);

                                return true;
                            }

                            else
                            {
                                // A row exists but the file's content changed, so the model is
                                // flagged and the caller sends it to analysis.
                                model.RequireUpdateWave = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }

                // Reached when no row exists, the MD5 differs or the query threw.
                return false;
            }), null);
        }

        private static void OptimizeDatabase()
        {
            // Without an open connection (Open failed, or Close ran before) there is nothing to
            // clean.
            if (IsBusy || _sqlConnection == null || _sqlConnection.State != System.Data.ConnectionState.Open)
                return;

            // Cutoff in Windows file-time ticks, the same unit AddDate is written in; with
            // CacheClearDays 30, every row older than 30 days falls below it.
            string clearDateString = DateTime.Now.AddDays(-Config.CacheClearDays).ToFileTime().ToString();

            // 만료되는 캐시가 있는지 알아냄.
            bool hasExpiredCache = false;

            // A one-row probe, so the DELETE and VACUUM run only when something has expired.
            _sqlCommand.CommandText = "SELECT AddDate FROM " + LIBRARY_TABLE_NAME + " WHERE AddDate < '" + clearDateString + "' LIMIT 1";

            using (var dataReader = _sqlCommand.ExecuteReader())
            {
                while (dataReader.Read())
                {
                    hasExpiredCache = true;
                    break;
                }
            }

            // 만료되는 캐시가 있으면 데이터 삭제 실행
            if (hasExpiredCache)
            {
                // Deletes every expired row in the shared transaction.
                _sqlCommand.CommandText = "DELETE FROM " + LIBRARY_TABLE_NAME + " WHERE AddDate < " + clearDateString;
                _sqlCommand.ExecuteNonQuery();

                // VACUUM rebuilds the file to reclaim space from the deleted rows, so it runs only
                // after a deletion. It cannot run inside a transaction, so the shared one is
                // committed first.
                EndTransaction();
                _sqlCommand.CommandText = "VACUUM";
                _sqlCommand.ExecuteNonQuery();
            }
        }

        #region _databaseWorker

        /// <summary>
        /// A run handles lookups when _waveProcessModels has items, otherwise writes for
        /// _addDatabaseProcessModels, never both. Cancellation is checked before each lookup model.
        /// </summary>
        private static void _databaseWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            #region 웨이브 불러오기

            // Lookups take priority; the completion handler restarts the worker for writes once no
            // lookups are waiting.
            if (_waveProcessModels.Any())
            {
                foreach (WaveModel model in _waveProcessModels)
                {
                    if (_databaseWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }

                    // An empty hash is treated as a missing file, so the model is marked without a
                    // wave and no lookup is made.
                    model.MD5 = Utility.GetMD5(model.Filename);

                    // 파일이 없을 때
                    if (model.MD5 == string.Empty)
                        model.HasWave = false;

                    // 파일이 있을 때
                    else
                    {
                        // 데이터베이스에서 찾아봄.
                        var foundInDatabase = GetFromDatabase(model);

                        // 데이터베이스 값이 유효할 때
                        if (foundInDatabase)
                            model.HasWave = true;

                        // 데이터베이스에 값이 없을 때 (스캔 필요)
                        else
                        {
                            // Cache miss: the file info is read first so the analyze worker has
                            // channel count, sample rate and duration to work with.
                            if (!model.GetFileInfo())
                            {
                                if (FindInvalidFile != null)
                                    FindInvalidFile(model);
                            }
                            else
                            {
                                // ReportProgress carries the model to
                                // _databaseWorker_ProgressChanged, which starts an analyze worker
                                // or queues the model.
                                _databaseWorker.ReportProgress(0, model);
                            }
                        }
                    }
                }
            }

            #endregion


            #region updateModels로 DB 업데이트

            else if (_addDatabaseProcessModels.Any())
            {
                // Each model is written on its own; an exception shows a message and the loop
                // continues with the next model.
                foreach (WaveModel model in _addDatabaseProcessModels)
                {
                    try
                    {
                        #region DB Update 유무
                        // null means no row exists for the filename, true means the stored MD5
                        // differs and the row is rewritten, and false means it matches and nothing
                        // is written.
                        bool? isChanged = null;


                        _sqlCommand.CommandText = "SELECT * FROM " + LIBRARY_TABLE_NAME
                            + " WHERE Filename = @filename LIMIT 1";
                        _sqlCommand.Parameters.Clear();
                        _sqlCommand.Parameters.Add(new SQLiteParameter("@filename", model.Sound.Filename.ToLower()));

                        using (var dataReader = _sqlCommand.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                // MD5이 다르면 업데이트
                                isChanged = (model.MD5 != dataReader[1].ToString());
                            }
                        }
                        #endregion


                        #region DB 수정 (Database Update)

                        if (isChanged == true)
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("UPDATE ");
                            sb.Append(LIBRARY_TABLE_NAME);
                            sb.Append(" SET ");

                            sb.Append("MD5 = @md5, ");
                            sb.Append("FileSize = " + model.FileSize + ", ");
                            sb.Append("DateModified = " + model.DateModified.ToFileTime() + ", ");
                            sb.Append("ChannelCount = " + model.ChannelCount + ", ");
                            sb.Append("Bit = " + model.Bit + ", ");
                            sb.Append("SampleRate = " + model.SampleRate + ", ");
                            sb.Append("Duration = @duration, ");
                            sb.Append("SampleCount = " + model.SampleCount + ", ");

                            sb.Append("WaveLeftMaxs = @leftMax, ");
                            sb.Append("WaveLeftMins = @leftMin, ");
                            sb.Append("WaveRightMaxs = @rightMax, ");
                            sb.Append("WaveRightMins = @rightMin, ");
                            
                            sb.Append("Loudness = @loudness, ");

                            // AddDate is reset to now on every write, so cache expiry counts from
                            // the last analysis, not the first.
                            sb.Append("AddDate = " + DateTime.Now.ToFileTime());


                            sb.Append(" WHERE Filename = @filename");


                            _sqlCommand.CommandText = sb.ToString();

                            _sqlCommand.Parameters.Clear();
                            // The key is the lowercased model filename, matching the form
                            // GetFromDatabase looks up.
                            _sqlCommand.Parameters.Add(new SQLiteParameter("@filename", model.Filename.ToLower()));
                            _sqlCommand.Parameters.Add(new SQLiteParameter("@md5", model.MD5));
                            _sqlCommand.Parameters.Add(new SQLiteParameter("@duration", model.Duration));
                            _sqlCommand.Parameters.Add(new SQLiteParameter("@loudness", model.LoudnessBaseDecibel));
                            _sqlCommand.Parameters.Add(new SQLiteParameter("@leftMax", Utility.FloatToByte(model.WaveLeftMaxs)));
                            _sqlCommand.Parameters.Add(new SQLiteParameter("@leftMin", Utility.FloatToByte(model.WaveLeftMins)));
                            _sqlCommand.Parameters.Add(new SQLiteParameter("@rightMax", Utility.FloatToByte(model.WaveRightMaxs)));
                            _sqlCommand.Parameters.Add(new SQLiteParameter("@rightMin", Utility.FloatToByte(model.WaveRightMins)));
                            
                            _sqlCommand.ExecuteNonQuery();
                        }
                        #endregion

                        #region DB 삽입
                        else if (isChanged == null)
                        {
                            // Values are listed in the table's column order because the INSERT
                            // names no columns.
                            StringBuilder sb = new StringBuilder();
                            sb.Append("INSERT INTO ");
                            sb.Append(LIBRARY_TABLE_NAME);
                            sb.Append(" VALUES( ");

                            sb.Append("@filename" + ", ");
                            sb.Append("@md5" + ", ");
                            sb.Append(model.FileSize + ", ");
                            sb.Append(model.DateModified.ToFileTime() + ", ");
                            sb.Append(model.ChannelCount + ", ");
                            sb.Append(model.Bit + ", ");
                            sb.Append(model.SampleRate + ", ");
                            sb.Append("@duration" + ", ");
                            sb.Append(model.SampleCount + ", ");

                            sb.Append("@leftMax" + ", ");
                            sb.Append("@leftMin" + ", ");
                            sb.Append("@rightMax" + ", ");
                            sb.Append("@rightMin" + ", ");
                            
                            sb.Append("@loudness" + ", ");

                            // The final value is AddDate, the current time in file-time ticks.
                            sb.Append(DateTime.Now.ToFileTime() + ")");

                            _sqlCommand.CommandText = sb.ToString();

                            _sqlCommand.Parameters.Clear();
                            _sqlCommand.Parameters.Add(new SQLiteParameter("@filename", model.Filename.ToLower()));
                            _sqlCommand.Parameters.Add(new SQLiteParameter("@md5", model.MD5));
                            _sqlCommand.Parameters.Add(new SQLiteParameter("@duration", model.Duration));
                            _sqlCommand.Parameters.Add(new SQLiteParameter("@loudness", model.LoudnessBaseDecibel));
                            _sqlCommand.Parameters.Add(new SQLiteParameter("@leftMax", Utility.FloatToByte(model.WaveLeftMaxs)));
                            _sqlCommand.Parameters.Add(new SQLiteParameter("@leftMin", Utility.FloatToByte(model.WaveLeftMins)));
                            _sqlCommand.Parameters.Add(new SQLiteParameter("@rightMax", Utility.FloatToByte(model.WaveRightMaxs)));
                            _sqlCommand.Parameters.Add(new SQLiteParameter("@rightMin", Utility.FloatToByte(model.WaveRightMins)));

                            _sqlCommand.ExecuteNonQuery();
                        }
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            }


            #endregion


        }

        /// <summary>
        /// Receives models the database worker could not find in the cache, and starts the first
        /// idle analyze worker on each one or queues it in _analyzeTempModels.
        /// </summary>
        private static void _databaseWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            WaveModel model = e.UserState as WaveModel;

            if (model == null)
                return;

            // Free Worker 가져오기
            var freeWorkers = _analyzeWorkers.Where(x => x.IsBusy == false);

            // 1. 비어있는 Worker가 있음.
            if (freeWorkers.Any() == true)
            {
                // 비어있는 Worker 집어넣음
                freeWorkers.First().RunWorkerAsync(model);
            }

            // 2. 비어있는 Worker가 없음.
            else
            {
                // Picked up by analyzeWorker_RunWorkerCompleted when a worker finishes.
                _analyzeTempModels.Add(model);
            }
        }

        /// <summary>
        /// Empties the finished batch, then restarts the worker with waiting lookups first, else
        /// waiting writes. When nothing is pending it returns early while files are still being
        /// gathered or analyzed, so the transaction stays open.
        /// </summary>
        private static void _databaseWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Clearing here is what lets the next run decide its mode from which process list is
            // non-empty.
            _waveProcessModels.Clear();
            _addDatabaseProcessModels.Clear();

            if (!e.Cancelled)
            {
                #region wave process models 갱신

                if (_waveTempModels.Any())
                {
                    _waveProcessModels.AddRange(_waveTempModels.ToList());
                    _waveTempModels.Clear();

                    // The worker is already idle when this handler runs, so RunWorkerAsync can be
                    // called from inside it.
                    _databaseWorker.RunWorkerAsync();
                }


                #endregion

                #region add database container 갱신

                else if (_addDatabaseTempModels.Any())
                {
                    _addDatabaseProcessModels.AddRange(_addDatabaseTempModels.ToList());
                    _addDatabaseTempModels.Clear();

                    _databaseWorker.RunWorkerAsync();
                }


                #endregion

                else
                {
                    // Keeps the transaction open because more models are still expected from a
                    // scan or an analysis.
                    if (_isGettingFiles)
                        return;

                    else if (_analyzeWorkers.Where(x => x.IsBusy).Any())
                        return;
                }
            }

            // Reached after a restart above, after cancellation, or when no work remains; the temp
            // lists are emptied and the shared transaction committed.
            _waveTempModels.Clear();
            _addDatabaseTempModels.Clear();

            EndTransaction();
        }

        #endregion

        #region analyzeWorker

        /// <summary>
        /// Decodes one file into WaveModel.Config.WaveWidth columns of min/max peaks and measures
        /// its loudness. Progress goes to the model's LoadProgress; the finished model is returned
        /// through e.Result for the completion handler to queue for storage.
        /// </summary>
        private static void analyzeWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            WaveModel model = e.Argument as WaveModel;
            if (model == null)
                return;


            // A handle of 0 means the file could not be opened for decoding; the run ends with
            // HasWave false and no result.
            int decodeHandle = BassManager.GetDecodeStreamHandle(model.Filename);

            if (decodeHandle == 0)
            {
                model.HasWave = false;
                return;
            }

            // Set before decoding, so a completed run hands the model on to storage; cancellation
            // discards it in the completion handler.
            e.Result = model;

            // Allocates the per-column peak arrays that each loop iteration below fills at xIndex.
            model.CreateWaveBuffer();

            bool isEOF = false;
            int readSize = 0;

            float maxLeft = 0f;
            float minLeft = 0f;

            float maxRight = 0f;
            float minRight = 0f;



            // One block holds SamplePerPixel * 4 frames of every channel; for example
            // SamplePerPixel 100 in stereo gives 800 floats per column.
            float[] buffer = new float[((long)model.SamplePerPixel * 4 * model.ChannelCount)];


            // The meter is fed every decoded block, so loudness covers the same audio as the
            // waveform.
            EBUR128Loudness loudness = new EBUR128Loudness();
            loudness.Init(model.ChannelCount, model.SampleRate);


            ((BackgroundWorker)sender).ReportProgress(0, model);
            // Column index into the peak arrays, advanced once per decoded block.
            int xIndex = 0;


            // Stops at end of file or after WaveWidth columns, whichever comes first, so any audio
            // past the last column is not read.
            while (!isEOF && xIndex < WaveModel.Config.WaveWidth)
            {
                // On cancel the decode handle is freed before returning, and the model keeps
                // whatever columns were already written.
                if (((BackgroundWorker)sender).CancellationPending)
                {
                    BassManager.FreeStreamHandle(decodeHandle);
                    e.Cancel = true;
                    return;
                }

                readSize = BassManager.Decode(decodeHandle, ref buffer);


                // A read shorter than the buffer marks the last block; its data is still processed
                // below.
                if (readSize < buffer.Length)
                    isEOF = true;


                // 2 채널일 때
                if (model.ChannelCount == 2)
                {
                    // Peaks restart at zero for every column, so each stored max is at least 0 and
                    // each min at most 0.
                    maxLeft = 0;
                    minLeft = 0;

                    maxRight = 0;
                    minRight = 0;

                    // Stereo samples are interleaved left then right, so i steps by two and i + 1
                    // is the right channel.
                    for (int i = 0; i < readSize; i += 2)
                    {
                        maxLeft = Math.Max(maxLeft, buffer[i]);
                        minLeft = Math.Min(minLeft, buffer[i]);

                        maxRight = Math.Max(maxRight, buffer[i + 1]);
                        minRight = Math.Min(minRight, buffer[i + 1]);
                    }

                    // Values are clamped to the range -1 to 1 before they are stored.
                    model.WaveLeftMaxs[xIndex] = Utility.Clamp<float>(maxLeft, -1f, 1f);
                    model.WaveLeftMins[xIndex] = Utility.Clamp<float>(minLeft, -1f, 1f);

                    model.WaveRightMaxs[xIndex] = Utility.Clamp<float>(maxRight, -1f, 1f);
                    model.WaveRightMins[xIndex] = Utility.Clamp<float>(minRight, -1f, 1f);
                }

                // n 채널일 때
                else
                {
                    // For any channel count other than two, all samples go into the left arrays
                    // and the right arrays stay as CreateWaveBuffer made them.
                    maxLeft = 0;
                    minLeft = 0;

                    for (int i = 0; i < readSize; i++)
                    {
                        maxLeft = Math.Max(maxLeft, buffer[i]);
                        minLeft = Math.Min(minLeft, buffer[i]);
                    }

                    model.WaveLeftMaxs[xIndex] = Utility.Clamp<float>(maxLeft, -1f, 1f);
                    model.WaveLeftMins[xIndex] = Utility.Clamp<float>(minLeft, -1f, 1f);
                }

                // The loudness meter then gets readSize / (ChannelCount * 4) frames, for example
                // 1000 for a stereo read of 8000, and progress is xIndex / WaveWidth as a
                // truncated percent, 33 for column 333 of 1000.
                xIndex++;


                // loudness
                loudness.ProcessSamples(buffer, readSize / (model.ChannelCount * 4));


                ((BackgroundWorker)sender).ReportProgress((int)(((double)xIndex / WaveModel.Config.WaveWidth) * 100), model);
            }


            // WaveCache AnalyzeFinish
            if (decodeHandle != 0)
                BassManager.FreeStreamHandle(decodeHandle);

            ((BackgroundWorker)sender).ReportProgress(100, model);


            // 짧은 곡에 대한 잔여 처리
            if (model.Duration <= 400)
                loudness.FlushAudioBuffer();

            // The integrated loudness becomes the model's base loudness, stored later as the
            // Loudness column.
            model.SetLoudnessBase(loudness.GetLUFS());

            // Set last, so HasWave becomes true only once decoding has finished and loudness has
            // been measured.
            model.HasWave = true;
        }

        // 레벨미터용 웨이브 구하는 함수
        static SoundModel _analyzeModel = new SoundModel();
        /// <summary>
        /// Measures a file's integrated loudness synchronously on the caller's thread, reading the
        /// whole file. Returns float.MinValue when the file's info is invalid or it cannot be
        /// opened for decoding.
        /// </summary>
        public static float GetLoudness(string filename)
        {
            // One shared SoundModel is overwritten on every call to hold the file's info.
            _analyzeModel.Filename = filename;

            SoundFileManager.GetSoundInfo(_analyzeModel);

            if (!_analyzeModel.IsValid)
                return float.MinValue;


            // A zero handle means decoding could not start.
            int decodeHandle = BassManager.GetDecodeStreamHandle(filename);

            if (decodeHandle == 0)
                return float.MinValue;


            bool isEOF = false;
            int readSize = 0;
            // The buffer holds 4194304 floats per channel; a read shorter than it ends the loop
            // after that block is measured.
            float[] buffer = new float[4194304 * _analyzeModel.ChannelCount];

            EBUR128Loudness loudness = new EBUR128Loudness();
            loudness.Init(_analyzeModel.ChannelCount, _analyzeModel.SampleRate);


            // Unlike the waveform analysis, this loop has no column limit and no cancellation
            // check.
            while (!isEOF)
            {
                readSize = BassManager.Decode(decodeHandle, ref buffer);

                if (readSize < buffer.Length)
                {
                    isEOF = true;
                }

                loudness.ProcessSamples(buffer, readSize / (_analyzeModel.ChannelCount * 4));
            }


            // WaveCache AnalyzeFinish
            if (decodeHandle != 0)
                BassManager.FreeStreamHandle(decodeHandle);


            // 짧은 곡에 대한 잔여 처리
            if (_analyzeModel.Duration <= 400)
                loudness.FlushAudioBuffer();

            // Returned in the unit that GetLUFS produces.
            return loudness.GetLUFS();
        }

        /// <summary>
        /// Copies each reported percent into the model's LoadProgress; reports without a WaveModel
        /// are ignored.
        /// </summary>
        private static void analyzeWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            WaveModel target = e.UserState as WaveModel;

            if (target == null)
                return;

            // 데이터 넣기
            target.LoadProgress = e.ProgressPercentage;
        }

        /// <summary>
        /// Queues a finished model for storage and starts the database worker if it is idle,
        /// preferring waiting lookups. It then hands one queued analysis to a free worker; a
        /// cancelled run empties the analysis queue instead.
        /// </summary>
        private static void analyzeWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // 에러가 아닐경우
            if (!e.Cancelled)
            {
                // Result throws when the analysis failed; such a run has no model to store.
                WaveModel resultModel = e.Error == null ? e.Result as WaveModel : null;

                // Null when decoding could not start or the run threw, so nothing is stored.
                if (resultModel != null)
                {
                    // Added before the idle check, so a busy database worker still finds it in the
                    // temp list when its run completes.
                    _addDatabaseTempModels.Add(resultModel);

                    // DB가 비지 않았다며
                    if (_databaseWorker.IsBusy == false)
                    {
                        // wave process model list에 어떤 파일이 추가되있으면
                        if (_waveTempModels.Any())
                        {
                            _waveProcessModels.AddRange(_waveTempModels.ToList());
                            _waveTempModels.Clear();

                            _databaseWorker.RunWorkerAsync();
                        }
                        // wave process model이 비어있으면
                        else
                        {
                            // With no lookups waiting, every pending analyzed model is written in
                            // one run.
                            _addDatabaseProcessModels.AddRange(_addDatabaseTempModels.ToList());
                            _addDatabaseTempModels.Clear();

                            _databaseWorker.RunWorkerAsync();
                        }
                    }
                }

                // 분석Model 임시 컨테이너에 값이 있으면
                if (_analyzeTempModels.Any())
                {
                    // The worker that just finished is no longer busy when this handler runs, so
                    // it can be the one picked.
                    var freeWorkers = _analyzeWorkers.Where(x => x.IsBusy == false);


                    // WaveWorker 빈 것이 있으면
                    if (freeWorkers.Any())
                    {
                        // Only one queued model is started per completion, which keeps the number
                        // of running workers at WORKER_COUNT or below.
                        freeWorkers.First().RunWorkerAsync(_analyzeTempModels.First());

                        _analyzeTempModels.RemoveAt(0);
                    }
                }
            }


            // 에러일 경우
            else
            {
                // Cancel stops every worker, so waiting analyses are dropped and not restarted by
                // later completions.
                _analyzeTempModels.Clear();
            }
        }

        #endregion

        #endregion
    }
}
