// Stand-in for the SkinModHelperPlus mod: a module of that name whose settings hold the chosen skins.
using System;

namespace Celeste.Mod.SkinModHelper
{
    public class SkinModHelperModule : EverestModule
    {
        public SkinModHelperModule() { Metadata = new EverestModuleMetadata { Name = "SkinModHelperPlus", Version = new Version(0, 9, 5) }; }
        public override Type SettingsType => typeof(SkinModHelperSettings);
    }

    public class SkinModHelperSettings : EverestModuleSettings
    {
        public string SelectedPlayerSkin { get; set; }
        public string SelectedSilhouetteSkin { get; set; }
    }
}
