namespace SbxWizard.Libs.interfaces
{
    //prepare action enum
    public enum PrepareAction
    {
        CLONE, IMPORT, RETRY, NOTHING
    }

    //Specified Machine interface
    public interface ISpecifyVM
    {
        PrepareAction CurrentAction { get; }
        string TargetVM { get; }
        bool NeedClone { get; }

    }
}
