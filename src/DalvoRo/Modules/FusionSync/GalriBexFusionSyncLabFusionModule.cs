/*
 * Registers the mod with LabFusion as a module with a fixed name, author and console colour, and a
 * version parsed from FusionSyncModule.ModuleVersion. It logs one ready line once registration
 * completes.
 */
using System;
using LabFusion.SDK.Modules;

namespace DalvoRo.Modules.FusionSync
{
    public sealed class GalriBexFusionSyncLabFusionModule : Module
    {
        public override string Name => "GalriBex Fusion Sync";

        public override string Author => "GalriBex";

        public override Version Version
        {
            get
            {
                // Falls back to 0.0.0 when the string does not parse as a Version. For example,
                // "1.2.3" parses, but "1.2.3-beta" fails and gives 0.0.0.
                return Version.TryParse(FusionSyncModule.ModuleVersion, out Version parsed)
                    ? parsed
                    : new Version(0, 0, 0);
            }
        }

        public override ConsoleColor Color => ConsoleColor.Cyan;

        protected override void OnModuleRegistered()
        {
            LoggerInstance.Log("Ready for GalriBex peer discovery.", ConsoleColor.Cyan);
        }
    }
}
