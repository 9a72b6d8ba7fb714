/*
 * Checks that a commit through TxTrace writes a perf trace line only when the EnableTraceLog
 * parameter is "true", even with TraceLog switched on. Both tests share a helper that opens a
 * document, sets the parameter, points the log at a new file, commits, then turns tracing off.
 */
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB;
using CalleBex;
using DrateNex;
using Xunit;

namespace Garvetia.Tests
{
    [Collection("Garvetia session state")]
    public class TraceLogTests
    {
        /// <summary>
        /// Reaches TxTrace by reflection through the config's assembly; a missing type or method
        /// fails here as a null reference.
        /// </summary>
        private static TransactionStatus CommitTraced(Transaction t) =>
            (TransactionStatus)typeof(GarvetiaConfig).Assembly.GetType("CalleBex.TxTrace")
                .GetMethod("CommitTraced", BindingFlags.Public | BindingFlags.Static)
                .Invoke(null, new object[] { t });

        private static TransactionStatus CommitWithTraceSetting(string enableTraceLog)
        {
            var doc = DocumentHost.OpenAndLoad("Traced");
            GarvetiaConfig.Params.EnableTraceLog.Value = enableTraceLog;
            TraceLog.Enabled = true;
            // A fresh GUID name per call keeps the File.Exists check from seeing an earlier run's
            // file.
            TraceLog.FilePath = Path.Combine(TestFiles.Folder, System.Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                using (var t = new Transaction(doc, "Garvetia - Traced"))
                {
                    t.Start();
                    return CommitTraced(t);
                }
            }
            finally
            {
                // Resets the shared flag even when the commit throws.
                TraceLog.Enabled = false;
            }
        }

        [Fact]
        public void CommitIsTracedWhenTheSettingIsOn()
        {
            var status = CommitWithTraceSetting("true");

            Assert.Equal(TransactionStatus.Committed, status);
            string log = File.ReadAllText(TraceLog.FilePath);
            Assert.Contains("[Transaction.Commit.Perf]", log);
            Assert.Contains("tx=Garvetia - Traced; status=Committed", log);
        }

        [Fact]
        public void NothingIsWrittenWhenTheSettingIsOff()
        {
            var status = CommitWithTraceSetting("false");

            Assert.Equal(TransactionStatus.Committed, status);
            // A successful commit with no file shows that the setting, not TraceLog.Enabled,
            // controls writing.
            Assert.False(File.Exists(TraceLog.FilePath));
        }
    }
}
