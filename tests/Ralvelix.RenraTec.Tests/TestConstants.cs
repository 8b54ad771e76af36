/*
 * Replaces the Constant singleton, once per process, with an instance built from a small table
 * written to a temporary file, using reflection to reach its non-public constructor, init method
 * and static field.
 */
using System;
using System.IO;
using System.Reflection;
using Ralvelix.RenraTec;

namespace Ralvelix.RenraTec.Tests
{
    /// <summary>
    /// Gives Constant a table of the tests' own, after the shipped Configs/LocalConfig.xml has loaded.
    /// </summary>
    static class TestConstants
    {
        private static readonly object s_lock = new object();
        private static bool s_installed;

        /// <summary>
        /// Defines one constant, ACKC5, with an entry for key 0 and a default entry.
        /// </summary>
        private const string Table = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <constants>
    <constant name=""ACKC5"">
      <items>
        <item key=""0"" value=""Accepted"" />
        <item key=""default"" value=""Error"" />
      </items>
    </constant>
  </constants>
</configuration>";

        public static void Install()
        {
            lock (s_lock)
            {
                // Later calls return here, so the swap happens only once even when tests call
                // Install from several threads.
                if (s_installed)
                {
                    return;
                }
                // Creates the normal instance before it is replaced below.
                Constant.getInstance();
                // A GUID in the file name keeps separate runs from writing the same path.
                string path = Path.Combine(Path.GetTempPath(), "secs-constants-" + Guid.NewGuid().ToString("N") + ".xml");
                File.WriteAllText(path, Table);
                ConstructorInfo create = typeof(Constant).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(string) }, null);
                Constant table = (Constant)create.Invoke(new object[] { path });
                // init runs on the new instance before it is stored in the singleton field.
                typeof(Constant).GetMethod("init", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(table, null);
                typeof(Constant).GetField("singleton", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, table);
                s_installed = true;
            }
        }
    }
}
