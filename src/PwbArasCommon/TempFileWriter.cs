/*
 * Writes log lines to a file that is opened once, in the constructor. If no path is given, or
 * opening the file throws an IOException, the writer does nothing. Every WriteLine overload checks
 * the stored path before writing, so a disabled log is never touched. Text sits in the
 * StreamWriter buffer until Flush or Dispose.
 */
using System;
using System.IO;

namespace PwbArasCommon
{
    internal class TempFileWriter : IDisposable
    {
        private string _TempFilePath;
        private readonly FileMode _Mode;
        private readonly FileStream _FileStreamObj;
        private readonly StreamWriter _StreamWriterObj;
        private bool _IsDisposed = false;

        #region CONSTRUCTOR & DESTRUCTOR...
        public TempFileWriter(string TempDir, string FileName, FileMode Mode) : this(Path.Combine(TempDir, FileName), Mode) { }
        ~TempFileWriter()
        {
            Dispose(false);
        }

        public TempFileWriter(string FilePath, FileMode Mode)
        {
            _Mode = Mode;
            // A null or empty path leaves both stream fields null and the path unset, so later
            // writes and Flush skip the file.
            if (string.IsNullOrEmpty(FilePath))
                return;

            SetFile(FilePath);

            // An IOException clears the path, and WriteLine uses the cleared path as its signal to
            // skip writing; exceptions of other types are not caught here.
            try
            {
                _FileStreamObj = new FileStream(_TempFilePath, _Mode, FileAccess.Write);
                _StreamWriterObj = new StreamWriter(_FileStreamObj);
            }
            catch (IOException)
            {
                //keep going without the file
                SetFile("");
            }
        }
        #endregion

        protected void SetFile(string FilePath)
        {
            _TempFilePath = FilePath;
        }

        /// <summary>
        /// gets the file path.
        /// </summary>
        /// <returns>File path.</returns>
        public string GetFile()
        {
            return _TempFilePath;
        }

        public void Flush()
        {
            if (_StreamWriterObj != null) _StreamWriterObj.Flush();
            if (_FileStreamObj != null) _FileStreamObj.Flush();
        }
        public void WriteLine(string StringToWrite, bool showTimestamp)
        {
            if (showTimestamp)
            {
                DateTime t = DateTime.Now;
                // Produces lines such as "14:05:09:1234 | message"; the separator is part of the
                // format string, and ffff gives ten-thousandths of a second.
                WriteLine(t.ToString("HH:mm:ss:ffff"+" | ") + StringToWrite);
                return;
            }
            WriteLine(StringToWrite);
        }
        public void WriteLine(string StringToWrite)
        {
            if (string.IsNullOrEmpty(_TempFilePath))
                return;

            _StreamWriterObj.WriteLine(StringToWrite);
        }
        public void WriteLine(string FormatStringToWrite, params object[] arg)
        {
            if (string.IsNullOrEmpty(_TempFilePath))
                return;

            // Formatting happens only after the path check, so a disabled log never calls
            // String.Format.
            string StringToWrite = String.Format(FormatStringToWrite, arg);
            _StreamWriterObj.WriteLine(StringToWrite);
        }
        /// <summary>
        /// To release the resource when we complete the using step, call this method.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Dispose() passes true, which releases the writer before the stream it wraps. The
        /// finalizer passes false and touches neither, since those objects may already be
        /// finalized. The flag makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._IsDisposed)
            {
                if (disposing)
                {
                    // Release codes for managed class
                    // Code to clean up the long term resources which belongs to some managed objects associated with this instance.
                    if (_StreamWriterObj != null) _StreamWriterObj.Dispose();
                    if (_FileStreamObj != null) _FileStreamObj.Dispose();
                }
                _IsDisposed = true;
            }
        }
    }
}
