using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Text;
using Torrimex.Navsuite.Data.LocalData;

namespace Torrimex.Navsuite.Tests
{
    /// <summary>
    /// The node NODE1, master of the cluster, run as NavsuiteServer.exe in a child process on the
    /// other "machine" (the network namespace that NAVSUITE_NODE1_NETNS names) with a host name of
    /// its own, from a folder of its own that holds the program, this test assembly (for the test
    /// data sets and commands) and the test settings.
    /// </summary>
    internal sealed class MasterNodeProcess : IDisposable
    {
        public const string MachineName = "NODE1";

        private static bool _ClientChannelRegistered;

        public readonly string Folder;
        private Process _Process;
        private StringBuilder _Output = new StringBuilder();

        public MasterNodeProcess()
        {
            // This node, played by the test process, calls the master's servers and starts none of its own.
            lock (typeof(MasterNodeProcess))
            {
                if (!_ClientChannelRegistered)
                {
                    ChannelServices.RegisterChannel(new TcpClientChannel(), false);
                    _ClientChannelRegistered = true;
                }
            }

            string testFolder = AppDomain.CurrentDomain.BaseDirectory;
            Folder = Path.Combine(Path.GetTempPath(), "navsuite-" + MachineName + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            foreach (string file in new string[] { "NavsuiteServer.exe", "Navsuite.dll", "NSData.dll", "Navsuite.Tests.dll" })
            {
                File.Copy(Path.Combine(testFolder, file), Path.Combine(Folder, file));
            }
            File.Copy(Path.Combine(testFolder, "Navsuite.Tests.dll.config"), Path.Combine(Folder, "NavsuiteServer.exe.config"));

            NodeConfig nodeConfig = new NodeConfig();
            nodeConfig.ReadXml(Path.Combine(testFolder, "Data", "NodeConfig", "NodeConfig.xml"));
            nodeConfig.NodeConfiguration[0].MasterNode = MachineName;
            TestSupport.WriteXml(nodeConfig, NodeConfigPath);
        }

        public string NodeConfigPath
        {
            get { return Path.Combine(Folder, "Data", "NodeConfig", "NodeConfig.xml"); }
        }

        /// <summary>
        /// The master's current file of a global data set.
        /// </summary>
        public string GlobalDataPath(string fileName)
        {
            return Path.Combine(Folder, "Data", "GlobalData", "Current", "1", fileName);
        }

        public string Output
        {
            get { lock (_Output) return _Output.ToString(); }
        }

        /// <summary>
        /// Starts the node and waits until it says it has started.
        /// </summary>
        public void Start()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("nsenter",
                "--net=/run/netns/" + Environment.GetEnvironmentVariable("NAVSUITE_NODE1_NETNS") +
                " unshare --uts sh -c 'hostname " + MachineName + " && exec mono --debug NavsuiteServer.exe'");
            startInfo.WorkingDirectory = Folder;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            _Process = new Process();
            _Process.StartInfo = startInfo;
            _Process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { lock (_Output) _Output.AppendLine(e.Data); };
            _Process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { lock (_Output) _Output.AppendLine(e.Data); };
            _Process.Start();
            _Process.BeginOutputReadLine();
            _Process.BeginErrorReadLine();

            if (!TestSupport.WaitUntil(() => Output.Contains(MachineName + " started") || _Process.HasExited, 30000))
            {
                throw new TimeoutException("NODE1 did not start: " + Output);
            }
        }

        /// <summary>
        /// Stops the node as its user would, with Enter, and returns its exit code.
        /// </summary>
        public int Stop()
        {
            _Process.StandardInput.WriteLine();
            if (!_Process.WaitForExit(30000))
            {
                _Process.Kill();
                throw new TimeoutException("NODE1 did not stop: " + Output);
            }
            _Process.WaitForExit();
            return _Process.ExitCode;
        }

        public void Dispose()
        {
            if (_Process != null && !_Process.HasExited)
            {
                Stop();
            }
            Directory.Delete(Folder, true);
        }
    }
}
