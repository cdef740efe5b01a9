/*
 * Keeps one shared, lazily created logger that gathers timestamped test log lines in memory and
 * then writes them, with timing and retry figures, as a JSON result file. Callers add lines with
 * AddTestLog during a transfer and call WriteTestResult once at the end to save everything
 * gathered so far.
 */
using Quavilor.ValnoRia.Notification.Messages;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;

namespace Quavilor.ValnoRia.Notification.Test
{
    public class FileTransferTestLogger
    {
        static FileTransferTestLogger _instance;

        private Stopwatch _connectionStopwatch;
        private Stopwatch _transferStopwatch;
        /// <summary>
        /// Every line added since the logger was created is kept here, and each result file gets
        /// the whole text.
        /// </summary>
        private string _statusDescription = "";

        public static FileTransferTestLogger Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new FileTransferTestLogger();
                }
                return _instance;
            }
        }

        public void AddTestLog(String log)
        {
            // A line at 09:05:03.250 for "connected" is stored as "09:05:03.250 connected"
            // followed by CRLF.
            string buffer = DateTime.Now.ToString("HH:mm:ss.fff") + " " + log + "\r\n";
            _statusDescription += buffer;
        }

        public async Task WriteTestResult(string status, FileTransferMsgEx transferInfo, double totalSize, int retryCount, int retryByPhone)
        {
            String filename = "TestResult_" + transferInfo.Data.ID.ToString() + ".txt";

            // CreateFileAsync with only a name fails if the file exists, so a second result for
            // the same transfer ID throws here.
            StorageFile dataFile = await ApplicationData.Current.LocalFolder.CreateFileAsync(filename);

            var transferResult = new FileTransferResult();
            // If a stopwatch is null, its time stays at the result's default.
            if (_connectionStopwatch != null)
                transferResult.ConnectionTime = _connectionStopwatch.Elapsed.TotalSeconds;
            if (_transferStopwatch != null)
                transferResult.TransferTime = _transferStopwatch.Elapsed.TotalSeconds;
            
            // The cast drops any fraction, so 1024.9 is saved as 1024.
            transferResult.TotalSize = (uint)totalSize;
            // Both retry counts are added together, so 2 and 1 are saved as 3.
            transferResult.RetryCount = retryCount + retryByPhone;
            transferResult.Status = status;
            transferResult.Id = transferInfo.Data.ID;
            transferResult.Description = _statusDescription;

            String Json = Quavilor.Data.Json.JsonDataSerializer.Serialize<FileTransferResult>(transferResult);

            using (var stream = await dataFile.OpenAsync(FileAccessMode.ReadWrite))
            {
                byte[] data = Encoding.UTF8.GetBytes(Json);
                await stream.WriteAsync(data.AsBuffer());
                await stream.FlushAsync();
            }
        }
    }
}
