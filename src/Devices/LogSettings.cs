/*
 * Holds a name, a log directory and a log level as plain fields behind getter and setter pairs,
 * with defaults set in the constructor.
 */
using System;
using System.Net.Sockets;
using Serilog;
using Ralvelix.RenraTec;

namespace Devices
{
    class LogSettings
    {
        eLOG_LEVEL logLevel;
        string logDirectory;
        private string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string GetLogDirectory()
        {
            return logDirectory;
        }

        public void SetLogDirectory(string s)
        {
            logDirectory = s;
        }

        public eLOG_LEVEL GetLogLevel()
        {
            return logLevel;
        }

        public void SetLogLevel(eLOG_LEVEL s)
        {
            logLevel = s;
        }

        public LogSettings()
        {
            // BaseDirectory is the folder the running application loaded from, so logs go beside
            // the executable unless another directory is set.
            logDirectory = AppDomain.CurrentDomain.BaseDirectory;
            logLevel = eLOG_LEVEL.SECSII;
        }
    }
}
