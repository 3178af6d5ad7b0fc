// Stand-in for the Integrated Mod Manager mod: after a mod's config file changed, it pushes "imm.<modid>"
// on the event bus of the side it runs on, so that the mod reloads its config.
using Vintagestory.API.Common;

namespace IntegratedModManager
{
    public class IntegratedModManagerSystem : ModSystem
    {
        private ICoreAPI api;

        public override void Start(ICoreAPI api) => this.api = api;

        public void OnConfigFileChanged(string modId) => api.Event.PushEvent("imm." + modId);
    }
}
