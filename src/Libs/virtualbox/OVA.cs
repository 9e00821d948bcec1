/*
 * Reads a VM descriptor file line by line as text into the OVF list. During the scan it flags
 * VirtualBox-specific content and extracts the machine and hardware UUIDs. Parse has to be called
 * after construction before any of these values are filled.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace SbxWizard.Libs.virtualbox
{
    public class OVA
    {
        private bool isVboxOVA;

        // Attributes:
        public string FileName { get; set; }

        public string OvaMachineUuid { get; set; }

        public string OvaHardwareUuid { get; set; }

        public bool IsVboxOVA
        {
            get { return isVboxOVA; }
            set { isVboxOVA = value; }
        }

        public List<string> OVF = new List<string>();

        public OVA(string ovafile)
        {
            FileName = ovafile;
        }

        public void Parse()
        {
            // Reading stops at the first </VirtualSystem> or </Envelope>, but that line is still
            // added to OVF. Calling Parse twice appends all lines again.
            using (var FS = File.OpenRead(FileName))
            {
                using (var SR = new StreamReader(FS))
                {
                    string rawline;
                    while (!SR.EndOfStream)
                    {
                        rawline = SR.ReadLine();
                        OVF.Add(rawline);
                        // The else-if chain tests each line for only one pattern, so a line
                        // containing vbox:OSType is never searched for a UUID. A later matching
                        // line overwrites an earlier UUID.
                        if (rawline.Contains("vbox:OSType"))
                        {
                            isVboxOVA = true;
                        }
                        else if (Regex.IsMatch(rawline, "\\s*<(?:vbox:)?Machine\\s+.*uuid=\"{.*}\".*>"))
                        {
                            // The group takes the text between the braces. For example,
                            // <vbox:Machine name="x" uuid="{abc}"> gives "abc". The greedy match
                            // runs to the last "}\"" on the line.
                            OvaMachineUuid = Regex.Match(rawline, "\\s*<(?:vbox:)?Machine\\s+.*uuid=\"{(.*)}\".*>").Groups[1].Value;
                        }
                        else if (Regex.IsMatch(rawline, "\\s*<Hardware\\s+.*uuid=\"{(.*)}\".*>"))
                        {
                            OvaHardwareUuid = Regex.Match(rawline, "\\s*<Hardware\\s+.*uuid=\"{(.*)}\".*>").Groups[1].Value;
                        }
                        else if (rawline.Contains("</VirtualSystem>"))
                        {
                            break;
                        }
                        else if (rawline.Contains("</Envelope>"))
                        {
                            break;
                        }
                    }
                }
            }
        }
    }
}
