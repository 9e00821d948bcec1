namespace SbxWizard.Libs.virtualbox
{
    /// <summary>
    /// Network types.
    /// </summary>
    public enum NETWROKTYPE
    {
        /// <summary>
        /// Bridged.
        /// </summary>
        BRIDGED,

        /// <summary>
        /// NAT.
        /// </summary>
        NAT,

        /// <summary>
        /// Natservice.
        /// </summary>
        NATNETWORK,

        /// <summary>
        /// None.
        /// </summary>
        NONE
    }
}
