/*
 * Runs the install helper in-process: Main loads the KioskInstallHelper assembly and invokes its
 * entry point with the given arguments, so any exception from it arrives wrapped in a
 * TargetInvocationException. One test runs a small PowerShell script from a fresh temp folder; the
 * other calls the helper with no arguments.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace KioskInstallHelper.Tests
{
    public class KioskInstallHelperTests
    {
        static void Main(params string[] args)
        {
            Assembly.Load("KioskInstallHelper").EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void KioskAppRunsTheScriptAndLogsItsOutput()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // The script creates installed.txt by a relative path, so the current directory is
            // moved to the temp folder where that file is checked.
            Directory.SetCurrentDirectory(folder);
            File.WriteAllText("Add-AppDevPackage.ps1", "New-Item -ItemType File -Path installed.txt | Out-Null; Write-Output 'package added'");

            Main("KioskApp", Path.Combine(folder, "Add-AppDevPackage.ps1"));

            Assert.True(File.Exists("installed.txt"));
            // FileShare.ReadWrite lets the read succeed even if the output file is still open for
            // writing.
            using (StreamReader output = new StreamReader(new FileStream(@"c:\norrimex\bin\ocr\Output.txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains("package added", output.ReadToEnd());
            }
        }

        [Fact]
        public void NoArgumentsThrows()
        {
            TargetInvocationException e = Assert.Throws<TargetInvocationException>(() => Main());
            Assert.IsType<ArgumentOutOfRangeException>(e.InnerException);
        }
    }
}
