/*
 * Exposes VirtualBox error code names as static string properties, each returning the literal text
 * of its own name.
 */
namespace SbxWizard.Libs.virtualbox
{
    class VBoxError
    {
        /// <summary>
        /// VBOX_E is a prefix of every other code here, so a substring check for it matches any of
        /// them.
        /// </summary>
        public static string VBOX_E
        {
            get { return "VBOX_E"; }
        }
        public static string VBOX_E_OBJECT_NOT_FOUND
        {
            get { return "VBOX_E_OBJECT_NOT_FOUND"; }
        }
        public static string VBOX_E_FILE_ERROR
        {
            get { return "VBOX_E_FILE_ERROR"; }
        }
        public static string VBOX_E_VM_ERROR
        {
            get { return "VBOX_E_VM_ERROR"; }
        }
        public static string VBOX_E_OBJECT_IN_USE
        {
            get { return "VBOX_E_OBJECT_IN_USE"; }
        }
        public static string VBOX_E_IPRT_ERROR
        {
            get { return "VBOX_E_IPRT_ERROR"; }
        }
    }
}
