using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace SbxWizard.Libs.sandbox
{
    public static class SSHinfo
    {

        public const string LOCALHOST = "127.0.0.1";

        public const int SSHPORT = 22;

        public static IEnumerable<int> availablePorts
        {
            get
            {
                var properties = IPGlobalProperties.GetIPGlobalProperties();
                var usedPorts =
                    (properties.GetActiveTcpConnections()
                        .Where(n => n.LocalEndPoint.Port >= _defaultport)
                        .Select(n => n.LocalEndPoint.Port)).Concat(
                        properties.GetActiveTcpListeners()
                                  .Where(n => n.Port >= _defaultport)
                                  .Select(n => n.Port)).Concat(
                                      properties.GetActiveUdpListeners().Where(n => n.Port >= _defaultport)
                                                                      .Select(n => n.Port));

                var result = Enumerable.Range(_defaultport, 65535).Except(usedPorts);
                foreach (var p in result)
                {
                    yield return p;
                }
            }
        }

        private static string _host = LOCALHOST;
        private static string _username = "root";
        private static string _password = "<ssh-password>";
        private static readonly int _defaultport = 2277;
        private static int _port = _defaultport;

        public static String host
        {
            get { return _host; }
            set
            {
                _host = value;
                reload();
            }
        }

        public static String username
        { get { return _username; } }

        public static String password
        { get { return _password; } }

        public static int port
        {
            get
            {
                return _port;
            }
            set
            {
                _port = value;
                reload();
            }
        }


        private static ConnectionInfo conInfo = new ConnectionInfo(host, port, username,
                                                        new PasswordAuthenticationMethod(username, password)
                                                        );
        public static SshClient sshClient = new SshClient(conInfo);

        public static void reload()
        {
            conInfo = new ConnectionInfo(host, port, username,
                                        new PasswordAuthenticationMethod(username, password)
                                        );
            conInfo.Timeout = TimeSpan.FromSeconds(300);
            sshClient = new SshClient(conInfo);
        }

    }

}
