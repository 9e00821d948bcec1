using System;

namespace SbxWizard.Libs.virtualbox.VBoxExcepstion
{
    /// <summary>
    /// A VBoxManage command failed.
    /// </summary>
    public class VBoxManageException : Exception
    {
        public VBoxManageException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// A running VBoxManage command was stopped by a cancel request.
    /// </summary>
    public class VBoxCancelException : Exception
    {
        public VBoxCancelException(string message)
            : base(message)
        {
        }
    }
}
