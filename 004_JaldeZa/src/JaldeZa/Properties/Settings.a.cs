/*
 * The constructor calls ApplicationSettingsBase.Upgrade when the SetUpgradeNeeded flag is set,
 * then clears the flag.
 */
namespace JaldeZa.Properties {
    
    
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        public Settings()
        {
            if (SetUpgradeNeeded)
            {
                Upgrade();
                SetUpgradeNeeded = false;
            }
        }        
    }
}
