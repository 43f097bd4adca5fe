/*
 * Stores string credentials in the macOS Keychain by starting the security command-line tool for
 * each call. Load prints only the secret through -w and trims it. Save deletes any existing item,
 * then adds the new one through security's interactive mode fed on stdin. Delete ignores the
 * result. Each run waits up to 5 s, and any launch failure is logged and reported as exit -1.
 */
using System;
using System.Diagnostics;

namespace DalnoRel.Server
{
    /// macOS Keychain backend. Uses /usr/bin/security CLI; item class is GenericPassword under service "dalnorel-plugin".
    internal sealed class MacCredentialStore : ICredentialStore
    {
        private const string ServiceName = "dalnorel-plugin";

        public string Load(string key)
        {
            var (exit, output) = RunSecurity("find-generic-password", "-s", ServiceName, "-a", key, "-w");
            // Any non-zero exit, including a missing item or the -1 from a failed launch, reads as
            // absent; whitespace-only output also yields null.
            if (exit != 0) return null; // not found or error
            string value = output.Trim();
            return value.Length == 0 ? null : value;
        }

        public void Save(string key, string value)
        {
            // Delete first — -U flag alone doesn't always update ACL of existing items.
            RunSecurity("delete-generic-password", "-s", ServiceName, "-a", key);

            // The command goes through stdin of interactive mode so the value never appears in argv.
            int exit = RunSecurityWithInput("add-generic-password -s " + Quote(ServiceName) + " -a " + Quote(key)
                + " -w " + Quote(value) + " -U");
            // Only the add's exit code is checked; the delete before it may find no item, so its
            // result is ignored.
            if (exit != 0)
                Log.Warn($"CredentialStore: failed to save key '{key}' to Keychain (exit={exit})");
        }

        public void Delete(string key)
        {
            RunSecurity("delete-generic-password", "-s", ServiceName, "-a", key);
        }

        private static string Quote(string s)
        {
            // The value is wrapped in double quotes, with backslashes and quotes escaped for the
            // interactive command line; for example ab"c becomes "ab\"c" and null becomes "".
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static int RunSecurityWithInput(string commandLine)
        {
            try
            {
                using (var proc = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "/usr/bin/security",
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                    }
                })
                {
                    // -i makes security read commands from stdin; closing stdin ends that input so
                    // the process can exit.
                    proc.StartInfo.ArgumentList.Add("-i");
                    proc.Start();
                    proc.StandardInput.WriteLine(commandLine);
                    proc.StandardInput.Close();
                    // Draining stdout before waiting keeps a full output pipe from stalling the
                    // child process.
                    proc.StandardOutput.ReadToEnd();
                    // The wait result is ignored. If the process is still running after 5 s,
                    // reading ExitCode throws, and the catch turns that into -1.
                    proc.WaitForExit(5000);
                    return proc.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("CredentialStore: security CLI failed: " + ex.Message);
                return -1;
            }
        }

        private static (int exit, string output) RunSecurity(params string[] arguments)
        {
            try
            {
                var proc = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "/usr/bin/security",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                    }
                };
                foreach (string arg in arguments)
                    proc.StartInfo.ArgumentList.Add(arg ?? "");
                using (proc)
                {
                    proc.Start();
                    // Reading all output before the wait keeps the child from blocking on a full
                    // pipe.
                    string stdout = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit(5000);
                    return (proc.ExitCode, stdout);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("CredentialStore: security CLI failed: " + ex.Message);
                return (-1, "");
            }
        }
    }
}
