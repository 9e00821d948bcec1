using System;

namespace SbxWizard.Libs.sandbox
{
    public abstract class VMIntelligence
    {
        public VMIntelligence(virtualbox.VM oVM)
        {
            this.oVM = oVM;
        }

        public virtualbox.VM oVM { get; set; }
    }

    public class AnitEvasion : VMIntelligence
    {
        public AnitEvasion(virtualbox.VM oVM) : base(oVM) { }
        
        public void applyHWSpec() 
        {
            try
            {
                HWspec oSpec = new HWspec(oVM);
                foreach (HardwareItem hwitem in oSpec.HWItems)
                {
                    oVM.oVBoxManage.ApplyHWItem(oVM.VMName, hwitem, false);
                }

                foreach (HardwareItem info in oSpec.VMInfos)
                {
                    virtualbox.VMSetting vmsetting = new virtualbox.VMSetting(info.Name, info.Name, info.Value);
                    oVM.oVBoxManage.ApplyVMSetting(oVM.VMName, vmsetting);
                }
                
                oVM.applyCPUInfo();
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
        
        public void resetHWSpec()
        {
            try
            {
                HWspec oSpec = new HWspec(oVM);
                foreach (HardwareItem item in oSpec.HWItems)
                {
                    oVM.oVBoxManage.ApplyHWItem(oVM.VMName, item, true);
                }

                oVM.resetCPUInfo();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
