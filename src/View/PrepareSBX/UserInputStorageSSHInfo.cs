namespace SbxWizard.View.PrepareSBX
{
    /// <summary>
    /// The address and port the user typed for a bridged Linux guest.
    /// </summary>
    public class UserInputStorageSSHInfo
    {
        public string ip { get; set; }
        public int port { get; set; }
    }
}
