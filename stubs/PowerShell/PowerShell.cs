// Stand-in for System.Management.Automation (PowerShell hosting), which Mono lacks and no registry
// serves for net48. The script is handed to pwsh, the PowerShell dotnet tool (7.6.10) on the PATH,
// as -EncodedCommand (base64 of UTF-16LE, pwsh's own form), and each line it writes to its output
// comes back as one PSObject.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;

namespace System.Management.Automation
{
    public sealed class PowerShell : IDisposable
    {
        private readonly StringBuilder m_script = new StringBuilder();

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddScript(string script)
        {
            m_script.AppendLine(script);
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            Collection<PSObject> output = new Collection<PSObject>();
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(m_script.ToString()));
            ProcessStartInfo startInfo = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -OutputFormat Text -EncodedCommand " + encoded);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;

            using (Process process = Process.Start(startInfo))
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    output.Add(new PSObject(line));
                }
                process.WaitForExit();
            }
            return output;
        }

        public void Dispose()
        {
        }
    }

    public class PSObject
    {
        private readonly object m_baseObject;

        public PSObject(object obj)
        {
            m_baseObject = obj;
        }

        public override string ToString()
        {
            return m_baseObject.ToString();
        }
    }
}
