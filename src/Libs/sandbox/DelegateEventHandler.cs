using System;

namespace SbxWizard.Libs.sandbox
{
    public delegate void CallBack();

    public delegate void SBXProgressEventHandler(Object sender, ProgressArgs e);
}
