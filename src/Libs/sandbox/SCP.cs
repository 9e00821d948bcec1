using System.Reflection;
using log4net;
using SbxWizard.Libs.virtualbox.VMExcepstion;
using SbxWizard.Resources;
using System;
using System.IO;
using System.Diagnostics;
using System.Net.Sockets;
using Renci.SshNet.Common;
using Renci.SshNet;

namespace SbxWizard.Libs.sandbox
{
    public class SCP : BaseTransfer
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void transfer(string downloadSource, string saveDestination)
        {
            try
            {
                using (ScpClient client = new ScpClient(SSHinfo.host, SSHinfo.port, SSHinfo.username, SSHinfo.password))
                {
                    client.RemotePathTransformation = RemotePathTransformation.ShellQuote;
                    client.Connect();

                    using (FileStream fStream = new FileStream(saveDestination, FileMode.OpenOrCreate))
                    {
                        client.Download(downloadSource, fStream);
                    }
                }
            }
            catch (SocketException se)
            {
                _log.Error(String.Format("Unable to connect to sever over SSH - host: {0}, port: {1}.\n{2} {3}", SSHinfo.host, SSHinfo.port, se.Message, se.StackTrace));
                throw new ValidationException(Strings.Unexpect_Error_FindSupport);
            }
            catch (SshAuthenticationException sae)
            {
                _log.Error(String.Format("Authentication fails - host: {0}, port: {1}, user: {2}, pasword: default password\n{3} {4}", SSHinfo.host, SSHinfo.port, SSHinfo.username, sae.Message, sae.StackTrace));
                throw new ValidationException(Strings.Unexpect_Error_FindSupport);
            }
            catch (ScpException sce)
            {
                _log.Warn(String.Format("Download source file not found - host: {0}, port: {1}, user: {2}, pasword: default password, path: {3}\n{4} {5}", SSHinfo.host, SSHinfo.port, SSHinfo.username, downloadSource, sce.Message, sce.StackTrace));
                throw sce;
            }
            catch (Exception e)
            {
                _log.Error(e);
                throw new ValidationException(Strings.Unexpect_Error_FindSupport);
            }
        }

        public SCP()
        {
            File.WriteAllText(OuputFileLocation, String.Empty); // Empty current data.
        }

        public SCP(String VMName)
        {
            this.VMName = VMName;
            File.WriteAllText(SpecifiedOuputFileLocation, String.Empty); // Empty current data.
        }
    }
}
