using System;
using System.Reflection;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;
using SbxWizard.Libs.virtualbox.VMExcepstion;
using log4net;
using System.Net.Sockets;
using System.IO;
using SbxWizard.Resources;

namespace SbxWizard.Libs.sandbox
{
    public class SSH
    {
        private const int MAX_TRY_TIMES = 3;
        private const int SLEEP_SECONDS = 30;

        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static View.PrepareSBX.ProcessingSBX processSBX = null;

        public SSH()
        {

        }

        public static bool tryConnect(string ip, int port)
        {
            bool connResult = false;
            string tmp_ip = SSHinfo.host;
            int tmp_port = SSHinfo.port;
            Exception connExp = null;
            for (int attempt = 1; attempt <= MAX_TRY_TIMES; attempt++)
            {
                try
                {
                    SSHinfo.host = ip;
                    SSHinfo.port = port;
                    SSHinfo.sshClient.Connect();
                    if (SSHinfo.sshClient.IsConnected)
                    {
                        SSHinfo.sshClient.Disconnect();
                        connResult = true;
                        _log.Debug(String.Format("Try Connection success: host({0}) port({1}) to VM port(22)", SSHinfo.host, SSHinfo.port));
                    }
                    else
                    {
                        _log.Warn(String.Format("Try Connection failed: host({0}) port({1}) to VM port(22)", SSHinfo.host, SSHinfo.port));
                    }

                    connExp = null;
                    continue;
                }
                catch (Exception exp)
                {
                    connExp = exp;
                    continue;
                }
                finally
                {
                    if (connExp != null)
                    {
                        if (attempt == MAX_TRY_TIMES)
                        { _log.Error(connExp); }
                        else
                        {
                            SSHinfo.host = tmp_ip;
                            SSHinfo.port = tmp_port;
                            SSHinfo.sshClient.Disconnect();
                            _log.Debug(String.Format("Sleep {0} seconds and try to connect VM again.", SLEEP_SECONDS));
                            System.Threading.Thread.Sleep(SLEEP_SECONDS * 1000);
                        }
                    }
                }
            }

            return connResult;
        }

        public static void tearDown()
        {
            if (SSHinfo.sshClient.IsConnected)
            {
                SSHinfo.sshClient.Disconnect();
                SSHinfo.sshClient.Dispose();
            }
        }

        public static void execute(String[] commands)
        {
            // Reload client
            SSHinfo.reload();

            // Execute commands
            foreach (String command in commands)
            {
                _execute(command);
            }
        }

        public static void execute(String command)
        {
            SSHinfo.reload();
            _execute(command);
        }

        private static void _execute(String command)
        {
            Exception connExp = null;
            for (int attempt = 1; attempt <= MAX_TRY_TIMES; attempt++)
            {
                try
                {
                    if (!SSHinfo.sshClient.IsConnected)
                    {
                        SSHinfo.sshClient.Connect();
                    }

                    SshCommand cmdwrapper = SSHinfo.sshClient.CreateCommand(command);
                    IAsyncResult asyncresult = cmdwrapper.BeginExecute();

                    //Read the output log first,otherwise the ssh command will be struck.
                    using (StreamReader reader = new StreamReader(cmdwrapper.OutputStream, Encoding.UTF8, true, 1024))
                    {
                        while (!asyncresult.IsCompleted || !reader.EndOfStream)
                        {
                            string text = reader.ReadLine();
                            if (text != null)
                            {
                                _log.Info(text + Environment.NewLine);
                                processSBX.AsycChangTbDetailStatus = text + Environment.NewLine;
                            }

                        }
                    }

                    //set to no exception
                    connExp = null;

                    //break connection attempts
                    break;
                }
                catch (SocketException se)
                {
                    _log.Warn(String.Format("Unable to connect to sever over SSH - host: {0}, port: {1}\n {2} {3}", SSHinfo.host, SSHinfo.port, se.Message, se.StackTrace));
                    connExp = se;
                    continue;
                }
                catch (SshAuthenticationException sae)
                {
                    _log.Warn(String.Format("Authentication fails - host: {0}, port: {1}, user: {2}, pasword: default password\n{3} {4}", SSHinfo.host, SSHinfo.port, SSHinfo.username, sae.Message, sae.StackTrace));
                    connExp = new ValidationException(Strings.Unexpect_Error_FindSupport);
                    continue;
                }
                catch (Exception exp)
                {
                    _log.Warn(exp);
                    connExp = new ValidationException(Strings.Unexpect_Error_FindSupport);
                    continue;
                }
                finally
                {
                    if (connExp != null)
                    {
                        if (attempt == MAX_TRY_TIMES)
                        {
                            _log.Error(connExp);
                            throw connExp;
                        }
                        else
                        { _log.Debug(String.Format("Sleep {0} seconds and try exectue `{1}` again because of connection failure.", SLEEP_SECONDS, command)); }
                        System.Threading.Thread.Sleep(SLEEP_SECONDS * 1000);
                    }
                }
            }
        }
    }
}
